/*
 * Wraps the base block: on trigger entry it enables the sub camera on the entering collider, and
 * its battle-finish handling does nothing.
 */
using Sirenix.OdinInspector;
using TMPro;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;
using DALROVO.CoreSystem;
using DALROVO.FSMSystem;
using DALROVO.Item;
using DALROVO.POBUtilities;
using PixelCrushers.DialogueSystem;

namespace DALROVO
{
    [MovedFrom(true, null, "DALROVO.Runtime", null)]
    public class FateBalanceBlock : BlockBase
    {
        public override void InitBlock()
        {
            base.InitBlock();
        }
        protected override void OnTriggerEnter2D(Collider2D other)
        {
            EnableSubCamera(other.transform);
        }

        /// <summary>
        /// Overridden with an empty body, so finishing a battle here has no effect.
        /// </summary>
        protected override void HandleBattleFinish()
        {
           
        }
    }
}
