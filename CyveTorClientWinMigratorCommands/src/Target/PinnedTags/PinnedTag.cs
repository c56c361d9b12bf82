/*
 * Target pinned entry holding tags, optional notes and the source pin index.
 */
namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Target.PinnedTags
{
    public class PinnedTag
    {
        public string[] Tags { get; set; }

        public string Notes { get; set; }

        public int PinIndex { get; set; }
    }
}
