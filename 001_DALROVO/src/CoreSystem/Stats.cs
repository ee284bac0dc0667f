/*
 * Holds a core's numeric stats as CurrentStat entries keyed by StatType, built from serialized
 * base data each time the component is enabled, and created lazily for any type that is queried
 * but not configured. Modifiers are added and removed per source object, and current values change
 * through IncreaseCurrent. FixedUpdate dissolves shield and regenerates poise on each physics
 * step. When the Poise stat, exposed as Stamina, reaches zero, the core enters a break state that
 * adds configured modifiers, stops movement and may spawn a stun particle; reaching its maximum
 * ends the break. Float stats such as Haste and the attack-speed values are read from each stat's
 * MaxValue.
 */
using DALROVO.CoreSystem.StatsSystem;
using DALROVO.ModifierSystem;
using DALROVO.AssetsSystem;
using UnityEngine;

namespace DALROVO.CoreSystem
{
    /// <summary>
    /// Read-only view of attack-speed stat — two amounts: Current (clamped display value)
    /// and Max (upper bound). Source of truth stays on <see cref="Stats.AttackSpeed"/>;
    /// this is a presentation projection for UI consumers.
    /// </summary>
    public readonly struct StatRangeView
    {
        public float Current { get; }
        public float Max { get; }
        public StatRangeView(float current, float max) { Current = current; Max = max; }
    }

    [Manageable]
    public class Stats : CoreComponent
    {
        /// <summary>
        /// Source of base values; when it is absent, Initialize builds nothing and only
        /// non-destructible cores log a warning.
        /// </summary>
        [SerializeField] private StatsData baseData;

        private Movement movement;
        private CollisionSenses collisionSenses;

        // 记录本实例是否订阅过 Stamina 的 OnCurrentValueZero/Max，
        // 以便 OnDisable 知道要不要退订。
        private bool poiseListenersSubscribed;

        #region CurrentStat

        public CoreSystem.StatsSystem.CurrentStat Health
        {
            get => GetStat(StatType.Health);
        }

        public CoreSystem.StatsSystem.CurrentStat Stamina
        {
            // Stamina reads the Poise stat, and the break logic below is driven by this stat.
            get => GetStat(StatType.Poise);
        }

        public CoreSystem.StatsSystem.CurrentStat BloodEnergy
        {
            get => GetStat(StatType.BloodEnergy);
        }

        public CoreSystem.StatsSystem.CurrentStat Shield
        {
            get => GetStat(StatType.Shield);
        }

        public float Haste
        {
            // Like the other float accessors here, this reads the stat's MaxValue rather than its
            // current value.
            get => GetMax(StatType.HasteVectorPercent);
        }

        public float MovementVector
        {
            get => GetMax(StatType.MovementVectorPercent);
        }

        public float ResourceVector
        {
            get => GetMax(StatType.ResourceVectorPercent);
        }

        public float PurchaseVector
        {
            get => GetMax(StatType.PurchaseVectorPercent);
        }

        // ---- Attack Speed --------------------------------
        //
        //   RawAttackSpeed   — raw counter, no clamp.
        //   MinAttackSpeed   — config floor.
        //   MaxAttackSpeed   — config cap (resolved by the player for the player's own core),
        //                      never below the floor.
        //   AttackSpeed      — clamp(Raw, Min, Max).

        public float RawAttackSpeed => GetMax(StatType.AttackSpeedVectorPercent);

        public float MinAttackSpeed => config.MinAttackSpeed;

        /// <summary>
        /// Upper bound for the attack-speed projection: the config cap, resolved through the
        /// player when this core belongs to the player; never below <see cref="MinAttackSpeed"/>.
        /// </summary>
        public float MaxAttackSpeed =>
            Mathf.Max(MinAttackSpeed, ResolveMaxAttackSpeed());

        /// <summary>
        /// Combined UI view — current clamped attack speed and the upper bound, packaged
        /// for presentation consumers. Compute-on-demand; never cached.
        /// </summary>
        public StatRangeView AttackSpeedView => new(AttackSpeed, MaxAttackSpeed);

