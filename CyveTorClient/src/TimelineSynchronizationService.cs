/*
 * Synchronizes one timeline between a local and a remote change store by comparing their last
 * public change IDs and moving changes in batches until the two agree. SynchronizeAsync gets
 * starting states from the state handler and runs DoSynchronizeAsync; on failure, the handler
 * decides whether to reinitialize and retry or to rethrow. Each pass of DoSynchronizeAsync
 * validates both states, then does one of three things: pushes local private changes when the IDs
 * match, pulls remote public changes when the remote is ahead, or pushes local public changes when
 * the local side is ahead. After each batch it replaces the states with those the stores return,
 * and a remote lock key taken for multi-batch pushes is released in a finally block.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CyveTor.Client.Storage.Synchronization;
using CyveTor.Client.Synchronization;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Profiling;
using Shared.Storage.Timelines.ChangeLogs;

namespace CyveTor.Client
{
	public class TimelineSynchronizationService
	{
		/// <summary>
		/// Loops until a run succeeds, the handler returns null states, or the handler declines a
		/// retry after an exception.
		/// </summary>
		public async Task SynchronizeAsync(
			IRemoteTimelineSynchronizationDatabase remote,
			ILocalTimelineSynchronizationDatabase local,
			ITimelineSynchronizationStateHandler stateHandler,
			TimelineSynchronizationDirection synchronizationDirection,
			int maxBatchSize,
			bool enableRemoteLocking,
			ITimelineSynchronizerMaxChangeIdFilterProvider? maxChangeIdFilterProvider,
			Func<bool> continueSync,
			Action<int> progress,
			CancellationToken cancellationToken)
		{
			using (Profiler.Task($"{nameof(TimelineSynchronizationService)}.Synchronize"))
			{
				while (true)
				{
					var timelineStates = await stateHandler.InitializeStatesAsync(local, remote, continueSync, cancellationToken).ConfigureAwait(false);
					// Null states end synchronization without an error.
					if (timelineStates == null)
					{
						return;
					}

					Profiler.Info("Timeline", timelineStates.Local?.SchemaType.Name);

					try
					{
						await DoSynchronizeAsync(
							remote,
							local,
							timelineStates,
							synchronizationDirection,
							maxBatchSize,
							enableRemoteLocking,
							maxChangeIdFilterProvider,
							continueSync,
							progress, 
							cancellationToken)
							.ConfigureAwait(false);

						return;
					}
					catch (Exception ex)
					{
						// When the handler asks for a retry, the outer loop fetches fresh states
						// instead of reusing the failed ones; otherwise the original exception is
						// rethrown with its stack intact.
						var retrySync = await stateHandler.HandleSynchronizationExceptionAsync(ex, local, remote, timelineStates, cancellationToken).ConfigureAwait(false);
						if (!retrySync)
						{
							throw;
						}
					}
				}
			}
		}

		private async Task DoSynchronizeAsync(
			IRemoteTimelineSynchronizationDatabase remote,
			ILocalTimelineSynchronizationDatabase local,
			TimelineSynchronizationStates states,
			TimelineSynchronizationDirection synchronizationDirection,
			int maxBatchSize,
			bool enableRemoteLocking,
			ITimelineSynchronizerMaxChangeIdFilterProvider? maxChangeIdFilterProvider,
			Func<bool> continueSync,
			Action<int> progress,
			CancellationToken cancellationToken)
		{
			// Created at most once and reused for every later batch of this run, so all pushes
			// share one remote lock.
			string? remoteLockKey = null;

			try
			{
				// Starting at null guarantees that the first computed progress is always reported.
				int? currentProgress = null;

				while (true)
				{
					// Checked at the start of every pass, so a stop request takes effect between
					// batches, never inside one.
					if (!continueSync())
					{
						return;
					}

					// Check if local timeline still exists
					if (states.Local == null)
					{
						throw new LocalTimelineNotFoundException();
					}

					// Check if local timeline is still the master.
					if (states.Local.IsMaster && synchronizationDirection != TimelineSynchronizationDirection.LocalToRemote)
					{
						throw new LocalTimelineNotReplicaException("Local timeline must be replica.", states.Local.TimelineKey);
					}

					// Check if remote timeline still exists
					if (states.Remote == null)
					{
						throw new RemoteTimelineNotFoundException();
					}

					// Check if remote timeline protocol changed.
					if (states.Remote.UpdateProtocol == Shared.Storage.Timelines.TimelineUpdateProtocol.CheckPointToCheckPoint)
					{
						throw new InvalidOperationException("Remote timeline protocol must be Changes.");
					}

					// Check if environment changed
					if (states.Remote.HomeEnvironment.EnvironmentId != states.Local.HomeEnvironment.EnvironmentId)
					{
						throw new InvalidRemoteTimelineEnvironmentException(states.Local.TimelineKey, states.Local.HomeEnvironment.EnvironmentId, states.Remote.HomeEnvironment.EnvironmentId);
					}

					using (Profiler.Task(
						$"{nameof(TimelineSynchronizationService)}.DoSynchronize.Loop",
						states.Local.TimelineKey))
					{
						// Progress is reported only when it differs from the last reported value.
						var newProgress = states.GetProgress(synchronizationDirection);
						if (newProgress != currentProgress)
						{
							progress(newProgress);
							currentProgress = newProgress;
						}

						// Equal change ids
						if (Equals(states.Local.LastPublicChangeId, states.Remote.LastPublicChangeId))
						{
							// If there are local private changes, add them and continue.
							if (states.Local.PrivateChangeCount == 0 || synchronizationDirection == TimelineSynchronizationDirection.LocalToRemote)
							{
								return;
							}

							// Get a batch of local private changes
							var localPrivateChanges = await local
								.PrepareAndGetPrivateChangesAsync(states.Local.TimelineKey, states.Local.LastPublicChangeId, maxBatchSize, cancellationToken)
								.ConfigureAwait(false);

							// Apply filters to remove excess changes.
							var stop = false;
							// The provider returns the last change ID allowed and may set stop.
							// Null drops the whole batch, and an ID equal to the batch's last
							// keeps all of it. Otherwise changes are kept up to the first whose
							// sequence exceeds the maximum; for example, sequences 5, 6, 7, 8 with
							// a maximum of 6 leave 5 and 6.
							if (maxChangeIdFilterProvider != null
								&& localPrivateChanges.Any())
							{
								var maxChangeId = maxChangeIdFilterProvider.GetMaxChangeId(localPrivateChanges, out stop);
								if (maxChangeId == null)
								{
									localPrivateChanges = new Change[0];
								}
								else if (!maxChangeId.Equals(localPrivateChanges.Last().ChangeId))
								{
									localPrivateChanges = localPrivateChanges
										.TakeWhile(c => c.ChangeId.Sequence <= maxChangeId.Sequence)
										.ToArray();
								}
							}

							// Nothing is left to push after filtering, so the run ends.
							if (localPrivateChanges.Length == 0)
							{
								return;
							}

							// We retrieved max batch size worth of local changes, therefore we will need more next iteration.
							// Lock the remote timeline until this synchronization finishes.
							if (enableRemoteLocking
								&& localPrivateChanges.Length == maxBatchSize)
							{
								// ??= keeps the key from the first full batch for the rest of the
								// run.
								remoteLockKey ??= Guid.NewGuid().ToString();
							}

							// Add all our unprocessed changes in bulk to remote.
							var newRemoteState = await remote
								.AddPublicChangesAsync(
									states.Local.TimelineKey,
									states.Local.SchemaType,
									states.Remote.HomeEnvironment.EnvironmentId,
									states.Remote.LastPublicChangeId,
									localPrivateChanges,
									remoteLockKey,
									cancellationToken)
								.ConfigureAwait(false);

							// Convert all the private changes to public and update local public timeline state in one go
							var newLocalState = await local
								.AddPublicChangesAsync(
									states.Local.TimelineKey,
									states.Local.LastPublicChangeId,
									localPrivateChanges,
									newRemoteState.LastPublicChangeId?.Sequence,
									cancellationToken)
								.ConfigureAwait(false);

							// The remote is written first, with its expected last public ID, and
							// local private changes become public only after that succeeds,
							// carrying the remote's new last sequence. The fresh states let the
							// next pass push another private batch if any remain.
							states = new TimelineSynchronizationStates(newLocalState, newRemoteState);

							// A stop flag from the filter ends the run after this batch has been
							// written on both sides.
							if (stop)
							{
								return;
							}
						}
						else
						{
							// Remote timeline is ahead of local
							if (states.Remote.LastPublicChangeId != null
								&& (states.Local.LastPublicChangeId == null
									|| states.Local.LastPublicChangeId.Sequence < states.Remote.LastPublicChangeId.Sequence))
							{
								// The remote is ahead when it has a last ID and local has none or
								// a lower sequence; a push-only run cannot catch up, so it fails.
								if (synchronizationDirection == TimelineSynchronizationDirection.LocalToRemote)
								{
									throw new TimelineSynchronizationException("Remote timeline contains more public changes than local.");
								}

								// The remote must not have garbage-collected past local's last
								// public ID, because the pull continues from that ID.
								if (!IsGarbageCollectedChangeIdValid(states.Local.LastPublicChangeId, states.Remote.LastGarbageCollectedChangeId))
								{
									throw new TimelineSynchronizationException("Remote last garbage collected change ID has moved beyond last local public change ID.");
								}

								// Download new remote public changes.
								var newRemoteChanges = await remote
									.GetNewPublicChangesAsync(states.Local.TimelineKey, states.Local.LastPublicChangeId, maxBatchSize, cancellationToken)
									.ConfigureAwait(false);

								// Null means the remote no longer holds local's last public ID.
								if (newRemoteChanges == null)
								{
									throw new TimelineSynchronizationException("Local last public change ID not present in remote public changes.");
								}

								var newRemoteState = newRemoteChanges.TimelineSynchronizationState;
								// Checked again against the state returned with the changes, which
								// can differ from the state read at the start of the pass.
								if (!IsGarbageCollectedChangeIdValid(states.Local.LastPublicChangeId, newRemoteState.LastGarbageCollectedChangeId))
								{
									throw new TimelineSynchronizationException("Remote last garbage collected change ID has moved beyond last local public change ID.");
								}

								// Add all the remote public changes locally in one go
								var newLocalState = await local
									.AddPublicChangesAsync(
										states.Local.TimelineKey,
										states.Local.LastPublicChangeId,
										newRemoteChanges.Changes,
										newRemoteState.LastPublicChangeId?.Sequence,
										cancellationToken)
									.ConfigureAwait(false);

								// The next pass compares again, so a large remote backlog arrives
								// in batches of maxBatchSize.
								states = new TimelineSynchronizationStates(newLocalState, newRemoteState);

								// Start over
								continue;
							}

							// Local timeline is ahead of remote
							if (states.Local.LastPublicChangeId != null
								&& (states.Remote.LastPublicChangeId == null
									|| states.Remote.LastPublicChangeId.Sequence < states.Local.LastPublicChangeId.Sequence))
							{
								// Local is ahead when it has a last ID and the remote has none or
								// a lower sequence; this branch runs in either direction. Local
								// must not have garbage-collected past the remote's last ID.
								if (!IsGarbageCollectedChangeIdValid(states.Remote.LastPublicChangeId, states.Local.LastGarbageCollectedChangeId))
								{
									throw new TimelineSynchronizationException("Local last garbage collected change ID has moved beyond last remote public change ID.");
								}

								// We should download local changes and add them to remote.
								var newLocalChanges = await local
									.GetNewPublicChangesAsync(states.Remote.TimelineKey, states.Remote.LastPublicChangeId, maxBatchSize, cancellationToken)
									.ConfigureAwait(false);

								// Null means local no longer holds the remote's last public ID.
								if (newLocalChanges == null)
								{
									throw new TimelineSynchronizationException("Remote last change ID not present in local public changes.");
								}

								var changes = newLocalChanges.Changes;

								// Apply filters to remove excess changes.
								var stop = false;
								// Same filtering rules as for the private-change batch above.
								if (maxChangeIdFilterProvider != null
									&& changes.Any())
								{
									var maxChangeId = maxChangeIdFilterProvider.GetMaxChangeId(changes, out stop);
									if (maxChangeId == null)
									{
										changes = new Change[0];
									}
									else if (!maxChangeId.Equals(changes.Last().ChangeId))
									{
										changes = changes
											.TakeWhile(c => c.ChangeId.Sequence <= maxChangeId.Sequence)
											.ToArray();
									}
								}

								if (changes.Length == 0)
								{
									return;
								}

								// Rechecked with the state returned alongside the changes.
								var newLocalState = newLocalChanges.TimelineSynchronizationState;
								if (!IsGarbageCollectedChangeIdValid(states.Remote.LastPublicChangeId, newLocalState.LastGarbageCollectedChangeId))
								{
									throw new TimelineSynchronizationException("Local last garbage collected change ID has moved beyond last remote public change ID.");
								}

								// Add all the local public changes remotely in one go
								if (enableRemoteLocking
									&& changes.Length == maxBatchSize)
								{
									// Reuses an existing key, as in the private-change branch.
									remoteLockKey ??= Guid.NewGuid().ToString();
								}

								var newRemoteState = await remote
									.AddPublicChangesAsync(
										states.Local.TimelineKey,
										states.Local.SchemaType,
										states.Remote.HomeEnvironment.EnvironmentId,
										states.Remote.LastPublicChangeId,
										changes,
										remoteLockKey,
										cancellationToken)
									.ConfigureAwait(false);

								// Store the remote's last public change sequence as the local last master change sequence.
								await local
									.UpdateLastMasterChangeSequenceAsync(states.Local.TimelineKey, newRemoteState.LastPublicChangeId.Sequence, cancellationToken)
									.ConfigureAwait(false);

								// The next pass compares again, so remaining local changes are
								// pushed in further batches.
								states = new TimelineSynchronizationStates(newLocalState, newRemoteState);

								if (stop)
								{
									return;
								}

								continue;
							}

							// Reached when neither side is ahead yet the IDs differ, meaning the
							// sequences are equal but the IDs are not.
							throw new TimelineSynchronizationException("Sequences equal, but remote last change ID not present in local public changes.");
						}
					}
				}
			}
			finally
			{
				// Runs on both return and exception, and no unlock is attempted without a remote
				// timeline key. Wait blocks until the unlock call finishes, and that call logs its
				// own errors instead of throwing them.
				if (states.Remote?.TimelineKey != null)
				{
					// Release the remote lock, if one was taken.
					UnlockIfLockedAsync(remote, states.Remote.TimelineKey, remoteLockKey, cancellationToken).Wait(cancellationToken);
				}
			}
		}

		private async Task UnlockIfLockedAsync(IRemoteTimelineSynchronizationDatabase service, string timelineKey, string? lockKey, CancellationToken cancellationToken)
		{
			// No key means no lock was taken during this run.
			if (lockKey == null)
			{
				return;
			}

			try
			{
				await service.UnlockPublicIfLockedAsync(timelineKey, lockKey, cancellationToken).ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				ApplicationLog.WriteError(ex);
			}
		}

		/// <summary>
		/// True when either ID is null, when the two are equal, or when the collected sequence is
		/// below the target's last. For example, a target at sequence 10 with collection at 9 is
		/// valid, while collection at 12 is not, and the callers then throw.
		/// </summary>
		private bool IsGarbageCollectedChangeIdValid(CyveTor.Storage.RandomSequence? targetLastChangeId, CyveTor.Storage.RandomSequence? sourceLastGarbageCollectedChangeId) =>
			targetLastChangeId == null
				|| sourceLastGarbageCollectedChangeId == null
				|| Equals(sourceLastGarbageCollectedChangeId, targetLastChangeId)
				|| sourceLastGarbageCollectedChangeId.Sequence < targetLastChangeId.Sequence;
	}
}
