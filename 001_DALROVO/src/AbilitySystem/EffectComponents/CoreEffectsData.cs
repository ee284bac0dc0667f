/*
 * Serializable inspector data for core effects. ReloadInfo describes a reload that matching
 * weapons trigger, and it decides the match itself. SpawnInfo names an entity to spawn, with its
 * offset, its type and whether it spawns at the trigger source's position.
 */
using System;
using System.Collections.Generic;
using DALROVO;
using DALROVO.Weapons;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.EffectComponents
{
    //----------------------------- CORE EFFECT SETTING    ---------------------------------------------------
    [Serializable]
    public class ReloadInfo
    {
        [field: SerializeField]
        [field: SearchableString("GetWeaponIdOptions", typeof(POBUtilities.WeaponIdSelection))]
        [field: Tooltip("The weapon id that specifies which weapon to reload.")]
        public string TriggerWeaponId { get; private set; }

        [field: SerializeField]
        [field: Tooltip("Determines whether the reload action should only happen once.")]
        public bool ReloadOnce { get; private set; }

        [field: SerializeField]
        [field: Tooltip("The amount of ammunition to reload. This value is used to refill the weapon's magazine.")]
        public int ReloadMagazine { get; private set; }

        /// <summary>
        /// Returns false for a null or destroyed weapon asset. Returns true when neither the single
        /// id nor the id list is set. Otherwise it returns true if either filter matches; for
        /// example, an empty TriggerWeaponId with an empty list accepts every weapon.
        /// </summary>
        public bool MatchesWeapon(WeaponDataSO weaponData)
        {
            if (!weaponData)
            {
                return false;
            }

            // An id that is only whitespace counts as unset, just like null or empty.
            bool hasSingleId = !string.IsNullOrWhiteSpace(TriggerWeaponId);
            bool hasIdList = TriggerWeaponIds != null && TriggerWeaponIds.Count > 0;
            if (!hasSingleId && !hasIdList)
            {
                return true;
            }

            // The single id is compared ordinally, so case must match exactly, while the list is
            // checked by WeaponIdSelection.Matches; a weapon passing either check is accepted.
            return (hasSingleId && string.Equals(weaponData.ID, TriggerWeaponId, StringComparison.Ordinal)) ||
                   (hasIdList && POBUtilities.WeaponIdSelection.Matches(weaponData, TriggerWeaponIds));
        }

        [field: SerializeField]
        [field: Tooltip("不填是所有，填了包含")]
        [field: SearchableString("GetWeaponIdOptions", typeof(POBUtilities.WeaponIdSelection))]
        public List<string> TriggerWeaponIds { get; private set; } = new List<string>();
    }

    [MovedFrom(true, null, "POB.AbilitySystem.Effects", null)]
    [Serializable]
    public class SpawnInfo
    {
        [SearchableString("GetAllEntityNames")]
        public string Name;
        
        [field: SerializeField, Tooltip("Offset from core pos")]
        public Vector3 Position { get; set; }
        
        [field: SerializeField, Tooltip("Offset from core pos")]
        public EntityType EntityType { get; set; }

        [field: SerializeField]
        [field: Tooltip("使用触发源（如命中子弹）的位置生成实体。需配合 ProjectileTrigger 等传递上下文的 Trigger。")]
        public bool UseSourcePosition { get; private set; }
    }
}
