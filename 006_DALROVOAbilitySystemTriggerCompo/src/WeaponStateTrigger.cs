/*
 * Counts weapon hits by the weapon's state and fires the ability trigger once a configured hit
 * count for that state is reached. OnAdd subscribes three handlers on the owning core, for direct
 * Weapon hits, runtime weapon hits from non-Weapon sources, and projectile hits; OnRemove
 * unsubscribes them. Each handler filters by delivery type, weapon and attack counter, then passes
 * target, state and damage info into one shared counting method. That method either keeps one
 * count per state shared across all targets, or hands the per-core dictionary to IncrementCounter.
 */
using System;
using System.Collections.Generic;
using DALROVO.CoreSystem;
using DALROVO.POBUtilities;
using DALROVO.Utilities;
using DALROVO.Weapons;
using DALROVO.Projectiles;
using UnityEngine;

namespace DALROVO.AbilitySystem.TriggerComponents
{
    /// <summary>
    /// 武器状态切换触发器
    /// </summary>
    public class WeaponStateTrigger : TriggerComponent<WeaponStateTriggerData>
    {
        // 每个目标独立统计武器状态次数，避免不同目标互相串数值。
        private readonly Dictionary<Core, Dictionary<WeaponStateType, int>> coreAttackCounts = new();
        // 玩家武器可同时影响多个目标，默认按武器状态全局累计次数。
        private readonly Dictionary<WeaponStateType, int> globalAttackCounts = new();

        /// <summary>
        /// Both dictionaries are cleared before registering, so a re-added trigger starts every
        /// count at zero; OnRemove leaves them as they are.
        /// </summary>
        public override void OnAdd()
        {
            coreAttackCounts.Clear();
            globalAttackCounts.Clear();
            // Each handler must be unregistered in OnRemove with the same method and key used
            // here, or it keeps receiving hits after removal.
            SubjectEvent<WeaponOnDamageEvent, Core, (Core core, Weapon weapon, DamageInfo info)>.Register(core, HandleWeaponHit);
            SubjectEvent<WeaponRuntimeOnDamageEvent, Core, WeaponDamageContext>.Register(core, HandleWeaponRuntimeHit);
            SubjectEvent<ProjectileOnDamageTriggerEvent, Core, (Core core, Projectile projectile, DamageInfo info)>.Register(core, HandleProjectileHit);
        }

        public override void OnRemove()
        {
            SubjectEvent<WeaponOnDamageEvent, Core, (Core core, Weapon weapon, DamageInfo info)>.Unregister(core, HandleWeaponHit);
            SubjectEvent<WeaponRuntimeOnDamageEvent, Core, WeaponDamageContext>.Unregister(core, HandleWeaponRuntimeHit);
            SubjectEvent<ProjectileOnDamageTriggerEvent, Core, (Core core, Projectile projectile, DamageInfo info)>.Unregister(core, HandleProjectileHit);
        }

        /// <summary>
        /// The state comes from the projectile's WeaponStateModifier, so a projectile without one
        /// is ignored even when every other filter passes.
        /// </summary>
        private void HandleProjectileHit((Core core, Projectile projectile, DamageInfo info) context)
        {
            if (!MatchesAttackDelivery(WeaponAttackDeliveryType.ProjectileWeapon)) return;

            var projectile = context.projectile;
            if (!projectile.SpawnWeapon) return;
            if (!IsRequiredWeapon(projectile.SpawnWeapon)) return;
            // 要求段数时，没有段数修饰器或段数不符的投射物直接跳过。
            if (data.RequiredAttackCounters is { Count: > 0 }
                && (!projectile.TryGetModifier<AttackCounterModifier>(out var counterModifier)
                    || !data.RequiredAttackCounters.Contains(counterModifier.ModifierValue))) return;

            // 投射物武器没有始终同步的 Weapon.CurrentState，必须用发射时写入的修饰器快照。
            if (projectile.TryGetModifier<WeaponStateModifier>(out var stateModifier))
            {
                // The projectile is passed on as the delay time source for Trigger, whereas direct
                // hits pass null through the four-argument overload.
                HandleWeaponHit(context.core, stateModifier.ModifierValue, context.info, projectile);
            }
        }

