/*
 * Runs a boss room on top of BlockBase. RegisterEntities picks the boss group (the extra-boss
 * group when that difficulty is on), and entering the room spawns bosses asynchronously, either
 * from the weekly tower slot layout or as endless extra bosses followed by the main boss. The
 * first core reported as main boss is subscribed for phase changes, which swap originalScene for
 * phaseScene, rotate the skybox and change music once per enable. Music moves from intro on enable
 * to battle on entry, transition on phase change and outro on finish. On battle finish, runs other
 * than weekly tower runs unlock weapons whose IDs are loaded asynchronously; the legacy weapon
 * field is migrated to IDs whenever the object is validated or deserialized.
 */
using System.Collections;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;
using System.Linq;
using DALROVO.AssetsSystem;
using DALROVO.CoreSystem;
using Sirenix.OdinInspector;
using DALROVO.FSMSystem;
using DALROVO.POBUtilities;
using DALROVO.Weapons;

namespace DALROVO
{
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class BossBlock : BlockBase
    {
        private BattleConfig battleConfig => ConfigInitSingleton<BattleConfig>.Current;

        [SerializeField] AudioReference introReference, introLoopReference, battleStartReference, battleLoopReference, outroReference, outroLoopReference, transitionLoopReference;

        // unlockWeapons（WeaponDataSO[] SO 引用）已被 unlockWeaponIds（string[]）替代。
        // 保留旧 SO[] 字段以支持旧 prefab/scene 的 serialized 数据平滑迁移：
        // OnAfterDeserialize 把非空 SO[] 转换为 string[] 并清空 SO[]。
        // 不要在新代码处读取或写入 unlockWeapons。
        [SerializeField]
        [SearchableString(nameof(GetUnlockWeaponIdOptions))]
        string[] unlockWeaponIds = System.Array.Empty<string>();

        [SerializeField, HideInInspector] WeaponDataSO[] unlockWeapons = System.Array.Empty<WeaponDataSO>();

        /// <summary>
        /// Used instead of entitiesGroup when the ExtraBoss difficulty setting is on and this is
        /// assigned.
        /// </summary>
        [SerializeField] Transform extraEntitiesGroup;
        [SerializeField] GameObject originalScene, phaseScene;
        [SerializeField] bool skyboxRotateOnPhaseChange;
        /// <summary>
        /// Passed to RotateSkybox on the first phase change.
        /// </summary>
        [SerializeField] float fastDuration = 5f, slowDuration = 60f;

        /// <summary>
        /// Remembered so the next RegisterEntities can unregister it.
        /// </summary>
        Transform registeredBossGroup;
        Core mainBossCore;
        /// <summary>
        /// Limits the scene swap to one per enable, while analytics still record every phase event.
        /// </summary>
        bool hasPhaseChanged;

        private void OnValidate()
        {
            MigrateUnlockWeaponIdsFromLegacyData();
        }

        protected override void OnAfterDeserialize()
        {
            // Base deserialization runs first so the migration sees both arrays filled.
            base.OnAfterDeserialize();
            MigrateUnlockWeaponIdsFromLegacyData();
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            AudioManager.Instance.PlayMusic(introReference, introLoopReference);
            // Per-enable state resets; the scene objects go back to their first-phase look.
            mainBossCore = null;
            hasPhaseChanged = false;

            if (originalScene) originalScene.SetActive(true);
            if (phaseScene) phaseScene.SetActive(false);
        }

        protected override void OnDisable()
        {
            POBRunAnalyticsTracker.EndBossEncounter("left");
            base.OnDisable();

            // Unregistered only if a main boss was found, matching SubscribeToMainBoss.
            if (mainBossCore)
                SubjectEvent<PhaseChangeEvent, Core>.Unregister(mainBossCore, HandlePhaseChange);

            if (originalScene) originalScene.SetActive(true);
            if (phaseScene) phaseScene.SetActive(false);

            if (skyboxRotateOnPhaseChange)
                EffectManager.Instance.StopRotateSkybox();
        }

        protected override void RegisterEntities()
        {
            if (entitiesGroup)
            {
                // The base registration is undone first; then a different previously registered
                // group is undone, so at most one boss group stays registered.
                BattleManager.UnRegisterSpawnPoints(entitiesGroup);
            }

            if (registeredBossGroup && registeredBossGroup != entitiesGroup)
            {
                BattleManager.UnRegisterSpawnPoints(registeredBossGroup);
            }

            if (WeeklyTowerChallengeRuntime.IsWeeklyTowerRun)
            {
                // Weekly runs record the group but do not register it; SpawnWeeklyTowerEntities
                // gets it directly on entry.
                registeredBossGroup = entitiesGroup;
                return;
            }

            registeredBossGroup = ConfigInitSingleton<DifficultySettingsConfig>.Current.ExtraBoss && extraEntitiesGroup ? extraEntitiesGroup : entitiesGroup;
            if (registeredBossGroup)
            {
                BattleManager.RegisterSpawnPoints(registeredBossGroup);
            }
        }

        protected override void OnTriggerEnter2D(Collider2D collision)
        {
            base.OnTriggerEnter2D(collision);

            Transform boss = registeredBossGroup ? registeredBossGroup : entitiesGroup;
            if (!boss)
            {
                Debug.LogWarning("[BossBlock] 无可用 boss 组，跳过生成");
                return;
            }

            if (WeeklyTowerChallengeRuntime.IsWeeklyTowerRun)
            {
                // Not awaited, so this method returns and the battle music starts before any boss
                // exists.
                SpawnWeeklyTowerBossesAsync(boss).Forget();
            }
            else
            {
                SpawnBossesSequentiallyAsync(boss).Forget();
            }
            AudioManager.Instance.PlayMusic(battleStartReference, battleLoopReference);
        }

        private async UniTask SpawnWeeklyTowerBossesAsync(Transform boss)
        {
            var slot = WeeklyTowerChallengeRuntime.CurrentSlot;
            var spawnPoint = POBSceneManager.CurrentRoom ? POBSceneManager.CurrentRoom.transform : null;
            var spawnedMainBoss = await BattleManager.SpawnWeeklyTowerEntities(
                boss,
                spawnPoint,
                slot?.SpawnArea ?? default,
                slot?.EntitySpawns,
                slot?.SpawnLayoutSeed ?? 0,
                slot?.SpawnLayoutVersion ?? 0);
            // The boss count is the slot's entity spawn count, or 0 without a slot.
            SubscribeToMainBoss(spawnedMainBoss, slot?.EntitySpawns?.Count ?? 0);
        }

        private async UniTask SpawnBossesSequentiallyAsync(Transform boss)
        {
            // Each extra boss is offset further from the first spawn position: with 2 extras and
            // the default offset of 1.5, the offsets are 1.5 and 3.0, and the reported count is 3.
            int extraBosses = EndlessCycleTracker.GetExtraBossCount();

            for (int i = 0; i < extraBosses; i++)
            {
                var first = default(Vector3);
                var opts = BattleManager.TryGetFirstRegisteredSpawnPosition(boss, out first) ? first : boss.position;
                var pos = EnemySpawnPoint.FindSafeOffset(opts, (ConfigInitSingleton<EndlessConfig>.Current != null ? ConfigInitSingleton<EndlessConfig>.Current.ExtraSpawnOffset : 1.5f) * (i + 1), 8);
                // Spawns are awaited one at a time, so extra bosses exist before the main boss
                // spawns.
                await BattleManager.SpawnRegisteredEntities(boss, EntityType.Enemy, false, false, pos, EntityHudMode.LocalStatsBar, null, true);
            }

            Core spawnedMainBoss = null;
            await BattleManager.SpawnRegisteredEntities(boss, EntityType.Enemy, false, true, null, EntityHudMode.Auto, core =>
            {
                // The callback may run for several cores; only the first becomes the main boss.
                if (spawnedMainBoss is null) spawnedMainBoss = core;
            }, true);

            SubscribeToMainBoss(spawnedMainBoss, extraBosses + 1);
        }

        private void SubscribeToMainBoss(Core bossCore, int bossCount)
        {
            // Without a core there is no phase handling and no BeginBossEncounter call.
            if (!bossCore)
            {
                Debug.LogWarning("[BossBlock] 主 boss Core 未找到，场景变化将不会触发");
                return;
            }

            mainBossCore = bossCore;
            SubjectEvent<PhaseChangeEvent, Core>.Register(mainBossCore, HandlePhaseChange);
            POBRunAnalyticsTracker.BeginBossEncounter(mainBossCore.GetId(), bossCount);
        }

        private void HandlePhaseChange()
        {
            // The phase is recorded on every event, before the one-time guard below.
            var bossEntity = mainBossCore && mainBossCore.Root ? mainBossCore.Root.GetComponent<EntityBase>() : null;
            POBRunAnalyticsTracker.RecordBossPhase(bossEntity?.CurrentPhase ?? 0);
            if (hasPhaseChanged) return;

            hasPhaseChanged = true;

            if (skyboxRotateOnPhaseChange)
                EffectManager.Instance.RotateSkybox(fastDuration, slowDuration);

            if (phaseScene) phaseScene.SetActive(true);
            if (originalScene) originalScene.SetActive(false);

            AudioManager.Instance.PlayMusic(transitionLoopReference);
        }

        protected override async void HandleBattleFinish()
        {
            // Captured before any await, so later changes during this handler do not affect it.
            bool weeklyRun = WeeklyTowerChallengeRuntime.IsWeeklyTowerRun;

            POBRunAnalyticsTracker.EndBossEncounter("killed");
            base.HandleBattleFinish();

            AudioManager.Instance.PlayMusic(outroReference, outroLoopReference);
            // A weekly run reports failure, so extraRewards are skipped, and end = false leaves
            // the forced end to the caller.
            EndBattle(!weeklyRun, false, false);

            if (weeklyRun) return;

            if (Player.Instance.gameObject.activeSelf)
            {
                // Health at 1 or less when the boss falls grants the achievement.
                if (Player.Instance.Stats.Health.CurrentValue <= 1)
                {
                    POBAchievements.TriggerCanonical("ACH_1HPBATTLE_0");
                }
                // The unlock happens only after every ID has loaded, possibly several frames
                // later.
                WeaponCollectionPanel.UnlockWeapons(await ResolveUnlockWeaponsAsync());
            }
        }

        protected override void OnPreload()
        {
            introReference.PreLoadMusic();
            outroReference.PreLoadMusic();
            battleStartReference.PreLoadMusic();
            transitionLoopReference.PreLoadMusic();
        }

        private async UniTask<WeaponDataSO[]> ResolveUnlockWeaponsAsync()
        {
            if (unlockWeaponIds == null || unlockWeaponIds.Length == 0)
            {
                return System.Array.Empty<WeaponDataSO>();
            }

            var resolvedWeapons = new System.Collections.Generic.List<WeaponDataSO>(unlockWeaponIds.Length);
            foreach (var weaponId in unlockWeaponIds)
            {
                // Blank IDs are skipped; unknown IDs are logged and dropped, and loads run one at
                // a time in array order.
                if (string.IsNullOrWhiteSpace(weaponId))
                    continue;

                var weapon = await WeaponDataProvider.LoadWeaponAsync(weaponId);
                if (weapon)
                {
                    resolvedWeapons.Add(weapon);
                }
                else
                {
                    Debug.LogWarning($"[BossBlock] unlockWeaponId is not registered in WeaponCatalog: {weaponId}", this);
                }
            }

            return resolvedWeapons.Count > 0 ? resolvedWeapons.ToArray() : System.Array.Empty<WeaponDataSO>();
        }

        private void MigrateUnlockWeaponIdsFromLegacyData()
        {
            // Any non-blank ID wins: the legacy array is just cleared. Otherwise IDs of non-null
            // legacy weapons are copied, e.g. IDs empty with legacy [A, null] gives [A.ID].
            if (HasConfiguredUnlockWeaponIds())
            {
                unlockWeapons = System.Array.Empty<WeaponDataSO>();
                return;
            }

            if (unlockWeapons == null || unlockWeapons.Length == 0)
            {
                return;
            }

            var migratedIds = new System.Collections.Generic.List<string>(unlockWeapons.Length);
            foreach (var weapon in unlockWeapons)
            {
                if (weapon && !string.IsNullOrWhiteSpace(weapon.ID))
                {
                    migratedIds.Add(weapon.ID);
                }
            }

            if (migratedIds.Count > 0)
            {
                unlockWeaponIds = migratedIds.ToArray();
            }

            // Cleared even when nothing migrated, leaving unlockWeaponIds unchanged.
            unlockWeapons = System.Array.Empty<WeaponDataSO>();
        }

        private bool HasConfiguredUnlockWeaponIds()
        {
            // An all-blank array such as ["", " "] counts as unconfigured, so legacy data may
            // replace it.
            if (unlockWeaponIds == null || unlockWeaponIds.Length == 0)
                return false;

            foreach (var weaponId in unlockWeaponIds)
            {
                if (!string.IsNullOrWhiteSpace(weaponId))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Named by the SearchableString attribute to fill the inspector dropdown.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<ValueDropdownItem<string>> GetUnlockWeaponIdOptions()
        {
            return WeaponIdSelection.GetWeaponIdDropdownOptions();
        }
    }
}
