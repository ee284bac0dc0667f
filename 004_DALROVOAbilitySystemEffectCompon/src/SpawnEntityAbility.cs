/*
 * Spawns the data's entities one after another, awaiting each load, at offsets combined with the
 * owner's facing direction. The ability handler's execution token is checked before and after each
 * spawn. A superseded execution therefore stops early and returns to the pool any entity that
 * finished loading too late.
 */
using Cysharp.Threading.Tasks;
using DALROVO.AbilitySystem;
using DALROVO.AssetsSystem;
using DALROVO.CoreSystem;
using DALROVO.Utilities;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.EffectComponents
{
    [MovedFrom(true, null, "DALROVO.Runtime", null)]
    public class SpawnEntityAbility : EffectComponent<SpawnEntityAbilityData>
    {
        public override async UniTask ExecuteEffectAsync(Core target)
        {
            // Context and token are read before the first await, so every iteration uses this
            // execution's values.
            AbilityTriggerContext triggerContext = AbilityHandler.CurrentContext;
            AbilityHandler.AbilityExecutionToken executionToken = AbilityHandler.CurrentExecutionToken;
            Movement movement = core.GetCoreComponent<Movement>();
            // Without Movement the offsets use facing direction 1.
            int dir = movement != null ? movement.FacingDirection : 1;
            Vector3? sourcePos = triggerContext.SourcePosition;
            BattleManager battleManager = BattleManager.Instance;
            if (!battleManager)
            {
                Debug.LogWarning($"{nameof(SpawnEntityAbility)} skipped: {nameof(BattleManager)}.{nameof(BattleManager.Instance)} is missing.");
                return;
            }

            foreach (SpawnInfo info in data.SpawnInfos)
            {
                // A null token means no cancellation checks are made.
                if (executionToken != null && !executionToken.IsCurrent)
                {
                    return;
                }

                // The trigger's source position is used only when the entry asks for it and the
                // context has one; otherwise the core's damage position is used.
                Vector3 worldoffSet = info.UseSourcePosition && sourcePos.HasValue ? sourcePos.Value : core.DamagePosition;
                DALROVO.FSMSystem.EntityBase entityBase = await EntityUtility.SpawnFromEntityNameAsync(info.Name, VectorUtilities.PosFromOffSet(worldoffSet, info.Position, dir));
                if (!entityBase)
                {
                    Debug.LogWarning($"{nameof(SpawnEntityAbility)} skipped: failed to spawn entity '{info.Name}'.");
                    // A failed spawn skips only this entry.
                    continue;
                }

                if (executionToken != null && !executionToken.IsCurrent)
                {
                    AssetsManager.ReturnObjectToPool(entityBase.gameObject, true);
                    return;
                }

                entityBase.SetEntityType(info.EntityType, battleManager.transform);
            }
        }
    }
}
