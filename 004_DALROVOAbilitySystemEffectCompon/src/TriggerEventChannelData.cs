/*
 * Broadcasts one value on a ScriptableObject event channel. RaiseEvent reads ChannelType to pick
 * one of nine typed channel fields. For string, object, GameObject and vector channels, a helper
 * builds the payload from ValueSource, using fixed fields, a localization entry, or the source and
 * target cores. A missing channel reference raises nothing, and a missing core yields null or a
 * zero vector.
 */
using System;
using TALVOLIX.EventChannel;
using DALROVO.AbilitySystem;
using DALROVO.CoreSystem;
using UnityEngine;
using DALROVO.POBUtilities;

namespace DALROVO.AbilitySystem.EffectComponents
{
    /// <summary>
    /// The generic argument pairs this data with the TriggerEventChannel component type.
    /// </summary>
    [Serializable]
    [AbilityComponentDoc(AbilityComponentDocCategory.Effect,
        "触发事件通道",
        "向 ScriptableObject Event Channel 广播事件。",
        "适合把 Ability 结果通知给 UI、任务、演出或其他系统，而不直接硬耦合具体逻辑。支持多种值类型，也能从 source/target 上取值。")]
    [UnityEngine.Scripting.APIUpdating.MovedFrom(true, sourceAssembly: "DALROVO.Runtime")]
    public class TriggerEventChannelData : EffectComponentData<TriggerEventChannel>
    {
        /// <summary>
        /// RaiseEvent uses only the channel field that matches this value and ignores the other
        /// eight.
        /// </summary>
        public EventChannelType ChannelType = EventChannelType.Void;

        public VoidEventChannel VoidChannel;
        public IntEventChannel IntChannel;
        public FloatEventChannel FloatChannel;
        public BoolEventChannel BoolChannel;
        public StringEventChannel StringChannel;
        public ObjectEventChannel ObjectChannel;
        public GameObjectEventChannel GameObjectChannel;
        public Vector2EventChannel Vector2Channel;
        public Vector3EventChannel Vector3Channel;

        /// <summary>
        /// Has no effect on Int, Float and Bool channels. For String, only Localization differs
        /// from StringValue.
        /// </summary>
        public EventValueSource ValueSource = EventValueSource.Fixed;
        public UnityEngine.Object ObjectValue;
        public int IntValue;
        public float FloatValue;
        public bool BoolValue;
        public string StringValue;
        public GameObject GameObjectValue;
        public Vector2 Vector2Value;
        public Vector3 Vector3Value;
        /// <summary>
        /// GetStringValue reads this table and key when ValueSource is Localization.
        /// </summary>
        public LocalInfo LocalInfo;

        /// <summary>
        /// Either core may be null; each helper checks before using it.
        /// </summary>
        public void RaiseEvent(Core source, Core target)
        {
            switch (ChannelType)
            {
                case EventChannelType.Void:
                    VoidChannel?.Raise();
                    break;
                // IntValue, FloatValue and BoolValue are sent as set, whatever ValueSource says.
                case EventChannelType.Int:
                    IntChannel?.Raise(IntValue);
                    break;
                case EventChannelType.Float:
                    FloatChannel?.Raise(FloatValue);
                    break;
                case EventChannelType.Bool:
                    BoolChannel?.Raise(BoolValue);
                    break;
                case EventChannelType.String:
                    StringChannel?.Raise(GetStringValue());
                    break;
                case EventChannelType.Object:
                    ObjectChannel?.Raise(GetObjectValue(source, target));
                    break;
                case EventChannelType.GameObject:
                    GameObjectChannel?.Raise(GetGameObjectValue(source, target));
                    break;
                case EventChannelType.Vector2:
                    Vector2Channel?.Raise(GetVector2Value(source, target));
                    break;
                case EventChannelType.Vector3:
                    Vector3Channel?.Raise(GetVector3Value(source, target));
                    break;
            }
        }

