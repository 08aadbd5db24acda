/*
 * Positional records shape paged replies: a users page listing each user's group ids, and a groups
 * page whose groups carry per-instance roles and links; with no access modifier they are internal.
 */
using System;
using System.Collections.Generic;

namespace EPiServer.GarriVel.Synchronization
{
    record UsersResponse(int TotalItemCount, List<UserResult> Items);

    record UserResult(string FirstName, string LastName, string Email, List<string> UserGroupIds);

    record UserGroupsResponse(List<UserGroup> Items, List<Link> Links, int TotalItemCount);

    /// <summary>
    /// Properties holds plain objects, so its items keep whatever untyped form the deserializer
    /// produces.
    /// </summary>
    record UserGroup(DateTime Created, string Description, string GroupOwner, string GroupType, string Id, List<InstancePermission> InstancePermissions, List<Link> Links, DateTime Modified, string Name, string OrganizationId, List<object> Properties, int UserCount);

    record InstancePermission(string InstanceId, List<Role> Roles);

    record Role(List<object> Attributes, string Id, string Name, List<object> Properties);
}
