/*
 * Kinds of timeline status change: started, completed, progress changed and error.
 */
namespace CyveTor.Client.Synchronization
{
    public enum TimelineStatusChangeType
    {
        Started,
        Completed,
        ProgressChanged,
        ErrorOccured
    }
}
