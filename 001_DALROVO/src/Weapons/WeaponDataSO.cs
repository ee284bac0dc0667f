/*
 * Weapon item data asset holding a sprite, type, rarity, resource costs, animator, enabled weapon
 * states and a dictionary of component data keyed by type name. It also has text helpers that
 * build the weapon's name, description and info block for UI. Upgrade and transform targets are
 * weapon ID strings picked from a dropdown, and two hidden fields keep data that was saved under
 * the old property names. GetData looks up a component by the short name of its type.
 * AllDependencies lists one dependency type per component and is cached on first use. GetInfo
 * builds its text in sb in a fixed order.
 */
using System.Collections.Generic;
using Sirenix.OdinInspector;
using System.Linq;
using DALROVO.ModifierSystem;
using DALROVO.POBUtilities;
using DALROVO.Projectiles;
using UnityEngine;
using UnityEngine.Serialization;

namespace DALROVO.Weapons
{
    [CreateAssetMenu(fileName = "new Weapon Data", menuName = "POB/ItemData/WeaponData")]
    [ManageableData]
    public class WeaponDataSO : POBItemDataSO
    {
        #region fields
        [field: SerializeField] public Sprite PickupSprite { get; private set; }

        /// <summary>
        /// FormerlySerializedAs with the old auto-property backing-field name maps data saved under
        /// the UpgradeData property into this field; HideInInspector keeps it out of the editor.
        /// </summary>
        [SerializeField, HideInInspector, FormerlySerializedAs("<UpgradeData>k__BackingField")]
        private WeaponDataSO legacyUpgradeData;

        [SerializeField, HideInInspector, FormerlySerializedAs("<TransformData>k__BackingField")]
        private WeaponDataSO legacyTransformData;

        /// <summary>
        /// Filled on the first read of AllDependencies and never rebuilt, so changes to
        /// ComponentData after that read are not seen there.
        /// </summary>
        private List<System.Type> cachedDependencies;

        [field: SerializeField] public WeaponType WeaponType { get; private set; }
        [field: SerializeField] public WeaponSeries WeaponSeries { get; private set; }
        [field: SerializeField] public bool InitLocked { get; private set; }
        [field: SerializeField] public ItemRarity Rarity { get; private set; }
        [field: SerializeField] public bool UseRefundPrice { get; private set; }
        [field: SerializeField, ValueDropdown(nameof(GetWeaponIdOptions))]
        [field: Tooltip("升级按钮会加载的目标 WeaponData ID；为空表示该武器不可升级。下拉来自 WeaponConfig.WeaponCatalog。")]
        public string UpgradeWeaponId { get; private set; }

        [field: SerializeField, ValueDropdown(nameof(GetWeaponIdOptions))]
        [field: Tooltip("变形按钮会加载的目标 WeaponData ID；为空表示该武器不可变形。下拉来自 WeaponConfig.WeaponCatalog。")]
        public string TransformWeaponId { get; private set; }

        /// <summary>获取可用于升级 / 变形目标的 WeaponData ID 选项。</summary>
        private static IEnumerable<ValueDropdownItem<string>> GetWeaponIdOptions()
        {
            // The empty-string option comes first so that a weapon can be given no target, which
            // matches the IsNullOrWhiteSpace checks below.
            yield return new ValueDropdownItem<string>("[None] 无目标", string.Empty);
            foreach (var option in WeaponIdSelection.GetWeaponIdDropdownOptions())
            {
                yield return option;
            }
        }

        [field: SerializeField] public int NumberOfAttacks { get; private set; }
        /// <summary>
        /// These initializers give new assets a cost of 300 Coin; values saved in an asset override
        /// them.
        /// </summary>
        [field: SerializeField] public Dictionary<ResourceType, int> RefundResources { get; private set; } = new(){{ResourceType.Coin,300}};
        [field: SerializeField, Tooltip("升级到目标武器需要扣除的资源。仅在升级目标武器ID不为空时显示。")] public Dictionary<ResourceType, int> UpgradeResources { get; private set; } = new(){{ResourceType.Coin,300}};
        [field: SerializeField, Tooltip("变形到目标武器需要扣除的资源。仅在变形目标武器ID不为空时显示。")] public Dictionary<ResourceType, int> TransformResources { get; private set; } = new(){{ResourceType.Coin,300}};

        [field: SerializeField] public RuntimeAnimatorController AnimatorController { get; private set; }
        [field: SerializeField] public HashSet<WeaponStateType> EnableStates { get; private set; } = new();
        [field: SerializeField] public Dictionary<string, WeaponComponentData> ComponentData { get; private set; } = new();

        /// <summary>
        /// Adds one entry per component, so two components with the same dependency type produce a
        /// duplicate.
        /// </summary>
        public List<System.Type> AllDependencies => cachedDependencies ??= ComponentData.Values
            .Select(component => component.GetDependencyType())
            .ToList();
        /// <summary>
        /// Empty and whitespace-only IDs both count as no target.
        /// </summary>
        private bool upgrade => !string.IsNullOrWhiteSpace(UpgradeWeaponId);
        private bool transform => !string.IsNullOrWhiteSpace(TransformWeaponId);
        #endregion

