/*
 * Tests the synchronization pieces against the in-memory repositories from Registrations.
 * UserSyncService reads from FakeApi and writes users and roles, reporting what it inserted,
 * updated and deleted. UserSyncController turns the sync's exceptions into status codes, depending
 * on the database mode. UserGroupsReader pages group requests over FakeHttp.
 * UserManagementApiClient reads the signed-in access token through TokenAuthentication to find the
 * user, then the organization, then the instance's roles per group.
 */
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using System.Text;
using EPiServer.DataAbstraction;
using EPiServer.GarriVel.Synchronization;
using EPiServer.Security;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace EPiServer.GarriVel.Tests;

/// <summary>The rules of the user synchronization: the service, the controller's answers and the API reads.</summary>
public class SyncTests
{
    [Fact]
    public async Task SyncService_InsertsMergesUpdatesAndDeletesStaleUsersAndOrphanedRoles()
    {
        using var services = Registrations.Build();
        var users = services.GetRequiredService<ISynchronizedUserRepository>();
        var roles = services.GetRequiredService<ISynchronizedRoleRepository>();
        // The seeded user whose name is no longer in the API is the one expected to be deleted.
        // The other seeded user stays and is updated.
        await roles.SaveAsync(["Authors", "Admins"]);
        await users.SaveAsync([new SynchronizedUser { Username = "gone@example.com", Roles = ["Authors"] },
            new SynchronizedUser { Username = "kept@example.com", GivenName = "Kim", Roles = ["Admins"] }]);
        // Groups A, B and T map to roles, with T mapping to none. The hundred users in group C,
        // which has no entry, come first. That puts the users with access at index 100 and later,
        // so they are only found if the service reads past the first hundred.
        var api = new FakeApi(new() { ["A"] = ["Editors"], ["B"] = ["editors", "Admins"], ["T"] = [] },
            [.. Enumerable.Range(0, 100).Select(i => new UserInfo("No", "Access", $"no{i}@example.com", ["C"])),
             new UserInfo("Ann", "", "ann@example.com", ["A", "B"]), new UserInfo("Kim", "", "kept@example.com", ["B"]),
             new UserInfo("Ted", "Team", "ted@example.com", ["T"])]);

        // "editors" from group B merges into "Editors" from group A, so Editors is the only role
        // inserted. Admins already existed. The T-only user gets no roles and is not stored, and
        // Authors loses its last holder and is deleted.
        var first = await Service(services, api).SyncUsersAndRolesAsync();

        Assert.Equal(["Editors"], first.InsertedRoles);
        Assert.Equal(["ann@example.com"], first.InsertedUsers.Select(u => u.UserName));
        Assert.Equal(["kept@example.com"], first.UpdatedUsers.Select(u => u.UserName));
        Assert.Equal(["gone@example.com"], first.DeletedUsers.Select(u => u.UserName));
        Assert.Equal(["Authors"], first.DeletedRoles);
        var ann = Assert.Single(await users.ListAllUsersAsync(), u => u.Username == "ann@example.com");
        Assert.Equal(["Admins", "Editors"], ann.Roles.Order());
        // An empty surname from the API is stored as null.
        Assert.Null(ann.Surname);

        // Index 100 is the first user with access. Changing only that user's first name makes them
        // the only update on the second run, so unchanged users are not rewritten.
        api.Users[100] = api.Users[100] with { FirstName = "Anna" };
        var second = await Service(services, api).SyncUsersAndRolesAsync();

        Assert.Equal(["ann@example.com"], second.UpdatedUsers.Select(u => u.UserName));
        Assert.Empty(second.InsertedUsers.Concat(second.DeletedUsers));
        Assert.Empty(second.InsertedRoles.Concat(second.DeletedRoles));
    }

