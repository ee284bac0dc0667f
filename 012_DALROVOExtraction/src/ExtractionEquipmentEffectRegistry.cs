/*
 * Projects the profile's equipped items onto the player's core, and removes that projection again.
 * Apply always clears first. It reads the raid inventory's equipment during an extraction raid and
 * the base equipment otherwise, then routes each slot's effect adapter id by prefix to a weapon,
 * relic or card handler. Relics and cards become abilities in a private inventory keyed by item
 * instance id. A weapon is equipped as a temporary weapon after the status it replaces is cloned,
 * so Clear can restore it. All of this state sits in static fields shared by apply and Clear, and
 * a separate async path preloads weapon, affix and forge assets because projection only reads ones
 * already loaded.
 */
using System.Collections.Generic;
using UnityEngine;
using CysharpTask = global::Cysharp.Threading.Tasks;
using System.Linq;

namespace DALROVO.Extraction
{
/// <summary>撤离货仓装备效果投影。</summary>
/// <remarks>
/// <para>本类负责把当前装备槽位中的条目应用到当前玩家：
/// 投影武器、遗物与卡牌 ability；移除时统一清理投影并恢复被替换的武器状态。</para>
/// </remarks>
public static class ExtractionEquipmentEffectRegistry
{
    /// <summary>
    /// Adapter ids are matched by ordinal prefix, and the text after the first ':' names the asset.
    /// For example, "pob.weapon:abc" resolves to "abc", while a bare "pob.weapon" falls back to the
    /// item's definition id.
    /// </summary>
    public const string WeaponAdapterPrefix = "pob.weapon";
    public const string RelicAdapterPrefix = "pob.relic";
    public const string CardAdapterPrefix = "pob.card";

    /// <summary>
    /// Asset ids gathered for preloading. Ordinal sets keep each id once even when it appears in
    /// several slots or in both base and raid equipment. ForgeWeaponIds only holds weapons whose
    /// item has a forge tier above zero.
    /// </summary>
    private sealed class EquipmentAssetRequirements
    {
        public readonly HashSet<string> WeaponIds = new HashSet<string>(System.StringComparer.Ordinal);
        public readonly HashSet<string> AffixIds = new HashSet<string>(System.StringComparer.Ordinal);
        public readonly HashSet<string> ForgeWeaponIds = new HashSet<string>(System.StringComparer.Ordinal);
    }

    /// <summary>
    /// Only created when there are slots to apply. It is paired with appliedCore, and Clear nulls
    /// both.
    /// </summary>
    private static ExtractionEffectInventory effectInventory;
    private static DALROVO.CoreSystem.Core appliedCore;
    private static DALROVO.WeaponType projectedWeaponType;
    private static DALROVO.CoreSystem.WeaponStatus previousWeaponStatus;
    /// <summary>
    /// Allows a single projected weapon per apply, and tells Clear whether a weapon must be removed
    /// and the earlier status restored.
    /// </summary>
    private static bool hasProjectedWeapon;

    /// <summary>
    /// Runs early at each play start, so projection state from a previous session is not carried
    /// into the next one.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStaticState()
    {
        effectInventory = null;
        appliedCore = null;
        previousWeaponStatus = null;
        hasProjectedWeapon = false;
        projectedWeaponType = DALROVO.WeaponType.Primary;
    }

    /// <summary>把当前激活槽位投影为当前 ability；老 ability 通过来源引用隔离而不是删除底层数据。</summary>
    public static bool TryApplyCurrentEquipment(DALROVO.Player player = null)
    {
        if (player is null)
            player = global::PersistentSingleton<DALROVO.Player>.Instance;
        // Clearing first stops a repeated apply from stacking abilities or projecting a second
        // weapon. Any failure below also leaves the player with no equipment effects.
        Clear(player);

        // Clear has already run, so a false result here still means every earlier projection is
        // gone.
        if (!ExtractionFeatureSwitch.Enabled || player == null || player.Core == null ||
            !ExtractionRuntimeContext.TryGetService(out var service) || service?.Profile == null)
            return false;

        var profile = service.Profile;
        profile.EnsureInitialized();
        // If the raid inventory is missing during a raid, equipment is null and the call succeeds
        // with nothing applied.
        var equipment = ExtractionRouteRuntime.Current == ExtractionRouteState.ExtractionRaid
            ? profile.ActiveRaidInventory?.Equipment
            : profile.Equipment;
        // No slots counts as success, because there is nothing to project and old effects were
        // already cleared.
        if (equipment?.Slots == null || equipment.Slots.Count == 0)
            return true;

        // The core is remembered so that Clear can undo the weapon even when it is called without
        // a player.
        appliedCore = player.Core;
        effectInventory = new ExtractionEffectInventory();
        effectInventory.Init(appliedCore);
        foreach (var slot in equipment.Slots)
        {
            // One broken slot (empty instance id, unknown item or unknown definition) aborts the
            // whole apply. It also removes effects already applied from earlier slots, so
            // equipment is all-or-nothing.
            if (slot == null || string.IsNullOrEmpty(slot.ItemInstanceId) ||
                !profile.Items.TryGet(slot.ItemInstanceId, out var item) ||
                !service.TryGetItemDefinition(item.DefinitionId, out var definition))
            {
                Clear(player);
                return false;
            }

            // The policy must allow equipping and must name an adapter, and the adapter must
            // succeed. Otherwise the slot, item and adapter are logged and everything is rolled
            // back.
            var policy = ExtractionItemActionPolicyService.GetPolicy(definition);
            if (policy == null || !policy.CanEquip || string.IsNullOrEmpty(policy.EffectAdapterId) ||
                !TryApplyAdapter(policy.EffectAdapterId, item, definition, slot.ItemInstanceId, appliedCore))
            {
                Debug.LogWarning($"[Extraction] 无法应用装备效果：slot={slot.SlotId}, item={slot.ItemInstanceId}, adapter={policy?.EffectAdapterId}");
                Clear(player);
                return false;
            }
        }
        return true;
    }

