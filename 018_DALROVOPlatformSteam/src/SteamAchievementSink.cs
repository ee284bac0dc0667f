/*
 * Forwards achievement unlocks to Steam through PlatformServiceFactory and reads Steam's unlocked
 * achievements back as canonical ids. Unlocks requested before InitializeAsync reports ready are
 * queued and sent once it succeeds. Ready means the shared platform service is initialized and
 * reports the name "Steam". POBAchievementIdMapRegistry, keyed by Name, translates ids in both
 * directions. A failure while reading from Steam drops the sink back to not ready and raises
 * ReadyStateChanged.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Steamworks;
using UnityEngine;

namespace DALROVO.Platform.Steam
{
    /// <summary>
    /// Steam achievement sink bridged to the DALROVO platform service.
    /// </summary>
    public sealed class SteamAchievementSink : IAchievementSink
    {
        /// <summary>
        /// A set, so repeated unlocks of one id while not ready are sent only once.
        /// </summary>
        private readonly HashSet<string> _pendingUnlocks = new HashSet<string>();
        private bool _isReady;

        public string Name => "Steam";
        public bool IsReady => _isReady;

        // Progress below 100% is not forwarded; SetProgress only unlocks on completion.
        public bool SupportsProgress => false;

        public bool OwnsPersistence => false;

        public event System.Action ReadyStateChanged;

        public UniTask<bool> InitializeAsync()
        {
            bool wasReady = _isReady;

            // Reuse existing platform service initialization.
            PlatformServiceFactory.Instance.Initialize();

            // Both checks must pass: an initialized service under another platform name leaves the
            // sink not ready, so unlocks keep queuing.
            _isReady = PlatformServiceFactory.Instance.IsInitialized &&
                       string.Equals(PlatformServiceFactory.Instance.PlatformName, "Steam", StringComparison.Ordinal);

            if (_isReady)
            {
                // Queued unlocks are sent before ReadyStateChanged fires, so listeners already see
                // them as sent.
                FlushPendingUnlocks();
            }

            // Raised only on a transition, so a repeat call while already ready raises no event.
            if (wasReady != _isReady)
            {
                ReadyStateChanged?.Invoke();
            }

            return UniTask.FromResult(_isReady);
        }

        public void Unlock(string canonicalId)
        {
            // Null or empty ids are dropped, not queued.
            if (string.IsNullOrEmpty(canonicalId))
            {
                return;
            }

            if (!_isReady)
            {
                _pendingUnlocks.Add(canonicalId);
                return;
            }

            PlatformServiceFactory.Instance.UnlockAchievementById(POBAchievementIdMapRegistry.ToPlatformId(Name, canonicalId));
        }

        public void SetProgress(string canonicalId, float progress01)
        {
            // Lower values are discarded and not stored: 0.99 does nothing, while 1.0 or 1.5
            // unlocks.
            if (progress01 >= 1f)
            {
                Unlock(canonicalId);
            }
        }

        public UniTask<IReadOnlyCollection<string>> GetUnlockedAsync()
        {
            List<string> unlocked = new List<string>();
            if (!_isReady)
            {
                // While not ready this is empty and does not include queued unlocks.
                return UniTask.FromResult<IReadOnlyCollection<string>>(unlocked);
            }

            try
            {
                uint count = SteamUserStats.GetNumAchievements();
                for (uint i = 0; i < count; i++)
                {
                    string apiName = SteamUserStats.GetAchievementName(i);
                    if (string.IsNullOrEmpty(apiName))
                    {
                        continue;
                    }

                    SteamUserStats.GetAchievement(apiName, out bool achieved);
                    if (!achieved)
                    {
                        continue;
                    }

                    // Steam achievements with no canonical mapping are left out.
                    string canonicalId = POBAchievementIdMapRegistry.ToCanonicalId(Name, apiName);
                    if (!string.IsNullOrEmpty(canonicalId))
                    {
                        unlocked.Add(canonicalId);
                    }
                }
            }
            catch (Exception ex)
            {
                // The ids collected before the exception are still returned below.
                _isReady = false;
                Debug.LogWarning("[SteamAchievementSink] Failed to read Steam achievements: " + ex.Message);
                ReadyStateChanged?.Invoke();
            }

            return UniTask.FromResult<IReadOnlyCollection<string>>(unlocked);
        }

        private void FlushPendingUnlocks()
        {
            if (_pendingUnlocks.Count == 0)
            {
                return;
            }

            foreach (string canonicalId in _pendingUnlocks)
            {
                PlatformServiceFactory.Instance.UnlockAchievementById(POBAchievementIdMapRegistry.ToPlatformId(Name, canonicalId));
            }

            // Cleared after the loop because a HashSet cannot be modified while it is being
            // enumerated.
            _pendingUnlocks.Clear();
        }
    }
}
