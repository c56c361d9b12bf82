/*
 * Read-only snapshot of one side of a timeline as the synchronization loop compares it: identity,
 * home environment, schema, last public and garbage-collected change IDs, pending private change
 * count, master flag and update protocol.
 */
using Shared.Storage.Timelines.ChangeLogs.Schema;
using Oblatix.CyveTor.Shared.SystemInformation;

namespace CyveTor.Client
{
	public class TimelineSynchronizationState
	{
		public string TimelineKey { get; }
		public string TimelineName { get; }
		public SystemEnvironment HomeEnvironment { get; }
		public ChangeLogSchemaType SchemaType { get; }
		/// <summary>
		/// Null for a timeline with no public changes yet; it is compared with the other side to
		/// choose between push and pull.
		/// </summary>
		public CyveTor.Storage.RandomSequence? LastPublicChangeId { get; }
		public int PrivateChangeCount { get; }
		public CyveTor.Storage.RandomSequence? LastGarbageCollectedChangeId { get; }
		/// <summary>
		/// A master local timeline is accepted only by push-only runs.
		/// </summary>
		public bool IsMaster { get; }
		public Shared.Storage.Timelines.TimelineUpdateProtocol? UpdateProtocol { get; }

		public TimelineSynchronizationState(
			string timelineKey,
			string timelineName,
			SystemEnvironment homeEnvironment,
			ChangeLogSchemaType schemaType,
			CyveTor.Storage.RandomSequence? lastPublicChangeId,
			int privateChangeCount,
			CyveTor.Storage.RandomSequence? lastGarbageCollectedChangeId,
			bool isMaster,
			Shared.Storage.Timelines.TimelineUpdateProtocol? updateProtocol)
		{
			TimelineKey = timelineKey;
			TimelineName = timelineName;
			HomeEnvironment = homeEnvironment;
			SchemaType = schemaType;
			LastPublicChangeId = lastPublicChangeId;
			PrivateChangeCount = privateChangeCount;
			LastGarbageCollectedChangeId = lastGarbageCollectedChangeId;
			IsMaster = isMaster;
			UpdateProtocol = updateProtocol;
		}
	}
}