        /// <summary>
        /// Clamps the raw counter into <c>[MinAttackSpeed, MaxAttackSpeed]</c>.
        /// </summary>
        public float AttackSpeed => Mathf.Clamp(RawAttackSpeed, MinAttackSpeed, MaxAttackSpeed);

        /// <summary>
        /// Only the player's own core asks the Player singleton to resolve the cap from the config
        /// value; every other core, or any core when no Player instance exists, uses
        /// config.MaxAttackSpeed directly. Example: raw 1.8, min 0.5 and cap 1.5 give AttackSpeed
        /// 1.5; a cap of 0.3 is lifted to 0.5 by MaxAttackSpeed, so the clamp returns 0.5.
        /// </summary>
        private float ResolveMaxAttackSpeed()
        {
            var player = global::PersistentSingleton<Player>.Instance;
            if (player != null && player.Core == core)
                return player.GetMaxAttackSpeed(config.MaxAttackSpeed);
            return config.MaxAttackSpeed;
        }

        #endregion

        #region Life Cycle

        protected override void Awake()
        {
            base.Awake();
            // Movement and CollisionSenses are cached for the break handler; SetWeakStart checks
            // collisionSenses before using it.
            movement = core.GetCoreComponent<Movement>();
            collisionSenses = core.GetCoreComponent<CollisionSenses>();
        }

        private void OnEnable()
        {
            // Returns any stun particle left from a previous enable before the stats are rebuilt.
            ReturnParticle();

            Initialize();
            SubjectEvent<HealEvent, Core, FoodDataSO>.Register(core, HandleHeal);

            // 仅在有架势上限时注册破防监听
            if (Stamina.MaxValue != 0)
            {
                // Stamina.MaxValue is read after Initialize, so the base Poise value is already in
                // place; the flag lets OnDisable detach exactly what was attached here.
                Stamina.OnCurrentValueZero += SetWeakStart;
                Stamina.OnCurrentValueMax  += SetWeakEnd;
                poiseListenersSubscribed = true;
            }
        }

        private void OnDisable()
        {
            ReturnParticle();

            SubjectEvent<HealEvent, Core, FoodDataSO>.Unregister(core, HandleHeal);

            // 仅退订过订阅的实例，并把 flag 复位。
            if (poiseListenersSubscribed)
            {
                Stamina.OnCurrentValueZero -= SetWeakStart;
                Stamina.OnCurrentValueMax  -= SetWeakEnd;
                poiseListenersSubscribed = false;
            }

            // Clears the break state and its modifiers, so a re-enabled core starts unbroken even
            // if it was disabled mid-break.
            IsBreak = false;
            RemoveAllModifierFromSource(BreakMod);
        }

        private void FixedUpdate()
        {
            // Destructibles skip shield dissolve and poise regeneration.
            if (core.EntityType == EntityType.Destructible)
                return;

            StatsUpdate();
        }

        private void Initialize()
        {
            if (baseData)
            {
                // TryAdd keeps an entry already created by GetStat or by an earlier enable, so the
                // same CurrentStat object is kept and re-initialised rather than replaced.
                foreach (var stat in baseData.BaseStats)
                {
                    float baseStat = GetBaseStat(stat.Key);
                    CurrentStats.TryAdd(stat.Key, new CoreSystem.StatsSystem.CurrentStat());
                    CurrentStats[stat.Key].SetDiagnosticName(stat.Key);
                    // Each stat is initialised from its base value with flags chosen by type: one
                    // for Health and Poise, one for Shield, one for a group of recovery and
                    // percentage types, and one for Health alone.
                    CurrentStats[stat.Key].Init(
                        baseStat,
                        stat.Key is StatType.Health or StatType.Poise,
                        stat.Key is StatType.Shield,
                        stat.Key is StatType.StaminaRecovery or StatType.DamageIncreasePercent
                            or StatType.DamageReducePercent or StatType.ShieldDissolve,
                        stat.Key is StatType.Health);
                }
            }
            else if (core.EntityType != EntityType.Destructible)
            {
                Debug.LogWarning("statsData no found on " + core.Root.name);
            }
        }


