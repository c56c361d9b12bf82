/*
 * Mutable holder for saved timesheet column view settings, with plain get/set properties over
 * private fields and no validation.
 */
namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source.Timesheets
{
    public class SourceColumnsViewSave
    {
        private bool includeComments;
        private bool hideZeroResultColumns;
        /// <summary>
        /// Null until set; the array is stored by reference.
        /// </summary>
        private int[] columnTypes;

        public bool IncludeComments
        {
            get { return includeComments; }
            set { includeComments = value; }
        }

        public bool HideZeroResultColumns
        {
            get { return hideZeroResultColumns; }
            set { hideZeroResultColumns = value; }
        }

        public int[] ColumnTypes
        {
            get { return columnTypes; }
            set { columnTypes = value; }
        }
    }
}
