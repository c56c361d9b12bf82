using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.DeviceInformation;
using CyveTor.Client.Synchronization;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.Caching;

namespace CyveTor.Client.Storage.Synchronization
{
    /// <summary>
    /// States of a device-home timeline: the device's own timeline, kept on the server under its key.
    /// The server's copy is made from it, and made again when the two no longer fit.
    /// </summary>
    public class DeviceTimelineSynchronizationStateHandler : ITimelineSynchronizationStateHandler
    {
        private readonly ITimelineCache _timelineCache;
        private readonly IDeviceInfoReader _deviceInfoReader;
        private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;
        private readonly SettingsServer _server;
        private readonly SettingsServerTimeline _settingsServerTimeline;

        public DeviceTimelineSynchronizationStateHandler(
            ITimelineCache timelineCache,
            IDeviceInfoReader deviceInfoReader,
            IGlobalAppSettingsSnapshot appSettingsSnapshot,
            SettingsServer server,
            SettingsServerTimeline settingsServerTimeline)
        {
            _timelineCache = timelineCache;
            _deviceInfoReader = deviceInfoReader;
            _appSettingsSnapshot = appSettingsSnapshot;
            _server = server;
            _settingsServerTimeline = settingsServerTimeline;
        }

        /// <summary>Null when synchronization stops or the device has no such timeline.</summary>
        public async Task<TimelineSynchronizationStates> InitializeStatesAsync(
            ILocalTimelineSynchronizationDatabase local,
            IRemoteTimelineSynchronizationDatabase remote,
            Func<bool> continueSync,
            CancellationToken cancellationToken)
        {
            if (!continueSync())
            {
                return null;
            }

            var deviceEnvironmentId = (await _deviceInfoReader.GetDeviceInfoAsync(cancellationToken).ConfigureAwait(false)).EnvironmentId;
            var timeline = _timelineCache.Timelines
                .FirstOrDefault(
                    t => t.EnvironmentId == deviceEnvironmentId
                    && t.IsIncludedByServerTimeline(TimelineHome.Device, _settingsServerTimeline));
            var localState = timeline != null ? await local.GetTimelineStateAsync(timeline.TimelineKey, cancellationToken).ConfigureAwait(false) : null;
            if (localState == null)
            {
                return null;
            }

            var remoteState = await remote.GetTimelineStateAsync(localState.TimelineKey, cancellationToken).ConfigureAwait(false);
            if (remoteState == null)
            {
                // A server-home timeline of this schema, from before its home was the device, goes when the settings say so.
                var legacyServerTimeline = await remote.GetServerTimelineStateAsync(_settingsServerTimeline.SchemaName, cancellationToken).ConfigureAwait(false);
                if (legacyServerTimeline != null && _appSettingsSnapshot.GetLegacyServerTimelineAction() == LegacyServerTimelineAction.Delete)
                {
                    await remote.DeleteTimelineAsync(legacyServerTimeline.TimelineKey, cancellationToken).ConfigureAwait(false);
                }

                remoteState = await remote
                    .CreateTimelineMasterAsync(localState.TimelineKey, localState.TimelineName, localState.SchemaType, _server.ServerType == SettingsServerType.CyveTorServer, false, cancellationToken)
                    .ConfigureAwait(false);

                // The device's timeline, changes kept, now replicates the server's copy; its public changes go up first.
                localState = await local.CreateTimelineReplicaAsync(
                    localState.TimelineKey,
                    localState.TimelineName,
                    localState.SchemaType,
                    remoteState.HomeEnvironment,
                    (int?)remoteState.LastPublicChangeId?.Sequence,
                    cancellationToken).ConfigureAwait(false);
            }

            return new TimelineSynchronizationStates(localState, remoteState);
        }

        /// <summary>A timeline gone is looked for again; a server copy that no longer fits is deleted, to be made anew.</summary>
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

            if (exception is TimelineSynchronizationException && states.Remote != null)
            {
                await remote.DeleteTimelineAsync(states.Remote.TimelineKey, cancellationToken).ConfigureAwait(false);
                return true;
            }

            return false;
        }
    }
}
