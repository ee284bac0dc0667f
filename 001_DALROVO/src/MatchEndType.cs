namespace DALROVO
{
    /// <summary>
    /// Death is 0, so an unset record reads as a death.
    /// </summary>
    public enum MatchEndType
    {
        Death,   //死亡
        Clear,   //通关
        Endless, //无尽
        Tower   //远征
    }
}
