/*
 * Row shapes for servers, per-server documents and timeline shares from the source database. The
 * reader's server methods fill only some of their members and leave the rest at their defaults.
 */
using System;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source.Server
{
    /// <summary>
    /// Members take the implicit values 0, 1 and 2, and ReadServers casts the stored number
    /// straight to this type, so reordering them changes how stored rows map.
    /// </summary>
    public enum ApproveServerTagsType
    {
        None,
        Warn,
        Strict
    }

    public class SourceServer
    {
        public int Id { get; set; }
        public int ServerId { get; set; }
        public string Url { get; set; }
        public string Key { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public bool SyncTagsFromServer { get; set; }
        public ApproveServerTagsType ApproveServerTagsType { get; set; }
        public long? LastConnectDate { get; set; }
        public long? LastTimelineSyncDate { get; set; }
        public int FailCount { get; set; }
        public int Status { get; set; }
        public Guid? SelectedTimelineGuid { get; set; }
    }

    /// <summary>
    /// ReadServerDocuments deserialises this from JSON, then overwrites ServerId with the row's
    /// column value.
    /// </summary>
    public class SourceServerDocument
    {
        public int ServerId { get; set; }
        public bool IsPaused { get; set; }
    }

    /// <summary>
    /// ReadTimelineShares sets five of these members; Id, Guid, the keys, the names and the rest
    /// stay at their defaults.
    /// </summary>
    public class SourceTimelineShare
    {
        public int Id { get; set; }
        public int TimelineShareId { get; set; }
        public Guid Guid { get; set; }
        public string ShareKey { get; set; }
        public string PublicKey { get; set; }
        public string DisplayName { get; set; }
        public string Timelines { get; set; }
        public bool IsEnabled { get; set; }
        public long? LastShareDate { get; set; }
        public bool IsUnsupportedServerVersion { get; set; }
        public int TimelineId { get; set; }
        public int ServerId { get; set; }
        public string ServerTimelineId { get; set; }
        public string UpdateStateKey { get; set; }
    }
}
