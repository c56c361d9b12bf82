/*
 * Pairs one recent search's text with the timeline key it belongs to; both stay settable.
 */
namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Target.RecentSearch;

public class RecentSearch
{
    public RecentSearch(string searchText, string timelineKey)
    {
        SearchText = searchText;
        TimelineKey = timelineKey;
    }

    public string SearchText { get; set; }
    public string TimelineKey { get; set; }
}
