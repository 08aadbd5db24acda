/*
 * Stand-in for the CMS host (not the CMS itself): localization and client resources, both read from
 * the shell modules' files. A module's module.config lists its client resources; its lang/*.xml
 * files hold the language texts, an element per key segment below <language>.
 */
using System.Net;
using System.Xml.Linq;
using EPiServer.Shell.Modules.Internal;
using Microsoft.AspNetCore.Html;

namespace EPiServer.Framework.Localization
{
    public class LocalizationService
    {
        public static LocalizationService Current { get; set; } = new();

        /// <summary>The text of a key such as "/a/b/c", or the key itself when no module has it.</summary>
        public virtual string GetString(string resourceKey)
        {
            var segments = resourceKey.Trim('/').Split('/');
            foreach (var name in ShellModules.All.Keys)
            {
                var lang = Path.Combine(ShellModules.Directory(name), "lang");
                if (!Directory.Exists(lang))
                    continue;
                foreach (var file in Directory.GetFiles(lang, "*.xml"))
                {
                    foreach (var language in XDocument.Load(file).Descendants("language"))
                    {
                        var element = segments.Aggregate<string, XElement?>(language, (e, s) => e?.Element(s));
                        if (element is not null)
                            return element.Value;
                    }
                }
            }
            return resourceKey;
        }
    }
}

namespace EPiServer.Framework.Web.Resources
{
    public enum ClientResourceType { Script, Style }

    public static class ClientResources
    {
        /// <summary>Script or link tags for every module resource with that name and type.</summary>
        public static IHtmlContent RenderResources(string name, ClientResourceType type)
        {
            var html = new HtmlContentBuilder();
            foreach (var module in ShellModules.All.Keys)
            {
                var config = Path.Combine(ShellModules.Directory(module), "module.config");
                if (!File.Exists(config))
                    continue;
                foreach (var add in XDocument.Load(config).Descendants("add"))
                {
                    if ((string?)add.Attribute("name") != name || !string.Equals((string?)add.Attribute("resourceType"), type.ToString(), StringComparison.OrdinalIgnoreCase))
                        continue;
                    var url = WebUtility.HtmlEncode($"{ShellModules.RootPath}/{module}/{(string?)add.Attribute("path")}");
                    html.AppendHtmlLine(type == ClientResourceType.Script
                        ? $"<script src=\"{url}\"></script>"
                        : $"<link rel=\"stylesheet\" href=\"{url}\" />");
                }
            }
            return html;
        }
    }
}
