/*
 * Registers external sign-in for the CMS. It binds options from configuration and adds a health
 * check. It sets up a cookie scheme "oid-cookie" and an OpenID Connect scheme "oid" that signs
 * into that cookie, plus named HTTP clients, notification users, UI sign-in and security entity
 * wrappers, and the user-sync controller. A login runs from the challenge, through the redirect
 * event below and the code exchange, to the cookie sign-in, whose OnSignedIn event synchronises
 * the user. useAsDefault decides whether "oid" becomes the default scheme or a wrapping scheme
 * provider chooses per request. The authentication builder is returned so callers can chain more
 * schemes.
 */
using System.Net.Http;
using System.Security.Claims;
using EPiServer.GarriVel;
using EPiServer.GarriVel.Internal;
using EPiServer.GarriVel.Synchronization;
using EPiServer.Notification;
using EPiServer.Notification.Internal;
using EPiServer.Security;
using EPiServer.Shell.Modules;
using EPiServer.Shell.Security;
using EPiServer.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.OAuth.Claims;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Options;

namespace EPiServer.DependencyInjection;

public static class GarriVelServiceCollectionExtensions
{
    private static readonly string HealthCheckName = "garrivel";
    private static readonly string[] HealthCheckTags = ["dalnonix", "identity"];

    public static AuthenticationBuilder AddGarriVel(
        this IServiceCollection services,
        bool useAsDefault = false,
        Action<GarriVelOptions>? configureOptions = null)
    {
        ArgumentNullException.ThrowIfNull(services);
        // Both sections bind in registration order, so a key present in the second section
        // overrides the same key from the first.
        var options = services.AddOptions<GarriVelOptions>()
            .BindConfiguration("EPiServer:Cms:GarriVel")
            .BindConfiguration("EPiServer:Cms:GarriVelOptions");

        if (configureOptions is not null)
        {
            // Registered after the bindings, so values set in code win over configuration.
            options.Configure(configureOptions);
        }

        // These are the raw OpenID Connect claim names, which reach the identity unchanged because
        // MapInboundClaims is false below.
        services.Configure<ClaimTypeOptions>(options =>
        {
            options.Email = "email";
            options.GivenName = "given_name";
            options.Surname = "family_name";
        });

        services.AddHealthChecks()
            .AddCheck<IdentityHealthCheck>(HealthCheckName, tags: HealthCheckTags);

        var builder = services
            .ConfigureOptions<BindDxpConfig>()
            .ConfigureOptions<ConfigureAuth>()
            .ConfigureOptions<ConfigureGlobalHeader>()
            .ConfigureOptions<RenewTokens>()
            .ConfigureOptions<HandleInstancePermissions>()
            .ConfigureOptions<MapVirtualRoles>()
            .ConfigureOptions<SetUiPath>()
            .AddAuthentication()
            .AddCookie(GarriVelDefaults.CookieSchemeName, options =>
            {
                options.Cookie.Name = GarriVelDefaults.CookieName;
                // Runs each time the cookie is issued, so every sign-in resynchronises the user; a
                // principal without a ClaimsIdentity is skipped.
                options.Events.OnSignedIn = async ctx =>
                {
                    if (ctx.Principal?.Identity is ClaimsIdentity identity)
                    {
                        await ctx.HttpContext.RequestServices.GetRequiredService<ISynchronizingUserService>().SynchronizeAsync(identity);
                    }
                };
            })
            .AddOpenIdConnect(GarriVelDefaults.SchemeName, GarriVelDefaults.DisplayName, options =>
            {
                // Authorization code flow with PKCE; SaveTokens keeps the returned tokens in the
                // cookie's authentication properties.
                options.ResponseType = "code";
                options.SignInScheme = GarriVelDefaults.CookieSchemeName;
                options.SignOutScheme = GarriVelDefaults.CookieSchemeName;
                options.CallbackPath = "/signin-oid";
                options.RemoteSignOutPath = "/signout-remote-oid";
                options.SignedOutCallbackPath = "/signout-oid";
                options.SignedOutRedirectUri = "/";
                options.UsePkce = true;
                options.SaveTokens = true;
                // The handler starts with its own default scopes, so they are cleared and only
                // GarriVelDefaults.Scopes are sent.
                options.Scope.Clear();
                foreach (var s in GarriVelDefaults.Scopes)
                {
                    options.Scope.Add(s);
                }
                options.GetClaimsFromUserInfoEndpoint = true;
                options.MapInboundClaims = false;
                // Copies "role" from the userinfo JSON; when it is an array, each string becomes
                // its own role claim.
                options.ClaimActions.Add(new JsonKeyClaimAction(GarriVelDefaults.RoleClaimType, ClaimValueTypes.String, "role"));
                // NameClaimType and RoleClaimType make Identity.Name and IsInRole read these
                // claims; expiry may be off by up to one minute.
                options.TokenValidationParameters = new Microsoft.IdentityModel.Tokens.TokenValidationParameters
                {
                    AuthenticationType = GarriVelDefaults.AuthenticationType,
                    NameClaimType = GarriVelDefaults.NameClaimType,
                    RoleClaimType = GarriVelDefaults.RoleClaimType,
                    ValidateAudience = true,
                    ValidateIssuer = true,
                    ValidateLifetime = true,
                    RequireExpirationTime = true,
                    ClockSkew = TimeSpan.FromMinutes(1)
                };

                options.Events.OnRedirectToIdentityProvider = ctx =>
                {
                    // Keeps browsers and proxies from caching the challenge response.
                    ctx.Response.Headers.CacheControl = "no-cache,no-store";
                    // AJAX calls, and responses already marked 401, get a bare 401 instead of a
                    // redirect to the login page; HandleResponse stops the handler from writing
                    // the redirect.
                    if (ctx.Request.Headers.XRequestedWith.FirstOrDefault()?.Equals("XMLHttpRequest", StringComparison.OrdinalIgnoreCase) == true ||
                        ctx.Response.StatusCode == StatusCodes.Status401Unauthorized)
                    {
                        ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
                        ctx.HandleResponse();
                        return Task.CompletedTask;
                    }

                    // Moves login_hint from the return URL into the authorization request, e.g.
                    // "/cms?login_hint=x" leaves RedirectUri "/cms" and sets LoginHint "x".
                    var rawRedirectUri = ctx.Properties.RedirectUri!;
                    var loginHint = EPiServer.GarriVel.Internal.UrlHelper.GetQueryParameter(rawRedirectUri, "login_hint");
                    if (!string.IsNullOrEmpty(loginHint))
                    {
                        ctx.Properties.RedirectUri = EPiServer.GarriVel.Internal.UrlHelper.RemoveQueryParameter(rawRedirectUri, "login_hint");
                        ctx.ProtocolMessage.LoginHint = loginHint;
                    }

                    // Options are read per request, and "idp" is sent only when an identity
                    // provider ID is configured.
                    var oidOptions = ctx.HttpContext.RequestServices.GetRequiredService<IOptions<GarriVelOptions>>().Value;
                    if (!string.IsNullOrEmpty(oidOptions.IdentityProviderId))
                    {
                        ctx.ProtocolMessage.SetParameter("idp", oidOptions.IdentityProviderId);
                    }
                    return Task.CompletedTask;
                };
            });

        // Named clients, resolved by name through IHttpClientFactory, each with the standard
        // retry, circuit-breaker and timeout pipeline.
        services.AddHttpClient(GarriVelDefaults.ClientName).AddStandardResilienceHandler();
        services.AddHttpClient(GarriVelDefaults.TokenClientName).AddStandardResilienceHandler();
        services.AddHttpClient(GarriVelDefaults.UserManagementClientName).AddStandardResilienceHandler();

        if (useAsDefault)
        {
            // Makes "oid" the scheme for every authenticate and challenge call.
            services.Configure<AuthenticationOptions>(options =>
            {
                options.DefaultScheme = GarriVelDefaults.SchemeName;
            });
        }
        else
        {
            // Otherwise the existing scheme provider is wrapped; the wrapper gets the context
            // mode, current request, UI path and protected module settings to choose with.
            services.Intercept<IAuthenticationSchemeProvider>((s, inner) =>
                new GarriVelAuthenticationSchemeProvider(
                    inner,
                    s.GetRequiredService<IContextModeResolver>(),
                    s.GetRequiredService<IHttpContextAccessor>(),
                    s.GetRequiredService<UIPathResolver>(),
                    s.GetRequiredService<IOptions<ProtectedModuleOptions>>(),
                    s.GetRequiredService<IOptions<GarriVelOptions>>()));
        }

        services.AddTransient<IQueryableNotificationUsers, GarriVelQueryableNotificationUsers>();
        // Resolves the concrete QueryableNotificationUser registration instead of creating a new
        // type.
        services.AddTransient<IQueryableNotificationUser>(s => s.GetRequiredService<QueryableNotificationUser>());

        // The no-op is added only if no sign-in manager exists, so TryIntercept always has an
        // inner service to wrap.
        services.TryAddTransient<UISignInManager, NoOpUISignInManager>();
        services.TryIntercept<UISignInManager>((s, inner) =>
            new GarriVelUISignInManager(inner, s.GetRequiredService<IHttpContextAccessor>()));

        // Same pattern: the wrapper gets the registered provider plus the role-synchronising
        // provider itself.
        services.TryAddTransient<SecurityEntityProvider, SynchronizingRolesSecurityEntityProvider>();
        services.TryIntercept<SecurityEntityProvider>((s, inner) =>
            new GarriVelSecurityEntityProvider(inner, s.GetRequiredService<SynchronizingRolesSecurityEntityProvider>()));

        // Register user-sync services
        services.TryAddSingleton(TimeProvider.System);
        services.AddSingleton<UserGroupsReader>();
        services.AddScoped<IUserManagementApiClient, UserManagementApiClient>();
        services.AddScoped<UserSyncService>();
        // Forwards the interface to the concrete registration, so both share one instance per
        // scope.
        services.AddScoped<IUserSyncService>(sp => sp.GetRequiredService<UserSyncService>());
        services.AddControllers().ConfigureApplicationPartManager(manager =>
        {
            // MVC discovers only public controllers by default; this provider adds the internal
            // UserSyncController.
            manager.FeatureProviders.Add(new InternalControllerFeatureProvider<UserSyncController>());
        });
        services.TryAddProtectedShellModule(GarriVelModule.ModuleName);

        return builder;
    }
}
