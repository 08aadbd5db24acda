/*
 * Checks what AddGarriVel's registrations do inside a host built by Registrations.Build. Each test
 * builds its own provider, often with extra settings, code configuration or site registrations.
 * The tests cover option binding and precedence, the choice of authentication scheme per request,
 * the merging of security entity providers, notification user search, the global header entry and
 * the CMS admin policy. Several tests first seed the synchronized role and user repositories
 * through SeedAsync.
 */
using System.Security.Claims;
using EPiServer.GarriVel.Internal;
using EPiServer.Notification;
using EPiServer.Security;
using EPiServer.Shell.Modules;
using EPiServer.Shell.Navigation.Internal;
using EPiServer.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace EPiServer.GarriVel.Tests;

/// <summary>The jobs that AddGarriVel's registrations do inside the host.</summary>
public class RegistrationTests
{
    [Fact]
    public void Options_BindBothSectionsThenCodeThenHostingKeys_AndReachBothSchemesAndTheUIPaths()
    {
        // Precedence traced. ClientId is "first" from the GarriVel section, then "second" from the
        // GarriVelOptions section. IdentityProviderId is "from-config", then "from-code" from the
        // configure action. InstanceId is "from-code", then "hosting-instance" from the hosting
        // key. The client secret also comes from a hosting key.
        var settings = Registrations.Settings();
        settings["EPiServer:Cms:GarriVel:ClientId"] = "first";
        settings["EPiServer:Cms:GarriVelOptions:ClientId"] = "second";
        settings["EPiServer:Cms:GarriVelOptions:AccessDeniedPath"] = "/denied";
        settings["EPiServer:Cms:GarriVel:IdentityProviderId"] = "from-config";
        settings["TurnstileOktaClientSecret"] = "hosting secret";
        settings["TurnstileEnvironmentInstanceId"] = "hosting-instance";
        using var services = Registrations.Build(settings, configure: o => (o.IdentityProviderId, o.InstanceId) = ("from-code", "from-code"));

        var options = services.GetRequiredService<IOptions<GarriVelOptions>>().Value;
        Assert.Equal(("second", "hosting secret", "hosting-instance", "from-code"), (options.ClientId, options.ClientSecret, options.InstanceId, options.IdentityProviderId));
        var oid = services.GetRequiredService<IOptionsMonitor<OpenIdConnectOptions>>().Get("oid");
        Assert.Equal((Site.Authority, "second", "hosting secret", "/denied"), (oid.Authority, oid.ClientId, oid.ClientSecret, oid.AccessDeniedPath.Value));
        // The audience the tokens must carry is the resolved ClientId, and the issuer is the
        // Authority.
        Assert.Equal(("second", Site.Authority), (oid.TokenValidationParameters.ValidAudience, oid.TokenValidationParameters.ValidIssuer));
        Assert.Equal("/denied", services.GetRequiredService<IOptionsMonitor<CookieAuthenticationOptions>>().Get("oid-cookie").AccessDeniedPath.Value);
        Assert.Equal("~/ui", services.GetRequiredService<IOptions<ProtectedModuleOptions>>().Value.RootPath);
        // The stub's default EditUrl would give "/EPiServer/CMS", so the registrations must set
        // the edit URL under the "~/ui" root.
        Assert.Equal("/ui/cms", services.GetRequiredService<UIPathResolver>().UIPath);
    }

    /// <summary>
    /// Paths under /ui, the add-on's API, the AdditionalPaths entry "/extra" and any request with
    /// epieditmode get "oid". A plain page gets the site's "site" default. "/uikit" begins with the
    /// text "/ui" but is not under it, so prefixes are matched by whole path segments.
    /// </summary>
    [Theory]
    [InlineData("/ui/cms/edit", "", "oid")]
    [InlineData("/ui/OtherModule/Start", "", "oid")]
    [InlineData("/api/episerver/garrivel/user-sync/data", "", "oid")]
    [InlineData("/extra/page", "", "oid")]
    [InlineData("/en/start", "?epieditmode=true", "oid")]
    [InlineData("/en/start", "?epieditmode=false", "oid")]
    [InlineData("/en/start", "", "site")]
    [InlineData("/uikit", "", "site")]
    public async Task SchemeProvider_UsesOidForUIRequestsAndTheSitesDefaultElsewhere(string path, string query, string expected)
    {
        using var services = Registrations.Build(configure: o => o.AdditionalPaths.Add("/extra"), site: s => s.AddAuthentication("site").AddCookie("site"));
        // The scheme provider sees the request through IHttpContextAccessor, so this context
        // decides which branch it takes.
        services.GetRequiredService<IHttpContextAccessor>().HttpContext = new DefaultHttpContext { Request = { Path = path, QueryString = new QueryString(query) } };

        var schemes = services.GetRequiredService<IAuthenticationSchemeProvider>();

        Assert.Equal(expected, (await schemes.GetDefaultAuthenticateSchemeAsync())?.Name);
        Assert.Equal(expected, (await schemes.GetDefaultChallengeSchemeAsync())?.Name);
        Assert.Equal(expected, (await schemes.GetDefaultForbidSchemeAsync())?.Name);
    }

    [Fact]
    public async Task SchemeProvider_UsesOidEverywhereWhenItIsTheDefault()
    {
        // With useAsDefault, even a plain site page such as "/en/start" gets "oid".
        using var services = Registrations.Build(useAsDefault: true);
        services.GetRequiredService<IHttpContextAccessor>().HttpContext = new DefaultHttpContext { Request = { Path = "/en/start" } };

        Assert.Equal("oid", (await services.GetRequiredService<IAuthenticationSchemeProvider>().GetDefaultChallengeSchemeAsync())?.Name);
    }

