/*
 * Stand-in for the CMS host (not the CMS itself): the security types the add-on uses. The
 * synchronized user and role stores are kept in memory; a save stamps each user with the local time
 * so that a later sync can delete the users it did not see.
 */
using System.Collections.Concurrent;
using System.Security.Claims;
using Microsoft.Extensions.Options;

namespace EPiServer.Security;

public class ClaimTypeOptions
{
    public string Email { get; set; } = ClaimTypes.Email;
    public string GivenName { get; set; } = ClaimTypes.GivenName;
    public string Surname { get; set; } = ClaimTypes.Surname;
}

/// <summary>Maps each CMS virtual role to the roles that grant it.</summary>
public class MappedRoleOptions
{
    public IDictionary<string, ICollection<string>> MappedRoles { get; } = new Dictionary<string, ICollection<string>>(StringComparer.OrdinalIgnoreCase);
}

public enum SecurityEntityType { User, Role }

public record SecurityEntity(string Name, SecurityEntityType EntityType);

public abstract class SecurityEntityProvider
{
    public abstract Task<IEnumerable<string>> GetRolesForUserAsync(string userName);
    public abstract Task<(IEnumerable<string>, int)> FindUsersInRoleAsync(string roleName, string usernameToMatch, int startIndex, int maxRows);
    public abstract Task<IEnumerable<SecurityEntity>> SearchAsync(string partOfValue, string claimType);
    public abstract Task<(IEnumerable<SecurityEntity>, int)> SearchAsync(string partOfValue, string claimType, int startIndex, int maxRows);
}

public class SynchronizedUser
{
    public string? Username { get; set; }
    public string? Email { get; set; }
    public string? GivenName { get; set; }
    public string? Surname { get; set; }
    public IEnumerable<string> Roles { get; set; } = [];
}

public class ListSynchronizedUsersOptions
{
    public int PageIndex { get; set; }
    public int PageSize { get; set; }
}

public class ListSynchronizedRolesOptions
{
    public int PageIndex { get; set; }
    public int PageSize { get; set; }
}

public record PagedSynchronizedResult<T>(IEnumerable<T> PagedResult, int TotalCount);

public interface ISynchronizedUserRepository
{
    Task<PagedSynchronizedResult<SynchronizedUser>> ListAsync(ListSynchronizedUsersOptions options);
    Task SaveAsync(IEnumerable<SynchronizedUser> users);
    Task<IEnumerable<SynchronizedUser>> DeleteInactiveUsersAsync(DateTime notSavedSince);
}

public interface ISynchronizedRoleRepository
{
    Task<PagedSynchronizedResult<string>> ListAsync(ListSynchronizedRolesOptions options);
    Task SaveAsync(IEnumerable<string> roles);
    Task<IEnumerable<string>> DeleteAsync(IEnumerable<string> roles);
}

public interface ISynchronizingUserService
{
    Task SynchronizeAsync(ClaimsIdentity identity);
}

/// <summary>
/// Users and roles live only in this process, so a restart empties both stores and every user must
/// sign in again to reappear; the CMS keeps synchronized users and roles in its database.
/// </summary>
internal class InMemorySynchronizedUserRepository : ISynchronizedUserRepository
{
    private readonly ConcurrentDictionary<string, (SynchronizedUser User, DateTime Saved)> _users = new(StringComparer.OrdinalIgnoreCase);

    public Task<PagedSynchronizedResult<SynchronizedUser>> ListAsync(ListSynchronizedUsersOptions options)
    {
        var all = _users.Values.Select(x => x.User).OrderBy(u => u.Username).ToList();
        return Task.FromResult(new PagedSynchronizedResult<SynchronizedUser>(all.Skip(options.PageIndex * options.PageSize).Take(options.PageSize).ToList(), all.Count));
    }

    public Task SaveAsync(IEnumerable<SynchronizedUser> users)
    {
        foreach (var user in users)
            _users[user.Username!] = (user, DateTime.Now);
        return Task.CompletedTask;
    }

    public Task<IEnumerable<SynchronizedUser>> DeleteInactiveUsersAsync(DateTime notSavedSince)
    {
        var deleted = new List<SynchronizedUser>();
        foreach (var (name, entry) in _users)
        {
            if (entry.Saved < notSavedSince && _users.TryRemove(name, out _))
                deleted.Add(entry.User);
        }
        return Task.FromResult<IEnumerable<SynchronizedUser>>(deleted);
    }
}

