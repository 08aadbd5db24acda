/*
 * A synchronized user; the name and email are required, and the given name and surname are
 * optional.
 */
namespace EPiServer.GarriVel.Synchronization;

record SynchedUserDto
{
    public required string UserName { get; init; }
    public required string Email { get; init; }
    public string? GivenName { get; init; }
    public string? Surname { get; init; }
}
