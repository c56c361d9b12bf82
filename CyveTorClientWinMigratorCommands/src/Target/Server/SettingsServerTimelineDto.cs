/*
 * A target settings entry naming a server timeline's schema and its home.
 */
namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Target.Server;

public class SettingsServerTimelineDto
{
    public string SchemaName { get; set; } = null!;
    public string Home { get; set; } = null!;
}
