using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DALROVO.CoreSystem;
using UnityEngine;
using Random = System.Random;

namespace DALROVO
{
	/// <summary>
	/// Card offer selection: filters the pool by ownership, bans, difficulty locks and card-pool
	/// rules, then draws weighted by series, rarity and luck.
	/// </summary>
	public static class CardUtility
	{
		private static SelectorConfig selectorConfig => POBAssets.SelectorConfig;
		/// <summary>
		/// Rebuilds the list on every access, so callers that touch it more than once pay for a
		/// fresh copy each time.
		/// </summary>
		public static List<CardDataSO> AllCards => CardDataProvider.GetSelectableCards().ToList();

		/// <summary>
		/// Priority: an active weekly run replaces all other bans; otherwise endless snapshot bans
		/// or player bans are used, each unioned with any weekly bans still exposed.
		/// </summary>
		private static HashSet<ItemSeries> GetEffectiveBannedSeries()
		{
			var weekly = MonoSingleton<DALROVO.Managers.WeeklyChallengeManager>.Instance;
			IReadOnlyCollection<ItemSeries> weeklyBanned;
			if (weekly != null && weekly.HasActiveRun)
			{
				// Weekly queue rules (ReplaceExistingRule) override player/endless save bans.
				var weeklyOnly = weekly.ActiveCardBans;
				return new HashSet<ItemSeries>(weeklyOnly ?? Array.Empty<ItemSeries>());
			}

			// Reached only when no weekly run is active, yet the manager may still report bans,
			// which are merged below.
			weeklyBanned = weekly?.ActiveCardBans;

			if (EndlessUtilities.HasActiveEndless)
			{
				// Snapshot bans are stored in a serialized form; the dummy dictionary exists only
				// to reuse the enum-key conversion and keep its keys.
				var endlessBanned = EndlessUtilities.CurrentEndlessSave.snapshotCardBanV2
					.ToDictionary(s => s, _ => 0)
					.ToEnumKeyDict<ItemSeries, int>()
					.Keys
					.ToHashSet();
				if (weeklyBanned != null)
					endlessBanned.UnionWith(weeklyBanned);
				return endlessBanned;
			}

			var combined = CollectionBanAccess.GetEffectivePlayerBannedCardSeries();
			if (weeklyBanned != null)
				combined.UnionWith(weeklyBanned);
			return combined;
		}

		/// <summary>
		/// Must follow the same precedence as GetEffectiveBannedSeries, but it does not merge
		/// weekly bans into endless or player bans.
		/// </summary>
		public static bool IsCardSeriesBanned(ItemSeries series)
		{
			var weekly = MonoSingleton<DALROVO.Managers.WeeklyChallengeManager>.Instance;
			if (weekly != null && weekly.HasActiveRun)
				return weekly.IsCardSeriesBanned(series);
			if (EndlessUtilities.HasActiveEndless)
				return EndlessUtilities.IsCardBannedInSnapshot(series);
			return CollectionBanAccess.IsPlayerCardSeriesBanned(series);
		}

		public static bool IsNegativeEffectCard(CardDataSO card)
		{
			return card && card.NegativeTypes is { Length: > 0 };
		}

		/// <summary>
		/// True when a blanket negative-card block applies: the snapshot switch, or a Block rule
		/// whose NegativeTypes list is empty, which matches every negative type.
		/// </summary>
		public static bool IsNegativeEffectCardFilterActive()
		{
			if (!ShouldUseNormalRandomCardPoolFilter())
				return false;

			var core = PersistentSingleton<Player>.Instance ? PersistentSingleton<Player>.Instance.Core : null;
			return EndlessUtilities.DisableNegativeEffectCardsInSnapshot() ||
			       DALROVO.AbilitySystem.EffectComponents.CardPoolModifierRegistry.HasEffectiveRule(
				       core,
				       DALROVO.AbilitySystem.EffectComponents.CardPoolModifierScope.NormalRandomSelection,
				       DALROVO.AbilitySystem.EffectComponents.CardPoolModifierAction.Block,
				       DALROVO.AbilitySystem.EffectComponents.CardPoolModifierMatchMode.NegativeEffectCards,
				       static rule => rule.NegativeTypes.Count == 0);
		}

