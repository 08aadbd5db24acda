/*
 * Runs the example site and its identity service in process through Site and checks each job as a
 * browser sees it. The jobs are the challenge and callback, sign-out, the add-on page and its
 * files, the permissions, sync and data API, health, and token renewal. Site.Browser does not
 * follow redirects, so a test can read a Location header, while site.GetAsync follows them to the
 * final page. ChangeData edits the identity service's data between requests, and
 * StopIdentityService takes it down. Every test creates and disposes its own Site, so cookies and
 * stored users never carry over.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using EPiServer.GarriVel.Synchronization;
using EPiServer.Security;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.DependencyInjection;

namespace EPiServer.GarriVel.Tests;

/// <summary>The jobs as a user meets them: the example site and the identity stand-in, in process.</summary>
public class SiteTests
{
    /// <summary>
    /// An empty InstanceId switches the add-on off: its page and API routes answer 404.
    /// </summary>
    private static readonly Dictionary<string, string?> NoInstance = new() { ["EPiServer:Cms:GarriVel:InstanceId"] = "" };

    [Fact]
    public async Task SignIn_ChallengesWithTheAddOnsParameters_StoresTheUser_AndLetsContentAdminsIn()
    {
        using var site = new Site(new() { ["EPiServer:Cms:GarriVel:IdentityProviderId"] = "idp-7" });
        // A request marked as XMLHttpRequest gets 401 instead of a redirect to the authorize
        // endpoint.
        Assert.Equal(HttpStatusCode.Unauthorized, (await site.Browser.SendAsync(new HttpRequestMessage(HttpMethod.Get, Site.Page)
        {
            Headers = { { "X-Requested-With", "XMLHttpRequest" } }
        })).StatusCode);

        // The login_hint in the page URL is carried into the authorization request.
        var challenge = await site.Browser.GetAsync(Site.Page + "?login_hint=carl.content@example.com");
        var authorize = challenge.Headers.Location!;
        Assert.StartsWith(Site.Authority + "/v1/authorize?", authorize.ToString());
        var query = QueryHelpers.ParseQuery(authorize.Query);
        Assert.Equal("cms-example-client", query["client_id"]);
        // The scope asks for offline_access, which gives the refresh token renewal relies on, and
        // for idx_instancepermissions. Together with S256 PKCE, the hint and the configured idp,
        // these are what the add-on adds to the challenge.
        Assert.Equal("openid profile email offline_access idx_instancepermissions", query["scope"]);
        Assert.Equal("S256", query["code_challenge_method"]);
        Assert.Equal("carl.content@example.com", query["login_hint"]);
        Assert.Equal("idp-7", query["idp"]);
        Assert.False(string.IsNullOrEmpty(query["state"]));

        // Following the redirects through authorize and the callback lands back on the page, with
        // login_hint no longer in the URL.
        var page = await site.GetAsync(authorize.ToString());
        Assert.Equal(HttpStatusCode.OK, page.StatusCode);
        Assert.Equal(Site.Page, page.RequestMessage!.RequestUri!.PathAndQuery);
        // Sign-in alone stores the user, with names and roles taken from the identity service.
        var user = Assert.Single(await site.Services.GetRequiredService<ISynchronizedUserRepository>().ListAllUsersAsync());
        Assert.Equal(("carl.content@example.com", "Carl", "Content"), (user.Email, user.GivenName, user.Surname));
        Assert.Equal(["Content Admins"], user.Roles);

        // A separate Site keeps this sign-in's cookies apart. A Content Editors user is sent to
        // the 403 error page.
        using var editorSite = new Site();
        var editor = await editorSite.SignInAsync("eddie.editor@example.com");
        Assert.Equal(("/util/errors/error403", HttpStatusCode.Forbidden), (editor.RequestMessage!.RequestUri!.AbsolutePath, editor.StatusCode));
    }

    [Fact]
    public async Task SignOut_GoesThroughTheEndSessionPageBackToTheSite_AndTheNextUIRequestSignsInAgain()
    {
        using var site = new Site();
        await site.SignInAsync("ada.admin@example.com");

        // Logout goes through the identity service's end-session page and back to the site root.
        var signedOut = await site.GetAsync("/util/logout");

        Assert.Equal("/", signedOut.RequestMessage!.RequestUri!.AbsolutePath);
        // The cookie is gone, so the next request to the page is challenged again.
        var next = await site.Browser.GetAsync(Site.Page);
        Assert.StartsWith(Site.Authority + "/v1/authorize?", next.Headers.Location!.ToString());
    }

    [Fact]
    public async Task Page_RendersInTheLayoutWithTheMenuEntryAndItsFiles_AndIsGoneWithoutAnInstanceId()
    {
        using var site = new Site();
        var html = await (await site.SignInAsync("ada.admin@example.com")).Content.ReadAsStringAsync();

        // The page is rendered inside the site layout. It shows a menu entry and a root element
        // carrying the API base URL, plus an anti-forgery token.
        Assert.Contains("<title>Dalnonix CMS - User synchronization</title>", html);
        Assert.Contains("<a href=\"/ui/GarriVel/UserSynchronization\">User synchronization</a>", html);
        Assert.Contains("<div id=\"root\" data-epi-api-base-url=\"/api/episerver/garrivel/user-sync\">", html);
        Assert.Contains("name=\"__RequestVerificationToken\"", html);
        foreach (var file in new[] { "ClientResources/user-sync.js", "ClientResources/user-sync.css" })
        {
            // Each script and style file is both linked from the page and served.
            Assert.Contains($"/ui/GarriVel/{file}", html);
            Assert.Equal(HttpStatusCode.OK, (await site.Browser.GetAsync($"/ui/GarriVel/{file}")).StatusCode);
        }

        using var unavailable = new Site(NoInstance);
        var notFound = await unavailable.SignInAsync("ada.admin@example.com");
        Assert.Equal(HttpStatusCode.NotFound, notFound.StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await unavailable.Browser.GetAsync(Site.Api + "/permissions")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await unavailable.Browser.GetAsync(Site.Api + "/data")).StatusCode);
    }

    [Fact]
    public async Task Permissions_LetOnlySuperAdminsSync()
    {
        using var site = new Site();
        await site.SignInAsync("ada.admin@example.com");
        // canSync is true only for the Super Admin user. A Content Admins user sees false, and its
        // sync call is refused with 403 and a message.
        Assert.True((await site.Browser.GetFromJsonAsync<JsonNode>(Site.Api + "/permissions"))!["canSync"]!.GetValue<bool>());

        using var contentAdmin = new Site();
        await contentAdmin.SignInAsync("carl.content@example.com");
        Assert.False((await contentAdmin.Browser.GetFromJsonAsync<JsonNode>(Site.Api + "/permissions"))!["canSync"]!.GetValue<bool>());
        var refused = await contentAdmin.SyncAsync();
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        Assert.Contains("You need Super Admin access", await refused.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Sync_StoresTheInstancesUsersAndRoles_ThenUpdatesAndDeletesWhatChanged()
    {
        using var site = new Site();
        await site.SignInAsync("ada.admin@example.com");
        // A bare POST with no body and no extra headers is refused with 400, while SyncAsync makes
        // the call in the form the site accepts.
        Assert.Equal(HttpStatusCode.BadRequest, (await site.Browser.PostAsync(Site.Api + "/sync", null)).StatusCode);

        var first = (await (await site.SyncAsync()).Content.ReadFromJsonAsync<JsonNode>())!;
        // Only the three users who hold roles on the instance are inserted. The signed-in admin is
        // left out because sign-in already stored that user.
        Assert.Equal(["carl.content@example.com", "eddie.editor@example.com", "tess.team@example.com"], Names(first["insertedUsers"]));
        Assert.Equal(["Content Editors", "Marketing"], first["insertedRoles"]!.AsArray().Select(r => (string)r!).Order());

        // Removes user usr-1005, renames usr-1002 and drops the second role of the web team's
        // first instance permission.
        site.ChangeData(data =>
        {
            var users = data["users"]!.AsArray();
            users.Remove(users.First(u => (string)u!["id"]! == "usr-1005"));
            users.First(u => (string)u!["id"]! == "usr-1002")!["firstName"] = "Edward";
            data["groups"]!.AsArray().First(g => (string)g!["id"]! == "grp-web-team")!["instancePermissions"]![0]!["roles"]!.AsArray().RemoveAt(1);
        });
        var second = (await (await site.SyncAsync()).Content.ReadFromJsonAsync<JsonNode>())!;

        // Nothing is new on the second run. The renamed user and the user whose roles shrank are
        // updated, and the removed user is deleted. Marketing is no longer held by anyone, so it
        // is deleted as an orphaned role.
        Assert.Empty(second["insertedUsers"]!.AsArray());
        Assert.Equal(["eddie.editor@example.com", "tess.team@example.com"], Names(second["updatedUsers"]));
        Assert.Equal(["carl.content@example.com"], Names(second["deletedUsers"]));
        Assert.Equal(["Marketing"], second["deletedRoles"]!.AsArray().Select(r => (string)r!));
    }

    [Fact]
    public async Task Data_ListsTheUsersTheRolesAndOnePairPerHeldRole()
    {
        using var site = new Site();
        await site.SignInAsync("ada.admin@example.com");
        await site.SyncAsync();

        var data = (await site.Browser.GetFromJsonAsync<JsonNode>(Site.Api + "/data"))!;

        // After a sync the API lists all four stored users and the four roles. It gives one
        // userName:roleName pair per role held, six in total.
        Assert.Equal(["ada.admin@example.com", "carl.content@example.com", "eddie.editor@example.com", "tess.team@example.com"], Names(data["users"]));
        Assert.Equal(["Content Admins", "Content Editors", "Marketing", "Super Admin"], data["roles"]!.AsArray().Select(r => (string)r!));
        Assert.Equal(
            ["ada.admin@example.com:Content Admins", "ada.admin@example.com:Super Admin", "carl.content@example.com:Content Admins",
             "eddie.editor@example.com:Content Editors", "tess.team@example.com:Content Editors", "tess.team@example.com:Marketing"],
            data["userRoles"]!.AsArray().Select(p => $"{p!["userName"]}:{p["roleName"]}").Order());
    }

    [Fact]
    public async Task Health_IsHealthyWhileTheIdentityServiceAnswers_AndUnhealthyOnceItStopsOrAnswersWithAnError()
    {
        using var site = new Site();
        // The health endpoint answers with the plain status text.
        Assert.Equal("Healthy", await site.Browser.GetStringAsync("/health"));

        site.StopIdentityService();
        Assert.Equal("Unhealthy", await (await site.Browser.GetAsync("/health")).Content.ReadAsStringAsync());

        // An authority path the identity service does not serve makes the check unhealthy even
        // while the service runs.
        using var missing = new Site(new() { ["EPiServer:Cms:GarriVel:Authority"] = "http://idp.test/oauth2/missing" });
        Assert.Equal("Unhealthy", await (await missing.Browser.GetAsync("/health")).Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task RenewTokens_RefreshesNearlyExpiredTokens_AndSignsOutWhenTheRefreshIsRefused()
    {
        // A 30-second token lifetime puts the token inside the renewal window right after sign-in.
        using var site = new Site(changeData: data => data["tokenLifetime"] = 30);
        await site.SignInAsync("ada.admin@example.com");

        var renewed = await site.Browser.GetAsync(Site.Page);
        Assert.Equal(HttpStatusCode.OK, renewed.StatusCode);
        // Renewal reissues the login cookie, and the renewed principal still has Super Admin
        // rights.
        Assert.Contains(renewed.Headers.GetValues("Set-Cookie"), c => c.StartsWith("oid-login="));
        Assert.True((await site.Browser.GetFromJsonAsync<JsonNode>(Site.Api + "/permissions"))!["canSync"]!.GetValue<bool>());

        // A different client secret makes the identity service refuse the refresh. The site then
        // clears the cookie and challenges again.
        site.ChangeData(data => data["clientSecret"] = "another secret");
        var refused = await site.Browser.GetAsync(Site.Page);
        Assert.StartsWith(Site.Authority + "/v1/authorize?", refused.Headers.Location!.ToString());
        Assert.Contains(refused.Headers.GetValues("Set-Cookie"), c => c.StartsWith("oid-login=;"));
    }

    /// <summary>
    /// Sorting the user names makes the comparisons independent of the order the API returns users
    /// in.
    /// </summary>
    private static IEnumerable<string> Names(JsonNode? users) => users!.AsArray().Select(u => (string)u!["userName"]!).Order();
}
