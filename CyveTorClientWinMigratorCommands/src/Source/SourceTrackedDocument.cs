/*
 * Reads source-database data for migration. GetMappedValuesFromTextData turns an XML text blob
 * into name/value pairs, rewriting related-activity ids through a caller-supplied id map. The
 * remaining classes are holders for database settings and activity rows, set through constructors
 * or init accessors.
 */
using System;
using System.Collections.Generic;
using System.Resources;
using System.Xml.Linq;
using Oblatix.CyveTor.Shared.Helpers;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source
{
    public static class SourceEntityTextDataHelper
    {
        /// <summary>
        /// Lazy iterator: parsing happens only on first enumeration, so malformed XML throws there,
        /// not at the call. Only direct children of the root are read.
        /// </summary>
        public static IEnumerable<KeyValuePair<string,object>> GetMappedValuesFromTextData(
            string textData, 
            Dictionary<int, int> relatedActivityIdMap)
        {
            // A leading U+FEFF would break XDocument.Parse, so it is dropped; null or empty text
            // yields nothing.
            if (!string.IsNullOrEmpty(textData) && textData[0] == (char)0xFEFF) // remove BOM
                textData = textData.Substring(1);
            var rootElement = string.IsNullOrEmpty(textData) ? null : XDocument.Parse(textData).Root;
            if (rootElement == null)
                yield break;

            foreach (var element in rootElement.Elements())
            {
                // IsEmpty is true only for self-closing elements like <Note/>; <Note></Note> is
                // still yielded with an empty string.
                if (element.IsEmpty || element.Name.LocalName == "EncodedBase64Value")
                    continue;

                // Example: <RelatedActivityId>5</RelatedActivityId> with map {5: 42} yields the
                // camel-cased name with the int 42; a non-numeric or unmapped id drops the
                // element.
                if (element.Name.LocalName == "RelatedActivityId")
                {
                    var originalValue = element.Value;
                    int activityId;
                    if (!int.TryParse(originalValue, out activityId))
                        continue;

                    if (!relatedActivityIdMap.ContainsKey(activityId))
                        continue;

                    var mappedActivityId = relatedActivityIdMap[activityId];
                    yield return new KeyValuePair<string, object>(element.Name.LocalName.ToCamelCase(), mappedActivityId);
                    continue;
                }

                // Other values are yielded as strings, so the object type depends on the element
                // name.
                var value = element.Value;
                yield return new KeyValuePair<string, object>(element.Name.LocalName.ToCamelCase(), value);
            }
        }
    }

    public class SourceDatabaseSettings
    {
        private readonly string databaseId;
        private readonly string instanceName;
        private readonly bool? isDefaultInstanceName;

        public SourceDatabaseSettings(string databaseId, string instanceName, bool? isDefaultInstanceName)
        {
            this.databaseId = databaseId;
            this.instanceName = instanceName;
            this.isDefaultInstanceName = isDefaultInstanceName;
        }

        public string DatabaseId { get { return databaseId; } }
        public string InstanceName { get { return instanceName; } }
        public bool? IsDefaultInstanceName { get { return isDefaultInstanceName; } }
    }

    public class SourceActivity
    {
        private readonly int activityId;
        private readonly string displayName;
        private readonly int? groupId;
        private readonly int? groupListId;
        private readonly DateTimeOffset startTime;
        private readonly DateTimeOffset endTime;
        private readonly string textData;

        /// <summary>
        /// With this constructor, initializers can set only properties with init accessors;
        /// DisplayName, GroupListId and TextData stay default.
        /// </summary>
        public SourceActivity()
        {
        }

        public SourceActivity(int activityId, string displayName, int? groupId, int? groupListId, DateTimeOffset startTime, DateTimeOffset endTime, string textData)
        {
            this.activityId = activityId;
            this.displayName = displayName;
            this.groupId = groupId;
            this.groupListId = groupListId;
            this.startTime = startTime;
            this.endTime = endTime;
            this.textData = textData;
        }

        /// <summary>
        /// Settable only in an object initializer; the full constructor leaves it at 0.
        /// </summary>
        public long RowNumber { get; init; }
        public int ActivityId { get { return activityId; } init { activityId = value; } }
        public string DisplayName { get { return displayName; } }
        public int? GroupId { get { return groupId; } init { groupId = value; } }
        public int? GroupListId { get { return groupListId; } }
        public DateTimeOffset StartTime { get { return startTime; } init { startTime = value; } }
        public DateTimeOffset EndTime { get { return endTime; } init { endTime = value; } }
        public string TextData { get { return textData; } }

    }
}
