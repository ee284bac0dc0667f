/*
 * Config singleton naming which talents govern rerolls, card selling, affix and enhance refunds,
 * enabling enhance, forge and bans, plus a lookup of talent assets by ID.
 */
using DALROVO;
using DALROVO.Item;
using DALROVO.CoreSystem;
using UnityEngine;

namespace DALROVO
{
[CreateAssetMenu(fileName = "TalentConfig", menuName = "POB/ConfigData/TalentConfig")]
public class TalentConfig: ConfigInitSingleton<TalentConfig>
{
    [field: SerializeField] public TalentID ReRollTalent { get; private set; }
    
    [field: SerializeField] public TalentID ReRollTalent_2 { get; private set; }

    [field: SerializeField] public TalentID SellCardTalent { get; private set; }

    [field: SerializeField] public TalentID AffixesRefundTalent { get; private set; }

    [field: SerializeField] public TalentID EnhanceRefundTalent { get; private set; }

    [field: SerializeField] public TalentID EnableEnhanceTalent { get; private set; }

    [field: SerializeField] public TalentID EnableForgeTalent { get; private set; }

    [field: SerializeField] public TalentID EnableWeaponBanTalent { get; private set; }

    [field: SerializeField] public TalentID EnableCardBanTalent { get; private set; }

    public TalentDataSO GetTalentData(string id)
    {
        // Reads the shared POBAssets.TalentById table, not this asset; a miss logs a warning and
        // returns null, so callers must null-check.
        if (POBAssets.TalentById.TryGetValue(id, out var ret))
        {
            return ret;
        }
        
        Debug.LogWarning("talent:" + id + " not found");
        return null;
    }
}
}
