/*
 * Document holding only a name, stored by LastActiveTagDatabase as one of its configured types.
 */
namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Target.ActiveTag
{
    public class LastActiveTagController
    {
        public LastActiveTagController(string name)
        {
            Name = name;
        }

        public string Name { get; set; }
    }
}