		public static bool IsNegativeEffectCardFiltered(CardDataSO card)
		{
			return IsNegativeEffectCardFiltered(
				PersistentSingleton<Player>.Instance ? PersistentSingleton<Player>.Instance.Core : null,
				card);
		}

		/// <summary>
		/// A card counts only when it is negative and the pool filter also rejects it for any
		/// reason.
		/// </summary>
		public static bool IsNegativeEffectCardFiltered(DALROVO.CoreSystem.Core core, CardDataSO card)
		{
			return IsNegativeEffectCard(card) && IsCardPoolFiltered(core, card);
		}

		public static bool IsCardPoolFiltered(CardDataSO card)
		{
			return IsCardPoolFiltered(
				PersistentSingleton<Player>.Instance ? PersistentSingleton<Player>.Instance.Core : null,
				card);
		}

		/// <summary>
		/// Rule decisions take priority: Allow overrides even the endless negative-card switch, and
		/// Block rejects regardless of negativity. Only NoMatch falls through to the snapshot
		/// switch.
		/// </summary>
		public static bool IsCardPoolFiltered(DALROVO.CoreSystem.Core core, CardDataSO card)
		{
			if (!card || !ShouldUseNormalRandomCardPoolFilter())
				return false;

			var decision = DALROVO.AbilitySystem.EffectComponents.CardPoolModifierRegistry.Evaluate(
				core,
				DALROVO.AbilitySystem.EffectComponents.CardPoolModifierScope.NormalRandomSelection,
				card);
			if (decision == DALROVO.AbilitySystem.EffectComponents.CardPoolModifierDecision.Allow)
				return false;
			if (decision == DALROVO.AbilitySystem.EffectComponents.CardPoolModifierDecision.Block)
				return true;

			return IsNegativeEffectCard(card) && EndlessUtilities.DisableNegativeEffectCardsInSnapshot();
		}

		/// <summary>
		/// Debug view of the same filters GetCards applies, labelled per card. Without a core, rule
		/// evaluation is skipped and every card gets NoMatch.
		/// </summary>
		public static CardPoolPreviewSnapshot BuildNormalRandomSelectionPreview(DALROVO.CoreSystem.Core core)
		{
			bool hasPlayerContext = core;
			var filterActive = ShouldUseNormalRandomCardPoolFilter();
			var ownedCardsHash = GetOwnedCardIds(core);
			var effectiveBannedSeries = GetEffectiveBannedSeries();
			var lockedSeries = GetLockedSeries();
			// AllCards is rebuilt on each access, so the capacity estimate and the loop below each
			// make their own copy.
			var entries = new List<CardPoolPreviewEntry>(AllCards.Count);

			foreach (var card in AllCards)
			{
				if (!card) continue;

				DALROVO.AbilitySystem.EffectComponents.CardPoolModifierDebugEntry? modifierSource = null;
				var decision = hasPlayerContext && filterActive
					? DALROVO.AbilitySystem.EffectComponents.CardPoolModifierRegistry.Evaluate(
						core,
						DALROVO.AbilitySystem.EffectComponents.CardPoolModifierScope.NormalRandomSelection,
						card,
						out modifierSource)
					: DALROVO.AbilitySystem.EffectComponents.CardPoolModifierDecision.NoMatch;
				var status = ResolvePreviewStatus(core, card, ownedCardsHash, effectiveBannedSeries, lockedSeries, decision);
				entries.Add(new CardPoolPreviewEntry(
					card,
					status,
					decision,
					GetPreviewReason(status, decision),
					GetPreviewSource(status, decision, modifierSource)));
			}

			return new CardPoolPreviewSnapshot(
				hasPlayerContext,
				filterActive,
				POBSceneManager.CurrentRunMode,
				entries);
		}

