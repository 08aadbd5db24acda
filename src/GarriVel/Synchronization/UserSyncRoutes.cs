/*
 * Route templates for the user-sync controller, all under api/episerver/garrivel/user-sync.
 */
namespace EPiServer.GarriVel.Synchronization;

/// <summary>
/// Route paths for the user-sync Web API controller.
/// </summary>
internal static class UserSyncRoutes
{
    private const string ApiBase = "api/episerver";
    internal const string Base        = $"{ApiBase}/garrivel/user-sync";
    internal const string Sync        = $"{Base}/sync";
    internal const string Data        = $"{Base}/data";
    internal const string Permissions = $"{Base}/permissions";
}
