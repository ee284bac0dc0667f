namespace DALROVO
{
    /// <summary>
    /// Heal sits among the damage kinds, so code that handles every member has to treat value 1 as
    /// healing.
    /// </summary>
    public enum DamageType
    {
        //物理
        Physical,
        //治疗
        Heal,
        //真实
        True,
        //毒
        Poison,
        //流血
        Bleed,
        //火
        Fire,
        //雷
        Lightning,
        //冰
        Ice,
    }
}
