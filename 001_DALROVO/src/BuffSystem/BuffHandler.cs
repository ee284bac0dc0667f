/*
 * Tracks one buff on one target: how many stacks each source key holds, the remaining time and the
 * current particle, and it is reused rather than created anew for each application. Init binds it
 * to a BuffData and to source and owner Cores and subscribes to VFX intensity changes; Reset
 * undoes all of this for reuse. AddStacks and RemoveStacks change per-source counts, add or remove
 * the owner's stat modifiers in one batch per call and raise buff events. When the count reaches
 * zero they return the particle and raise ReleaseBuffEvent for the owner. UpdateBuff runs damage
 * ticks on the owner's domain time and counts the duration down with the owner-scaled delta,
 * dropping one stack on expiry. Load rebuilds the state from save data.
 */
using System.Collections.Generic;
using System.Linq;
using DALROVO.AssetsSystem;
using DALROVO.CoreSystem;
using DALROVO.Utilities.Interfaces;
using UnityEngine;

namespace DALROVO.BuffSystem
{
    /// <summary>
    /// （复数）个来源对“（单一）个 Buff 目标”产生的作用效果的载体。<br/>
    /// 不会每次上 BUFF 都实例化一个。
    /// </summary>
    [System.Serializable]
    public class BuffHandler
    {
        public BuffData BuffData { get; private set; }

        /// <summary>
        /// At most one spawned instance is held at a time; every spawn path returns the old one to
        /// the pool first.
        /// </summary>
        private GameObject buffParticle;

        /// <summary>Buff 目标与来源的 Core 组件引用</summary>
        private Stats stats;
        private Stats sourceStats;
        private DamageReceiver damageReceiver;

        /// <summary>字符串 = 来源 Key；int = 来源添加的该 Buff 层数。<para/>是用来做管理的。<br/>管理是“Buff 目标对它的来源总表”的管理——哪个来源占了几层。<br/>
        /// 它本身不承载效果，真正的属性修改值存在 <see cref="Stats"/> 中。
        /// </summary>
        public Dictionary<string, int> CurrentSourceStacks { get; private set; } = new Dictionary<string, int>();

        /// <summary>
        /// The total is summed over all sources on each access.
        /// </summary>
        public int CurrentStacks
        {
            get
            {
                int i = 0;
                foreach (var key in CurrentSourceStacks.Values)
                {
                    i += key;
                }

                return i;
            }
        }

        public float RemainingTime { get; private set; }

        /// <summary>施加该 Buff 的来源</summary>
        public Core SourceCore { get; private set; }

        /// <summary>Buff 目标</summary>
        public Core BuffOwnerCore { get; private set; }

        /// <summary>
        /// Divides the duration by haste, so a duration of 6 with haste 2 lasts 3 seconds. A result
        /// of 0 means UpdateBuff never counts down.
        /// </summary>
        public float BuffDuration => BuffData != null ? BuffData.GetBuffValue(BuffStatType.Duration) / haste : 0f;

        /// <summary>
        /// The stat is truncated to an int, and a result of zero or less becomes 1: a value of 2.7
        /// gives 2, and 0 gives 1.
        /// </summary>
        public int MaxStacks => BuffData != null
            ? (int)BuffData.GetBuffValue(BuffStatType.MaxStacks) > 0
                ? (int)BuffData.GetBuffValue(BuffStatType.MaxStacks)
                : 1
            : 1;

        /// <summary>
        /// Only debuffs are sped up. Haste is the buff's own Haste stat plus the source's
        /// Stats.Haste (0 without source stats), and a sum of zero or less becomes 1: 0.5 + 1 gives
        /// 1.5, while -1 + 0 gives 1.
        /// </summary>
        private float haste
        {
            get
            {
                if (BuffData.BuffCategoryType != BuffCategoryType.DeBuff) return 1;

                float buff_haste = sourceStats?.Haste ?? 0;
                float bh = BuffData.GetBuffValue(BuffStatType.Haste) + buff_haste;

                return bh > 0 ? bh : 1;
            }
        }

