/*
 * Combines a synchronizing roles provider with another security entity provider, so role lookups,
 * role membership queries and user searches return results from both sources. Each query is sent
 * to both providers at the same time, their lists are joined and their totals are added. When the
 * inner provider is itself a synchronizing provider, only the injected synchronizing provider is
 * asked and no merge happens.
 */
using EPiServer.Security;

namespace EPiServer.GarriVel.Internal;

internal class GarriVelSecurityEntityProvider : SecurityEntityProvider
{
    private readonly SecurityEntityProvider _innerSecurityEntityProvider;
    private readonly SynchronizingRolesSecurityEntityProvider _synchronizingSecurityEntityProvider;

    public GarriVelSecurityEntityProvider(
        SecurityEntityProvider innerSecurityEntityProvider,
        SynchronizingRolesSecurityEntityProvider synchronizingSecurityEntityProvider)
    {
        _innerSecurityEntityProvider = innerSecurityEntityProvider;
        _synchronizingSecurityEntityProvider = synchronizingSecurityEntityProvider;
    }

    public override async Task<IEnumerable<string>> GetRolesForUserAsync(string userName)
    {
        // This type check decides between querying a single provider and merging two, and the same
        // branch is repeated in every query method.
        if (_innerSecurityEntityProvider is SynchronizingRolesSecurityEntityProvider)
        {
            return await _synchronizingSecurityEntityProvider.GetRolesForUserAsync(userName);
        }

        // Both lookups run at the same time. The synchronizing provider's roles come first, and a
        // role returned by both providers appears twice because nothing is de-duplicated.
        return (await Task.WhenAll(
                _synchronizingSecurityEntityProvider.GetRolesForUserAsync(userName),
                _innerSecurityEntityProvider.GetRolesForUserAsync(userName)))
            .SelectMany(x => x);
    }

    public override async Task<(IEnumerable<string>, int)> FindUsersInRoleAsync(string roleName, string usernameToMatch, int startIndex, int maxRows)
    {
        if (_innerSecurityEntityProvider is SynchronizingRolesSecurityEntityProvider)
        {
            return await _synchronizingSecurityEntityProvider.FindUsersInRoleAsync(
                roleName, usernameToMatch, startIndex, maxRows);
        }

        // Both providers get the same startIndex and maxRows and page independently. With maxRows
        // 10, the merged list can therefore hold up to 20 names.
        var result = await Task.WhenAll(
            _synchronizingSecurityEntityProvider.FindUsersInRoleAsync(roleName, usernameToMatch, startIndex, maxRows),
            _innerSecurityEntityProvider.FindUsersInRoleAsync(roleName, usernameToMatch, startIndex, maxRows));

        // The total is the sum of each provider's own count, so a user known to both providers is
        // counted twice.
        return (result.SelectMany(x => x.Item1), result.Sum(x => x.Item2));
    }

    public override async Task<IEnumerable<SecurityEntity>> SearchAsync(string partOfValue, string claimType)
    {
        // Asking from index 0 with int.MaxValue rows returns every match from the paged overload,
        // including its merge logic.
        return (await SearchAsync(partOfValue, claimType, 0, int.MaxValue)).Item1;
    }

    public override async Task<(IEnumerable<SecurityEntity>, int)> SearchAsync(string partOfValue, string claimType, int startIndex, int maxRows)
    {
        if (_innerSecurityEntityProvider is SynchronizingRolesSecurityEntityProvider)
        {
            return await _synchronizingSecurityEntityProvider.SearchAsync(
                partOfValue, claimType, startIndex, maxRows);
        }

        var result = await Task.WhenAll(
            _synchronizingSecurityEntityProvider.SearchAsync(partOfValue, claimType, startIndex, maxRows),
            _innerSecurityEntityProvider.SearchAsync(partOfValue, claimType, startIndex, maxRows));

        return (result.SelectMany(x => x.Item1), result.Sum(x => x.Item2));
    }
}
