/*
 * Loads weapon data by id and turns both a null result and a thrown exception into a null return,
 * reporting each to the diagnostics along with the holder, so callers need no try/catch.
 */
using System;
using Cysharp.Threading.Tasks;
using DALROVO.Weapons;
using UnityEngine;

namespace DALROVO
{
    public static class WeaponDataRecovery
    {
        public static async UniTask<WeaponDataSO> LoadAsync(string weaponId, string holder)
        {
            WeaponDataRecoveryDiagnostics.LogStart(weaponId, holder);
            try
            {
                WeaponDataSO weaponData = await WeaponDataProvider.LoadWeaponAsync(weaponId);
                // The Unity object test also fails for a destroyed asset, not just for null.
                if (!weaponData)
                {
                    WeaponDataRecoveryDiagnostics.ReportFailure(weaponId, holder);
                    return null;
                }
                WeaponDataRecoveryDiagnostics.LogSuccess(weaponId, holder);
                return weaponData;
            }
            catch (Exception exception)
            {
                WeaponDataRecoveryDiagnostics.ReportFailure(weaponId, holder, exception);
                return null;
            }
        }
    }
}
