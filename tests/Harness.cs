extern alias identity;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using EPiServer.DependencyInjection;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.Mvc.Testing.Handlers;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;

namespace EPiServer.GarriVel.Tests;

/// <summary>The add-on's services as a site registers them: the CMS stand-in's, then AddGarriVel.</summary>
static class Registrations
{
    public static Dictionary<string, string?> Settings() => new()
    {
        ["EPiServer:Cms:GarriVel:Authority"] = Site.Authority,
        ["EPiServer:Cms:GarriVel:ClientId"] = "cms-example-client",
        ["EPiServer:Cms:GarriVel:ClientSecret"] = "stand in secret+1",
        ["EPiServer:Cms:GarriVel:InstanceId"] = "cms-instance-01",
    };

    /// <summary>
    /// Site registrations run before AddGarriVel, so the add-on sees what the site already
    /// registered, such as a "site" authentication scheme or its own SecurityEntityProvider.
    /// </summary>
    public static ServiceProvider Build(Dictionary<string, string?>? settings = null, bool useAsDefault = false,
        Action<GarriVelOptions>? configure = null, Action<IServiceCollection>? site = null)
    {
        var services = new ServiceCollection()
            .AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(settings ?? Settings()).Build())
            .AddLogging()
            .AddCmsHost();
        site?.Invoke(services);
        services.AddGarriVel(useAsDefault, configure);
        // The Authority here is plain http, and the OpenID Connect handler requires https metadata
        // by default.
        services.Configure<OpenIdConnectOptions>("oid", o => o.RequireHttpsMetadata = false);
        return services.BuildServiceProvider();
    }
}

/// <summary>A user signed in through the identity service with the given roles and claims.</summary>
static class Users
{
    /// <summary>
    /// The identity is authenticated under "oid", takes its name from preferred_username and its
    /// roles from "role" claims, so IsInRole and role policies see the given roles.
    /// </summary>
    public static ClaimsPrincipal Principal(string[] roles, params Claim[] claims)
        => new(new ClaimsIdentity(roles.Select(r => new Claim("role", r)).Concat(claims), "oid", "preferred_username", "role"));

    public static HttpContext Context(IServiceProvider services, params string[] roles)
        => new DefaultHttpContext { RequestServices = services, User = Principal(roles) };
}

/// <summary>An HTTP client factory whose clients all answer through the given function.</summary>
sealed class FakeHttp(Func<HttpRequestMessage, object> answer) : HttpMessageHandler, IHttpClientFactory
{
    public readonly List<Uri> Requests = [];

    /// <summary>
    /// Passing false leaves this handler undisposed when a client is disposed, so every client
    /// shares it and its Requests list.
    /// </summary>
    public HttpClient CreateClient(string name) => new(this, false);

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Requests.Add(request.RequestUri!);
        // Each answer is serialised as JSON in a response with the default 200 status.
        return Task.FromResult(new HttpResponseMessage { Content = JsonContent.Create(answer(request)) });
    }
}

/// <summary>
/// The example site and the identity stand-in in process, each on its own test server, with a
/// browser that keeps cookies and follows redirects from one to the other.
/// </summary>
sealed class Site : IDisposable
{
    /// <summary>
    /// The host idp.test is what Router uses to send a request to the identity server.
    /// </summary>
    public const string Authority = "http://idp.test/oauth2/default";
    public const string Page = "/ui/GarriVel/UserSynchronization";
    public const string Api = "/api/episerver/garrivel/user-sync";
    private readonly WebApplicationFactory<identity::IdentityData> _idp;
    private readonly WebApplicationFactory<Program> _cms;
    public readonly string DataFile = Path.GetTempFileName();
    public readonly HttpClient Browser;

