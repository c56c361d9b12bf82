/*
 * Returns a maximum change id for a batch of changes and sets an out stop flag.
 */
using CyveTor.Storage;
using Shared.Storage.Timelines.ChangeLogs;

namespace CyveTor.Client.Synchronization
{
    public interface ITimelineSynchronizerMaxChangeIdFilterProvider
    {
        RandomSequence GetMaxChangeId(Change[] changes, out bool stop);
    }
}
