/*
 * Teleports the entity during a state, driven by two animation events. On enter it restores full
 * visibility and caches the current target and every object tagged TeleportPos. TeleportStart can
 * grant unstoppable armor and dodge, and it fades the root renderer out. TeleportFinish removes
 * that protection, moves the entity, and fades it back in by reversing the same tween.
 * TeleportFinish therefore expects TeleportStart to have stored fadeTween earlier in the same
 * state.
 */
using Cysharp.Threading.Tasks;
using DG.Tweening;
using DALROVO.CoreSystem;
using DALROVO.Utilities;
using System.Collections.Generic;
using UnityEngine;

namespace DALROVO.FSMSystem{
    public class TeleportMove : StateComponent<TeleportMoveData>{
        private readonly List<GameObject> posList = new List<GameObject>();
        private readonly object teleportSuperArmorToken = new object();
        private readonly object teleportDodgeToken = new object();
        private Tweener fadeTween;
        private Transform currentTarget;
        /// <summary>
        /// Last random pick, kept between teleports so that, with two or more spots, the same spot
        /// never comes up twice in a row; -1 means none yet.
        /// </summary>
        private int lastPosIndex = -1;

        public override void OnEnter(){
            ResetMat();
            CheckTeleportPos();
        }

        public override void OnExit(){
            // Restores visibility and drops any protection left behind if TeleportFinish never
            // ran.
            ResetMat();
            damageReceiver.ClearOwnedDodge(teleportDodgeToken);
            knockBackReceiver.ClearOwnedSuperArmor(teleportSuperArmorToken);
        }

        private void ResetMat() {
            KillFadeTween();

            MaterialUtilities.UpdateFloatProperty(core.RootRenderer, core.RootPropBlock, ShaderID.Fade, 1f);
        }

        public override void OnAnimationEvent(AnimationEventType animationEventType) {
            switch (animationEventType) {
                case AnimationEventType.TeleportStart:
                    TeleportStart();
                    break;
                case AnimationEventType.TeleportFinish:
                    TeleportFinish();
                    break;
            }
        }

        private void CheckTeleportPos() {
            // The target is captured at entry, so TeleportFinish uses it even if
            // core.CurrentTarget changes later.
            currentTarget = core.CurrentTarget;

            posList.Clear();

            var Poss = GameObject.FindGameObjectsWithTag("TeleportPos");

            foreach (var pos in Poss){
                posList.Add(pos);
            }
        }

        private void TeleportStart() {
            TeleportData teleportData = data.TeleportData;
            // Armor and dodge are applied only when UseSuperArmorDodge is true and NoDodge is false.
            if (teleportData.UseSuperArmorDodge && !teleportData.NoDodge){
                knockBackReceiver.SetOwnedSuperArmor(teleportSuperArmorToken, SuperArmorLevel.UnStopable);
                damageReceiver.SetOwnedDodge(teleportDodgeToken, true);
            }
            // Fade runs from 1 to 0 over EffectsDuration; TeleportFinish plays the same tween
            // backwards after the move.
            MaterialUtilities.StartFloatTween(ref fadeTween, core.RootRenderer, core.RootPropBlock, ShaderID.Fade, 
                endValue: 0f, startValue: 1f, duration: data.TeleportData.EffectsDuration);
        }

        private void TeleportFinish() {
            TeleportData teleportData = data.TeleportData;
            if (teleportData.UseSuperArmorDodge && !teleportData.NoDodge){
                knockBackReceiver.ClearOwnedSuperArmor(teleportSuperArmorToken);
                damageReceiver.ClearOwnedDodge(teleportDodgeToken);
            }

            Transform entityTransform = entity.transform;
            // Starting from the current position means ToTarget with no target or core, and any
            // other TeleportType, leave the entity where it is.
            Vector3 teleportPos = entityTransform.position;

            switch (data.TeleportData.TeleportType) {
                case TeleportType.ToTarget:
                    if (currentTarget){
                        Core targetCore = currentTarget.GetCore();
                        if (targetCore){
                            Movement movement = targetCore.GetCoreComponent<Movement>();
                            int facingDir = movement.FacingDirection;
                            // The position comes from the target's position, the offset, the
                            // target's facing direction and this entity's collider size, checked
                            // against solid platforms; safePos is used whatever the call returns.
                            TeleportUtility.TryGetSafePosition2D(
                                (Vector2)targetCore.Position,
                                (Vector2)data.TeleportData.Offset,
                                facingDir,
                                CollisionSenses.SolidPlatformLayer,
                                collisionSenses.CollSize,
                                out Vector2 safePos);
                            teleportPos = safePos;
                        }
                    }
                    break;
                case TeleportType.RandomTeleportPos:
                    teleportPos = GetUniqueRandomPos();
                    break;
            }

            // Vector2 results carry z 0, so the original depth is put back.
            teleportPos.z = entityTransform.position.z;
            entityTransform.position = teleportPos;
            fadeTween.PlayBackwards();
        }

        private Vector2 GetUniqueRandomPos(){
            // No spots keeps the entity in place, and one spot is returned directly, so the reroll
            // loop below never runs with a single choice.
            switch (posList.Count){
                case 0:
                    Debug.LogWarning("no TeleportPos in this room!");
                    return entity.transform.position;
                case 1:
                    return posList[0].transform.position;
            }

            int index;

            // Example: with 3 spots and lastPosIndex 1, only 0 or 2 is accepted; the int
            // Random.Range excludes its upper bound.
            do{
                index = Random.Range(0, posList.Count);
            }while (index == lastPosIndex);
            lastPosIndex = index;
            return posList[index].transform.position;
        }

        private void KillFadeTween() {
            if (fadeTween!= null && fadeTween.IsActive()) {
                fadeTween.Kill();
            }
            // The field is cleared even for an inactive tween, so the next TeleportStart creates a
            // new one.
            fadeTween = null;
        }
    }
}
