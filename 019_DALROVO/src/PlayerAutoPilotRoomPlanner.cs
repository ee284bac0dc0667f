/*
 * Picks what the autopilot pursues in a room from a list of precomputed candidate objectives.
 * Candidates are immutable values built only through three factory methods, which fix Type and
 * zero the fields that do not apply. Combat selection ranks local targets first, then reachable
 * ones, then unreachable ones. Exit selection keeps a lock on one door across calls in planner
 * instance state and releases it when the door leaves the list, or after repeated unreachable
 * calls while another door is reachable. Otherwise it picks a random door, or the cheapest
 * fallback when there are no doors.
 */
using System.Collections.Generic;
using UnityEngine;
using TelnoLio.Pathfinding2D;

namespace DALROVO
{
    public enum PlayerAutoPilotRoomObjectiveType
    {
        None,
        CombatTarget,
        ExitDoor,
        ExitFallback,
    }

    /// <summary>
    /// Readonly fields plus a private constructor mean an objective is fixed once built and can
    /// only come from CombatTarget, ExitDoor or ExitFallback.
    /// </summary>
    public readonly struct PlayerAutoPilotRoomObjective
    {
        public readonly PlayerAutoPilotRoomObjectiveType Type;
        public readonly int TargetInstanceId;
        public readonly Vector2 TargetPosition;
        public readonly bool IsLocalCombat;
        public readonly bool IsReachable;
        public readonly PlatformRouteCost RouteCost;
        public readonly float StraightLineDistance;
        public readonly float HeightDelta;
        public readonly string Reason;

        private PlayerAutoPilotRoomObjective(
            PlayerAutoPilotRoomObjectiveType type,
            int targetInstanceId,
            Vector2 targetPosition,
            bool isLocalCombat,
            bool isReachable,
            PlatformRouteCost routeCost,
            float straightLineDistance,
            float heightDelta,
            string reason)
        {
            Type = type;
            TargetInstanceId = targetInstanceId;
            TargetPosition = targetPosition;
            IsLocalCombat = isLocalCombat;
            IsReachable = isReachable;
            RouteCost = routeCost;
            StraightLineDistance = straightLineDistance;
            HeightDelta = heightDelta;
            Reason = reason;
        }

        public static PlayerAutoPilotRoomObjective CombatTarget(
            int targetInstanceId,
            Vector2 targetPosition,
            bool isLocalCombat,
            bool isReachable,
            PlatformRouteCost routeCost,
            float straightLineDistance,
            float heightDelta,
            string reason)
        {
            return new PlayerAutoPilotRoomObjective(
                PlayerAutoPilotRoomObjectiveType.CombatTarget,
                targetInstanceId,
                targetPosition,
                isLocalCombat,
                isReachable,
                routeCost,
                straightLineDistance,
                heightDelta,
                reason);
        }

        /// <summary>
        /// Stores the door id as TargetInstanceId, which SelectExitObjective compares against its
        /// lock; IsLocalCombat is false and HeightDelta is 0.
        /// </summary>
        public static PlayerAutoPilotRoomObjective ExitDoor(
            int doorInstanceId,
            Vector2 targetPosition,
            bool isReachable,
            PlatformRouteCost routeCost,
            float straightLineDistance,
            string reason)
        {
            return new PlayerAutoPilotRoomObjective(
                PlayerAutoPilotRoomObjectiveType.ExitDoor,
                doorInstanceId,
                targetPosition,
                false,
                isReachable,
                routeCost,
                straightLineDistance,
                0f,
                reason);
        }

        /// <summary>
        /// Uses id 0, the same value the planner treats as no lock, and only ExitDoor entries are
        /// ever locked, so a fallback is never held across calls.
        /// </summary>
        public static PlayerAutoPilotRoomObjective ExitFallback(
            Vector2 targetPosition,
            bool isReachable,
            PlatformRouteCost routeCost,
            float straightLineDistance,
            string reason)
        {
            return new PlayerAutoPilotRoomObjective(
                PlayerAutoPilotRoomObjectiveType.ExitFallback,
                0,
                targetPosition,
                false,
                isReachable,
                routeCost,
                straightLineDistance,
                0f,
                reason);
        }
    }

    public class PlayerAutoPilotRoomPlanner
    {
        private const int LockedDoorUnreachableRelockFrames = 60; // consecutive frames before abandoning a locked-but-unreachable door

        private int lockedExitDoorId; // 0 = none
        /// <summary>
        /// Incremented once per SelectExitObjective call that finds the locked door unreachable;
        /// reset when that door is reachable again or the lock is cleared.
        /// </summary>
        private int lockedDoorUnreachableFrames;

