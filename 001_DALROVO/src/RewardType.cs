/*
 * Eight reward kinds; NULL is a real member with value 5, and the two weapon members carry the
 * FormerlySerializedAs names Pistol and Dagger.
 */
using UnityEngine.Serialization;

namespace DALROVO
{
    public enum RewardType
    {
        Tarot,
        [FormerlySerializedAs("Pistol")]
        MainWeapon,             
        [FormerlySerializedAs("Dagger")]
        SubWeapon,
        Gold,
        Skill,
        NULL,
        Relic,
        Stat
    }
}
