/*
 * Holds the drone system's configuration: whether drone selection is unlocked, the drones, parts,
 * part affixes and blueprints, and per-room incubation speed-ups. Each data kind is stored twice,
 * as a designer-ordered list and as an Id-keyed dictionary. RebuildLookupDictionaries regenerates
 * each dictionary from its list whenever Unity validates the asset. The TryGet methods read only
 * the dictionaries. The GetOrdered methods prefer the list and fall back to the dictionary sorted
 * by Id. A debug override, once set, takes precedence over the quest-based unlock requirement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// One designer entry pairing a room type with the seconds it adds to incubation.
    /// GetIncubationAccelerationSeconds uses the first entry found for a room and clamps negative
    /// seconds to 0.
    /// </summary>
    [Serializable]
    public struct DroneIncubationRoomAccelerationEntry
    {
        [field: SerializeField] public RoomType RoomType { get; private set; }

        [field: SerializeField] public int Seconds { get; private set; }

        public DroneIncubationRoomAccelerationEntry(RoomType roomType, int seconds)
        {
            RoomType = roomType;
            Seconds = seconds;
        }
    }

    [CreateAssetMenu(fileName = "DroneConfig", menuName = "POB/ConfigData/DroneConfig")]
    public class DroneConfig : ConfigInitSingleton<DroneConfig>
    {
        [field: SerializeField, Tooltip("留空表示默认开放；填写 QuestId 后，需要该任务达到 TheEnd 后才开放无人机选择。")]
        public DroneUnlockRequirement SystemUnlockRequirement { get; private set; }

        /// <summary>
        /// This has no SerializeField, so it exists only in memory on this asset. The value None
        /// lets IsSystemUnlocked fall through to SystemUnlockRequirement.
        /// </summary>
        public DroneSystemUnlockDebugOverride DebugSystemUnlockOverride { get; private set; }

        /// <summary>
        /// Reads true only for ForceUnlocked. Setting false resets the override to None rather than
        /// ForceLocked, so this property cannot express a forced lock.
        /// </summary>
        public bool DebugForceSystemUnlocked
        {
            get => DebugSystemUnlockOverride == DroneSystemUnlockDebugOverride.ForceUnlocked;
            set => DebugSystemUnlockOverride = value
                ? DroneSystemUnlockDebugOverride.ForceUnlocked
                : DroneSystemUnlockDebugOverride.None;
        }

        public bool IsSystemUnlocked
        {
            get
            {
                // The override cases are checked first, so a forced state ignores the quest
                // requirement entirely.
                switch (DebugSystemUnlockOverride)
                {
                    case DroneSystemUnlockDebugOverride.ForceUnlocked:
                        return true;
                    case DroneSystemUnlockDebugOverride.ForceLocked:
                        return false;
                    default:
                        return SystemUnlockRequirement.IsSatisfied();
                }
            }
        }

        /// <summary>
        /// Always installs a forced state. Passing false gives ForceLocked, which differs from
        /// setting DebugForceSystemUnlocked to false, since that clears the override.
        /// </summary>
        public void SetDebugSystemUnlockOverride(bool unlocked)
        {
            DebugSystemUnlockOverride = unlocked
                ? DroneSystemUnlockDebugOverride.ForceUnlocked
                : DroneSystemUnlockDebugOverride.ForceLocked;
        }

        [field: SerializeField]
        public string DefaultDroneId { get; private set; } = string.Empty;

        [field: SerializeField, Tooltip("设计师手动排序；LoadAllData 只追加新资产，不重排已有项。")]
        public List<DroneDataSO> DroneList { get; private set; } = new();

        [field: SerializeField, Tooltip("LoadAllData 自动刷新；运行时选择面板和默认授予从这里读取。")]
        public Dictionary<string, DroneDataSO> DroneData { get; private set; } = new();

        [field: SerializeField, Tooltip("设计师手动排序；LoadAllData 只追加新资产，不重排已有项。")]
        public List<DroneModDataSO> PartList { get; private set; } = new();

        [field: SerializeField, Tooltip("LoadAllData 自动刷新；无人机零件库存和制造系统从这里读取零件配置。")]
        public Dictionary<string, DroneModDataSO> PartData { get; private set; } = new();

        [field: SerializeField, Tooltip("设计师手动排序；LoadAllData 只追加新资产，不重排已有项。")]
        public List<DronePartAffixDataSO> PartAffixList { get; private set; } = new();

        [field: SerializeField, Tooltip("LoadAllData 自动刷新；零件制造时从这里读取随机词条配置。")]
        public Dictionary<string, DronePartAffixDataSO> PartAffixData { get; private set; } = new();

        [field: SerializeField, Tooltip("设计师手动排序；LoadAllData 只追加新资产，不重排已有项。")]
        public List<DroneBlueprintDataSO> BlueprintList { get; private set; } = new();

        [field: SerializeField, Tooltip("LoadAllData 自动刷新；制造系统从这里读取零件设计图配置。")]
        public Dictionary<string, DroneBlueprintDataSO> BlueprintData { get; private set; } = new();

        [field: SerializeField, Tooltip("离开房间时按 RoomType 给正在制造的零件设计图增加固定秒数。未配置的房间默认 0 秒。")]
        public List<DroneIncubationRoomAccelerationEntry> IncubationRoomAccelerationEntries { get; private set; } = new()
        {
            new DroneIncubationRoomAccelerationEntry(RoomType.Boss, 600),
            new DroneIncubationRoomAccelerationEntry(RoomType.MidBoss, 600)
        };

        /// <summary>
        /// With the default entries, Boss returns 600 and Shop-like rooms absent from the list
        /// return 0. Boss and MidBoss still get 600 when the list omits them. An entry of {Boss,
        /// -5} returns 0.
        /// </summary>
        public int GetIncubationAccelerationSeconds(RoomType roomType)
        {
            if (IncubationRoomAccelerationEntries == null)
                return IsDefaultAcceleratedRoom(roomType) ? 600 : 0;

            // The first match wins, so later duplicates for the same room are ignored;
            // HasDuplicateRoomAccelerationEntries detects that case.
            foreach (var entry in IncubationRoomAccelerationEntries)
            {
                if (entry.RoomType == roomType)
                    return Mathf.Max(0, entry.Seconds);
            }

            return IsDefaultAcceleratedRoom(roomType) ? 600 : 0;
        }

        private static bool IsDefaultAcceleratedRoom(RoomType roomType)
        {
            return roomType == RoomType.Boss || roomType == RoomType.MidBoss;
        }

        /// <summary>
        /// Unity calls this in the editor when the asset loads or an inspector value changes, which
        /// keeps the dictionaries in step with the lists.
        /// </summary>
        private void OnValidate()
        {
            RebuildLookupDictionaries();
        }

        /// <summary>
        /// Each dictionary is cleared and refilled in list order. The result is reassigned because
        /// a null dictionary is replaced with a new instance.
        /// </summary>
        public void RebuildLookupDictionaries()
        {
            DroneData = RebuildLookupDictionary(DroneData, DroneList, drone => drone.Id);
            PartData = RebuildLookupDictionary(PartData, PartList, part => part.Id);
            PartAffixData = RebuildLookupDictionary(PartAffixData, PartAffixList, affix => affix.Id);
            BlueprintData = RebuildLookupDictionary(BlueprintData, BlueprintList, blueprint => blueprint.Id);
        }

        public IReadOnlyList<DroneDataSO> GetOrderedDrones()
        {
            return GetOrderedData(DroneList, DroneData, drone => drone.Id);
        }

        public IReadOnlyList<DroneModDataSO> GetOrderedParts()
        {
            return GetOrderedData(PartList, PartData, part => part.Id);
        }

        public IReadOnlyList<DronePartAffixDataSO> GetOrderedPartAffixes()
        {
            return GetOrderedData(PartAffixList, PartAffixData, affix => affix.Id);
        }

        public IReadOnlyList<DroneBlueprintDataSO> GetOrderedBlueprints()
        {
            return GetOrderedData(BlueprintList, BlueprintData, blueprint => blueprint.Id);
        }

        /// <summary>
        /// A list that still has items after null slots are removed is returned as is, preserving
        /// designer order. Only an empty, all-null or null list falls back to the dictionary's
        /// values sorted by Id with ordinal comparison; for example, ids "b" and "A" come out as
        /// "A" then "b". The result is never null.
        /// </summary>
        static IReadOnlyList<T> GetOrderedData<T>(IEnumerable<T> orderedList, Dictionary<string, T> fallback, Func<T, string> getId)
            where T : UnityEngine.Object
        {
            List<T> list = orderedList?.Where(item => item != null).ToList();
            if (list != null && list.Count > 0)
                return list;

            return fallback == null
                ? Array.Empty<T>()
                : fallback.Values.Where(item => item != null).OrderBy(item => getId(item), StringComparer.Ordinal).ToList();
        }

        static Dictionary<string, T> RebuildLookupDictionary<T>(Dictionary<string, T> dictionary, IEnumerable<T> orderedList, Func<T, string> getId)
            where T : UnityEngine.Object
        {
            // A null dictionary is replaced with a new one, so callers must use the returned
            // instance.
            if (dictionary == null)
                dictionary = new();
            dictionary.Clear();

            if (orderedList == null)
                return dictionary;

            foreach (T item in orderedList)
            {
                // Unity's bool conversion also treats destroyed objects as missing. Such slots,
                // and items with blank ids, are skipped.
                string id = item ? getId(item) : string.Empty;
                // TryAdd keeps the first occurrence of a repeated id, so the earlier list entry
                // wins and later ones are silently dropped.
                if (!string.IsNullOrWhiteSpace(id))
                    dictionary.TryAdd(id, item);
            }

            return dictionary;
        }

        /// <summary>
        /// Returns false for a blank id, a null dictionary, a missing key, or a null value stored
        /// under the key. The part, affix and blueprint lookups follow the same pattern.
        /// </summary>
        public bool TryGetDrone(string id, out DroneDataSO drone)
        {
            drone = null;
            return !string.IsNullOrWhiteSpace(id) && DroneData != null && DroneData.TryGetValue(id, out drone) && drone != null;
        }

        public bool TryGetPart(string id, out DroneModDataSO part)
        {
            part = null;
            return !string.IsNullOrWhiteSpace(id) && PartData != null && PartData.TryGetValue(id, out part) && part != null;
        }

        public bool TryGetPartAffix(string id, out DronePartAffixDataSO affix)
        {
            affix = null;
            return !string.IsNullOrWhiteSpace(id) && PartAffixData != null && PartAffixData.TryGetValue(id, out affix) && affix != null;
        }

        public bool TryGetBlueprint(string id, out DroneBlueprintDataSO blueprint)
        {
            // The id passes through NormalizeBlueprintDataId, which returns it unchanged, before
            // the blank check and the lookup.
            id = NormalizeBlueprintDataId(id);
            blueprint = null;
            return !string.IsNullOrWhiteSpace(id) && BlueprintData != null && BlueprintData.TryGetValue(id, out blueprint) && blueprint != null;
        }

        public static string NormalizeBlueprintDataId(string id)
        {
            return id;
        }

        /// <summary>
        /// True when any room type appears more than once. False for a null list or one without
        /// repeats.
        /// </summary>
        public bool HasDuplicateRoomAccelerationEntries()
        {
            return IncubationRoomAccelerationEntries != null
                && IncubationRoomAccelerationEntries
                    .GroupBy(entry => entry.RoomType)
                    .Any(group => group.Count() > 1);
        }
    }
}
