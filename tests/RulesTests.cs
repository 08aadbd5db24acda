/*
 * Checks the small rules that sign-in and token renewal rest on: reading and removing one query
 * parameter, splitting the instance-permissions URL, building the Basic authorization header, and
 * deciding when a cookie principal is kept, refreshed or rejected. For the renewal cases,
 * ValidateAsync builds a ticket with chosen tokens and runs the cookie scheme's ValidatePrincipal
 * event directly. The test then reads the context's Principal, ShouldRenew flag and stored tokens.
 * Services come from Registrations.Build, sometimes with changed settings or extra site
 * registrations.
 */
using System.Security.Claims;
using System.Text;
using EPiServer.GarriVel.Internal;
using EPiServer.GarriVel.Synchronization;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace EPiServer.GarriVel.Tests;

/// <summary>The rules that sign-in, renewal and the user-management calls rest on.</summary>
public class RulesTests
{
    /// <summary>
    /// The first case shows that the value comes back percent-decoded, so %40 reads as '@'. A
    /// missing parameter or an empty URL gives null, not an empty string.
    /// </summary>
    [Theory]
    [InlineData("/cms?login_hint=ada%40example.com&a=1", "ada@example.com")]
    [InlineData("https://site.test/cms?login_hint=x", "x")]
    [InlineData("/cms?a=1", null)]
    [InlineData("", null)]
    public void UrlHelper_GetsTheParameterOfRelativeAndAbsoluteUrls(string url, string? expected)
        => Assert.Equal(expected, UrlHelper.GetQueryParameter(url, "login_hint"));

    /// <summary>
    /// Removal also drops the separator that went with the parameter. Removing the only one drops
    /// the '?'. Removing a middle one keeps "?a=1&amp;b=2" and the "#top" fragment. An empty URL
    /// stays empty.
    /// </summary>
    [Theory]
    [InlineData("/cms?login_hint=x", "/cms")]
    [InlineData("/page?a=1&login_hint=x&b=2#top", "/page?a=1&b=2#top")]
    [InlineData("https://site.test/page?login_hint=x&b=2", "https://site.test/page?b=2")]
    [InlineData("", "")]
    public void UrlHelper_RemovesTheParameterAndKeepsTheRest(string url, string expected)
        => Assert.Equal(expected, UrlHelper.RemoveQueryParameter(url, "login_hint"));

    [Fact]
    public void InstancePermissionsUrl_TakesTheOriginAndTheSecondLastSegment_AndRefusesAUrlWithoutAnId()
    {
        // The user id is the path segment before the last one, decoded, so "usr%201001" becomes
        // "usr 1001". The base address keeps the scheme, host and port.
        var parsed = InstancePermissionsUrl.Parse("https://idp.test:8443/api/users/usr%201001/permissions");

        Assert.Equal((new Uri("https://idp.test:8443/"), "usr 1001"), (parsed.BaseAddress, parsed.UserId));
        // A path with only "permissions" has no segment before it, so there is no id. A string
        // that is not an absolute URL already fails in Uri parsing.
        Assert.Throws<InvalidOperationException>(() => InstancePermissionsUrl.Parse("https://idp.test/permissions"));
        Assert.Throws<UriFormatException>(() => InstancePermissionsUrl.Parse("not a url"));
    }

    [Fact]
    public void BasicAuthHeaderValue_FormEncodesEachPartBeforeJoiningThem()
    {
        // Each part is form-encoded before the two are joined with ':' and base64-encoded. A colon
        // inside the secret therefore becomes %3A and cannot be taken for the separator. Spaces
        // become '+' and '+' becomes %2B.
        var decoded = Encoding.UTF8.GetString(Convert.FromBase64String(RenewTokens.BasicAuthHeaderValue("my app", "s:cret+1 x")));

        Assert.Equal("my+app:s%3Acret%2B1+x", decoded);
    }