    /// <summary>移除 Extraction 装备效果；基地结算与测试清理共用此入口。</summary>
    public static void Clear(DALROVO.Player player = null)
    {
        // Uses the core recorded at apply, and only falls back to the player's core when nothing
        // was applied.
        var core = appliedCore;
        if (core == null && player != null) core = player.Core;
        // Each ability is removed by its source before the effect inventory itself is removed.
        effectInventory?.ClearAll();
        effectInventory?.Remove();
        effectInventory = null;
        // Removes the projected weapon type first, then restores the cloned earlier status. If
        // that type held no weapon before, removal alone is done.
        if (hasProjectedWeapon && core != null)
        {
            var weaponInventory = core.GetCoreComponent<DALROVO.CoreSystem.PlayerInventory>()?.WeaponInventory;
            weaponInventory?.TryRemoveWeapon(projectedWeaponType);
            if (previousWeaponStatus != null)
                weaponInventory?.RestoreTemporaryWeapon(previousWeaponStatus);
        }
        previousWeaponStatus = null;
        hasProjectedWeapon = false;
        projectedWeaponType = DALROVO.WeaponType.Primary;
        appliedCore = null;
    }

    internal static bool HasProjectedWeaponForTests => hasProjectedWeapon;

    /// <summary>预载当前装备武器资源，避免进局投影时即时触发 Addressables。</summary>
    internal static async CysharpTask.UniTask PreloadCurrentEquipmentAssetsAsync(
        ExtractionRuntimeService service = null)
    {
        // Uses the given service, or the context's; without either, nothing is loaded.
        if (service == null && !ExtractionRuntimeContext.TryGetService(out service)) return;
        var requirements = GetRequiredEquipmentAssets(service);
        // Affixes and forges are only collected from weapon slots, so no weapon ids means nothing
        // at all to load.
        if (requirements.WeaponIds.Count == 0) return;
        // The weapon catalog is made ready first, and only when WeaponConfig is not yet current.
        if (DALROVO.ConfigInitSingleton<DALROVO.WeaponConfig>.Current == null)
            await DALROVO.POBAssets.EnsureWeaponCatalogReadyAsync();
        await CysharpTask.UniTask.WhenAll(
            DALROVO.WeaponDataProvider.PreloadWeaponsAsync(requirements.WeaponIds),
            DALROVO.WeaponModDataProvider.PreloadAffixesAsync(requirements.AffixIds));
        // Forge series are read only after the weapons load, since the series comes from weapon
        // data. The set prepares each series' forge pool once; two forged weapons of one series
        // give one call.
        var series = new HashSet<DALROVO.WeaponSeries>();
        foreach (var weaponId in requirements.ForgeWeaponIds)
            if (TryResolveWeaponData(weaponId, out var weaponData))
                series.Add(weaponData.WeaponSeries);
        await CysharpTask.UniTask.WhenAll(
            CysharpTask.EnumerableAsyncExtensions.Select(series, DALROVO.WeaponModDataProvider.EnsureForgePoolReadyAsync));
    }

    /// <summary>
    /// Sorted by ordinal comparison so callers get the same order on every run.
    /// </summary>
    internal static IReadOnlyList<string> GetRequiredWeaponIds(
        ExtractionRuntimeService service)
        => GetRequiredEquipmentAssets(service).WeaponIds.OrderBy(
            id => id,
            System.StringComparer.Ordinal).ToArray();

