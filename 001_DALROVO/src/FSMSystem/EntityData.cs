/*
 * Per-entity configuration asset edited in the inspector: display name, dialogue actor name,
 * default type, and flags for pool retention, exclusion from combat targeting, ignoring incoming
 * damage, and overriding the stun particle.
 */
using PixelCrushers.DialogueSystem;
using Sirenix.OdinInspector;
using UnityEngine;

namespace DALROVO.FSMSystem
{
    [ManageableData]
    public class EntityData : SerializedScriptableObject
    {
        [field: SerializeField] public string EntityName { get; private set; } = "DefaultName";

        [ActorPopup(true)]
        [SerializeField] public string NpcName;
        [field: SerializeField] public EntityType DefaultType { get; private set; }
        [field: SerializeField, Tooltip("如果勾选，该怪物在 LRU 淘汰时不会被销毁池子（覆盖全局白名单设置）")]
        public bool KeepInPool { get; private set; }
        [field: SerializeField, Tooltip("开启后，该实体不会被自动索敌、卡牌选敌等战斗目标选择器选中。")]
        public bool ExcludeFromCombatTargeting { get; private set; }
        [field: SerializeField, Tooltip("开启后，该实体忽略外部伤害，但仍可保留自身机关逻辑并对玩家造成伤害。")]
        public bool IgnoreIncomingDamage { get; private set; }

        [field: SerializeField, Tooltip("开启后覆盖全局眩晕粒子；粒子留空表示不显示。")]
        public bool OverrideStunParticle { get; private set; }

        [field: SerializeField, Tooltip("有值时使用该粒子，留空时不显示眩晕粒子。")]
        public GameObject StunParticle { get; private set; }

        /// <summary>
        /// Returns false when the override is off, so the caller keeps the global stun particle;
        /// when it is on, returns true even if StunParticle is null, which means no stun particle
        /// is shown.
        /// </summary>
        public bool TryGetStunParticleOverride(out GameObject particle)
        {
            if (!OverrideStunParticle)
            {
                particle = null;
                return false;
            }

            particle = StunParticle;
            return true;
        }
    }
}
