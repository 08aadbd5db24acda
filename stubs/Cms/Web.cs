/*
 * Stand-in for the CMS host (not the CMS itself): context mode, UI paths, database mode, the
 * conflict exception and the notification user types.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;

namespace EPiServer.Web
{
    public enum ContextMode { Undefined, Default, Edit, Preview }

    public interface IContextModeResolver
    {
        ContextMode CurrentMode { get; }
    }

    /// <summary>Reads the mode from the request's "epieditmode" query: true is edit, false is preview.</summary>
    internal class ContextModeResolver(IHttpContextAccessor httpContextAccessor) : IContextModeResolver
    {
        public ContextMode CurrentMode => httpContextAccessor.HttpContext?.Request.Query["epieditmode"].ToString().ToLowerInvariant() switch
        {
            "true" => ContextMode.Edit,
            "false" => ContextMode.Preview,
            _ => ContextMode.Default
        };
    }

    public class UIOptions
    {
        public Uri EditUrl { get; set; } = new("~/EPiServer/CMS", UriKind.Relative);
    }

    public class UIPathResolver(IOptions<UIOptions> options)
    {
        /// <summary>The edit UI's absolute path, such as "/ui/cms".</summary>
        public virtual string UIPath => "/" + options.Value.EditUrl.OriginalString.TrimStart('~', '/').TrimEnd('/');
    }
}

namespace EPiServer.Data
{
    public enum DatabaseMode { ReadWrite, ReadOnly }

    public interface IDatabaseMode
    {
        DatabaseMode DatabaseMode { get; }
    }

    /// <summary>The mode from the setting "EPiServer:Cms:DatabaseMode" (ReadWrite when absent).</summary>
    internal class ConfiguredDatabaseMode(IConfiguration configuration) : IDatabaseMode
    {
        public DatabaseMode DatabaseMode => configuration.GetValue("EPiServer:Cms:DatabaseMode", DatabaseMode.ReadWrite);
    }
}

namespace EPiServer.DataAbstraction
{
    public class ConflictingResourceException(string message) : Exception(message);
}

namespace EPiServer.Notification
{
    /// <summary>Finds the users that notifications can be sent to.</summary>
    public interface IQueryableNotificationUsers
    {
        Task<(IEnumerable<string>, int)> FindAsync(string partOfUser, int pageIndex, int pageSize);
    }

    /// <summary>The host's per-user notification look-up; nothing in the add-on calls its members.</summary>
    public interface IQueryableNotificationUser;
}

namespace EPiServer.Notification.Internal
{
    public class QueryableNotificationUser : IQueryableNotificationUser;
}
