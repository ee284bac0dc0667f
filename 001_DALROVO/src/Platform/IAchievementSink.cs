using System.Collections.Generic;
using Cysharp.Threading.Tasks;

namespace DALROVO.Platform
{
    /// <summary>
    /// Notification adapter for an external achievement/event backend. Unity gameplay code owns
    /// achievement semantics; a sink only forwards a validated canonical ID to its backend.
    /// </summary>
    public interface IAchievementSink
    {
        /// <summary>
        /// Name identifies the backend.
        /// </summary>
        string Name { get; }
        bool IsReady { get; }
        /// <summary>
        /// When false, SetProgress calls may have no effect.
        /// </summary>
        bool SupportsProgress { get; }

        /// <summary>Whether the backend, not POB local save categories, owns reload persistence.</summary>
        bool OwnsPersistence { get; }

        event System.Action ReadyStateChanged;

        /// <summary>
        /// The result reports whether initialization succeeded.
        /// </summary>
        UniTask<bool> InitializeAsync();
        void Unlock(string canonicalId);
        /// <summary>
        /// progress01 is a fraction from 0 to 1, for example 0.5 for half.
        /// </summary>
        void SetProgress(string canonicalId, float progress01);
        UniTask<IReadOnlyCollection<string>> GetUnlockedAsync();
    }
}
