/*
 * Keeps a registry of summoned units, both as one global list and grouped by owner, plus a list of
 * pending spawn reservations, and uses them to enforce per-owner and global summon caps. A spawn
 * follows a fixed order: TryReserveSpawn checks capacity, picks an oldest summon to replace when
 * full, and resolves a position. TryBindPreparedSummon then attaches the spawned component, and
 * TryCommitReservation removes the replaced unit and registers the new one; ReleaseReservation
 * abandons the reservation instead. While the manager is enabled, core enable and disable events
 * create summon handles and drop reservations and registrations. Capacity counts include
 * reservations, so an in-flight spawn already occupies a slot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MoreMountains.Tools;
using UnityEngine;
using UnityEngine.Pool;
using UnityEngine.SceneManagement;
using DALROVO.CoreSystem;
using DALROVO.FSMSystem;
using DALROVO.Utilities;

namespace DALROVO.Summon
{
    /// <summary>
    /// 召唤管理器 - 全局召唤单位管理
    /// 
    /// 功能：
    /// 1. 维护所有召唤单位的全局记录
    /// 2. 按主人分组管理召唤数量
    /// 3. 自动检测召唤单位禁用（补位机制）
    /// 4. 命令系统（攻击目标/跟随主人）
    /// 
    /// AI通过SummonManager.Instance.XXX接口控制召唤单位
    /// 
    /// 自动行为：
    /// - Core禁用时自动清除记录和生成预留
    /// </summary>
    public class SummonManager : MonoSingleton<SummonManager>, ISummonRuntimeService
    {
        /// <summary>
        /// OnReady事件
        /// </summary>
        public static event Action OnReady;
        
        /// <summary>
        /// 管理器是否已就绪
        /// </summary>
        public static bool IsRuntimeReady => Instance && Instance.isActiveAndEnabled && Instance.gameObject.activeInHierarchy;
        /// <summary>
        /// Same test as IsRuntimeReady, but applied to this instance instead of the singleton; the
        /// bare `this` uses Unity's destroyed-object check.
        /// </summary>
        bool ISummonRuntimeService.IsReady => this && isActiveAndEnabled && gameObject.activeInHierarchy;
        
        /// <summary>
        /// Per-owner summons in registration order; GetSoftSeparationOffsetX uses this order to
        /// break ties, and Unregister deletes an owner's entry once its list empties.
        /// </summary>
        private readonly Dictionary<Core, List<SummonComponent>> ownerSummons = new Dictionary<Core, List<SummonComponent>>();
        /// <summary>
        /// Every registered summon, including ones registered with a null owner, which never appear
        /// in ownerSummons.
        /// </summary>
        private readonly List<SummonComponent> allSummons = new List<SummonComponent>();
        /// <summary>
        /// Reservations still counting against capacity; every removal path also sets IsActive
        /// false, so an entry here is normally active.
        /// </summary>
        private readonly List<SummonSpawnReservation> pendingSpawnReservations = new List<SummonSpawnReservation>();
        /// <summary>
        /// Reservation ids start at 1 and advance only when a reservation is actually created.
        /// </summary>
        private int nextReservationId = 1;

        private void OnEnable()
        {
            Core.OnCoreEnable += HandleCoreEnable;
            Core.OnCoreDisable += HandleCoreDisable;
            SummonRuntime.RegisterProvider(this);
            // Fires on every enable, so a subscriber can be notified more than once during a
            // session.
            OnReady?.Invoke();
        }

        private void OnDisable()
        {
            Core.OnCoreEnable -= HandleCoreEnable;
            Core.OnCoreDisable -= HandleCoreDisable;
            SummonRuntime.UnregisterProvider(this);
            // Marks outstanding reservations inactive, so later TryCommitReservation calls on them
            // fail; registered summons are left in place.
            ReleaseAllReservations();
        }

        private void HandleCoreEnable(Core core)
        {
            // Does nothing unless the core's EntityType is Summon; otherwise it attaches and
            // initializes a SummonComponent.
            TryEnsureHandle(core, out _);
            // Each active summon refreshes its body interaction against the newly enabled core.
            RefreshBodyInteractionsForCore(core);
        }

        private void HandleCoreDisable(Core core)
        {
            // Spawn blocks and reservations owned by the disabled core are dropped first; then, if
            // the core is itself a summon, it leaves the registry.
            SummonSpawnBlockRegistry.RemoveAll(core);
            ReleaseReservations(core);
            if (core.TryGetCoreComponent<SummonComponent>(out var summon))
                Unregister(summon);
        }
        
        // ==================== 主接口方法（AI通过此类控制召唤物）====================
        
        /// <summary>
        /// 注册召唤单位
        /// </summary>
        /// <param name="owner">主人</param>
        /// <param name="summon">召唤单位</param>
        public void Register(Core owner, SummonComponent summon)
        {
            if (summon == null) return;
            // A summon bound to a still-active reservation is not registered yet;
            // TryCommitReservation deactivates the reservation before calling Register, so the
            // commit gets past this check.
            if (IsPreparedSummonPending(summon)) return;

            // The Contains checks make a repeated Register a no-op for the lists, but the
            // achievement check and body setup still run again.
            if (!allSummons.Contains(summon))
                allSummons.Add(summon);

            if (owner != null)
            {
                if (!ownerSummons.TryGetValue(owner, out var list))
                {
                    list = new List<SummonComponent>();
                    ownerSummons[owner] = list;
                }
                if (!list.Contains(summon))
                    list.Add(summon);
            }

            // Applies only to player owners. GetSummonCount counts only summons whose root is
            // active, so inactive ones don't help reach the threshold.
            if (owner != null
                && owner.IsPlayer
                && POBAchievements.TryGetThreshold(SpecialAchievementType.SummonCount, out var requiredSummonCount)
                && GetSummonCount(owner) >= requiredSummonCount)
            {
                POBAchievements.Unlock(SpecialAchievementType.SummonCount);
            }

            summon.ApplyBodyInteractionRuntimeSetup();
        }

        /// <summary>
        /// 取消注册召唤单位
        /// </summary>
        public void Unregister(SummonComponent summon)
        {
            if (summon == null) return;
            // Uses OwnerCore at removal time to find the per-owner list; body interactions are
            // refreshed only if the summon was actually registered.
            var removedFromAll = allSummons.Remove(summon);
            if (summon.OwnerCore != null && ownerSummons.TryGetValue(summon.OwnerCore, out var list))
            {
                list.Remove(summon);
                if (list.Count == 0)
                    ownerSummons.Remove(summon.OwnerCore);
            }

            if (removedFromAll)
                RefreshAllBodyInteractions();
        }

        /// <summary>
        /// 检查是否可以召唤
        /// </summary>
        /// <param name="owner">主人</param>
        /// <param name="maxCount">最大数量</param>
        /// <returns>true表示可以召唤</returns>
        public bool CanSummon(Core owner, int maxCount)
        {
            return CanSummon(owner, maxCount, null, null);
        }

        public bool CanSummon(Core owner, int maxCount, string summonGroupKey, string entityName)
        {
            return CanSummon(owner, maxCount, summonGroupKey, entityName, SummonCapacityScope.GroupAndEntity);
        }

        public bool CanSummon(Core owner, int maxCount, string summonGroupKey, string entityName, SummonCapacityScope capacityScope)
        {
            // A null owner or a non-positive cap always refuses.
            if (owner == null || maxCount <= 0) return false;

            // Only GroupTotal caps pass through the group capacity modifier; the other scopes use
            // maxCount as given.
            if (capacityScope == SummonCapacityScope.GroupTotal)
                maxCount = SummonGroupCapacityModifierManager.GetModifiedMaxCount(owner, summonGroupKey, maxCount);

            // Pending reservations count too: with a cap of 3, two live summons and one
            // reservation give 3, so this refuses.
            if (GetEffectiveSummonCount(owner, summonGroupKey, entityName, capacityScope) >= maxCount)
                return false;

            int globalMaxCount = SummonConfig.Current.GlobalMaxSummonCount;
            // A global limit of zero or less means no global cap.
            return globalMaxCount <= 0 || GetEffectiveGlobalSummonCount() < globalMaxCount;
        }

        public bool TryReserveSpawn(
            Core owner,
            string summonGroupKey,
            string entityName,
            int maxCount,
            bool replaceOldestWhenFull,
            SummonCapacityScope capacityScope,
            Vector3 desiredPosition,
            SummonSettings settings,
            out SummonSpawnReservation reservation,
            out SummonSpawnFailureReason failureReason)
        {
            reservation = null;
            failureReason = SummonSpawnFailureReason.None;
            // The modifier runs before validation, so the maxCount <= 0 check below sees the
            // modified value.
            if (capacityScope == SummonCapacityScope.GroupTotal)
                maxCount = SummonGroupCapacityModifierManager.GetModifiedMaxCount(owner, summonGroupKey, maxCount);

            if (owner == null || string.IsNullOrWhiteSpace(entityName) || maxCount <= 0)
            {
                failureReason = SummonSpawnFailureReason.InvalidRequest;
                return false;
            }

            if (owner.Root == null || !owner.Root.activeInHierarchy)
            {
                failureReason = SummonSpawnFailureReason.OwnerInvalid;
                return false;
            }

            if (SummonSpawnBlockRegistry.IsBlocked(owner, summonGroupKey, entityName))
            {
                failureReason = SummonSpawnFailureReason.SpawnBlocked;
                return false;
            }

            int effectiveCount = GetEffectiveSummonCount(owner, summonGroupKey, entityName, capacityScope);
            SummonComponent replacement = null;
            // A full group can still spawn only by replacement, and only when exactly at the cap:
            // with cap 3, a count of 3 picks a victim, while a count of 4 (for example after the
            // cap was lowered) fails.
            if (effectiveCount >= maxCount)
            {
                if (!replaceOldestWhenFull || effectiveCount > maxCount)
                {
                    failureReason = SummonSpawnFailureReason.GroupCapacityReached;
                    return false;
                }

                // Skips summons already claimed as another reservation's replacement or prepared
                // summon, so two reservations never replace the same unit.
                replacement = GetOldestUnreservedSummon(owner, summonGroupKey, entityName, capacityScope);
                if (replacement == null)
                {
                    failureReason = SummonSpawnFailureReason.GroupCapacityReached;
                    return false;
                }
            }

            int globalMaxCount = SummonConfig.Current.GlobalMaxSummonCount;
            int effectiveGlobalCount = GetEffectiveGlobalSummonCount();
            // A replacement frees one global slot, so it may proceed at exactly the global limit;
            // above the limit, every request fails.
            if (globalMaxCount > 0
                && (effectiveGlobalCount > globalMaxCount
                    || (effectiveGlobalCount == globalMaxCount && replacement == null)))
            {
                failureReason = SummonSpawnFailureReason.GlobalCapacityReached;
                return false;
            }

            // Null settings fall back to the configured defaults, which also supply the separation
            // radius stored below.
            SummonSettings effectiveSettings = settings ?? SummonConfig.Current.DefaultSettings;
            // The chosen replacement is passed to the resolver; when placement fails, nothing has
            // been reserved.
            if (!SummonPlacementResolver.TryResolve(this, owner, desiredPosition, effectiveSettings, replacement, out var position))
            {
                failureReason = SummonSpawnFailureReason.NoValidPlacement;
                return false;
            }

            // The radius is clamped to zero or more; the stored position and radius then block
            // nearby placements in IsPlacementOccupied until the reservation ends.
            reservation = new SummonSpawnReservation(
                nextReservationId++,
                owner,
                summonGroupKey,
                entityName,
                capacityScope,
                position,
                Mathf.Max(0f, effectiveSettings.SeparationRadius),
                replacement);
            // From here on, the reservation counts in both the group and global capacity totals.
            pendingSpawnReservations.Add(reservation);
            return true;
        }

        public bool TryCommitReservation(SummonSpawnReservation reservation)
        {
            var summon = reservation?.PreparedSummon;
            // An unbound or inactive prepared summon fails the commit but leaves the reservation
            // pending; the caller must still release it.
            if (!IsRegisteredAndActive(summon)) return false;
            // Taking the reservation first makes it inactive, which lets the Register call below
            // pass its pending check.
            if (!TryTakeReservation(reservation)) return false;

            var replacement = reservation.Replacement;
            // The old unit is removed only if it is still active; one that already vanished needs
            // no removal.
            if (IsRegisteredAndActive(replacement))
                replacement.Remove(SummonRemovalReason.Replaced);

            Register(reservation.Owner, summon);
            return true;
        }

        public bool TryBindPreparedSummon(SummonSpawnReservation reservation, ISummonRuntimeHandle preparedSummon)
        {
            // Binding works only for a reservation that is still pending, and only with a
            // SummonComponent handle; calling again replaces the earlier binding.
            if (reservation == null || !reservation.IsActive || !pendingSpawnReservations.Contains(reservation)
                || preparedSummon is not SummonComponent summon)
                return false;

            reservation.PreparedSummon = summon;
            return true;
        }

        public void ReleaseReservation(SummonSpawnReservation reservation)
        {
            // Unknown, already-taken or inactive reservations are ignored, so releasing twice does
            // no harm.
            TryTakeReservation(reservation);
        }

        public int GetPendingReservationCount(Core owner = null)
        {
            // A null owner counts reservations of all owners.
            if (owner == null) return pendingSpawnReservations.Count;

            var count = 0;
            for (var i = 0; i < pendingSpawnReservations.Count; i++)
            {
                if (pendingSpawnReservations[i].Owner == owner)
                    count++;
            }

            return count;
        }

        /// <summary>
        /// 获取召唤数量
        /// </summary>
        /// <param name="owner">主人</param>
        /// <returns>召唤数量</returns>
        public int GetSummonCount(Core owner)
        {
            return GetSummonCount(owner, null, null);
        }

        public int GetSummonCount(Core owner, string summonGroupKey, string entityName)
        {
            if (owner == null) return 0;
            if (!ownerSummons.TryGetValue(owner, out var list)) return 0;

            var count = 0;
            for (var i = 0; i < list.Count; i++)
            {
                // MatchesFilter skips summons with a missing or inactive root; an empty group key
                // or entity name puts no limit on that field.
                if (!MatchesFilter(list[i], summonGroupKey, entityName)) continue;
                count++;
            }

            return count;
        }

        public bool IsOwnedSummon(Core owner, Core summonCore)
        {
            if (owner == null || summonCore == null || !ownerSummons.TryGetValue(owner, out var list))
                return false;

            for (var i = 0; i < list.Count; i++)
            {
                var summon = list[i];
                // Matches on the Core of each listed summon, and only if that summon's root is
                // active.
                if (summon?.Core == summonCore && IsRegisteredAndActive(summon))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// 获取召唤单位列表
        /// </summary>
        /// <param name="owner">主人</param>
        /// <returns>召唤单位列表</returns>
        public List<SummonComponent> GetSummons(Core owner)
        {
            return GetSummons(owner, null, null);
        }

        public List<SummonComponent> GetSummons(Core owner, string summonGroupKey, string entityName)
        {
            // Always returns a fresh list, so callers can modify it without touching the registry.
            if (owner == null) return new List<SummonComponent>();
            if (!ownerSummons.TryGetValue(owner, out var list)) return new List<SummonComponent>();

            var result = new List<SummonComponent>();
            for (var i = 0; i < list.Count; i++)
            {
                if (!MatchesFilter(list[i], summonGroupKey, entityName)) continue;
                result.Add(list[i]);
            }
            return result;
        }

        IReadOnlyList<ISummonRuntimeHandle> ISummonRuntimeService.GetSummons(Core owner, string summonGroupKey, string entityName)
        {
            var summons = GetSummons(owner, summonGroupKey, entityName);
            // Copies each summon into a new list typed as the interface's handle list.
            var handles = new List<ISummonRuntimeHandle>(summons.Count);
            for (var i = 0; i < summons.Count; i++)
                handles.Add(summons[i]);

            return handles;
        }
        
        /// <summary>
        /// 获取最老的召唤单位（生成时间最早的）
        /// </summary>
        /// <param name="owner">主人</param>
        /// <returns>最老的召唤单位，没有则返回null</returns>
        public SummonComponent GetOldestSummon(Core owner)
        {
            return GetOldestSummon(owner, null, null);
        }

        public SummonComponent GetOldestSummon(Core owner, string summonGroupKey, string entityName)
        {
            if (owner == null) return null;
            if (!ownerSummons.TryGetValue(owner, out var list) || list.Count == 0) return null;
            
            SummonComponent oldest = null;
            var oldestTime = float.MaxValue;
            
            foreach (var summon in list.Where(summon => MatchesFilter(summon, summonGroupKey, entityName)))
            {
                // 比较生成时间（使用计算属性）
                var spawnTime = summon.RuntimeSpawnTime;
                // The strict less-than keeps the first in list order on ties, which is the
                // earliest registered.
                if (!(spawnTime < oldestTime)) continue;
                oldestTime = spawnTime;
                oldest = summon;
            }

            return oldest;
        }
        
        /// <summary>
        /// 如果召唤数量已达上限，销毁最老的一个（补位机制）
        /// 调用CanSummon之前应该先调用此方法
        /// </summary>
        /// <param name="owner">主人</param>
        /// <param name="maxCount">最大数量</param>
        public void ReplaceOldestIfNeeded(Core owner, int maxCount)
        {
            ReplaceOldestIfNeeded(owner, maxCount, null, null);
        }

        public void ReplaceOldestIfNeeded(Core owner, int maxCount, string summonGroupKey, string entityName)
        {
            if (owner == null) return;
            
            // Removes oldest matches until the count drops below maxCount or none match: with
            // maxCount 3 and three matches, one is removed so one slot opens.
            while (GetSummonCount(owner, summonGroupKey, entityName) >= maxCount)
            {
                var oldest = GetOldestSummon(owner, summonGroupKey, entityName);
                if (oldest == null) break;
                oldest.Remove(SummonRemovalReason.Replaced);
            }
        }
        
        /// <summary>
        /// 清除某主人的所有召唤单位
        /// </summary>
        public void ClearSummons(Core owner)
        {
            ClearSummons(owner, null, null);
        }

        public void ClearSummons(Core owner, string summonGroupKey, string entityName)
        {
            ClearSummons(owner, summonGroupKey, entityName, SummonRemovalReason.SystemClear);
        }

        public void ClearSummons(Core owner, string summonGroupKey, string entityName, SummonRemovalReason reason = SummonRemovalReason.SystemClear)
        {
            if (owner == null) return;

            // Matching reservations are released first, so pending spawns for the same filter
            // cannot commit after the clear.
            ReleaseReservations(owner, summonGroupKey, entityName);

            if (!ownerSummons.TryGetValue(owner, out var list)) return;

            // Targets are collected first, so the loop below does not iterate ownerSummons while
            // Remove may change it.
            var toRemove = new List<SummonComponent>();
            for (var i = 0; i < list.Count; i++)
            {
                if (!MatchesFilter(list[i], summonGroupKey, entityName)) continue;
                toRemove.Add(list[i]);
            }

            foreach (var summon in toRemove)
            {
                summon.Remove(reason);
            }
        }
        
        /// <summary>
        /// 清除所有召唤单位
        /// </summary>
        public void ClearAllSummons()
        {
            ReleaseAllReservations();

            // Iterates a copy, then clears both collections whether or not each Remove
            // unregistered its summon.
            foreach (var summon in new List<SummonComponent>(allSummons))
            {
                summon.Remove(SummonRemovalReason.SystemClear);
            }
            allSummons.Clear();
            ownerSummons.Clear();
        }
        
        // ==================== 命令接口 ====================
        
        /// <summary>
        /// 命令所有召唤单位攻击目标
        /// </summary>
        /// <param name="owner">主人</param>
        /// <param name="target">目标Transform</param>
        public void CommandAttack(Core owner, Transform target)
        {
            if (owner == null || target == null) return;
            if (!ownerSummons.TryGetValue(owner, out var list)) return;

            // The target's Core is looked up once and given to every summon in the owner's list,
            // without the active-root filter used elsewhere.
            var targetCore = target.GetCore();
            foreach (var summon in list)
            {
                summon.Core.SetTarget(target);
                summon.Core.SetTargetCore(targetCore);
            }
        }
        
        /// <summary>
        /// 命令所有召唤单位跟随主人
        /// </summary>
        /// <param name="owner">主人</param>
        public void CommandFollow(Core owner)
        {
            if (owner == null) return;
            if (!ownerSummons.TryGetValue(owner, out var list)) return;

            foreach (var summon in list)
            {
                // Clears the target of every summon in the owner's list.
                summon.ClearTarget();
            }
        }
        
        /// <summary>
        /// 获取所有召唤单位
        /// </summary>
        public IReadOnlyList<SummonComponent> GetAllSummons() => allSummons;
        
        // ==================== 查询接口 ====================

        /// <summary>
        /// 判断是否为召唤物
        /// </summary>
        public bool IsSummon(Core core)
        {
            if (core == null) return false;
            // Tests only for the component, not for registration.
            return core.TryGetCoreComponent<SummonComponent>(out _);
        }
        
        /// <summary>
        /// 获取召唤物的主人
        /// </summary>
        public Core GetOwner(Core summonCore)
        {
            if (summonCore == null) return null;
            return !summonCore.TryGetCoreComponent<SummonComponent>(out var summon) ? null : summon.OwnerCore;
        }

        public bool TryGetHandle(Core summonCore, out ISummonRuntimeHandle handle)
        {
            if (summonCore != null
                && summonCore.TryGetCoreComponent<SummonComponent>(out var summon))
            {
                handle = summon;
                return true;
            }

            handle = null;
            return false;
        }

        public bool TryEnsureHandle(Core summonCore, out ISummonRuntimeHandle handle)
        {
            // Refuses any core whose EntityType is not Summon, even if it already carries a
            // SummonComponent.
            if (summonCore == null || summonCore.EntityType != EntityType.Summon)
            {
                handle = null;
                return false;
            }

            if (!summonCore.TryGetCoreComponent<SummonComponent>(out var summon))
            {
                // Adds the Unity component and also records it in the Core's own component
                // collection, so that TryGetCoreComponent can find it later.
                summon = summonCore.gameObject.AddComponent<SummonComponent>();
                summonCore.AddComponent(summon);
            }

            // Runs on every call, including for a component that already existed.
            summon.AutoInitialize(summonCore);
            handle = summon;
            return true;
        }

        private static bool MatchesFilter(SummonComponent summon, string summonGroupKey, string entityName)
        {
            if (summon == null || summon.Core == null || summon.Core.Root == null || !summon.Core.Root.activeInHierarchy)
                return false;

            if (!string.IsNullOrEmpty(summonGroupKey) && summon.SummonGroupKey != summonGroupKey)
                return false;

            // A summon with null EntityData never matches a non-empty entity name.
            if (!string.IsNullOrEmpty(entityName) && summon.Core.EntityData?.EntityName != entityName)
                    return false;

            return true;
        }

        internal bool IsPlacementOccupied(Core owner, Vector3 position, float separationRadius, SummonComponent ignoredSummon)
        {
            // A non-positive radius on the requested spot disables the check entirely.
            if (owner == null || separationRadius <= 0f)
                return false;

            if (ownerSummons.TryGetValue(owner, out var list))
            {
                for (var i = 0; i < list.Count; i++)
                {
                    var summon = list[i];
                    if (summon == ignoredSummon || !IsRegisteredAndActive(summon) || summon.SeparationRadius <= 0f)
                        continue;

                    var minDistance = separationRadius + summon.SeparationRadius;
                    // Distance is measured on x and y only; the spot overlaps when closer than the
                    // sum of radii. For example, radii 0.5 and 1 give 1.5, squared 2.25, and an
                    // offset of (1,1), squared 2, counts as occupied.
                    if (((Vector2)(summon.Core.Position - position)).sqrMagnitude < minDistance * minDistance)
                        return true;
                }
            }

            // Checks only the same owner's reservations, so pending spawns also reserve their
            // space.
            for (var i = 0; i < pendingSpawnReservations.Count; i++)
            {
                var reservation = pendingSpawnReservations[i];
                if (!reservation.IsActive || reservation.Owner != owner || reservation.SeparationRadius <= 0f)
                    continue;

                var minDistance = separationRadius + reservation.SeparationRadius;
                if (((Vector2)(reservation.Position - position)).sqrMagnitude < minDistance * minDistance)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Returns an x offset that pushes the summon away from each overlapping sibling and does
        /// not move anything itself. For example, with radii 1 and 1 (required 2), self at x 0.5
        /// and another at x 0, the push is +1.5.
        /// </summary>
        internal float GetSoftSeparationOffsetX(SummonComponent summon)
        {
            if (!IsRegisteredAndActive(summon) || summon.OwnerCore == null || summon.SeparationRadius <= 0f)
                return 0f;
            if (!ownerSummons.TryGetValue(summon.OwnerCore, out var list))
                return 0f;

            var offset = 0f;
            var ownIndex = list.IndexOf(summon);
            for (var i = 0; i < list.Count; i++)
            {
                var other = list[i];
                if (other == summon || !IsRegisteredAndActive(other) || other.SeparationRadius <= 0f)
                    continue;

                var required = summon.SeparationRadius + other.SeparationRadius;
                var raw = summon.Core.Position.x - other.Core.Position.x;
                var distance = Mathf.Abs(raw);
                if (distance >= required)
                    continue;

                // When two siblings sit at the same x, the one earlier in the owner's list moves
                // left and the later one moves right, so they split apart.
                var direction = distance > Mathf.Epsilon
                    ? Mathf.Sign(raw)
                    : (ownIndex <= i ? -1f : 1f);
                offset += direction * (required - distance);
            }

            return offset;
        }

        /// <summary>
        /// Expects a non-null owner; the public callers check it before calling.
        /// </summary>
        private int GetEffectiveSummonCount(Core owner, string summonGroupKey, string entityName, SummonCapacityScope capacityScope)
        {
            var count = 0;
            if (ownerSummons.TryGetValue(owner, out var list))
            {
                for (var i = 0; i < list.Count; i++)
                {
                    if (MatchesCapacityFilter(list[i], summonGroupKey, entityName, capacityScope))
                        count++;
                }
            }

            for (var i = 0; i < pendingSpawnReservations.Count; i++)
            {
                var reservation = pendingSpawnReservations[i];
                if (!MatchesCapacityFilter(reservation, owner, summonGroupKey, entityName, capacityScope))
                    continue;

                // Each reservation adds one slot. Its prepared summon is subtracted if it is
                // already registered and counted, so it isn't counted twice. Its replacement is
                // subtracted while still counted, so with three live units and one replacing
                // reservation the total stays 3.
                count++;
                if (allSummons.Contains(reservation.PreparedSummon)
                    && IsRegisteredAndActive(reservation.PreparedSummon)
                    && MatchesCapacityFilter(reservation.PreparedSummon, summonGroupKey, entityName, capacityScope))
                    count--;

                if (IsRegisteredAndActive(reservation.Replacement)
                    && MatchesCapacityFilter(reservation.Replacement, summonGroupKey, entityName, capacityScope))
                    count--;
            }

            return count;
        }

        private int GetEffectiveGlobalSummonCount()
        {
            var count = 0;
            // The same accounting as the per-owner count, applied to every owner with no group or
            // name filter.
            for (var i = 0; i < allSummons.Count; i++)
            {
                if (IsRegisteredAndActive(allSummons[i]))
                    count++;
            }

            for (var i = 0; i < pendingSpawnReservations.Count; i++)
            {
                var reservation = pendingSpawnReservations[i];
                if (!reservation.IsActive)
                    continue;

                count++;
                if (allSummons.Contains(reservation.PreparedSummon)
                    && IsRegisteredAndActive(reservation.PreparedSummon))
                    count--;

                if (IsRegisteredAndActive(reservation.Replacement))
                    count--;
            }

            return count;
        }

        private SummonComponent GetOldestUnreservedSummon(Core owner, string summonGroupKey, string entityName, SummonCapacityScope capacityScope)
        {
            if (!ownerSummons.TryGetValue(owner, out var list))
                return null;

            SummonComponent oldest = null;
            var oldestTime = float.MaxValue;
            for (var i = 0; i < list.Count; i++)
            {
                var summon = list[i];
                // Uses capacity-scope matching and skips units already claimed by a reservation;
                // the strict comparison keeps the earliest-registered summon on ties.
                if (!MatchesCapacityFilter(summon, summonGroupKey, entityName, capacityScope)
                    || IsReplacementReserved(summon)
                    || summon.RuntimeSpawnTime >= oldestTime)
                {
                    continue;
                }

                oldestTime = summon.RuntimeSpawnTime;
                oldest = summon;
            }

            return oldest;
        }

        private bool IsReplacementReserved(SummonComponent summon)
        {
            for (var i = 0; i < pendingSpawnReservations.Count; i++)
            {
                // Counts a summon as claimed if it is the replacement or the prepared summon of
                // any active reservation.
                if (pendingSpawnReservations[i].IsActive
                    && (pendingSpawnReservations[i].Replacement == summon
                        || pendingSpawnReservations[i].PreparedSummon == summon))
                    return true;
            }

            return false;
        }

        private bool IsPreparedSummonPending(SummonComponent summon)
        {
            for (var i = 0; i < pendingSpawnReservations.Count; i++)
            {
                if (pendingSpawnReservations[i].IsActive
                    && pendingSpawnReservations[i].PreparedSummon == summon)
                    return true;
            }

            return false;
        }

        private bool TryTakeReservation(SummonSpawnReservation reservation)
        {
            if (reservation == null || !reservation.IsActive) return false;

            var index = pendingSpawnReservations.IndexOf(reservation);
            if (index < 0) return false;

            // Removal and deactivation happen together, so this returns true at most once per
            // reservation.
            pendingSpawnReservations.RemoveAt(index);
            reservation.IsActive = false;
            return true;
        }

        private void ReleaseReservations(Core owner, string summonGroupKey = null, string entityName = null)
        {
            // Iterates backwards so that RemoveAt does not skip the next entry; an empty key or
            // name acts as a wildcard.
            for (var i = pendingSpawnReservations.Count - 1; i >= 0; i--)
            {
                var reservation = pendingSpawnReservations[i];
                if (reservation.Owner != owner) continue;
                if (!string.IsNullOrEmpty(summonGroupKey) && reservation.GroupKey != summonGroupKey) continue;
                if (!string.IsNullOrEmpty(entityName) && reservation.EntityName != entityName) continue;

                reservation.IsActive = false;
                pendingSpawnReservations.RemoveAt(i);
            }
        }

        private void ReleaseAllReservations()
        {
            // Each reservation is marked inactive before the list is cleared, so holders of a
            // reservation see it as ended.
            for (var i = 0; i < pendingSpawnReservations.Count; i++)
                pendingSpawnReservations[i].IsActive = false;

            pendingSpawnReservations.Clear();
        }

        private static bool MatchesCapacityFilter(SummonComponent summon, string summonGroupKey, string entityName, SummonCapacityScope capacityScope)
        {
            // GroupTotal drops the entity name, so every unit in the group counts toward one
            // shared cap.
            return MatchesFilter(
                summon,
                summonGroupKey,
                capacityScope == SummonCapacityScope.GroupTotal ? null : entityName);
        }

        private static bool MatchesCapacityFilter(SummonSpawnReservation reservation, Core owner, string summonGroupKey, string entityName, SummonCapacityScope capacityScope)
        {
            if (!reservation.IsActive || reservation.Owner != owner) return false;
            if (!string.IsNullOrEmpty(summonGroupKey) && reservation.GroupKey != summonGroupKey) return false;
            // For reservations, the entity name is compared only under GroupAndEntity.
            if (capacityScope == SummonCapacityScope.GroupAndEntity && !string.IsNullOrEmpty(entityName)
                && reservation.EntityName != entityName)
            {
                return false;
            }

            return true;
        }

        private static bool IsRegisteredAndActive(SummonComponent summon)
        {
            // Checks only that the summon, its core and root exist and that the root is active; it
            // does not consult allSummons, which is why the count methods test Contains
            // separately.
            return summon != null && summon.Core != null && summon.Core.Root != null && summon.Core.Root.activeInHierarchy;
        }

        private void RefreshBodyInteractionsForCore(Core core)
        {
            if (core == null) return;

            for (var i = 0; i < allSummons.Count; i++)
            {
                var summon = allSummons[i];
                if (!IsRegisteredAndActive(summon)) continue;

                // Only active summons are refreshed, each against the given core.
                summon.RefreshBodyInteraction(core);
            }
        }

        private void RefreshAllBodyInteractions()
        {
            for (var i = 0; i < allSummons.Count; i++)
            {
                var summon = allSummons[i];
                if (!IsRegisteredAndActive(summon)) continue;

                // Reapplies the full body setup on each active summon, for example after one
                // leaves the registry.
                summon.ApplyBodyInteractionRuntimeSetup();
            }
        }
    }
}
