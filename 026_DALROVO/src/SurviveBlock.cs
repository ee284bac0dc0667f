/*
 * Runs a timed survival encounter on top of BlockBase: entering the trigger spawns enemies from
 * entitiesGroup, and Update then spawns more periodically and ends the battle successfully once
 * totalTime has elapsed on the realtime encounter clock. An optional friendly group is spawned at
 * init. The battle succeeds early once no enemies are active or queued while friendlies live, and
 * fails once no friendlies are active. Each time a core is disabled, enemies are topped up toward
 * minEnemy. When totalTime is positive, spawns are throttled by minEnemySpawnTime and skipped
 * while more than maxEnemy enemies are active.
 */
using System.Collections;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;
using PixelCrushers;
using DALROVO.CoreSystem;
using Sirenix.OdinInspector;

namespace DALROVO
{
    [MovedFrom(true, null, "DALROVO.Runtime", null)] 
    public class SurviveBlock : BlockBase
    {
        /// <summary>
        /// The count of active enemies in entitiesGroup, read fresh on every access.
        /// </summary>
        private float active {get{ return CoreManager.CheckActiveEntities(entitiesGroup,EntityType.Enemy); }}
        [SerializeField] private bool randomSpawn;
        [SerializeField] private bool infiniteEnemy;
        [SerializeField] private int maxEnemy;
        [SerializeField] private float updateEnemyTime;
        [SerializeField] private float totalTime;
        [SerializeField] private int minEnemy = 1;
        [SerializeField, Min(0.1f)] private float minEnemySpawnTime = 2f;
        [Header("Protect Settings")]
        [SerializeField] private Transform friendlyGroup;

        protected override IGameplayClock EncounterClock => GameplayClock.Realtime;
        /// <summary>
        /// False while the game is paused with a time scale of 0, which freezes the total timer but
        /// not updateTimer.
        /// </summary>
        protected virtual bool CanRunEncounterActions => Time.timeScale > 0f;

        private float updateTimer;
        private float minTimer;
        private float totalTimer;

        public override void InitBlock()
        {
            base.InitBlock();
            updateTimer = 0;
            totalTimer = 0;
            if(!friendlyGroup) return;
            BattleManager.RegisterSpawnPoints(friendlyGroup);
            BattleManager.SpawnRegisteredEntities(friendlyGroup, EntityType.Friendly).Forget();
        }

         protected override void OnTriggerEnter2D(Collider2D collision)
        {
            base.OnTriggerEnter2D(collision);
            BattleManager.SpawnRegisteredEntities(entitiesGroup, EntityType.Enemy).Forget();
            if(totalTime>0) POBHUDManager.Instance.SetChallenge(true);
        }
        
        private void Update() {

            // A totalTime of zero turns off the whole loop, so no challenge timer and no periodic
            // spawns run.
            if (!startBattle || totalTime == 0) 
            {
                return;
            }
            float encounterDeltaTime = EncounterDeltaTime;
            if (!CanRunEncounterActions)
            {
                // Accumulating here while paused means a periodic spawn can be due as soon as play
                // resumes.
                updateTimer += encounterDeltaTime;
                return;
            }

            totalTimer+=encounterDeltaTime;
            POBHUDManager.Instance.UpdateChallengeTime(totalTime - totalTimer);

            if(totalTimer>totalTime)
            {
                EndBattle(true);
                return;
            }

            // No periodic spawn happens in the first second. After that, the block spawns once
            // updateTimer exceeds updateEnemyTime; for example, with a value of 3 it spawns
            // roughly every 3 seconds.
            if(updateTimer > updateEnemyTime && totalTimer > 1)
            {
                updateTimer = 0;
                Spawn();
            }
            else
            {
                updateTimer+=encounterDeltaTime;
            }
        }

        protected override void HandleCoreDisable(Core core)
        {
            base.HandleCoreDisable(core);
            if (!startBattle) return;
            // Refills immediately when a death drops the active count below minEnemy, subject to
            // Spawn's throttle.
            if(active < minEnemy) Spawn();
            CheckProtect();
        }

        private void Spawn()
        {
            if(totalTime > 0)
            {
                // Example: with minEnemySpawnTime 2 and the last spawn at 10, calls are ignored
                // until the clock passes 12.
                if(EncounterNow < minTimer + minEnemySpawnTime || active > maxEnemy) return;
            }
            

            // With infiniteEnemy, spawn points are re-registered whenever fewer than maxEnemy
            // entities are queued, so the queue never runs dry.
            if(infiniteEnemy && BattleManager.ToSpawnEntitiesCount < maxEnemy)
            {
                BattleManager.RegisterSpawnPoints(entitiesGroup);
            }
            BattleManager.SpawnRegisteredEntities(entitiesGroup, EntityType.Enemy, randomSpawn).Forget();
            minTimer = EncounterNow;
        }
        
        
        private void CheckProtect()
        {
            if(!friendlyGroup) return;
            if(CoreManager.CheckActiveEntities(EntityType.Enemy) <= 0 && BattleManager.ToSpawnEntitiesCount <= 0 && CoreManager.CheckActiveEntities(friendlyGroup,EntityType.Friendly) > 0)
            {
                EndBattle(true);
            }
            if(CoreManager.CheckActiveEntities(friendlyGroup,EntityType.Friendly) == 0)
            {
                EndBattle(false);
            }
        }

        /// <summary>
        /// The HUD challenge display is cleared however the battle ends.
        /// </summary>
        protected override void EndBattle(bool isSuccess, bool alert = false, bool end = true, IEnumerable<SpecialReward> rewards = null)
        {
            base.EndBattle(isSuccess, alert, end, rewards);
            POBHUDManager.Instance.SetChallenge(false);
        }
    }
}
