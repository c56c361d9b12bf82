/*
 * Mutable holder for the saved selected timelines as strings, null until assigned and kept by
 * reference.
 */
namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source.Timesheets
{
    public class SourceTimelineSelectViewSave
    {
        private string[] selectedTimelines;

        public string[] SelectedTimelines
        {
            get { return selectedTimelines; }
            set { selectedTimelines = value; }
        }
    }
}
