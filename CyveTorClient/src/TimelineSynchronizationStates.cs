using System;
using CyveTor.Client.Storage.Synchronization;
using Shared.Storage.Timelines.ChangeLogs;

namespace CyveTor.Client
{
	/// <summary>The local and the remote state of one timeline being synchronized.</summary>
	public class TimelineSynchronizationStates
	{
		public TimelineSynchronizationState? Local { get; }
		public TimelineSynchronizationState? Remote { get; }

		public TimelineSynchronizationStates(TimelineSynchronizationState? local, TimelineSynchronizationState? remote)
		{
			Local = local;
			Remote = remote;
		}

		/// <summary>
		/// How far the two sides agree, in percent: the public changes both hold, against all that
		/// either holds and, both ways, the local private changes still to publish.
		/// </summary>
		public int GetProgress(TimelineSynchronizationDirection synchronizationDirection)
		{
			var local = Local?.LastPublicChangeId?.Sequence ?? 0;
			var remote = Remote?.LastPublicChangeId?.Sequence ?? 0;
			var total = Math.Max(local, remote)
				+ (synchronizationDirection == TimelineSynchronizationDirection.Both ? Local?.PrivateChangeCount ?? 0 : 0);
			return total == 0 ? 100 : Math.Min(local, remote) * 100 / total;
		}
	}

	/// <summary>Public changes after a change id, with the state of the timeline they came from.</summary>
	public class TimelineSynchroniationChanges
	{
		public Change[] Changes { get; }
		public TimelineSynchronizationState TimelineSynchronizationState { get; }

		public TimelineSynchroniationChanges(Change[] changes, TimelineSynchronizationState timelineSynchronizationState)
		{
			Changes = changes;
			TimelineSynchronizationState = timelineSynchronizationState;
		}
	}
}
