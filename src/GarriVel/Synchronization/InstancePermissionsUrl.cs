/*
 * Splits an instance permissions URL into its scheme-host-port base and the user id taken from the
 * second-last path segment, and fails when no id is found.
 */
using System;
using System.Data.SqlTypes;
using System.Diagnostics.CodeAnalysis;

namespace EPiServer.GarriVel.Synchronization;

internal sealed record InstancePermissionsUrl(Uri BaseAddress, string UserId)
{
    public static InstancePermissionsUrl Parse(string url)
    {
        // A relative or malformed value throws here, before any segment is read.
        var parsedUrl = new Uri(url, UriKind.Absolute);
        var segments = parsedUrl.Segments;
        // For the path "/users/42/permissions" the segments end with "42/" and "permissions", so
        // the id is "42"; escapes are decoded before the slash is trimmed.
        var userId = segments.Length >= 2
            ? Uri.UnescapeDataString(segments[^2]).TrimEnd('/')
            : string.Empty;

        if (string.IsNullOrEmpty(userId))
        {
            throw new InvalidOperationException("The 'instance_permissions' claim does not contain a user id.");
        }

        var baseAddress = new Uri(parsedUrl.GetLeftPart(UriPartial.Authority));

        return new InstancePermissionsUrl(baseAddress, userId);
    }
}
