/*
 * Runs an endless arena: the player starts each wave through a selector, and a coroutine keeps
 * registering enemy spawn batches until the wave's duration has passed and no active entities
 * remain. Then it grants rewards, advances the wave counter and writes a save checkpoint. Wave
 * number, boss and shop flags and the spawn bookkeeping all live on the instance. InitBlock must
 * run first, because it loads or creates the save that sets currentWave. OnDisable undoes what
 * entering set up: coroutines, NPCs, the Core.Enable subscription and the entity cache size.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;
using DALROVO.CoreSystem;
using DALROVO.FSMSystem;
using DALROVO.Item;
using DALROVO.POBUtilities;
using PixelCrushers.DialogueSystem;
using Random = UnityEngine.Random;
using TelnoLio.UI;

namespace DALROVO
{
    /// <summary>
    /// 无尽波次 Block：无限刷怪。重活拆到 EndlessUtilities。
    /// </summary>
    [MovedFrom(true, null, "DALROVO.Runtime", null)]
    public class EndlessBlock : BlockBase
    {
        /// <summary>
        /// Hashed once so that every SetBool call on the animator reuses the same parameter id.
        /// </summary>
        private static readonly int StartWaveBool = Animator.StringToHash("Start");

        /// <summary>
        /// Counts how many entities of each limited spawn type the current batch has picked. Only
        /// types listed in SpawnLimit are tracked.
        /// </summary>
        private readonly Dictionary<EntitySpawnType, int> spawnCountTracker = new Dictionary<EntitySpawnType, int>();
        /// <summary>
        /// Holds one batch of spawn requests keyed by position; a repeated position overwrites the
        /// earlier entry. It is reused and cleared by both RegisterSpawnPoints and HandleBossWave.
        /// </summary>
        private readonly Dictionary<Vector3, EntityNameAndType> registerInfos = new Dictionary<Vector3, EntityNameAndType>();

        [SerializeField] private SelectorPickup waveStartSelector;
        [SerializeField] private GameObject shopNPC;
        [SerializeField] private GameObject exitDoor;
        [SerializeField] private Light mainLight;
        [SerializeField] private Animator anim;
        [SerializeField] private Rect spawnArea;
        [SerializeField] private bool debug;

        private int currentWave;
        private static EndlessConfig endlessConfig => ConfigInitSingleton<EndlessConfig>.Current;
        private static TextConfig textConfig => POBAssets.TextConfig;
        /// <summary>
        /// Wave 0 counts as both a shop and a boss wave, since 0 modulo any period is 0.
        /// </summary>
        private bool isShop => currentWave % endlessConfig.ShopPerWave == 0;
        private bool isBoss => currentWave % endlessConfig.BossPerWave == 0;
        /// <summary>
        /// Boss takes priority over shop when a wave number is a multiple of both periods.
        /// </summary>
        private RoomType roomType => isBoss ? RoomType.Boss : isShop ? RoomType.Shop : RoomType.EndlessRoom;

        // 波次时长随轮数递增：Min + currentWave*Increase，截断到 Max
        private int waveDuration =>
            Mathf.Min(
                endlessConfig.WaveDuration.Min + (currentWave * endlessConfig.WaveDurationIncreasePerWave),
                endlessConfig.WaveDuration.Max);

        protected override void Awake()
        {
            base.Awake();
            InitNPC();
        }

        private void Start()
        {
            // Paired with the unsubscribe in OnDestroy, so the selector starts a wave each time it
            // is picked.
            waveStartSelector.OnSelect += StartWave;
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            if (shopNPC && shopNPC.activeSelf)
            {
                shopNPC.SetActive(false);
            }
            if (exitDoor && exitDoor.activeSelf)
            {
                exitDoor.SetActive(false);
            }
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            // Stopping coroutines here ends any running wave loop and any Clear transition, so
            // neither continues after leaving the block.
            StopAllCoroutines();
            InitNPC();
            EndlessUtilities.InitWave();
            // 取消对 Core.Enable 的订阅，避免离开 Endless 后回调到已失效的实例
            if (PersistentSingleton<Player>.Instance?.Core != null)
            {
                PersistentSingleton<Player>.Instance.Core.Enable -= OnPlayerCoreEnabled;
            }
            // 离开 Endless 时还原普通 Block 的缓存上限
            ((AddressableLRUCache<EntityBase>)EntityUtility.Cache).SetMaxCacheSize(ConfigLoadSingleton<LoadAssets>.Current.EntityCacheSize);
        }

        private void OnDestroy()
        {
            waveStartSelector.OnSelect -= StartWave;
        }

        private void FixedUpdate()
        {
            // Keeps the main light's x equal to the player's x while leaving its y and z fixed.
            Vector3 pos = mainLight.transform.position;
            pos.x = PersistentSingleton<Player>.Instance.transform.position.x;
            mainLight.transform.position = pos;
        }

        public override void InitBlock()
        {
            base.InitBlock();
            // 进入 Endless 期间用大缓存上限避免反复卸载。
            ((AddressableLRUCache<EntityBase>)EntityUtility.Cache).SetMaxCacheSize(ConfigLoadSingleton<LoadAssets>.Current.EndlessEntityCacheSize);
            anim.SetBool(StartWaveBool, true);
            currentWave = InitEndlessSave();
            // Runs after currentWave is set, because roomType is derived from it.
            PersistentSingleton<POBSceneManager>.Instance.SetRoomType(roomType);
            waveStartSelector.gameObject.SetActive(true);

            InitNPC();
            // Called after InitNPC has hidden the shop NPC, so CheckNPC starts from a hidden state
            // for the loaded wave.
            EndlessUtilities.CheckNPC(currentWave, isShop, shopNPC);

            if (exitDoor)
            {
                exitDoor.SetActive(true);
            }
        }

        private int InitEndlessSave()
        {
            // A loaded save resumes at its stored wave and restores the inventory. Otherwise a
            // fresh save is created from the current seed.
            if (EndlessUtilities.TryLoadEndlessSave())
            {
                currentWave = EndlessUtilities.CurrentEndlessSave.currentWave;
                PersistentSingleton<POBSceneManager>.Instance.EndlessWaveEnd(currentWave, roomType, false, false, true);
                RestoreOrDeferEndless();
                return currentWave;
            }

            EndlessUtilities.CreateNewEndlessSave(POBSceneManager.CurrentSeed);
            currentWave = EndlessUtilities.CurrentEndlessSave.currentWave;
            // 新一局 Endless 先清掉上一次 run 的 run-scoped 资源，再把初始装备写进存档。
            ClearRunScopedResources();
            SnapshotInitialLoadout();
            return currentWave;
        }

        private void RestoreOrDeferEndless()
        {
            // When the player has no Core, the inventory is neither restored nor deferred.
            Core core = PersistentSingleton<Player>.Instance.Core;
            // Core 已启用则立即恢复；否则订阅 Core.Enable 延后恢复。
            if (core != null && core.gameObject.activeInHierarchy)
            {
                EndlessUtilities.RestoreEndlessInventory(core);
            }
            else if (core != null)
            {
                core.Enable += OnPlayerCoreEnabled;
            }
        }

        private void OnPlayerCoreEnabled()
        {
            // Unsubscribes before restoring, so the handler runs at most once per subscription.
            PersistentSingleton<Player>.Instance.Core.Enable -= OnPlayerCoreEnabled;
            EndlessUtilities.RestoreEndlessInventory(PersistentSingleton<Player>.Instance.Core);
        }

        /// <summary>清掉玩家 run-scoped 资源，作为新一局 Endless 的起点。</summary>
        private static void ClearRunScopedResources()
        {
            Core core = PersistentSingleton<Player>.Instance.Core;
            if (core == null) return;
            PlayerInventory inventory = core.GetCoreComponent<PlayerInventory>();
            if (inventory == null) return;
            // Keeps only run-scoped entries with a positive amount. A player holding none of them
            // triggers no decrease event.
            Dictionary<ResourceType, int> runScoped =
                inventory.ResourceInventory.CurrentResources
                    .Where(kvp => kvp.Key.IsRunScoped() && kvp.Value > 0)
                    .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
            if (runScoped.Count > 0)
            {
                SubjectFuncEvent<DecreaseResourceEvent, Core, Dictionary<ResourceType, int>, bool>.Trigger(core, runScoped);
            }
        }

        /// <summary>Core 已启用时把当前装备快照写进 Endless 存档。</summary>
        private static void SnapshotInitialLoadout()
        {
            Core core = PersistentSingleton<Player>.Instance.Core;
            // When the Core is inactive, no initial snapshot is written.
            if (core != null && core.gameObject.activeInHierarchy)
            {
                EndlessUtilities.ForceSnapshotSave(core);
            }
        }

        private void StartWave(SelectorPickup obj)
        {
            // Clear(true) runs alongside SpawnWaveCoroutine. It later calls SyncWaveStart, one
            // frame after its half-wait.
            StartCoroutine(Clear(true));
            EndlessUtilities.InitWave();
            waveStartSelector.gameObject.SetActive(false);
            InitNPC();
            StartCoroutine(SpawnWaveCoroutine());
        }

        private void InitNPC()
        {
            if (shopNPC.activeSelf)
            {
                shopNPC.gameObject.SetActive(false);
            }
            if (exitDoor && exitDoor.activeSelf)
            {
                exitDoor.SetActive(false);
            }
        }

        // 按波次已过时间比例插值的批量刷怪。
        private void RegisterSpawnPoints(float timeElapsed, MinMaxInt range)
        {
            // Both collections are reset on every call, so spawn limits apply per batch and not
            // per wave.
            registerInfos.Clear();
            spawnCountTracker.Clear();
            foreach (EntitySpawnType sType in endlessConfig.SpawnLimit.Keys)
            {
                spawnCountTracker.TryAdd(sType, 0);
            }

            List<EntityNameAndType> enableEntities = new List<EntityNameAndType>();
            foreach (KeyValuePair<int, List<EntityNameAndType>> wave in endlessConfig.WaveUnlockNameConfig)
            {
                if (wave.Key <= currentWave)
                {
                    enableEntities.AddRange(wave.Value);
                }
            }

            // 波次进度越靠前刷得越少
            int n = (int)Mathf.Lerp(range.Min, range.Max, timeElapsed / waveDuration);
            // Unity's integer Random.Range excludes its max, so +1 lets n itself be drawn.
            // Example: range 2..6 at half the wave gives n = 4, and num is 2, 3 or 4.
            int num = Random.Range(range.Min, n + 1);

            // Positions are drawn up front. Two equal positions collapse into one entry of
            // registerInfos.
            foreach (Vector2 spawnPosition in Enumerable.Range(0, num).Select(_ => EndlessUtilities.GetRandomPositionInRect(spawnArea)).ToList())
            {
                // An entity stays eligible when its type has no limit, or when that type's count
                // is still below the limit.
                List<EntityNameAndType> availableEntities = enableEntities.Where(entity =>
                        !endlessConfig.SpawnLimit.ContainsKey(entity.SpawnType) || spawnCountTracker[entity.SpawnType] < endlessConfig.SpawnLimit[entity.SpawnType])
                    .ToList();
                if (availableEntities.Count == 0) continue;
                // Selection is weighted by SpawnWeight for the entity's type and drawn from the
                // endless RNG.
                var selectedEntity = RandomHelper.SelectRandom(availableEntities, entity => endlessConfig.SpawnWeight[entity.SpawnType], RngUtility.EndlessRng);
                registerInfos[spawnPosition] = selectedEntity;
                if (endlessConfig.SpawnLimit.ContainsKey(selectedEntity.SpawnType))
                {
                    spawnCountTracker[selectedEntity.SpawnType]++;
                }
            }

            // Passes the unlocked list along with the batch.
            EndlessUtilities.SetRegisterInfos(registerInfos, EntityType.Enemy, enableEntities);
        }

        /// <summary>
        /// Boss 波：按序号注册主 Boss，再按额外数量注册额外 Boss。
        /// </summary>
        private void HandleBossWave()
        {
            if (!isBoss) return;
            registerInfos.Clear();

            // Counts boss waves from zero: with BossPerWave 5, wave 10 gives ordinal 1. Wave 0
            // would give -1, so it is clamped to 0.
            int bossOrdinal = currentWave / endlessConfig.BossPerWave - 1;
            if (bossOrdinal < 0) bossOrdinal = 0;
            int chain = POBUtilities.EndlessSystemSwitch.UseNewSystem
                ? 0
                : bossOrdinal / endlessConfig.ExtraBossPerBossWave;
            int pickLimit = bossOrdinal + chain;
            // In the old system, wave 15 with BossPerWave 5 and ExtraBossPerBossWave 2 gives
            // ordinal 2, chain 1, pickLimit 3 and one extra boss.
            int bossCount = POBUtilities.EndlessSystemSwitch.UseNewSystem
                ? EndlessCycleTracker.GetExtraBossCount()
                : (currentWave / endlessConfig.BossPerWave - 1) / endlessConfig.ExtraBossPerBossWave;

            // 主 Boss
            Vector2 bossPosition = EndlessUtilities.GetRandomPositionInRect(spawnArea);
            EntityNameAndType mainBoss = PickBossByOrdinalOrRandom(pickLimit, endlessConfig.BossNameConfig, RngUtility.EndlessRng);
            // A config with no named boss yields the default value, and the whole boss wave is
            // skipped.
            if (string.IsNullOrEmpty(mainBoss.Name))
            {
                Debug.LogWarning("Boss name is empty.");
                return;
            }
            registerInfos[bossPosition] = new EntityNameAndType(mainBoss.Name, mainBoss.SpawnType, EntityHudMode.Auto);

            // 额外 Boss
            if (bossCount > 0)
            {
                // The main boss's name is excluded, so extras differ from it while the pool
                // allows.
                List<EntityNameAndType> extraBosses = PickExtraBossesWithinUnlocked(
                    pickLimit,
                    endlessConfig.BossNameConfig,
                    RngUtility.EndlessRng,
                    new HashSet<string> { mainBoss.Name },
                    bossCount);

                foreach (EntityNameAndType extraBoss in extraBosses)
                {
                    Vector2 extraPosition = EndlessUtilities.GetRandomPositionInRect(spawnArea);
                    registerInfos[extraPosition] = new EntityNameAndType(extraBoss.Name, extraBoss.SpawnType, EntityHudMode.LocalStatsBar);
                }
            }

            EndlessUtilities.SetRegisterInfos(registerInfos, EntityType.BossEnemy, null);
        }

        /// <summary>
        /// 从 BossNameConfig[0..bossOrdinal] 中挑出未被选过的额外 Boss；
        /// 该范围挑尽后从全部 Boss 里挑未选过的，再不行允许重复。
        /// </summary>
        private static List<EntityNameAndType> PickExtraBossesWithinUnlocked(
            int bossOrdinal, List<EntityNameAndType> list, System.Random rng, HashSet<string> excludeNames, int count)
        {
            // Entries with an empty name are ignored throughout. A count of zero or less returns
            // an empty list.
            List<EntityNameAndType> named =
                list.Where(e => !string.IsNullOrEmpty(e.Name)).ToList();
            if (named.Count == 0 || count <= 0)
            {
                return new List<EntityNameAndType>(0);
            }

            // Only the first bossOrdinal+1 named bosses count as unlocked, capped at the list
            // size.
            int endExclusive = Math.Min(bossOrdinal + 1, named.Count);
            List<EntityNameAndType> unlocked =
                named.Take(endExclusive).Where(e => !excludeNames.Contains(e.Name)).ToList();
            List<EntityNameAndType> results = new List<EntityNameAndType>(count);

            for (int i = 0; i < count; i++)
            {
                if (unlocked.Count > 0)
                {
                    // Each pick is removed from unlocked and added to excludeNames, which is the
                    // caller's set and is changed in place.
                    int idx = rng.Next(unlocked.Count);
                    EntityNameAndType cand = unlocked[idx];
                    results.Add(cand);
                    excludeNames.Add(cand.Name);
                    unlocked.RemoveAt(idx);
                    continue;
                }

                // Boss 池尽：退回从全部 named 里挑一个尚未选中的；再不行允许重复。
                List<EntityNameAndType> any =
                    named.Where(e => !excludeNames.Contains(e.Name)).ToList();
                // Every named boss has already been picked, so the full named list is used and
                // repeats become possible.
                if (any.Count == 0)
                {
                    any = named;
                    Debug.LogWarning($"[Endless][Boss] Extra boss pool exhausted, allowing duplicate. bossOrdinal={bossOrdinal}, count={count}");
                }
                int idx2 = rng.Next(any.Count);
                EntityNameAndType cand2 = any[idx2];
                results.Add(cand2);
                excludeNames.Add(cand2.Name);
            }

            return results;
        }

        private static EntityNameAndType PickBossByOrdinalOrRandom(int bossOrdinal, List<EntityNameAndType> list, System.Random rng)
        {
            // With an ordinal inside the named list the pick is deterministic. Beyond it, each
            // named boss has equal weight.
            List<EntityNameAndType> named = list.Where(e => !string.IsNullOrEmpty(e.Name)).ToList();
            if (named.Count == 0) return default;
            if (bossOrdinal < named.Count) return named[bossOrdinal];
            return RandomHelper.SelectRandom(named, _ => 1f, rng);
        }

        private IEnumerator SpawnWaveCoroutine()
        {
            // The pre-wave delay runs on the encounter clock, not on Unity's scaled time.
            yield return GameplayClockBinding.WaitForSeconds(EncounterClock, endlessConfig.WaitTimePerWave);
            POBAlert.Show($"{LocalizationUtilities.GetText(textConfig.UIContent, "Endless")}: {StringUtilities.StringColor(currentWave.ToString(), textConfig.IDColor)}");

            HandleBossWave();

            // Negative start times let the first cooldown checks pass as soon as EncounterNow is
            // at least zero.
            float lastImmediateSpawnTime = -endlessConfig.LowEnemyCooldown;
            float lastSpawnTime = -endlessConfig.InitialSpawnInterval;

            // waveDuration is read again on each loop pass, but currentWave does not change during
            // the loop.
            float waveEndTime = EncounterNow + waveDuration;
            while (EncounterNow < waveEndTime)
            {
                // Equals the time since the loop started. The spawn interval shrinks linearly from
                // InitialSpawnInterval to MinSpawnInterval over the wave.
                float timeElapsed = waveDuration - (waveEndTime - EncounterNow);
                float spawnInterval = Mathf.Lerp(endlessConfig.InitialSpawnInterval, endlessConfig.MinSpawnInterval, timeElapsed / waveDuration);
                int enemyCount = EndlessUtilities.ActiveEntities();

                // The low-enemy refill is checked first and uses its own cooldown and range. The
                // regular batch runs only when that refill does not fire.
                if (enemyCount < endlessConfig.LowEnemyThreshold && EncounterNow - lastImmediateSpawnTime >= endlessConfig.LowEnemyCooldown)
                {
                    RegisterSpawnPoints(timeElapsed, endlessConfig.LowEnemySpawnRange);
                    lastImmediateSpawnTime = EncounterNow;
                }
                else if (enemyCount < endlessConfig.MaxEnemiesPerWave && EncounterNow - lastSpawnTime >= spawnInterval)
                {
                    RegisterSpawnPoints(timeElapsed, endlessConfig.SpawnRange);
                    lastSpawnTime = EncounterNow;
                }
                // Polls at most every 0.1 seconds, so cooldowns are checked finer than long spawn
                // intervals.
                yield return GameplayClockBinding.WaitForSeconds(EncounterClock, Mathf.Min(spawnInterval, 0.1f));
            }

            // The wave ends only after the timer expires and every active entity is gone.
            while (EndlessUtilities.ActiveEntities() > 0)
            {
                yield return null;
            }

            // End rewards come first, then half of WaitTimePerWave, then the next wave is
            // prepared.
            HandleBeforeEndWave();
            yield return GameplayClockBinding.WaitForSeconds(EncounterClock, endlessConfig.WaitTimePerWave / 2);
            HandleAfterWaveEnd();
        }

        protected override void HandleCoreDisable(Core core)
        {
            // Outside play mode nothing runs, not even the base handling.
            if (!Application.isPlaying) return;

            EndlessKillDiagnostics.MeasureEntityDisable(() => base.HandleCoreDisable(core));
            EndlessKillDiagnostics.MeasureUpdateEntity(() => EndlessUtilities.UpdateEntity(core));

            // Rewards apply only to BaseEntityData, with a VetorPerKill entry for its spawn type,
            // while the player object is active.
            if (core.EntityData is not BaseEntityData entityData) return;
            EndlessKillDiagnostics.MeasureReward(() =>
            {
                if (!endlessConfig.VetorPerKill.TryGetValue(entityData.SpawnType, out Dictionary<ResourceType, int> resources)) return;
                if (!PersistentSingleton<Player>.Instance.gameObject.activeInHierarchy) return;
                EndlessUtilities.AccumulateMetaRewards(resources);
                // run-scoped 资源直接加到玩家背包
                Dictionary<ResourceType, int> runScoped = EndlessUtilities.FilterRunScopedRewards(resources);
                if (runScoped.Count > 0)
                {
                    SubjectEvent<IncreaseResourceEvent, Core, Dictionary<ResourceType, int>>.Trigger(
                        PersistentSingleton<Player>.Instance.Core, runScoped);
                }
            });
        }


        private void HandleBeforeEndWave()
        {
            // Starts the exit transition without SyncWaveStart, because start is false.
            StartCoroutine(Clear(false));
            POBAlert.Show($"{LocalizationUtilities.GetText(textConfig.UIContent, "Endless")}: {StringUtilities.StringColor(currentWave.ToString(), textConfig.IDColor)} {LocalizationUtilities.GetText(textConfig.UIContent, "Finish")}");
            // Every resource is accumulated as meta reward, and only the run-scoped part is also
            // added to the inventory. With MetaRewardPeriod 5, waves 5, 10 and so on also add
            // MetaRewardPerPeriod.
            Dictionary<ResourceType, int> resources = endlessConfig.CalculateResources(currentWave, endlessConfig.BaseResourcePerWave, endlessConfig.IncreaseResourcePerWave);
            PersistentSingleton<Player>.Instance.Stats.GetModResource(resources);
            EndlessUtilities.AccumulateMetaRewards(resources);
            Dictionary<ResourceType, int> runScoped = EndlessUtilities.FilterRunScopedRewards(resources);
            if (runScoped.Count > 0)
            {
                SubjectEvent<IncreaseResourceEvent, Core, Dictionary<ResourceType, int>>.Trigger(
                    PersistentSingleton<Player>.Instance.Core, runScoped);
            }
            // A period of zero or less disables the periodic meta reward and also avoids a modulo
            // by zero.
            if (endlessConfig.MetaRewardPeriod > 0 && currentWave % endlessConfig.MetaRewardPeriod == 0 && endlessConfig.MetaRewardPerPeriod.Count > 0)
            {
                EndlessUtilities.AccumulateMetaRewards(endlessConfig.MetaRewardPerPeriod);
            }
        }

        private void HandleAfterWaveEnd()
        {
            waveStartSelector.gameObject.SetActive(true);
            // The wave is incremented first, so the sync, the shop check and the checkpoint all
            // use the upcoming wave number.
            currentWave++;
            EndlessUtilities.SyncWaveEnd(currentWave, roomType, true, false);
            EndlessUtilities.CheckNPC(currentWave, isShop, shopNPC);
            if (exitDoor)
            {
                exitDoor.SetActive(true);
            }

            // 每完成一波写存档
            EndlessUtilities.SaveWaveCheckpoint(PersistentSingleton<Player>.Instance.Core, currentWave);
            PersistentSingleton<POBSceneManager>.Instance.FireAfterEnterRoom();
        }

        #region 传送
        /// <summary>
        /// Lowers the Start animator flag, waits half of WaitTimePerWave, raises it again and exits
        /// the room with the player.
        /// </summary>
        private IEnumerator Clear(bool start)
        {
            anim.SetBool(StartWaveBool, false);
            yield return GameplayClockBinding.WaitForSeconds(EncounterClock, endlessConfig.WaitTimePerWave / 2);
            anim.SetBool(StartWaveBool, true);
            PersistentSingleton<POBSceneManager>.Instance.ExitWithPlayer();
            PersistentSingleton<POBSceneManager>.Instance.ExitRoom();

            yield return null;
            // Runs one frame after the exit calls. At wave start it syncs the current wave.
            if (start)
            {
                EndlessUtilities.SyncWaveStart(currentWave);
            }
        }
        #endregion


        #region 特殊处理

        internal void ChangeWave(int wave = -1)
        {
            // Stops the running wave loop, then runs the end-of-wave sequence at once. A wave of
            // zero or less keeps currentWave before it increments.
            StopAllCoroutines();
            if (wave > 0)
            {
                currentWave = wave;
            }
            HandleBeforeEndWave();
            EndlessUtilities.ForceEndWave();
            HandleAfterWaveEnd();
        }
        #endregion

        #region Gizmos
        protected override void OnDrawGizmosSelected()
        {
            base.OnDrawGizmosSelected();
            Gizmos.color = Color.blue;
            // Draws the spawn rect in the XY plane with zero depth.
            Vector3 center = new Vector3(spawnArea.center.x, spawnArea.center.y, 0);
            Vector3 size = new Vector3(spawnArea.width, spawnArea.height, 0);
            Gizmos.DrawWireCube(center, size);
            if (!Application.isPlaying)
            {
                return;
            }
            Gizmos.color = Color.red;
            // In play mode, each configured random item position gets a red box the size of the
            // spawn area.
            foreach (RandomItem spawnPosition in endlessConfig.RandomItem)
            {
                Gizmos.DrawWireCube(spawnPosition.Position, size);
            }
        }
        #endregion
    }
}
