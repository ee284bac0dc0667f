/*
 * Provides two static registries for summons. SummonRuntime is a facade over one registered
 * ISummonRuntimeService. While no service is registered, every query returns a neutral result:
 * zero, an empty list, false or nothing. Its optional setting-modifier resolver passes base values
 * through when absent. SummonSpawnBlockRegistry keeps per-owner reference counts of spawn blocks
 * keyed by group and entity name, where a missing name acts as a wildcard. Both reset their static
 * state at subsystem registration, so everything is cleared when play starts.
 */
using Cysharp.Threading.Tasks;
using DG.Tweening;
using DG.Tweening.Core;
using DALROVO.CoreSystem;
using Sirenix.OdinInspector;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;



namespace DALROVO.Summon
{
    public static class SummonRuntime
    {
        private static ISummonRuntimeService service;
        private static Func<string, string, float, float> settingModifierResolver;

        private static readonly IReadOnlyList<ISummonRuntimeHandle> EmptySummons = Array.Empty<ISummonRuntimeHandle>();

        /// <summary>
        /// Raised only from RegisterProvider, and only when the newly registered provider is
        /// already ready. Subscribers added later get no replay.
        /// </summary>
        public static event Action Ready;

        public static bool IsReady => service != null && service.IsReady;
        public static ISummonRuntimeService Service => service;

        public static bool DebugFloating { get; set; }

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStaticState()
        {
            service = null;
            settingModifierResolver = null;
            Ready = null;
            DebugFloating = false;
        }

        public static void RegisterProvider(ISummonRuntimeService provider)
        {
            if (provider == null)
                return;

            // Registering the current provider again does nothing, so Ready does not fire twice
            // for it. A different provider replaces the current one without the old one being
            // unregistered.
            if (ReferenceEquals(service, provider))
                return;

            service = provider;
            if (service.IsReady)
                Ready?.Invoke();
        }

        public static void UnregisterProvider(ISummonRuntimeService provider)
        {
            // Only the registered instance can clear itself, so a stale provider unregistering
            // late cannot drop a newer one.
            if (!ReferenceEquals(service, provider))
                return;

            service = null;
        }

        public static int GetSummonCount(Core owner, string summonGroupKey = null, string entityName = null)
        {
            if (service == null)
                return 0;

            return service.GetSummonCount(owner, summonGroupKey, entityName);
        }

        public static IReadOnlyList<ISummonRuntimeHandle> GetSummons(Core owner, string summonGroupKey = null,
            string entityName = null)
        {
            if (service == null)
                return EmptySummons;

            return service.GetSummons(owner, summonGroupKey, entityName);
        }

        public static bool IsOwnedSummon(Core owner, Core summonCore)
        {
            return service != null && service.IsOwnedSummon(owner, summonCore);
        }

        public static void ClearSummons(Core owner, string summonGroupKey, string entityName, SummonRemovalReason reason = SummonRemovalReason.SystemClear)
        {
            service?.ClearSummons(owner, summonGroupKey, entityName, reason);
        }

        public static void ClearAllSummons()
        {
            service?.ClearAllSummons();
        }

        public static bool TryGetHandle(Core summonCore, out ISummonRuntimeHandle handle)
        {
            if (service != null)
                return service.TryGetHandle(summonCore, out handle);

            // Without a service, falls back to scanning the core and its children for the first
            // CoreComponent that also implements ISummonRuntimeHandle.
            if (summonCore != null)
            {
                var components = summonCore.GetComponentsInChildren<CoreComponent>();
                for (var i = 0; i < components.Length; i++)
                {
                    if (components[i] is ISummonRuntimeHandle compatibilityHandle)
                    {
                        handle = compatibilityHandle;
                        return true;
                    }
                }
            }

            handle = null;
            return false;
        }

        public static bool TryEnsureHandle(Core summonCore, out ISummonRuntimeHandle handle)
        {
            if (service != null)
                return service.TryEnsureHandle(summonCore, out handle);

            // Unlike TryGetHandle, there is no component fallback here; without a service nothing
            // is ensured.
            handle = null;
            return false;
        }

        public static void RegisterSettingModifierResolver(Func<string, string, float, float> resolver)
        {
            // Replaces any earlier resolver; passing null restores the pass-through behaviour.
            settingModifierResolver = resolver;
        }

        public static float GetModifiedSettingValue(string entityName, string statTypeName, float baseValue)
        {
            if (settingModifierResolver == null)
                return baseValue;

            return settingModifierResolver(entityName, statTypeName, baseValue);
        }
    }

