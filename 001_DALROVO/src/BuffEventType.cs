using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// Buff系统 - Buff事件类型枚举
    /// 
    /// 本枚举定义了Buff系统中的事件类型，包括Buff层数的添加、移除和周期性触发。
    /// </summary>
    public enum BuffEventType
    {
        Max,             //最大值
        RemoveStack,     //移除层数
        AddStack,        //添加层数
        Tick,            // * 根据Duration周期性的触发
        /// <summary>
        /// Raised after the stack has actually been added, because AddStack does not guarantee that
        /// ordering.
        /// </summary>
        AfterAddStack,   // AddStack事件的触发不一定是添加到这个类型的层数之后，因此不能保证在这之后遍历到AddStack事件，因此新增一个类似的事件。
    }
}
