/*
 * Turns on the CMS UI's global header, where the add-on's menu entry is shown.
 */
using EPiServer.Shell.Navigation;
using Microsoft.Extensions.Options;

namespace EPiServer.GarriVel.Internal;

internal class ConfigureGlobalHeader : IPostConfigureOptions<GlobalHeaderOptions>
{
    public void PostConfigure(string? name, GlobalHeaderOptions options)
    {
        options.ShowGlobalHeader = true;
    }
}
