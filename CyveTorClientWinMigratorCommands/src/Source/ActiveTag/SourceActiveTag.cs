/*
 * Shapes of the last active-tag state read from the source database: the last controller name, the
 * last stopwatch tag, the last pomodoro work and break tags, and a list of timer durations keyed
 * by string.
 */
using System;
using System.Collections.Generic;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source.ActiveTag
{
    public class SourceLastActiveTagController
    {
        public string Name { get; set; }
    }

    public class SourceTagNoteCombination
    {
        public string[] Groups { get; set; }
        public bool IsBillable { get; set; }
        public string Notes { get; set; }
    }

    /// <summary>
    /// Adds nothing to the group, billable and notes members it inherits.
    /// </summary>
    public class SourceLastStopwatchTag : SourceTagNoteCombination
    {
    }

    public class SourceLastPomodoroTag
    {
        public SourceTagNoteCombination WorkTag { get; set; }
        public SourceTagNoteCombination BreakTag { get; set; }
    }

    public class SourceLastDurationKeyValuePair
    {
        public string Key { get; set; }
        public TimeSpan Value { get; set; }
    }

    public class SourceLastTimerDurations
    {
        public List<SourceLastDurationKeyValuePair> DurationList { get; set; }
    }
}
