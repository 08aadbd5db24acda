/*
 * Stand-in for the external identity service (a sign-in service; a plain stand-in, not a rebuild).
 * It serves OpenID Connect under /oauth2/default (discovery, signing keys, an authorize page,
 * the token endpoint, userinfo and end-session) and the user-management API (api/users and
 * api/usergroups), reading the organisation, instance, client, groups and users from the data
 * file that the setting "DataFile" names, afresh on each request. Codes, refresh tokens and
 * access tokens are kept in memory, so a restart forgets them; a refresh token stays usable after
 * a refresh, as concurrent requests of one browser may each refresh with it.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

var app = WebApplication.CreateBuilder(args).Build();
IdentityService.Map(app);
app.Run();

record IdentityData(string OrganizationId, string InstanceId, string ClientId, string ClientSecret, int TokenLifetime,
    string[] RedirectUris, List<Group> Groups, List<User> Users);
record Group(string Id, string Name, string OrganizationId, string GroupType, List<InstancePermission> InstancePermissions);
record InstancePermission(string InstanceId, List<Role> Roles);
record Role(string Id, string Name);
record User(string Id, string Email, string FirstName, string LastName, List<string> Groups);
record Grant(string UserId, string RedirectUri, string? CodeChallenge, string? Nonce, string Scope);

static class IdentityService
{
    private const string Authority = "/oauth2/default";
    private static readonly ConcurrentDictionary<string, Grant> Codes = new();
    private static readonly ConcurrentDictionary<string, Grant> RefreshTokens = new();
    private static readonly ConcurrentDictionary<string, (string UserId, DateTime Expires)> AccessTokens = new();

    public static void Map(WebApplication app)
    {
        var dataFile = Path.Combine(app.Environment.ContentRootPath, app.Configuration["DataFile"] ?? "data.json");
        IdentityData Data() => JsonSerializer.Deserialize<IdentityData>(File.ReadAllText(dataFile), JsonSerializerOptions.Web)!;
        var key = LoadKey(Path.Combine(app.Environment.ContentRootPath, "signing-key.pem"));
        var tokens = new JsonWebTokenHandler();

        app.MapGet(Authority + "/.well-known/openid-configuration", (HttpRequest request) =>
        {
            var issuer = Issuer(request);
            return Results.Json(new Dictionary<string, object>
            {
                ["issuer"] = issuer,
                ["authorization_endpoint"] = issuer + "/v1/authorize",
                ["token_endpoint"] = issuer + "/v1/token",
                ["userinfo_endpoint"] = issuer + "/v1/userinfo",
                ["end_session_endpoint"] = issuer + "/v1/logout",
                ["jwks_uri"] = issuer + "/v1/keys",
                ["response_types_supported"] = new[] { "code" },
                ["subject_types_supported"] = new[] { "public" },
                ["id_token_signing_alg_values_supported"] = new[] { "RS256" },
                ["code_challenge_methods_supported"] = new[] { "S256" },
                ["grant_types_supported"] = new[] { "authorization_code", "refresh_token" },
                ["token_endpoint_auth_methods_supported"] = new[] { "client_secret_basic", "client_secret_post" },
            });
        });

        app.MapGet(Authority + "/v1/keys", () =>
        {
            var parameters = key.Rsa.ExportParameters(false);
            return Results.Json(new { keys = new[] { new { kty = "RSA", use = "sig", alg = "RS256", kid = key.KeyId,
                n = Base64UrlEncoder.Encode(parameters.Modulus), e = Base64UrlEncoder.Encode(parameters.Exponent) } } });
        });

        app.MapGet(Authority + "/v1/authorize", (HttpRequest request) =>
        {
            var data = Data();
            var query = request.Query;
            string redirectUri = query["redirect_uri"].ToString();
            if (query["client_id"] != data.ClientId || !data.RedirectUris.Contains(redirectUri))
                return Results.BadRequest("Unknown client_id or redirect_uri.");
            if (query["response_type"] != "code")
                return Results.Redirect(redirectUri + QueryString.Create(new Dictionary<string, string?> { ["error"] = "unsupported_response_type", ["state"] = query["state"] }));

            // A user is picked only by matching login_hint to an e-mail, ignoring case, with no
            // password or consent step. Under OpenID Connect login_hint is only a hint, and a real
            // provider still authenticates the user. With no match, the page lists every user, and
            // each link repeats this request with that user's login_hint.
            var user = data.Users.FirstOrDefault(u => string.Equals(u.Email, query["login_hint"], StringComparison.OrdinalIgnoreCase));
            if (user is null)
            {
                var items = data.Users.Select(u =>
                {
                    var pick = QueryString.Create(query.Where(q => q.Key != "login_hint")).Add("login_hint", u.Email);
                    return $"<li><a href=\"{WebUtility.HtmlEncode(pick.ToString())}\">{WebUtility.HtmlEncode($"{u.FirstName} {u.LastName} ({u.Email})")}</a></li>";
                });
                return Results.Content($"<!DOCTYPE html><html><head><title>Sign in</title></head><body><h1>Sign in as</h1><ul>{string.Concat(items)}</ul></body></html>", "text/html");
            }

            var code = NewHandle();
            Codes[code] = new Grant(user.Id, redirectUri, query["code_challenge"], query["nonce"], query["scope"].ToString());
            return Results.Redirect(redirectUri + QueryString.Create(new Dictionary<string, string?> { ["code"] = code, ["state"] = query["state"] }));
        });

        app.MapPost(Authority + "/v1/token", async (HttpRequest request) =>
        {
            var data = Data();
            var form = await request.ReadFormAsync();
            var (clientId, clientSecret) = ClientCredentials(request, form);
            if (clientId != data.ClientId || clientSecret != data.ClientSecret)
                return Results.Json(new { error = "invalid_client", error_description = "Client authentication failed." }, statusCode: 401);

            Grant? grant;
            switch (form["grant_type"].ToString())
            {
                case "authorization_code":
                    // code_challenge_method is never read, so the challenge is always checked as
                    // S256. RFC 7636 treats a missing method as plain. A code is removed before
                    // the other checks, so a failed exchange still uses it up.
                    if (!Codes.TryRemove(form["code"].ToString(), out grant) || grant.RedirectUri != form["redirect_uri"] ||
                        (grant.CodeChallenge is not null && grant.CodeChallenge != Base64UrlEncoder.Encode(SHA256.HashData(Encoding.ASCII.GetBytes(form["code_verifier"].ToString())))))
                        return Error("invalid_grant", "The authorization code or code verifier is invalid.");
                    break;
                case "refresh_token":
                    if (!RefreshTokens.TryGetValue(form["refresh_token"].ToString(), out grant))
                        return Error("invalid_grant", "The refresh token is invalid or expired.");
                    grant = grant with { Nonce = null };
                    break;
                default:
                    return Error("unsupported_grant_type", "Only authorization_code and refresh_token are supported.");
            }

            var user = data.Users.FirstOrDefault(u => u.Id == grant.UserId);
            if (user is null)
                return Error("invalid_grant", "The user no longer exists.");

            var issuer = Issuer(request);
            var expires = DateTime.UtcNow.AddSeconds(data.TokenLifetime);
            string Token(string audience, Dictionary<string, object> claims) => tokens.CreateToken(new SecurityTokenDescriptor
            {
                Issuer = issuer, Audience = audience, Claims = claims, IssuedAt = DateTime.UtcNow, NotBefore = DateTime.UtcNow,
                Expires = expires, SigningCredentials = new SigningCredentials(key, SecurityAlgorithms.RsaSha256)
            });

            var idClaims = new Dictionary<string, object> { ["sub"] = user.Id, ["email"] = user.Email, ["preferred_username"] = user.Email };
            if (grant.Nonce is not null)
                idClaims["nonce"] = grant.Nonce;
            var accessToken = Token("api://default", new Dictionary<string, object>
            {
                ["sub"] = user.Id, ["uid"] = user.Id, ["scp"] = grant.Scope.Split(' ', StringSplitOptions.RemoveEmptyEntries),
                ["instance_permissions"] = $"{request.Scheme}://{request.Host}/api/users/{user.Id}/permissions"
            });
            AccessTokens[accessToken] = (user.Id, expires);
            var refreshToken = NewHandle();
            RefreshTokens[refreshToken] = grant;
            return Results.Json(new Dictionary<string, object>
            {
                ["token_type"] = "Bearer", ["expires_in"] = data.TokenLifetime, ["scope"] = grant.Scope,
                ["access_token"] = accessToken, ["id_token"] = Token(data.ClientId, idClaims), ["refresh_token"] = refreshToken
            });
        });

        app.MapGet(Authority + "/v1/userinfo", (HttpRequest request) =>
        {
            var data = Data();
            var user = data.Users.FirstOrDefault(u => u.Id == BearerUser(request));
            if (user is null)
                return Results.Unauthorized();
            return Results.Json(new Dictionary<string, object>
            {
                ["sub"] = user.Id, ["preferred_username"] = user.Email, ["email"] = user.Email,
                ["given_name"] = user.FirstName, ["family_name"] = user.LastName, ["role"] = InstanceRoles(data, user)
            });
        });

        app.MapGet(Authority + "/v1/logout", (HttpRequest request) =>
        {
            string? returnUri = request.Query["post_logout_redirect_uri"];
            return returnUri is null
                ? Results.Content("Signed out.")
                : Results.Redirect(returnUri + QueryString.Create(new Dictionary<string, string?> { ["state"] = request.Query["state"] }));
        });

        app.MapGet("/api/users", (HttpRequest request, string? organizationId, int? size, int? offset) =>
        {
            if (BearerUser(request) is null)
                return Results.Unauthorized();
            var data = Data();
            var users = data.Users.Where(_ => organizationId is null || organizationId == data.OrganizationId).ToList();
            return Results.Json(new
            {
                totalItemCount = users.Count,
                items = Page(users, offset, size).Select(u => new { id = u.Id, firstName = u.FirstName, lastName = u.LastName, email = u.Email, userGroupIds = u.Groups })
            });
        });

        app.MapGet("/api/usergroups", (HttpRequest request, string? users, string? organizationId, string? instanceIds, bool? excludeTeams, int? size, int? offset) =>
        {
            if (BearerUser(request) is null)
                return Results.Unauthorized();
            var data = Data();
            var groups = data.Groups
                .Where(g => users is null || data.Users.Any(u => u.Id == users && u.Groups.Contains(g.Id)))
                .Where(g => organizationId is null || g.OrganizationId == organizationId)
                .Where(g => instanceIds is null || g.InstancePermissions.Any(p => instanceIds.Split(',').Contains(p.InstanceId)))
                .Where(g => excludeTeams == false || g.GroupType != "Team")
                .ToList();
            return Results.Json(new
            {
                totalItemCount = groups.Count,
                links = Array.Empty<object>(),
                items = Page(groups, offset, size).Select(g => new
                {
                    id = g.Id, name = g.Name, organizationId = g.OrganizationId, groupType = g.GroupType, instancePermissions = g.InstancePermissions,
                    userCount = data.Users.Count(u => u.Groups.Contains(g.Id))
                })
            });
        });
    }

    private static string Issuer(HttpRequest request) => $"{request.Scheme}://{request.Host}{Authority}";

    private static string NewHandle() => Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(32));

    private static IResult Error(string error, string description) => Results.Json(new { error, error_description = description }, statusCode: 400);

    private static IEnumerable<T> Page<T>(IEnumerable<T> items, int? offset, int? size) => items.Skip(offset ?? 0).Take(size ?? 20);

    private static string[] InstanceRoles(IdentityData data, User user) => data.Groups
        .Where(g => user.Groups.Contains(g.Id))
        .SelectMany(g => g.InstancePermissions).Where(p => p.InstanceId == data.InstanceId)
        .SelectMany(p => p.Roles).Select(r => r.Name).Distinct().ToArray();

    /// <summary>The user of a bearer access token this service issued and that has not expired.</summary>
    private static string? BearerUser(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ") && AccessTokens.TryGetValue(header["Bearer ".Length..], out var token) && token.Expires > DateTime.UtcNow
            ? token.UserId : null;
    }

    /// <summary>The client's credentials from Basic authentication (each part form-encoded) or from the form.</summary>
    private static (string?, string?) ClientCredentials(HttpRequest request, IFormCollection form)
    {
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Basic "))
            return (form["client_id"], form["client_secret"]);
        var pair = Encoding.UTF8.GetString(Convert.FromBase64String(header["Basic ".Length..])).Split(':', 2);
        return pair.Length == 2 ? (WebUtility.UrlDecode(pair[0]), WebUtility.UrlDecode(pair[1])) : (null, null);
    }

    /// <summary>The signing key, kept in a file so that keys cached by clients stay valid across a restart.</summary>
    private static RsaSecurityKey LoadKey(string path)
    {
        var rsa = RSA.Create(2048);
        if (File.Exists(path))
            rsa.ImportFromPem(File.ReadAllText(path));
        else
            File.WriteAllText(path, rsa.ExportRSAPrivateKeyPem());
        return new RsaSecurityKey(rsa) { KeyId = Base64UrlEncoder.Encode(SHA256.HashData(rsa.ExportRSAPublicKey()))[..16] };
    }
}
