/*
 * A recent-searches document holds an array of searches, each pairing the search text with a
 * timeline key.
 */
namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source.RecentSearch
{
    public class SourceRecentSearches
    {
        public SourceRecentSearch[] Searches { get; set; }
    }

    public class SourceRecentSearch
    {
        public string SearchText { get; set; }
        public string TimelineKey { get; set; }
    }
}
