/*
 * Mutable holder for a saved timesheet date range, made of a range type plus From and To integers.
 * Its properties store values as given, without validation.
 */
using Oblatix.CyveTor.Shared.TimeSheet;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source.Timesheets
{
    public class SourceDateRangeViewSave
    {
        private SourceDateRangeType dateRangeType;
        /// <summary>
        /// From and To both default to zero.
        /// </summary>
        private int from;
        private int to;

        public SourceDateRangeType DateRangeType
        {
            get { return dateRangeType; }
            set { dateRangeType = value; }
        }

        public int From
        {
            get { return from; }
            set { from = value; }
        }

        public int To
        {
            get { return to; }
            set { to = value; }
        }
    }
}
