using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source.TagSource
{
    public class SourceTagSourceInstanceDocument
    {
        public int DocumentId { get; set; }

        /// <summary>The document's content, kept whole: no code reads it member by member.</summary>
        [JsonExtensionData]
        public IDictionary<string, JToken> Content { get; set; } = new Dictionary<string, JToken>();
    }

    public class SourceTagSourceInstanceCacheDocument
    {
        public int TagSourceInstanceId { get; set; }

        /// <summary>The document's content, kept whole: no code reads it member by member.</summary>
        [JsonExtensionData]
        public IDictionary<string, JToken> Content { get; set; } = new Dictionary<string, JToken>();
    }
}