    /// <summary>
    /// The three cases are: no expires_at token, expiry ten minutes ahead, and a token already a
    /// minute expired but with no refresh token. Each leaves the ticket alone.
    /// </summary>
    [Theory]
    [InlineData(null, "refresh-1")]
    [InlineData(600, "refresh-1")]
    [InlineData(-60, null)]
    public async Task RenewTokens_KeepsThePrincipalWhenNoRefreshIsDueOrPossible(int? expiresInSeconds, string? refreshToken)
    {
        using var services = Registrations.Build();

        var context = await ValidateAsync(services, expiresInSeconds, refreshToken);

        Assert.NotNull(context.Principal);
        Assert.False(context.ShouldRenew);
    }

    [Fact]
    public async Task RenewTokens_SignsOutAndRejectsWhenTheRefreshFails()
    {
        var settings = Registrations.Settings();
        // Pointing the authority there makes the refresh request fail, which is the case under
        // test.
        settings["EPiServer:Cms:GarriVel:Authority"] = "http://127.0.0.1:9/oauth2/default";
        using var services = Registrations.Build(settings);

        var context = await ValidateAsync(services, 30, "refresh-1");

        Assert.Null(context.Principal);
        // The sign-out shows as a Set-Cookie that empties the "oid-login" cookie.
        Assert.StartsWith("oid-login=;", context.HttpContext.Response.Headers.SetCookie.ToString());
    }

    [Fact]
    public async Task RenewTokens_KeepsTheStoredRefreshAndIdTokensWhenTheResponseOmitsThem()
    {
        // The token response carries only a new access token and its lifetime, with no
        // refresh_token or id_token.
        var http = new FakeHttp(_ => new { access_token = "access-2", expires_in = 3600 });
        // Setting the token endpoint on the "oid" options sends the refresh to a URL under
        // Site.Authority. FakeHttp answers it with the object above.
        using var services = Registrations.Build(site: s => s.AddSingleton<IHttpClientFactory>(http)
            .Configure<OpenIdConnectOptions>("oid", o => o.Configuration = new() { TokenEndpoint = Site.Authority + "/v1/token" }));

        var context = await ValidateAsync(services, 30, "refresh-1");

        Assert.True(context.ShouldRenew);
        // The access token is replaced, while the refresh and id tokens from the old ticket are
        // carried over.
        Assert.Equal(["refresh-1", "access-2", "id-1"], new[] { "refresh_token", "access_token", "id_token" }.Select(context.Properties.GetTokenValue));
    }

    /// <summary>
    /// Stores the tokens on fresh properties and builds a ticket for the "oid-cookie" scheme with a
    /// Content Admins principal. It then runs the registered ValidatePrincipal event without any
    /// middleware.
    /// </summary>
    private static async Task<CookieValidatePrincipalContext> ValidateAsync(IServiceProvider services, int? expiresInSeconds, string? refreshToken)
    {
        var properties = new AuthenticationProperties();
        var tokens = new List<AuthenticationToken>();
        // expires_at is written in round-trip "o" form relative to now. Here 30 seconds counts as
        // due for refresh and 600 seconds does not.
        if (expiresInSeconds is { } seconds)
            tokens.Add(new AuthenticationToken { Name = "expires_at", Value = DateTimeOffset.UtcNow.AddSeconds(seconds).ToString("o") });
        if (refreshToken is not null)
            tokens.Add(new AuthenticationToken { Name = "refresh_token", Value = refreshToken });
        tokens.Add(new AuthenticationToken { Name = "access_token", Value = "access-1" });
        tokens.Add(new AuthenticationToken { Name = "id_token", Value = "id-1" });
        properties.StoreTokens(tokens);

        var options = services.GetRequiredService<IOptionsMonitor<CookieAuthenticationOptions>>().Get("oid-cookie");
        var context = new CookieValidatePrincipalContext(new DefaultHttpContext { RequestServices = services },
            new AuthenticationScheme("oid-cookie", null, typeof(CookieAuthenticationHandler)), options,
            new AuthenticationTicket(Users.Principal(["Content Admins"]), properties, "oid-cookie"));
        await options.Events.ValidatePrincipal(context);
        return context;
    }
}
