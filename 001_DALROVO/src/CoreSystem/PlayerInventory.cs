/*
 * Creates the player's eight inventories on Awake, removes them on destroy, and moves their
 * contents to and from permanent save keys. SaveData and LoadData do nothing while the extraction
 * route blocks main ownership. In that case EnterExtractionRouteIsolation empties everything in
 * place, keeping only blood-sample resources. ShouldPersistRunScopedInventory decides whether
 * cards, relics, weapons and forge data are carried, checking the endless checkpoint flag, then
 * the run mode, then the level. Saved entries that no longer resolve to assets are held in three
 * lists and written back on the next persisting save.
 */
using System.Collections.Generic;
using DALROVO.Extraction;
using DALROVO.POBUtilities;
using System.Linq;
using TelnoLio;

namespace DALROVO.CoreSystem
{
	public class PlayerInventory : CoreComponent
	{
		public ResourceInventory ResourceInventory { get; private set; }
		public WeaponInventory WeaponInventory { get; private set; }
		public CardInventory CardInventory { get; private set; }
		public StatForgeInventory StatForgeInventory { get; private set; }
		public RelicInventory RelicInventory { get; private set; }
		public KeepsakeInventory KeepsakeInventory { get; private set; }
		public AbilityInventory AbilityInventory { get; private set; }
		public TalentInventory TalentInventory { get; private set; }
		public PlayerParamCollection PlayerParams { get; } = new PlayerParamCollection();

		/// <summary>
		/// Keepsake capacity as last seen, handed to HandleCapacityChanged as the previous value
		/// and then refreshed; the initial 1 is replaced in Awake.
		/// </summary>
		private int lastKnownMaxEquippedKeepsakeCount = 1;
		/// <summary>
		/// The three unresolved lists are refilled by each LoadData, merged into the next
		/// persisting save, and cleared on extraction isolation.
		/// </summary>
		private readonly List<string> unresolvedCardIds = new();
		private readonly List<string> unresolvedRelicIds = new();
		private readonly List<SerializableWeaponDataStatus> unresolvedWeaponStatuses = new();

		protected override void Awake()
		{
			base.Awake();

			// 创建库存（通过工厂来创建可避免手动过程的潜在错误）
			ResourceInventory = InventoryFactory.Create<ResourceInventory>(core);
			WeaponInventory = InventoryFactory.Create<WeaponInventory>(core);
			CardInventory = InventoryFactory.Create<CardInventory>(core);
			StatForgeInventory = InventoryFactory.Create<StatForgeInventory>(core);
			RelicInventory = InventoryFactory.Create<RelicInventory>(core);
			KeepsakeInventory = InventoryFactory.Create<KeepsakeInventory>(core);
			// Read right after creation so the first slot-count change has a real previous value
			// to compare against.
			lastKnownMaxEquippedKeepsakeCount = KeepsakeInventory.MaxEquippedKeepsakeCount;
			AbilityInventory = InventoryFactory.Create<AbilityInventory>(core);
			TalentInventory = InventoryFactory.Create<TalentInventory>(core);
			// Both subscriptions are undone in OnDestroy.
			PlayerParams.ParamChanged += HandlePlayerParamChanged;
			core.Enable += HandleInventoryRuntimeRestored;
		}

		private void OnDestroy()
		{
			PlayerParams.ParamChanged -= HandlePlayerParamChanged;
			core.Enable -= HandleInventoryRuntimeRestored;
			CardInventory.Remove();
			StatForgeInventory.Remove();
			RelicInventory.Remove();
			KeepsakeInventory.Remove();
			WeaponInventory.Remove();
			ResourceInventory.Remove();
			AbilityInventory.Remove();
			TalentInventory.Remove();
		}

		private void HandlePlayerParamChanged(PlayerParamType type)
		{
			// Only keepsake slot changes matter here; the null check covers a change raised before
			// Awake has created the inventory.
			if (type != PlayerParamType.KeepsakeSlotCount || KeepsakeInventory == null)
			{
				return;
			}

			// Example: slots rise from 2 to 3, so 2 is passed as the old capacity and the field
			// then becomes 3.
			int previousMaxEquippedKeepsakeCount = lastKnownMaxEquippedKeepsakeCount;
			KeepsakeInventory.HandleCapacityChanged(previousMaxEquippedKeepsakeCount);
			lastKnownMaxEquippedKeepsakeCount = KeepsakeInventory.MaxEquippedKeepsakeCount;
		}

