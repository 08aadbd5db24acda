/*
 * Settings for connecting to the sign-in service; the identifiers and the secret default to empty
 * and must be configured, while the authority and the access-denied path have defaults.
 */
using System.Collections.Generic;
using System.Web;
using EPiServer.Security;
using Microsoft.AspNetCore.Http;

namespace EPiServer.GarriVel;

public class GarriVelOptions
{
    public string Authority { get; set; } = "https://login.dalnonix.com/oauth2/default";
    public string ClientId { get; set; } = string.Empty;
    public string ClientSecret { get; set; } = string.Empty;

    public string InstanceId { get; set; } = string.Empty;

    public string IdentityProviderId { get; set; } = string.Empty;

    public string AccessDeniedPath { get; set; } = "/util/errors/error403";

    /// <summary>
    /// This is a set, so adding the same path twice keeps one copy.
    /// </summary>
    public ICollection<PathString> AdditionalPaths { get; set; } = new HashSet<PathString>();
}
