/*
 * Registers extra "echo" summon spawn configs per owner Core and per registering source, for the
 * bloodkin spawn effect to read after a successful bloodkin spawn. The registration effect adds
 * its config when it executes and removes it when the effect is removed. The static registry keeps
 * a two-level map, keyed first by owner and then by source. When a Core is disabled, every
 * registration for that owner is dropped through Core.OnCoreDisable. SpawnBloodkinFromTargetEffect
 * copies the owner's current configs with Snapshot.
 */
using System.Collections.Generic;
using DALROVO.AbilitySystem;
using DALROVO.CoreSystem;
using UnityEngine;

namespace DALROVO.Summon
{
    [System.Serializable]
    public sealed class BloodkinEchoSpawnConfig
    {
        [field: SerializeField, SearchableString("GetAllEntityNames")]
        public string EntityName { get; private set; }

        [field: SerializeField]
        public string GroupKey { get; private set; } = "Class7.Bloodkin.Echo";

        [field: SerializeField]
        public Vector3 SpawnOffset { get; private set; }

        /// <summary>
        /// The Min attribute only limits inspector input to at least 1; the default of 1 keeps one
        /// echo alive per group.
        /// </summary>
        [field: SerializeField, Min(1)]
        public int MaxCount { get; private set; } = 1;

        [field: SerializeField]
        public bool ReplaceOldestWhenFull { get; private set; } = true;

        [field: SerializeField]
        public SummonSettings SettingsOverride { get; private set; }

        [field: SerializeField]
        public GameObject SpawnEffect { get; private set; }

        [field: SerializeField]
        public AudioInfo SpawnAudio { get; private set; }
    }

    /// <summary>
    /// 当前 owner 主动施放的血亲生成后，额外尝试生成的低预算回响。
    /// </summary>
    public sealed class BloodkinEchoRegistrationEffect : EffectComponent<BloodkinEchoRegistrationEffectData>
    {
        /// <summary>
        /// The target is ignored. Keying by abilityDataSo means executing again overwrites the same
        /// entry instead of adding a second echo.
        /// </summary>
        public override void ExecuteEffect(Core target)
        {
            BloodkinEchoRegistry.Register(core, abilityDataSo, data.Echo);
        }

        public override void OnRemove()
        {
            BloodkinEchoRegistry.Unregister(core, abilityDataSo);
        }
    }

    [System.Serializable]
    [AbilityComponentDoc(
        AbilityComponentDocCategory.SummonAndSubunit,
        "登记血亲回响",
        "让此 owner 的血亲大招每次成功生成映射血亲后追加低预算通用血灵。",
        "回响使用独立 GroupTotal 分组和统一生成链；Ability 卸载或 owner 失活时注销，不会按目标 EntityName 扩张上限。"
    )]
    public sealed class BloodkinEchoRegistrationEffectData
        : EffectComponentData<BloodkinEchoRegistrationEffect>
    {
        [field: SerializeField]
        public BloodkinEchoSpawnConfig Echo { get; private set; } = new BloodkinEchoSpawnConfig();
    }

    internal static class BloodkinEchoRegistry
    {
        /// <summary>
        /// Owner maps to source, and source maps to config. One owner can hold echoes from several
        /// abilities, but only one per source.
        /// </summary>
        private static readonly Dictionary<Core, Dictionary<object, BloodkinEchoSpawnConfig>> Registrations =
            new Dictionary<Core, Dictionary<object, BloodkinEchoSpawnConfig>>();

        /// <summary>
        /// Static state is cleared at subsystem registration, so it does not carry over between
        /// play sessions in the same domain.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetRuntimeState()
        {
            Registrations.Clear();
            // Unsubscribing before subscribing keeps exactly one Clear handler, even if this reset
            // runs more than once.
            Core.OnCoreDisable -= Clear;
            Core.OnCoreDisable += Clear;
        }

        internal static void Register(
            Core owner,
            object source,
            BloodkinEchoSpawnConfig config
        )
        {
            // Configs with a blank EntityName are never stored, so Snapshot never hands out one
            // that cannot spawn.
            if (
                owner == null
                || source == null
                || config == null
                || string.IsNullOrWhiteSpace(config.EntityName)
            )
                return;

            if (!Registrations.TryGetValue(owner, out var sources))
            {
                sources = new Dictionary<object, BloodkinEchoSpawnConfig>();
                Registrations.Add(owner, sources);
            }

            // The indexer replaces an existing entry for the same source rather than throwing, as
            // Add would.
            sources[source] = config;
        }

        internal static void Unregister(Core owner, object source)
        {
            if (
                owner == null
                || source == null
                || !Registrations.TryGetValue(owner, out var sources)
            )
                return;

            sources.Remove(source);

            // The owner's inner map is dropped once it is empty, so owners without echoes leave no
            // entries behind.
            if (sources.Count == 0)
                Registrations.Remove(owner);
        }

        /// <summary>
        /// The caller's list is cleared and then filled with the config references held now.
        /// Registrations made or removed later do not change the list already filled.
        /// </summary>
        internal static void Snapshot(Core owner, List<BloodkinEchoSpawnConfig> results)
        {
            results.Clear();

            if (owner == null || !Registrations.TryGetValue(owner, out var sources))
                return;

            foreach (var config in sources.Values)
                results.Add(config);
        }

        /// <summary>
        /// This handler runs on OnCoreDisable and removes all of the disabled owner's sources in
        /// one step.
        /// </summary>
        private static void Clear(Core owner)
        {
            if (owner != null)
                Registrations.Remove(owner);
        }
    }
}
