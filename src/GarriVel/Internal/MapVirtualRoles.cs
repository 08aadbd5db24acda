/*
 * Maps the identity service's role names onto the CMS virtual roles, so that "Content Admins" are
 * CMS admins, "Content Editors" CMS editors and "Commerce Admins" Commerce admins.
 */
using EPiServer.Security;
using Microsoft.Extensions.Options;

namespace EPiServer.GarriVel.Internal;

internal class MapVirtualRoles : IPostConfigureOptions<MappedRoleOptions>
{
    public void PostConfigure(string? name, MappedRoleOptions options)
    {
        Map(options, "CmsAdmins", GarriVelDefaults.Roles.ContentAdmins);
        Map(options, "CmsEditors", GarriVelDefaults.Roles.ContentEditors);
        Map(options, "CommerceAdmins", GarriVelDefaults.Roles.CommerceAdmins);
    }

    private static void Map(MappedRoleOptions options, string virtualRole, string role)
    {
        if (!options.MappedRoles.TryGetValue(virtualRole, out var roles))
        {
            options.MappedRoles[virtualRole] = roles = new List<string>();
        }
        roles.Add(role);
    }
}
