/*
 * Property bags for statistics records: top lists, group statistics, their group entries,
 * statistics entries and statistics groups. Every class carries TimelineGuid, DayStartTime and
 * Duration, and the three group-keyed ones also carry GroupKey. Some classes share an id property
 * name with another class: SourceDbGroupStatisticsGroup and SourceDbGroupStatistics both have
 * GroupStatisticsId, and SourceDbStatistics and SourceDbStatisticsGroup both have
 * StatisticsGroupId. The classes hold no logic and check nothing.
 */
using System;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source.Statistics
{
    public class SourceDbTopStatistics
    {
        public Guid TimelineGuid { get; set; }
        public long TimeZoneOffset { get; set; }
        public long DayStartTime { get; set; }
        public long Duration { get; set; }
        /// <summary>
        /// Kept as a single string, whatever structure it holds, so any parsing is left to the code
        /// that reads this record.
        /// </summary>
        public string TopGraphs { get; set; }
        /// <summary>
        /// Nullable, unlike ModificationTime, so a record may lack a creation time but always has a
        /// modification time.
        /// </summary>
        public long? CreationTime { get; set; }
        public long ModificationTime { get; set; }
        public int TopStatisticsId { get; set; }
        public int TopCount { get; set; }
        public string TopType { get; set; }
        public int? FolderId { get; set; }
    }

    public class SourceDbGroupStatistics
    {
        public Guid TimelineGuid { get; set; }
        public string GroupKey { get; set; }
        public long DayStartTime { get; set; }
        public long Duration { get; set; }
        public int GroupStatisticsId { get; set; }
        public string Operator { get; set; }
        public string MatchingRules { get; set; }
    }

    public class SourceDbGroupStatisticsGroup
    {
        public Guid TimelineGuid { get; set; }
        public string GroupKey { get; set; }
        public long DayStartTime { get; set; }
        public long Duration { get; set; }
        public int GroupStatisticsGroupId { get; set; }
        public int GroupStatisticsId { get; set; }
        public int? GroupId { get; set; }
        public int? FolderId { get; set; }
    }

    public class SourceDbStatistics
    {
        public Guid TimelineGuid { get; set; }
        public long TimeZoneOffset { get; set; }
        public long DayStartTime { get; set; }
        public long Duration { get; set; }
        /// <summary>
        /// Graphs and Stats are plain strings here, not parsed into objects.
        /// </summary>
        public string Graphs { get; set; }
        public string Stats { get; set; }
        public long? LastActivityStartTime { get; set; }
        public long? FirstActivityStartTime { get; set; }
        public long? LastEventAt { get; set; }
        public int StatisticsId { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// An int here, while SourceGroupModel.Color is a string.
        /// </summary>
        public int Color { get; set; }
        public bool IsVisible { get; set; }
        public string StatisticsType { get; set; }
        public int StatisticsGroupId { get; set; }
        public int? TimelineId { get; set; }
    }

    public class SourceDbStatisticsGroup
    {
        public Guid TimelineGuid { get; set; }
        public string GroupKey { get; set; }
        public long DayStartTime { get; set; }
        public long Duration { get; set; }
        public int StatisticsGroupId { get; set; }
        public string Name { get; set; }
        public int DisplayOrder { get; set; }
        public int StatisticsGroupType { get; set; }
        public int? GraphType { get; set; }
        public int GroupBy { get; set; }
        /// <summary>
        /// An int, unlike the long time fields, so it can hold values only up to int.MaxValue
        /// (2,147,483,647).
        /// </summary>
        public int UpdatedTimestamp { get; set; }
        public int? TimelineId { get; set; }
    }
}
