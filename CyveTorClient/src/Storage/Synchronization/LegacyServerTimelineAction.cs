/*
 * Values read by GetLegacyServerTimelineAction, which falls back to Delete.
 */
namespace CyveTor.Client.Storage.Synchronization
{
    public enum LegacyServerTimelineAction
    {
        Delete,
        None
    }
}
