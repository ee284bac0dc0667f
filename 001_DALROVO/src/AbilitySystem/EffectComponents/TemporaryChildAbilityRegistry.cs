/*
 * Keeps a static table of temporary child abilities, one per key, each with an expiry tween and a
 * list of owner tokens. TryInstall either creates the handler through the caller's function or,
 * for a key already present, adds the owner, restarts the timer and returns the existing handler.
 * An entry ends when its timer completes, its tween is killed from outside, its last owner leaves,
 * or an explicit uninstall, cleanup or ClearAll reaches it. UninstallEntry is the only place that
 * calls OnRemove.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using DALROVO;
using UnityEngine;

namespace DALROVO.AbilitySystem.EffectComponents
{
    /// <summary>
    /// 临时子 Ability 的显式运行时登记表。同 key 重复安装只刷新倒计时并保留首个实例；
    /// OwnerToken 表示当前能力已拥有的安装归属，倒计时由登记表统一保管。
    /// </summary>
    public static class TemporaryChildAbilityRegistry
    {
        private static readonly Dictionary<TemporaryChildAbilityKey, TemporaryChildAbilityRegistryEntry> Entries =
            new Dictionary<TemporaryChildAbilityKey, TemporaryChildAbilityRegistryEntry>();

        public static bool TryInstall(
            TemporaryChildAbilityKey key,
            object ownerToken,
            float duration,
            Func<AbilityHandler> installFunc,
            out AbilityHandler handler)
        {
            CleanupInvalidEntries();

            if (!key.IsValid)
            {
                Debug.LogWarning("[TemporaryChildAbilityRegistry] TargetCore 或 ChildAbility 无效，跳过临时子 Ability 安装。");
                handler = null;
                return false;
            }

            // Zero or negative durations are rejected before the lookup, so they never refresh an
            // existing entry either.
            if (duration <= 0f)
            {
                Debug.LogWarning("[TemporaryChildAbilityRegistry] Duration 必须大于 0，跳过临时子 Ability 安装。");
                handler = null;
                return false;
            }

            if (Entries.TryGetValue(key, out TemporaryChildAbilityRegistryEntry entry))
            {
                AddOwnerToken(entry, ownerToken);
                // The timer is restarted with the new duration, not extended. If an entry is
                // installed for 5 s at t=0 and again for 2 s at t=3, it expires at t=5, not t=8.
                RefreshExpiration(key, entry, duration);
                handler = entry.Handler;
                return true;
            }

            handler = installFunc?.Invoke();
            if (handler == null)
            {
                Debug.LogError("[TemporaryChildAbilityRegistry] installFunc 未返回有效 AbilityHandler，无法登记临时子 Ability。");
                return false;
            }

            entry = new TemporaryChildAbilityRegistryEntry { Handler = handler };
            // A null ownerToken is not recorded. Such an entry has no owner who can release it, so
            // it lasts until expiry or TryUninstall.
            AddOwnerToken(entry, ownerToken);
            Entries[key] = entry;
            RefreshExpiration(key, entry, duration);
            return true;
        }

        public static bool TryUninstall(TemporaryChildAbilityKey key)
        {
            CleanupInvalidEntries();

            if (!Entries.TryGetValue(key, out TemporaryChildAbilityRegistryEntry entry))
            {
                return false;
            }

            UninstallEntry(key, entry);
            return true;
        }

        public static bool TryUninstallOwned(TemporaryChildAbilityKey key, object ownerToken)
        {
            CleanupInvalidEntries();

            if (!Entries.TryGetValue(key, out TemporaryChildAbilityRegistryEntry entry) ||
                !RemoveOwnerToken(entry, ownerToken))
            {
                return false;
            }

            // The handler stays installed while any other owner remains. Only the last owner's
            // release uninstalls it, and true is returned in both cases.
            if (entry.OwnerTokens.Count == 0)
            {
                UninstallEntry(key, entry);
            }

            return true;
        }

        /// <summary>
        /// Returns how many entries this owner was released from, including those still held by
        /// other owners. Keys are copied because UninstallEntry removes from Entries during the
        /// loop.
        /// </summary>
        public static int TryUninstallAllOwned(object ownerToken)
        {
            CleanupInvalidEntries();
            if (ownerToken == null || Entries.Count == 0)
            {
                return 0;
            }

            int removedCount = 0;
            List<TemporaryChildAbilityKey> keys = new List<TemporaryChildAbilityKey>(Entries.Keys);
            for (int i = 0; i < keys.Count; i++)
            {
                if (!Entries.TryGetValue(keys[i], out TemporaryChildAbilityRegistryEntry entry) ||
                    !RemoveOwnerToken(entry, ownerToken))
                {
                    continue;
                }

                if (entry.OwnerTokens.Count == 0)
                {
                    UninstallEntry(keys[i], entry);
                }

                removedCount++;
            }

            return removedCount;
        }

        /// <summary>
        /// Invalid entries go through UninstallEntry, so their tweens are killed and any remaining
        /// handler gets OnRemove. Keys are collected first because the dictionary cannot change
        /// while it is enumerated.
        /// </summary>
        public static void CleanupInvalidEntries()
        {
            if (Entries.Count == 0)
            {
                return;
            }

            List<TemporaryChildAbilityKey> invalidKeys = new List<TemporaryChildAbilityKey>();
            foreach (KeyValuePair<TemporaryChildAbilityKey, TemporaryChildAbilityRegistryEntry> item in Entries)
            {
                if (item.Key.IsValid && item.Value?.Handler != null)
                {
                    continue;
                }

                invalidKeys.Add(item.Key);
            }

            for (int i = 0; i < invalidKeys.Count; i++)
            {
                if (Entries.TryGetValue(invalidKeys[i], out TemporaryChildAbilityRegistryEntry entry))
                {
                    UninstallEntry(invalidKeys[i], entry);
                }
            }
        }

        public static void ClearAll()
        {
            if (Entries.Count == 0)
            {
                return;
            }

            List<TemporaryChildAbilityKey> keys = new List<TemporaryChildAbilityKey>(Entries.Keys);
            for (int i = 0; i < keys.Count; i++)
            {
                if (Entries.TryGetValue(keys[i], out TemporaryChildAbilityRegistryEntry entry))
                {
                    UninstallEntry(keys[i], entry);
                }
            }
        }

        /// <summary>
        /// Kills any previous timer first, with its kill callback suppressed, then starts a delay
        /// bound through LocalTimeTweenBinding to the target core. On completion, the entry is
        /// uninstalled only if it is still the one stored under the key. SetLink with KillOnDisable
        /// kills the tween when the core's GameObject is disabled, and HandleTweenKill then
        /// uninstalls the entry as well.
        /// </summary>
        private static void RefreshExpiration(
            TemporaryChildAbilityKey key,
            TemporaryChildAbilityRegistryEntry entry,
            float duration)
        {
            KillExpirationTween(entry);

            // Declared before assignment so the kill lambda captures the variable and sees the
            // tween once DelayedCall returns.
            Tween expirationTween = null;
            expirationTween = DALROVO.AbilitySystem.LocalTimeTweenBinding.DelayedCall(
                    duration,
                    () =>
                    {
                        if (!Entries.TryGetValue(key, out TemporaryChildAbilityRegistryEntry currentEntry) ||
                            !ReferenceEquals(currentEntry, entry))
                        {
                            return;
                        }

                        UninstallEntry(key, currentEntry);
                    },
                    key.TargetCore,
                    () => HandleTweenKill(key, entry, expirationTween))
                .SetLink(key.TargetCore.gameObject, LinkBehaviour.KillOnDisable);

            entry.ExpirationTween = expirationTween;
        }

        /// <summary>
        /// Uninstalls only on an outside kill. It skips kills made by KillExpirationTween, entries
        /// replaced or removed under the key, and tweens that are no longer the entry's current
        /// timer.
        /// </summary>
        private static void HandleTweenKill(
            TemporaryChildAbilityKey key,
            TemporaryChildAbilityRegistryEntry entry,
            Tween tween)
        {
            if (entry.SuppressTweenKillCallback)
            {
                return;
            }

            if (!Entries.TryGetValue(key, out TemporaryChildAbilityRegistryEntry currentEntry) ||
                !ReferenceEquals(currentEntry, entry))
            {
                return;
            }

            if (!ReferenceEquals(entry.ExpirationTween, tween))
            {
                return;
            }

            UninstallEntry(key, entry);
        }

        /// <summary>
        /// The field is cleared before Kill and the suppress flag is raised around it, so the kill
        /// callback that Kill runs leaves the entry installed.
        /// </summary>
        private static void KillExpirationTween(TemporaryChildAbilityRegistryEntry entry)
        {
            Tween tween = entry.ExpirationTween;
            entry.ExpirationTween = null;
            if (tween == null)
            {
                return;
            }

            entry.SuppressTweenKillCallback = true;
            tween.Kill();
            entry.SuppressTweenKillCallback = false;
        }

        /// <summary>
        /// Removing the key first makes the kill callback and later lookups treat the entry as
        /// gone. The handler and tokens are then cleared so a stale reference to the entry holds
        /// nothing.
        /// </summary>
        private static void UninstallEntry(TemporaryChildAbilityKey key, TemporaryChildAbilityRegistryEntry entry)
        {
            Entries.Remove(key);
            KillExpirationTween(entry);
            entry.Handler?.OnRemove();
            entry.Handler = null;
            entry.OwnerTokens.Clear();
        }

        private static void AddOwnerToken(TemporaryChildAbilityRegistryEntry entry, object ownerToken)
        {
            if (ownerToken == null)
            {
                return;
            }

            // Tokens are compared by reference and added at most once, so an owner that installs
            // several times needs only one release.
            for (int i = 0; i < entry.OwnerTokens.Count; i++)
            {
                if (ReferenceEquals(entry.OwnerTokens[i], ownerToken))
                {
                    return;
                }
            }

            entry.OwnerTokens.Add(ownerToken);
        }

        /// <summary>
        /// Returns false for a null token or one that is not listed, which makes the owned
        /// uninstall methods skip the entry.
        /// </summary>
        private static bool RemoveOwnerToken(TemporaryChildAbilityRegistryEntry entry, object ownerToken)
        {
            if (ownerToken == null)
            {
                return false;
            }

            for (int i = 0; i < entry.OwnerTokens.Count; i++)
            {
                if (!ReferenceEquals(entry.OwnerTokens[i], ownerToken))
                {
                    continue;
                }

                entry.OwnerTokens.RemoveAt(i);
                return true;
            }

            return false;
        }
    }

    /// <summary>
    /// Mutable per-key state: the handler, the current expiry tween, the flag that mutes the kill
    /// callback during internal kills, and the owner tokens, compared by reference.
    /// </summary>
    internal sealed class TemporaryChildAbilityRegistryEntry
    {
        public AbilityHandler Handler { get; set; }
        public Tween ExpirationTween { get; set; }
        public bool SuppressTweenKillCallback { get; set; }
        public List<object> OwnerTokens { get; } = new List<object>();
    }
}