        /// <summary>
        /// The tick interval is shortened by the same haste; a value of zero or less turns ticking
        /// off in DoTick.
        /// </summary>
        private float timePerTick => BuffData != null ? BuffData.GetBuffValue(BuffStatType.TimePerTick) / haste : 0f;

        /// <summary>
        /// Scales frame time by the owner's EffectiveTimeScale, so a slowed owner drains its buffs
        /// more slowly.
        /// </summary>
        private float ownerDeltaTime => Time.deltaTime * (BuffOwnerCore ? BuffOwnerCore.EffectiveTimeScale : 1f);
        /// <summary>
        /// Damage ticks use the owner's domain time, or Time.time when there is no owner.
        /// </summary>
        private float ownerDomainTime => BuffOwnerCore ? BuffOwnerCore.DomainTime : Time.time;

        /// <summary>是否已释放（对象只会被回收，不会被 GC）</summary>
        public bool IsReleased { get; private set; }

        internal void MarkAsReleased()
        {
            IsReleased = true;
        }

        /// <summary>
        /// A null core leaves the matching cached components null, and IsAlive then reports false.
        /// RemainingTime is set after BuffData because BuffDuration reads it. Stacks are not
        /// cleared here; Reset clears them, and Reset also removes the event subscription made
        /// here.
        /// </summary>
        public void Init(BuffData newBuffData, Core sourceCore, Core ownerCore)
        {
            BuffData = newBuffData;

            SourceCore = sourceCore;
            BuffOwnerCore = ownerCore;

            stats = ownerCore?.GetCoreComponent<Stats>();
            sourceStats = sourceCore?.GetCoreComponent<Stats>();
            damageReceiver = ownerCore?.GetCoreComponent<DamageReceiver>();

            RemainingTime = BuffDuration;

            IsReleased = false;

            SettingPanel.OnVFXIntensityChange += OnVFXIntensityChange;
        }

        public void Reset()
        {
            IsReleased = true;

            SettingPanel.OnVFXIntensityChange -= OnVFXIntensityChange;

            ReturnParticle();

            BuffData = null;

            SourceCore = null;
            BuffOwnerCore = null;

            stats = null;
            sourceStats = null;
            damageReceiver = null;

            CurrentSourceStacks.Clear();

            // Clearing lastDamageTime means the next user's first tick fires as soon as domain
            // time reaches one interval.
            RemainingTime = lastDamageTime = lastDamage = 0;
            damageTimes = 0;
        }

        /// <summary>
        /// An unknown BuffType is ignored. The same core is used as both source and owner, so
        /// debuff haste reads the owner's own Stats.
        /// </summary>
        public void Load(BuffHandlerSaveData saveData, Core core)
        {
            if (!POBAssets.BuffByType.TryGetValue(saveData.BuffType, out var data))
            {
                return;
            }

            Init(data, core, core);

            if (!IsAlive()) return;

            // The saved dictionary is copied, so later stack changes do not alter the save data.
            CurrentSourceStacks = saveData.CurrentSourceStacks != null
                ? new Dictionary<string, int>(saveData.CurrentSourceStacks)
                : new Dictionary<string, int>();
            RemainingTime = saveData.RemainingTime;

            // Restored stacks get their modifiers back in one batch, without AddStack events or
            // audio; the particle is respawned directly below.
            if (CurrentStacks > 0 && stats != null)
                stats.AddStatModifierBatch(
                    BuildRepeatedStatModifiers(CurrentStacks),
                    BuffData);

            ReturnParticle();

            if (BuffData.Particle)
            {
                buffParticle = AssetsManager.Spawn(BuffData.Particle, BuffOwnerCore.Root.transform, damageReceiver.Offset + Vector3.back * 0.1f);
                POBAssetsUtilities.ApplyVFXIntensity(buffParticle, SettingPanel.VFXIntensity, BuffOwnerCore);
            }
        }

        private bool IsAlive()
        {
            // Uses Unity truthiness, so a destroyed owner or receiver also counts as not alive.
            return !IsReleased && BuffData && BuffOwnerCore && damageReceiver;
        }

        /// <summary>
        /// 移除一层
        /// </summary>
        public void RemoveStack(string source = null)
        {
            RemoveStacks(source, 1);
        }

