/*
 * Chooses how a series list filters: ban listed, or allow only listed.
 */
using UnityEngine;

namespace DALROVO
{
    public enum BanMode
    {
        [Tooltip("列表中的系列不可使用。")]
        Ban,
        [Tooltip("只有列表中的系列可以使用。")]
        AllowOnly,
    }
}
