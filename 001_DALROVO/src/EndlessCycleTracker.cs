using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// 循环计数器，未开始时为 -1。
    /// </summary>
    public static class EndlessCycleTracker
    {
        private static int _cycleCount = -1;

        public static int CycleCount => _cycleCount;

        /// <summary>
        /// 条件启用：仅在新无尽模式 Run 中生效。
        /// </summary>
        public static bool IsEndlessCyclePlus
        {
            get
            {
                return DALROVO.POBUtilities.EndlessSystemSwitch.UseNewSystem
                       && POBSceneManager.CurrentRunMode == GameRunMode.Endless
                       && _cycleCount >= 0;
            }
        }

        /// <summary>
        /// Reset before the first scene so the static count does not carry over between play
        /// sessions in the editor when domain reload is off; unregistering first prevents a double
        /// subscription. Runs after subsystem registration, where POBEventManager clears its table.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterAssembliesLoaded)]
        internal static void RegisterEventSubscriptions()
        {
            _cycleCount = -1;
            BaseEvent<EndlessCycleCompletedEvent, int>.Unregister(OnCycleCompleted);
            BaseEvent<EndlessCycleCompletedEvent, int>.Register(OnCycleCompleted);
        }

        private static void OnCycleCompleted(int _)
        {
            AdvanceCycle();
        }

        /// <summary>
        /// No range check: a negative value makes IsEndlessCyclePlus false again.
        /// </summary>
        public static void SetCycle(int cycle) => _cycleCount = cycle;
        public static void AdvanceCycle() => _cycleCount++;
        public static void Reset() => _cycleCount = -1;

        /// <summary>
        /// 计算当前周期比 vanilla 多生成的额外 Boss 数量。
        /// </summary>
        public static int GetExtraBossCount()
        {
            // Unlike the spawn chance, this uses only the run check, so a count of -1 still enters
            // the formula.
            if (!IsNewEndlessRun)
            {
                return 0;
            }

            var config = ConfigInitSingleton<EndlessConfig>.Current;
            return config != null
                ? CalcExtraBossCount(_cycleCount, config.ExtraBossStartCycle, config.MaxExtraBosses)
                : 0;
        }

        /// <summary>
        /// Example: cycle 2, start cycle 1, max 3 gives 2+1-1+1 = 3, clamped to 3; cycle -1 with
        /// start 0 gives 1.
        /// </summary>
        public static int CalcExtraBossCount(int cycleCount, int startCycle, int maxExtraBosses)
        {
            return Mathf.Clamp(cycleCount + 1 - startCycle + 1, 0, maxExtraBosses);
        }

        /// <summary>
        /// 返回当前循环的额外精英/Boss 生成概率（基础概率 + 每轮增量，受上限约束）。
        /// </summary>
        public static float GetExtraSpawnChance()
        {
            if (!IsEndlessCyclePlus)
            {
                return 0f;
            }

            var config = ConfigInitSingleton<EndlessConfig>.Current;
            return config != null
                ? CalcExtraSpawnChance(_cycleCount, config.ExtraSpawnBaseChance,
                    config.ExtraSpawnChancePerCycle, config.ExtraSpawnMaxChance)
                : 0f;
        }

        /// <summary>
        /// Negative cycles count as 0. Example: base 0.1, perCycle 0.05, cycle 4 gives 0.3, then
        /// capped at maxChance; the base is not raised to any minimum.
        /// </summary>
        public static float CalcExtraSpawnChance(int cycle, float baseChance, float perCycle, float maxChance)
        {
            return Mathf.Min(baseChance + Mathf.Max(0, cycle) * perCycle, maxChance);
        }

        private static bool IsNewEndlessRun =>
            DALROVO.POBUtilities.EndlessSystemSwitch.UseNewSystem
            && POBSceneManager.CurrentRunMode == GameRunMode.Endless;
    }
}