    [Fact]
    public async Task SyncService_ThrowsAndDeletesNothingWhenNoUserHasAccess()
    {
        using var services = Registrations.Build();
        await services.GetRequiredService<ISynchronizedRoleRepository>().SaveAsync(["Authors"]);
        await services.GetRequiredService<ISynchronizedUserRepository>().SaveAsync([new SynchronizedUser { Username = "old@example.com" }]);

        // No API user holds any role here, so the service throws before writing. The stored user
        // and role are both still there afterwards.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            Service(services, new FakeApi(new() { ["A"] = ["Editors"] }, [new UserInfo("No", "One", "no@example.com", ["C"])])).SyncUsersAndRolesAsync());

        Assert.Single(await services.GetRequiredService<ISynchronizedUserRepository>().ListAllUsersAsync());
        Assert.Equal(["Authors"], await services.GetRequiredService<ISynchronizedRoleRepository>().ListAllRolesAsync());
    }

    /// <summary>
    /// A validation failure gives 400. A conflict gives 409, or 503 when the database is read-only.
    /// </summary>
    [Theory]
    [InlineData("validation", "ReadWrite", 400)]
    [InlineData("conflict", "ReadWrite", 409)]
    [InlineData("conflict", "ReadOnly", 503)]
    public async Task Controller_MapsTheSyncsFailuresToStatusCodes(string failure, string databaseMode, int status)
    {
        var settings = Registrations.Settings();
        settings["EPiServer:Cms:DatabaseMode"] = databaseMode;
        using var services = Registrations.Build(settings);
        // FailingSync is passed as the sync service. The usersync_admin claim lets the call reach
        // the sync, so the status comes from the exception mapping.
        var controller = ActivatorUtilities.CreateInstance<UserSyncController>(services, new FailingSync(failure));
        controller.ControllerContext.HttpContext = new DefaultHttpContext
        {
            RequestServices = services,
            User = Users.Principal(["Content Admins"], new Claim("epi:usersync_admin", "true"))
        };

        var result = (await controller.SyncUsersAndRolesAsync()).Result;

        Assert.Equal(status, Assert.IsAssignableFrom<ObjectResult>(result).StatusCode);
    }

    [Fact]
    public async Task GroupsReader_PagesUntilAShortPageAndDropsGroupsSeenBefore()
    {
        // With a total of 150, the first page returns g0 to g99. The second returns g99 to g148,
        // which is 50 groups and one repeat.
        var http = new FakeHttp(request => request.RequestUri!.Query.Contains("offset=0")
            ? Groups(150, Enumerable.Range(0, 100))
            : Groups(150, Enumerable.Range(99, 50)));

        var groups = await new UserGroupsReader(http).GetGroupsAsync(new Uri("https://idp.test/"), "token", "u1", "org-1", "", includeTeams: true);

        // The repeated g99 is dropped, leaving 149 groups. The 50-group page is short, so no
        // request for offset 200 is made even though 150 were announced.
        Assert.Equal(149, groups.Length);
        // includeTeams: true is sent as excludeTeams=false. The empty argument adds nothing to the
        // query.
        Assert.Equal(["?users=u1&size=100&offset=0&organizationId=org-1&excludeTeams=false", "?users=u1&size=100&offset=100&organizationId=org-1&excludeTeams=false"],
            http.Requests.Select(r => r.Query));
    }

    [Fact]
    public async Task ApiClient_FindsTheOrganisationThroughTheUsersGroupOnTheInstance_AndMapsRolesOfThatInstanceOnly()
    {
        UserGroup Group(string id, string org, params (string Instance, string[] Roles)[] permissions) => new(default, "", "", "Group", id,
            [.. permissions.Select(p => new InstancePermission(p.Instance, [.. p.Roles.Select(r => new Role([], r, r, []))]))], [], default, id, org, [], 0);
        // The users=u1 query returns the user's own groups, one per organization and instance. The
        // other query returns the organization's groups.
        var http = new FakeHttp(request => request.RequestUri!.Query.Contains("users=u1")
            ? new UserGroupsResponse([Group("own-other", "org-other", ("other-instance", ["Editors"])), Group("own", "org-1", ("cms-instance-01", ["Editors"]))], [], 2)
            : new UserGroupsResponse([Group("g1", "org-1", ("cms-instance-01", ["Editors", "editors", "Admins"]), ("other-instance", ["Owners"])), Group("g2", "org-1", ("other-instance", ["Owners"]))], [], 2));
        var services = new ServiceCollection().AddSingleton<IAuthenticationService>(new TokenAuthentication()).BuildServiceProvider();
        var accessor = new HttpContextAccessor { HttpContext = new DefaultHttpContext { RequestServices = services } };
        var options = Options.Create(new GarriVelOptions { InstanceId = "cms-instance-01" });

        var instanceRoles = await new UserManagementApiClient(http, accessor, new UserGroupsReader(http), options).GetInstanceRolesByGroupAsync();

        // The organization comes from the user's group that has permissions on the configured
        // instance, not from the first group.
        Assert.Equal("org-1", instanceRoles.OrganizationId);
        // Only roles on cms-instance-01 are kept, and "editors" is dropped as a case-insensitive
        // repeat of "Editors". g2 has no roles on the instance, so it is left out.
        Assert.Equal(["Editors", "Admins"], Assert.Single(instanceRoles.RolesByGroup, g => g.Key == "g1").Value);
        Assert.Single(instanceRoles.RolesByGroup);
        // The organization's groups are fetched filtered to the configured instance.
        Assert.Contains(http.Requests, r => r.Query == "?size=100&offset=0&organizationId=org-1&instanceIds=cms-instance-01&excludeTeams=false");
    }

