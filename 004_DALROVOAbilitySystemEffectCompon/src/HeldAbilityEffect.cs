/*
 * Installs or uninstalls a child ability through the shared HeldAbilityRegistry, keyed by the
 * owning core, the configured child ability and a slot key. ExecuteEffect takes the operation from
 * data, and OnRemove releases only an install made in Install mode.
 */
#nullable disable
using System;
using DALROVO.CoreSystem;
using Sirenix.OdinInspector;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.EffectComponents
{
    [MovedFrom(true, null, "POB.Runtime")]
    public class HeldAbilityEffect : EffectComponent<HeldAbilityEffectData>
    {
        public override void ExecuteEffect(Core target)
        {
            // A fresh key is built from current data on each use; an invalid key logs a warning
            // and stops before any registry call.
            if (!BuildKey().IsValid)
            {
                Debug.LogWarning("[HeldAbilityEffect] ChildAbility 未配置，无法执行维持型子能力装卸。");
                return;
            }

            switch (data.Operation)
            {
                case HeldAbilityOperation.Install:
                    // InstallChildAbility is handed over as a delegate rather than called here,
                    // and the out result is discarded.
                    HeldAbilityRegistry.TryInstall(BuildKey(), this, InstallChildAbility, out _);
                    break;
                case HeldAbilityOperation.Uninstall:
                    HeldAbilityRegistry.TryUninstall(BuildKey());
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        public override void OnRemove()
        {
            if (data.Operation != HeldAbilityOperation.Install)
                return;
            // Passes this instance, the same object given to TryInstall as its second argument.
            if (BuildKey().IsValid)
                HeldAbilityRegistry.TryUninstallOwned(BuildKey(), this);
        }

        private AbilityHandler InstallChildAbility()
        {
            return AbilityHandler.InstallRuntimeChildAbility(spawnSource, core, data.ChildAbility, this);
        }

        private HeldAbilityKey BuildKey()
        {
            return new HeldAbilityKey(core, data.ChildAbility, data.SlotKey);
        }
    }
}
