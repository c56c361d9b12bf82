/*
 * Converts pinned tags read from the source database into target PinnedTag objects. GetPinnedTags
 * reads the source array once and maps each entry through GetPinnedTag, keeping the source order.
 */
using System.Linq;
using System.Threading;
using Oblatix.CyveTor.Shared.Tags.Labels;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source.PinnedTags;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Target.PinnedTags
{
    class TargetPinnedTagsMigrator
    {
        public static PinnedTag[] GetPinnedTags(
            SourceDatabaseReader sourceDatabaseReader,
            CancellationToken cancellationToken)
        {
            SourcePinnedTag[] sourcePinnedTags = sourceDatabaseReader.GetPinnedTags(cancellationToken);
            // A null source result passes through as null rather than as an empty array.
            if (sourcePinnedTags == null)
            {
                return null;
            }

            return sourcePinnedTags.Select(GetPinnedTag).ToArray();
        }

        private static PinnedTag GetPinnedTag(SourcePinnedTag sourcePinnedTag)
        {
            var tags = sourcePinnedTag.Groups.ToList();
            // Billable becomes an extra tag appended after the groups, so groups [a, b] give [a,
            // b, TagLabels.Billable].
            if (sourcePinnedTag.IsBillable)
            {
                tags.Add(TagLabels.Billable);
            }

            // Empty notes become null, and the pin index is copied unchanged.
            return new PinnedTag
            {
                Tags = tags.ToArray(),
                Notes = !string.IsNullOrEmpty(sourcePinnedTag.Notes)
                    ? sourcePinnedTag.Notes
                    : null,
                PinIndex = sourcePinnedTag.PinIndex
            };
        }
    }
}
