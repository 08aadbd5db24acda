/*
 * Reads or removes one query parameter from an absolute or relative URL. A relative URL is parsed
 * against a placeholder base, and the result is relative again.
 */
using System.Web;

namespace EPiServer.GarriVel.Internal;

internal static class UrlHelper
{
    internal static string? GetQueryParameter(string? url, string name)
    {
        if (string.IsNullOrEmpty(url))
        {
            return null;
        }

        // A URL that cannot be parsed returns null, just like an empty one.
        if (Uri.TryCreate(url, UriKind.RelativeOrAbsolute, out var uri))
        {
            if (!uri.IsAbsoluteUri)
            {
                // The URI is relative, create an absolute URI with a dummy base URI for parsing query string
                uri = new Uri(new Uri("http://temp"), uri);
            }
            var queryCollection = System.Web.HttpUtility.ParseQueryString(uri.Query);
            // A name that is missing gives null. A repeated name gives its values joined by
            // commas, so "?a=1&a=2" returns "1,2".
            return queryCollection.Get(name);
        }

        return null;
    }

    internal static string? RemoveQueryParameter(string? url, string name)
    {
        if (string.IsNullOrEmpty(url))
        {
            // Null or empty input is returned as it is, not as null.
            return url;
        }

        if (Uri.TryCreate(url, UriKind.RelativeOrAbsolute, out var uri))
        {
            var isRelative = !uri.IsAbsoluteUri;
            if (isRelative)
            {
                // The URI is relative, create an absolute URI with a dummy base URI for parsing query string
                uri = new Uri(new Uri("http://temp"), uri);
            }
            var queryCollection = System.Web.HttpUtility.ParseQueryString(uri.Query);
            queryCollection.Remove(name);
            var uriBuilder = new UriBuilder(uri)
            {
                Query = queryCollection.ToString()
            };
            // Return only the path and query parts of the URI if it was relative
            if (isRelative)
            {
                // For example, "/page?a=1&b=2#x" with the name "a" becomes "/page?b=2#x". The
                // fragment is added back because PathAndQuery leaves it out.
                return uriBuilder.Uri.PathAndQuery + uriBuilder.Uri.Fragment;
            }
            return uriBuilder.Uri.ToString();
        }

        // An unparseable URL is returned unchanged.
        return url;
    }
}