        #endregion

        #region Stats Function

        public float GetMax(StatType statType)
        {
            // Goes through GetStat, so an unconfigured type returns the MaxValue of a freshly
            // created default stat instead of failing.
            return GetStat(statType).MaxValue;
        }

        private void HandleHeal(FoodDataSO foodData)
        {
            if (!foodData)
                return;
            // One entry is picked from foodData.Buffs by RandomHelper.NextInt with bounds 0 and
            // Length, and broadcast as a BuffEvent for this core; the heal then goes through
            // IncreaseCurrent, so heal text is spawned.
            if (foodData.Buffs is { Length: > 0 })
                SubjectEvent<BuffEvent, Core, (string, Core, System.Collections.Generic.Dictionary<BuffType, DALROVO.AbilitySystem.EffectComponents.BuffAbleInfo>)>.Trigger(
                    core, (core.Root.name, core, foodData.Buffs[RandomHelper.NextInt(RngUtility.BlockRandomRng, 0, foodData.Buffs.Length)]));

            // The food derives the heal amount from the current Health maximum.
            IncreaseCurrent(StatType.Health, foodData.GetHealAmount(Health.MaxValue));
        }

        /// <summary>
        /// 添加强化属性
        /// </summary>
        /// <param name="data"></param>
        /// <param name="source"></param>
        public void AddStatModifier(System.Collections.Generic.Dictionary<StatType, System.Collections.Generic.List<StatModifier>> data, object source)
        {
            // Adds each modifier one at a time under the given source; the Batch variant below
            // hands whole lists to the stat instead.
            if (data == null || data.Count == 0)
            {
                return;
            }

            foreach (var modifiers in data)
            {
                foreach (var modifier in modifiers.Value)
                {
                    GetStat(modifiers.Key).AddModifier(modifier, source);
                }
            }
        }

        /// <summary>
        /// Batch variant of AddStatModifier: pushes each non-empty per-stat list through
        /// the stat's AddModifiersBatch.
        /// </summary>
        public void AddStatModifierBatch(System.Collections.Generic.Dictionary<StatType, System.Collections.Generic.List<StatModifier>> data, object source)
        {
            if (data == null || data.Count == 0)
            {
                return;
            }

            foreach (var modifiers in data)
            {
                if (modifiers.Value == null || modifiers.Value.Count == 0)
                {
                    continue;
                }

                GetStat(modifiers.Key).AddModifiersBatch(modifiers.Value, source);
            }
        }

        /// <summary>
        /// 移除强化属性
        /// </summary>
        /// <param name="data"></param>
        /// <param name="source"></param>
        public void RemoveStatModifier(System.Collections.Generic.Dictionary<StatType, System.Collections.Generic.List<StatModifier>> data, object source)
        {
            if (data == null || data.Count == 0)
            {
                return;
            }

            foreach (var modifiers in data)
            {
                foreach (var modifier in modifiers.Value)
                {
                    GetStat(modifiers.Key).RemoveModifier(modifier, source);
                }
            }
        }

        /// <summary>
        /// Batch counterpart to RemoveStatModifier: each non-empty per-stat list goes through
        /// the stat's RemoveModifiersBatch.
        /// </summary>
        public void RemoveStatModifierBatch(System.Collections.Generic.Dictionary<StatType, System.Collections.Generic.List<StatModifier>> data, object source)
        {
            if (data == null || data.Count == 0)
            {
                return;
            }

            foreach (var modifiers in data)
            {
                if (modifiers.Value == null || modifiers.Value.Count == 0)
                {
                    continue;
                }

                GetStat(modifiers.Key).RemoveModifiersBatch(modifiers.Value, source);
            }
        }

        /// <summary>
        /// 移除强化属性
        /// </summary>
        /// <param name="source"></param>
        public void RemoveAllModifierFromSource(object source)
        {
            // Visits every existing stat, so all modifiers registered under the source are removed
            // whichever stat they were added to.
            foreach (var stat in CurrentStats.Values)
            {
                stat.RemoveAllModifiersFromSource(source);
            }
        }

