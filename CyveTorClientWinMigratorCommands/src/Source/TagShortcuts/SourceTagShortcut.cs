/*
 * A tag shortcut record as three plain values: Id, Key and GraphKey.
 */
namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source.TagShortcuts
{
    public class SourceTagShortcut
    {
        public int Id { get; set; }
        public string Key { get; set; }
        public string GraphKey { get; set; }
    }
}
