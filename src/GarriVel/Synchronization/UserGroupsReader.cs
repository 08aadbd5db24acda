/*
 * Collects every user group the identity API returns for a filter by requesting pages of 100 until
 * the results run out. GetGroupsAsync builds the query for each page, calls GetAsync with the
 * caller's bearer token and merges each page into one list, dropping groups whose id it has
 * already seen. GetAsync throws on a failed status or an empty body, so a failure on any page ends
 * the whole call with no partial result.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Http;

namespace EPiServer.GarriVel.Synchronization;

/// <summary>
/// Fetches user groups from the identity API, paging until all results are retrieved.
/// </summary>
internal sealed class UserGroupsReader(IHttpClientFactory httpClientFactory)
{
    private const int PageSize = 100;
    private const string UserGroupsEndpoint = "api/usergroups";
    private const string OrganizationIdParam = "organizationId";
    private const string InstanceIdsParam = "instanceIds";
    private const string UsersParam = "users";
    private const string SizeParam = "size";
    private const string OffsetParam = "offset";
    private const string ExcludeTeamsParam = "excludeTeams";

    /// <summary>
    /// Fetches all user groups matching the given filter parameters.
    /// </summary>
    /// <param name="userId">Filter to a specific user; empty string means all users.</param>
    /// <param name="organizationId">Organization to filter by; empty string means all organizations.</param>
    /// <param name="instanceId">Instance to filter by; empty string means all instances.</param>
    /// <param name="includeTeams">
    /// When <c>true</c>, adds <c>excludeTeams=false</c> to the request so that teams are included in the result.
    /// </param>
    public async Task<UserGroup[]> GetGroupsAsync(Uri baseAddress, string accessToken, string userId, string organizationId, string instanceId, bool includeTeams = false)
    {
        var groups = new List<UserGroup>();
        // Ids already added, compared by exact case, so a group that moves between pages while
        // paging is returned only once.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        int offset = 0;

        while (true)
        {
            // The query is rebuilt on every pass because only the offset changes; the optional
            // filters are left out when null or empty, which the callers rely on when they pass
            // null.
            var query = QueryString.Empty;
            if (!string.IsNullOrEmpty(userId))
            {
                query = query.Add(UsersParam, userId);
            }

            query = query
               .Add(SizeParam, PageSize.ToString(CultureInfo.InvariantCulture))
               .Add(OffsetParam, offset.ToString(CultureInfo.InvariantCulture));

            if (!string.IsNullOrEmpty(organizationId))
            {
                query = query.Add(OrganizationIdParam, organizationId);
            }

            if (!string.IsNullOrEmpty(instanceId))
            {
                query = query.Add(InstanceIdsParam, instanceId);
            }

            if (includeTeams)
            {
                query = query.Add(ExcludeTeamsParam, "false");
            }

            UserGroupsResponse? response = await GetAsync(baseAddress, $"{UserGroupsEndpoint}{query}", accessToken);
            // A missing Items list counts as an empty page, which ends the loop below.
            List<UserGroup> items = response.Items ?? [];

            foreach (UserGroup item in items)
            {
                if (seen.Add(item.Id))
                {
                    groups.Add(item);
                }
            }

            // Stops on a short page, once as many distinct ids as the reported total are held, or
            // once the offset reaches the total. With a total of 250 the offsets are 0, 100 and
            // 200, and the 50-item third page ends it; with a total of 200 the second page brings
            // the count to 200 and no third request is made.
            if (items.Count < PageSize || seen.Count >= response.TotalItemCount || offset >= response.TotalItemCount)
            {
                break;
            }

            offset += PageSize;
        }

        return groups.ToArray();
    }

    private async Task<UserGroupsResponse> GetAsync(Uri baseAddress, string relativeUri, string accessToken)
    {
        // Uses the named "oid-client" registration, so whatever handlers and settings it is
        // configured with apply here.
        var client = httpClientFactory.CreateClient(GarriVelDefaults.ClientName);
        // The relative endpoint is resolved against the base address by the usual URI rules, so a
        // base path without a trailing slash loses its last segment.
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(baseAddress, relativeUri));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

        using HttpResponseMessage response = await client.SendAsync(request);
        response.EnsureSuccessStatusCode();

        return await response.Content.ReadFromJsonAsync<UserGroupsResponse>()
            ?? throw new InvalidOperationException($"Failed to deserialize response from '{relativeUri}'.");
    }
}
