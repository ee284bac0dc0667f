namespace DALROVO
{
    /// <summary>
    /// GetId must stay stable because it is used to build the localization key.
    /// </summary>
    public interface INameLocalizable
    {
        /// <summary>
        /// 获取对象的唯一标识，用于构造本地化键
        /// </summary>
        string GetId();
        
        /// <summary>
        /// 获取本地化后的名字
        /// </summary>
        string GetLocalizedName();
    }
}
