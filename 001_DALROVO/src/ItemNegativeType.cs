namespace DALROVO
{
    /// <summary>
    /// HaveExclusive marks items that have a mutually exclusive counterpart, rather than a harmful
    /// effect.
    /// </summary>
    public enum ItemNegativeType
    {
        Negative,//负面
        SelfHarm,//自残
        Death,//死亡
        HaveExclusive,//有互斥项
    }
}