		private void HandleInventoryRuntimeRestored()
		{
			if (KeepsakeInventory == null)
			{
				return;
			}

			// Capacity trimming put off earlier is finished when the core is enabled again, and
			// the field is resynced to the result.
			KeepsakeInventory.CompleteDeferredCapacityTrimAfterRuntimeRestore();
			lastKnownMaxEquippedKeepsakeCount = KeepsakeInventory.MaxEquippedKeepsakeCount;
		}

		/// <summary>
		/// 保存库存数据
		/// </summary>
		public void SaveData()
		{
#pragma warning disable CS0618 // Compatibility route writes must not mutate the preserved main checkpoint.
			if (ExtractionRouteRuntime.BlocksMainOwnership)
			{
				return;
			}

			// SaveDataCore is passed as the action to the diagnostics measurement rather than
			// called directly.
			EndlessCardCountDiagnostics.MeasureRuntimeRoute(
				EndlessCardCountDiagnosticRoute.PlayerInventorySaveData,
				SaveDataCore);
		}

		private void SaveDataCore()
		{
			// 保存资源
			SaveUtilities.AddPermKey(
				SaveUtilities.ResourcesKey,
				FilterResourcesForCurrentLevel(ResourceInventory.CurrentResources));

			// 保存卡牌
			var cardIds = CardInventory.CardStatus.Values.SelectMany(status => status.CardsData)
				.Where(card => card != null)
				.Select(card => card.ID)
				.ToList();
			// Unresolved card IDs go after the resolved ones, e.g. resolved [A, B] plus unresolved
			// [X] gives [A, B, X], with blank IDs dropped.
			if (ShouldPersistRunScopedInventory())
			{
				cardIds = MergeCardIdsForSave(cardIds, unresolvedCardIds);
			}
			SaveUtilities.AddPermKey(SaveUtilities.CardKey, cardIds);

			// 保存锻造库（货币、升级、技巧、技巧配置、已安装技能树技能）
			if (ShouldPersistRunScopedInventory())
			{
				StatForgeInventory.SaveData();
			}
			else
			{
				// Scenes that do not persist run data overwrite the forge key with an empty save
				// instead of leaving the old one.
				SaveUtilities.AddPermKey(SaveUtilities.StatForgeKey, new StatForgeSave());
			}
			
			// 保存遗物
			var relicIds = RelicInventory.Relics.Where(relic => relic != null).Select(relic => relic.ID).ToList();
			if (ShouldPersistRunScopedInventory())
			{
				// Unresolved relic IDs are appended as they are, after the resolved ones.
				relicIds.AddRange(unresolvedRelicIds);
			}
			SaveUtilities.AddPermStringListKeyIfChanged(SaveUtilities.RelicKey, relicIds);

			// 保存武器
			var weaponStatuses = WeaponInventory.GetSavableStatuses()
				.Select(WeaponStatusSerialization.ToSerializable)
				.ToList();
			if (ShouldPersistRunScopedInventory())
			{
				weaponStatuses = MergeWeaponStatusesForSave(weaponStatuses, unresolvedWeaponStatuses);
			}
			// This runs after the merge, so weekly-tower-only weapons are dropped from unresolved
			// entries too when challenge weapons are unavailable.
			weaponStatuses.RemoveAll(status => status.WeeklyTowerOnly && !WeeklyTowerChallengeRuntime.CanUseChallengeWeapons);
			SaveUtilities.AddPermKey(
				SaveUtilities.WeaponKey,
				weaponStatuses);
#pragma warning restore CS0618
		}

