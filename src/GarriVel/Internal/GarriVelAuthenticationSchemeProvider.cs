/*
 * Wraps the site's scheme provider so that requests to the CMS UI use the "oid" scheme while the
 * rest of the site keeps its own defaults. A request is a GarriVel request when it is in edit or
 * preview mode, or its path lies under the UI path, the protected modules' root, the user-sync
 * routes or one of the additional paths. Everything but the defaults is passed to the inner
 * provider.
 */
using EPiServer.GarriVel.Synchronization;
using EPiServer.Shell.Modules;
using EPiServer.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;

namespace EPiServer.GarriVel.Internal;

internal class GarriVelAuthenticationSchemeProvider(
    IAuthenticationSchemeProvider innerSchemeProvider,
    IContextModeResolver contextModeResolver,
    IHttpContextAccessor httpContextAccessor,
    UIPathResolver uiPathResolver,
    IOptions<ProtectedModuleOptions> protectedModuleOptions,
    IOptions<GarriVelOptions> garriVelOptions) : IAuthenticationSchemeProvider
{
    public Task<AuthenticationScheme?> GetDefaultAuthenticateSchemeAsync()
        => IsGarriVelRequest() ? GetGarriVelSchemeAsync() : innerSchemeProvider.GetDefaultAuthenticateSchemeAsync();

    public Task<AuthenticationScheme?> GetDefaultChallengeSchemeAsync()
        => IsGarriVelRequest() ? GetGarriVelSchemeAsync() : innerSchemeProvider.GetDefaultChallengeSchemeAsync();

    public Task<AuthenticationScheme?> GetDefaultForbidSchemeAsync()
        => IsGarriVelRequest() ? GetGarriVelSchemeAsync() : innerSchemeProvider.GetDefaultForbidSchemeAsync();

    public Task<AuthenticationScheme?> GetDefaultSignInSchemeAsync()
        => IsGarriVelRequest() ? GetGarriVelSchemeAsync() : innerSchemeProvider.GetDefaultSignInSchemeAsync();

    public Task<AuthenticationScheme?> GetDefaultSignOutSchemeAsync()
        => IsGarriVelRequest() ? GetGarriVelSchemeAsync() : innerSchemeProvider.GetDefaultSignOutSchemeAsync();

    public Task<IEnumerable<AuthenticationScheme>> GetAllSchemesAsync() => innerSchemeProvider.GetAllSchemesAsync();

    public Task<AuthenticationScheme?> GetSchemeAsync(string name) => innerSchemeProvider.GetSchemeAsync(name);

    public Task<IEnumerable<AuthenticationScheme>> GetRequestHandlerSchemesAsync() => innerSchemeProvider.GetRequestHandlerSchemesAsync();

    public void AddScheme(AuthenticationScheme scheme) => innerSchemeProvider.AddScheme(scheme);

    public bool TryAddScheme(AuthenticationScheme scheme) => innerSchemeProvider.TryAddScheme(scheme);

    public void RemoveScheme(string name) => innerSchemeProvider.RemoveScheme(name);

    private Task<AuthenticationScheme?> GetGarriVelSchemeAsync() => innerSchemeProvider.GetSchemeAsync(GarriVelDefaults.SchemeName);

    private bool IsGarriVelRequest()
    {
        var httpContext = httpContextAccessor.HttpContext;
        if (httpContext is null)
        {
            return false;
        }

        if (contextModeResolver.CurrentMode is ContextMode.Edit or ContextMode.Preview)
        {
            return true;
        }

        var path = httpContext.Request.Path;
        return path.StartsWithSegments(uiPathResolver.UIPath.TrimEnd('/'))
            || path.StartsWithSegments(protectedModuleOptions.Value.RootPath.TrimStart('~').TrimEnd('/'))
            || path.StartsWithSegments("/" + UserSyncRoutes.Base)
            || garriVelOptions.Value.AdditionalPaths.Any(additionalPath => path.StartsWithSegments(additionalPath));
    }
}
