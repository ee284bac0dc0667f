/*
 * Three read statuses; Missing, not Failed, is the zero default.
 */
namespace DALROVO
{
    // 只有这些内部状态允许靠近旧业务边界解包；生产路径应返回它们，而不是 null 或布尔猜测。
    public enum SaveReadStatus
    {
        Missing,
        Loaded,
        Failed
    }

}
