/*
 * Directions a timeline can synchronize in: both ways, or local to remote only.
 */
namespace CyveTor.Client.Storage.Synchronization
{
    public enum TimelineSynchronizationDirection
    {
        Both,
        LocalToRemote
    }
}