        /// <summary>
        /// 从多个 source 批量移除修饰器
        /// </summary>
        public void RemoveAllModifiersFromSources(System.Collections.Generic.HashSet<object> sources)
        {
            if (sources == null || sources.Count == 0)
            {
                return;
            }

            foreach (var stat in CurrentStats.Values)
            {
                stat.RemoveAllModifiersFromSources(sources);
            }
        }


        /// <summary>
        /// 增加属性
        /// </summary>
        /// <param name="statType"></param>
        /// <param name="value"></param>
        /// <param name="force"></param>
        public void IncreaseCurrent(StatType statType, float value, bool force = false)
        {
            switch (statType)
            {
                case StatType.Health:
                {
                    // Only positive Health changes spawn heal text, with the amount truncated by
                    // the int cast, so 12.7 shows 12; damage routed through DecreaseCurrent
                    // arrives negative and shows nothing here.
                    if (value > 0)
                        POBAssetsUtilities.SpawnTextAndEffects(core, (int)value, DamageType.Heal, false, 0);
                    break;
                }
                case StatType.BloodEnergy:
                {
                    // BloodEnergy gains are dropped while either prevent flag is set unless force
                    // is true; losses always pass, so DecreaseCurrent is never blocked.
                    if (!force && (preventBERegen || preventBERegenAllTime) && value > 0)
                        return;
                    break;
                }
            }
            GetStat(statType).IncreaseCurrent(value);
        }

        /// <summary>
        /// 减少属性
        /// </summary>
        /// <param name="statType"></param>
        /// <param name="value"></param>
        public void DecreaseCurrent(StatType statType, float value)
        {
            // Negates the value, so every decrease shares IncreaseCurrent's per-type rules.
            IncreaseCurrent(statType, -value);
        }

        private float GetBaseStat(StatType statType)
        {
            // A missing base entry logs a warning and yields 0.
            if (baseData.BaseStats.TryGetValue(statType, out var baseStat))
            {
                return baseStat;
            }
            else
            {
                Debug.LogWarning($"No BaseStat found for {statType} on {name}");
                return 0f;
            }
        }

        public CoreSystem.StatsSystem.CurrentStat GetStat(StatType statType)
        {
            // Never returns null: an unknown type gets a new default CurrentStat added to
            // CurrentStats, so later reads and modifiers reach the same object.
            if (CurrentStats.TryGetValue(statType, out var stat))
            {
                return stat;
            }
            else
            {
                CurrentStats.Add(statType, new CoreSystem.StatsSystem.CurrentStat());
                CurrentStats[statType].SetDiagnosticName(statType);
                return CurrentStats[statType];
            }
        }

        private void StatsUpdate()
        {
            // ShieldDissolve is an amount per second, scaled by the fixed step: 10 per second at a
            // 0.02 step removes 0.2 shield per FixedUpdate.
            float shieldDissolve = GetMax(StatType.ShieldDissolve);
            var deltaTime = CoreGameplayClock.FixedDeltaTime;
            if (shieldDissolve > 0 && Shield.CurrentValue > 0)
            {
                DecreaseCurrent(StatType.Shield, shieldDissolve * deltaTime);
            }

            // While the core is broken, poise refills as a fraction of its maximum per second, and
            // normal regeneration is skipped: a maximum of 100 with WeakStaminaRecoveryPercent
            // 0.25 at a 0.02 step adds 0.5.
            if (IsBreak)
            {
                IncreaseCurrent(StatType.Poise, Stamina.MaxValue * GetMax(StatType.WeakStaminaRecoveryPercent) * deltaTime);
            }
            else if(GetMax(StatType.StaminaRecovery) > 0 && Stamina.CurrentValue < Stamina.MaxValue)
            {
                // Outside a break, regeneration is scaled by Haste and runs only below the
                // maximum: StaminaRecovery 5, Haste 1.2 and a 0.02 step add 0.12 per step.
                IncreaseCurrent(StatType.Poise, GetMax(StatType.StaminaRecovery) * Haste * deltaTime);
            }
        }

