/*
 * Lists negative cards for the collection view, skipping null entries and sorting by rarity, then
 * ID. The status passes the count of non-null negative cards as both of its values.
 */
using System.Collections.Generic;
using System.Linq;

namespace DALROVO
{
    /// <summary>
    /// 消极卡牌图鉴面板。
    /// </summary>
    [UnityEngine.Scripting.APIUpdating.MovedFromAttribute(true, null, "DALROVO.Runtime")]
    public class NegativeCardCollectionPanel : CardCollectionPanelBase, ICollectionStatusProvider
    {
        protected override IEnumerable<CardDataSO> QueryData()
        {
            // Returns null when the config has no negative card list. The status method then
            // reports zero.
            var source = cardConfig.NegativeCardData;
            if (source == null)
                return null;

            return source
                .Where(c => c != null)
                .OrderBy(c => c.Rarity)
                .ThenBy(c => c.ID);
        }

        public CollectionStatusInfo GetCollectionStatus()
        {
            var source = cardConfig.NegativeCardData;
            var collectedCount = source == null ? 0 : source.Count(c => c != null);
            return new CollectionStatusInfo(collectedCount, collectedCount);
        }
    }
}
