/*
 * Actions available on a synchronization conflict: republish or merge.
 */
namespace CyveTor.Client
{
    public enum SynchronizationConflictAction
    {
        Republish,
        Merge
    }
}
