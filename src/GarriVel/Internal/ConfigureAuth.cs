/*
 * Post-configures only the cookie scheme named "oid-cookie" and the OpenID Connect scheme named
 * "oid" from GarriVelOptions. Schemes with any other name, including null, are left unchanged. The
 * options are read once in the constructor, so they already include the hosting values that
 * BindDxpConfig applies. Later changes to GarriVelOptions are not seen by this class.
 */
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.Extensions.Options;

namespace EPiServer.GarriVel.Internal;

internal class ConfigureAuth :
    IPostConfigureOptions<CookieAuthenticationOptions>,
    IPostConfigureOptions<OpenIdConnectOptions>
{
    private readonly GarriVelOptions _garriVelOptions;

    public ConfigureAuth(IOptions<GarriVelOptions> garriVelOptions)
    {
        _garriVelOptions = garriVelOptions.Value;
    }

    public void PostConfigure(string? name, CookieAuthenticationOptions options)
    {
        if (name != GarriVelDefaults.CookieSchemeName)
        {
            return;
        }

        // Sends users who are denied access to the configured path rather than the cookie default.
        options.AccessDeniedPath = _garriVelOptions.AccessDeniedPath;
    }

    public void PostConfigure(string? name, OpenIdConnectOptions options)
    {
        if (name != GarriVelDefaults.SchemeName)
        {
            return;
        }
        
        options.Authority = _garriVelOptions.Authority;
        options.ClientId = _garriVelOptions.ClientId;
        options.ClientSecret = _garriVelOptions.ClientSecret;
        options.AccessDeniedPath = _garriVelOptions.AccessDeniedPath;
        // The audience must equal the client id and the issuer must equal the authority, so tokens
        // issued for another client or by another issuer fail validation.
        options.TokenValidationParameters.ValidAudience = _garriVelOptions.ClientId;
        options.TokenValidationParameters.ValidIssuer = _garriVelOptions.Authority;
    }
}