        /// <summary>
        /// Non-combat entries are ignored. Any local candidate beats every reachable one regardless
        /// of distance, and any reachable one beats every unreachable one. Locals and unreachables
        /// are ranked by straight-line distance, reachables by route cost. Ties keep the earlier
        /// entry, and the result is null when no combat candidate exists.
        /// </summary>
        public PlayerAutoPilotRoomObjective? SelectCombatObjective(IReadOnlyList<PlayerAutoPilotRoomObjective> candidates)
        {
            if (candidates == null || candidates.Count == 0)
            {
                return null;
            }

            PlayerAutoPilotRoomObjective? bestLocal = null;
            PlayerAutoPilotRoomObjective? bestReachable = null;
            PlayerAutoPilotRoomObjective? bestFallback = null;

            for (int i = 0; i < candidates.Count; i++)
            {
                PlayerAutoPilotRoomObjective candidate = candidates[i];
                if (candidate.Type != PlayerAutoPilotRoomObjectiveType.CombatTarget)
                {
                    continue;
                }

                if (candidate.IsLocalCombat)
                {
                    bestLocal = BetterCombat(candidate, bestLocal);
                    continue;
                }

                if (candidate.IsReachable)
                {
                    // Only reachable candidates arrive here, so BetterReachable effectively
                    // compares RouteCost.Total alone.
                    bestReachable = BetterReachable(candidate, bestReachable);
                    continue;
                }

                bestFallback = BetterFallback(candidate, bestFallback);
            }

            if (bestLocal != null)
            {
                return bestLocal;
            }

            if (bestReachable != null)
            {
                return bestReachable;
            }

            return bestFallback;
        }

        /// <summary>
        /// Not a pure query: it reads and writes the lock fields, so each call advances the
        /// unreachable counter and may create or drop a lock.
        /// </summary>
        public PlayerAutoPilotRoomObjective? SelectExitObjective(IReadOnlyList<PlayerAutoPilotRoomObjective> candidates)
        {
            if (candidates == null || candidates.Count == 0)
            {
                return null;
            }

            // --- Validate existing lock ---
            if (lockedExitDoorId != 0)
            {
                // Finds the locked door in this call's list; if it is absent, the loop ends
                // without returning and the check below releases the lock.
                for (int i = 0; i < candidates.Count; i++)
                {
                    PlayerAutoPilotRoomObjective c = candidates[i];
                    if (c.Type != PlayerAutoPilotRoomObjectiveType.ExitDoor || c.TargetInstanceId != lockedExitDoorId)
                    {
                        continue;
                    }

                    if (c.IsReachable)
                    {
                        lockedDoorUnreachableFrames = 0;
                        return c;
                    }

                    // With the threshold at 60, the first 59 unreachable calls return the locked
                    // door anyway. From the 60th call on, the lock is dropped only if another
                    // reachable door exists; otherwise the counter keeps rising and the locked
                    // door is still returned.
                    lockedDoorUnreachableFrames++;
                    if (lockedDoorUnreachableFrames >= LockedDoorUnreachableRelockFrames
                        && HasOtherReachableDoor(candidates, lockedExitDoorId))
                    {
                        ClearExitLock();
                        break;
                    }

                    return c; // stay committed
                }

                // After the break the lock is already zero, so this clears only the case where the
                // locked door was missing from the candidates.
                if (lockedExitDoorId != 0)
                {
                    ClearExitLock();
                }
            }

            // --- Pick randomly among doors ---
            int reachableCount = 0;
            int doorCount = 0;
            for (int i = 0; i < candidates.Count; i++)
            {
                PlayerAutoPilotRoomObjective c = candidates[i];
                if (c.Type == PlayerAutoPilotRoomObjectiveType.ExitDoor)
                {
                    doorCount++;
                    if (c.IsReachable)
                    {
                        reachableCount++;
                    }
                }
            }

            // The random pool is the reachable doors when there are any, otherwise every door
            // regardless of reachability.
            int poolCount = reachableCount > 0 ? reachableCount : doorCount;
            bool poolReachableOnly = reachableCount > 0;

            if (poolCount > 0)
            {
                // The integer overload of Random.Range excludes its upper bound, giving 0 to
                // poolCount - 1; with three reachable doors and pick 1, the second reachable door
                // in list order is chosen.
                int pick = Random.Range(0, poolCount);
                for (int i = 0; i < candidates.Count; i++)
                {
                    PlayerAutoPilotRoomObjective c = candidates[i];
                    if (c.Type != PlayerAutoPilotRoomObjectiveType.ExitDoor)
                    {
                        continue;
                    }

                    if (poolReachableOnly && !c.IsReachable)
                    {
                        continue;
                    }

                    // Post-decrement compares first and then counts down, so pick falls by one per
                    // door in the pool until it hits zero.
                    if (pick-- == 0)
                    {
                        // A door whose id is 0 sets the lock back to the no-lock value, so such a
                        // door would be drawn again on the next call.
                        lockedExitDoorId = c.TargetInstanceId;
                        return c;
                    }
                }
            }

            // --- Fallback: route-cost selection ---
            PlayerAutoPilotRoomObjective? best = null;
            for (int i = 0; i < candidates.Count; i++)
            {
                PlayerAutoPilotRoomObjective c = candidates[i];
                if (c.Type == PlayerAutoPilotRoomObjectiveType.ExitFallback)
                {
                    // A reachable fallback beats an unreachable one, then the lower route cost
                    // wins among equals.
                    best = BetterReachable(c, best);
                }
            }

            return best;
        }

