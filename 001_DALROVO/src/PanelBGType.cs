namespace DALROVO
{
    /// <summary>
    /// None (0) shows no background.
    /// </summary>
    public enum PanelBGType
    {
        None,//无
        Transparent,//透明黑
        Inventory,//深紫黑
        Talent,//晶蓝黑
        Collection,//深绿黑
    }
}
