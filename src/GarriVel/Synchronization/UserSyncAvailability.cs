/*
 * Sync counts as available only when the options carry a non-empty instance id.
 */
namespace EPiServer.GarriVel.Synchronization;

internal static class UserSyncAvailability
{
    public static bool IsAvailable(GarriVelOptions garriVelOptions)
        => !string.IsNullOrEmpty(garriVelOptions.InstanceId);
}