		public void LoadData()
		{
#pragma warning disable CS0618 // Compatibility route routing must not migrate or mutate the preserved main checkpoint.
			if (ExtractionRouteRuntime.BlocksMainOwnership)
			{
				return;
			}

			// 先让纹章库从存档重载
			KeepsakeInventory.ReloadFromSave();

			// 先清空当前资源库存，避免重复加载叠加到旧值上。
			ResourceInventory.CurrentResources.Clear();
			// Listeners see the emptied state before any saved resources are added back.
			ResourceInventory.BroadcastResourceState(ResourceInventory.CurrentResources);

			// 先清空旧卡片状态
			if (CardInventory.CardStatus.Count > 0)
			{
				// Both the status values and each card list are copied first, because removal
				// events raised in the loop may change the collections being walked; Clear then
				// drops whatever is left.
				foreach (var cardData in CardInventory.CardStatus.Values
					.ToList()
					.SelectMany(status => status.CardsData.ToList()))
				{
					SubjectEvent<RemoveCardEvent, Core, CardMutationContext>
						.Trigger(core, new CardMutationContext(cardData, CardMutationReason.Restore));
				}

				CardInventory.CardStatus.Clear();
			}

			// 加载锻造库
			var loadedStatForgeSave = ShouldPersistRunScopedInventory()
				? SaveUtilities.LoadPermKey(SaveUtilities.StatForgeKey, new StatForgeSave())
				: new StatForgeSave();
			StatForgeInventory.LoadData(loadedStatForgeSave);

			// 再移除旧遗物
			if (RelicInventory.Relics.Count > 0)
			{
				// The relic list is copied before firing removals; unlike cards, it is not cleared
				// afterwards, so emptying depends on the removal events.
				var removeContexts = RelicInventory.Relics.ToList();
				foreach (var relic in removeContexts)
				{
					SubjectEvent<RemoveRelicEvent, Core, RelicMutationContext>
						.Trigger(core, new RelicMutationContext(relic, RelicMutationReason.Restore));
				}
			}

			WeaponInventory.ClearActionDisabledEjectedStatuses();
			SubjectEvent<RemoveAllWeaponEvent, Core>.Trigger(core);

			// 加载资源 只保留与当前游戏模式相关的资源
			var savedResources = SaveUtilities.LoadPermKey(SaveUtilities.ResourcesKey, ResourceInventory.CurrentResources);
			SubjectEvent<IncreaseResourceEvent, Core, Dictionary<ResourceType, int>>.Trigger(
				core,
				FilterResourcesForCurrentLevel(savedResources));
			ResourceInventory.BroadcastResourceState(ResourceInventory.CurrentResources);

			// 加载卡牌
			var savedCardIds = FilterCardIdsForCurrentLevel(
				SaveUtilities.LoadPermKey(SaveUtilities.CardKey, new List<string>()));
			// Cleared before refilling so IDs from an earlier load are not carried twice.
			unresolvedCardIds.Clear();
			foreach (var cardId in savedCardIds.Where(id => !string.IsNullOrWhiteSpace(id)))
			{
				// Cards are looked up one ID at a time, so duplicate IDs in the save restore
				// duplicate cards.
				var cardData = POBAssetsUtilities.GetItemData<CardDataSO>(cardId);
				if (cardData == null)
				{
					// The raw ID is kept in save order so SaveDataCore can write it back.
					unresolvedCardIds.Add(cardId);
					continue;
				}

				SubjectEvent<AddCardEvent, Core, CardMutationContext>
					.Trigger(core, new CardMutationContext(cardData, CardMutationReason.Restore));
			}

			// 加载遗物
			var savedRelicIds = FilterRelicIdsForCurrentLevel(
				SaveUtilities.LoadPermKey(SaveUtilities.RelicKey, new List<string>()));
			// Relic IDs that do not resolve are set aside and saved again later, like cards and
			// weapons.
			unresolvedRelicIds.Clear();
			// Each ID is looked up here and again in the next query; an ID ends up in exactly one
			// of the two lists.
			unresolvedRelicIds.AddRange(savedRelicIds
				.Where(id => !string.IsNullOrEmpty(id)
					&& POBAssetsUtilities.GetItemData<RelicDataSO>(id) == null));
			var resolvedRelics = savedRelicIds
				.Where(id => !string.IsNullOrEmpty(id))
				.Select(POBAssetsUtilities.GetItemData<RelicDataSO>)
				.Where(relic => relic != null)
				.ToList();

			var addRelicContexts = resolvedRelics;

			foreach (var relic in addRelicContexts)
			{
				SubjectEvent<AddRelicEvent, Core, RelicMutationContext>
					.Trigger(core, new RelicMutationContext(relic, RelicMutationReason.Restore));
			}

			// 加载武器
			var weapons = FilterWeaponsForCurrentLevel(
				SaveUtilities.LoadPermKey(SaveUtilities.WeaponKey, new List<SerializableWeaponDataStatus>()));
			unresolvedWeaponStatuses.Clear();
			foreach (var status in weapons.Where(s => !string.IsNullOrEmpty(s.WeaponID)))
			{
				var ws = WeaponStatusSerialization.FromSerializable(status);
				// A status counts as unresolved when conversion returns null or its weapon data
				// asset is missing; a clone is kept so later edits to the loaded list cannot reach
				// it.
				if (ws == null || !ws.WeaponData)
				{
					unresolvedWeaponStatuses.Add(CloneSerializableWeaponStatus(status));
					continue;
				}

				WeaponInventory.RestoreWeapon(ws);
			}
			// Only unresolved card and weapon IDs go to the notice; unresolved relic IDs are not
			// passed.
			MissingRuntimeContentNotice.ShowOnce(
				unresolvedCardIds.Concat(unresolvedWeaponStatuses.Select(status => status.WeaponID)));

			TalentInventory.ReloadFromSave();
#pragma warning restore CS0618
		}

