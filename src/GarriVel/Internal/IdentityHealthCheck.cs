/*
 * Reports the identity service healthy when the OpenID Connect configuration of the "oid" scheme
 * can be loaded, and unhealthy, with the exception, when it cannot or the scheme is not configured.
 */
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Options;

namespace EPiServer.GarriVel.Internal;

internal class IdentityHealthCheck(IOptionsMonitor<OpenIdConnectOptions> oidOptionsMonitor) : IHealthCheck
{
    public async Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context, CancellationToken cancellationToken = default)
    {
        try
        {
            await oidOptionsMonitor.Get("oid").ConfigurationManager!.GetConfigurationAsync(cancellationToken);
            return HealthCheckResult.Healthy();
        }
        catch (Exception ex)
        {
            return HealthCheckResult.Unhealthy("The identity service's configuration could not be loaded.", ex);
        }
    }
}
