/*
 * Reports the identity service healthy when it answers a request for the discovery document of the
 * "oid" scheme, sent afresh on each check through the scheme's back-channel, and unhealthy, with the
 * exception, when it does not answer with success or the scheme is not configured.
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
            var options = oidOptionsMonitor.Get(GarriVelDefaults.SchemeName);
            using var response = await options.Backchannel.GetAsync(options.MetadataAddress, cancellationToken);
            response.EnsureSuccessStatusCode();
            return HealthCheckResult.Healthy();
        }
        catch (Exception ex)
        {
            return HealthCheckResult.Unhealthy("The identity service's discovery document could not be loaded.", ex);
        }
    }
}
