/*
 * Grants timed idle rewards into one bound save slot. The caller sets EnterTime, then calls
 * ResetSession and BindRewardTarget, then calls TickAndGrant again and again. Each TickAndGrant
 * call turns the whole cycles elapsed since EnterTime into a reward batch and hands it to
 * GrantFunc. Only when GrantFunc succeeds does it add the batch to GrantedRewards, raise the cycle
 * count and move EnterTime forward. All state is static and is read by the UI for totals,
 * snapshots and session time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DALROVO;
using UnityEngine.Scripting.APIUpdating;

namespace TALVOLIX
{
    /// <summary>
    /// 奖励规则：不关心"它存在哪里"，只关心"这一次最多补几份"。
    /// </summary>
    [MovedFrom(true, null, "POB.Runtime")]
    public static class IdleFormula
    {
        public static DateTime EnterTime { get; set; } // 记录本次挂机开始时间
        public static DateTime SessionStartTime { get; private set; } // 本次挂机的会话起始时间（用于计算挂机总时长）
        public static IClock Clock { get; set; } = SystemClock.Instance; // 时间源（可注入）
        public static IdleTheme Profile { get; set; } // 主题配置文件
        public static int BoundSlotIndex { get; private set; } = -1; // 挂机奖励绑定的存档槽位

        private static int _grantedCycles; // 已授予的周期总数
        private static Dictionary<ResourceType, int> _baseResourcesSnapshot = new Dictionary<ResourceType, int>(); // 挂机进入时绑定槽位的资源快照
        private static Dictionary<ResourceType, int> _currentResourcesSnapshot = new Dictionary<ResourceType, int>(); // 最近一次挂机发放后的资源快照

        /// <summary>
        /// Only slot 1 and above counts as a target, so both the cleared value -1 and 0 make
        /// TickAndGrant and DefaultGrant do nothing.
        /// </summary>
        public static bool HasRewardTarget => BoundSlotIndex >= 1;

        // ===== 累计记账 =====
        public static Func<Dictionary<ResourceType, int>, bool> GrantFunc { get; set; } = DefaultGrant; // 发放奖励的委托函数（默认实现写入绑定槽位存档）

        public static Dictionary<ResourceType, int> GrantedRewards { get; private set; } = // 资源类型 → 累计挂机获得值
            new Dictionary<ResourceType, int>();

        /// <summary>
        /// Reads EnterTime, so EnterTime must already hold the session start. Zeroing the cycle
        /// count also lifts the per-session cycle cap.
        /// </summary>
        public static void ResetSession()
        {
            GrantedRewards   = new Dictionary<ResourceType, int>();
            _grantedCycles   = 0;
            SessionStartTime = EnterTime; // 记录挂机总时长的起始时间点
        }

        /// <summary>
        /// Both snapshots are separate copies of the caller's dictionary. The base snapshot stays
        /// fixed, and the current one is replaced after each successful grant.
        /// </summary>
        public static void BindRewardTarget(int slotIndex, IReadOnlyDictionary<ResourceType, int> resourcesSnapshot)
        {
            BoundSlotIndex              = slotIndex; // 记录挂机奖励绑定的存档槽位
            _baseResourcesSnapshot      = CopyResources(resourcesSnapshot); // 记录挂机开始时的玩家资源快照
            _currentResourcesSnapshot   = CopyResources(resourcesSnapshot); // 初始化为相同值
        }

        public static void ClearRewardTarget()
        {
            BoundSlotIndex              = -1; // 清除绑定的存档槽位
            _baseResourcesSnapshot      = new Dictionary<ResourceType, int>(); // 清除资源快照
            _currentResourcesSnapshot   = new Dictionary<ResourceType, int>(); // 清除资源快照
        }

        // ===== 挂机奖励结算（外部注入时间源 + 时间回拨钳位 + 写入槽位存档）=====
        public static void TickAndGrant()
        {
            if (Profile == null || Profile.cycleSeconds <= 0f)
                return;
            
            if (!HasRewardTarget)
                return;

            // ① 取"现在"
            var now = Clock.UtcNow;
            // A clock earlier than EnterTime would give negative elapsed time. Moving both
            // EnterTime and SessionStartTime to now restarts cycle timing and the shown session
            // length.
            if (now < EnterTime)
            {
                // 系统时间被回拨：把基点重置到当前时间，本轮不发任何奖励
                UnityEngine.Debug.LogWarning(
                    $"[IdleFormula] 检测到时间回拨 now={now:o} < EnterTime={EnterTime:o}，重置基点");
                EnterTime        = now;
                SessionStartTime = now;
                return;
            }

            // ② 算"原始应得份数"
            var elapsed   = (float)(now - EnterTime).TotalSeconds;
            // Elapsed time is capped at maxIdleSeconds before dividing, and the int cast drops
            // partial cycles. Example: cycleSeconds 60 with elapsed 150 gives 2 cycles.
            var rawCycles = (int)(Math.Min(elapsed, Profile.maxIdleSeconds) / Profile.cycleSeconds);
            if (rawCycles < 1)
                return;

            // —— 依赖：_grantedCycles 跨 TickAndGrant 调用的累计不变量，见 countCap 计算。
            var maxCycles = (int)(Profile.maxIdleSeconds / Profile.cycleSeconds);
            // The cap counts the whole session, not one call. With maxCycles 60 and 59 already
            // granted, countCap is 1, so a raw 2 becomes 1. Once 60 are granted, nothing more is
            // given until ResetSession.
            var countCap  = Math.Max(0, maxCycles - _grantedCycles);
            var cycles    = Math.Min(rawCycles, countCap);
            if (cycles <= 0)
                return;

            // ③ 评估奖励
            var rewards = EvaluateCycles(cycles);
            if (rewards.Count == 0)
                return;

            // ④ 发放——委托 GrantFunc（失败则不前移基点，下个周期自动重试同一份）
            if (!(GrantFunc ?? DefaultGrant)(rewards))
                return;

            // ⑤ 从同一份 rewards 累计汇总
            Accumulate(rewards);
            _grantedCycles += cycles;
            // Advances by granted whole cycles rather than to now, so an unfinished cycle carries
            // over. For example, 2 cycles of 60 s after 150 s leave 30 s already elapsed for the
            // next call.
            EnterTime      = EnterTime.AddSeconds(cycles * Profile.cycleSeconds); // 前移，防双发
        }

        public static int GetGranted(ResourceType type) =>
            GrantedRewards.TryGetValue(type, out var v) ? v : 0;

        public static TimeSpan GetSessionElapsed()
        {
            // Negative spans from a backward clock are shown as zero.
            var start = SessionStartTime == default ? EnterTime : SessionStartTime; // 优先用 SessionStartTime，回退 EnterTime
            var span  = Clock.UtcNow - start;
            return span < TimeSpan.Zero ? TimeSpan.Zero : span;
        }

        public static bool HasAnyRewards =>
            GrantedRewards.Count > 0 && GrantedRewards.Values.Any(v => v > 0);

        public static int GrantedCycles => _grantedCycles;

        public static IReadOnlyDictionary<ResourceType, int> BaseResourcesSnapshot => _baseResourcesSnapshot;

        public static IReadOnlyDictionary<ResourceType, int> CurrentResourcesSnapshot => _currentResourcesSnapshot;

        /// <summary>单一评估点：只计算，不写入、不累计；返回"本轮能给多少"。</summary>
        private static Dictionary<ResourceType, int> EvaluateCycles(int cycles)
        {
            var result = new Dictionary<ResourceType, int>();
            // Returns an empty batch when there is no Profile or no per-cycle table. Entries of
            // zero or less are left out. Example: 10 per cycle over 3 cycles gives 30.
            var rewardsPerCycle = Profile?.BuildRewardsPerCycleDictionary();
            if (rewardsPerCycle == null)
                return result;

            foreach (var kvp in rewardsPerCycle)
                if (kvp.Value > 0)
                    result[kvp.Key] = kvp.Value * cycles;
            return result;
        }

        /// <summary>单一累计点：把一批奖励并入累计字典（同类叠加）。</summary>
        private static void Accumulate(Dictionary<ResourceType, int> rewards)
        {
            foreach (var kvp in rewards)
            {
                // A missing key leaves old at 0, so a first 30 stores 30 and a later 20 makes 50.
                GrantedRewards.TryGetValue(kvp.Key, out var old);
                GrantedRewards[kvp.Key] = old + kvp.Value;
            }
        }

        /// <summary>默认发放函数：把奖励合并写入绑定槽位存档，成功返回 true。</summary>
        private static bool DefaultGrant(Dictionary<ResourceType, int> rewards)
        {
            if (!HasRewardTarget)
                return false;

            // Returning false keeps TickAndGrant from counting cycles or moving EnterTime, so the
            // same batch is tried again.
            if (!SaveUtilities.TryMergeResourcesIntoSlot(BoundSlotIndex, rewards, out var updatedResources))
            {
                UnityEngine.Debug.LogWarning(
                    $"[IdleFormula] Slot {BoundSlotIndex} 挂机奖励写入失败，将在下次 tick 重试");
                return false;
            }

            _currentResourcesSnapshot = CopyResources(updatedResources);
            SyncLoadedPlayerResources(updatedResources); // 已载入同一槽位时，直接刷新当前玩家资源显示

            return true;
        }

        private static void SyncLoadedPlayerResources(Dictionary<ResourceType, int> updatedResources)
        {
            // The in-memory player is refreshed only when the loaded slot is the bound slot;
            // otherwise only the save is written.
            if (SaveUtilities.CurrentSlotIndex != BoundSlotIndex)
                return;

            var player = PersistentSingleton<Player>.Instance;
            if (player?.Inventory?.ResourceInventory == null)
                return;

            var resources = player.Inventory.ResourceInventory.CurrentResources;
            resources.Clear(); // 保持同一字典引用，避免破坏收集订阅
            foreach (var kvp in updatedResources)
                resources[kvp.Key] = kvp.Value;

            DALROVO.CoreSystem.ResourceInventory.BroadcastResourceState(resources);
        }

        private static Dictionary<ResourceType, int> CopyResources(IReadOnlyDictionary<ResourceType, int> resources)
        {
            // A null source yields an empty dictionary, so the snapshot properties never return
            // null.
            var copied = new Dictionary<ResourceType, int>();
            if (resources == null)
                return copied;

            foreach (var kvp in resources)
                copied[kvp.Key] = kvp.Value;

            return copied;
        }
    }
}
