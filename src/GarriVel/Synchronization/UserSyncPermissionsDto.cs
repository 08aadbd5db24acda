namespace EPiServer.GarriVel.Synchronization;

internal record UserSyncPermissionsDto()
{
    public required bool CanSync { get; init; }
    public required bool ShowMixedProviderWarning { get; init; }
    public required bool IsDatabaseReadOnly { get; init; }
}
