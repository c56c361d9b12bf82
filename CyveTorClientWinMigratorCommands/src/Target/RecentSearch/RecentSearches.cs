/*
 * Wraps the recent searches in one object that holds the array it is given.
 */
namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Target.RecentSearch;

public class RecentSearches
{
    public RecentSearches(RecentSearch[] searches)
    {
        Searches = searches;
    }

    public RecentSearch[] Searches { get; set; }
}
