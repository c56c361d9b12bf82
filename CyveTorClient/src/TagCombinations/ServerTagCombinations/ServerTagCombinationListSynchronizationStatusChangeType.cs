/*
 * Status change kinds for server tag combination list synchronization, including cancellation.
 */
namespace CyveTor.Client.TagCombinations.ServerTagCombinations
{
    public enum ServerTagCombinationListSynchronizationStatusChangeType
    {
        Started,
        Completed,
        Canceled,
        ErrorOccured
    }
}
