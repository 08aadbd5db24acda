/*
 * Stand-in for the CMS host (not the CMS itself): the registrations a CMS site gets (AddCmsHost),
 * service interception, the global header, and the host's part of the request pipeline
 * (UseCmsHost): shell-module files and routes, and the small host pages that call what the CMS
 * would (log-out, access denied, access-rights search, notification user search).
 */
using System.Reflection;
using EPiServer.Data;
using EPiServer.Framework.Localization;
using EPiServer.Notification;
using EPiServer.Notification.Internal;
using EPiServer.Security;
using EPiServer.Shell.Modules;
using EPiServer.Shell.Modules.Internal;
using EPiServer.Shell.Navigation;
using EPiServer.Shell.Navigation.Internal;
using EPiServer.Shell.Security;
using EPiServer.Web;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Options;

namespace EPiServer.DependencyInjection
{
    public static class CmsHostServiceCollectionExtensions
    {
        /// <summary>The policy that lets in users holding a role mapped to the virtual role CmsAdmins.</summary>
        public const string CmsAdminPolicy = "episerver:cmsadmin";

        public static IServiceCollection AddCmsHost(this IServiceCollection services)
        {
            services.AddHttpContextAccessor();
            services.AddControllersWithViews();
            services.AddOptions<GlobalHeaderOptions>();
            // Synchronized users and roles are kept in memory here, so they are lost when the
            // application restarts, unlike the CMS, which stores them in its database.
            services.TryAddSingleton<ISynchronizedUserRepository, InMemorySynchronizedUserRepository>();
            services.TryAddSingleton<ISynchronizedRoleRepository, InMemorySynchronizedRoleRepository>();
            services.TryAddTransient<ISynchronizingUserService, SynchronizingUserService>();
            services.TryAddTransient<SynchronizingRolesSecurityEntityProvider>();
            services.TryAddSingleton<IContextModeResolver, ContextModeResolver>();
            services.TryAddSingleton<UIPathResolver>();
            services.TryAddSingleton<IDatabaseMode, ConfiguredDatabaseMode>();
            services.TryAddSingleton(_ => LocalizationService.Current);
            services.TryAddTransient<QueryableNotificationUser>();
            services.TryAddTransient<GlobalHeader>();
            services.AddAuthorization(options => options.AddPolicy(CmsAdminPolicy, policy => policy
                .RequireAuthenticatedUser()
                .RequireAssertion(ctx => ctx.Resource is HttpContext http
                    && http.RequestServices.GetRequiredService<IOptions<MappedRoleOptions>>().Value.MappedRoles.TryGetValue("CmsAdmins", out var roles)
                    && roles.Any(ctx.User.IsInRole))));
            return services;
        }

        /// <summary>Replaces each registration of T by the interceptor's wrapping of it; throws when there is none.</summary>
        public static IServiceCollection Intercept<T>(this IServiceCollection services, Func<IServiceProvider, T, T> interceptor) where T : class
        {
            if (!services.Any(d => d.ServiceType == typeof(T)))
                throw new InvalidOperationException($"No service of type {typeof(T)} is registered to intercept.");
            return services.TryIntercept(interceptor);
        }

        /// <summary>Replaces each registration of T, if any, by the interceptor's wrapping of it.</summary>
        public static IServiceCollection TryIntercept<T>(this IServiceCollection services, Func<IServiceProvider, T, T> interceptor) where T : class
        {
            for (var i = 0; i < services.Count; i++)
            {
                var inner = services[i];
                if (inner.ServiceType != typeof(T) || inner.IsKeyedService)
                    continue;
                services[i] = new ServiceDescriptor(typeof(T), s => interceptor(s, (T)(inner.ImplementationInstance
                    ?? inner.ImplementationFactory?.Invoke(s)
                    ?? ActivatorUtilities.CreateInstance(s, inner.ImplementationType!))), inner.Lifetime);
            }
            return services;
        }
    }
}

namespace EPiServer.Shell.Navigation.Internal
{
    /// <summary>The global header's items: those of every [MenuProvider] in the shell modules that the user may see.</summary>
    public class GlobalHeader(IServiceProvider services, IAuthorizationService authorization, IOptions<GlobalHeaderOptions> options, IOptions<ProtectedModuleOptions> modules)
    {
        public bool Show => options.Value.ShowGlobalHeader;

        public async Task<IEnumerable<MenuItem>> GetItemsAsync(HttpContext context)
        {
            ShellModules.UseRootPath(modules.Value);
            var items = new List<MenuItem>();
            foreach (var type in ShellModules.All.Values.Distinct().SelectMany(a => a.GetTypes()).Where(t => t.IsDefined(typeof(MenuProviderAttribute))))
            {
                foreach (var item in ((IMenuProvider)ActivatorUtilities.CreateInstance(services, type)).GetMenuItems())
                {
                    if (item.AuthorizationPolicy is null || item.Behavior != MenuItemBehavior.Hide
                        || (await authorization.AuthorizeAsync(context.User, context, item.AuthorizationPolicy)).Succeeded)
                        items.Add(item);
                }
            }
            return items.OrderBy(i => i.SortIndex);
        }
    }
}

namespace Microsoft.AspNetCore.Builder
{
    public static class CmsHostApplicationExtensions
    {
        /// <summary>Serves the shell modules' client resources, maps their routes and the host pages.</summary>
        public static WebApplication UseCmsHost(this WebApplication app)
        {
            var modules = app.Services.GetRequiredService<IOptions<ProtectedModuleOptions>>().Value;
            var root = ShellModules.UseRootPath(modules);
            foreach (var name in modules.Items)
            {
                var files = Path.Combine(ShellModules.Directory(name), "ClientResources");
                if (Directory.Exists(files))
                    app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(files), RequestPath = $"{root}/{name}/ClientResources" });
                app.MapControllerRoute(name, $"{root.TrimStart('/')}/{name}/{{controller}}/{{action=Index}}");
            }

            app.MapGet("/util/logout", (UISignInManager signInManager) => signInManager.SignOutAsync());
            app.MapGet("/util/errors/error403", () => Results.Text("Access denied: you are not allowed to open this page.", statusCode: 403));
            app.MapGet($"{root}/cms/access-rights", async (SecurityEntityProvider provider, string q, string? claimType)
                => Results.Json(await provider.SearchAsync(q, claimType ?? ""))).RequireAuthorization();
            app.MapGet($"{root}/cms/notification-users", async (IQueryableNotificationUsers users, string q) =>
            {
                var (found, total) = await users.FindAsync(q, 0, 20);
                return Results.Json(new { users = found, total });
            }).RequireAuthorization();
            return app;
        }
    }
}