    [Fact]
    public async Task SecurityEntities_MergeTheSynchronizedAndTheSitesOwn_OrComeFromTheSynchronizedAlone()
    {
        using var single = Registrations.Build();
        await SeedAsync(single, ("ada@example.com", null, ["Content Admins"]));
        var synchronized = single.GetRequiredService<SecurityEntityProvider>();
        Assert.IsType<GarriVelSecurityEntityProvider>(synchronized);
        Assert.Equal(["Content Admins"], await synchronized.GetRolesForUserAsync("ada@example.com"));
        Assert.Equal(["ada@example.com"], (await synchronized.SearchAsync("ADA", ClaimTypes.Name)).Select(e => e.Name));

        using var merged = Registrations.Build(site: s => s.AddTransient<SecurityEntityProvider, SiteProvider>());
        await SeedAsync(merged, ("ada@example.com", null, ["Content Admins"]));
        var both = merged.GetRequiredService<SecurityEntityProvider>();
        // The merged provider puts the synchronized roles first, then the site's. Users from both
        // sources are joined, and the totals add up: 1 + 1 = 2.
        Assert.Equal(["Content Admins", "WebAdmins"], await both.GetRolesForUserAsync("ada@example.com"));
        var (users, total) = await both.FindUsersInRoleAsync("Content Admins", "", 0, 10);
        Assert.Equal(["ada@example.com", "site.user"], users);
        Assert.Equal(2, total);
        // SiteProvider's unpaged SearchAsync throws, so the merged provider must reach the site
        // through the paged overload.
        Assert.Equal(["Content Admins", "WebAdmins"], (await both.SearchAsync("a", "role")).Select(e => e.Name));
    }

    [Fact]
    public async Task NotificationUsers_MatchNameOrEmailIgnoringCase_OnePageAtATime()
    {
        using var services = Registrations.Build();
        await SeedAsync(services, ("ada", "ada@example.com", []), ("bob", "bob@elsewhere.test", []), ("carl.example", null, []), ("dora", "dora@example.com", []));
        var users = services.GetRequiredService<IQueryableNotificationUsers>();

        // "EXAMPLE" matches ada and dora by e-mail and "carl.example" by name, but not bob, so the
        // total is 3. With zero-based page 1 of size 2, the page holds only the third match, dora.
        var (page, total) = await users.FindAsync("EXAMPLE", 1, 2);

        Assert.Equal(3, total);
        Assert.Equal(["dora"], page);
    }

    [Fact]
    public async Task GlobalHeader_ShowsTheSyncEntryToContentAdminsOnly_AndNoneWithoutAnInstanceId()
    {
        using var services = Registrations.Build();
        var header = services.GetRequiredService<GlobalHeader>();

        Assert.True(header.Show);
        var entry = Assert.Single(await header.GetItemsAsync(Users.Context(services, "Content Admins")));
        Assert.Equal(("User synchronization", "/ui/GarriVel/UserSynchronization"), (entry.Text, entry.Url));
        Assert.Empty(await header.GetItemsAsync(Users.Context(services, "Content Editors")));

        var settings = Registrations.Settings();
        // An empty InstanceId takes the entry away even from a Content Admin.
        settings["EPiServer:Cms:GarriVel:InstanceId"] = "";
        using var unavailable = Registrations.Build(settings);
        Assert.Empty(await unavailable.GetRequiredService<GlobalHeader>().GetItemsAsync(Users.Context(unavailable, "Content Admins")));
    }

    [Fact]
    public async Task MappedRoles_LetContentAdminsThroughTheCmsAdminPolicy()
    {
        using var services = Registrations.Build();
        var authorization = services.GetRequiredService<IAuthorizationService>();

        // Only the mapped "Content Admins" role passes "episerver:cmsadmin". Another admin-like
        // name such as "Commerce Admins" does not.
        foreach (var (role, allowed) in new[] { ("Content Admins", true), ("Content Editors", false), ("Commerce Admins", false) })
        {
            var context = Users.Context(services, role);
            Assert.Equal(allowed, (await authorization.AuthorizeAsync(context.User, context, "episerver:cmsadmin")).Succeeded);
        }
    }

    private static async Task SeedAsync(IServiceProvider services, params (string Name, string? Email, string[] Roles)[] users)
    {
        // Roles are passed as they come from all users, so a role shared by two users appears
        // twice.
        await services.GetRequiredService<ISynchronizedRoleRepository>().SaveAsync(users.SelectMany(u => u.Roles));
        await services.GetRequiredService<ISynchronizedUserRepository>().SaveAsync(
            users.Select(u => new SynchronizedUser { Username = u.Name, Email = u.Email, Roles = u.Roles }));
    }

    /// <summary>The site's own provider, as a site with its own user store has it.</summary>
    private sealed class SiteProvider : SecurityEntityProvider
    {
        public override Task<IEnumerable<string>> GetRolesForUserAsync(string userName) => Task.FromResult<IEnumerable<string>>(["WebAdmins"]);
        public override Task<(IEnumerable<string>, int)> FindUsersInRoleAsync(string roleName, string usernameToMatch, int startIndex, int maxRows)
            => Task.FromResult<(IEnumerable<string>, int)>((["site.user"], 1));
        public override Task<IEnumerable<SecurityEntity>> SearchAsync(string partOfValue, string claimType) => throw new NotSupportedException();
        public override Task<(IEnumerable<SecurityEntity>, int)> SearchAsync(string partOfValue, string claimType, int startIndex, int maxRows)
            => Task.FromResult<(IEnumerable<SecurityEntity>, int)>(([new SecurityEntity("WebAdmins", SecurityEntityType.Role)], 1));
    }
}
