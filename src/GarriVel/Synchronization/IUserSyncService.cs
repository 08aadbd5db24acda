/*
 * Contract for one run synchronising users and roles, returning a SyncResult.
 */
namespace EPiServer.GarriVel.Synchronization;

using System.Threading.Tasks;

internal interface IUserSyncService
{
    Task<SyncResult> SyncUsersAndRolesAsync();
}