    private static EquipmentAssetRequirements GetRequiredEquipmentAssets(
        ExtractionRuntimeService service)
    {
        var result = new EquipmentAssetRequirements();
        var profile = service?.Profile;
        if (profile == null) return result;
        profile.EnsureInitialized();
        // Collects both base and raid equipment, so assets are ready whichever one apply later
        // reads.
        CollectRequiredEquipmentAssets(profile.Equipment, profile, service, result);
        CollectRequiredEquipmentAssets(
            profile.ActiveRaidInventory?.Equipment, profile, service, result);
        return result;
    }

    private static void CollectRequiredEquipmentAssets(
        ExtractionEquipmentState equipment,
        ExtractionProfileSaveData profile,
        ExtractionRuntimeService service,
        EquipmentAssetRequirements requirements)
    {
        if (equipment?.Slots == null) return;
        foreach (var slot in equipment.Slots)
        {
            // Unlike apply, unreadable slots are skipped instead of failing, so one bad slot does
            // not stop the other preloads.
            if (slot == null || string.IsNullOrEmpty(slot.ItemInstanceId) ||
                !profile.Items.TryGet(slot.ItemInstanceId, out var item) ||
                !service.TryGetItemDefinition(item.DefinitionId, out var definition))
                continue;
            var policy = ExtractionItemActionPolicyService.GetPolicy(definition);
            // Only weapon adapters need assets here; relic and card slots are ignored.
            if (policy == null || !policy.CanEquip ||
                string.IsNullOrEmpty(policy.EffectAdapterId) ||
                !policy.EffectAdapterId.StartsWith(
                    WeaponAdapterPrefix, System.StringComparison.Ordinal))
                continue;
            var weaponId = ResolveAdapterAssetId(
                policy.EffectAdapterId, definition.DefinitionId);
            if (string.IsNullOrWhiteSpace(weaponId)) continue;
            requirements.WeaponIds.Add(weaponId);
            if (item.AffixIds != null)
                foreach (var affixId in item.AffixIds)
                    if (!string.IsNullOrWhiteSpace(affixId))
                        requirements.AffixIds.Add(affixId);
            if (item.ForgeTier > 0) requirements.ForgeWeaponIds.Add(weaponId);
        }
    }

    private static bool TryApplyAdapter(
        string adapterId,
        ExtractionItemInstance item,
        ExtractionItemDefinition definition,
        string itemInstanceId,
        DALROVO.CoreSystem.Core core)
    {
        // An id matching no prefix returns false, which makes the whole apply fail.
        if (adapterId.StartsWith(WeaponAdapterPrefix, System.StringComparison.Ordinal))
            return TryApplyWeapon(adapterId, item, definition, core);
        if (adapterId.StartsWith(RelicAdapterPrefix, System.StringComparison.Ordinal))
        {
            // The relic must be in the relic config and still be a live Unity object. TryApply
            // also refuses an instance id that was already applied.
            var assetId = ResolveAdapterAssetId(adapterId, definition.DefinitionId);
            var relicData = DALROVO.POBAssets.RelicConfig?.RelicData;
            return relicData != null && relicData.TryGetValue(assetId, out var relic) && relic &&
                   effectInventory.TryApply(relic, itemInstanceId);
        }
        return adapterId.StartsWith(CardAdapterPrefix, System.StringComparison.Ordinal) &&
               DALROVO.CardDataProvider.TryGetCard(ResolveAdapterAssetId(adapterId, definition.DefinitionId), out var card) &&
               card && effectInventory.TryApply(card, itemInstanceId);
    }

