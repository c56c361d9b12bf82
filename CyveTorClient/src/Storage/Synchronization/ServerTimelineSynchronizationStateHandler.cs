/*
 * Pairs a server-homed timeline's master on the remote side with a replica on this device before
 * synchronization, and decides what to do when synchronization throws. InitializeStatesAsync looks
 * up the server master for the configured schema, or creates it. It then finds the matching cached
 * local timeline, deals with a replica whose key differs, and creates a replica when none exists.
 * An optional error handler, when present, replaces deleting the local timeline in both methods,
 * and any delay it returns is waited out.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.DeviceInformation;
using CyveTor.Client.Synchronization;
using CyveTor.Storage;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.Caching;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace CyveTor.Client.Storage.Synchronization
{
    public class ServerTimelineSynchronizationStateHandler : ITimelineSynchronizationStateHandler
    {
        private readonly ITimelineCache _timelineCache;
        private readonly IDeviceInfoReader _deviceInfoReader;
        private readonly SettingsServer _server;
        private readonly SettingsServerTimeline _settingsServerTimeline;
        /// <summary>
        /// Optional. When null, a local timeline with a mismatched key or one that failed to
        /// synchronize is deleted instead.
        /// </summary>
        private readonly IServerTimelineSynchronizationErrorHandler _errorHandler;

        public ServerTimelineSynchronizationStateHandler(
            ITimelineCache timelineCache,
            IDeviceInfoReader deviceInfoReader,
            SettingsServer server,
            SettingsServerTimeline settingsServerTimeline,
            IServerTimelineSynchronizationErrorHandler errorHandler = null)
        {
            _timelineCache = timelineCache;
            _deviceInfoReader = deviceInfoReader;
            _server = server;
            _settingsServerTimeline = settingsServerTimeline;
            _errorHandler = errorHandler;
        }

        public async Task<TimelineSynchronizationStates> InitializeStatesAsync(
            ILocalTimelineSynchronizationDatabase local,
            IRemoteTimelineSynchronizationDatabase remote,
            Func<bool> continueSync,
            CancellationToken cancellationToken)
        {
            // Each pass reads both states afresh. It returns null once continueSync reports false,
            // returns the paired states when no delay was set, and otherwise waits and starts
            // over.
            while (true)
            {
                if (!continueSync())
                {
                    return null;
                }

                TimeSpan? retryDelay = null;

                // Single throws if no schema, or more than one, has the configured schema name.
                var schema = ChangeLogSchemas.All.Single(s => s.Type.Name == _settingsServerTimeline.SchemaName);

                var remoteState = await remote.GetServerTimelineStateAsync(schema.Type.Name, cancellationToken).ConfigureAwait(false);

                // There is no server timeline for this schema yet, so the master is created with a
                // null key and name, read-only when the server type is CyveTorServer, and without
                // overwriting.
                if (remoteState == null)
                {
                    remoteState = await remote
                        .CreateTimelineMasterAsync(null, null, schema.Type, _server.ServerType == SettingsServerType.CyveTorServer, false, cancellationToken)
                        .ConfigureAwait(false);
                }

                var deviceEnvironmentId = (await _deviceInfoReader.GetDeviceInfoAsync(cancellationToken).ConfigureAwait(false)).EnvironmentId;
                // Takes the first cached timeline whose environment differs from the device's own
                // and which the server timeline settings include for a server home. With none,
                // localState stays null and a replica is created below.
                var timeline = _timelineCache.Timelines
                    .FirstOrDefault(
                        t => t.EnvironmentId != deviceEnvironmentId
                        && t.IsIncludedByServerTimeline(TimelineHome.Server, _settingsServerTimeline));
                var localState = timeline != null ? await local.GetTimelineStateAsync(timeline.TimelineKey, cancellationToken).ConfigureAwait(false) : null;

                // A local timeline whose key differs from the server master's key cannot be kept
                // as its replica.
                if (localState != null && localState.TimelineKey != remoteState.TimelineKey)
                {
                    if (_errorHandler == null)
                    {
                        await local.DeleteTimelineAsync(timeline.TimelineKey, "Timeline key changed", cancellationToken)
                            .ConfigureAwait(false);
                        // Clearing the state lets the block below create a new replica in this
                        // same pass.
                        localState = null;
                    }
                    else
                    {
                        // Read the states again once the handler has had its say: the local timeline may be gone or changed.
                        retryDelay = await _errorHandler.HandleAsync(localState.TimelineKey, cancellationToken).ConfigureAwait(false) ?? TimeSpan.Zero;
                    }
                }

                // The replica's last master change sequence comes from the remote state's last
                // public change id, or is null when that id is null.
                if (localState == null)
                {
                    localState = await local.CreateTimelineReplicaAsync(
                        remoteState.TimelineKey,
                        remoteState.TimelineName,
                        remoteState.SchemaType,
                        remoteState.HomeEnvironment,
                        remoteState.LastPublicChangeId?.Sequence,
                        cancellationToken).ConfigureAwait(false);
                }

                // Only the error-handler branch sets a delay. For example, a handler that returns
                // null still causes an immediate retry, because null becomes TimeSpan.Zero, and
                // the states from this pass are discarded.
                if (retryDelay == null)
                {
                    return new TimelineSynchronizationStates(localState, remoteState);
                }

                // Cancellation during the wait throws TaskCanceledException out of the loop.
                await Task.Delay(retryDelay.Value, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// TimelineNotFoundException counts as handled with no action.
        /// TimelineSynchronizationException deletes the local timeline, using the exception message
        /// as the reason, or hands its key to the error handler. It counts as handled even when
        /// there is no local state. Any other exception returns false.
        /// </summary>
        public async Task<bool> HandleSynchronizationExceptionAsync(
            Exception exception,
            ILocalTimelineSynchronizationDatabase local,
            IRemoteTimelineSynchronizationDatabase remote,
            TimelineSynchronizationStates states,
            CancellationToken cancellationToken)
        {
            if (exception is TimelineNotFoundException)
            {
                return true;
            }

            if (exception is TimelineSynchronizationException)
            {
                // states itself must not be null here, because only its Local part is checked.
                if (states.Local != null)
                {
                    if (_errorHandler == null)
                    {
                        await local.DeleteTimelineAsync(states.Local.TimelineKey, exception.Message, cancellationToken).ConfigureAwait(false);
                    }
                    else
                    {
                        var retryDelay = await _errorHandler.HandleAsync(states.Local.TimelineKey, cancellationToken).ConfigureAwait(false);
                        // Unlike InitializeStatesAsync, a null delay here means no wait at all.
                        if (retryDelay != null)
                        {
                            await Task.Delay(retryDelay.Value, cancellationToken).ConfigureAwait(false);
                        }
                    }
                }

                return true;
            }

            return false;
        }
    }
}
