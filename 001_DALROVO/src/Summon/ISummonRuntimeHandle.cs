/*
 * Declares what a summon exposes at runtime: its own Core, its owner's Core, a group key, floating
 * settings, and an Initialize and Remove lifecycle.
 */
using DALROVO.CoreSystem;
using UnityEngine;

namespace DALROVO.Summon
{
    public interface ISummonRuntimeHandle
    {
        DALROVO.CoreSystem.Core Core { get; }
        DALROVO.CoreSystem.Core OwnerCore { get; }
        string SummonGroupKey { get; }
        bool IsFloating { get; }
        FloatingSettings FloatingConfig { get; }

        /// <summary>
        /// Subscribers receive the handle itself as the argument.
        /// </summary>
        event System.Action<ISummonRuntimeHandle> BeforeRemove;

        void Initialize(DALROVO.CoreSystem.Core owner, SummonSettings settings, string summonEntityName = null);
        void SetSummonGroupKey(string key);
        void Remove(SummonRemovalReason reason);
        void UpdateFloatingRotation(Vector3 velocity);
    }
}
