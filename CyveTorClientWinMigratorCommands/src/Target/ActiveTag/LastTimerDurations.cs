/*
 * Document wrapping a list of key and duration pairs. The constructor stores the given list
 * reference as is.
 */
using System.Collections.Generic;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Target.ActiveTag
{
    public class LastTimerDurations
    {
        public LastTimerDurations(List<LastDurationKeyValuePair> durationList)
        {
            DurationList = durationList;
        }

        public List<LastDurationKeyValuePair> DurationList { get; set; }
    }
}