        public void RemoveSourceAllStack(string source)
        {
            // An unknown source is ignored; otherwise all of that source's stacks are removed.
            if (!CurrentSourceStacks.ContainsKey(source)) return;

            RemoveStacks(source, CurrentSourceStacks[source]);
        }

        public void RemoveAllStack()
        {
            // A null source makes RemoveStacks drain stacks from whichever key comes first, one
            // iteration at a time.
            RemoveStacks(null, CurrentStacks);
        }

        internal bool HasLifecycleStatModifiersToClear()
        {
            return !IsReleased
                   && CurrentStacks > 0
                   && stats != null
                   && BuffData?.StatModifiers != null
                   && BuffData.StatModifiers.Count > 0;
        }

        /// <summary>
        /// 通用清理只做数据归零和表现回收，不直接触发 BuffManager.ReleaseBuff，
        /// 避免在 Manager 正在初始化或释放时反向进入 Manager 状态机。
        /// </summary>
        internal bool ClearForLifecycleCleanup(bool removeStatModifiers = true)
        {
            // Returns false if the handler is already released, so a repeated cleanup does
            // nothing. No RemoveStack or ReleaseBuffEvent is raised here.
            if (IsReleased) return false;

            int stacksToClear = CurrentStacks;
            if (removeStatModifiers && stacksToClear > 0 && stats != null)
                stats.RemoveStatModifierBatch(
                    BuildRepeatedStatModifiers(stacksToClear),
                    BuffData);

            CurrentSourceStacks.Clear();
            ReturnParticle();
            MarkAsReleased();
            return true;
        }

        /// <summary>
        /// 按来源添加一层Buff
        /// </summary>
        public void AddBuffStack(string source)
        {
            AddStacks(source, 1);
        }

        public int AddStacks(string source, int requestedStacks)
        {
            if (!IsAlive() || requestedStacks <= 0) return 0;

            // Adds only as many stacks as fit under the cap: with a cap of 5, 3 current stacks and
            // 4 requested, 2 are added.
            int appliedStacks = Mathf.Min(requestedStacks, Mathf.Max(0, MaxStacks - CurrentStacks));
            if (appliedStacks <= 0)
            {
                // At the cap the call still refreshes the duration (if that flag is set), replays
                // the effects and raises AddStack, but it adds no stack and no modifiers and
                // returns 0.
                if (CurrentStacks >= MaxStacks)
                {
                    if (BuffData.RefreshWhenAddStack)
                    {
                        RefreshDuration();
                    }

                    ApplyEffects();
                    BaseEvent<BuffEventTypeEvent, (BuffEventType, BuffHandler)>.
                        Trigger((BuffEventType.AddStack, this));
                }

                return 0;
            }

            int added = 0;
            for (int i = 0; i < appliedStacks; i++)
            {
                // Liveness is checked before and after the events, so a handler released during an
                // event adds no further stacks.
                if (!IsAlive()) break;
                if (BuffData.RefreshWhenAddStack)
                {
                    RefreshDuration();
                }

                ApplyEffects();
                BaseEvent<BuffEventTypeEvent, (BuffEventType, BuffHandler)>.
                    Trigger((BuffEventType.AddStack, this));

                if (!IsAlive()) break;

                if (!CurrentSourceStacks.TryAdd(source, 1))
                {
                    CurrentSourceStacks[source]++;
                }

                added++;
                BaseEvent<BuffEventTypeEvent, (BuffEventType, BuffHandler)>.
                    Trigger((BuffEventType.AfterAddStack, this));
            }

            if (added <= 0)
            {
                return 0;
            }

            // Stacks stay counted even when no modifiers can be applied because the owner is gone
            // or has no Stats.
            if (!IsAlive() || stats == null)
            {
                return added;
            }

            // Modifiers for all new stacks are added once, after the loop, so AddStack and
            // AfterAddStack listeners see the new counts before the stats change.
            stats.AddStatModifierBatch(BuildRepeatedStatModifiers(added), BuffData);

            // Max fires only when this call lands exactly on the cap.
            if (CurrentStacks == MaxStacks)
            {
                BaseEvent<BuffEventTypeEvent, (BuffEventType, BuffHandler)>.
                    Trigger((BuffEventType.Max, this));
            }

            return added;
        }

