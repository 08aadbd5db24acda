/*
 * Passes sign-in through to the wrapped manager unchanged. Sign-out clears both the local cookie
 * scheme and the OpenID Connect scheme whenever the user came through the external identity
 * service or the wrapped manager is a no-op manager.
 */
using EPiServer.Shell.Security;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;

namespace EPiServer.GarriVel.Internal;

internal class GarriVelUISignInManager : UISignInManager
{
    private readonly UISignInManager _innerUISignInManager;
    private readonly IHttpContextAccessor _httpContextAccessor;

    public GarriVelUISignInManager(
        UISignInManager innerUISignInManager,
        IHttpContextAccessor httpContextAccessor)
    {
        _innerUISignInManager = innerUISignInManager;
        _httpContextAccessor = httpContextAccessor;
    }
    public override Task<bool> SignInAsync(string username, string password)
    {
        return _innerUISignInManager.SignInAsync(username, password);
    }

    public override async Task SignOutAsync()
    {
        // The current identity's AuthenticationType equals "oid" when the user was signed in
        // through the external service. A missing context or identity gives false.
        var isGarriVel = _httpContextAccessor.HttpContext?.User.Identity?.AuthenticationType == GarriVelDefaults.AuthenticationType;
        if (_innerUISignInManager is NoOpUISignInManager || isGarriVel)
        {
            // The local cookie is cleared first. The OpenID Connect sign-out that follows sends
            // the browser on to the identity service.
            await _httpContextAccessor.HttpContext!.SignOutAsync(GarriVelDefaults.CookieSchemeName);
            await _httpContextAccessor.HttpContext!.SignOutAsync(GarriVelDefaults.SchemeName);
        }
        else
        {
            await _innerUISignInManager.SignOutAsync();
        }
    }
}
