/*
 * Carries the API base URL to the page; the property is required, so every creation must set it.
 */
namespace EPiServer.GarriVel.UI.Models;

sealed class UserSyncViewModel
{
    public required string ApiBaseUrl { get; init; }
}