    public Site(Dictionary<string, string?>? settings = null, Action<JsonNode>? changeData = null)
    {
        // The first copy reads the checked-in data file and writes the edited result to the temp
        // DataFile.
        ChangeData(changeData ?? (_ => { }), Path.Combine(Root, "stubs/Identity/data.json"));
        _idp = new WebApplicationFactory<identity::IdentityData>().WithWebHostBuilder(b => b.UseSetting("DataFile", DataFile));
        _cms = new WebApplicationFactory<Program>().WithWebHostBuilder(b =>
        {
            // The Authority defaults to the idp.test address unless the given settings name
            // another.
            b.ConfigureAppConfiguration((_, c) => c.AddInMemoryCollection(new Dictionary<string, string?>(settings ?? [])
            {
                ["EPiServer:Cms:GarriVel:Authority"] = settings?.GetValueOrDefault("EPiServer:Cms:GarriVel:Authority") ?? Authority
            }));
            b.ConfigureTestServices(s =>
            {
                // Both the OpenID Connect back channel and every factory-made HttpClient go to the
                // identity server in memory, so discovery, keys, token calls and the user API
                // never touch the network.
                s.Configure<OpenIdConnectOptions>("oid", o => o.BackchannelHttpHandler = _idp.Server.CreateHandler());
                s.ConfigureAll<HttpClientFactoryOptions>(o => o.HttpMessageHandlerBuilderActions.Add(h => h.PrimaryHandler = _idp.Server.CreateHandler()));
            });
        });
        Browser = new HttpClient(new CookieContainerHandler { InnerHandler = new Router(_cms.Server.CreateHandler(), _idp.Server.CreateHandler()) })
        {
            BaseAddress = new Uri("http://localhost")
        };
    }

    public IServiceProvider Services => _cms.Services;

    private static string Root
    {
        get
        {
            // Walks up from the test output folder to the folder holding GarriVel.slnx. If none is
            // found, dir becomes null and the next check throws a NullReferenceException.
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "GarriVel.slnx")))
                dir = dir.Parent!;
            return dir.FullName;
        }
    }

    /// <summary>Edits the identity stand-in's data file, which it reads afresh on each request.</summary>
    public void ChangeData(Action<JsonNode> change, string? from = null)
    {
        var data = JsonNode.Parse(File.ReadAllText(from ?? DataFile))!;
        change(data);
        File.WriteAllText(DataFile, data.ToJsonString());
    }

    public async Task<HttpResponseMessage> GetAsync(string url, HttpRequestMessage? request = null)
    {
        var response = await Browser.SendAsync(request ?? new HttpRequestMessage(HttpMethod.Get, url));
        // The browser handler chain does not follow redirects, so this loop does it. It follows at
        // most 10 hops of 301, 302 or 303 as GETs and resolves a relative Location against the
        // last request's URI. A 307 or 308 is returned as it is.
        for (var i = 0; i < 10 && (int)response.StatusCode is 301 or 302 or 303 && response.Headers.Location is { } location; i++)
            response = await Browser.GetAsync(new Uri(response.RequestMessage!.RequestUri!, location));
        return response;
    }

    /// <summary>Opens the user-sync page as the user, signing in through the identity stand-in.</summary>
    public Task<HttpResponseMessage> SignInAsync(string email) => GetAsync($"{Page}?login_hint={email}");

    public async Task<HttpResponseMessage> SyncAsync()
    {
        var page = await (await GetAsync(Page)).Content.ReadAsStringAsync();
        // The regex needs the attributes in the order name, type, value. Without a match the token
        // is an empty string, and the header is still sent.
        var token = Regex.Match(page, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        var request = new HttpRequestMessage(HttpMethod.Post, Api + "/sync");
        request.Headers.Add("RequestVerificationToken", token);
        // The antiforgery cookie from the page load goes with this POST through the browser's
        // cookie container.
        return await Browser.SendAsync(request);
    }

    public void StopIdentityService() => _idp.Dispose();

    public void Dispose()
    {
        Browser.Dispose();
        _cms.Dispose();
        _idp.Dispose();
        File.Delete(DataFile);
    }

    private sealed class Router(HttpMessageHandler site, HttpMessageHandler idp) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => new HttpMessageInvoker(request.RequestUri!.Host == "idp.test" ? idp : site, false).SendAsync(request, cancellationToken);
    }
}
