/*
 * Supplies a single admin menu entry for the user synchronization tool, or none when the sign-in
 * options leave synchronization unavailable.
 */
using System.Collections.Generic;
using EPiServer.Framework.Localization;
using EPiServer.GarriVel.Synchronization;
using EPiServer.Shell.Navigation;
using EPiServer.Shell.Navigation.Internal;
using Microsoft.Extensions.Options;

namespace EPiServer.GarriVel;

[MenuProvider]
class MenuProvider(LocalizationService localizationService, IOptions<GarriVelOptions> garriVelOptions) : IMenuProvider, IEPiProductMenuProvider
{
    private readonly LocalizationService _localizationService = localizationService;
    private readonly IOptions<GarriVelOptions> _garriVelOptions = garriVelOptions;

    public IEnumerable<MenuItem> GetMenuItems()
    {
        // This is the same check the controller makes, so the entry and its page appear or
        // disappear together.
        if (!UserSyncAvailability.IsAvailable(_garriVelOptions.Value))
        {
            return [];
        }

        var userSyncMenuItem = new UrlMenuItem(
            _localizationService.GetString("/dalnonix/identity/usersync/heading"),
            "/global/cms/admin/tools/user-sync",
            Paths.ToResource(GetType(), "UserSynchronization"))
        {
            // The policy matches the controller's Authorize attribute, so only CMS administrators
            // are offered the item.
            SortIndex = 58,
            AuthorizationPolicy = "episerver:cmsadmin",
            Behavior = MenuItemBehavior.Hide
        };

        return [userSyncMenuItem];
    }
}
