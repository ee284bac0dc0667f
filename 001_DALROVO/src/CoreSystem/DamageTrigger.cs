/*
 * Attack hit box that stays disabled until EnableCollider supplies the attacker's core, DamageInfo
 * and source; EnableCollider also sizes the box and sets up the matching parry collider. In
 * one-shot mode each entering target is checked at the end of the frame, and cores registered
 * through HandleParry are skipped. In continuous mode, targets staying inside are damaged each
 * time the duration elapses on the attacker's gameplay clock. Disable and Enable toggle both this
 * trigger and the attacker's parry component.
 */
using System.Collections;
using System.Collections.Generic;
using DALROVO.AbilitySystem;
using DALROVO.Modifiers;
using DALROVO.Utilities;
using UnityEngine;

namespace DALROVO.CoreSystem
{
    public class DamageTrigger : MonoBehaviour
    {
        /// <summary>
        /// Interval between continuous damage ticks; only the continuous logic and its timer reset
        /// read it.
        /// </summary>
        [SerializeField] float duration;
        /// <summary>
        /// When set, the authored collider box is kept and copied into hitBox instead of using
        /// DamageInfo.HitBox.
        /// </summary>
        [SerializeField] bool useColliderSize;
        [SerializeField] bool isContinuous;

        Core core;
        CollisionSenses collisionSenses;
        
        BoxCollider2D coll;
        Stats stats;

        Rect hitBox;
        DamageInfo currentInfo;
        float continuousDamageElapsed;
        float continuousDamageTickTime;

        WaitForEndOfFrame waitForEndOfFrame;
        /// <summary>
        /// Cores that parried the current activation; cleared by each EnableCollider.
        /// </summary>
        readonly HashSet<Core> parriedCore = new HashSet<Core>();
        object currentSource;

        public bool IsActive => coll != null && coll.enabled;

        void Awake() {
            waitForEndOfFrame = new WaitForEndOfFrame();
            // Starts as a disabled 1x1 box on the DamageTrigger layer, so nothing is hit before
            // EnableCollider.
            coll = gameObject.InitCollider(new Rect(0,0,1,1), true);
            gameObject.layer = LayerMask.NameToLayer(nameof(POBLayer.DamageTrigger));
            coll.enabled = false;
        }

        void OnTriggerEnter2D(Collider2D target) {
            if (isContinuous) {
                return;
            }

            // 伤害第一层过滤 只检测能伤害的层级
            if (!target.IsLayerInLayerMask(collisionSenses.WhatCanDamage) && !currentInfo.DamageAll) return;

            // DamageAll lets targets outside WhatCanDamage pass this first filter.
            StartCoroutine(CheckDamage(target));
        }

        void FixedUpdate() {
            if (!isContinuous || coll == null || !coll.enabled) {
                return;
            }

            // Uses the attacker's gameplay clock, so slowed entities tick more slowly; negative
            // deltas are ignored.
            continuousDamageElapsed += Mathf.Max(0f, GameplayClock.For(core).FixedDeltaTime);
        }
        void OnTriggerStay2D(Collider2D target) {
            if (!isContinuous) {
                return;
            }
            // Continuous damage ticks at most once per duration, on every target that stays in the
            // trigger in that fixed step. After a tick the timer resets to zero.
            if (continuousDamageElapsed < duration && continuousDamageTickTime != Time.fixedTime) {
                return;
            }
            // 伤害第一层过滤 只检测能伤害的层级
            if (!target.IsLayerInLayerMask(collisionSenses.WhatCanDamage)) return;
            CombatUtilities.CheckDamage(currentInfo, currentSource, core, target);
            continuousDamageElapsed = 0;
            continuousDamageTickTime = Time.fixedTime;
        }

        IEnumerator CheckDamage(Collider2D target) {
            // Waiting to the end of the frame lets HandleParry calls made in the same frame
            // register the target before the parry check.
            yield return waitForEndOfFrame;
            
            // 碰撞体已不激活或不存在，直接返回
            if (!target.gameObject.activeInHierarchy || !coll.enabled) {
                yield break;
            }
            
            // 获取组件信息
            Core damageableCore = target.GetCore();
                
            // 只对能受伤的组件进行处理，过滤掉当前正在格挡的角色
            if (parriedCore.Contains(damageableCore) || stats.IsBreak) {
                yield break;
            }

            // 攻击第二层检测 检查造成伤害
            CombatUtilities.CheckDamage(currentInfo, currentSource, core, target);
        }
        
        public void EnableCollider(object source, Core newCore, DamageInfo info, ParryType parryType = ParryType.None) {
            EnableCollider(source, newCore, info, parryType, coreAligned: false);
        }

        internal void EnableCoreAlignedCollider(
            object source,
            Core newCore,
            DamageInfo info,
            ParryType parryType) {
            EnableCollider(source, newCore, info, parryType, coreAligned: true);
        }

        /// <summary>
        /// With coreAligned, the world-space HitBox is converted into this trigger's local space
        /// from the core's damage position and facing; otherwise HitBox is used directly as the
        /// local offset and size.
        /// </summary>
        void EnableCollider(
            object source,
            Core newCore,
            DamageInfo info,
            ParryType parryType,
            bool coreAligned) {
            int coreAlignedFacingDirection = 1;
            if (!useColliderSize) {
                hitBox = info.HitBox;
                if (coreAligned) {
                    coreAlignedFacingDirection = newCore.GetCoreComponent<Movement>().FacingDirection;
                    Rect localHitBox = PhysicUtilities.ConvertWorldHitBoxToLocal(
                        transform,
                        newCore.DamagePosition,
                        info.HitBox,
                        coreAlignedFacingDirection);
                    coll.offset = localHitBox.position;
                    coll.size = localHitBox.size;
                }
                else {
                    coll.offset = info.HitBox.position;
                    coll.size = info.HitBox.size;
                }
            }
            else {
                hitBox.size = coll.size;
                hitBox.position = coll.offset;
            }

            parriedCore.Clear();
            currentInfo = info;
            // Elapsed starts at duration, so a continuous trigger deals damage on the first
            // OnTriggerStay2D.
            continuousDamageElapsed = duration;

            core                  = newCore;
            stats                 = newCore.GetCoreComponent<Stats>();
            coll.enabled          = true;
            collisionSenses       = newCore.GetCoreComponent<CollisionSenses>();
            // The parry collider gets the same hit box; core-aligned boxes also pass the facing
            // used above, which stays 1 when not aligned.
            if (coreAligned && !useColliderSize) {
                core.ParryComponent.SetCoreAlignedParryColliderSize(
                    hitBox,
                    parryType,
                    newCore,
                    info.DamageAll,
                    coreAlignedFacingDirection);
            }
            else {
                core.ParryComponent.SetParryColliderSize(hitBox, parryType, newCore, info.DamageAll);
            }

            currentSource = source;
        }

        /// <summary>
        /// Turns off damage and the attacker's parry collider; the core check covers a call before
        /// any EnableCollider.
        /// </summary>
        public void Disable() {
            coll.enabled = false;
            if (!core) {
                return;
            }
            core.ParryComponent.Disable();
        }
        /// <summary>
        /// Reactivates with the last DamageInfo, source and parried set, resetting nothing.
        /// </summary>
        public void Enable() {
            if (coll) {
                coll.enabled = true;
            }

            if (core) {
                core.ParryComponent.Enable();
            }
        }

        /// <summary>
        /// Records a core that parried, so one-shot CheckDamage skips it until the next
        /// EnableCollider.
        /// </summary>
        public void HandleParry(Core parried) {
            parriedCore.Add(parried);
        }
    }
}
