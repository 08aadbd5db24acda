/*
 * Reads users and per-instance group roles from the user-management API on behalf of the signed-in
 * user. Every public method first takes the access token stored for the current request and
 * decodes its instance_permissions claim, which supplies the API base address and the user's id.
 * Role queries then resolve the organization from the user's own groups for the configured
 * instance before asking UserGroupsReader for groups, so each call makes several paged requests.
 * GetAsync and SendAsync attach the token as a bearer header and throw on failed or empty
 * responses.
 */
using System.Globalization;
using System.IdentityModel.Tokens.Jwt;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;

namespace EPiServer.GarriVel.Synchronization;

internal record UserInfo(string FirstName, string LastName, string Email, IReadOnlyList<string> UserGroupIds);

internal record UserInstanceRoles(bool HasInstanceAccess, string[] Roles);

internal record InstanceRoles(
    string OrganizationId,
    IReadOnlyDictionary<string, string[]> RolesByGroup
);

/// <summary>
/// Client for the user-management API.
/// </summary>
internal sealed class UserManagementApiClient(
    IHttpClientFactory httpClientFactory,
    IHttpContextAccessor httpContextAccessor,
    UserGroupsReader userGroupsReader,
    IOptions<GarriVelOptions> options) : IUserManagementApiClient
{
    private static readonly JwtSecurityTokenHandler JwtHandler = new();
    private const string SuperAdminRoleName = "Super Admin";
    private const string UsersEndpoint = "api/users";
    private const string OrganizationIdParam = "organizationId";
    private const string SizeParam = "size";
    private const string OffsetParam = "offset";
    /// <summary>
    /// Options are read once when the client is constructed; InstanceId scopes every role lookup.
    /// </summary>
    private readonly GarriVelOptions _options = options.Value;

    /// <summary>
    /// Returns a page of users belonging to the given organization.
    /// </summary>
    /// <param name="organizationId">The organization whose users to fetch.</param>
    /// <param name="startIndex">Zero-based offset of the first user to return.</param>
    /// <param name="maxRows">Maximum number of users to return.</param>
    public async Task<UserInfo[]> GetUsersAsync(string organizationId, int startIndex, int maxRows)
    {
        ArgumentException.ThrowIfNullOrEmpty(organizationId);

        // Fetches a single page only: startIndex and maxRows go straight into offset and size, so
        // startIndex 200 and maxRows 100 request users 200 to 299 of the organization.
        string accessToken = await GetAccessTokenAsync();
        var permissions = GetPermissionsUrl(accessToken);

        string relativeUri = UsersEndpoint + QueryString.Empty
            .Add(OrganizationIdParam, organizationId)
            .Add(SizeParam, maxRows.ToString(CultureInfo.InvariantCulture))
            .Add(OffsetParam, startIndex.ToString(CultureInfo.InvariantCulture));

        UsersResponse response = await GetAsync<UsersResponse>(new Uri(permissions.BaseAddress, relativeUri), accessToken);

        // A missing item list gives an empty array, and a user without group ids gets an empty
        // list rather than null.
        return (response.Items ?? [])
            .Select(x => new UserInfo(
                x.FirstName,
                x.LastName,
                x.Email,
                x.UserGroupIds ?? []
            ))
            .ToArray();
    }

    /// <summary>
    /// Returns the roles that each user group of the organization holds for the configured instance.
    /// </summary>
    public async Task<InstanceRoles> GetInstanceRolesByGroupAsync()
    {
        string accessToken = await GetAccessTokenAsync();
        var permissionsUrl = GetPermissionsUrl(accessToken);
        // Resolves the organization with its own group request before the main query, so this
        // method pages through groups twice.
        string orgId = await GetOrganizationIdAsync(accessToken);
        string instanceId = _options.InstanceId;

        UserGroup[] groups = await userGroupsReader.GetGroupsAsync(permissionsUrl.BaseAddress, accessToken, null, orgId, instanceId, includeTeams: true);

        // Keys ignore case, so two group ids differing only in case end up as one entry holding
        // the later group's roles.
        var rolesByGroup = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        foreach (UserGroup group in groups)
        {
            if (string.IsNullOrEmpty(group.Id))
            {
                continue;
            }

            // Only permissions for the configured instance count; groups with none are left out of
            // the result entirely rather than mapped to an empty array.
            InstancePermission[] instancePermissions = (group.InstancePermissions ?? [])
                .Where(permission => string.Equals(permission.InstanceId, instanceId, StringComparison.OrdinalIgnoreCase))
                .ToArray();

            if (instancePermissions.Length == 0)
            {
                continue;
            }

            // Role names are merged across matching permissions and deduplicated ignoring case,
            // keeping the first spelling: roles Editor and editor plus Admin give Editor and
            // Admin.
            rolesByGroup[group.Id] = instancePermissions
                .SelectMany(permission => permission.Roles ?? [])
                .Select(role => role.Name)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        return new InstanceRoles(orgId, rolesByGroup);
    }

    /// <summary>
    /// Returns <c>true</c> when the current user holds the Super Admin role in any of their groups in the organization.
    /// </summary>
    public async Task<bool> IsSuperAdminAsync()
    {
        string accessToken = await GetAccessTokenAsync();
        var permissions = GetPermissionsUrl(accessToken);
        string organizationId = await GetOrganizationIdAsync(accessToken);

        // No instance filter is sent, so Super Admin granted for any instance in the organization
        // makes the result true.
        UserGroup[] groups = await userGroupsReader.GetGroupsAsync(
            permissions.BaseAddress,
            accessToken,
            permissions.UserId,
            organizationId,
            instanceId: null,
            includeTeams: true);

        return HoldsSuperAdmin(groups);
    }

    /// <summary>
    /// True when any role the groups grant, on any instance, is Super Admin, ignoring case.
    /// </summary>
    internal static bool HoldsSuperAdmin(IEnumerable<UserGroup> groups) =>
        groups
            .SelectMany(group => group.InstancePermissions ?? [])
            .SelectMany(permission => permission.Roles ?? [])
            .Any(role => string.Equals(role.Name, SuperAdminRoleName, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Finds the organization that owns the configured instance by reading the current user's own
    /// groups; it throws when none of them grants any permission on that instance.
    /// </summary>
    private async Task<string> GetOrganizationIdAsync(string accessToken)
    {
        var permissions = GetPermissionsUrl(accessToken);

        UserGroup[] groups = await userGroupsReader.GetGroupsAsync(
            permissions.BaseAddress,
            accessToken,
            permissions.UserId,
            organizationId: null,
            instanceId: _options.InstanceId,
            includeTeams: true);

        string instanceId = _options.InstanceId;
        // The instance is checked again on the client side, and the first group in returned order
        // with a non-empty organization id wins.
        string? orgId = groups
            .Where(group => (group.InstancePermissions ?? []).Any(permission =>
                string.Equals(permission.InstanceId, instanceId, StringComparison.OrdinalIgnoreCase)))
            .Select(group => group.OrganizationId)
            .FirstOrDefault(id => !string.IsNullOrEmpty(id));

        return orgId
            ?? throw new InvalidOperationException($"No instance permissions found for instance '{instanceId}'.");
    }

    /// <summary>
    /// Reads the access token that the "oid" authentication scheme saved for the current request,
    /// so it throws outside a request or when tokens were not saved.
    /// </summary>
    private async Task<string> GetAccessTokenAsync() =>
        await (httpContextAccessor.HttpContext ?? throw new InvalidOperationException("No active HTTP context."))
            .GetTokenAsync(GarriVelDefaults.SchemeName, OpenIdConnectParameterNames.AccessToken)
        ?? throw new InvalidOperationException("Access token is not available.");

    /// <summary>
    /// The claim is decoded afresh on each call; the parsed value supplies the BaseAddress and
    /// UserId used by the callers.
    /// </summary>
    private static InstancePermissionsUrl GetPermissionsUrl(string accessToken) =>
        InstancePermissionsUrl.Parse(ParseInstancePermissionsUrl(accessToken));

    private static string ParseInstancePermissionsUrl(string accessToken) =>
        ReadInstancePermissionsClaim(accessToken)
        ?? throw new InvalidOperationException("Access token is missing the 'instance_permissions' claim.");

    /// <summary>
    /// The access token's instance_permissions claim, or null when it has none.
    /// </summary>
    internal static string? ReadInstancePermissionsClaim(string accessToken)
    {
        // ReadToken only decodes the compact token here to read a claim; the first
        // instance_permissions claim is used.
        var token = (JwtSecurityToken)JwtHandler.ReadToken(accessToken);
        return token.Claims.FirstOrDefault(c => c.Type == GarriVelDefaults.InstancePermissionsClaimType)?.Value;
    }

    /// <summary>
    /// Any non-success status throws before deserializing, and a null body becomes an exception
    /// naming the request address.
    /// </summary>
    private async Task<T> GetAsync<T>(Uri uri, string accessToken)
    {
        using HttpResponseMessage response = await SendAsync(uri, accessToken);
        response.EnsureSuccessStatusCode();

        return await response.Content.ReadFromJsonAsync<T>()
            ?? throw new InvalidOperationException($"Failed to deserialize response from '{uri}'.");
    }

    /// <summary>
    /// Uses the separate "oid-usermgmt-client" registration; the request is disposed once sent,
    /// while the returned response is left for the caller to dispose.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(Uri uri, string accessToken)
    {
        var client = httpClientFactory.CreateClient(GarriVelDefaults.UserManagementClientName);
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        return await client.SendAsync(request);
    }
}