        /// <summary>
        /// Handles direct Weapon hits, reading state and attack counter from the weapon at the
        /// moment of the hit.
        /// </summary>
        private void HandleWeaponHit((Core core, Weapon weapon, DamageInfo info) context)
        {
            if (!MatchesAttackDelivery(WeaponAttackDeliveryType.DirectWeapon)) return;

            var weapon = context.weapon;
            if (!IsRequiredWeapon(weapon)) return;
            // 直接武器命中使用实时 Weapon.CurrentAttackCounter；没有要求时保持原来的状态统计口径。
            if (data.RequiredAttackCounters is { Count: > 0 }
                && !data.RequiredAttackCounters.Contains(weapon.CurrentAttackCounter)) return;

            HandleWeaponHit(context.core, weapon.CurrentState, context.info);
        }

        /// <summary>
        /// Handles hits from runtime weapon objects that are not Weapon instances; null and Weapon
        /// sources return early.
        /// </summary>
        private void HandleWeaponRuntimeHit(WeaponDamageContext context)
        {
            if (context.Weapon == null || context.Weapon is Weapon)
            {
                // 武器主体触发器仍由 Weapon 本体统一处理。
                return;
            }

            if (!MatchesAttackDelivery(WeaponAttackDeliveryType.DirectWeapon)) return;
            // The WeaponDataSO overload is used because this source is not a Weapon, so the Weapon
            // overload cannot take it.
            if (!IsRequiredWeapon(context.Weapon.WeaponData)) return;
            // 直接武器命中使用实时 Weapon.CurrentAttackCounter；没有要求时保持原来的状态统计口径。
            if (data.RequiredAttackCounters is { Count: > 0 }
                && !data.RequiredAttackCounters.Contains(context.Weapon.CurrentAttackCounter)) return;

            HandleWeaponHit(context.TargetCore, context.Weapon.CurrentState, context.DamageInfo);
        }

        private void HandleWeaponHit(Core target, WeaponStateType state, DamageInfo info)
        {
            HandleWeaponHit(target, state, info, null);
        }

        /// <summary>
        /// A null RequiredInfo never fires. An empty one fires on every hit without counting.
        /// Otherwise only states present as keys are counted.
        /// </summary>
        private void HandleWeaponHit(
            Core target,
            WeaponStateType state,
            DamageInfo info,
            ILocalTimeScalable delayTimeSource
        )
        {
            if (data.RequiredInfo == null) return;
            if (data.RequiredInfo.Count == 0)
            {
                Trigger(target, info, delayTimeSource);
                return;
            }

            // 未配置的状态不参与统计。
            if (!data.RequiredInfo.ContainsKey(state)) return;
            // A state's requirement is read only after the key check above, so the indexer cannot
            // throw here.
            var requiredCount = data.RequiredInfo[state];
            // Any mode other than GlobalByState falls through to per-core counting.
            if (data.CountMode == WeaponStateTriggerCountMode.GlobalByState)
            {
                IncrementGlobalCounter(target, state, requiredCount, info, delayTimeSource);
                return;
            }

            // 旧模式按 Core 和状态单独统计，保留给需要“每个单位独立计数”的被动。
            IncrementCounter(coreAttackCounts, target, state, requiredCount, info, delayTimeSource);
        }

        /// <summary>
        /// For example, with requiredCount 3: the first two hits store 1 and 2, and the third
        /// reaches 3, fires and stores 0. Because the count is shared, those three hits may land on
        /// different targets, and Trigger receives whichever target made the third hit. A
        /// requiredCount of 0 or below fires on every hit.
        /// </summary>
        private void IncrementGlobalCounter(
            Core target,
            WeaponStateType state,
            int requiredCount,
            DamageInfo info,
            ILocalTimeScalable delayTimeSource
        )
        {
            var count = globalAttackCounts.GetValueOrDefault(state, 0);
            count += 1;
            if (requiredCount == 0 || count >= requiredCount)
            {
                // 命中可能来自多个目标，全局模式下由触发链继续把每个目标交给下游 behavior/restriction 判断。
                Trigger(target, info, delayTimeSource);
                // The count is reset after firing, so no surplus carries over to the next cycle.
                count = 0;
            }

            // The count is written back on every call, whether or not the trigger fired.
            globalAttackCounts[state] = count;
        }

        private bool IsRequiredWeapon(Weapon weapon)
        {
            // A missing weapon or missing WeaponData counts as no match, so the hit is dropped.
            if (!weapon || !weapon.WeaponData) return false;

            var weaponData = weapon.WeaponData;
            return IsRequiredWeapon(weaponData);
        }

