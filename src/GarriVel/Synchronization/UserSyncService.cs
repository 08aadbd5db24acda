/*
 * Mirrors the organization's remote users and their instance roles into the local stores, then
 * removes what the remote no longer grants. A run records its start time and loads the known roles
 * and existing users. It fetches the role mapping for each group, then pages through the remote
 * users in batches of 100. Each batch saves the users who have access along with any new roles.
 * The role sets and the result are shared, mutable state across all batches. The two deletions run
 * only after every page is processed. They are skipped entirely by an exception when no remote
 * user has access.
 */
using EPiServer.Security;

namespace EPiServer.GarriVel.Synchronization;

internal class UserSyncService : IUserSyncService
{
    private readonly ISynchronizedUserRepository _usersRepository;
    private readonly ISynchronizedRoleRepository _rolesRepository;
    private readonly IUserManagementApiClient _userManagementApiClient;
    private readonly TimeProvider _timeProvider;

    public UserSyncService(
        ISynchronizedUserRepository usersRepository,
        ISynchronizedRoleRepository rolesRepository,
        IUserManagementApiClient userManagementApiClient,
        TimeProvider timeProvider)
    {
        _usersRepository = usersRepository;
        _rolesRepository = rolesRepository;
        _userManagementApiClient = userManagementApiClient;
        _timeProvider = timeProvider;
    }

    /// <summary>
    /// Serves both as the page size requested and as the marker of the last page: any shorter page
    /// ends the loop.
    /// </summary>
    private const int BatchSize = 100;

    public async Task<SyncResult> SyncUsersAndRolesAsync()
    {
        // Taken before any save, so the stale-user deletion compares against the moment this run
        // began; it is converted to local time.
        var startTimestamp = _timeProvider.GetUtcNow().LocalDateTime;
        var result = new SyncResult();

        // Case-insensitive, so "Editors" and "editors" count as one role and are inserted only
        // once.
        var knownRoles = new HashSet<string>(await _rolesRepository.ListAllRolesAsync(), StringComparer.OrdinalIgnoreCase);
        // Filled while batches run and later used to decide which stored roles are orphaned.
        var rolesSeenFromRemote = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var existingUsers = await LoadExistingUsersAsync();

        var instanceRoles = await _userManagementApiClient.GetInstanceRolesByGroupAsync();

        // Mutates knownRoles, rolesSeenFromRemote and result in place.
        var usersGrantedAccess = await SyncRemoteUsersAsync(instanceRoles, knownRoles, rolesSeenFromRemote, existingUsers, result);

        // Only users with access are saved, so nothing has been written when this throws, and
        // neither deletion runs.
        if (usersGrantedAccess == 0)
            throw new InvalidOperationException("No user in the organization has access to this instance, so nothing was deleted.");

        await DeleteStaleUsersAsync(startTimestamp, result);
        // Runs after all batches so that every role seen in any page is protected from deletion.
        await DeleteOrphanedRolesAsync(rolesSeenFromRemote, result);

        return result;
    }

    /// <summary>
    /// Builds a case-insensitive snapshot of the stored users by username, skipping empty names; if
    /// two names differ only by case, the later one wins.
    /// </summary>
    private async Task<Dictionary<string, SynchronizedUser>> LoadExistingUsersAsync()
    {
        var users = await _usersRepository.ListAllUsersAsync();
        var byUsername = new Dictionary<string, SynchronizedUser>(StringComparer.OrdinalIgnoreCase);
        foreach (var user in users)
        {
            if (!string.IsNullOrEmpty(user.Username))
                byUsername[user.Username] = user;
        }

        return byUsername;
    }

    /// <summary>
    /// Streams the organization's remote users page by page and syncs each one that has access to
    /// this instance. Stops at the first short page, since the remote returns at most one batch at a time.
    /// </summary>
    /// <returns>The number of remote users that have access to the instance.</returns>
    private async Task<int> SyncRemoteUsersAsync(
        InstanceRoles instanceRoles,
        HashSet<string> knownRoles,
        HashSet<string> rolesSeenFromRemote,
        IReadOnlyDictionary<string, SynchronizedUser> existingUsers,
        SyncResult result)
    {
        // Offsets go 0, 100, 200 and so on; with 250 users the third page returns 50 and ends the
        // loop, while with exactly 200 the third call returns an empty page.
        var startIndex = 0;
        var usersWithAccess = 0;
        while (true)
        {
            var users = await _userManagementApiClient.GetUsersAsync(instanceRoles.OrganizationId, startIndex, BatchSize);
            if (users.Length == 0)
                break;

            usersWithAccess += await SyncBatchAsync(users, instanceRoles.RolesByGroup, knownRoles, rolesSeenFromRemote, existingUsers, result);

            if (users.Length < BatchSize)
                break;
            startIndex += BatchSize;
        }

        return usersWithAccess;
    }