        #region methods

        public T GetData<T>() where T : WeaponComponentData
        {
            // Lookup uses the short type name, so it finds an entry only when it was stored under
            // exactly that name; a missing key, or an entry of another type, yields null through
            // the as cast.
            ComponentData.TryGetValue(typeof(T).Name, out var data);
            return data as T;
        }

        public string GetUnlockInfo()
        {
            var info = LocalizationUtilities.GetText(textConfig.WeaponUnlockInfoTable, ID);
            // When the lookup returns the ID unchanged, it is treated as missing, and the text for
            // the DefaultWeapon key is returned instead.
            return info == ID ? LocalizationUtilities.GetText(textConfig.WeaponUnlockInfoTable, "DefaultWeapon") : info;
        }

        public string GetDescription()
        {
            // 优先使用运行时覆盖的武器描述，否则读取本地化表
            if (RuntimeContentTextRegistry.TryGetDescription(RuntimeContentTextKind.Weapon, ID, out var runtimeDesc))
            {
                return runtimeDesc.StringColor(textConfig.NextColor);
            }
            return textConfig.WeaponDesTable.StringColor(ID, textConfig.NextColor);
        }

        /// <summary>获取武器显示名称</summary>
        public string GetDisplayName(int enhancementLevel = 0)
        {
            // A name registered at runtime wins over the localized table; either way, the color
            // comes from the rarity entry in RarityImages.
            var name = RuntimeContentTextRegistry.TryGetName(RuntimeContentTextKind.Weapon, ID, out var runtimeName)
                ? runtimeName.StringColor(textConfig.RarityImages[Rarity])
                : textConfig.WeaponNameTable.StringColor(ID, textConfig.RarityImages[Rarity]);
            if (enhancementLevel > 0) // 强化等级大于 0 时添加 +N 提示
            {
                // At level 2 this appends " +2" in CurrentColor, so the name and the suffix can
                // have different colors.
                name += string.Format(" +{0}", enhancementLevel).StringColor(textConfig.CurrentColor);
            }

            return name;
        }

        /// <param name="enhancementLevel">强化等级（默认 0=不显示 +N）</param>
        /// <param name="enhanceMods">强化等级带来的属性修饰（可选，传入后与武器自身属性叠加显示）</param>
        /// <param name="parseTerms">是否将描述中的关键词解析并高亮显示</param>
        /// <param name="includeDescription">是否包含武器描述文本</param>
        /// <param name="includeName">是否包含武器名称</param>
        /// <param name="columns">属性修饰区域的分列显示列数。</param>
        public string GetInfo(
            int enhancementLevel = 0,
            Dictionary<global::StatType, List<global::DALROVO.ModifierSystem.StatModifier>> enhanceMods = null,
            bool parseTerms = true,
            bool includeDescription = true,
            bool includeName = true,
            int columns = 1)
        {
            // Clearing first drops anything left in sb by earlier calls, so the result holds only
            // this call's text.
            sb.Clear();
            if (includeName)
            {
                sb.AppendLine("<size=150%>" + GetDisplayName(enhancementLevel) + "</size>");
            }

            GetNegativeText();
            if (includeDescription)
            {
                sb.AppendLine("<size=85%>" + GetDescription() + "</size>");
            }

            // 解析已拼接的名称与描述中的关键词并高亮。
            if (parseTerms)
            {
                // Parsing runs on the name and description only; the stat block is appended
                // afterwards, so its text is never highlighted.
                var parsed = sb.ToString().ParseAndHighlightTerms();
                sb.Clear();
                sb.Append(parsed);
            }

            // The stat block appears only when the weapon has modifiers of its own; enhanceMods
            // alone, with an empty StatModifiers, show nothing.
            if (StatModifiers.Count > 0)
            {
                sb.AppendLine(""); // 把属性修饰放在下一段

                // 合并：武器自身 StatModifiers + 强化 mods
                var combined = new Dictionary<StatType, List<StatModifier>>();
                // A stat seen for the first time gets a copied list, so AddRange never changes the
                // lists inside StatModifiers or enhanceMods. For example, own Damage [+5] plus
                // enhanced Damage [+2] gives combined Damage [+5, +2].
                void Merge(Dictionary<StatType, List<StatModifier>> source)
                {
                    if (source == null) return;
                    foreach (var (stat, mods) in source)
                    {
                        if (!combined.TryGetValue(stat, out var list))
                        {
                            combined[stat] = new List<StatModifier>(mods);
                        }
                        else list.AddRange(mods);
                    }
                }

                // Order matters: in each stat's list, the weapon's own modifiers come first,
                // followed by the enhancement ones.
                Merge(StatModifiers);   // 武器自身属性修饰
                Merge(enhanceMods);     // 强化属性修饰叠加

                // columns is passed through to set how many columns the modifier text is laid out
                // in.
                sb.AppendLine(combined.FormatModifierValue(columns: columns));
            }

            return sb.ToString();
        }

        #endregion


    }
}
