/*
 * Serves the user sync page only to CMS administrators, with caching turned off, and answers 404
 * while the sign-in options make synchronization unavailable.
 */
using EPiServer.GarriVel.UI.Models;
using EPiServer.GarriVel.Synchronization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;

namespace EPiServer.GarriVel.UI.Controllers;

[Authorize(Policy = "episerver:cmsadmin")]
[ResponseCache(NoStore = true, Duration = -1, Location = ResponseCacheLocation.None)]
sealed class UserSynchronizationController(IOptions<GarriVelOptions> garriVelOptions) : Controller
{
    private readonly IOptions<GarriVelOptions> _garriVelOptions = garriVelOptions;

    [HttpGet]
    public ActionResult Index()
    {
        if (!UserSyncAvailability.IsAvailable(_garriVelOptions.Value))
        {
            return NotFound();
        }

        // PathBase keeps the API reachable when the site runs under a sub-path: with PathBase
        // "/cms" the URL is "/cms/api/episerver/garrivel/user-sync".
        var viewModel = new UserSyncViewModel { ApiBaseUrl = $"{Request.PathBase}/{UserSyncRoutes.Base}" };

        return View("/UI/Views/UserSynchronization/Index.cshtml", viewModel);
    }
}
