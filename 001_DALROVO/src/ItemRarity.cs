namespace DALROVO
{
    public enum ItemRarity
    {
        I,//普通
        II,//稀有
        III,
        IV,//究极稀有
        V//特殊稀有
    }
}
