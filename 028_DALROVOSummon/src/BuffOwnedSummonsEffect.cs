/*
 * Applies configured buffs to the ability owner's current summons. It fetches the owner's summons
 * from SummonRuntime, filtered by group key and entity name, and copies them into a reused list.
 * It then raises a BuffEvent on each summon that is still active, with the owner as the source.
 * When the owner carries stacks of a marker buff, each summon also gets a second set of marker
 * buffs.
 */
using System.Collections.Generic;
using DALROVO.AbilitySystem;
using DALROVO.AbilitySystem.EffectComponents;
using DALROVO.CoreSystem;
using UnityEngine;

namespace DALROVO.Summon
{
    /// <summary>
    /// 为当前 AbilityHandler 持有者的指定召唤物快照逐个施加指定 Buff。
    /// </summary>
    /// <remarks>
    /// 逐个召唤物发布既有 BuffEvent，由 BuffReceiver 处理施加、叠加、持续时间与事件语义。
    /// </remarks>
    public sealed class BuffOwnedSummonsEffect : EffectComponent<BuffOwnedSummonsEffectData>
    {
        /// <summary>
        /// This buffer is reused across executions to avoid a new allocation each time, and is
        /// cleared at the start of each run.
        /// </summary>
        private readonly List<ISummonRuntimeHandle> snapshot = new List<ISummonRuntimeHandle>();

        public override void ExecuteEffect(Core target)
        {
            // The effect does nothing without an owner, when the buff map is empty, or before
            // SummonRuntime is ready.
            if (
                core == null
                || data.Buffs == null
                || data.Buffs.Count == 0
                || !SummonRuntime.IsReady
            )
                return;

            IReadOnlyList<ISummonRuntimeHandle> summons = SummonRuntime.GetSummons(
                core,
                data.SummonGroupKey,
                data.EntityName
            );

            // Copying first lets the loop walk a fixed set, even if buff handling changes the
            // runtime's summon list.
            snapshot.Clear();

            for (int i = 0; i < summons.Count; i++)
                snapshot.Add(summons[i]);

            for (int i = 0; i < snapshot.Count; i++)
            {
                // A null handle, or a handle with no Core, is skipped rather than buffed.
                Core summonCore = snapshot[i]?.Core;

                // Summons whose root is gone or inactive in the hierarchy receive no buffs.
                if (summonCore == null || summonCore.Root == null || !summonCore.Root.activeInHierarchy)
                    continue;

                // The payload is the effect's spawnName, the owner Core as the buff source, and
                // the buff map. BuffReceiver then handles stacking and duration.
                SubjectEvent<BuffEvent, Core, (string, Core, Dictionary<BuffType, BuffAbleInfo>)>
                    .Trigger(summonCore, (spawnName, core, data.Buffs));

                // The owner's marker is checked per summon, after that summon's main buffs have
                // been sent.
                if (HasOwnerMarker())
                {
                    Dictionary<BuffType, BuffAbleInfo> markerBuffs = data.MarkerBuffs;

                    if (markerBuffs != null && markerBuffs.Count > 0)
                        SubjectEvent<BuffEvent, Core, (string, Core, Dictionary<BuffType, BuffAbleInfo>)>
                            .Trigger(summonCore, (spawnName, core, data.MarkerBuffs));
                }
            }
        }

        /// <summary>
        /// True only when the marker option is on, the owner has a BuffReceiver, and that receiver
        /// holds at least one stack of OwnerMarkerBuff.
        /// </summary>
        private bool HasOwnerMarker()
        {
            return data.UseOwnerMarker
                && core.TryGetCoreComponent(out BuffReceiver receiver)
                && receiver.GetTotalStacks(data.OwnerMarkerBuff) > 0;
        }
    }

    [System.Serializable]
    [AbilityComponentDoc(
        AbilityComponentDocCategory.SummonAndSubunit,
        "强化自有召唤物",
        "快照 Ability 持有者名下当前召唤物并通过正常 BuffEvent 逐个施加 Buff。",
        "分组和 EntityName 过滤均可留空；不会影响其他 owner 的召唤物。把本 Effect 排在异步生成 Effect 之后，可让本次成功登记的新召唤也进入快照。"
    )]
    public sealed class BuffOwnedSummonsEffectData : EffectComponentData<BuffOwnedSummonsEffect>
    {
        [field: SerializeField]
        public string SummonGroupKey { get; private set; }

        [field: SerializeField, SearchableString("GetAllEntityNames")]
        public string EntityName { get; private set; }

        [field: SerializeField]
        public Dictionary<BuffType, BuffAbleInfo> Buffs { get; private set; } =
            new Dictionary<BuffType, BuffAbleInfo>();

        [field: SerializeField]
        public bool UseOwnerMarker { get; private set; }

        [field: SerializeField]
        public BuffType OwnerMarkerBuff { get; private set; }

        [field: SerializeField]
        public Dictionary<BuffType, BuffAbleInfo> MarkerBuffs { get; private set; } =
            new Dictionary<BuffType, BuffAbleInfo>();
    }
}
