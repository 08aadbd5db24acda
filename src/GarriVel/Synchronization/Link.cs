/*
 * Immutable pair of a link target and its relation name.
 */
namespace EPiServer.GarriVel.Synchronization;

internal record Link(string Href, string Rel);
