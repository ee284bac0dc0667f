/*
 * Serialized settings for DebugLog: the text to write and the output mode. In the mode other than
 * UnityDebug, DebugLog itself writes nothing.
 */
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.EffectComponents
{
    [AbilityComponentDoc(AbilityComponentDocCategory.ExecutionFlow, "调试日志",
        summary: "触发时输出日志，适合排查 Ability 流程。",
        detail: "这是纯调试用途组件，不建议长期挂在正式内容上。默认使用 TALVOLIXDebug，仅在 Editor 或 TALVOLIX_DEV_LOG 构建中输出；打包测试需要看到日志时，将 LogMode 切到 UnityDebug。常用于确认 Trigger 是否触发、条件是否通过，以及多人协作时快速定位配置问题。")]
    [MovedFrom(true, null, "POB.Runtime")]
    public class DebugLogData : EffectComponentData<DebugLog>
    {
        /// <summary>
        /// Passed unchanged to the logger, so an unset value logs whatever the string holds.
        /// </summary>
        [field: SerializeField] public string LogText { get; private set; }
        /// <summary>
        /// Only UnityDebug is checked by DebugLog. Any other value produces no output from that
        /// component.
        /// </summary>
        [field: SerializeField]
        [field: Tooltip("TALVOLIXDebug 仅在 Editor 或 TALVOLIX_DEV_LOG 构建中输出；UnityDebug 直接走 UnityEngine.Debug.Log，打包测试也能看到。")]
        public DebugLogOutputMode LogMode { get; private set; }
    }
}
