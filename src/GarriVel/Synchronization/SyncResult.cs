/*
 * Collects what one role and user synchronization changed: role names added or removed, and user
 * details inserted, updated or deleted. Every list starts empty, never null.
 */
using System.Collections.Generic;

namespace EPiServer.GarriVel.Synchronization
{
    internal class SyncResult
    {
        public List<string> InsertedRoles { get; set; } = [];

        public List<string> DeletedRoles { get; set; } = [];

        public List<SyncedUserDetail> InsertedUsers { get; set; } = [];

        public List<SyncedUserDetail> UpdatedUsers { get; set; } = [];

        public List<SyncedUserDetail> DeletedUsers { get; set; } = [];
    }
}
