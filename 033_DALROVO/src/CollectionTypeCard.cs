/*
 * Declares the contracts a collection panel can implement: reporting collected and banned counts,
 * refreshing localized text, and refreshing or prewarming itself, with cancellation, when the view
 * switches.
 */
using System.Threading;
using Cysharp.Threading.Tasks;

namespace DALROVO
{
    public interface ICollectionStatusProvider
    {
        CollectionStatusInfo GetCollectionStatus();
    }

    public interface ICollectionBanStatusProvider
    {
        CollectionStatusInfo GetBanStatus();
    }

    public interface ICollectionLocalizationRefreshTarget
    {
        void RefreshLocalization();
    }

    public interface ICollectionPanelKeepAliveOnSwitch
    {
        void RefreshForCollectionSwitch();

        UniTask PrewarmForCollectionSwitchAsync(CancellationToken cancellationToken);
    }
}