    private static UserSyncService Service(IServiceProvider services, IUserManagementApiClient api) => new(
        services.GetRequiredService<ISynchronizedUserRepository>(), services.GetRequiredService<ISynchronizedRoleRepository>(), api, TimeProvider.System);

    private static UserGroupsResponse Groups(int total, IEnumerable<int> ids)
        => new([.. ids.Select(i => new UserGroup(default, "", "", "Group", $"g{i}", [], [], default, $"g{i}", "org-1", [], 0))], [], total);

    private sealed class FakeApi(Dictionary<string, string[]> rolesByGroup, List<UserInfo> users) : IUserManagementApiClient
    {
        /// <summary>
        /// Public and mutable so a test can swap one user between two syncs. GetUsersAsync pages
        /// over it with Skip and Take.
        /// </summary>
        public readonly List<UserInfo> Users = users;
        public Task<UserInfo[]> GetUsersAsync(string organizationId, int startIndex, int maxRows) => Task.FromResult(Users.Skip(startIndex).Take(maxRows).ToArray());
        public Task<InstanceRoles> GetInstanceRolesByGroupAsync() => Task.FromResult(new InstanceRoles("org-1", rolesByGroup));
        public Task<bool> IsSuperAdminAsync() => Task.FromResult(true);
    }

    private sealed class FailingSync(string failure) : IUserSyncService
    {
        public Task<SyncResult> SyncUsersAndRolesAsync() => failure == "validation"
            ? throw new ValidationException("Invalid user.")
            : throw new ConflictingResourceException("Role in use.");
    }

    /// <summary>The signed-in cookie's tokens: an access token whose instance_permissions name user u1.</summary>
    private sealed class TokenAuthentication : IAuthenticationService
    {
        /// <summary>
        /// Base64url without padding, the encoding of JWT segments.
        /// </summary>
        private static string Part(string json) => Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        public Task<AuthenticateResult> AuthenticateAsync(HttpContext context, string? scheme)
        {
            var properties = new AuthenticationProperties();
            // The token has an "alg: none" header, a payload with only the instance_permissions
            // URL, and an empty signature after the last dot. The client takes the identity
            // service origin and user u1 from it.
            properties.StoreTokens([new AuthenticationToken { Name = "access_token",
                Value = $"{Part("{\"alg\":\"none\"}")}.{Part("{\"instance_permissions\":\"https://idp.test/api/users/u1/permissions\"}")}." }]);
            return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(), properties, scheme!)));
        }

        /// <summary>
        /// Only AuthenticateAsync is expected to be called in these tests, so the other members
        /// throw.
        /// </summary>
        public Task ChallengeAsync(HttpContext context, string? scheme, AuthenticationProperties? properties) => throw new NotSupportedException();
        public Task ForbidAsync(HttpContext context, string? scheme, AuthenticationProperties? properties) => throw new NotSupportedException();
        public Task SignInAsync(HttpContext context, string? scheme, ClaimsPrincipal principal, AuthenticationProperties? properties) => throw new NotSupportedException();
        public Task SignOutAsync(HttpContext context, string? scheme, AuthenticationProperties? properties) => throw new NotSupportedException();
    }
}
