namespace Shared.Storage.Timelines.ChangeLogs.Schema
{
    /// <summary>The kind of a change log, known by its name.</summary>
    public class ChangeLogSchemaType
    {
        public string Name { get; }

        public ChangeLogSchemaType(string name) => Name = name;
    }

    public class ChangeLogSchema
    {
        public ChangeLogSchemaType Type { get; }

        public ChangeLogSchema(string name) => Type = new ChangeLogSchemaType(name);
    }

    public static class ChangeLogSchemas
    {
        /// <summary>The schemas of the timelines that are synchronized.</summary>
        public static readonly ChangeLogSchema[] All =
        {
            new ChangeLogSchema("ComputerUsage"),
            new ChangeLogSchema("Applications"),
            new ChangeLogSchema("Documents"),
            new ChangeLogSchema("Tags"),
        };
    }
}
