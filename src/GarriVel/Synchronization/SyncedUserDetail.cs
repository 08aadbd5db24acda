/*
 * Types that carry the names and contact details of a synchronized user.
 */
namespace EPiServer.GarriVel.Synchronization;

internal record SyncedUserDetail(string UserName, string? Email, string? FirstName, string? LastName);
