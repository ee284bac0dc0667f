/*
 * Collects the outcomes of a fixed number of leaderboard clear requests and passes one summary
 * line to the callback once every request has reported. RecordSuccess and RecordFailure both count
 * toward completion, but only successes add text to the summary.
 */
using System;
using System.Collections.Generic;

namespace DALROVO
{
    /// <summary>
    /// 只有收到全部阈值请求回包后才输出摘要，避免部分失败时误记整轮服务端写入结果。
    /// </summary>
    public sealed class LeaderboardClearLogBatch
    {
        readonly int totalCount;
        readonly List<string> successfulEntries = new List<string>();
        readonly Action<string> logSummary;

        int completedCount;
        bool hasLoggedSummary;

        public LeaderboardClearLogBatch(int totalCount, Action<string> logSummary)
        {
            // A positive count is required because completion is detected by counting reports up
            // to this total.
            if (totalCount <= 0)
                throw new ArgumentOutOfRangeException(nameof(totalCount), totalCount, "Total count must be positive.");

            this.totalCount = totalCount;
            this.logSummary = logSummary ?? throw new ArgumentNullException(nameof(logSummary));
        }

        public void RecordSuccess(string leaderboardName, int clearScore)
        {
            successfulEntries.Add($"{leaderboardName} -> {clearScore}");
            MarkCompleted();
        }

        public void RecordFailure()
        {
            MarkCompleted();
        }

        void MarkCompleted()
        {
            completedCount++;
            // Reports that arrive after the total still raise the counter, but the flag keeps the
            // callback to a single call. For example, with a total of 3 the summary is logged on
            // the third report and never again.
            if (hasLoggedSummary || completedCount < totalCount)
                return;

            hasLoggedSummary = true;
            logSummary(BuildSummary());
        }

        string BuildSummary()
        {
            if (successfulEntries.Count == 0)
                return $"Leaderboard clear summary ({successfulEntries.Count}/{totalCount} succeeded).";

            // For example, 2 successes out of 3 give "(2/3 succeeded): A -> 100, B -> 200", with
            // the entries in the order they were reported.
            return $"Leaderboard clear summary ({successfulEntries.Count}/{totalCount} succeeded): {string.Join(", ", successfulEntries)}";
        }
    }
}