        /// <summary>
        /// Resets both fields together, so a new lock always starts with a zero unreachable count.
        /// </summary>
        public void ClearExitLock()
        {
            lockedExitDoorId = 0;
            lockedDoorUnreachableFrames = 0;
        }

        /// <summary>
        /// Returns true only when at least one combat candidate exists and none is local or
        /// reachable. A null list or a list with no combat entries gives false, so "nothing to
        /// fight" is not reported as "all unreachable".
        /// </summary>
        public static bool AreAllCombatCandidatesUnreachable(IReadOnlyList<PlayerAutoPilotRoomObjective> candidates)
        {
            if (candidates == null)
            {
                return false;
            }

            bool sawCandidate = false;
            for (int i = 0; i < candidates.Count; i++)
            {
                PlayerAutoPilotRoomObjective candidate = candidates[i];
                if (candidate.Type != PlayerAutoPilotRoomObjectiveType.CombatTarget)
                {
                    continue;
                }

                sawCandidate = true;
                if (candidate.IsLocalCombat || candidate.IsReachable)
                {
                    return false;
                }
            }

            return sawCandidate;
        }

        /// <summary>
        /// Excludes the locked door itself, so the lock is released only when a different door can
        /// actually be reached.
        /// </summary>
        private static bool HasOtherReachableDoor(
            IReadOnlyList<PlayerAutoPilotRoomObjective> candidates,
            int lockedId)
        {
            for (int i = 0; i < candidates.Count; i++)
            {
                PlayerAutoPilotRoomObjective c = candidates[i];
                if (c.Type == PlayerAutoPilotRoomObjectiveType.ExitDoor
                    && c.TargetInstanceId != lockedId
                    && c.IsReachable)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Keeps the current best unless the candidate is strictly closer, so equal distances
        /// favour the entry seen first.
        /// </summary>
        private static PlayerAutoPilotRoomObjective? BetterCombat(
            PlayerAutoPilotRoomObjective candidate,
            PlayerAutoPilotRoomObjective? current)
        {
            if (current == null)
            {
                return candidate;
            }

            return candidate.StraightLineDistance < current.Value.StraightLineDistance ? candidate : current;
        }

        private static PlayerAutoPilotRoomObjective? BetterReachable(
            PlayerAutoPilotRoomObjective candidate,
            PlayerAutoPilotRoomObjective? current)
        {
            if (current == null)
            {
                return candidate;
            }

            // Reachability outranks cost. Example: current unreachable with cost 5 and candidate
            // reachable with cost 50 gives the candidate. A reachable current is never replaced by
            // an unreachable candidate, because both later tests fail.
            if (!current.Value.IsReachable && candidate.IsReachable)
            {
                return candidate;
            }

            if (candidate.IsReachable == current.Value.IsReachable
                && candidate.RouteCost.Total < current.Value.RouteCost.Total)
            {
                return candidate;
            }

            return current;
        }

        /// <summary>
        /// Same rule as BetterCombat, applied to the non-local, unreachable tier.
        /// </summary>
        private static PlayerAutoPilotRoomObjective? BetterFallback(
            PlayerAutoPilotRoomObjective candidate,
            PlayerAutoPilotRoomObjective? current)
        {
            if (current == null)
            {
                return candidate;
            }

            return candidate.StraightLineDistance < current.Value.StraightLineDistance ? candidate : current;
        }
    }
}