        public int RemoveStacks(string source, int requestedStacks)
        {
            if (requestedStacks <= 0 || CurrentStacks <= 0) return 0;

            int removed = 0;
            for (int i = 0; i < requestedStacks; i++)
            {
                // With a null source, each step takes the first remaining key, so the removal can
                // spread across several sources.
                string targetSource = source ?? CurrentSourceStacks.Keys.FirstOrDefault();
                // Stops early when the named source is absent or has run out of stacks; the return
                // value counts only the stacks actually removed.
                if (targetSource == null || !CurrentSourceStacks.ContainsKey(targetSource)) break;

                CurrentSourceStacks[targetSource]--;
                if (CurrentSourceStacks[targetSource] <= 0)
                {
                    CurrentSourceStacks.Remove(targetSource);
                }

                if (BuffData.RefreshWhenRemoveStack)
                {
                    RefreshDuration();
                }
                BaseEvent<BuffEventTypeEvent, (BuffEventType, BuffHandler)>
                    .Trigger((BuffEventType.RemoveStack, this));
                removed++;
            }

            if (removed <= 0) return 0;

            if (stats != null)
            {
                stats.RemoveStatModifierBatch(BuildRepeatedStatModifiers(removed), BuffData);
            }

            // At zero the handler itself is not reset here; the release event is raised for the
            // owner.
            if (CurrentStacks <= 0)
            {
                ReturnParticle();
                SubjectEvent<ReleaseBuffEvent, Core, BuffHandler>.Trigger(BuffOwnerCore, this);
            }

            return removed;
        }

        private void RefreshDuration()
        {
            RemainingTime = BuffDuration;
        }

        private void ApplyEffects()
        {
            ReturnParticle();

            if (BuffData.Particle)
            {
                // The particle is placed at the owner root with the receiver offset, moved 0.1
                // along -z.
                buffParticle = AssetsManager.Spawn(BuffData.Particle, BuffOwnerCore.Root.transform,
                    damageReceiver.Offset + Vector3.back * 0.1f);
                POBAssetsUtilities.ApplyVFXIntensity(buffParticle, SettingPanel.VFXIntensity, BuffOwnerCore);
            }

            if (BuffData.AudioClip)
            {
                AudioManager.Instance.PlaySFXAudio(BuffData.AudioClip);
            }
        }

        private void OnVFXIntensityChange(float intensity)
        {
            // The new intensity is applied only to a live particle.
            if (buffParticle)
            {
                POBAssetsUtilities.ApplyVFXIntensity(buffParticle, intensity, BuffOwnerCore);
            }
        }

        private void ReturnParticle()
        {
            if (!buffParticle) return;

            AssetsManager.ReturnObjectToPool(buffParticle);
            buffParticle = null;
        }

        private Dictionary<StatType, List<DALROVO.ModifierSystem.StatModifier>> BuildRepeatedStatModifiers(int stackCount)
        {
            // Returns null when there is nothing to apply, and skips stats with empty lists.
            if (stackCount <= 0 || BuffData?.StatModifiers == null || BuffData.StatModifiers.Count == 0)
            {
                return null;
            }

            var modifiers = new Dictionary<StatType, List<DALROVO.ModifierSystem.StatModifier>>(BuffData.StatModifiers.Count);
            foreach (KeyValuePair<StatType, List<DALROVO.ModifierSystem.StatModifier>> entry in BuffData.StatModifiers)
            {
                if (entry.Value == null || entry.Value.Count == 0)
                {
                    continue;
                }

                // Repeats each list once per stack so batch add and remove stay matched: [m1, m2]
                // with 3 stacks gives 6 entries.
                var repeatedModifiers = new List<DALROVO.ModifierSystem.StatModifier>(entry.Value.Count * stackCount);
                for (int i = 0; i < stackCount; i++)
                {
                    repeatedModifiers.AddRange(entry.Value);
                }

                modifiers[entry.Key] = repeatedModifiers;
            }

            return modifiers;
        }

