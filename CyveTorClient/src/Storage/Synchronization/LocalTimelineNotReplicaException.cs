/*
 * Exception that carries the key of the local timeline it concerns. Its constructor takes the
 * message before the key.
 */
using System;

namespace CyveTor.Client.Storage.Synchronization
{
    public class LocalTimelineNotReplicaException : Exception
    {
        public string TimelineKey { get; }

        public LocalTimelineNotReplicaException(string message, string timelineKey)
            : base(message)
        {
            TimelineKey = timelineKey;
        }
    }
}
