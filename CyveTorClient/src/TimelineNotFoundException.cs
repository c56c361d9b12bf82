using System;

namespace CyveTor.Client
{
	/// <summary>A timeline is gone; synchronization starts again.</summary>
	public class TimelineNotFoundException : Exception
	{
		public TimelineNotFoundException(string message)
			: base(message)
		{
		}
	}

	public class LocalTimelineNotFoundException : TimelineNotFoundException
	{
		public LocalTimelineNotFoundException()
			: base("Local timeline not found.")
		{
		}
	}

	public class RemoteTimelineNotFoundException : TimelineNotFoundException
	{
		public RemoteTimelineNotFoundException()
			: base("Remote timeline not found.")
		{
		}
	}

	/// <summary>The remote timeline's home environment is no longer the one the local replica was made from.</summary>
	public class InvalidRemoteTimelineEnvironmentException : TimelineSynchronizationException
	{
		public InvalidRemoteTimelineEnvironmentException(string timelineKey, string localEnvironmentId, string remoteEnvironmentId)
			: base($"Timeline '{timelineKey}' has home environment '{localEnvironmentId}' locally, but '{remoteEnvironmentId}' remotely.")
		{
		}
	}
}