        /// <summary>
        /// 回复资源经过ResourceVector修正
        /// </summary>
        /// <param name="resource"></param>
        public void GetModResource(System.Collections.Generic.Dictionary<ResourceType, int> resource)
        {
            // Only the Coin entry is rewritten in place, and other resources are untouched; 15
            // coins with ResourceVector 1.3 become floor(19.5) = 19.
            if (resource.TryGetValue(ResourceType.Coin, out var coins))
            {
                resource[ResourceType.Coin] = Mathf.FloorToInt(coins * ResourceVector);// 按ResourceVector调整获取的资源量
            }
        }

        /// <summary>
        /// Two independent flags; either one blocks BloodEnergy gains in IncreaseCurrent.
        /// </summary>
        private bool preventBERegen;
        private bool preventBERegenAllTime;

        public void SetPreventBEAllTime(bool value)
        {
            preventBERegenAllTime = value;
        }

        public void SetPreventBE(bool value)
        {
            preventBERegen = value;
        }

        #endregion

        #region Break Bar

        /// <summary>
        /// Set by SetWeakStart when poise hits zero and cleared by SetWeakEnd or OnDisable;
        /// PoiseDamageReceiver ignores damage while it is true.
        /// </summary>
        public bool IsBreak { get; private set; } = false;
        /// <summary>
        /// Source key shared by the break modifiers: SetWeakStart adds config.BreakMod under it,
        /// and SetWeakEnd and OnDisable remove everything under it.
        /// </summary>
        private static string BreakMod;

        private DG.Tweening.Tweener breakTween;

        private void SetWeakStart()
        {
            // The guard stops repeated zero notifications from stacking break modifiers or
            // particles.
            if (IsBreak)
                return;

            IsBreak = true;
            AddStatModifier(config.BreakMod, BreakMod);
            BaseEvent<BreakEvent, Core>.Trigger(core);
            // Velocity is zeroed and the gravity scale reset as the break begins.
            movement.SetVelocityZero();
            movement.SetGravityScaleInitial();
            // Players never get a stun particle, and the entity data's override is preferred over
            // the config particle.
            if (collisionSenses && !core.IsPlayer)
            {
                GameObject particle;
                if (!core.EntityData || !core.EntityData.TryGetStunParticleOverride(out particle))
                    particle = config.BreakParticle;

                if (particle)
                {
                    // The particle is parented to this transform and placed above the collider:
                    // the collider offset plus half its height, raised 0.2 more and moved 0.3
                    // along negative z.
                    stunParticle = DALROVO.AssetsSystem.AssetsManager.Spawn<GameObject>(
                        particle,
                        transform,
                        (Vector3)collisionSenses.Coll.offset + Vector3.up * collisionSenses.Coll.size.y / 2f
                            + Vector3.back * 0.3f + Vector3.up * 0.2f,
                        false,
                        true);
                }
            }
        }

        private void SetWeakEnd()
        {
            // The particle is returned before the IsBreak check, so a maximum-poise notification
            // clears it even when no break is active.
            ReturnParticle();

            if (!IsBreak)
                return;

            RemoveAllModifierFromSource(BreakMod);
            IsBreak = false;
        }

        #endregion

        #region Particle

        GameObject stunParticle = null;

        void ReturnParticle()
        {
            if (stunParticle)
            {
                // The reference is cleared after returning, so later calls do nothing.
                AssetsManager.ReturnObjectToPool(stunParticle, setParentToPool: false, allowInactive: false);
                stunParticle = null;
            }
        }

        #endregion

        /// <summary>
        /// GetStat and Initialize add entries to this dictionary, and nothing here removes them.
        /// </summary>
        [field: SerializeField]
        public System.Collections.Generic.Dictionary<StatType, CoreSystem.StatsSystem.CurrentStat> CurrentStats { get; private set; } = new System.Collections.Generic.Dictionary<StatType, CoreSystem.StatsSystem.CurrentStat>();
    }
}
