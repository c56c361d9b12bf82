/*
 * Stores two tag and note combinations, one held as WorkTag and one as BreakTag.
 */
namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Target.ActiveTag
{
    public class LastPomodoroTag
    {
        public LastPomodoroTag(TagNoteCombination workTag, TagNoteCombination breakTag)
        {
            WorkTag = workTag;
            BreakTag = breakTag;
        }

        public TagNoteCombination WorkTag { get; set; }

        public TagNoteCombination BreakTag { get; set; }
    }
}
