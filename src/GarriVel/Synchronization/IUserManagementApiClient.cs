/*
 * User-management API contract: paged organisation users, instance roles by group, and a
 * super-admin check.
 */
namespace EPiServer.GarriVel.Synchronization;

using System.Threading.Tasks;

internal interface IUserManagementApiClient
{
    Task<UserInfo[]> GetUsersAsync(string organizationId, int startIndex, int maxRows);
    Task<InstanceRoles> GetInstanceRolesByGroupAsync();
    Task<bool> IsSuperAdminAsync();
}
