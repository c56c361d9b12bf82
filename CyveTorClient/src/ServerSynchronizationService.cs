/*
 * Starts and tracks background synchronization of every timeline configured on a server, and
 * publishes Started, ProgressChanged, Completed and ErrorOccured events to subscribers. The public
 * SynchronizeAsync reads the current server settings and takes a per-server keyed lock. It then
 * launches one unawaited worker for each timeline whose server-and-schema key it can add to
 * _updatingTimelines, so a timeline that is already synchronizing is skipped. Each worker hands
 * the batch work to TimelineSynchronizationService, retries itself after three seconds when the
 * local timeline is not a replica, and removes its key under the same lock when done. It also
 * restarts the whole pass if the server URL or username changed in the meantime, while
 * WaitForSynchronizationToCompleteAsync polls until the key set is empty.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using CyveTor.Client.Licensing;
using CyveTor.Client.Storage.Synchronization;
using CyveTor.Client.Synchronization;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Profiling;

namespace CyveTor.Client
{
	public class ServerSynchronizationService
	{
		private readonly TimelineSynchronizationFactory _timelineSynchronizationFactory;
		private readonly TimelineSynchronizationService _timelineSynchronizationService;
		private readonly ITimelineSynchronizerMaxChangeIdFilterProvider? _maxChangeIdFilterProvider;

		/// <summary>
		/// Keyed by server id; it serializes the launching of a server's timelines with workers
		/// removing their keys from _updatingTimelines.
		/// </summary>
		private readonly AsyncLockWithKey _lock = new AsyncLockWithKey(defaultAutoRelease: true);
		/// <summary>
		/// Holds the keys of timelines with a running or retrying worker; only the keys matter, and
		/// every value stored is true.
		/// </summary>
		private readonly ConcurrentDictionary<string, bool> _updatingTimelines = new ConcurrentDictionary<string, bool>();
		private readonly Subject<TimelineSynchronizationStatusChanged> _statusChangedSubject = new Subject<TimelineSynchronizationStatusChanged>();

		public ServerSynchronizationService(
			TimelineSynchronizationFactory timelineSynchronizationFactory,
			TimelineSynchronizationService timelineSynchronizationService,
			ITimelineSynchronizerMaxChangeIdFilterProvider? maxChangeIdFilterProvider = null)
		{
			_timelineSynchronizationFactory = timelineSynchronizationFactory;
			_timelineSynchronizationService = timelineSynchronizationService;
			_maxChangeIdFilterProvider = maxChangeIdFilterProvider;
		}

		/// <summary>
		/// Events are delivered on the task pool, so subscribers do not run on the worker thread
		/// that raised them.
		/// </summary>
		public IObservable<TimelineSynchronizationStatusChanged> Observe() =>
			_statusChangedSubject.ObserveOn(Schedulers.TaskPool);

		public async Task SynchronizeAsync(Func<SettingsServer?> getServer)
		{
			try
			{
				var server = getServer();
				// Returns without doing anything when the server is null, sync is paused or the
				// license lacks full features.
				if (!ContinueSync(server))
				{
					return;
				}

				// The ContinueSync check guarantees that server is non-null here; the lock is
				// released when this method returns, after all workers have been launched.
				using var serverTimelinesLock = await _lock.LockAsync(server!.Id, CancellationToken.None).ConfigureAwait(false);

				// Only NewServer servers pull remote changes; all other server types push only.
				var synchronizationDirection = server.ServerType == SettingsServerType.NewServer
					? TimelineSynchronizationDirection.Both
					: TimelineSynchronizationDirection.LocalToRemote;

				foreach (var timeline in server.Timelines!)
				{
					var serverTimelineUniqueKey = ServerSynchronizationHelper.GetServerTimelineKey(server.Id, timeline.SchemaName);
					// TryAdd fails while a worker for this server and schema is still registered,
					// so the same timeline is never started twice at once.
					if (_updatingTimelines.TryAdd(serverTimelineUniqueKey, true))
					{
						_statusChangedSubject.OnNext(new TimelineSynchronizationStatusChanged(server.Id, timeline.SchemaName, TimelineStatusChangeType.Started));

						var local = _timelineSynchronizationFactory.CreateLocal(timeline);
						var remote = _timelineSynchronizationFactory.CreateRemote(server, timeline);
						var stateHandler = _timelineSynchronizationFactory.CreateHandler(server, timeline);

#pragma warning disable CS4014 // Async continue in background
						// Not awaited: the worker is async void and keeps running after this loop
						// moves on.
						SynchronizeAsync(remote, local, stateHandler, synchronizationDirection, server, getServer, server.Id, timeline.SchemaName, serverTimelineUniqueKey);
#pragma warning restore CS4014
					}
				}
			}
			catch (Exception ex)
			{
				ApplicationLog.WriteError(ex);
			}
		}

		/// <summary>
		/// Worker for one timeline; its key stays in _updatingTimelines until a run ends without
		/// scheduling a retry.
		/// </summary>
		private async void SynchronizeAsync(
			IRemoteTimelineSynchronizationDatabase remote,
			ILocalTimelineSynchronizationDatabase local,
			ITimelineSynchronizationStateHandler stateHandler,
			TimelineSynchronizationDirection synchronizationDirection,
			SettingsServer server,
			Func<SettingsServer?> getServer,
			string serverId,
			string timelineSchemaName,
			string serverTimelineUniqueKey)
		{
			using (Profiler.NewTask($"{nameof(ServerSynchronizationService)}.Synchronize"))
			{
				var finishedUpdating = true;
				try
				{
					// Rechecks against fresh settings, which matters most for the recursive retry,
					// since it may run after the timeline was removed or the server changed.
					if (!ContinueSync(getServer(), server, timelineSchemaName))
					{
						return;
					}

					// Runs in batches of up to 1000 changes without remote locking; the
					// continueSync callback lets the inner loop stop between batches when the
					// settings change.
					await _timelineSynchronizationService.SynchronizeAsync(remote, local, stateHandler, synchronizationDirection, 1000, false, _maxChangeIdFilterProvider, () => ContinueSync(getServer(), server, timelineSchemaName), progress =>
					{
						_statusChangedSubject.OnNext(new TimelineSynchronizationStatusChanged(serverId, timelineSchemaName, TimelineStatusChangeType.ProgressChanged, progress));
					}, CancellationToken.None);

					// Also emitted when the inner call stopped early because continueSync returned
					// false.
					_statusChangedSubject.OnNext(new TimelineSynchronizationStatusChanged(serverId, timelineSchemaName, TimelineStatusChangeType.Completed));
				}
				catch (LocalTimelineNotReplicaException)
				{
					ApplicationLog.WriteInfo($"Local timeline ' {timelineSchemaName}' is not replica. Will retry in 3s.");

					// Sleep for 3 secs in order not to flood the server.
					await Task.Delay(TimeSpan.FromSeconds(3)).ConfigureAwait(false);

					// Resume operation if synchronization may still continue.
					if (ContinueSync(getServer()))
					{
						// Keeps the key registered so no other pass starts this timeline during
						// the retry; the retry's own finally removes it, and because the retry is
						// not awaited, this call's finally runs straight away.
						finishedUpdating = false;

						// Immediately start recursive synchonization.
						SynchronizeAsync(
							remote,
							local,
							stateHandler,
							synchronizationDirection,
							server,
							getServer,
							serverId,
							timelineSchemaName,
							serverTimelineUniqueKey);
					}
				}
				catch (Exception ex)
				{
					ApplicationLog.WriteError(ex);
					// Subscribers receive the exception itself alongside the server id and schema
					// name.
					_statusChangedSubject.OnNext(new TimelineSynchronizationStatusChanged(serverId, timelineSchemaName, TimelineStatusChangeType.ErrorOccured, error: ex));
				}
				finally
				{
					if (finishedUpdating)
					{
						// Removal happens under the server lock, so it cannot interleave with a
						// pass that is adding keys for the same server.
						using (await _lock.LockAsync(serverId, CancellationToken.None))
						{
							_updatingTimelines.TryRemove(serverTimelineUniqueKey, out _);
						}
					}

					// Immediately launch new sync
					if (HasServerOrUserChanged(getServer(), server))
					{
						// Restarts a full pass from fresh settings, which launches workers for
						// every timeline whose key has been freed.
						SynchronizeAsync(getServer).Forget();
					}
				}
			}
		}

		/// <summary>
		/// A null server yields false.
		/// </summary>
		private bool ContinueSync(SettingsServer? server) => 
			License.Current.SupportsAllFeatures() && server?.IsSyncPaused == false;

		/// <summary>
		/// Also requires the timeline to remain configured and the URL and username to be unchanged
		/// from the settings the worker started with.
		/// </summary>
		private bool ContinueSync(SettingsServer? server, SettingsServer oldServer, string timelineSchemaName) =>
			ContinueSync(server) 
				&& server!.Timelines!.Any(t => t.SchemaName == timelineSchemaName)
				&& !HasServerOrUserChanged(server, oldServer);

		/// <summary>
		/// A null server counts as a change, as does any case-insensitive comparison result other
		/// than true.
		/// </summary>
		private bool HasServerOrUserChanged(SettingsServer? server, SettingsServer oldServer) =>
			server == null
				|| oldServer.Url.EqualsIgnoringCase(server.Url) != true
				|| oldServer.Username.EqualsIgnoringCase(server.Username) != true;

		public async Task WaitForSynchronizationToCompleteAsync(CancellationToken cancellationToken)
		{
			using (Profiler.Task($"{nameof(ServerSynchronizationService)}.WaitForSynchronizationToComplete"))
			{
				// The wait includes timelines sitting out the three-second retry, since their keys
				// stay registered; cancellation ends it by throwing from Task.Delay.
				while (_updatingTimelines.Count > 0)
				{
					await Task.Delay(TimeSpan.FromMilliseconds(100), cancellationToken);
				}
			}
		}
	}
}
