/*
 * A timesheet record that nests through Children to form a tree, and carries four view-save
 * objects for per-sheet settings. A date-range enum runs from Day to Custom.
 */
using System.Collections.Generic;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source.Timesheets
{
    public class SourceTimeSheet
    {
        public int Id { get; set; }
        public long StartTime { get; set; }
        public long EndTime { get; set; }
        public string Comment { get; set; }
        public string SmallestGraph { get; set; }
        public int NumberOfRecords { get; set; }
        public bool IsProtected { get; set; }
        public string NavigateId { get; set; }
        /// <summary>
        /// It has no initializer and so stays null until set; code that walks the tree has to
        /// handle null as well as an empty list.
        /// </summary>
        public List<SourceTimeSheet> Children { get; set; }
        public SourceColumnsViewSave ColumnsViewSave { get; set; }
        public SourceDateRangeViewSave DateRangeViewSave { get; set; }
        public SourceRoundViewSave RoundViewSave { get; set; }
        public SourceTimelineSelectViewSave TimelineSelectViewSave { get; set; }
    }

    /// <summary>
    /// Members number from 0, so Day is 0 and Custom is 4.
    /// </summary>
    public enum SourceDateRangeType
    {
        Day,
        Week,
        Month,
        Year,
        Custom
    }
}
