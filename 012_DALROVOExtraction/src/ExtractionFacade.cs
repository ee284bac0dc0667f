/*
 * Picks the extraction facade by feature switch. When disabled, a shared no-op facade refuses
 * everything; when enabled, one facade built at type initialization with the production room
 * gateway and base room name is returned. The enabled facade enters the base by building a base
 * route, preparing the entrance, then entering through the gateway. It reads status from the
 * runtime service.
 */
using UnityEngine;

namespace DALROVO.Extraction
{
/// <summary>撤离货仓门面提供器。</summary>
/// <remarks>
/// 此类是撤离货仓功能的单一后台入口，负责根据特性开关返回相应的 IExtractionFacade 实例。
/// 当特性启用时返回 EnabledExtractionFacade，否则返回 NoOpExtractionFacade，实现功能的安全隔离和优雅降级。
/// </remarks>
public static class ExtractionFacadeProvider
{
    private static readonly IExtractionFacade NoOpFacade = new NoOpExtractionFacade();
    private const string DefaultExtractionBaseRoomName = "ExtractionBaseRoom";
    /// <summary>
    /// Built once for the whole program. Tests can build their own through CreateEnabledFacade with
    /// a different gateway.
    /// </summary>
    private static readonly IExtractionFacade EnabledFacade = CreateEnabledFacade(
        new DALROVOExtractionRoomGateway(), DefaultExtractionBaseRoomName);

    /// <summary>
    /// The switch is read on every call, so a change takes effect without rebuilding either facade.
    /// </summary>
    public static IExtractionFacade GetFacade()
    {
        // 特性关闭时直接使用 NoOp，生产功能不会访问运行时状态或持久化数据。
        if (!ExtractionFeatureSwitch.Enabled)
            return NoOpFacade;
        return EnabledFacade;
    }

    /// <summary>创建功能开启时使用的门面，同时允许测试替换房间网关而不复制生产创建逻辑。</summary>
    public static IExtractionFacade CreateEnabledFacade(
        IExtractionRoomGateway gateway,
        string extractionBaseRoomName)
        => new EnabledExtractionFacade(gateway, extractionBaseRoomName);
}

internal sealed class NoOpExtractionFacade : IExtractionFacade
{
    public bool IsEnabled => false;
    public bool TryEnterExtractionBase() => false;
    public bool TryGetBaseStatus(out ExtractionBaseStatusView status)
    {
        status = null;
        return false;
    }
}

/// <summary>撤离货仓已启用门面。</summary>
/// <remarks>此类是撤离货仓功能开启时的具体实现。</remarks>
internal sealed class EnabledExtractionFacade : IExtractionFacade
{
    private readonly IExtractionRoomGateway gateway;
    private readonly string extractionBaseRoomName;

    public EnabledExtractionFacade(IExtractionRoomGateway gateway, string extractionBaseRoomName)
    {
        this.gateway = gateway;
        this.extractionBaseRoomName = extractionBaseRoomName;
    }

    public bool IsEnabled => true;

    public bool TryEnterExtractionBase()
    {
        var route = ExtractionRoomRoute.CreateBaseRoute(extractionBaseRoomName);
        // The production gateway supplies its own entry check. Any other gateway gets an
        // always-true check, so preparation then depends only on the route. Entry is tried only
        // when preparation succeeds.
        if (!ExtractionBaseAccessService.TryPrepareEntrance(
            gateway is DALROVOExtractionRoomGateway pobGateway
                ? pobGateway.CanEnterExtractionBase
                : _ => true,
            route))
            return false;
        return ExtractionBaseAccessService.TryEnterBase(gateway, route);
    }

    public bool TryGetBaseStatus(out ExtractionBaseStatusView status)
    {
        // Status stays null when there is no runtime service.
        status = null;
        return ExtractionRuntimeContext.TryGetService(out var service) && service.TryGetBaseStatus(out status);
    }
}
}
