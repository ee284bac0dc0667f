/*
 * Interacting with this pickup requests the weapon reroll panel; enabling it also spawns an
 * ItemRarity.IV loot particle.
 */
using System;
using DG.Tweening;
using DALROVO.CoreSystem;
using DALROVO.Item;
using UnityEngine;

#nullable enable
namespace DALROVO
{
    public class WeaponRerollPickup : POBPickup
    {
        protected override void OnEnable()
        {
            base.OnEnable();
            SpawnLootParticle(ItemRarity.IV);
        }

        public override void HandleInteract(Core core)
        {
            ConsoleCode.RequestWeaponRerollPanel(core, null);
        }

        /// <summary>
        /// Gives other code the same panel request, passing through an optional completion
        /// callback.
        /// </summary>
        public static bool TriggerRerollPanel(Core core, Action? onRerollCompleted = null)
            => ConsoleCode.RequestWeaponRerollPanel(core, onRerollCompleted);
    }
}
