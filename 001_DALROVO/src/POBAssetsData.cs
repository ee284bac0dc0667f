/*
 * Holds project-wide asset settings as a config singleton asset: player and class data, class
 * cost, damage colors and particles, cheat key sequences, logging switches, achievement lists and
 * a cat bar item catalog. Most members are serialized properties with private setters.
 * GetClassData, the special achievement lookups and the cat bar lookups return null, false or an
 * empty sequence when an entry is missing, instead of throwing. InitializeCurrent copies the two
 * logging fields into ZeroLog's static settings after the base initialization, so edits to them
 * reach ZeroLog when the singleton is initialized.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DALROVO;
using DALROVO.Item;
using UnityEngine;
using DALROVO.CoreSystem;
using TelnoLio.Utils;
using UnityEngine.InputSystem;

namespace DALROVO
{
[CreateAssetMenu(fileName = "AssetsData", menuName = "POB/AssetsData")]
public class POBAssetsData : ConfigInitSingleton<POBAssetsData>
{
    /// <summary>
    /// Read from Application.version on every access rather than stored in the asset.
    /// </summary>
    public static string CurrentVersion => Application.version;

    [field: SerializeField] public PlayerData PlayerData { get; private set; }

    private string Class;
    private string DamageEffects;
    private string GameManager;
    private string Achievements;
    private string CatBar;

    /// <summary>
    /// Checks ContainsKey first, so an unknown class yields null instead of the
    /// KeyNotFoundException the indexer would throw; callers must handle null.
    /// </summary>
    public ClassData GetClassData(PlayerClassType classType)
    {
        if (!ClassData.ContainsKey(classType))
        {
            return null;
        }

        return ClassData[classType];
    }
    
    /// <summary>
    /// Requires the save's class to be present in ClassData, because the result of GetClassData is
    /// called on directly; the tier choice itself is delegated to that class's GetTierData.
    /// </summary>
    public ClassTierData GetClassTierData(ClassSaveData saveData)
    {
        return GetClassData(saveData.Class).GetTierData(saveData.Tier);
    }
    
    /// <summary>
    /// Keyed by class type; GetClassData is the lookup that tolerates a missing key.
    /// </summary>
    [field: SerializeField]
    public Dictionary<PlayerClassType, ClassData> ClassData { get; private set; } = new();

    [field: SerializeField]
    public Dictionary<ResourceType, int> ClassCost { get; private set; } = new();
    
    /// <summary>
    /// 是否允许使用自定义鼠标效果（引导玩家、调光等）
    /// </summary>
    [field: SerializeField]
    public bool CustomCursorEnabledByDefault { get; private set; } = false;

    #region DamageNumber
    [field: SerializeField]
    public Dictionary<DamageColorKey, DamageColorInfo> DamageColors { get; private set; } = new();
    #endregion

    // cheat & resource code
    [field: SerializeField]
    public AudioInfo CheatAudioInfo { get; private set; }
    [field: SerializeField]
    public List<Key> CheatSequence { get; private set; } = new();    
    [field: SerializeField]
    public List<Key> ResourceCode { get; private set; } = new();

    [field: SerializeField]
    public bool EnableZeroLog { get; private set; } = true;

    [field: SerializeField]
    public ZeroLog.LogLevel ZeroLogMinLevel { get; private set; } = ZeroLog.LogLevel.Warn;
    
    /// <summary>
    /// The base initialization runs first, then the serialized logging settings are pushed into
    /// ZeroLog; with the defaults, logging is enabled with a minimum level of Warn.
    /// </summary>
    public override void InitializeCurrent()
    {
        base.InitializeCurrent();
        
        // ZeroLog
        ZeroLog.Enabled = EnableZeroLog;
        ZeroLog.MinLevel = ZeroLogMinLevel;   
    }


    [field: SerializeField]
    public Dictionary<DamageType, List<GameObject>> DamageParticles { get; private set; } = new();

    [field: SerializeField]
    public int MenuAmount { get; private set; } = 5;
    
    [field: SerializeField]
    public string RoundCoinZero { get; private set; }

    #region Achievements
    [field: SerializeField]
    public List<ResourceMilestone> ResourcesReduceMilestones { get; private set; } = new();

    [field: SerializeField]
    public List<CollectionMilestone> CollectionMilestones { get; private set; } = new();

    [field: SerializeField]
    public List<EntityMilestone> EntityMilestones { get; private set; } = new();

    [field: SerializeField]
    public List<DifficultyAchievement> DifficultyAchievements { get; private set; } = new();

    [field: SerializeField]
    public List<RoomEnterAchievement> RoomEnterAchievements { get; private set; } = new();

    [field: SerializeField]
    public List<ExtraDifficultyAchievement> ExtraDifficultyAchievements { get; private set; } = new();

    [field: SerializeField]
    public List<SpecialAchievement> SpecialAchievements { get; private set; } = new();

    /// <summary>
    /// 按类型查找特殊成就条目；找不到返回 false
    /// </summary>
    public bool TryGetSpecialAchievement(SpecialAchievementType type, out SpecialAchievement result)
    {
        // A null list counts as empty, and the linear scan returns the first entry whose Type
        // matches, so a later entry with the same type is never found.
        if (SpecialAchievements != null)
        {
            for (int i = 0; i < SpecialAchievements.Count; i++)
            {
                if (SpecialAchievements[i].Type == type)
                {
                    result = SpecialAchievements[i];
                    return true;
                }
            }
        }

        // This is null for a class type or a zeroed value for a struct, so callers should test the
        // return value rather than result.
        result = default;
        return false;
    }

    /// <summary>
    /// 便捷写法：直接返回 achievementId 字符串（不存在返回 null）
    /// </summary>
    public string GetSpecialAchievementId(SpecialAchievementType type)
    {
        // Gives the AchievementId of the first entry with that type, or null when no entry
        // matches.
        return TryGetSpecialAchievement(type, out var entry) ? entry.AchievementId : null;
    }
    #endregion

    #region Cat Bar Item
    [field: SerializeField]
    public string BossBattlePerfect { get; private set; }
    
    [field: SerializeField]
    public string BossBattleWith1HP { get; private set; }

    [Tooltip("由编辑器加载菜单生成。只保存图鉴需要的 ID、稀有度和图标 address；运行时图鉴不加载完整 CatBarItem。")]
    [field: SerializeField]
    private Dictionary<string, CatBarItemCatalogEntry> CatBarItemCatalog { get; set; } = new();

    /// <summary>
    /// Yields only the non-null values, in the dictionary's enumeration order, or an empty sequence
    /// when the catalog is null; the Where is deferred, so the catalog is read when the sequence is
    /// enumerated.
    /// </summary>
    public IEnumerable<CatBarItemCatalogEntry> GetCatBarItemCatalogEntries()
    {
        if (CatBarItemCatalog == null)
        {
            return Enumerable.Empty<CatBarItemCatalogEntry>();
        }

        return CatBarItemCatalog.Values.Where(entry => entry != null);
    }

    public bool TryGetCatBarItemCatalogEntry(string id, out CatBarItemCatalogEntry entry)
    {
        entry = null;
        // Short-circuits in order: a blank or whitespace id, a null catalog, a missing key, then a
        // stored null value each give false, and entry is null in every false case.
        return !string.IsNullOrWhiteSpace(id)
            && CatBarItemCatalog != null
            && CatBarItemCatalog.TryGetValue(id, out entry)
            && entry != null;
    }
    #endregion
}
}