		/// <summary>
		/// Null cards are skipped here, unlike the ownership set in GetCards, so a missing core or
		/// inventory yields an empty set rather than failing.
		/// </summary>
		private static HashSet<string> GetOwnedCardIds(DALROVO.CoreSystem.Core core)
		{
			if (!core || !core.TryGetCoreComponent<DALROVO.CoreSystem.PlayerInventory>(out var inventory))
				return new HashSet<string>();

			return new HashSet<string>(inventory.CardInventory.CardStatus.Values
				.SelectMany(static status => status.CardsData)
				.Where(static card => card)
				.Select(static card => card.ID));
		}

		/// <summary>
		/// A series stays locked while its difficulty key is above the highest finished difficulty.
		/// For example, with highest finished 2, series keyed at 3 are locked and those keyed at 2
		/// are not.
		/// </summary>
		private static HashSet<ItemSeries> GetLockedSeries()
		{
			var locked = new HashSet<ItemSeries>();
			var config = ConfigInitSingleton<DifficultySettingsConfig>.Current;
			if (config?.LockedCardSeries == null)
				return locked;

			var highestFinished = DifficultyPanel.HighestFinishedDifficulty;
			foreach (var kv in config.LockedCardSeries)
			{
				if (kv.Key > highestFinished)
					locked.UnionWith(kv.Value);
			}

			return locked;
		}

		/// <summary>
		/// Order matters: owned, banned and locked take priority over rule decisions, so each card
		/// shows one status even when several filters apply.
		/// </summary>
		private static CardPoolPreviewStatus ResolvePreviewStatus(
			DALROVO.CoreSystem.Core core,
			CardDataSO card,
			HashSet<string> ownedCardsHash,
			HashSet<ItemSeries> effectiveBannedSeries,
			HashSet<ItemSeries> lockedSeries,
			DALROVO.AbilitySystem.EffectComponents.CardPoolModifierDecision decision)
		{
			if (ownedCardsHash.Contains(card.ID)) return CardPoolPreviewStatus.Owned;
			if (effectiveBannedSeries.Contains(card.ItemSeries)) return CardPoolPreviewStatus.SeriesBanned;
			if (lockedSeries.Contains(card.ItemSeries)) return CardPoolPreviewStatus.LockedSeries;
			return decision switch
			{
				DALROVO.AbilitySystem.EffectComponents.CardPoolModifierDecision.Allow => CardPoolPreviewStatus.Available,
				DALROVO.AbilitySystem.EffectComponents.CardPoolModifierDecision.Block => CardPoolPreviewStatus.CardPoolBlocked,
				_ => IsCardPoolFiltered(core, card)
					? CardPoolPreviewStatus.CardPoolBlocked
					: CardPoolPreviewStatus.Available
			};
		}

		private static string GetPreviewReason(
			CardPoolPreviewStatus status,
			DALROVO.AbilitySystem.EffectComponents.CardPoolModifierDecision decision)
		{
			return status switch
			{
				CardPoolPreviewStatus.Available => decision == DALROVO.AbilitySystem.EffectComponents.CardPoolModifierDecision.Allow
					? "规则放行"
					: "可进入候选",
				CardPoolPreviewStatus.Owned => "已拥有",
				CardPoolPreviewStatus.SeriesBanned => "系列禁用",
				CardPoolPreviewStatus.LockedSeries => "难度锁定",
				CardPoolPreviewStatus.CardPoolBlocked =>
					decision == DALROVO.AbilitySystem.EffectComponents.CardPoolModifierDecision.Block
						? "卡池规则屏蔽"
						: "快照负面卡屏蔽",
				_ => status.ToString()
			};
		}

		private static string GetPreviewSource(
			CardPoolPreviewStatus status,
			DALROVO.AbilitySystem.EffectComponents.CardPoolModifierDecision decision,
			DALROVO.AbilitySystem.EffectComponents.CardPoolModifierDebugEntry? modifierSource)
		{
			// The rule source is named only when the rule decided the outcome; otherwise the text
			// falls back to a fixed label for the status.
			if (status == CardPoolPreviewStatus.CardPoolBlocked &&
			    decision == DALROVO.AbilitySystem.EffectComponents.CardPoolModifierDecision.Block &&
			    modifierSource.HasValue)
			{
				return FormatCardPoolRuleSource(modifierSource.Value);
			}

			if (status == CardPoolPreviewStatus.Available &&
			    decision == DALROVO.AbilitySystem.EffectComponents.CardPoolModifierDecision.Allow &&
			    modifierSource.HasValue)
			{
				return FormatCardPoolRuleSource(modifierSource.Value);
			}

			return status switch
			{
				CardPoolPreviewStatus.Available => "默认候选",
				CardPoolPreviewStatus.Owned => "玩家已拥有",
				CardPoolPreviewStatus.SeriesBanned => "当前系列 Ban",
				CardPoolPreviewStatus.LockedSeries => "难度配置锁定",
				CardPoolPreviewStatus.CardPoolBlocked => "无尽快照负面卡屏蔽",
				_ => status.ToString()
			};
		}

