/*
 * Post-configures the "oid" OpenID Connect scheme so that, once its token is validated and user
 * synchronization is available, a user who holds the Super Admin role in any of their groups gets
 * the user-sync admin claim. The groups are read with the access token of the token response,
 * from the API that its instance_permissions claim names; an access token without that claim adds
 * nothing. An OnTokenValidated handler set before runs first.
 */
using System.Security.Claims;
using EPiServer.GarriVel.Synchronization;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.Extensions.Options;

namespace EPiServer.GarriVel.Internal;

internal class HandleInstancePermissions(UserGroupsReader userGroupsReader, IOptions<GarriVelOptions> garriVelOptions)
    : IPostConfigureOptions<OpenIdConnectOptions>
{
    public void PostConfigure(string? name, OpenIdConnectOptions options)
    {
        if (name != GarriVelDefaults.SchemeName)
        {
            return;
        }

        var onTokenValidated = options.Events.OnTokenValidated;
        options.Events.OnTokenValidated = async context =>
        {
            await onTokenValidated(context);

            var accessToken = context.TokenEndpointResponse?.AccessToken;
            if (!UserSyncAvailability.IsAvailable(garriVelOptions.Value) || string.IsNullOrEmpty(accessToken) ||
                context.Principal?.Identity is not ClaimsIdentity identity)
            {
                return;
            }

            var instancePermissions = UserManagementApiClient.ReadInstancePermissionsClaim(accessToken);
            if (instancePermissions is null)
            {
                return;
            }

            var permissionsUrl = InstancePermissionsUrl.Parse(instancePermissions);
            var groups = await userGroupsReader.GetGroupsAsync(
                permissionsUrl.BaseAddress, accessToken, permissionsUrl.UserId, organizationId: null, instanceId: null, includeTeams: true);
            if (UserManagementApiClient.HoldsSuperAdmin(groups))
            {
                identity.AddClaim(new Claim(GarriVelDefaults.UserSyncAdminClaimType, GarriVelDefaults.UserSyncAdminClaimValue));
            }
        };
    }
}
