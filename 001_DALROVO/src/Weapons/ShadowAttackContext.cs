/*
 * Immutable description of a shadow replay hit: the owner core, the weapon, the settings, and an
 * optional source and runtime context. Hit and projectile code can read DamageMultiplier and
 * IsShadowReplay from it, and WithRuntimeContext returns a copy only when the runtime context
 * changes.
 */
using DALROVO.CoreSystem;

namespace DALROVO.Weapons
{
    public sealed class ShadowAttackContext
    {
        /// <summary>
        /// Null settings become the defaults, and a null source falls back to the weapon data.
        /// </summary>
        public ShadowAttackContext(Core ownerCore, WeaponDataSO weaponData, ShadowAttackReplaySettings settings, object source = null, object runtimeContext = null)
        {
            OwnerCore = ownerCore;
            WeaponData = weaponData;
            Settings = ShadowAttackReplaySettings.OrDefault(settings);
            Source = source ?? weaponData;
            RuntimeContext = runtimeContext;
        }

        public Core OwnerCore { get; }
        public WeaponDataSO WeaponData { get; }
        public ShadowAttackReplaySettings Settings { get; }
        public object Source { get; }
        public object RuntimeContext { get; }
        public float DamageMultiplier => Settings.DamageMultiplier;
        public bool IsShadowReplay => true;

        public ShadowAttackContext WithRuntimeContext(object runtimeContext)
        {
            // Passing the current context returns the same instance without allocating.
            return runtimeContext == RuntimeContext ? this : new ShadowAttackContext(OwnerCore, WeaponData, Settings, Source, runtimeContext);
        }
    }
}
