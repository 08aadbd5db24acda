/*
 * Fixes the admin interface at "~/ui" for protected modules and the editing interface at
 * "~/ui/cms", whatever the options' name.
 */
using EPiServer.Shell.Modules;
using EPiServer.Shell.Modules.Internal;
using EPiServer.Web;
using Microsoft.Extensions.Options;

namespace EPiServer.GarriVel.Internal;
internal class SetUiPath : IPostConfigureOptions<UIOptions>, IPostConfigureOptions<ProtectedModuleOptions>
{
    public void PostConfigure(string? name, UIOptions options)
    {
        options.EditUrl = new Uri("~/ui/cms", UriKind.Relative);
    }

    public void PostConfigure(string? name, ProtectedModuleOptions options)
    {
        options.RootPath = "~/ui";
    }
}
