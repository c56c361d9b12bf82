/*
 * A pinned-tags document holds an array of pinned tags, each with its groups, billable flag, notes
 * and pin position.
 */
namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source.PinnedTags
{
    public class SourcePinnedTagsDocument
    {
        public SourcePinnedTag[] PinnedTags { get; set; }
    }

    public class SourcePinnedTag
    {
        public string[] Groups { get; set; }
        public bool IsBillable { get; set; }
        public string Notes { get; set; }
        public int PinIndex { get; set; }
    }
}