		private static string FormatCardPoolRuleSource(DALROVO.AbilitySystem.EffectComponents.CardPoolModifierDebugEntry source)
		{
			return $"{FormatCardPoolRuleOwner(source.OwnerToken)} / Order {source.Rule.Order} / {source.Rule.Action} / {FormatCardPoolRuleMatch(source.Rule)}";
		}

		private static string FormatCardPoolRuleOwner(object owner)
		{
			if (owner == null) return "<null>";
			if (owner is UnityEngine.Object unityObject)
				return unityObject ? unityObject.name : "<destroyed>";

			var abilityObject = GetOwnerAbilityObject(owner);
			if (abilityObject)
				return abilityObject.name;

			return owner.GetType().Name;
		}

		/// <summary>
		/// Walks base types because the private field may be declared on an ancestor; GetField with
		/// NonPublic only finds fields declared on that exact type.
		/// </summary>
		private static UnityEngine.Object GetOwnerAbilityObject(object owner)
		{
			for (var type = owner.GetType(); type != null; type = type.BaseType)
			{
				if (type.GetField("abilityDataSo", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(owner) is UnityEngine.Object abilityObject)
					return abilityObject;
			}

			return null;
		}

		private static string FormatCardPoolRuleMatch(DALROVO.AbilitySystem.EffectComponents.CardPoolModifierRule rule)
		{
			return rule.MatchMode switch
			{
				DALROVO.AbilitySystem.EffectComponents.CardPoolModifierMatchMode.NegativeEffectCards =>
					rule.NegativeTypes.Count == 0 ? "全部负面卡" : string.Join(", ", rule.NegativeTypes),
				DALROVO.AbilitySystem.EffectComponents.CardPoolModifierMatchMode.ItemSeries =>
					rule.ItemSeries.Count == 0 ? "<未配置系列>" : string.Join(", ", rule.ItemSeries),
				DALROVO.AbilitySystem.EffectComponents.CardPoolModifierMatchMode.ExplicitCards =>
					FormatCardPoolExplicitCards(rule),
				_ => rule.MatchMode.ToString()
			};
		}

		private static string FormatCardPoolExplicitCards(DALROVO.AbilitySystem.EffectComponents.CardPoolModifierRule rule)
		{
			// Card references come first, then raw IDs; Distinct with ordinal comparison keeps the
			// first occurrence of each label.
			var cards = rule.Cards
				.Where(static card => card)
				.Select(static card => string.IsNullOrEmpty(card.ID) ? card.name : card.ID)
				.Concat(rule.CardIds.Where(static id => !string.IsNullOrWhiteSpace(id)))
				.Distinct(System.StringComparer.Ordinal)
				.ToArray();
			return cards.Length == 0 ? "<未配置卡牌>" : string.Join(", ", cards);
		}

		/// <summary>
		/// An active endless save turns the filter on regardless of the current run mode.
		/// </summary>
		private static bool ShouldUseNormalRandomCardPoolFilter()
		{
			if (EndlessUtilities.HasActiveEndless)
				return true;

			var mode = POBSceneManager.CurrentRunMode;
			return mode == GameRunMode.Basic || mode == GameRunMode.Endless;
		}

		/// <summary>
		/// Excludes by reference, not by ID, then shuffles with the dedicated negative RNG and
		/// returns at most amount cards, or fewer if the pool is smaller.
		/// </summary>
		public static CardDataSO[] GetNegativeCards(this CardDataSO[] cards, DALROVO.CoreSystem.Core core, int amount)
		{
			var ownedInventoryCards = core.GetCoreComponent<PlayerInventory>().CardInventory.CardStatus;
			// Accidental mutations from the same reward ref can duplicate inventory; avoid offering another copy.
			var excludedCards = ownedInventoryCards.Values.SelectMany(status => status.CardsData).ToHashSet();
			var filteredCards = cards.Where(card => !excludedCards.Contains(card)).ToList();
			var amountToGive = Mathf.Min(amount, filteredCards.Count);
			RandomHelper.Shuffle(RngUtility.NegativeRng, filteredCards);
			return filteredCards.Take(amountToGive).ToArray();
		}

		public static CardDataSO[] GetCards(DALROVO.CoreSystem.Core core)
		{
			var config = selectorConfig;
			return GetCards(core, config.Slots);
		}

		/// <summary>
		/// Returns an empty array, never null, when the core, inventory or stats are missing or
		/// amount is not positive.
		/// </summary>
		public static CardDataSO[] GetCards(DALROVO.CoreSystem.Core core, int amount)
		{
			if (!core || amount <= 0)
				return Array.Empty<CardDataSO>();

			if (!core.TryGetCoreComponent<PlayerInventory>(out var playerInventory))
				return Array.Empty<CardDataSO>();

			if (!core.TryGetCoreComponent<Stats>(out var playerStatus))
				return Array.Empty<CardDataSO>();

			var config = selectorConfig;
			var highestFinished = DifficultyPanel.HighestFinishedDifficulty;
			var lockedSeries = new HashSet<ItemSeries>();

			// Unlike GetLockedSeries, this does not guard a null config or a null
			// LockedCardSeries.
			foreach (var kv in ConfigInitSingleton<DifficultySettingsConfig>.Current.LockedCardSeries)
			{
				if (kv.Key > highestFinished)
					lockedSeries.UnionWith(kv.Value);
			}

			var cardStatus = playerInventory.CardInventory.CardStatus;
			var ownedCardsHash = new HashSet<string>(cardStatus.Values.SelectMany(s => s.CardsData).Select(c => c.ID));
			var effectiveBannedSeries = GetEffectiveBannedSeries();

			var availableCards = AllCards
				.Where(card =>
					!ownedCardsHash.Contains(card.ID)
					&& !effectiveBannedSeries.Contains(card.ItemSeries)
					&& !lockedSeries.Contains(card.ItemSeries)
					&& !IsCardPoolFiltered(core, card))
				.ToList();

			var pickedCards = new List<CardDataSO>(amount);
			var pickCounts = new Dictionary<ItemSeries, int>();
			var luck = playerStatus.GetMax(StatType.Luck);

			// Stops early once the pool runs dry, so the result may hold fewer than amount cards.
			for (var i = 0; i < amount && availableCards.Count > 0; i++)
			{
				// Strict pass: respect MaxPerSeries.
				var selectedCard = ChooseCard(config, availableCards, cardStatus, pickCounts, config.MaxPerSeries, luck);
				if (!selectedCard)
				{
					// Relax pass for small pools / high negative series to avoid returning 0 cards.
					selectedCard = ChooseCard(config, availableCards, cardStatus, pickCounts, int.MaxValue, luck);
					if (!selectedCard) break;
				}

				pickedCards.Add(selectedCard);
				availableCards.Remove(selectedCard);
				// Counts feed both the MaxPerSeries cap and the diversity decay in later picks.
				pickCounts[selectedCard.ItemSeries] = pickCounts.GetValueOrDefault(selectedCard.ItemSeries) + 1;
			}

			return pickedCards.ToArray();
		}

		/// <summary>
		/// Draws one card in proportion to its weight. Cards whose series reached maxPerSeries get
		/// weight 0 and can never be chosen. Returns null when nothing has a positive weight.
		/// </summary>
		public static CardDataSO ChooseCard(SelectorConfig config, List<CardDataSO> availableCards, Dictionary<ItemSeries, CardStatus> cardStatus, Dictionary<ItemSeries, int> pickCounts, int maxPerSeries, float luck)
		{
			var rng = RngUtility.CardRng;
			if (availableCards.Count == 0) return null;

			var weights = new float[availableCards.Count];
			var totalWeight = 0f;

			for (var i = 0; i < availableCards.Count; i++)
			{
				var card = availableCards[i];
				pickCounts.TryGetValue(card.ItemSeries, out var timesPicked);
				if (timesPicked >= maxPerSeries)
				{
					weights[i] = 0f; continue;
				}

				var seriesWeight = CalculateAdjustedSeriesWeight(config, card.ItemSeries, cardStatus);
				var rarityWeight = CalculateAdjustedRarityWeight(config, card.Rarity, cardStatus, config.LuckScale, config.LuckStrength, luck);
				// Soft decay: reduce chain chance without hard series blocking.
				var decayFactor = Mathf.Pow(config.DiversityDecay, timesPicked);
				var weight = seriesWeight * rarityWeight * decayFactor;
				weights[i] = weight;
				totalWeight += weight;
			}

			if (totalWeight <= 0f) return null;

			var rand = RandomHelper.NextFloat(rng, 0f, totalWeight);

			for (var i = 0; i < weights.Length; i++)
			{
				var w = weights[i];
				if (w <= 0f) continue;
				// Cumulative walk: rand is in [0, total), so it lands inside exactly one positive
				// weight's span. The null after the loop covers float rounding.
				if (rand < w) return availableCards[i];
				rand -= w;
			}

			return null;
		}

		/// <summary>
		/// Owned cards raise their series' weight linearly. For example, base 1, increase 0.2 and 3
		/// owned gives 1.6.
		/// </summary>
		private static float CalculateAdjustedSeriesWeight(SelectorConfig config, ItemSeries series, Dictionary<ItemSeries, CardStatus> cardStatus)
		{
			var baseWeight = config.DefaultSeriesChance.GetValueOrDefault(series, 1f);
			if (cardStatus.TryGetValue(series, out var status))
				return baseWeight * (1 + config.CardSeriesWeightIncrease * status.CardsData.Count);
			return baseWeight;
		}

		private static float CalculateAdjustedRarityWeight(SelectorConfig config, ItemRarity rarity, Dictionary<ItemSeries, CardStatus> cardStatus, float luckScale, float luckStrength, float luck)
		{
			var baseWeight = config.DefaultRarityChance.GetValueOrDefault(rarity, 1f);
			var totalOwnedCount = cardStatus.Values.Sum(status => status.CardsData.Count);
			var rarityOwnedCount = cardStatus.Values.Sum(status => status.CardsData.Count(card => card.Rarity == rarity));
			var currentRate = totalOwnedCount > 0 ? (float)rarityOwnedCount / totalOwnedCount : 0f;
			// Rarities the player holds less of get boosted. With 4 rarities and none owned, the
			// factor is 1/4/0.01 = 25; at a 50% share it is about 0.49.
			var scaleFactor = 1.0f / config.DefaultRarityChance.Count / (currentRate + 0.01f);
			var luckFactor = RandomHelper.CalculateLuckFactor(rarity, luckScale, luckStrength, luck);
			return baseWeight * scaleFactor * luckFactor;
		}

		/// <summary>
		/// Uses Unity's global random for ordering, so only the count follows the given rng. Gives
		/// at most the number of non-null pool cards.
		/// </summary>
		public static void AddRandomCards(Core core, CardDataSO[] pool, MinMaxInt countRange, System.Random rng = null)
		{
			if (pool == null || pool.Length == 0)
				return;

			var count = countRange.GetRandom(rng);
			if (count <= 0)
				return;

			// The casts force Unity's overloaded null check, so destroyed assets are dropped as
			// well as true nulls.
			var validCards = pool.Where(card => (UnityEngine.Object)card != (UnityEngine.Object)null).OrderBy(_ => UnityEngine.Random.value).ToList();
			var amountToGive = Mathf.Min(count, validCards.Count);
			for (var i = 0; i < amountToGive; i++)
				SubjectEvent<AddCardEvent, Core, CardMutationContext>.Trigger(core, validCards[i]);
		}

	}
}