internal class InMemorySynchronizedRoleRepository : ISynchronizedRoleRepository
{
    private readonly ConcurrentDictionary<string, string> _roles = new(StringComparer.OrdinalIgnoreCase);

    public Task<PagedSynchronizedResult<string>> ListAsync(ListSynchronizedRolesOptions options)
    {
        var all = _roles.Values.Order().ToList();
        return Task.FromResult(new PagedSynchronizedResult<string>(all.Skip(options.PageIndex * options.PageSize).Take(options.PageSize).ToList(), all.Count));
    }

    public Task SaveAsync(IEnumerable<string> roles)
    {
        foreach (var role in roles)
            _roles.TryAdd(role, role);
        return Task.CompletedTask;
    }

    public Task<IEnumerable<string>> DeleteAsync(IEnumerable<string> roles)
        => Task.FromResult<IEnumerable<string>>(roles.Where(role => _roles.TryRemove(role, out _)).ToList());
}

/// <summary>Stores the signed-in identity, with its names and roles, in the synchronized stores.</summary>
internal class SynchronizingUserService(ISynchronizedUserRepository users, ISynchronizedRoleRepository roles, IOptions<ClaimTypeOptions> claimTypes) : ISynchronizingUserService
{
    public async Task SynchronizeAsync(ClaimsIdentity identity)
    {
        var userRoles = identity.FindAll(identity.RoleClaimType).Select(c => c.Value).Distinct().ToArray();
        await roles.SaveAsync(userRoles);
        await users.SaveAsync([new SynchronizedUser
        {
            Username = identity.Name,
            Email = identity.FindFirst(claimTypes.Value.Email)?.Value,
            GivenName = identity.FindFirst(claimTypes.Value.GivenName)?.Value,
            Surname = identity.FindFirst(claimTypes.Value.Surname)?.Value,
            Roles = userRoles
        }]);
    }
}

/// <summary>Answers user and role look-ups from the synchronized stores.</summary>
public class SynchronizingRolesSecurityEntityProvider(ISynchronizedUserRepository users, ISynchronizedRoleRepository roles) : SecurityEntityProvider
{
    private async Task<List<SynchronizedUser>> AllUsersAsync()
        => (await users.ListAsync(new ListSynchronizedUsersOptions { PageSize = int.MaxValue })).PagedResult.ToList();

    private static bool Matches(string? value, string part) => value?.Contains(part ?? "", StringComparison.OrdinalIgnoreCase) == true;

    public override async Task<IEnumerable<string>> GetRolesForUserAsync(string userName)
        => (await AllUsersAsync()).FirstOrDefault(u => string.Equals(u.Username, userName, StringComparison.OrdinalIgnoreCase))?.Roles ?? [];

    public override async Task<(IEnumerable<string>, int)> FindUsersInRoleAsync(string roleName, string usernameToMatch, int startIndex, int maxRows)
    {
        var names = (await AllUsersAsync())
            .Where(u => u.Roles.Contains(roleName, StringComparer.OrdinalIgnoreCase) && Matches(u.Username, usernameToMatch))
            .Select(u => u.Username!).ToList();
        return (names.Skip(startIndex).Take(maxRows), names.Count);
    }

    public override async Task<IEnumerable<SecurityEntity>> SearchAsync(string partOfValue, string claimType)
        => (await SearchAsync(partOfValue, claimType, 0, int.MaxValue)).Item1;

    public override async Task<(IEnumerable<SecurityEntity>, int)> SearchAsync(string partOfValue, string claimType, int startIndex, int maxRows)
    {
        var found = claimType is ClaimTypes.Role or "role"
            ? (await roles.ListAsync(new ListSynchronizedRolesOptions { PageSize = int.MaxValue })).PagedResult
                .Where(r => Matches(r, partOfValue)).Select(r => new SecurityEntity(r, SecurityEntityType.Role)).ToList()
            : (await AllUsersAsync()).Where(u => Matches(u.Username, partOfValue) || Matches(u.Email, partOfValue))
                .Select(u => new SecurityEntity(u.Username!, SecurityEntityType.User)).ToList();
        return (found.Skip(startIndex).Take(maxRows), found.Count);
    }
}