		internal void EnterExtractionRouteIsolation()
		{
			if (!ExtractionRouteRuntime.BlocksMainOwnership)
			{
				return;
			}

			// Computed before anything is cleared because it reads the live resources; in this
			// mode the filter keeps only blood samples.
			var resourcesToKeep = FilterResourcesForCurrentLevel(ResourceInventory.CurrentResources);
			KeepsakeInventory.Clear();
			// Talents are reset with false passed, and keepsakes are cleared here rather than
			// reloaded from save.
			TalentInventory.ResetAll(false);

			if (CardInventory.CardStatus.Count > 0)
			{
				foreach (var cardData in CardInventory.CardStatus.Values
					.ToList()
					.SelectMany(status => status.CardsData.ToList()))
				{
					SubjectEvent<RemoveCardEvent, Core, CardMutationContext>
						.Trigger(core, new CardMutationContext(cardData, CardMutationReason.Restore));
				}

				CardInventory.CardStatus.Clear();
			}

			// Loading an empty save resets the forge state.
			StatForgeInventory.LoadData(new StatForgeSave());

			if (RelicInventory.Relics.Count > 0)
			{
				foreach (var relic in RelicInventory.Relics.ToList())
				{
					SubjectEvent<RemoveRelicEvent, Core, RelicMutationContext>
						.Trigger(core, new RelicMutationContext(relic, RelicMutationReason.Restore));
				}
			}

			WeaponInventory.ClearActionDisabledEjectedStatuses();
			SubjectEvent<RemoveAllWeaponEvent, Core>.Trigger(core);
			// Dropping pending unresolved entries means a later save cannot write them back.
			unresolvedCardIds.Clear();
			unresolvedRelicIds.Clear();
			unresolvedWeaponStatuses.Clear();
			AbilityInventory.ClearForExtractionRoute();

			// Kept resources are written straight into the dictionary without an increase event,
			// and one broadcast announces the result.
			ResourceInventory.CurrentResources.Clear();
			foreach (var resource in resourcesToKeep)
			{
				ResourceInventory.CurrentResources[resource.Key] = resource.Value;
			}
			ResourceInventory.BroadcastResourceState(ResourceInventory.CurrentResources);
		}

		/// <summary>
		/// 扩展航程中只保留血样资源；
		/// 非持久化运行场景只保留元资源。
		/// </summary>
		internal static Dictionary<ResourceType, int> FilterResourcesForCurrentLevel(
			Dictionary<ResourceType, int> resources)
		{
			// Returns a new dictionary in every case, so callers never share or change the input.
			if (resources == null)
			{
				return new Dictionary<ResourceType, int>();
			}

			if (ExtractionRouteRuntime.BlocksMainOwnership)
			{
				// Example: {BloodSample: 5, X: 3} becomes {BloodSample: 5}.
				return resources
					.Where(pair => pair.Key == ResourceType.BloodSample)
					.ToDictionary(pair => pair.Key, pair => pair.Value);
			}

			if (ShouldPersistRunScopedResources())
			{
				return new Dictionary<ResourceType, int>(resources);
			}

			// When run data does not persist, only resource types for which IsMeta is true
			// survive.
			return resources
				.Where(pair => pair.Key.IsMeta())
				.ToDictionary(pair => pair.Key, pair => pair.Value);
		}

		private static List<string> FilterCardIdsForCurrentLevel(List<string> cardIds)
		{
			if (cardIds == null)
			{
				return new List<string>();
			}

			// Non-persisting scenes load no cards, so LoadData adds none and records no unresolved
			// IDs.
			if (!ShouldPersistRunScopedInventory())
			{
				return new List<string>();
			}

			return new List<string>(cardIds);
		}

		private static List<string> FilterRelicIdsForCurrentLevel(List<string> relicIds)
		{
			if (relicIds == null)
			{
				return new List<string>();
			}

			if (!ShouldPersistRunScopedInventory())
			{
				return new List<string>();
			}

			return new List<string>(relicIds);
		}

