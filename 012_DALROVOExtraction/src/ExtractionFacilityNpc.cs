/*
 * ExtractionFacilityNpc is an empty marker subclass. ExtractionGateActor looks up its gate
 * definition in the active raid by gateId each time it is needed. Instant gates activate on
 * interact. HoldChannel gates start on interact and cancel when input is released. Channel gates
 * start when interaction is enabled and may spawn encounters at intervals. Update adds environment
 * clock time to the channel; at ChannelSeconds the gate activates through the service, shows the
 * reward container and disables its pickup, while enable, disable and interaction end cancel and
 * reset progress.
 */
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Serialization;

namespace DALROVO.Extraction
{
/// <summary>撤离基地功能设施标记。</summary>
[UnityEngine.Scripting.APIUpdating.MovedFrom(true, null, "POB.Runtime")]
public sealed class ExtractionFacilityNpc : DALROVO.NPCPickup
{
}

/// <summary>地图侧撤离撤离点行为。</summary>
/// <remarks>
/// <para>此组件只属于明确标记为撤离版的地图对象；默认制作物资、战局和商店互动对象不会经过这里。
/// 它不切换真实房间，只把当前玩家状态提交给撤离运行服务完成原子撤离。</para>
/// <para>缺服务或未开局时会拒绝执行：不进入基地，也不删除战局状态。</para>
/// </remarks>
public sealed class ExtractionGateActor : DALROVO.Item.POBPickup
{
    /// <summary>
    /// FormerlySerializedAs keeps values saved under the old field name.
    /// </summary>
    [FormerlySerializedAs("leverId")] [SerializeField] private string gateId;
    [SerializeField] private GameObject rewardContainerObject;
    /// <summary>
    /// Created lazily on first use of Clock.
    /// </summary>
    private DALROVO.CoreSystem.IGameplayClock clock;
    private bool channeling;
    private float channelSeconds;
    private float enemySpawnSeconds;
    private DALROVO.CoreSystem.IGameplayClock Clock => clock ??
        (clock = DALROVO.CoreSystem.GameplayClock.For(DALROVO.CoreSystem.TimeDomain.Environment));
    internal bool IsChanneling => channeling;

    internal static bool StartsChannelOnProximity(ExtractionGateMode mode) =>
        mode == ExtractionGateMode.Channel;

    internal static bool CancelsChannelOnInputRelease(ExtractionGateMode mode) =>
        mode == ExtractionGateMode.HoldChannel;

    protected override InteractionPurchaseTiming PurchaseTiming =>
        InteractionPurchaseTiming.AfterPurchase;

    protected override void OnEnable()
    {
        base.OnEnable();
        SetPickupSprite(ExtractionItemIconResolver.ResolveFallbackSprite());
        // 撤离出口需要在远程视角中首先被识别；用稳定暖光区别于战局拾取物。
        graphics.color = new Color(1f, 0.46f, 0.18f);
        CancelChannel();
        // A gate whose reward was already claimed in the active raid shows its reward container
        // and turns its pickup off on enable, so it cannot be activated again.
        var claimed = ExtractionRuntimeContext.TryGetService(out var service) &&
                      service.TryGetActiveRaidGateReward(gateId, out _);
        if (rewardContainerObject != null) rewardContainerObject.SetActive(claimed);
        if (claimed) DisablePickupCompletely();
    }

    public override void EnableInteraction()
    {
        base.EnableInteraction();
        // Only Channel mode starts here; the other modes wait for interact.
        if (!ExtractionFeatureSwitch.Enabled ||
            !ExtractionRuntimeContext.TryGetService(out var service) ||
            !service.TryGetActiveRaidGateDefinition(gateId, out var definition) ||
            !StartsChannelOnProximity(definition.Mode))
        {
            return;
        }
        StartChannel();
    }

    protected override void OnDisable()
    {
        CancelChannel();
        base.OnDisable();
    }

    public override void HandleInteract(DALROVO.CoreSystem.Core core)
    {
        if (!ExtractionFeatureSwitch.Enabled ||
            !ExtractionRuntimeContext.TryGetService(out var service) ||
            !service.TryGetActiveRaidGateDefinition(gateId, out var definition)) return;
        // Channel mode does nothing on interact, because its channel was already started when
        // interaction was enabled.
        if (definition.Mode == ExtractionGateMode.Instant)
        {
            TryActivate(service);
            return;
        }
        if (definition.Mode == ExtractionGateMode.HoldChannel)
            StartChannel();
    }

    public override void HandleInteract(DALROVO.CoreSystem.Core core, bool value)
    {
        // Presses (value true) are ignored. On release, only HoldChannel cancels.
        if (value || !ExtractionRuntimeContext.TryGetService(out var service) ||
            !service.TryGetActiveRaidGateDefinition(gateId, out var definition) ||
            !CancelsChannelOnInputRelease(definition.Mode)) return;
        CancelChannel();
    }

    public override void DisableInteraction()
    {
        CancelChannel();
        base.DisableInteraction();
    }

    private void Update()
    {
        // Progress only advances while channeling and while the active raid still has this gate's
        // definition.
        if (!channeling || !ExtractionRuntimeContext.TryGetService(out var service) ||
            !service.TryGetActiveRaidGateDefinition(gateId, out var definition)) return;
        // A negative clock delta is clamped, so progress never goes backwards.
        var deltaSeconds = Mathf.Max(0f, Clock.DeltaTime);
        channelSeconds += deltaSeconds;
        // Progress is a clamped ratio; for example, 1.5 s of a 3 s channel shows 0.5.
        UpdateProgress(Mathf.Clamp01(channelSeconds / definition.ChannelSeconds));
        if (definition.Mode == ExtractionGateMode.Channel &&
            definition.EnemySpawnIntervalSeconds > 0)
        {
            enemySpawnSeconds += deltaSeconds;
            // The loop fires once for every interval passed, so one long frame can spawn several
            // times. With an interval of 2 and 4.5 accumulated, it spawns twice and carries 0.5;
            // spawns are not awaited.
            while (enemySpawnSeconds >= definition.EnemySpawnIntervalSeconds)
            {
                enemySpawnSeconds -= definition.EnemySpawnIntervalSeconds;
                ExtractionRaidEncounterBridge.SpawnRaidEffectEncounterAsync(
                    service, definition.CaptureEncounterId).Forget();
            }
        }
        // Spawns for this frame happen before the completion check.
        if (channelSeconds >= definition.ChannelSeconds) TryActivate(service);
    }

    private bool TryActivate(ExtractionRuntimeService service)
    {
        // Cancelling before the service call means a failed activation needs a fresh channel
        // before it can be tried again.
        CancelChannel();
        if (service == null || !service.TryActivateRaidGate(gateId, out _)) return false;
        if (rewardContainerObject != null) rewardContainerObject.SetActive(true);
        DisablePickupCompletely();
        return true;
    }

    private void StartChannel()
    {
        // A repeated start keeps the running progress instead of resetting it.
        if (channeling) return;
        channeling = true;
        channelSeconds = 0f;
        enemySpawnSeconds = 0f;
        UpdateProgress(0f);
    }

    private void CancelChannel()
    {
        channeling = false;
        channelSeconds = 0f;
        enemySpawnSeconds = 0f;
        UpdateProgress(0f);
    }
}
}
