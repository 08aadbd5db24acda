/*
 * Holds the fixed names that tie the sign-in pieces together: scheme and cookie names, the claim
 * types read from tokens, the requested scopes, the named client keys and the default role names.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features.Authentication;

namespace EPiServer.GarriVel;

public static class GarriVelDefaults
{
    internal const string DisplayName = "GarriVel";
    public const string SchemeName = "oid";
    public const string CookieSchemeName = "oid-cookie";
    internal const string CookieName = "oid-login";
    public const string AuthenticationType = "oid";

    internal const string NameClaimType = "preferred_username";
    internal const string RoleClaimType = "role";
    internal const string InstancePermissionsClaimType = "instance_permissions";
    internal const string UserSyncAdminClaimType = "epi:usersync_admin";
    internal const string UserSyncAdminClaimValue = "true";
    internal const string InstancePermissionsScope = "idx_instancepermissions";

    /// <summary>
    /// The first entry packs two scope names into one space-separated string rather than one per
    /// entry.
    /// </summary>
    internal static readonly string[] Scopes = [
        "openid profile",
        "email",
        "offline_access",
        InstancePermissionsScope
    ];

    internal const string ClientName = "oid-client";
    internal const string TokenClientName = "oid-token-client";
    internal const string UserManagementClientName = "oid-usermgmt-client";

    /// <summary>
    /// Role names include spaces, so they must be used as exact whole strings.
    /// </summary>
    public static class Roles
    {
        public const string ContentEditors = "Content Editors";
        public const string ContentAdmins = "Content Admins";
        public const string CommerceAdmins = "Commerce Admins";
    }
}
