/*
 * Declares the two steps a synchronization state handler supplies: pairing local and remote states
 * before syncing, and deciding, after an exception, whether it was handled.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CyveTor.Client.Storage.Synchronization
{
    public interface ITimelineSynchronizationStateHandler
    {
        Task<TimelineSynchronizationStates> InitializeStatesAsync(
            ILocalTimelineSynchronizationDatabase local,
            IRemoteTimelineSynchronizationDatabase remote,
            Func<bool> continueSync,
            CancellationToken cancellationToken);

        /// <summary>
        /// ServerTimelineSynchronizationStateHandler returns true for the two timeline exception
        /// types it recognizes and false otherwise.
        /// </summary>
        Task<bool> HandleSynchronizationExceptionAsync(
            Exception exception,
            ILocalTimelineSynchronizationDatabase local,
            IRemoteTimelineSynchronizationDatabase remote,
            TimelineSynchronizationStates states,
            CancellationToken cancellationToken);
    }
}
