/*
 * Picks the weapon of a pickup in the Weekly Tower lobby from the weekly challenge manager's Tower
 * plan, and otherwise defers to the regular weapon pickup. Each pickup instance takes an ordinal
 * from a static cursor shared by all instances, restarting at zero whenever the plan hash changes,
 * and the plan builder turns that ordinal into a frozen weapon snapshot. The loaded weapon must
 * match the snapshot's type and rarity, and is handed out at the snapshot's enhancement level with
 * no affixes and restricted to the Weekly Tower.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using Cysharp.Threading.Tasks;
using DALROVO.CoreSystem;
using DALROVO.Managers;
using DALROVO.Weapons;
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// Weapon pickup for the Weekly Tower lobby.
    /// In the lobby its weapon comes from the account Tower plan; elsewhere it behaves like a regular weapon pickup.
    /// </summary>
    public sealed class WeeklyTowerWeaponPickup : WeaponPickup
    {
        private static string cursorPlanHash;
        private static int nextWeaponOrdinal;
        private int assignedWeaponOrdinal = -1;

        /// <summary>
        /// Clears the static cursor at subsystem registration, before the first scene loads, so a
        /// new play session does not continue an old ordinal sequence.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetCursor()
        {
            cursorPlanHash = null;
            nextWeaponOrdinal = 0;
        }

        protected override void OnEnable()
        {
            // -1 makes the next resolve consume a fresh ordinal; it stays assigned while enabled
            // so reloads keep the same weapon.
            assignedWeaponOrdinal = -1;
            base.OnEnable();
        }

        protected override void OnDisable()
        {
            assignedWeaponOrdinal = -1;
            base.OnDisable();
        }

        protected override async UniTask<WeaponStatus> ResolveWeaponStatusAsync(int version, CancellationToken token)
        {
            if (!IsWeeklyTowerLobby())
            {
                return await base.ResolveWeaponStatusAsync(version, token);
            }

            WeeklyChallengeManager weeklyManager = MonoSingleton<WeeklyChallengeManager>.Instance;
            WeeklyTowerChallengePlan towerPlan = weeklyManager?.TowerPlan;
            if (assignedWeaponOrdinal < 0)
            {
                assignedWeaponOrdinal = ConsumeWeaponOrdinal(towerPlan?.PlanHash);
            }

            // Only a single configured random type is honoured; none or several fall back to
            // Primary.
            WeaponType requiredType = RandomWeaponTypes is { Length: 1 } requiredTypes
                ? requiredTypes[0]
                : WeaponType.Primary;
            if (!WeeklyTowerChallengePlanBuilder.TrySelectWeapon(
                weeklyManager?.Config?.TowerChallenge,
                towerPlan,
                assignedWeaponOrdinal,
                out WeeklyTowerWeaponSnapshot snapshot,
                out string reason,
                requiredType))
            {
                Debug.LogWarning($"[WeeklyTowerWeaponPickup] Weekly weapon rule could not generate a weapon: {reason}", this);
                return null;
            }

            WeaponDataSO data = await WeaponDataProvider.LoadWeaponAsync(snapshot.WeaponId)
                .AttachExternalCancellation(token);
            if (!IsLoadCurrent(version, token))
            {
                return null;
            }

            // A catalog entry that no longer matches the frozen snapshot in type or rarity is
            // rejected, and no status is returned.
            if (!data || data.WeaponType != requiredType || data.Rarity != snapshot.WeaponRarity)
            {
                Debug.LogWarning($"[WeeklyTowerWeaponPickup] Frozen weapon does not match its rule: {snapshot.WeaponId}", this);
                return null;
            }

            WeaponStatus status = new WeaponStatus();
            status.SetData(data);
            status.SetEnhancementLevel(snapshot.WeaponEnhancementLevel);
            status.SetAffixes(new List<AffixInstance>());
            status.RestrictToWeeklyTower();
            return status;
        }

        private static bool IsWeeklyTowerLobby()
        {
            return MonoSingleton<WeeklyChallengeManager>.Instance?.CurrentTrack == WeeklyChallengeTrackType.Tower &&
                   POBSceneManager.CurrentRunMode == GameRunMode.None &&
                   POBSceneManager.CurrentRoomType == RoomType.RoomTower;
        }

        private static int ConsumeWeaponOrdinal(string planHash)
        {
            // A null hash counts as its own plan, so switching from no plan to a plan also
            // restarts at 0.
            if (!string.Equals(cursorPlanHash, planHash, System.StringComparison.Ordinal))
            {
                cursorPlanHash = planHash;
                nextWeaponOrdinal = 0;
            }

            int result = nextWeaponOrdinal;
            // Example: with the plan hash unchanged, three pickups enabled in turn get 0, 1 and 2;
            // after int.MaxValue the cursor wraps to 0 instead of overflowing.
            nextWeaponOrdinal = nextWeaponOrdinal == int.MaxValue ? 0 : nextWeaponOrdinal + 1;
            return result;
        }
    }
}