    /// <summary>
    /// Persists a page of remote users and the roles they hold, recording any additions or updates
    /// in the <see cref="SyncResult"/>.
    /// </summary>
    /// <returns>The number of users in the batch that have access to the instance.</returns>
    private async Task<int> SyncBatchAsync(
        UserInfo[] users,
        IReadOnlyDictionary<string, string[]> rolesByGroup,
        HashSet<string> knownRoles,
        HashSet<string> rolesSeenFromRemote,
        IReadOnlyDictionary<string, SynchronizedUser> existingUsers,
        SyncResult result)
    {
        var toSave = new List<SynchronizedUser>(users.Length);
        var newRoles = new List<string>();
        var usersWithAccess = 0;

        foreach (var user in users)
        {
            var access = ResolveAccess(user, rolesByGroup);
            // Users whose groups map to no instance roles are neither saved nor counted.
            if (!access.HasInstanceAccess)
                continue;

            usersWithAccess++;

            var roles = access.Roles;
            // A user with access but no roles still counts toward the deletion guard, yet is
            // neither saved nor reported.
            if (roles.Length == 0)
                continue;

            foreach (var role in roles)
            {
                rolesSeenFromRemote.Add(role);
                // Add returns true only on the first sighting, so a new role is queued and
                // reported once per run, even across batches.
                if (knownRoles.Add(role))
                {
                    newRoles.Add(role);
                    result.InsertedRoles.Add(role);
                }
            }

            // Empty names are stored as null, the same normalization HasChanged uses, so an empty
            // remote name matches a null local one.
            var givenName = string.IsNullOrEmpty(user.FirstName) ? null : user.FirstName;
            var surname = string.IsNullOrEmpty(user.LastName) ? null : user.LastName;

            toSave.Add(new SynchronizedUser
            {
                Username = user.Email,
                Email = user.Email,
                GivenName = givenName,
                Surname = surname,
                Roles = roles
            });

            // Matched case-insensitively against the snapshot taken before the run; unchanged
            // users are still saved but are not reported.
            if (!existingUsers.TryGetValue(user.Email, out var existing))
                result.InsertedUsers.Add(new SyncedUserDetail(user.Email, user.Email, user.FirstName, user.LastName));
            else if (HasChanged(user, roles, existing))
                result.UpdatedUsers.Add(new SyncedUserDetail(user.Email, user.Email, user.FirstName, user.LastName));
        }

        // Roles are saved before users, so every role a batch's users reference is already stored.
        if (newRoles.Count > 0)
            await _rolesRepository.SaveAsync(newRoles);

        if (toSave.Count > 0)
            await _usersRepository.SaveAsync(toSave);

        return usersWithAccess;
    }

    /// <summary>
    /// Reports each user the repository deletes as inactive since the start time, using the
    /// username when the email is missing.
    /// </summary>
    private async Task DeleteStaleUsersAsync(DateTime startTimestamp, SyncResult result)
    {
        var deleted = await _usersRepository.DeleteInactiveUsersAsync(startTimestamp);
        foreach (var user in deleted)
            result.DeletedUsers.Add(new SyncedUserDetail(user.Username, user.Email ?? user.Username, user.GivenName, user.Surname));
    }

    private async Task DeleteOrphanedRolesAsync(HashSet<string> rolesSeenFromRemote, SyncResult result)
    {
        // Lists the roles again after the saves; roles inserted in this run are in
        // rolesSeenFromRemote, so they are kept. Stored "Authors" missing from every group mapping
        // would be deleted.
        var existingRoles = await _rolesRepository.ListAllRolesAsync();
        var rolesToDelete = existingRoles.Where(role => !rolesSeenFromRemote.Contains(role)).ToList();
        if (rolesToDelete.Count == 0)
            return;

        var deletedRoles = await _rolesRepository.DeleteAsync(rolesToDelete);
        // The result records what the repository reports as deleted, which may differ from the
        // requested list.
        result.DeletedRoles.AddRange(deletedRoles);
    }

    /// <summary>
    /// Grants access if any of the user's groups appears in the mapping, even one mapped to an
    /// empty array. Groups A→[Editors] and B→[editors, Admins] yield access with roles Editors and
    /// Admins.
    /// </summary>
    private static UserInstanceRoles ResolveAccess(UserInfo user, IReadOnlyDictionary<string, string[]> rolesByGroup)
    {
        var hasInstanceAccess = false;
        var roles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var groupId in user.UserGroupIds)
        {
            if (rolesByGroup.TryGetValue(groupId, out var groupRoles))
            {
                hasInstanceAccess = true;
                roles.UnionWith(groupRoles);
            }
        }

        return new UserInstanceRoles(hasInstanceAccess, roles.ToArray());
    }

    /// <summary>
    /// Names are compared case-sensitively after the empty-to-null normalization, while roles are
    /// compared as case-insensitive sets, ignoring order. Email is not compared because it is the
    /// lookup key.
    /// </summary>
    private static bool HasChanged(UserInfo remote, string[] remoteRoles, SynchronizedUser local)
    {
        var givenName = string.IsNullOrEmpty(remote.FirstName) ? null : remote.FirstName;
        var surname = string.IsNullOrEmpty(remote.LastName) ? null : remote.LastName;

        if (!string.Equals(givenName, local.GivenName, StringComparison.Ordinal))
            return true;
        if (!string.Equals(surname, local.Surname, StringComparison.Ordinal))
            return true;

        var localRoles = new HashSet<string>(local.Roles, StringComparer.OrdinalIgnoreCase);
        return !localRoles.SetEquals(remoteRoles);
    }
}
