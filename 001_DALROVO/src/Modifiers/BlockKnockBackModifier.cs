/*
 * Decides whether an incoming knockback is blocked by the angle of its source from the facing
 * direction, using a list of angle ranges that can be swapped at runtime. A matching range marks
 * the knockback blocked and reduces its strength by that range's absorption.
 */
using System.Collections.Generic;
using DALROVO.CoreSystem;
using DALROVO.Utilities;
using DALROVO.Weapons;
using UnityEngine;

namespace DALROVO.Modifiers
{
    public class BlockKnockBackModifier : KnockbackModifiers
    {
        private readonly List<BlockDirection> blockDirections;
        private readonly Movement movement;
        private readonly Transform transform;

        public BlockKnockBackModifier(List<BlockDirection> blockDirections, Movement movement, Transform transform)
        {
            this.blockDirections = blockDirections;
            this.movement = movement;
            this.transform = transform;
        }
        
        /// <summary>
        /// 设置当前生效的无敌朝向列表（攻击期间或空闲期间使用的方向配置）
        /// </summary>
        public void SetBlockDirections(IReadOnlyList<BlockDirection> directions)
        {
            // The list given to the constructor is cleared and refilled, not replaced, so any
            // other holder of that list sees the change; null leaves it empty.
            blockDirections.Clear();
            if (directions != null)
            {
                blockDirections.AddRange(directions);
            }
        }

        public override KnockBackData ModifyValue(KnockBackData value)
        {
            // Knockback with an UnStopable super armor level skips every block check.
            if (value.SuperArmorLevel == SuperArmorLevel.UnStopable)
            {
                return value;
            }

            foreach (var blockDirection in blockDirections)
            {
                if (blockDirection.IsBetween(DetermineDamageSourceDirection(value.SourceCore.Root)))
                {
                    // Only the first matching range applies: an absorption of 0.75 leaves 25% of
                    // the strength.
                    value.SetBlock(true, value.Strength * (1 - blockDirection.KnockbackAbsorption));
                    break;
                }
            }
            return value;
        }
        private float DetermineDamageSourceDirection(GameObject source)
        {
            return CombatUtilities.AngleFromFacingDirection(transform, source.transform, movement.FacingDirection);
        }
    }
}
