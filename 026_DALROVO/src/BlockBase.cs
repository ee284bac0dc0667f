/*
 * Runs one room block: its trigger area is a PolygonCollider2D built from boundarySettings, and
 * InitBlock chooses and registers the enemy group for this room. InitGroup keeps the BlockBattles
 * whose turn window contains the current room count and picks one by weighted random. When a
 * collider enters the trigger, the block switches to the sub camera, shows the air platform,
 * disables its trigger and plays its music. A battle-finish event hides the platform and restores
 * the main camera. EndBattle waits one frame, then spawns rewards, shows an alert and force-ends
 * the battle as its flags ask.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;
using System.Linq;
using DALROVO.AssetsSystem;
using DALROVO.CoreSystem;
using Sirenix.OdinInspector;

namespace DALROVO
{
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class BlockBase : SerializedMonoBehaviour, IRoomBlock
    {
        /// <summary>
        /// Spawned only when EndBattle reports success.
        /// </summary>
        [SerializeField] List<SpecialReward> extraRewards;
        [SerializeField] GameObject airPlatform;
        [SerializeField] protected Transform entitiesGroup;
        /// <summary>
        /// Supplies the polygon for the trigger collider and the gizmo; SetAsConfinerOnEnter gates
        /// both camera switches.
        /// </summary>
        [SerializeField] BoundrySettings boundarySettings;

        public List<BlockBattle> BlockBattles;
        [SerializeField] AudioReference musicReference;

        /// <summary>
        /// Set from the BlockBattle whose prefab matches the chosen entitiesGroup.
        /// </summary>
        protected bool hasStartEnemy = false;
        protected bool hasEnterEnemy = false;
        protected bool startBattle;
        /// <summary>
        /// Reused buffer, cleared at each InitGroup before refilling.
        /// </summary>
        protected readonly List<ChanceObject> spawnableBattles = new List<ChanceObject>();
        /// <summary>
        /// Subclasses may override this; EncounterNow and EncounterDeltaTime both read through it.
        /// </summary>
        protected virtual IGameplayClock EncounterClock => GameplayClock.For(TimeDomain.Environment);
        protected float EncounterNow => EncounterClock.Now;
        protected float EncounterDeltaTime => EncounterClock.DeltaTime;
        static DialogueConfig dialogueConfig => ConfigInitSingleton<DialogueConfig>.Current;

        public Transform BlockTransform => transform;
        public GameObject BlockGameObject => gameObject;
        public virtual bool IsRandomBattleCandidate => false;

        protected virtual void Awake()
        {
            gameObject.layer = LayerMask.NameToLayer("Interactable");
            InitBoundary();
        }

        PolygonCollider2D coll;
        private void InitBoundary()
        {
            // Reuses an existing collider if present; only path 0 is replaced, so any further
            // paths on it stay.
            coll = this.GetOrAddComponent<PolygonCollider2D>();
            coll.isTrigger = true;

            var points = boundarySettings.Boundary;
            coll.SetPath(0, points.ToPoints());
        }

        protected virtual void OnEnable()
        {
            // Cleared on both enable and disable, so it reads true only between a trigger entry
            // and EndBattle within one enabled period.
            startBattle = false;
            // Static events; every subscription here must be undone in OnDisable or the handlers
            // keep running after the block is disabled.
            Core.OnCoreDisable += HandleCoreDisable;
            BattleManager.OnFinishBattle += HandleBattleFinish;
        }

        protected virtual void OnDisable()
        {
            startBattle = false;
            Core.OnCoreDisable -= HandleCoreDisable;
            BattleManager.OnFinishBattle -= HandleBattleFinish;
        }

        // 顺序：SetColl -> SetAirPlatform -> InitGroup
        public virtual void InitBlock()
        {
            // The collider is re-enabled so the block can be entered again, and RegisterEntities
            // runs last because InitGroup may replace entitiesGroup.
            SetColl(true);
            SetAirPlatform(false);
            InitGroup();
            RegisterEntities();
        }

        protected virtual void RegisterEntities()
        {
            if (entitiesGroup)
            {
                BattleManager.RegisterSpawnPoints(entitiesGroup);
            }
        }

        public void PreLoad()
        {
            musicReference.PreLoadMusic();
            OnPreload();
        }

        protected virtual void OnPreload() { }

        private void InitGroup()
        {
            // With no BlockBattles, entitiesGroup and both enemy flags keep their previous values.
            if (BlockBattles.Count == 0)
            {
                return;
            }
            spawnableBattles.Clear();
            foreach (var Battle in BlockBattles.Where((Func<BlockBattle, bool>)(Battle => SpawnWindowUtility.IsInRoomCountWindow(Battle.StartTurn, Battle.EndTurn))))
            {
                spawnableBattles.Add(Battle.Battle);
            }
            if (spawnableBattles.Count > 0)
            {
                // Weighted by each entry's Chance with the entity RNG; when no battle is in
                // window, entitiesGroup keeps its serialized value.
                var result = RandomHelper.SelectRandom(spawnableBattles, w => w.Chance, RngUtility.EntityRng);
                entitiesGroup = result.Prefab.transform;
            }

            hasStartEnemy = false;
            hasEnterEnemy = false;
            if (!entitiesGroup)
            {
                return;
            }
            // The first battle whose prefab is the chosen group supplies the flags; a group
            // matching no battle leaves both false.
            foreach (var Battle in BlockBattles.Where((Func<BlockBattle, bool>)(Battle => (UnityEngine.Object)Battle.Battle.Prefab == entitiesGroup.gameObject)))
            {
                hasStartEnemy = Battle.HasStartEnemy;
                hasEnterEnemy = Battle.HasEnterEnemy;
                break;
            }
        }

        protected virtual void OnTriggerEnter2D(Collider2D other)
        {
            // The camera switch gets coll while it is still enabled; the trigger is disabled
            // afterward so later entries do not rerun this.
            EnableSubCamera(other.transform);
            SetAirPlatform(true);
            SetColl(false);
            startBattle = true;
            AudioManager.Instance.PlayMusic(musicReference);
        }

        protected virtual void HandleBattleFinish()
        {
            SetAirPlatform(false);
            EnableMainCamera();
        }

        protected virtual void HandleCoreDisable(Core core) { }

        protected void EnableSubCamera(Transform target)
        {
            if (boundarySettings.SetAsConfinerOnEnter)
            {
                CameraManager.Instance.EnableSubCamera(coll, boundarySettings, target);
            }
        }

        protected void EnableMainCamera()
        {
            if (boundarySettings.SetAsConfinerOnEnter)
            {
                CameraManager.Instance.EnableMainCamera(boundarySettings.ExitDuration, null);
            }
        }

        protected virtual void EndBattle(bool isSuccess, bool alert = false, bool end = true, IEnumerable<SpecialReward> rewards = null)
        {
            startBattle = false;
            // startBattle clears at once; rewards, alert and the forced end run one frame later in
            // DelayEnd.
            StartCoroutine(DelayEnd(isSuccess, alert, end, rewards));
        }

        IEnumerator DelayEnd(bool isSuccess, bool alert, bool end, IEnumerable<SpecialReward> rewards = null)
        {
            yield return null;
            if (isSuccess)
            {
                SpawnExtraRewards(extraRewards);
            }
            if (rewards != null)
            {
                // Caller-supplied rewards spawn whether or not the battle succeeded.
                SpawnExtraRewards(rewards);
            }
            if (alert)
            {
                // The alert uses the success ID or the fail ID from DialogueConfig, depending on
                // isSuccess.
                NPCManager.Instance.StartAlertDialogue(transform, DialoguePanelType.Alert, dialogueConfig.AlertConversation, isSuccess ? dialogueConfig.SuccessID : dialogueConfig.FailID, dialogueConfig.AutoAdvanceDelay);
            }
            if (end)
            {
                BattleManager.Instance.ForceEndBattle(true, false);
            }
        }

        void SetColl(bool value)
        {
            if (coll)
            {
                coll.enabled = value;
            }
        }

        void SetAirPlatform(bool value)
        {
            if (airPlatform)
            {
                airPlatform.SetActive(value);
            }
            // The active event is raised only when a platform exists and is being shown.
            if (airPlatform && value)
            {
                AirPlatformEvents.RaiseActive();
            }
        }

        void SpawnExtraRewards(IEnumerable<SpecialReward> rewards)
        {
            // Rewards with no prefabs or no spawn point are skipped.
            var validRewards = rewards.Where(reward => reward.Prefabs != null && reward.Prefabs.Count > 0 && reward.SpawnPoint);
            foreach (var reward in validRewards)
            {
                var result = RandomHelper.SelectRandom(reward.Prefabs, w => w.Chance, RngUtility.ExtraRewardRng).Prefab;
                // The spawn position is moved 0.1 units along negative z from the spawn point.
                AssetsManager.Spawn(result, reward.SpawnPoint.position + Vector3.back * 0.1f, PoolType.Item);
            }
        }

        protected virtual void OnDrawGizmosSelected()
        {
            var points = boundarySettings.Boundary.ToPoints();
            Gizmos.color = Color.red;

            for (var i = 0; i < points.Length; i++)
            {
                Vector3 start = transform.TransformPoint(points[i]);
                // The modulo closes the polygon: with 4 points, i = 3 links point 3 back to point
                // 0.
                Vector3 end = transform.TransformPoint(points[(i + 1) % points.Length]);
                Gizmos.DrawLine(start, end);
            }
        }
    }
}
