/*
 * Holds one run's timing state in static fields: BeginRun clears the entry list and milestone set
 * and restarts the shared stopwatch. ProfileAsync, MarkOnce and RecordStartPanelOpen each append
 * one line of text to the entry list. EndRunAndLog writes the total and every entry to the log in
 * the order they were added, then empties the list and stops the stopwatch. All times are read
 * from that one stopwatch, so the report only makes sense when BeginRun is called first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using Cysharp.Threading.Tasks;
using Debug = UnityEngine.Debug;

namespace DALROVO
{
    /// <summary>
    /// Times the start-up: each profiled step records how long it ran (steps may run side by side), milestones are
    /// stamped once per run with the time since the run began, and the end of the run writes the report to the log.
    /// </summary>
    public static class StartupLoadingProfiler
    {
        private static readonly Stopwatch clock = new Stopwatch();
        private static readonly List<string> entries = new List<string>();
        /// <summary>
        /// Milestone names already stamped in this run, compared by exact characters; a repeated
        /// name adds no second entry until BeginRun clears the set.
        /// </summary>
        private static readonly HashSet<string> marks = new HashSet<string>(StringComparer.Ordinal);
        private static string runName;

        public static void BeginRun(string name)
        {
            runName = name;
            entries.Clear();
            marks.Clear();
            clock.Restart();
        }

        public static async UniTask ProfileAsync(string step, Func<UniTask> work)
        {
            // The start is measured from the run's begin, and each call has its own stopwatch, so
            // overlapping steps each get their own duration. For example, a step starting 120.0 ms
            // into the run and taking 35.5 ms records "step: 35.5 ms (from 120.0 ms)".
            var started = clock.Elapsed.TotalMilliseconds;
            var watch = Stopwatch.StartNew();
            try
            {
                if (work != null)
                    await work();
            }
            finally
            {
                // Inside finally, so a step whose work throws still records its time before the
                // exception passes on to the caller.
                Record($"{step}: {watch.Elapsed.TotalMilliseconds:F1} ms (from {started:F1} ms)");
            }
        }

        public static UniTask ProfilePanel(string panelName, Func<UniTask> init)
        {
            return ProfileAsync("Panel/" + panelName, init);
        }

        public static void MarkOnce(string milestone)
        {
            lock (marks)
            {
                // The lock covers only the set; Record takes its own lock on the entry list.
                if (!marks.Add(milestone))
                    return;
            }
            Record($"{milestone} at {clock.Elapsed.TotalMilliseconds:F1} ms");
        }

        public static void MarkReadyForInput()
        {
            MarkOnce("ReadyForInput");
        }

        public static void RecordStartPanelOpen(bool opened)
        {
            // Not deduplicated: each call adds another entry.
            Record($"StartPanel {(opened ? "opened" : "not opened")} at {clock.Elapsed.TotalMilliseconds:F1} ms");
        }

        public static void EndRunAndLog()
        {
            var report = new StringBuilder();
            // Without a run name the report is headed "startup"; the total is the stopwatch time
            // since the last BeginRun.
            report.Append("[StartupLoadingProfiler] ").Append(runName ?? "startup")
                .Append(": ").Append(clock.Elapsed.TotalMilliseconds.ToString("F1")).Append(" ms");
            lock (entries)
            {
                foreach (var entry in entries)
                    report.Append("\n  ").Append(entry);
                // The entries are emptied once written, so a later call without a new BeginRun
                // logs only the header line.
                entries.Clear();
            }
            clock.Stop();
            Debug.Log(report.ToString());
        }

        private static void Record(string entry)
        {
            // Locked because parallel steps may finish on other threads, and EndRunAndLog reads
            // the list under the same lock.
            lock (entries)
                entries.Add(entry);
        }
    }
}
