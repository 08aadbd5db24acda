/*
 * A principal is a sync admin only when it holds the usersync admin claim with the value "true".
 */
using System.Security.Claims;

namespace EPiServer.GarriVel.Synchronization;

internal static class UserSyncClaimsPrincipalExtensions
{
    public static bool IsUserSyncAdmin(this ClaimsPrincipal principal)
        => principal.HasClaim(GarriVelDefaults.UserSyncAdminClaimType, GarriVelDefaults.UserSyncAdminClaimValue);
}
