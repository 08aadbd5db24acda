/*
 * Finds the users to notify among the synchronized users: those whose user name or e-mail contains
 * the text, ignoring case, one page at a time.
 */
using EPiServer.GarriVel.Synchronization;
using EPiServer.Notification;
using EPiServer.Security;

namespace EPiServer.GarriVel.Internal;

internal class GarriVelQueryableNotificationUsers(ISynchronizedUserRepository usersRepository) : IQueryableNotificationUsers
{
    public async Task<(IEnumerable<string>, int)> FindAsync(string partOfUser, int pageIndex, int pageSize)
    {
        var matches = (await usersRepository.ListAllUsersAsync())
            .Where(user => user.Username is not null &&
                (user.Username.Contains(partOfUser, StringComparison.OrdinalIgnoreCase) ||
                 user.Email?.Contains(partOfUser, StringComparison.OrdinalIgnoreCase) == true))
            .Select(user => user.Username!)
            .ToList();

        return (matches.Skip(pageIndex * pageSize).Take(pageSize), matches.Count);
    }
}
