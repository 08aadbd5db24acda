/*
 * Hooks into principal validation for the "oid-cookie" scheme to keep tokens stored in the cookie
 * fresh. When the stored expiry falls within a minute, it reads the token endpoint from the "oid"
 * OpenID Connect configuration and posts a refresh_token grant with Basic client credentials. On
 * success it overwrites the stored tokens, keeping a refresh or id token that the response omits,
 * and marks the cookie for renewal. On an error response or an exception it signs the cookie out
 * and rejects the principal. A missing expiry, refresh token or client setting leaves the
 * principal as it is.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;

namespace EPiServer.GarriVel.Internal;

internal class RenewTokens : IPostConfigureOptions<CookieAuthenticationOptions>
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<RenewTokens> _logger;

    public RenewTokens(
        IHttpClientFactory httpClientFactory,
        ILogger<RenewTokens> logger)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    public void PostConfigure(string? name, CookieAuthenticationOptions options)
    {
        // Only the cookie scheme that holds the external tokens gets this handler, and other
        // cookie schemes are left untouched.
        if (name != GarriVelDefaults.CookieSchemeName) return;
        options.Events.OnValidatePrincipal = async context =>
        {
            var expiresTimestamp = context.Properties.GetTokenValue("expires_at");
            if (string.IsNullOrEmpty(expiresTimestamp))
            {
                _logger.LogWarning("No expires_at value found in authentication cookie.");
                return;
            }
            
            // The value is parsed with the invariant culture, which matches the round-trip "o"
            // format written after a refresh.
            var expiration = DateTimeOffset.Parse(expiresTimestamp, CultureInfo.InvariantCulture);
            // There is a one-minute margin. If expires_at is 12:10 and the time is now 12:09:30,
            // it is not more than a minute ahead, so a refresh runs.
            if (expiration > DateTimeOffset.UtcNow.AddMinutes(1))
            {
                // Not expired
                return;
            }

            var refreshToken = context.Properties.GetTokenValue("refresh_token");
            if (string.IsNullOrEmpty(refreshToken))
            {
                _logger.LogInformation("No refresh token found in authentication cookie, previous refresh might have failed.");
                // Without a refresh token, the principal is kept with whatever tokens it already
                // has.
                return;
            }

            var oidOptionsMonitor = context.HttpContext.RequestServices.GetRequiredService<IOptionsMonitor<OpenIdConnectOptions>>();
            // These are the named options of the "oid" OpenID Connect scheme, read per request
            // from the request's services.
            var options = oidOptionsMonitor.Get(GarriVelDefaults.SchemeName);
            if (options.ClientId == null || options.ClientSecret == null || options.ConfigurationManager == null)
            {
                _logger.LogWarning("GarriVel is not configured correctly.");
                return;
            }
            // Scopes are joined with single spaces to form the space-separated scope value used by
            // OAuth.
            var refreshTokenParam = new FormUrlEncodedContent(
                new Dictionary<string, string>
                {
                    ["grant_type"] = "refresh_token",
                    ["refresh_token"] = refreshToken,
                    ["scope"] = string.Join(' ', GarriVelDefaults.Scopes)
                });

            var httpClient = _httpClientFactory.CreateClient(GarriVelDefaults.TokenClientName);
            // The client comes from the factory, so setting its default Authorization header only
            // affects this request's client.
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
                "Basic",
                BasicAuthHeaderValue(options.ClientId, options.ClientSecret));

            try
            {
                // The discovery metadata provides the token endpoint that the refresh grant is posted
                // to.
                var oidConfig = await options.ConfigurationManager.GetConfigurationAsync(CancellationToken.None);
                using var response = await httpClient.PostAsync(oidConfig.TokenEndpoint, refreshTokenParam);
                if (response.IsSuccessStatusCode)
                {
                    var tokenResponse = await response.Content.ReadFromJsonAsync<TokenResponse>();
                    // Overwrite tokens with new values, keeping a stored token that the response omits
                    context.Properties.UpdateTokenValue("refresh_token", tokenResponse.RefreshToken ?? refreshToken);
                    context.Properties.UpdateTokenValue("access_token", tokenResponse.AccessToken);
                    context.Properties.UpdateTokenValue("id_token", tokenResponse.IdentityToken ?? context.Properties.GetTokenValue("id_token"));
                    // The new expiry is based on the local clock. For example, expires_in 3600
                    // gives the current UTC time plus one hour. If expires_in is missing, the
                    // struct default of 0 makes the token count as expiring, so the next
                    // validation refreshes again.
                    context.Properties.UpdateTokenValue("expires_at", DateTime.UtcNow.AddSeconds(tokenResponse.ExpiresIn).ToString("o", CultureInfo.InvariantCulture));
                }
                else
                {
                    // The error body is read only when warnings are logged and the response is
                    // declared as JSON.
                    if (_logger.IsEnabled(LogLevel.Warning))
                    {
                        string responseContent = string.Empty;

                        if (response.Content.Headers.ContentType?.MediaType == "application/json")
                        {
                            var errorResponse = await response.Content.ReadFromJsonAsync<ErrorResponse>();
                            responseContent = $"Error: {errorResponse.Error ?? "N/A"}. Description: {errorResponse.ErrorDescription ?? "N/A"}";
                        }
                        _logger.LogWarning($"Failed to use refresh token from authentication cookie. HTTP: {response.StatusCode}. {responseContent}");
                    }
                    // Signing out removes the cookie, and rejecting the principal makes this
                    // request unauthenticated.
                    await context.HttpContext.SignOutAsync(GarriVelDefaults.CookieSchemeName);
                    context.RejectPrincipal();
                    return;
                }
            }
            catch (Exception ex)
            {
                // Network failures, JSON errors and metadata failures all end here, with the same
                // sign-out and rejection as an error response.
                _logger.LogError(ex, "Exception occurred while trying to renew tokens using refresh token.");
                await context.HttpContext.SignOutAsync(GarriVelDefaults.CookieSchemeName);
                context.RejectPrincipal();
                return;
            }

            // Trigger SignInAsync to update the cookie with new tokens
            context.ShouldRenew = true;
        };
    }

    internal static string BasicAuthHeaderValue(string clientId, string clientSecret)
    {
        // Each part is escaped separately, so a colon inside the secret cannot be mistaken for the
        // separator.
        var encodedId = Uri.EscapeDataString(clientId);
        var encodedSecret = Uri.EscapeDataString(clientSecret);
        var combined = encodedId + ":" + encodedSecret;

        // RFC 6749 Section 2.3.1: client MAY use the HTTP Basic authentication scheme or include credentials in request body
        // https://datatracker.ietf.org/doc/html/rfc6749#section-2.3.1
        // Garrivel does not seem to support form-urlencoded encoding (+ instead of space for space) for basic auth and returns 
        // Basic authentication header format is incorrect error if clientId or clientSecret contains a space.
        var escaped = combined.Replace("%20", "+");
        
        // For example, the client id "my app" becomes "my%20app" and then "my+app" before the
        // "id:secret" string is Base64-encoded.
        return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(escaped));
    }

    /// <summary>
    /// This maps the snake_case fields of the token endpoint's JSON onto properties. Being a
    /// struct, any field that is absent keeps its default value.
    /// </summary>
    private struct TokenResponse
    {
        [JsonPropertyName("refresh_token")]
        public string RefreshToken { get; set; }
        [JsonPropertyName("access_token")]
        public string AccessToken { get; set; }
        [JsonPropertyName("id_token")]
        public string IdentityToken { get; set; }
        [JsonPropertyName("expires_in")]
        public int ExpiresIn { get; set; }
    }

    /// <summary>
    /// Error fields that are absent stay null and are logged as "N/A".
    /// </summary>
    private struct ErrorResponse
    {
        [JsonPropertyName("error")]
        public string Error { get; set; }
        [JsonPropertyName("error_description")]
        public string ErrorDescription { get; set; }
    }
}
