/*
 * One synchronization payload of users, role names and user-role links, all required.
 */
using System.Collections.Generic;

namespace EPiServer.GarriVel.Synchronization;

record SynchedDataDto
{
    public required List<SynchedUserDto> Users { get; init; }
    public required List<string> Roles { get; init; }
    public required List<UserRoleDto> UserRoles { get; init; }
}
