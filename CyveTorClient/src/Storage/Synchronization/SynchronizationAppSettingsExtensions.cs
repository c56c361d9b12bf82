/*
 * Reads the legacy server timeline action from the snapshot key
 * "timelineSync.legacyServerTimelineAction", falling back to Delete when the snapshot returns
 * null.
 */
using Oblatix.CyveTor.Shared;

namespace CyveTor.Client.Storage.Synchronization
{
    internal static class SynchronizationAppSettingsExtensions
    {
        public static LegacyServerTimelineAction GetLegacyServerTimelineAction(this IGlobalAppSettingsSnapshot snapshot)
        {
            return snapshot.Get<LegacyServerTimelineAction?>("timelineSync.legacyServerTimelineAction")
                ?? LegacyServerTimelineAction.Delete;
        }
    }
}
