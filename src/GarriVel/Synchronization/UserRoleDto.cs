/*
 * Pairs one stored user's name with a single role; a user with several roles yields several
 * records.
 */
namespace EPiServer.GarriVel.Synchronization;

/// <summary>
/// DTO describing a known synched user and a role that exist in the database.
/// </summary>
internal record UserRoleDto()
{
    public required string UserName { get; init;}

    public required string RoleName { get; init;}
}
