/*
 * Runs after the other setup of GarriVelOptions and overwrites the instance id, client id and
 * client secret with the hosting configuration keys when they are present. Absent keys keep the
 * current value, and a null result becomes an empty string. An empty instance id leaves sync
 * unavailable.
 */
using EPiServer.CloudPlatform;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;

namespace EPiServer.GarriVel.Internal;

internal class BindDxpConfig : IPostConfigureOptions<GarriVelOptions>
{
    private readonly IConfiguration _configuration;

    public BindDxpConfig(IConfiguration configuration)
    {
        _configuration = configuration;
    }

    public void PostConfigure(string name, GarriVelOptions options)
    {
        options.InstanceId = _configuration.GetValue(DxpEnvironmentKeys.CmsInstanceId, options.InstanceId) ?? "";
        options.ClientId = _configuration.GetValue(DxpEnvironmentKeys.OktaClientId, options.ClientId) ?? "";
        options.ClientSecret = _configuration.GetValue(DxpEnvironmentKeys.OktaClientSecret, options.ClientSecret) ?? "";
    }
}
