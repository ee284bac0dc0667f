/*
 * Holds three mutable input values, two flags and a start time, without any logic.
 */
namespace DALROVO
{
    /// <summary>
    /// 输入通用事件参数类，包含 按压状态，长按持续时间的开始时间
    /// </summary>
    public class InputData
    {
        public bool IsPressed { get; set; }
        public bool IsHeld { get; set; }
        public float StartTime { get; set; }
    }
}
