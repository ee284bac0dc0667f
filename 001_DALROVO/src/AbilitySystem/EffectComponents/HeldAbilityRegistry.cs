/*
 * Keeps a process-wide static table of held child abilities, with one handler per key and the
 * owner token that installed it. TryInstall runs the caller's install function only for a new,
 * valid key. The two uninstall methods call OnRemove on the handler before dropping the entry, and
 * TryUninstallOwned does so only for the installing owner. Each public call except ClearAll first
 * purges entries whose key became invalid or whose handler is null.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DALROVO.AbilitySystem.EffectComponents
{
    /// <summary>
    /// 维持型子能力运行时登记表。
    /// </summary>
    public static class HeldAbilityRegistry
    {
        private static readonly Dictionary<HeldAbilityKey, HeldAbilityRegistryEntry> Entries =
            new Dictionary<HeldAbilityKey, HeldAbilityRegistryEntry>();

        public static bool TryInstall(
            HeldAbilityKey key,
            object ownerToken,
            Func<AbilityHandler> installFunc,
            out AbilityHandler handler)
        {
            CleanupInvalidEntries();

            if (!key.IsValid)
            {
                Debug.LogWarning("[HeldAbilityRegistry] OwnerCore 或 ChildAbility 无效，跳过维持型子能力安装。");
                handler = null;
                return false;
            }

            if (Entries.TryGetValue(key, out HeldAbilityRegistryEntry entry))
            {
                // Owner tokens are compared by reference. A repeat install from the same owner
                // returns false with no handler, just as a conflict does, only without the
                // warning.
                if (entry.OwnerToken == ownerToken)
                {
                    handler = null;
                    return false;
                }

                Debug.LogWarning($"[HeldAbilityRegistry] 维持型子能力 key 冲突，保留首个实例：{key.ChildAbility.name} / {key.SlotKey}");
                handler = null;
                return false;
            }

            // installFunc runs only after every check passes, so a rejected or duplicate key never
            // creates a handler.
            handler = installFunc?.Invoke();
            if (handler == null)
            {
                Debug.LogError("[HeldAbilityRegistry] installFunc 未返回有效 AbilityHandler，无法登记维持型子能力。");
                return false;
            }

            Entries[key] = new HeldAbilityRegistryEntry(handler, ownerToken);
            return true;
        }

        public static bool TryUninstall(HeldAbilityKey key)
        {
            CleanupInvalidEntries();

            if (!Entries.TryGetValue(key, out HeldAbilityRegistryEntry entry))
            {
                return false;
            }

            entry.Handler?.OnRemove();
            Entries.Remove(key);
            return true;
        }

        public static bool TryUninstallOwned(HeldAbilityKey key, object ownerToken)
        {
            CleanupInvalidEntries();

            if (!Entries.TryGetValue(key, out HeldAbilityRegistryEntry entry) || entry.OwnerToken != ownerToken)
            {
                return false;
            }

            entry.Handler?.OnRemove();
            Entries.Remove(key);
            return true;
        }

        /// <summary>
        /// Purged entries are dropped without calling OnRemove. Keys are gathered first and removed
        /// afterwards because a Dictionary cannot be modified while it is enumerated. The pooled
        /// list is released in finally even if removal throws.
        /// </summary>
        public static void CleanupInvalidEntries()
        {
            if (Entries.Count == 0) return;

            List<HeldAbilityKey> invalidKeys = DALROVO.ListPool<HeldAbilityKey>.Get();
            try
            {
                foreach (KeyValuePair<HeldAbilityKey, HeldAbilityRegistryEntry> item in Entries)
                {
                    if (item.Key.IsValid && item.Value.Handler != null)
                    {
                        continue;
                    }

                    invalidKeys.Add(item.Key);
                }

                foreach (HeldAbilityKey key in invalidKeys)
                {
                    Entries.Remove(key);
                }
            }
            finally
            {
                DALROVO.ListPool<HeldAbilityKey>.Release(invalidKeys);
            }
        }
        /// <summary>
        /// Drops every entry without calling OnRemove on any handler.
        /// </summary>
        public static void ClearAll()
        {
            Entries.Clear();
        }
    }
}
