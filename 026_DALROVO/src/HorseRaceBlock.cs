using System;
using System.Collections.Generic;
using System.Linq;
using DALROVO.AbilitySystem.EffectComponents;
using DALROVO.CoreSystem;
using DALROVO.Item;
using Sirenix.OdinInspector;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;


        namespace DALROVO
            {
            [MovedFrom(true, null, "DALROVO.Runtime", null)]
                public class HorseRaceBlock : BlockBase
                {
                    [SerializeField] private SelectorPickup[] selectors;
                    [SerializeField] private Vector3[] positions;
                    [SerializeField] private List<HorseGroup> horseGroups = new List<HorseGroup>();
                    [SerializeField] private int totalRaceCount = 3;
                    [SerializeField] private SpecialReward[][] rewards;
                    [SerializeField] private Dictionary<ResourceType, int> basePrice = new Dictionary<ResourceType, int> { { ResourceType.Coin, 100 } };

                    [Header("World Track")]
                    [SerializeField] private Transform worldStart;
                    [SerializeField] private Transform worldFinish;

                    [SerializeField] private bool enableOddsSystem = true;
                    [SerializeField] private float minOdds = 1.5f;
                    [SerializeField] private float maxOdds = 5f;
                    [SerializeField] private OddsCardIdConfig[] oddsCardIdConfigs = Array.Empty<OddsCardIdConfig>();
                    [SerializeField, SearchableString("GetHorseRaceCardIdOptions")] private string[] randomCardIds = Array.Empty<string>();

            #pragma warning disable 0618
                    [HideInInspector, SerializeField] private OddsCardConfig[] oddsCardConfigs = Array.Empty<OddsCardConfig>();
                    [HideInInspector, SerializeField] private CardDataSO[] randomCard = Array.Empty<CardDataSO>();
            #pragma warning restore 0618

                    [SerializeField] private MinMaxInt randomCount;
                    [SerializeField] private POBUtilities.AlertInfo finishAlertInfo;

                    private int currentSelectedIndex = -1;
                    private int raceCount;
                    private bool raceStarted;

                    private readonly Dictionary<SelectorPickup, HorseGroup> rolledGroups = new Dictionary<SelectorPickup, HorseGroup>();
                    private readonly Dictionary<int, float> horseOdds = new Dictionary<int, float>();

                    // laneIndex -> Core
                    private readonly Dictionary<int, Core> spawnedCores = new Dictionary<int, Core>();

                    private readonly List<int> finishOrder = new List<int>();
                    private readonly List<int> retireOrder = new List<int>();
                    private readonly Dictionary<int, float> horseFinalProgress = new Dictionary<int, float>();

                    private int totalHorseCount;
                    private int aliveHorseCount;
                    private CardDataSO[] resolvedRandomCards = Array.Empty<CardDataSO>();
                    private readonly Dictionary<int, CardDataSO[][]> resolvedOddsCardGroupsByRank = new Dictionary<int, CardDataSO[][]>();

                    private static TextConfig textConfig => ConfigInitSingleton<TextConfig>.Current;

            #if UNITY_EDITOR
                    private void OnValidate()
                    {
                        MigrateHorseRaceCardIdsFromLegacyData();
                    }
            #endif

                    protected override void OnAfterDeserialize()
                    {
                        base.OnAfterDeserialize();
                        MigrateHorseRaceCardIdsFromLegacyData();
                    }

                    public override void InitBlock()
                    {
                        base.InitBlock();
                        ResolveHorseRaceCardIds();
                        raceCount = 0;
                        ResetState();

                        foreach (var selector in selectors)
                        {
                            if (selector)
                            {
                                selector.OnSelect += OnSelectorPicked;
                                selector.SetSelector(false, null);
                            }
                        }
                    }

                    protected override void OnDisable()
                    {
                        base.OnDisable();
                        foreach (var selector in selectors)
                        {
                            if (selector == null) continue;
                            selector.OnSelect -= OnSelectorPicked;
                            selector.SetSelector(false, null);
                        }
                        spawnVersion++;
                        rolledGroups.Clear();
                        ResetState();
                        HorseRaceManager.DisableUI();
                    }

                    protected override void OnTriggerEnter2D(Collider2D collision)
                    {
                        base.OnTriggerEnter2D(collision);
                        SetupSelectors();
                    }

                    private void SetupSelectors()
                    {
                        ResetState();
                        rolledGroups.Clear();

                        if (horseGroups == null || horseGroups.Count == 0)
                        {
                            Debug.LogWarning("HorseRaceBlock.SetupSelectors: horseGroups 为空，无法 roll 赛马。");

                            foreach (var selector in selectors)
                            {
                                if (selector == null) continue;
                                selector.SetSelector(false, null);
                            }
                            return;
                        }

                        var candidates = new List<HorseGroup>(horseGroups);

                        foreach (var selector in selectors)
                        {
                            if (selector == null) continue;
                            if (candidates.Count == 0)
                            {
                                selector.SetSelector(false, null);
                                continue;
                            }

                            int index = UnityEngine.Random.Range(0, candidates.Count);
                            HorseGroup entry = candidates[index];
                            candidates.RemoveAt(index);

                            int selectorIndex = Array.IndexOf(selectors, selector);
                            float odds = enableOddsSystem ? UnityEngine.Random.Range(minOdds, maxOdds) : 1.0f;

                            if (selectorIndex >= 0)
                                horseOdds[selectorIndex] = odds;

                            var dynamicPrice = CalculatePriceByOdds(odds);
                            selector.SetSelector(
                                true,
                                entry.Icon,
                                false,
                                new[] { new LocalInfo(textConfig.NPCName, entry.HorseName),
                                new LocalInfo(textConfig.NPCDes, entry.HorseName) });
                            selector.SetBasePrice(dynamicPrice);

                            rolledGroups[selector] = entry;
                            EntityUtility.PreloadEntities(entry.HorseName);
                        }

                        POBAnalytics.LogTimeline(
                            "HorseRace-Roll",
                            string.Join(", ", rolledGroups.Values.Select(g => g.HorseName)));
                        POBAnalytics.LogTimeline(
                            "HorseRace-Setup",
                            $"Selectors={selectors.Length}, Rolled={rolledGroups.Count}");

                        HorseRaceManager.SetPos(worldStart.position, worldFinish.position);
                    }

                    private void ResetState()
                    {
                        currentSelectedIndex = -1;
                        raceStarted = false;
                        HorseRaceManager.ClearRunners();
                        horseOdds.Clear();
                        spawnedCores.Clear();
                        horseFinalProgress.Clear();
                    }

                    private void OnSelectorPicked(SelectorPickup selected)
                    {
                        if (raceStarted) return;
                        if (selected == null) return;

                        int selectedIndex = Array.IndexOf(selectors, selected);
                        if (selectedIndex < 0)
                            return;

                        currentSelectedIndex = selectedIndex;

                        var pickedEntry = default(HorseGroup);
                        rolledGroups.TryGetValue(selected, out pickedEntry);

                        foreach (var selector in selectors)
                        {
                            if (selector == null) continue;
                            selector.SetSelector(false, null);
                        }
                        POBAnalytics.LogTimeline("HorseRace-Select", pickedEntry.HorseName);

                        SpawnHorsesThenEquipCardsAsync(selected, ++spawnVersion);

                        UpdateHorseSnapshot(selectedIndex);
                        StartRace();
                        HorseRaceManager.EnableUI();
                    }

                    private int spawnVersion;

                    private async Cysharp.Threading.Tasks.UniTaskVoid SpawnHorsesThenEquipCardsAsync(
                        SelectorPickup selected, int version)
                    {
                        await SpawnAllHorses(selected, version);
                        if (version != spawnVersion || !this || !isActiveAndEnabled)
                            return;

                        EquipCardsBasedOnOdds();
                    }

                    private async Cysharp.Threading.Tasks.UniTask SpawnAllHorses(SelectorPickup selected, int version)
                    {
                        if (positions == null || positions.Length == 0)
                            Debug.LogWarning("HorseRaceBlock: positions 未配置，无法生成赛马位置，只能用默认位置。");
                        var availablePositions = positions != null ? positions.ToList() : new List<Vector3>();

                        foreach (var kvp in rolledGroups)
                        {
                            var selector = kvp.Key;
                            var entry = kvp.Value;

                            EntityType type = (selector == selected) ? EntityType.Player : EntityType.Enemy;

                            Vector3 spawnPosition;
                            if (availablePositions.Count > 0)
                            {
                                int index = UnityEngine.Random.Range(0, availablePositions.Count);
                                spawnPosition = transform.TransformPoint(availablePositions[index]);
                                availablePositions.RemoveAt(index);
                            }
                            else
                            {
                                Debug.LogWarning("HorseRaceBlock: positions 未配置，无法生成赛马位置，只能用默认位置。");
                                spawnPosition = transform.position;
                            }

                            int laneIndex = Array.IndexOf(selectors, selector);
                            if (laneIndex < 0)
                            {
                                Debug.LogWarning("HorseRaceBlock: 在 selectors 中找不到当前 selector。");
                                laneIndex = 0;
                            }

                            var entity = await EntityUtility.SpawnFromPrefabNameAsync(entry.HorseName, spawnPosition);
                            if (version != spawnVersion || !this || !isActiveAndEnabled)
                            {
                                if (entity)
                                    DALROVO.AssetsSystem.AssetsManager.ReturnObjectToPool(entity.gameObject, true);
                                return;
                            }
                            entity.SetEntityType(type, transform, true); // 继续按玩家/敌人视为 HorseRace 内部阵营

                            var core = entity.Core;
                            if (core.Root) GameplayRenderDepthPolicy.RestoreWorldDepth(core.Root.transform, spawnPosition.z);
                            HorseRaceManager.RegisterRunner(laneIndex, core.transform);
                            core.SetCustomData(laneIndex);
                            CardUtility.AddRandomCards(core, resolvedRandomCards, randomCount);
                            
                            spawnedCores[laneIndex] = core;
                        }
                    }

                    private void StartRace()
                    {
                        if (raceStarted)
                            return;

                        raceCount++;
                        raceStarted = true;
                        finishOrder.Clear();
                        retireOrder.Clear();
                        horseFinalProgress.Clear();

                        totalHorseCount = rolledGroups.Count;
                        aliveHorseCount = rolledGroups.Count;
                    }

                    public void NotifyRaceResult(int index)
                    {
                        if (!raceStarted)
                            return;

                        if (index < 0 || index >= selectors.Length)
                        {
                            Debug.LogWarning($"HorseRaceBlock.NotifyRaceResult: winner index {index} out of range.");
                            return;
                        }

                        if (finishOrder.Contains(index) || retireOrder.Contains(index))
                            return;

                        OnHorseFinish(index);
                    }

                    private void OnHorseFinish(int index)
                    {
                        finishOrder.Add(index);
                        horseFinalProgress[index] = 1f;

                        var rank = finishOrder.Count;
                        var horseName = GetHorseName(index);
                        POBAnalytics.LogTimeline("HorseRace-Rank", $"{rank}:{horseName}");

                        HorseRaceManager.HorseFinish(index, rank);
                        TryFinishRace();
                    }

                    protected override void HandleCoreDisable(Core core)
                    {
                        if (!raceStarted)
                            return;

                        if (!core.TryGetCustomData<int>(out var index))
                            return;

                        if (finishOrder.Contains(index) || retireOrder.Contains(index))
                            return;

                        aliveHorseCount--;
                        horseFinalProgress[index] = CalculateRaceProgress01(core.Position);
                        retireOrder.Add(index);
                        POBAnalytics.LogTimeline("HorseRace-Retire", GetHorseName(index));

                        HorseRaceManager.HorseRetire(index);
                        TryFinishRace();
                    }

                    private void TryFinishRace()
                    {
                        var resolvedCount = finishOrder.Count + retireOrder.Count;
                        if (resolvedCount < totalHorseCount)
                            return;

                        bool playerWin = (finishOrder.Count > 0 ? finishOrder[0] : -1) == currentSelectedIndex;
                        var grantedRewards = GrantRewardForPlayer();
                        EndBattle(playerWin, true, false, grantedRewards);

                        raceStarted = false;
                        HorseRaceManager.ClearRunners();

                        if (raceCount < totalRaceCount)
                        {
                            SetupSelectors();
                        }

                        var status = playerWin ? "Win" : "Lose";
                        POBAnalytics.LogTimeline("HorseRace-Result", status);

                        if (resolvedCount < totalHorseCount - 1)
                        {
                            return;
                        }
                        POBUtilities.LocalizationUtilities.ShowAlert(finishAlertInfo);
                    }

                    private void UpdateHorseSnapshot(int selectedIndex = -1)
                    {
                        var snapshotList = new List<HorseSnapshot>();

                        foreach (var kvp in rolledGroups)
                        {
                            var selector = kvp.Key;
                            var entry = kvp.Value;

                            int index = Array.IndexOf(selectors, selector);
                            if (index < 0) continue;

                            snapshotList.Add(new HorseSnapshot
                            {
                                index = index,
                                icon = entry.Icon,
                                isPlayerPick = (index == selectedIndex),
                                odds = GetOdds(index)
                            });
                        }

                        HorseRaceManager.RaceSetup(snapshotList);
                    }


                    private IEnumerable<SpecialReward> GrantRewardForPlayer()
                    {
                        var selectedRank = GetFinalRankOfIndex(currentSelectedIndex);
                        if (selectedRank <= 0)
                            return Array.Empty<SpecialReward>();

                        if (rewards == null || rewards.Length == 0)
                        {
                            Debug.LogWarning("[HorseRaceBlock] rewards 未配置，跳过发放奖励。");
                            return Array.Empty<SpecialReward>();
                        }

                        var rewardIndex = Mathf.Clamp(selectedRank - 1, 0, rewards.Length - 1);
                        return rewards[rewardIndex] ?? Array.Empty<SpecialReward>();
                    }

                    private int GetFinalRankOfIndex(int index)
                    {
                        if (index < 0)
                            return -1;

                        var finishIndex = finishOrder.IndexOf(index);
                        if (finishIndex >= 0)
                            return finishIndex + 1;

                        var retireRank = GetRetireRankOfIndex(index);
                        if (retireRank <= 0)
                            return -1;

                        return finishOrder.Count + retireRank;
                    }

                    private int GetRetireRankOfIndex(int index)
                    {
                        if (retireOrder.IndexOf(index) < 0)
                            return -1;

                        var orderedRetires = retireOrder
                            .Select((laneIndex, order) => new
                            {
                                LaneIndex = laneIndex,
                                Order = order,
                                Progress = horseFinalProgress.GetValueOrDefault(laneIndex, 0f)
                            })
                            .OrderByDescending(item => item.Progress)
                            .ThenBy(item => item.Order)
                            .ToList();

                        for (var i = 0; i < orderedRetires.Count; i++)
                        {
                            if (orderedRetires[i].LaneIndex == index)
                                return i + 1;
                        }

                        return -1;
                    }

                    private float CalculateRaceProgress01(Vector3 worldPos)
                    {
                        if (!worldStart || !worldFinish)
                            return 0f;

                        var a = worldStart.position;
                        var ab = worldFinish.position - a;
                        var abSqr = ab.sqrMagnitude;
                        if (abSqr <= Mathf.Epsilon)
                            return 0f;

                        var t = Vector3.Dot(worldPos - a, ab) / abSqr;
                        return Mathf.Clamp01(t);
                    }

                    private string GetHorseName(int index)
                    {
                        var selector = selectors[index];
                        rolledGroups.TryGetValue(selector, out var entry);
                        return entry.HorseName;
                    }

                    private Dictionary<ResourceType, int> CalculatePriceByOdds(float odds)
                    {
                        if (!enableOddsSystem)
                            return basePrice;

                        float scale = maxOdds / Mathf.Max(odds, 0.1f);
                        var result = new Dictionary<ResourceType, int>();

                        foreach (var kvp in basePrice)
                            result[kvp.Key] = Mathf.RoundToInt(kvp.Value * scale);

                        return result;
                    }

                    private void EquipCardsBasedOnOdds()
                    {
                        if (!enableOddsSystem)
                            return;

                        if (resolvedOddsCardGroupsByRank.Count == 0)
                            return;

                        if (spawnedCores.Count == 0)
                            return;

                        var sortedLanes = horseOdds
                            .OrderBy(kv => kv.Value)
                            .Select((kv, idx) => new { LaneIndex = kv.Key, Rank = idx + 1 })
                            .ToList();

                        foreach (var item in sortedLanes)
                        {
                            if (!spawnedCores.TryGetValue(item.LaneIndex, out var core))
                                continue;

                            if (!resolvedOddsCardGroupsByRank.TryGetValue(item.Rank, out var candidateGroups) || candidateGroups.Length == 0)
                                continue;

                            int groupIndex = UnityEngine.Random.Range(0, candidateGroups.Length);
                            var cards = candidateGroups[groupIndex];
                            if (cards == null || cards.Length == 0)
                                continue;

                            foreach (var card in cards)
                            {
                                if (card == null)
                                    continue;

                                SubjectEvent<AddCardEvent, Core, CardMutationContext>.Trigger(core, (CardMutationContext)card);
                            }
                        }
                    }

                    public float GetOdds(int laneIndex)
                    {
                        return horseOdds.GetValueOrDefault(laneIndex, 0f);
                    }

                    public int GetOddsRank(int laneIndex)
                    {
                        if (!horseOdds.ContainsKey(laneIndex))
                            return -1;

                        var sorted = horseOdds.OrderBy(kv => kv.Value).ToList();
                        for (int i = 0; i < sorted.Count; i++)
                        {
                            if (sorted[i].Key == laneIndex)
                                return i + 1;
                        }

                        return -1;
                    }

                    private void ResolveHorseRaceCardIds()
                    {
                        resolvedRandomCards = ResolveCardIds(randomCardIds).ToArray();

                        resolvedOddsCardGroupsByRank.Clear();
                        if (oddsCardIdConfigs == null || oddsCardIdConfigs.Length == 0)
                            return;

                        foreach (var config in oddsCardIdConfigs)
                        {
                            if (config.cardGroups == null || config.cardGroups.Length == 0)
                                continue;

                            var resolvedGroups = new List<CardDataSO[]>();
                            foreach (var group in config.cardGroups)
                            {
                                var resolvedCards = ResolveCardIds(group.cardIds).ToArray();
                                if (resolvedCards.Length > 0)
                                    resolvedGroups.Add(resolvedCards);
                            }

                            if (resolvedGroups.Count <= 0)
                                continue;

                            resolvedOddsCardGroupsByRank[config.rank] = resolvedGroups.ToArray();
                        }
                    }

                    private IEnumerable<CardDataSO> ResolveCardIds(IEnumerable<string> cardIds)
                    {
                        if (cardIds == null)
                            yield break;

                        var registry = ConfigInitSingleton<CardConfig>.Current?.HorseRaceCardData;
                        if (registry == null || registry.Count == 0)
                        {
                            Debug.LogWarning("[HorseRaceBlock] CardConfig is not initialized for horse race cards: " + name, this);
                            yield break;
                        }

                        foreach (var cardId in cardIds)
                        {
                            if (string.IsNullOrWhiteSpace(cardId))
                                continue;

                            if (registry.TryGetValue(cardId, out var card) && card)
                                yield return card;
                            else
                                Debug.LogWarning("[HorseRaceBlock] horse race card id is not registered in CardConfig.HorseRaceCardData: " + cardId, this);
                        }
                    }

                    private void MigrateHorseRaceCardIdsFromLegacyData()
                    {
                        if (!HasConfiguredCardIds(randomCardIds) && randomCard != null && randomCard.Length > 0)
                            randomCardIds = ExtractCardIds(randomCard);

                        if (!HasConfiguredOddsCardIds() && oddsCardConfigs != null && oddsCardConfigs.Length > 0)
                            oddsCardIdConfigs = ExtractOddsCardIdConfigs(oddsCardConfigs);

                        randomCard = Array.Empty<CardDataSO>();
                        oddsCardConfigs = Array.Empty<OddsCardConfig>();
                    }

                    private static string[] ExtractCardIds(IEnumerable<CardDataSO> cards)
                    {
                        if (cards == null)
                            return Array.Empty<string>();

                        var ids = new List<string>();
                        foreach (var card in cards)
                        {
                            if (card && !string.IsNullOrWhiteSpace(card.ID))
                                ids.Add(card.ID);
                        }

                        return ids.Count > 0 ? ids.ToArray() : Array.Empty<string>();
                    }

                    private static OddsCardIdConfig[] ExtractOddsCardIdConfigs(IEnumerable<OddsCardConfig> configs)
                    {
                        var resolvedConfigs = new List<OddsCardIdConfig>();
                        foreach (var config in configs)
                        {
                            var groups = new List<HorseRaceCardGroup>();
                            if (config.cards != null)
                            {
                                foreach (var oldGroup in config.cards)
                                {
                                    var cardIds = ExtractCardIds(oldGroup);
                                    if (cardIds.Length > 0)
                                        groups.Add(new HorseRaceCardGroup { cardIds = cardIds });
                                }
                            }

                            resolvedConfigs.Add(new OddsCardIdConfig
                            {
                                rank = config.rank,
                                cardGroups = groups.ToArray()
                            });
                        }

                        return resolvedConfigs.Count > 0 ? resolvedConfigs.ToArray() : Array.Empty<OddsCardIdConfig>();
                    }

                    private static bool HasConfiguredCardIds(IEnumerable<string> cardIds)
                    {
                        if (cardIds == null)
                            return false;

                        foreach (var cardId in cardIds)
                        {
                            if (!string.IsNullOrWhiteSpace(cardId))
                                return true;
                        }

                        return false;
                    }

                    private bool HasConfiguredOddsCardIds()
                    {
                        if (oddsCardIdConfigs == null || oddsCardIdConfigs.Length == 0)
                            return false;

                        foreach (var config in oddsCardIdConfigs)
                        {
                            if (config.cardGroups == null)
                                continue;

                            foreach (var group in config.cardGroups)
                            {
                                if (HasConfiguredCardIds(group.cardIds))
                                    return true;
                            }
                        }

                        return false;
                    }

                    #if UNITY_EDITOR
                    private static IEnumerable<ValueDropdownItem<string>> GetHorseRaceCardIdOptions()
                    {
                        return DALROVO.POBUtilities.CardIdSelection.GetHorseRaceCardIdDropdownOptions();
                    }
                    #endif
                }
            }
