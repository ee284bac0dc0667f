/*
 * Private properties on a component give read-only views of global runtime data: the analytics
 * timeline, entity, room and audio caches, loaded assets, buff lookups, save data and its dirty
 * keys, and the stat and component modifier tables. It stores nothing itself and has no methods,
 * and each property reads its static source again on every access.
 */
using System;
using System.Collections.Generic;
using DALROVO.AbilitySystem;
using DALROVO.BuffSystem;
using DALROVO.CoreSystem;
using DALROVO.CoreSystem.StatsSystem;
using DALROVO.ModifierSystem;
using DALROVO.Projectiles;
using DALROVO.Utilities;
using UnityEngine;

namespace DALROVO
{
    public class RuntimeDebugManager : MonoBehaviour
    {
        private IReadOnlyList<POBAnalyticsTimelineEntry> events => POBAnalytics.TimelineEvents;

        private EntityCache entityCache => EntityUtility.Cache;

        private RoomCache roomCache => RoomUtility.Cache;

        private AudioCache audioCache => AudioReference.Cache;

        private IReadOnlyDictionary<Type, Dictionary<string, UnityEngine.Object>> assetsCache
            => POBAssets.Cache;

        private IReadOnlyDictionary<BuffType, BuffData> buffByType => POBAssets.BuffByType;

        private IReadOnlyDictionary<BuffSeries, List<BuffData>> buffBySeries => POBAssets.BuffBySeries;

        private IReadOnlyDictionary<string, object> saveCache => SaveUtilities.Cache;

        private IReadOnlyCollection<string> saveDirty => SaveUtilities.Dirty;

        /// <summary>
        /// Each closed StatModifierManagerBase type has its own static tables, so these
        /// string-keyed weapon tables are separate from the projectile, buff and ability ones
        /// below.
        /// </summary>
        private Dictionary<string, Dictionary<WeaponStatType, Stat>> WDataMods =>
            StatModifierManagerBase<string, WeaponStatType>.DataStatModifiers;

        private Dictionary<string, Dictionary<WeaponStatType, Stat>> WRegister =>
            StatModifierManagerBase<string, WeaponStatType>.RegisteredStats;

        private Dictionary<WeaponStatType, Stat> WGlobalModifiers =>
            StatModifierManagerBase<string, WeaponStatType>.GlobalModifiers;

        /// <summary>
        /// Projectile tables come from the closed type keyed by ProjectileDataSO.
        /// </summary>
        private Dictionary<ProjectileDataSO, Dictionary<ProjectileStatType, Stat>> PDataMods =>
            StatModifierManagerBase<ProjectileDataSO, ProjectileStatType>.DataStatModifiers;

        private Dictionary<ProjectileDataSO, Dictionary<ProjectileStatType, Stat>> PRegister =>
            StatModifierManagerBase<ProjectileDataSO, ProjectileStatType>.RegisteredStats;

        private Dictionary<ProjectileStatType, Stat> PGlobalModifiers =>
            StatModifierManagerBase<ProjectileDataSO, ProjectileStatType>.GlobalModifiers;

        /// <summary>
        /// Buff tables come from the closed type keyed by BuffData; GlobalModifiers holds one Stat
        /// per BuffStatType with no per-asset key.
        /// </summary>
        private Dictionary<BuffStatType, Stat> BuffGlobalModifiers =>
            StatModifierManagerBase<BuffData, BuffStatType>.GlobalModifiers;

        private Dictionary<BuffData, Dictionary<BuffStatType, Stat>> BuffDataMods =>
            StatModifierManagerBase<BuffData, BuffStatType>.DataStatModifiers;

        private Dictionary<BuffData, Dictionary<BuffStatType, Stat>> BuffRegister =>
            StatModifierManagerBase<BuffData, BuffStatType>.RegisteredStats;

        /// <summary>
        /// Ability stat tables are keyed by AbilityDataSO and read the same way as the weapon and
        /// projectile ones.
        /// </summary>
        private Dictionary<AbilityDataSO, Dictionary<AbilityStatType, Stat>> ADataMods =>
            StatModifierManagerBase<AbilityDataSO, AbilityStatType>.DataStatModifiers;

        private Dictionary<AbilityDataSO, Dictionary<AbilityStatType, Stat>> ARegister =>
            StatModifierManagerBase<AbilityDataSO, AbilityStatType>.RegisteredStats;

        private Dictionary<AbilityStatType, Stat> AGlobalModifiers =>
            StatModifierManagerBase<AbilityDataSO, AbilityStatType>.GlobalModifiers;

        /// <summary>
        /// Ability component tables: a handler list per ability asset, and component data grouped
        /// per ability asset, then by an object key.
        /// </summary>
        private Dictionary<AbilityDataSO, List<AbilityHandler>> handlerMap =>
            ComponentModifierManagerBase<AbilityDataSO, AbilityHandler, ComponentData>.HandlerMap;

        private Dictionary<AbilityDataSO, Dictionary<object, List<ComponentData>>> modifierMap =>
            ComponentModifierManagerBase<AbilityDataSO, AbilityHandler, ComponentData>.ModifierMap;
    }
}
