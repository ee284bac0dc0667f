/*
 * Sends a player state request to the resolved target as a function event, and the player decides
 * whether to accept it. When the ability is running because of an incoming hit, the request
 * carries the hit's source core. That hit context is consumed only when the request is accepted
 * and the requesting target is the very Core that was hit.
 */
using DALROVO.AbilitySystem;
using DALROVO.CoreSystem;
using Sirenix.OdinInspector;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.EffectComponents
{
    [MovedFrom(true, null, "POB.Runtime")]
    public class RequestPlayerStateEffect : EffectComponent<RequestPlayerStateEffectData>
    {
        public override void ExecuteEffect(Core target)
        {
            var playerCore = ResolveTarget(target);
            if (!playerCore)
            {
                Debug.LogWarning($"[RequestPlayerStateEffect] 无法解析目标: {data.Target}");
                return;
            }

            // Any other context source type leaves this null, so the request carries no source
            // core and nothing is consumed.
            var incomingHitContext = AbilityHandler.CurrentContext.Source as IncomingHitContext;
            var request = new PlayerStateRequest(
                data.RequestType,
                incomingHitContext?.SourceCore,
                data.FacingMode,
                data.TargetMode,
                data.ResourcePolicy);

            bool requestAccepted = SubjectFuncEvent<RequestPlayerStateTransitionEvent, Core, PlayerStateRequest, bool>
                .Trigger(playerCore, request) == true;

            // Both conditions are required: an accepted request on a different Core leaves the hit
            // context untouched.
            if (requestAccepted && ShouldConsumeIncomingHitContext(playerCore, incomingHitContext))
            {
                incomingHitContext.Consume();
            }
        }

        private static bool ShouldConsumeIncomingHitContext(Core requestTarget, IncomingHitContext incomingHitContext)
        {
            // Uses reference identity rather than Unity's overloaded equality, so only the same
            // Core instance matches.
            return incomingHitContext != null && ReferenceEquals(requestTarget, incomingHitContext.TargetCore);
        }
    }

    [System.Serializable]
    [AbilityComponentDoc(
        AbilityComponentDocCategory.Gameplay,
        "请求玩家状态",
        "向目标玩家发起一个窄范围状态请求，由 Player 自己决定是否切状态。",
        "这个 Effect 不会直接改玩家状态，而是把请求交给 Player 处理。当前仅支持 PerfectDodge，并且只有请求成功且请求目标就是本次受击目标时才会消费 IncomingHitContext，保证旧能力和旧配置保持原样。")]
    [MovedFrom(true, null, "POB.Runtime")]
    public class RequestPlayerStateEffectData : EffectComponentData<RequestPlayerStateEffect>
    {
        [field: SerializeField]
        public PlayerStateRequestType RequestType { get; private set; }

        [field: SerializeField]
        public PerfectDodgeFacingMode FacingMode { get; private set; }

        [field: SerializeField]
        public PerfectDodgeResourcePolicy ResourcePolicy { get; private set; }

        [field: SerializeField]
        public PerfectDodgeTargetMode TargetMode { get; private set; } = PerfectDodgeTargetMode.Attacker;
    }
}
