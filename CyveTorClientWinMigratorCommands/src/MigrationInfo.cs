using System.Collections.Generic;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate
{
    /// <summary>What one migration has learned and later steps use.</summary>
    public class MigrationInfo
    {
        public Dictionary<int, string> SourceServerIdToTargetServerIdMap { get; } = new Dictionary<int, string>();
    }
}