    private static bool TryApplyWeapon(
        string adapterId,
        ExtractionItemInstance item,
        ExtractionItemDefinition definition,
        DALROVO.CoreSystem.Core core)
    {
        // A second weapon slot fails here, and that failure rolls back the whole apply.
        if (hasProjectedWeapon) return false;
        // The weapon id comes from the adapter id, or the definition id when the adapter names
        // none.
        if (!TryResolveWeaponData(ResolveAdapterAssetId(adapterId, definition.DefinitionId), out var weaponData))
            return false;
        var weaponInventory = core.GetCoreComponent<DALROVO.CoreSystem.PlayerInventory>()?.WeaponInventory;
        if (weaponInventory == null) return false;

        var status = new DALROVO.CoreSystem.WeaponStatus();
        status.SetData(weaponData);
        // A negative enhancement level is raised to zero.
        status.SetEnhancementLevel(System.Math.Max(0, item.EnhancementLevel));
        if (item.AffixIds != null && item.AffixIds.Count > 0)
        {
            var affixes = new List<DALROVO.ItemData.AffixesDataSO>();
            // Affixes must already be loaded by the preload path. A missing one fails the weapon
            // instead of being loaded on the spot.
            foreach (var affixId in item.AffixIds)
            {
                if (!DALROVO.WeaponModDataProvider.TryGetLoadedAffix(affixId, out var affix) || !affix)
                {
                    Debug.LogWarning($"[Extraction] 装备词缀资源未就绪：item={item.InstanceId}, affix={affixId}");
                    return false;
                }
                affixes.Add(affix);
            }
            status.SetAffixes(affixes);
        }
        if (item.ForgeTier > 0)
        {
            // Forges for the weapon's series are sorted by ordinal ID and the first ForgeTier are
            // taken, so a tier always yields the same forges. For example, tier 2 with loaded
            // forges B, A and C gives A and B. Having fewer loaded than the tier fails.
            var forges = DALROVO.WeaponModDataProvider.LoadedForges.Values
                .Where(forge => forge && forge.AppliesToSeries(weaponData.WeaponSeries))
                .OrderBy(forge => forge.ID, System.StringComparer.Ordinal)
                .Take(item.ForgeTier)
                .ToList();
            if (forges.Count < item.ForgeTier)
            {
                Debug.LogWarning(
                    $"[Extraction] 装备锻造资源未就绪：item={item.InstanceId}, series={weaponData.WeaponSeries}, requested={item.ForgeTier}, loaded={forges.Count}");
                return false;
            }
            status.SetForges(forges);
        }

        // Clones whatever status occupies that weapon type before the temporary weapon replaces
        // it, leaving null when the slot was empty. The projection fields are set only after
        // equipping.
        weaponInventory.CurrentStatus.TryGetValue(weaponData.WeaponType, out var previous);
        previousWeaponStatus = previous?.Clone();
        weaponInventory.EquipTemporaryWeapon(status);
        projectedWeaponType = weaponData.WeaponType;
        hasProjectedWeapon = true;
        return true;
    }

    /// <summary>
    /// "pob.card:x" gives "x". No colon, or a colon as the last character as in "pob.card:", gives
    /// the fallback definition id.
    /// </summary>
    private static string ResolveAdapterAssetId(string adapterId, string fallbackDefinitionId)
    {
        var separator = adapterId.IndexOf(':');
        return separator >= 0 && separator + 1 < adapterId.Length
            ? adapterId.Substring(separator + 1)
            : fallbackDefinitionId;
    }

    /// <summary>
    /// Tries the provider's loaded cache first and then the weapon config's full table. Both paths
    /// require a live object.
    /// </summary>
    private static bool TryResolveWeaponData(string weaponId, out DALROVO.Weapons.WeaponDataSO weaponData)
    {
        if (DALROVO.WeaponDataProvider.TryGetLoaded(weaponId, out weaponData) && weaponData)
            return true;
        var config = DALROVO.POBAssets.WeaponConfig;
        return config != null && config.AllWeaponData.TryGetValue(weaponId, out weaponData) && weaponData;
    }

    /// <summary>
    /// Holds relic and card abilities for one apply. Each instance id has at most one entry, with
    /// its own source object, so ClearAll removes only the abilities added from those sources.
    /// </summary>
    private sealed class ExtractionEffectInventory : DALROVO.CoreSystem.InventoryBase
    {
        private sealed class EffectEntry
        {
            public EffectEntry(DALROVO.POBItemDataSO itemData, object source)
            {
                ItemData = itemData;
                Source = source;
            }

            public DALROVO.POBItemDataSO ItemData { get; }
            public object Source { get; }
        }

        private readonly Dictionary<string, EffectEntry> effects =
            new Dictionary<string, EffectEntry>(System.StringComparer.Ordinal);

        public bool TryApply(DALROVO.POBItemDataSO itemData, string itemInstanceId)
        {
            // Rejects null or destroyed data, an empty instance id, and an instance id already
            // applied.
            if (!itemData || string.IsNullOrEmpty(itemInstanceId) || effects.ContainsKey(itemInstanceId))
                return false;
            var source = new ExtractionEffectSource(itemInstanceId);
            AddAbility(itemData, source, DALROVO.AbilitySystem.AbilityInstallReason.Runtime);
            effects.Add(itemInstanceId, new EffectEntry(itemData, source));
            return true;
        }

        public void ClearAll()
        {
            foreach (var entry in effects.Values)
                RemoveAllFromSource(entry.ItemData, entry.Source);
            effects.Clear();
        }
    }

    /// <summary>
    /// A new instance is made for each applied item, so sources differ by reference. ToString only
    /// supplies a readable label.
    /// </summary>
    private sealed class ExtractionEffectSource
    {
        private readonly string itemInstanceId;
        public ExtractionEffectSource(string itemInstanceId) => this.itemInstanceId = itemInstanceId;
        public override string ToString() => "ExtractionEquipment:" + itemInstanceId;
    }
}
}
