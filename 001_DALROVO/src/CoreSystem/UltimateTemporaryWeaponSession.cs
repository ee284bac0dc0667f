/*
 * Equips temporary weapons on a core and later puts back the weapons it held before. Start clones
 * every current weapon status and, for each weapon type whose runtime is a Weapon, captures a
 * runtime snapshot, then equips clones of the temporary statuses. Restore takes effect at most
 * once per session: it removes all temporary weapons, re-adds a clone of each stored status and
 * reapplies the matching snapshot by weapon type.
 */
using System.Collections.Generic;
using DALROVO.Weapons;

namespace DALROVO.CoreSystem
{
    public sealed class UltimateTemporaryWeaponSession
    {
        private readonly Core core;
        private readonly WeaponInventory weaponInventory;
        /// <summary>
        /// Clones taken at Start; statuses without WeaponData are skipped.
        /// </summary>
        private readonly List<WeaponStatus> originalStatuses = new List<WeaponStatus>();
        /// <summary>
        /// Keyed by weapon type, so only one snapshot is kept per type, and a later status of the
        /// same type overwrites the earlier one.
        /// </summary>
        private readonly Dictionary<WeaponType, WeaponRuntimeSnapshot> runtimeSnapshots =
            new Dictionary<WeaponType, WeaponRuntimeSnapshot>();
        private bool restored;

        private UltimateTemporaryWeaponSession(Core core, WeaponInventory weaponInventory)
        {
            this.core = core;
            this.weaponInventory = weaponInventory;
        }

        public static UltimateTemporaryWeaponSession Start(
            Core core,
            WeaponInventory weaponInventory,
            IEnumerable<WeaponStatus> temporaryWeapons)
        {
            var session = new UltimateTemporaryWeaponSession(core, weaponInventory);
            session.CaptureOriginalWeapons();
            session.EquipTemporaryWeapons(temporaryWeapons);
            return session;
        }

        public void Restore()
        {
            // The flag is set before any work, so repeated calls do nothing.
            if (restored)
                return;

            restored = true;
            weaponInventory.RemoveAllTemporaryWeapons();

            foreach (var status in originalStatuses)
            {
                if (status == null || !status.WeaponData)
                    continue;

                weaponInventory.RestoreTemporaryWeapon(status.Clone());

                var type = status.WeaponData.WeaponType;
                // A snapshot is applied only if one was captured for this type and the type's
                // current runtime is a Weapon.
                if (runtimeSnapshots.TryGetValue(type, out var snapshot) &&
                    core.TryGetWeaponRuntime(type, out IWeaponRuntime runtime) &&
                    runtime is Weapon weapon)
                {
                    weapon.RestoreRuntimeSnapshot(snapshot);
                }
            }
        }

        private void CaptureOriginalWeapons()
        {
            originalStatuses.Clear();
            runtimeSnapshots.Clear();

            foreach (var kv in weaponInventory.CurrentStatus)
            {
                var status = kv.Value;
                if (status == null || !status.WeaponData)
                    continue;

                originalStatuses.Add(status.Clone());

                var type = status.WeaponData.WeaponType;
                if (core.TryGetWeaponRuntime(type, out IWeaponRuntime runtime) && runtime is Weapon weapon)
                {
                    runtimeSnapshots[type] = weapon.CaptureRuntimeSnapshot();
                }
            }
        }

        private void EquipTemporaryWeapons(IEnumerable<WeaponStatus> temporaryWeapons)
        {
            if (temporaryWeapons == null)
                return;

            foreach (var status in temporaryWeapons)
            {
                if (status == null || !status.WeaponData)
                    continue;

                weaponInventory.EquipTemporaryWeapon(status.Clone());
            }
        }
    }
}
