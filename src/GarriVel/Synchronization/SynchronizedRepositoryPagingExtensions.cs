/*
 * Reads every stored user or role by requesting fixed-size pages until the collected count reaches
 * the reported total or a page comes back empty, then returns all items in one list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EPiServer.Security;

namespace EPiServer.GarriVel.Synchronization;

static class SynchronizedRepositoryPagingExtensions
{
    private const int PageSize = 10000;

    public static async Task<List<SynchronizedUser>> ListAllUsersAsync(
        this ISynchronizedUserRepository repository)
    {
        var users = new List<SynchronizedUser>();
        var pageIndex = 0;

        while (true)
        {
            var page = await repository.ListAsync(
                new ListSynchronizedUsersOptions { PageIndex = pageIndex, PageSize = PageSize });
            users.AddRange(page.PagedResult);

            // With 25000 users, pages 0, 1 and 2 add 10000, 10000 and 5000, ending at 25000; an
            // empty page also ends the loop if the total is never reached.
            if (users.Count >= page.TotalCount || page.PagedResult.Any() is false)
            {
                return users;
            }

            pageIndex++;
        }
    }

    public static async Task<List<string>> ListAllRolesAsync(
        this ISynchronizedRoleRepository repository)
    {
        var roles = new List<string>();
        var pageIndex = 0;

        while (true)
        {
            var page = await repository.ListAsync(
                new ListSynchronizedRolesOptions { PageIndex = pageIndex, PageSize = PageSize });
            roles.AddRange(page.PagedResult);

            // This uses the same stop rule as for users.
            if (roles.Count >= page.TotalCount || page.PagedResult.Any() is false)
            {
                return roles;
            }

            pageIndex++;
        }
    }
}