        /// <summary>
        /// Any source other than Localization, including core or position sources, returns
        /// StringValue unchanged.
        /// </summary>
        string GetStringValue()
        {
            if (ValueSource == EventValueSource.Localization)
                return LocalizationUtilities.GetText(LocalInfo.textTable, LocalInfo.key);

            return StringValue;
        }

        /// <summary>
        /// Core sources return the Core itself, GameObject sources return its GameObject, and
        /// position sources return a boxed Vector3. A null core gives null or Vector3.zero, and
        /// Localization falls through to null.
        /// </summary>
        object GetObjectValue(Core source, Core target)
        {
            return ValueSource switch
            {
                EventValueSource.Fixed => ObjectValue,
                EventValueSource.TargetCore => target,
                EventValueSource.SourceCore => source,
                EventValueSource.TargetGameObject => target?.gameObject,
                EventValueSource.SourceGameObject => source?.gameObject,
                EventValueSource.TargetPosition => target?.transform.position ?? Vector3.zero,
                EventValueSource.SourcePosition => source?.transform.position ?? Vector3.zero,
                _ => null
            };
        }

        /// <summary>
        /// Core and GameObject sources both resolve to the core's GameObject. Position sources,
        /// Localization, or a null core give null.
        /// </summary>
        GameObject GetGameObjectValue(Core source, Core target)
        {
            return ValueSource switch
            {
                EventValueSource.Fixed => GameObjectValue,
                EventValueSource.TargetCore => target?.gameObject,
                EventValueSource.SourceCore => source?.gameObject,
                EventValueSource.TargetGameObject => target?.gameObject,
                EventValueSource.SourceGameObject => source?.gameObject,
                _ => null
            };
        }

        /// <summary>
        /// Core sources behave like position sources. The cast drops z, so a core at (3, 4, 5)
        /// sends (3, 4). Unity's bool test is false for a null or destroyed core, which gives
        /// Vector2.zero; GameObject and Localization sources also give zero.
        /// </summary>
        Vector2 GetVector2Value(Core source, Core target)
        {
            return ValueSource switch
            {
                EventValueSource.Fixed => Vector2Value,
                EventValueSource.TargetPosition => target ? (Vector2)target.transform.position : Vector2.zero,
                EventValueSource.SourcePosition => source ? (Vector2)source.transform.position : Vector2.zero,
                EventValueSource.TargetCore => target ? (Vector2)target.transform.position : Vector2.zero,
                EventValueSource.SourceCore => source ? (Vector2)source.transform.position : Vector2.zero,
                _ => Vector2.zero
            };
        }

        /// <summary>
        /// Same mapping as GetVector2Value, but the full position is kept, so (3, 4, 5) is sent as
        /// is.
        /// </summary>
        Vector3 GetVector3Value(Core source, Core target)
        {
            return ValueSource switch
            {
                EventValueSource.Fixed => Vector3Value,
                EventValueSource.TargetPosition => target ? target.transform.position : Vector3.zero,
                EventValueSource.SourcePosition => source ? source.transform.position : Vector3.zero,
                EventValueSource.TargetCore => target ? target.transform.position : Vector3.zero,
                EventValueSource.SourceCore => source ? source.transform.position : Vector3.zero,
                _ => Vector3.zero
            };
        }
    }

    /// <summary>
    /// Selects which typed channel field RaiseEvent uses. Unity stores the choice as an integer, so
    /// add new members only at the end.
    /// </summary>
    [UnityEngine.Scripting.APIUpdating.MovedFrom(true, sourceAssembly: "DALROVO.Runtime")]
    public enum EventChannelType
    {
        Void,
        Int,
        Float,
        Bool,
        String,
        Object,
        GameObject,
        Vector2,
        Vector3
    }

    /// <summary>
    /// Each helper maps only the sources that fit its type and falls back to null or zero for the
    /// rest.
    /// </summary>
    [UnityEngine.Scripting.APIUpdating.MovedFrom(true, sourceAssembly: "DALROVO.Runtime")]
    public enum EventValueSource
    {
        Fixed,
        TargetCore,
        SourceCore,
        TargetGameObject,
        SourceGameObject,
        TargetPosition,
        SourcePosition,
        Localization
    }
}
