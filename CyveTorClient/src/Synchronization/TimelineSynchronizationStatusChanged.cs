/*
 * An immutable record of one change in a timeline's synchronization status for a server and
 * schema, with an optional progress value and an optional error, both null when not given.
 */
using System;

namespace CyveTor.Client.Synchronization
{
	public class TimelineSynchronizationStatusChanged
	{
		public string ServerId { get; }
		public string TimelineSchemaName { get; }
		public TimelineStatusChangeType ChangeType { get; }
		public int? Progress { get; }
		public Exception? Error { get; }

		public TimelineSynchronizationStatusChanged(string serverId, string timelineSchemaName, TimelineStatusChangeType changeType, int? progress = null, Exception? error = null)
		{
			ServerId = serverId;
			TimelineSchemaName = timelineSchemaName;
			ChangeType = changeType;
			Progress = progress;
			Error = error;
		}
	}
}
