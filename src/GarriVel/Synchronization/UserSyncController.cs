/*
 * Serves three endpoints under a fixed route, all gated by the CMS admin policy and never cached:
 * a permissions check, a sync trigger and a listing of the stored users and roles. Each returns
 * 404 when no instance id is configured. The sync endpoint also requires the sync-admin claim and
 * a writable database before it delegates to the sync service. It maps validation errors to 400
 * and conflicts to 409. The listing reads both repositories and flattens each user's role list
 * into user-role pairs.
 */
using System.ComponentModel.DataAnnotations;
using EPiServer.Data;
using EPiServer.DataAbstraction;
using EPiServer.Internal;
using EPiServer.Security;
using EPiServer.Shell.Security;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace EPiServer.GarriVel.Synchronization;

[ApiController]
[Route(UserSyncRoutes.Base)]
[Authorize(Policy = "episerver:cmsadmin")]
[ResponseCache(NoStore = true, Duration = -1, Location = ResponseCacheLocation.None)]
internal class UserSyncController(
    ISynchronizedUserRepository usersRepository,
    ISynchronizedRoleRepository rolesRepository,
    IUserSyncService userSyncService,
    IServiceProviderIsService serviceProviderIsService,
    IDatabaseMode databaseMode,
    IOptions<GarriVelOptions> garriVelOptions)
    : ControllerBase
{
    [HttpGet("permissions")]
    [ProducesResponseType(typeof(UserSyncPermissionsDto), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public ActionResult<UserSyncPermissionsDto> GetPermissions()
    {
        // The feature is hidden as 404 rather than refused, so clients without an instance id see
        // no sync endpoints.
        if (!IsAvailable)
            return NotFound();

        return Ok(new UserSyncPermissionsDto
        {
            CanSync = User.IsUserSyncAdmin(),
            ShowMixedProviderWarning = serviceProviderIsService.IsService(typeof(UIUserProvider)),
            IsDatabaseReadOnly = databaseMode.DatabaseMode == EPiServer.Data.DatabaseMode.ReadOnly,
        });
    }

    [HttpPost("sync")]
    [ValidateAntiForgeryReleaseToken]
    [ProducesResponseType(typeof(SyncResult), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status503ServiceUnavailable)]
    public async Task<ActionResult<SyncResult>> SyncUsersAndRolesAsync()
    {
        if (!IsAvailable)
            return NotFound();

        // The class policy admits any CMS admin, but syncing also needs the sync-admin claim, so
        // other admins get a 403 ProblemDetails here.
        if (!User.IsUserSyncAdmin())
            return Problem("You need Super Admin access from Admin Center to synchronize users.", statusCode: StatusCodes.Status403Forbidden, title: "Forbidden");

        // Checked before any remote call, because the sync writes users and roles and would fail
        // in read-only mode.
        if (databaseMode.DatabaseMode == EPiServer.Data.DatabaseMode.ReadOnly)
            return Problem("Users cannot be synchronized while the database is in read-only mode.", statusCode: StatusCodes.Status503ServiceUnavailable, title: "Service Unavailable");

        try
        {
            // Only the two exception types below are mapped, so others propagate, including the
            // service's InvalidOperationException when no user has access.
            return Ok(await userSyncService.SyncUsersAndRolesAsync());
        }
        catch (ValidationException ex)
        {
            return BadRequest(ex.Message);
        }
        catch (ConflictingResourceException ex)
        {
            return Conflict("Synchronization failed - " + ex.Message);
        }
    }
    
    [HttpGet("data")]
    [ProducesResponseType(typeof(SynchedDataDto), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<ActionResult<SynchedDataDto>> GetSyncedData()
    {
        if (!IsAvailable)
            return NotFound();

        try
        {
            // Users and roles are read separately, so the role list may include roles that no
            // listed user holds.
            var allUsers = await usersRepository.ListAllUsersAsync();
            var allRoles = await rolesRepository.ListAllRolesAsync();
            
            // Convert sync users (SynchronizedUser)
            var syncedUsers = allUsers
                .Where(user => user.Username is not null)
                .Select(user => new SynchedUserDto
                {
                    UserName = user.Username!,
                    Email = user.Email ?? user.Username!,
                    GivenName = user.GivenName,
                    Surname = user.Surname
                })
                .ToList();
            
            // Produces one entry per user and role, so a user with three roles gives three entries
            // and a user with none gives no entry.
            var syncedUserRoles = allUsers
                .Where(user => user.Username is not null)
                .SelectMany(user => user.Roles.Select(roleName => new UserRoleDto
                {
                    UserName = user.Username!,
                    RoleName = roleName
                }))
                .ToList();

            return Ok(new SynchedDataDto
            {
                Users = syncedUsers,
                Roles = [.. allRoles],
                UserRoles = syncedUserRoles
            });
        }
        catch (ValidationException ex)
        {
            return BadRequest(ex.Message);
        }
    }

    /// <summary>
    /// Read on each access, so every endpoint sees the current options value.
    /// </summary>
    private bool IsAvailable => UserSyncAvailability.IsAvailable(garriVelOptions.Value);
}
