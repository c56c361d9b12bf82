/*
 * Tags and notes are set once in the constructor, and both properties are read-only afterwards.
 */
namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Target.ActiveTag
{
    public class TagNoteCombination
    {
        public TagNoteCombination(string[] tags, string notes)
        {
            Tags = tags;
            Notes = notes;
        }

        public string[] Tags { get; }

        public string Notes { get; }
    }
}
