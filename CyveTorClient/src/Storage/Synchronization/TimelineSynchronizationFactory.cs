/*
 * Builds the three collaborators a synchronization run needs from injected services: a local
 * database over the timeline service, a remote database over HTTP, and a state handler chosen by
 * the timeline's home. The services are supplied once and shared by every object it creates. The
 * optional server error handler goes only to server-homed state handlers; device-homed handlers
 * get the app settings snapshot instead.
 */
using System;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.DeviceInformation;
using CyveTor.Client.Storage.ServerCommunication;
using CyveTor.Client.Synchronization;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.Caching;
using Shared.Storage.Timelines.Diagnostics;

namespace CyveTor.Client.Storage.Synchronization
{
    public class TimelineSynchronizationFactory
    {
        private readonly ITimelineService _timelineService;
        private readonly TimelineLockService _timelineLockService;
        private readonly ITimelineCache _timelineCache;
        private readonly IDeviceInfoReader _deviceInfoReader;
        private readonly ServerHttpClientFactory _serverHttpClientFactory;
        private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
        private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;
        /// <summary>
        /// May be null. ServerTimelineSynchronizationStateHandler then deletes the affected local
        /// timelines itself instead of delegating.
        /// </summary>
        private readonly IServerTimelineSynchronizationErrorHandler _serverTimelineSynchronizationErrorHandler;

        public TimelineSynchronizationFactory(
            ITimelineService timelineService,
            TimelineLockService timelineLockService,
            ITimelineCache timelineCache,
            IDeviceInfoReader deviceInfoReader,
            ServerHttpClientFactory serverHttpClientFactory,
            TimelineEnvironmentDatabase timelineEnvironmentDatabase,
            IGlobalAppSettingsSnapshot appSettingsSnapshot,
            IServerTimelineSynchronizationErrorHandler serverTimelineSynchronizationErrorHandler = null)
        {
            _timelineService = timelineService;
            _timelineLockService = timelineLockService;
            _timelineCache = timelineCache;
            _deviceInfoReader = deviceInfoReader;
            _serverHttpClientFactory = serverHttpClientFactory;
            _timelineEnvironmentDatabase = timelineEnvironmentDatabase;
            _appSettingsSnapshot = appSettingsSnapshot;
            _serverTimelineSynchronizationErrorHandler = serverTimelineSynchronizationErrorHandler;
        }

        /// <summary>
        /// Returns a new local database on each call, built from the injected timeline service,
        /// lock service, device info reader and environment database.
        /// </summary>
        public ILocalTimelineSynchronizationDatabase CreateLocal(SettingsServerTimeline settingsServerTimeline)
        {
            return new LocalTimelineSynchronizationDatabase(
                _timelineService,
                _timelineLockService,
                _deviceInfoReader,
                _timelineEnvironmentDatabase);
        }

        /// <summary>
        /// Each call returns a new remote database that reaches the server's URL with its
        /// credentials and default request headers through the shared HTTP client factory.
        /// </summary>
        public IRemoteTimelineSynchronizationDatabase CreateRemote(SettingsServer server, SettingsServerTimeline timeline)
        {
            return new WebRemoteTimelineSynchronizationDatabase(
                _serverHttpClientFactory,
                server.Url,
                server.Credentials,
                server.DefaultRequestHeaders);
        }

        /// <summary>
        /// Device-homed timelines get DeviceTimelineSynchronizationStateHandler and server-homed
        /// ones get ServerTimelineSynchronizationStateHandler. Any other home throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public ITimelineSynchronizationStateHandler CreateHandler(SettingsServer server, SettingsServerTimeline settingsServerTimeline)
        {
            if (settingsServerTimeline.Home == TimelineHome.Device)
            {
                return new DeviceTimelineSynchronizationStateHandler(_timelineCache, _deviceInfoReader, _appSettingsSnapshot, server, settingsServerTimeline);
            }

            if (settingsServerTimeline.Home == TimelineHome.Server)
            {
                return new ServerTimelineSynchronizationStateHandler(
                    _timelineCache,
                    _deviceInfoReader,
                    server,
                    settingsServerTimeline,
                    _serverTimelineSynchronizationErrorHandler);
            }

            throw new ArgumentOutOfRangeException($"Invalid timeline home: '{settingsServerTimeline.Home}'");
        }
    }
}
