using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source.QuickBooksExport
{
    public class SourceQuickBooksExportSettings
    {
        /// <summary>The settings' content, kept whole: no code reads it member by member.</summary>
        [JsonExtensionData]
        public IDictionary<string, JToken> Content { get; set; } = new Dictionary<string, JToken>();
    }
}
