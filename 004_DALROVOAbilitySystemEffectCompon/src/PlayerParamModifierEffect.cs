/*
 * Adds PlayerParam modifiers to players. One state is kept per player, holding a unique source
 * token and an optional cleanup tween. ExecuteEffect adds the configured modifiers under that
 * token, then restarts or cancels a timed cleanup depending on LifetimeMode. ClearTargetState
 * removes everything added under the token and forgets the player; OnRemove runs it for every
 * tracked player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using DALROVO;
using DALROVO.CoreSystem;
using Sirenix.OdinInspector;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.EffectComponents
{
    [System.Serializable]
    [AbilityComponentDoc(
        AbilityComponentDocCategory.Effect,
        "修改玩家参数",
        "给玩家挂载行为参数修正，适合 Dash、位移、遗物/信物上限、技能冷却和动作手感强化。",
        "这个 Effect 不改战斗 Stats，而是改 PlayerParam。RelicSlotCount 和 KeepsakeSlotCount 是整数容量，通常使用 Flat 整数修正；遗物上限降低时不会删除已持有遗物，只会阻止继续获得。适合条件触发、限时强化、状态联动和子 Ability 驱动的玩家行为参数变化。未显式使用新配置时不会影响旧逻辑。")]
    [MovedFrom(true, null, "POB.Runtime")]
    public class PlayerParamModifierEffectData : EffectComponentData<PlayerParamModifierEffect>
    {
        [field: SerializeField]
        public PlayerParamLifetimeMode LifetimeMode { get; private set; }

        [field: SerializeField]
        public List<PlayerParamModifier> Modifiers { get; private set; } = new();

        [field: SerializeField]
        [field: Min(0f)]
        public float Duration { get; private set; } = 1f;
    }

    [MovedFrom(true, null, "POB.Runtime")]
    public class PlayerParamModifierEffect : EffectComponent<PlayerParamModifierEffectData>
    {
        private readonly Dictionary<Player, ActiveTargetState> activeTargets = new();

        public override void ExecuteEffect(Core target)
        {
            Core targetCore = ResolveTarget(target);
            // Requires a live core flagged as a player whose Root carries a Player component;
            // otherwise it warns and adds nothing.
            if (!targetCore || !targetCore.IsPlayer || !targetCore.Root || !targetCore.Root.TryGetComponent(out Player player))
            {
                Debug.LogWarning($"[PlayerParamModifierEffect] Target {targetCore?.name ?? "<null>"} 不是玩家，跳过参数修正");
                return;
            }

            ActiveTargetState state = GetOrCreateState(player);
            player.PlayerParams.AddModifiers(state.Token, data.Modifiers);

            // In ForDuration mode each execution restarts the timer at the full Duration. Other
            // modes cancel any pending timer, so an earlier timed run no longer clears the
            // modifiers.
            if (data.LifetimeMode == PlayerParamLifetimeMode.ForDuration)
                RefreshCleanupTimer(player, targetCore, state);
            else
                ClearCleanupTimer(state);
        }

        public override void OnRemove()
        {
            // The keys are copied first because ClearTargetState removes entries from the
            // dictionary being iterated.
            foreach (var player in activeTargets.Keys.ToArray())
                ClearTargetState(player);
        }

        private ActiveTargetState GetOrCreateState(Player player)
        {
            if (activeTargets.TryGetValue(player, out var state))
                return state;

            state = new ActiveTargetState();
            activeTargets[player] = state;
            return state;
        }

        private void RefreshCleanupTimer(Player player, Core targetCore, ActiveTargetState state)
        {
            var previousTween = state.Tween;
            state.Tween = null;
            previousTween?.Kill(false);
            // Declared before assignment so that the callback below can compare against this exact
            // tween.
            Tween cleanupTween = null;
            cleanupTween = LocalTimeTweenBinding
                .DelayedCall(data.Duration, () => ClearTargetState(player), targetCore, () =>
                {
                    // A callback from a replaced tween finds a different stored tween and leaves
                    // it alone.
                    if (!activeTargets.TryGetValue(player, out var current) || current.Tween != cleanupTween)
                        return;

                    current.Tween = null;
                })
                .SetLink(player.gameObject);
            state.Tween = cleanupTween;
        }

        private static void ClearCleanupTimer(ActiveTargetState state)
        {
            var tween = state.Tween;
            // The field is cleared before Kill, so the stored reference never points at a killed
            // tween.
            state.Tween = null;
            tween?.Kill(false);
        }

        private void ClearTargetState(Player player)
        {
            if (!activeTargets.TryGetValue(player, out var state))
                return;

            // The Unity null check skips modifier removal for a destroyed player, but its entry is
            // still dropped.
            if (player && player.PlayerParams != null)
                player.PlayerParams.RemoveAllFromSource(state.Token);

            ClearCleanupTimer(state);
            activeTargets.Remove(player);
        }

        private sealed class ActiveTargetState
        {
            /// <summary>
            /// A new object per state, so removal by token touches only what this effect added to
            /// this player.
            /// </summary>
            public object Token { get; } = new();
            public Tween Tween { get; set; }
        }
    }
}
