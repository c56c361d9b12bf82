/*
 * Times nested tasks for each async flow. Each started task becomes the AsyncLocal current task
 * until it is disposed. Disposal restores the task that was current before it and traces the full
 * chained name, the elapsed milliseconds and the infos. Tasks need disposing in reverse order of
 * starting, because disposal restores the saved previous task, not the parent.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace Oblatix.CyveTor.Shared.Profiling
{
    /// <summary>
    /// Times named tasks. A task started inside another is its child; <see cref="NewTask"/> starts a
    /// root task. When a task ends, its time and its infos are written to the trace.
    /// </summary>
    public static class Profiler
    {
        private static readonly AsyncLocal<ProfilerTask?> CurrentTask = new AsyncLocal<ProfilerTask?>();

        public static IDisposable Task(string name, string? details = null) => Start(name, details, CurrentTask.Value);

        public static IDisposable NewTask(string name) => Start(name, null, null);

        /// <summary>
        /// Nothing is recorded when no task is current on this async flow.
        /// </summary>
        public static void Info(string key, string? value) => CurrentTask.Value?.Infos.Add($"{key}={value}");

        /// <summary>
        /// The previous current task is saved even for a root task, so disposing a NewTask restores
        /// the outer one; details turn the name into "name (details)".
        /// </summary>
        private static ProfilerTask Start(string name, string? details, ProfilerTask? parent) =>
            CurrentTask.Value = new ProfilerTask(details == null ? name : $"{name} ({details})", parent, CurrentTask.Value);

        private sealed class ProfilerTask : IDisposable
        {
            private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
            private readonly string _name;
            private readonly ProfilerTask? _parent;
            private readonly ProfilerTask? _previous;
            public readonly List<string> Infos = new List<string>();

            public ProfilerTask(string name, ProfilerTask? parent, ProfilerTask? previous)
            {
                // Example: "Save" started under "Sync" is named "Sync > Save", and names chain
                // through every ancestor.
                _name = parent == null ? name : $"{parent._name} > {name}";
                _parent = parent;
                _previous = previous;
            }

            public void Dispose()
            {
                _stopwatch.Stop();
                CurrentTask.Value = _previous;
                Trace.WriteLine($"{_name}: {_stopwatch.ElapsedMilliseconds} ms {string.Join(", ", Infos)}", "Profiler");
            }
        }
    }
}
