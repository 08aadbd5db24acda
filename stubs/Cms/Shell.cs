/*
 * Stand-in for the CMS host (not the CMS itself): UI sign-in, navigation and shell-module types.
 * A protected shell module is the assembly that registers it: its controllers (internal ones too)
 * and compiled views join MVC, and its files lie in modules/{name} beside the application.
 */
using System.Reflection;
using EPiServer.Shell.Modules.Internal;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.Extensions.DependencyInjection;

namespace EPiServer.Shell.Security
{
    public abstract class UISignInManager
    {
        public abstract Task<bool> SignInAsync(string username, string password);
        public abstract Task SignOutAsync();
    }

    public class NoOpUISignInManager : UISignInManager
    {
        public override Task<bool> SignInAsync(string username, string password) => Task.FromResult(false);
        public override Task SignOutAsync() => Task.CompletedTask;
    }

    /// <summary>The CMS's own user store; a site that registers it mixes two user providers.</summary>
    public abstract class UIUserProvider;
}

namespace EPiServer.Shell.Navigation
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class MenuProviderAttribute : Attribute;

    public interface IMenuProvider
    {
        IEnumerable<MenuItem> GetMenuItems();
    }

    public enum MenuItemBehavior { None, Hide }

    public class MenuItem(string text, string path, string url)
    {
        public string Text { get; } = text;
        public string Path { get; } = path;
        public string Url { get; } = url;
        public int SortIndex { get; set; }
        public string? AuthorizationPolicy { get; set; }
        public MenuItemBehavior Behavior { get; set; }
    }

    public class UrlMenuItem(string text, string path, string url) : MenuItem(text, path, url);

    public class GlobalHeaderOptions
    {
        public bool ShowGlobalHeader { get; set; }
    }
}

namespace EPiServer.Shell.Navigation.Internal
{
    public interface IEPiProductMenuProvider;
}

namespace EPiServer.Shell.Modules
{
    public class ProtectedModuleOptions
    {
        public string RootPath { get; set; } = "~/EPiServer";
        public ICollection<string> Items { get; } = new List<string>();
    }

    public static class ShellModuleServiceCollectionExtensions
    {
        /// <summary>Adds the calling assembly as the protected shell module of that name.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static IServiceCollection TryAddProtectedShellModule(this IServiceCollection services, string name)
        {
            var assembly = Assembly.GetCallingAssembly();
            ShellModules.Register(name, assembly);
            var parts = services.AddMvcCore().PartManager;
            if (parts.ApplicationParts.OfType<CompiledRazorAssemblyPart>().Any(p => p.Assembly == assembly))
                return services;
            if (!parts.ApplicationParts.OfType<AssemblyPart>().Any(p => p.Assembly == assembly))
                parts.ApplicationParts.Add(new AssemblyPart(assembly));
            parts.ApplicationParts.Add(new CompiledRazorAssemblyPart(assembly));
            parts.FeatureProviders.Add(new ModuleControllerFeatureProvider(assembly));
            services.Configure<ProtectedModuleOptions>(o => o.Items.Add(name));
            return services;
        }
    }
}

namespace EPiServer.Shell.Modules.Internal
{
    /// <summary>The registered shell modules and the root path they are served under.</summary>
    public static class ShellModules
    {
        private static readonly Dictionary<string, Assembly> Modules = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>The protected modules' root as an absolute path, such as "/ui".</summary>
        public static string RootPath { get; private set; } = "/EPiServer";

        public static string UseRootPath(ProtectedModuleOptions options) => RootPath = "/" + options.RootPath.TrimStart('~', '/').TrimEnd('/');

        public static IReadOnlyDictionary<string, Assembly> All => Modules;

        public static string Directory(string name) => Path.Combine(AppContext.BaseDirectory, "modules", name);

        public static string? NameOf(Assembly assembly) => Modules.FirstOrDefault(m => m.Value == assembly).Key;

        internal static void Register(string name, Assembly assembly)
        {
            lock (Modules)
                Modules[name] = assembly;
        }
    }

    /// <summary>Counts every controller class of the module's assembly, public or not.</summary>
    internal class ModuleControllerFeatureProvider(Assembly assembly) : ControllerFeatureProvider
    {
        protected override bool IsController(TypeInfo typeInfo)
            => base.IsController(typeInfo) || (typeInfo.Assembly == assembly && typeInfo.IsClass && !typeInfo.IsAbstract
                && typeof(Microsoft.AspNetCore.Mvc.ControllerBase).IsAssignableFrom(typeInfo) && typeInfo.Name.EndsWith("Controller"));
    }
}

namespace EPiServer
{
    public static class Paths
    {
        /// <summary>The URL of a resource of the shell module that holds the type.</summary>
        public static string ToResource(Type moduleType, string path)
            => $"{ShellModules.RootPath}/{ShellModules.NameOf(moduleType.Assembly)}/{path}";
    }
}
