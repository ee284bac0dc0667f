/*
 * Runs a lab room of up to maxRounds rounds. Entering the trigger rolls a different LabGroup for
 * each selector, shows its icon and registers its spawn points. Picking a selector force-ends the
 * room's battle and, after a short delay, spawns the picked group as Player entities and the rest
 * as Enemy at separate positions. While startBattle is set, HandleCoreDisable ends the round when
 * one side has no active entities, kills the remaining friendlies and rolls the next round.
 * selectedGroups, registeredSpawnGroups and startBattle are shared across these steps and cleared
 * on disable.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using DALROVO.AbilitySystem.EffectComponents;
using DALROVO.CoreSystem;
using DALROVO.Item;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;
using Toast = TelnoLio.UI.Toast;

namespace DALROVO
{
    [MovedFrom(true, null, "POB.Runtime")]
    public class LabBlock : BlockBase
    {
        /// <summary>
        /// Once roundCount reaches this, ResetBattle stops rolling; with 3, the third pick shows
        /// "Final Round!".
        /// </summary>
        [SerializeField] private int maxRounds = 3;
        [SerializeField] private List<LabGroup> groups = new List<LabGroup>();
        [SerializeField] private SelectorPickup[] selectors;
        [SerializeField] private Vector2[] positions;

        /// <summary>
        /// Non-empty means a roll is pending or a round is running, which makes ResetBattle return
        /// early.
        /// </summary>
        private Dictionary<SelectorPickup, Transform> selectedGroups = new Dictionary<SelectorPickup, Transform>();
        private HashSet<Transform> registeredSpawnGroups = new HashSet<Transform>();
        private int roundCount;
        private SelectorPickup currentSelected;
        private SelectorPickup notSelected;

        public override void InitBlock()
        {
            base.InitBlock();
            // roundCount is reset only here, not in OnDisable, so the round count survives the
            // block being disabled and re-enabled.
            roundCount = 0;
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            foreach (var selector in selectors)
            {
                // Subscribing here and unsubscribing in OnDisable keeps exactly one handler per
                // selector while enabled.
                selector.OnSelect += OnSelectorPicked;
            }
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            foreach (var selector in selectors)
            {
                selector.SetSelector(false, null);
                selector.OnSelect -= OnSelectorPicked;
            }

            // Disabling drops any pending or running round, so re-enabling starts from a fresh
            // roll.
            startBattle = false;
            ClearRegisteredSpawnGroups();
            selectedGroups.Clear();
        }

        protected override void OnTriggerEnter2D(Collider2D collision)
        {
            base.OnTriggerEnter2D(collision);

            ResetBattle();
        }
        
        private void OnTriggerExit2D(Collider2D collision)
        {
            EnableMainCamera();
        }

        void ResetBattle()
        {
            // Re-entering the trigger during a pending roll or a running round does nothing.
            if (roundCount >= maxRounds || selectedGroups.Count > 0) return;

            // usedGroups keeps selectors from offering the same enemy group. Example: three
            // selectors but only two groups inside the room-count window; the third finds none, so
            // the whole roll is undone and this round is skipped.
            var usedGroups = new HashSet<Transform>();
            foreach (var selector in selectors)
            {
                var available = groups
                    .Where(group =>
                        group.EnemeyGroup &&
                        !usedGroups.Contains(group.EnemeyGroup) &&
                        SpawnWindowUtility.IsInRoomCountWindow(group.StartTotalRoomCount, group.EndTotalRoomCount))
                    .ToList();

                if (available.Count == 0)
                {
                    ClearPendingSelection();
                    Debug.LogWarning("[LabBlock] 可用 LabGroup 不足，跳过本轮实验室战斗。");
                    return;
                }

                var group = RandomHelper.SelectRandom(available, g => g.Weight);
                selector.SetSelector(true, group.Icon, true);
                usedGroups.Add(group.EnemeyGroup);

                selectedGroups[selector] = group.EnemeyGroup;
                RegisterLabSpawnGroup(group.EnemeyGroup);
            }
            
            var ch = string.Join(", ", selectedGroups.Values.Select(t => t.name));
            POBAnalytics.LogTimeline("Lab-Roll", ch);
        }



        private void OnSelectorPicked(SelectorPickup selected)
        {
            // The current battle ends before a new round starts. This triggers HandleCoreDisable,
            // which does nothing here while startBattle is false. The rolled groups stay
            // registered, so HandleSelected can spawn them.
            BattleManager.Instance.ForceEndBattle(false);

            if(selectedGroups.TryGetValue(selected, out var id))
                POBAnalytics.LogTimeline("Lab-Pick",id.name);
            StartCoroutine(HandleSelected(selected));
        }
        
        /// <summary>
        /// selectedGroups is kept after spawning because HandleCoreDisable needs it to count the
        /// picked group's survivors and to kill friendlies.
        /// </summary>
        private IEnumerator HandleSelected(SelectorPickup selected)
        {
            startBattle = false;
            currentSelected = selected;
            roundCount += 1;

            #region 钳制选择

            foreach (var selector in selectors)
            {
                selector.SetSelector(false, null);
            }

            #endregion

            #region battle

            POBAlert.Show(roundCount >= maxRounds? "Final Round!" : $"Round-{roundCount}!", severity: Toast.ToastSeverity.Success, anchor: Toast.ToastAnchor.Center);

            // Waits 0.1 s on the encounter clock before setting startBattle, so cores disabled
            // during that wait are ignored by HandleCoreDisable.
            yield return GameplayClockBinding.WaitForSeconds(EncounterClock, .1f);
            startBattle = true;

            var pos = positions.ToList();
            foreach (var group in selectedGroups)
            {
                // Only the picked selector's group fights on the player side; every other rolled
                // group spawns as enemies.
                var entityType = group.Key == selected? EntityType.Player : EntityType.Enemy;
                // Each group takes a random remaining position, which is then removed so later
                // groups land elsewhere.
                Vector3 spawnPos = pos[Random.Range(0, pos.Count)];
                if (pos.Count > 0) pos.Remove(spawnPos);
                // Spawning is started without being awaited; the loop moves straight on to the
                // next group.
                BattleManager.SpawnRegisteredEntities(group.Value, entityType, false, false, spawnPos).Forget();
            }

            ClearRegisteredSpawnGroups();

            #endregion
        }

        protected override void HandleCoreDisable(Core core)
        {
            base.HandleCoreDisable(core);
            if (!startBattle) return; 

            bool pWin = false;
            // pWin counts live player entities in the picked group only, while eWin counts enemies
            // anywhere. If both have survivors, the round goes on. Example: the last enemy core
            // disables, so eWin is false, pWin is true, and the round is won; if both are empty,
            // pWin is false and it counts as a loss.
            if (selectedGroups.TryGetValue(currentSelected, out var group))
            {
                pWin = CoreManager.CheckActiveEntities(group, EntityType.Player) > 0;
            }

            bool eWin = CoreManager.CheckActiveEntities(EntityType.Enemy) > 0;

            if(pWin && eWin) return;
            
            // The room's battle already ended at the pick, so no forced end follows: it would clear the
            // spawn points that the next roll registers below.
            EndBattle(pWin, end: false);
            POBAnalytics.LogTimeline("Lab-Result", pWin? "Win" : "Lose");

            // This must run before selectedGroups is cleared, because it walks that dictionary to
            // find the friendly entities.
            KillFriendlyEntities();

            startBattle = false;
            ClearRegisteredSpawnGroups();
            selectedGroups.Clear();
            // Rolls the next round; after the final one ResetBattle returns at once and no new
            // selection appears.
            ResetBattle();
        }

        private void RegisterLabSpawnGroup(Transform group)
        {
            if (!group) return;

            BattleManager.UnRegisterSpawnPoints(group);
            BattleManager.RegisterSpawnPoints(group);
            registeredSpawnGroups.Add(group);
        }

        private void ClearRegisteredSpawnGroups()
        {
            foreach (var spawnGroup in registeredSpawnGroups)
            {
                if (spawnGroup) BattleManager.UnRegisterSpawnPoints(spawnGroup);
            }

            registeredSpawnGroups.Clear();
        }

        private void ClearPendingSelection()
        {
            foreach (var selector in selectors)
            {
                selector.SetSelector(false, null);
            }

            ClearRegisteredSpawnGroups();
            selectedGroups.Clear();
        }

        private void KillFriendlyEntities()
        {
            foreach (var group in selectedGroups.Values)
            {
                if (!group || !CoreManager.ActiveEntities.TryGetValue(group, out var typeDict)) continue;
                if (!typeDict.TryGetValue(EntityType.Player, out var entities)) continue;

                // Iterates over a copy so that cores dying inside the loop cannot disturb the
                // enumeration of the live entity list.
                foreach (var core in new List<Core>(entities))
                {
                    // Skips destroyed or inactive cores and any without a Death component, which
                    // could not be killed this way.
                    if (!core || !core.Root || !core.Root.activeInHierarchy) continue;
                    if (!core.CoreComponents.ContainsKey(typeof(Death))) continue;

                    core.GetCoreComponent<Death>().DieWithOutDeathEvent();
                }
            }
        }

        protected override void OnDrawGizmosSelected()
        {
            base.OnDrawGizmosSelected();
            if (positions == null) return;

            Gizmos.color = Color.magenta;
            foreach (var position in positions)
            {
                Gizmos.DrawSphere(position, .5f);
            }
        }
    }
}
