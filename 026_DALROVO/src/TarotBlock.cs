/*
 * A BlockBase whose trigger entry only switches to a sub-camera on the entering collider's
 * transform, bypassing the base trigger handling, and whose battle-finish handler does nothing.
 */
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;
using Cysharp.Threading.Tasks;
using PixelCrushers;
using DALROVO.CoreSystem;
using DALROVO.Item;
using Sirenix.OdinInspector;

namespace DALROVO{
    [MovedFrom(true, null, "DALROVO.Runtime", null)] 
    public class TarotBlock : BlockBase 
    {
        public override void InitBlock()
        {
            base.InitBlock();
        }

        protected override void OnTriggerEnter2D(Collider2D other) 
        {
            EnableSubCamera(other.transform);
        }

        protected override void HandleBattleFinish() 
        { 
        }
    }
}