		private static List<SerializableWeaponDataStatus> FilterWeaponsForCurrentLevel(
			List<SerializableWeaponDataStatus> weapons)
		{
			if (weapons == null)
			{
				return new List<SerializableWeaponDataStatus>();
			}

			if (!ShouldPersistRunScopedInventory())
			{
				return new List<SerializableWeaponDataStatus>();
			}

			// Weekly-tower-only weapons pass only when challenge weapons are usable; the same rule
			// is applied again on save.
			return weapons.Where(status => !status.WeeklyTowerOnly || WeeklyTowerChallengeRuntime.CanUseChallengeWeapons).ToList();
		}

		private static SerializableWeaponDataStatus CloneSerializableWeaponStatus(
			SerializableWeaponDataStatus source)
		{
			// Copies every list so the stored status shares none with the source, turning null
			// lists into empty ones.
			if (source == null)
			{
				return null;
			}

			return new SerializableWeaponDataStatus
			{
				WeaponID = source.WeaponID,
				AffixesIDs = source.AffixesIDs?.ToList() ?? new List<string>(),
				EnhancementLevel = source.EnhancementLevel,
				WeeklyTowerOnly = source.WeeklyTowerOnly,
				EnhanceMods = source.EnhanceMods?.ToList() ?? new List<SerializableStatModifier>(),
				ForgeIDs = source.ForgeIDs?.ToList() ?? new List<string>(),
				ExtraAbilityIDs = source.ExtraAbilityIDs?.ToList() ?? new List<string>()
			};
		}

		private static List<string> MergeCardIdsForSave(
			IEnumerable<string> resolved,
			IEnumerable<string> unresolved)
		{
			// Null inputs act as empty; whitespace IDs are removed from both sides and duplicates
			// are kept.
			return (resolved ?? Enumerable.Empty<string>())
				.Concat(unresolved ?? Enumerable.Empty<string>())
				.Where(id => !string.IsNullOrWhiteSpace(id))
				.ToList();
		}

		private static List<SerializableWeaponDataStatus> MergeWeaponStatusesForSave(
			IEnumerable<SerializableWeaponDataStatus> resolved,
			IEnumerable<SerializableWeaponDataStatus> unresolved)
		{
			// Example: resolved [sword] plus unresolved [sword, bow, bow] gives [sword, bow],
			// where bow is a clone of the first bow entry; resolved IDs win and unresolved IDs are
			// deduplicated with ordinal comparison.
			var merged = resolved?.Where(status => status != null).ToList()
				?? new List<SerializableWeaponDataStatus>();
			var resolvedIds = merged
				.Select(status => status.WeaponID)
				.Where(id => !string.IsNullOrWhiteSpace(id))
				.ToHashSet(System.StringComparer.Ordinal);
			merged.AddRange((unresolved ?? Enumerable.Empty<SerializableWeaponDataStatus>())
				.Where(status => status != null
					&& !string.IsNullOrWhiteSpace(status.WeaponID)
					&& !resolvedIds.Contains(status.WeaponID))
				.GroupBy(status => status.WeaponID, System.StringComparer.Ordinal)
				.Select(group => CloneSerializableWeaponStatus(group.First())));

			return merged;
		}

		// 正式局、无尽、深塔与每周挑战都持久化常规库存；
		// 其余情况下仅在非教程、非基地舰的关卡中持久化。
		private static bool ShouldPersistRunScopedInventory()
		{
			// The endless checkpoint flag wins regardless of run mode or level.
			if (EndlessUtilities.ShouldUseEndlessCheckpointRestore)
			{
				return true;
			}

			var runMode = POBSceneManager.CurrentRunMode;
			if (runMode == GameRunMode.Basic
				|| runMode == GameRunMode.Endless
				|| runMode == GameRunMode.Tower
				|| runMode == GameRunMode.WeeklyChallenge)
			{
				return true;
			}

			// Any other mode persists unless the level is the start scene, the tutorial or the
			// base ship.
			var level = POBSceneManager.CurrentLevel;
			return level != LevelType.StartScene
				&& level != LevelType.Tutorial
				&& level != LevelType.BaseShip;
		}

		private static bool ShouldPersistRunScopedResources()
		{
			// Resources follow exactly the same rule as the rest of the run-scoped inventory.
			return ShouldPersistRunScopedInventory();
		}
	}
}