    public static class SummonSpawnBlockRegistry
    {
        /// <summary>
        /// Matches cores by object identity and identity hash, bypassing any equality overrides, so
        /// a destroyed core still finds its own entry.
        /// </summary>
        private sealed class ReferenceCoreComparer : IEqualityComparer<Core>
        {
            public static readonly ReferenceCoreComparer Instance = new ReferenceCoreComparer();

            public bool Equals(Core x, Core y)
            {
                return ReferenceEquals(x, y);
            }

            public int GetHashCode(Core obj)
            {
                return RuntimeHelpers.GetHashCode(obj);
            }
        }

        /// <summary>
        /// Identifies a block target. Group and entity name are trimmed, and null, empty or
        /// whitespace-only values become null, meaning any.
        /// </summary>
        private readonly struct BlockKey : IEquatable<BlockKey>
        {
            private readonly string group;
            private readonly string entityName;

            public BlockKey(string group, string entityName)
            {
                this.group = Normalize(group);
                this.entityName = Normalize(entityName);
            }

            public bool Equals(BlockKey other)
            {
                return string.Equals(group, other.group, StringComparison.Ordinal) &&
                       string.Equals(entityName, other.entityName, StringComparison.Ordinal);
            }

            public override bool Equals(object obj)
            {
                return obj is BlockKey other && Equals(other);
            }

            public override int GetHashCode()
            {
                // unchecked lets the 17/31 hash combination wrap on overflow instead of throwing
                // in a checked context.
                unchecked
                {
                    var hash = 17;
                    hash = hash * 31 + (group != null ? StringComparer.Ordinal.GetHashCode(group) : 0);
                    hash = hash * 31 + (entityName != null ? StringComparer.Ordinal.GetHashCode(entityName) : 0);
                    return hash;
                }
            }
        }

        private static readonly Dictionary<Core, Dictionary<BlockKey, int>> blocksByOwner =
            new Dictionary<Core, Dictionary<BlockKey, int>>(ReferenceCoreComparer.Instance);

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStaticState()
        {
            blocksByOwner.Clear();
        }

        public static void AddBlock(Core owner, string group = null, string entityName = null)
        {
            // Unity's null check also rejects destroyed cores. RemoveBlock and RemoveAll test only
            // for a true null, so entries of destroyed owners can still be removed.
            if (!owner)
                return;

            if (!blocksByOwner.TryGetValue(owner, out var ownerBlocks))
            {
                ownerBlocks = new Dictionary<BlockKey, int>();
                blocksByOwner[owner] = ownerBlocks;
            }

            var key = new BlockKey(group, entityName);
            ownerBlocks.TryGetValue(key, out var count);
            // Blocks are counted: two AddBlock calls for the same key need two RemoveBlock calls
            // before that key stops blocking.
            ownerBlocks[key] = count + 1;
        }

        public static void RemoveBlock(Core owner, string group = null, string entityName = null)
        {
            if (owner is null || !blocksByOwner.TryGetValue(owner, out var ownerBlocks))
                return;

            var key = new BlockKey(group, entityName);
            if (!ownerBlocks.TryGetValue(key, out var count))
                return;

            if (count > 1)
                ownerBlocks[key] = count - 1;
            else
                ownerBlocks.Remove(key);

            // Owners with no remaining blocks are dropped, so the outer dictionary keeps no empty
            // maps.
            if (ownerBlocks.Count == 0)
                blocksByOwner.Remove(owner);
        }

        public static void RemoveAll(Core owner)
        {
            if (owner is null)
                return;

            blocksByOwner.Remove(owner);
        }

        public static bool IsBlocked(Core owner, string group = null, string entityName = null)
        {
            if (!owner || !blocksByOwner.TryGetValue(owner, out var ownerBlocks))
                return false;

            group = Normalize(group);
            entityName = Normalize(entityName);

            // A spawn is blocked by a whole-owner block, a group-wide block, an entity-wide block
            // or the exact pair. Example: AddBlock(owner, "Wolves") blocks IsBlocked(owner,
            // "Wolves", "Alpha"), but AddBlock(owner, "Wolves", "Alpha") does not block
            // IsBlocked(owner, "Wolves"). Inputs are normalized first, so " Wolves " matches
            // "Wolves".
            return ownerBlocks.ContainsKey(new BlockKey(null, null)) ||
                   (group != null && ownerBlocks.ContainsKey(new BlockKey(group, null))) ||
                   (entityName != null && ownerBlocks.ContainsKey(new BlockKey(null, entityName))) ||
                   (group != null && entityName != null && ownerBlocks.ContainsKey(new BlockKey(group, entityName)));
        }

        private static string Normalize(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }
    }
}