        #region Buff运行逻辑

        public void UpdateBuff()
        {
            if (!IsAlive()) return; 
            
            // The tick runs before the countdown. A duration of 0 means the buff never expires on
            // its own.
            DoTick();
            if (!IsAlive()) return;
            if (BuffDuration == 0) return;

            RemainingTime -= ownerDeltaTime;
            // Expiry drops only one stack. Unless RefreshWhenRemoveStack resets the time,
            // RemainingTime stays at zero or below, and another stack drops on each later frame.
            if (RemainingTime <= 0 && CurrentStacks > 0)
            {
                RemoveStack();
            }
        }

        private float lastDamageTime;
        private int damageTimes;
        private float lastDamage;
        /// <summary>
        /// A shared scratch list that CheckDotDamage fills and clears within one call.
        /// </summary>
        private static readonly List<string> _tempSourceKeys = new(8);

        private void DoTick()
        {
            if (timePerTick <= 0) return;

            // With an interval of 0.5, a last tick at 2.0 and the time now at 2.6, the tick fires
            // and the last tick time becomes 2.6, not 2.5.
            if (ownerDomainTime - lastDamageTime >= timePerTick)
            {
                lastDamageTime = ownerDomainTime;
                
                BaseEvent<BuffEventTypeEvent, (BuffEventType, BuffHandler)>.
                    Trigger((BuffEventType.Tick, this));
                CheckDotDamage();
            }
        }

        private void CheckDotDamage()
        {
            if (!IsAlive()) return;
            if (!BuffData.DamageOverTime) return;

            float dmgAmount = BuffData.GetBuffValue(BuffStatType.DamageAmount);
            float increasePerTick = BuffData.GetBuffValue(BuffStatType.DamageIncreasePerTick);
            // In linear mode the damage is base + increase × hits so far; damageTimes counts each
            // per-stack hit, so base 10, increase 2 after 3 hits gives 16. In multiply mode, from
            // the second tick on, it is base + previous damage × increase: base 10, increase 0.1
            // and previous 11 give 11.1.
            if (lastDamage > 0 && BuffData.MultiplyDamageIncreasePerTick)
            {
                dmgAmount += lastDamage * increasePerTick;
            }
            else
            {
                dmgAmount += increasePerTick * damageTimes; 
            }
            lastDamage = dmgAmount;
                
            float dmgVector = BuffData.GetBuffValue(BuffStatType.DamageVector);
            float critChance = BuffData.GetBuffValue(BuffStatType.CriticalChance);
            float lifeStealPercent = BuffData.GetBuffValue(BuffStatType.LifeStealPercent);
            float currentHealthPercent = BuffData.GetBuffValue(BuffStatType.CurrentHealthPercent);
            float maxHealthPercent = BuffData.GetBuffValue(BuffStatType.MaxHealthPercent);

            // The keys are copied first, so the dictionary can change during Damage without
            // breaking the loop; TryGetValue then skips any source removed in the meantime.
            _tempSourceKeys.Clear();
            foreach (var key in CurrentSourceStacks.Keys)
            {
                _tempSourceKeys.Add(key);
            }

            foreach (var source in _tempSourceKeys)
            {
                if (CurrentSourceStacks.TryGetValue(source, out var stacks))
                {
                    // Deals one damage instance per stack, credited to that stack's source key,
                    // and stops as soon as the handler is no longer alive.
                    for (int i = 0; i < stacks; i++)
                    {
                        if (!IsAlive()) return;

                        var dmgData = new DamageData(source, 
                                                    SourceCore,
                                                    BuffOwnerCore, 
                                                    BuffData.DotDamageType,
                                                    dmgAmount,
                                                    dmgVector,
                                                    critChance,
                                                    lifeStealPercent,
                                                    BuffData.ExtraDamageFormula,
                                                    currentHealthPercent,
                                                    maxHealthPercent,
                                                    isDot: true);
                        damageReceiver.Damage(dmgData);
                        damageTimes++;
                    }
                }
            }

            _tempSourceKeys.Clear();
        }

        #endregion
    }
}
