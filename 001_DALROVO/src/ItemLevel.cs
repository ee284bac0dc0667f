namespace DALROVO
{
    /// <summary>
    /// N is 0. Values run from lowest to highest rarity.
    /// </summary>
    public enum ItemLevel
    {
        N,//普通
        R,//稀有
        SR,//超稀有
        SSR,//究极稀有
        UR//特殊稀有
    }
}
