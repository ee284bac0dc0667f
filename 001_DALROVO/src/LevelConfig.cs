/*
 * Holds the level-generation settings as a ScriptableObject singleton. It covers room name lists
 * and lookups, per-level battle-room tables of floats, start rooms and special-room ranges. It
 * also holds a parallel set of variant tables keyed by level and then by variant ID. Static
 * helpers read through Current to say whether a variant is registered or to build inspector
 * dropdowns from VariantDefinitions. Instance lookups log a warning and fall back when a key is
 * missing. VariantDefinitions is the authored list. LevelVariantResolver reads LevelVariants and
 * the Variant* maps, and LevelVariantValidator checks them against the definitions.
 */
using System.Collections.Generic;
using System.Linq;
using Sirenix.OdinInspector;
using UnityEngine;

namespace DALROVO
{
    [CreateAssetMenu(fileName = "LevelRoomData", menuName = "POB/LevelData/LevelRoomData")]
    public class LevelConfig : ConfigLoadSingleton<LevelConfig>
    {
        /// <summary>
        /// The resolver picks the entry with this ID when no variant is eligible, and the validator
        /// exempts it from the derived-ID check.
        /// </summary>
        public const string DefaultVariantId = "Default";
        
        [field: SerializeField]
        [field: Tooltip("序列化字段，构建后也生效。关闭时不自动选择分支，但手动覆盖仍可生效。")]
        public bool EnableVariantSystem { get; private set; } = false;
        
        /// <summary>
        /// Checks the authored definitions, not the per-level index, so a variant can be registered
        /// here yet absent for a given level. Returns false for a null or empty ID and when Current
        /// or its list is missing.
        /// </summary>
        public static bool IsVariantRegistered(string variantId)
        {
            if (string.IsNullOrEmpty(variantId) || Current == null || Current.VariantDefinitions == null) return false;
            return Current.VariantDefinitions.Any(d => d != null && d.VariantId == variantId);
        }

        /// <summary>
        /// Looks only in the derived LevelVariants index for this level, so a level with no entry
        /// yields false.
        /// </summary>
        public static bool IsVariantRegistered(LevelType level, string variantId)
        {
            if (string.IsNullOrEmpty(variantId) || Current == null || Current.LevelVariants == null) return false;
            return Current.LevelVariants.TryGetValue(level, out var entries) && entries.Any(e => e.VariantId == variantId);
        }

        /// <summary>
        /// Dropdown source for room-side fields. The first item maps to an empty string meaning no
        /// variant, followed by one item per definition with a non-empty ID, labelled by GetLabel.
        /// </summary>
        public static IEnumerable<ValueDropdownItem<string>> GetRoomVariantDropdownItems()
        {
            yield return new ValueDropdownItem<string>("[Base] <None>", string.Empty);
            if (Current?.VariantDefinitions == null)
                yield break;

            foreach (var def in Current.VariantDefinitions.Where(d => d != null && !string.IsNullOrEmpty(d.VariantId)))
                yield return new ValueDropdownItem<string>(def.GetLabel(), def.VariantId);
        }

        /// <summary>
        /// Same list as GetRoomVariantDropdownItems, except the fixed first item selects
        /// DefaultVariantId rather than an empty string.
        /// </summary>
        public static IEnumerable<ValueDropdownItem<string>> GetConfigVariantDropdownItems()
        {
            yield return new ValueDropdownItem<string>("[Default] Default", DefaultVariantId);
            if (Current?.VariantDefinitions == null)
                yield break;

            foreach (var def in Current.VariantDefinitions.Where(d => d != null && !string.IsNullOrEmpty(d.VariantId)))
                yield return new ValueDropdownItem<string>(def.GetLabel(), def.VariantId);
        }

        /// <summary>
        /// With a level, yields the non-empty IDs in that level's LevelVariants entries, or nothing
        /// if the level is absent. Without one, yields every non-empty definition ID. Being an
        /// iterator, it reads the collections only when enumerated.
        /// </summary>
        public IEnumerable<string> GetRegisteredIds(LevelType? level = null)
        {
            if (level.HasValue)
            {
                if (LevelVariants != null && LevelVariants.TryGetValue(level.Value, out var entries))
                    foreach (var e in entries)
                        if (!string.IsNullOrEmpty(e.VariantId)) yield return e.VariantId;
                yield break;
            }

            if (VariantDefinitions == null) yield break;
            foreach (var def in VariantDefinitions)
                if (def != null && !string.IsNullOrEmpty(def.VariantId)) yield return def.VariantId;
        }
        
        /// <summary>
        /// On a missing name it logs a warning and still returns the out value, which is
        /// default(RoomType). Callers cannot tell a miss from the enum's zero member.
        /// </summary>
        public RoomType GetRoomType(string roomName)
        {
            if (!RoomNameToType.TryGetValue(roomName, out var roomType))
            {
                Debug.LogWarning("no room type found for " + roomName);
            }
            return roomType;
        }

