using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source.Plugins.FreshBooks
{
    public class SourceFreshBooksDailyTimeEntryPerProjectDocument
    {
        public string Index1 { get; set; }
        public string Index2 { get; set; }

        /// <summary>The document's content, kept whole: no code reads it member by member.</summary>
        [JsonExtensionData]
        public IDictionary<string, JToken> Content { get; set; } = new Dictionary<string, JToken>();
    }
}