        private bool IsRequiredWeapon(WeaponDataSO weaponData)
        {
            if (!weaponData) return false;
            // When UseWeaponType is set, only the type is compared and RequiredWeaponIds is not
            // consulted.
            if (data.UseWeaponType) return weaponData.WeaponType == data.RequiredWeaponType;
            return WeaponIdSelection.Matches(weaponData, data.RequiredWeaponIds);
        }

        private bool MatchesAttackDelivery(WeaponAttackDeliveryType delivery)
        {
            // Any accepts every delivery; otherwise the handler's delivery must equal the
            // configured one exactly.
            return data.AttackDelivery == WeaponAttackDeliveryType.Any ||
                   data.AttackDelivery == delivery;
        }
    }

    /// <summary>
    /// 武器状态切换触发器数据
    /// <para>CountMode 默认全局累计：所有命中的不同目标会共同推进同一武器状态次数。
    /// 需要兼容旧行为时切到 PerTargetAndState。
    /// </para>
    /// <para>AttackDelivery 默认 Any 兼容所有命中来源；DirectWeapon 对应玩家/敌人直接 WeaponOnDamageEvent，
    /// ProjectileWeapon 对应带 SpawnWeapon 的 projectile 命中。
    /// </para>
    /// </summary>
    [Serializable]
    [AbilityComponentDoc(
        AbilityComponentDocCategory.Trigger,
        "武器状态切换",
        "监听武器状态切换，可叠加命中方式、武器类型和段数过滤。",
        "WeaponStateTrigger 更适合按武器当前状态做判定，例如 charge、accurate、execute 等状态。" +
        "CountMode 默认 GlobalByState，会把所有命中目标的同一武器状态累计到同一个次数阈值；需要旧的每个目标 Core 单独累计时切到 PerTargetAndState。" +
        "AttackDelivery 默认 Any 保持命中来源兼容；DirectWeapon 对应直接 WeaponOnDamageEvent 命中，ProjectileWeapon 对应带 SpawnWeapon 的 projectile 命中。" +
        "常用于只在某类武器、某种命中方式或某种蓄力阶段生效的被动。")]
    [UnityEngine.Scripting.APIUpdating.MovedFrom(
        true,
        sourceClassName: null,
        sourceNamespace: null,
        sourceAssembly: "DALROVO.Runtime")]
    public class WeaponStateTriggerData : TriggerComponentData<WeaponStateTrigger>
    {
        /// <summary>次数计数方式。</summary>
        [field: SerializeField]
        public WeaponStateTriggerCountMode CountMode { get; private set; }

        /// <summary>命中来源过滤；默认兼容所有来源。</summary>
        [field: SerializeField]
        public WeaponAttackDeliveryType AttackDelivery { get; private set; }

        /// <summary>额外再判断一下type</summary>
        [field: SerializeField, Tooltip("额外再判断一下type")]
        public bool UseWeaponType { get; private set; }

        /// <summary>使用要求的武器类型判断</summary>
        [field: SerializeField]
        public WeaponType RequiredWeaponType { get; private set; }

        /// <summary>武器状态与次数</summary>
        [field: SerializeField]
        public Dictionary<WeaponStateType, int> RequiredInfo { get; private set; } = new();

        /// <summary>不填就是所有</summary>
        [field: SerializeField, Tooltip("不填就是所有"), SearchableString(
                "GetWeaponIdOptions",
                typeof(WeaponIdSelection))]
        public List<string> RequiredWeaponIds { get; private set; } = new();
        
        /// <summary>不填就是所有段数</summary>
        [field: SerializeField, Tooltip("不填就是所有段数")]
        public HashSet<int> RequiredAttackCounters { get; private set; } = new();
    }

    /// <summary>
    /// A serialized CountMode that was never set holds 0, which is GlobalByState.
    /// </summary>
    public enum WeaponStateTriggerCountMode
    {
        /// <summary>全局按状态累计：同一武器状态的次数跨所有命中目标共享。</summary>
        [InspectorName("全局按状态累计")]
        GlobalByState = 0,

        /// <summary>按 Core 和状态独立累计：兼容旧行为。</summary>
        [InspectorName("按目标Core和状态累计")]
        PerTargetAndState = 1
    }
}