        public string GetUniqueRoom(RoomType roomType)
        {
            if (UniqueRoom.TryGetValue(roomType, out var uniqueRoom))
            {
                return uniqueRoom;
            }
            else
            {
                Debug.LogWarning($"no unique room for {roomType}");
                // Null signals that no room is mapped to this type.
                return null;
            }
        }

        [field: SerializeField] 
        public List<LevelVariantDefinition> VariantDefinitions { get; private set; } = new List<LevelVariantDefinition>();

        [field: SerializeField] 
        [field: Tooltip("Show up cd")]
        public Dictionary<RoomType, int> RoomCD { get; private set; } = new Dictionary<RoomType, int>();
        
        [field: SerializeField] 
        public Dictionary<RewardType, float> RewardWeight { get; private set; } = new Dictionary<RewardType, float>();

        [field: SerializeField] 
        public List<string> AllRooms { get; private set; } = new List<string>();

        [field: SerializeField] 
        public Dictionary<string, RoomType> RoomNameToType { get; private set; } = new Dictionary<string, RoomType>();

        [field: SerializeField] 
        public Dictionary<LevelType, string> StartRooms { get; private set; } = new Dictionary<LevelType, string>();

        [field: SerializeField] 
        public Dictionary<string, LevelType> LastLevelRooms { get; private set; } = new Dictionary<string, LevelType>();

        [field: SerializeField] 
        public Dictionary<RoomType, string> UniqueRoom { get; private set; } = new Dictionary<RoomType, string>();

        [field: SerializeField] 
        public Dictionary<string, SpecialRoomInfo> SpecialRooms { get; private set; } =
            new Dictionary<string, SpecialRoomInfo>();

        /// <summary>
        /// Level to room name to a float per room. ResolveBattleRooms returns this base table when
        /// no variant table applies.
        /// </summary>
        [field: SerializeField] 
        public Dictionary<LevelType, Dictionary<string, float>> BattleRooms { get; private set; } =
            new Dictionary<LevelType, Dictionary<string, float>>();

        [field: SerializeField] 
        public Dictionary<string, StaticInfo[]> StaticRooms { get; private set; } =
            new Dictionary<string, StaticInfo[]>();
        
        /// <summary>
        /// True only when this type has a mapped unique room whose name equals roomName exactly.
        /// </summary>
        public static bool CheckUniqueRoom(RoomType type, string roomName) =>
            Current.UniqueRoom.TryGetValue(type, out var uniqueRoom) && roomName == uniqueRoom;

        [field: SerializeField] 
        public Dictionary<TowerLevelType, string> TowerRooms { get; private set; } =
            new Dictionary<TowerLevelType, string>();

        [field: SerializeField]
        [field: Tooltip("由分支定义自动派生，勿手动编辑")]
        public Dictionary<LevelType, List<VariantEntry>> LevelVariants { get; private set; } =
            new Dictionary<LevelType, List<VariantEntry>>();

        /// <summary>
        /// Nested as level, then variant ID, then room name to float. ResolveBattleRooms falls back
        /// to BattleRooms when a variant's inner map is missing or empty.
        /// </summary>
        [field: SerializeField] 
        public Dictionary<LevelType, Dictionary<string, Dictionary<string, float>>> VariantBattleRooms { get; private set; } =
            new Dictionary<LevelType, Dictionary<string, Dictionary<string, float>>>();

        /// <summary>
        /// Level to variant ID to start room name. ResolveStartRoom returns null when no override
        /// exists.
        /// </summary>
        [field: SerializeField] 
        public Dictionary<LevelType, Dictionary<string, string>> VariantStartRooms { get; private set; } =
            new Dictionary<LevelType, Dictionary<string, string>>();

        /// <summary>
        /// Level to variant ID to room name to StaticInfo arrays. ResolveStaticRoomOverrides keeps
        /// the weights whose ShowUpTotalRoom equals the current step.
        /// </summary>
        [field: SerializeField] 
        public Dictionary<LevelType, Dictionary<string, Dictionary<string, StaticInfo[]>>>
            VariantStaticRooms { get; private set; } =
            new Dictionary<LevelType, Dictionary<string, Dictionary<string, StaticInfo[]>>>();

        public int RangeMin(RoomType t)
        {
            // SpecialRooms is keyed by the enum's name, so RoomType values are matched through
            // ToString. A type with no entry gets a minimum of 1.
            if (!SpecialRooms.TryGetValue(t.ToString(), out var info)) return 1;
            return info.Range.Min;
        }

        public int RangeMax(RoomType t)
        {
            // A missing entry gives int.MaxValue, so together with RangeMin an unconfigured type
            // has the range [1, int.MaxValue].
            if (!SpecialRooms.TryGetValue(t.ToString(), out var info)) return int.MaxValue;
            return info.Range.Max;
        }
    }
}
