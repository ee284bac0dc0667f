// Stand-in for Odin Inspector (Sirenix.OdinInspector): the base classes whose fields Odin serializes
// in the editor. Here they are the engine stand-in's MonoBehaviour and ScriptableObject; Unity's
// serialization callbacks reach the behaviour's OnAfterDeserialize as in Odin.
using UnityEngine;

namespace Sirenix.OdinInspector
{
    public abstract class SerializedMonoBehaviour : MonoBehaviour, ISerializationCallbackReceiver
    {
        void ISerializationCallbackReceiver.OnBeforeSerialize() { }

        void ISerializationCallbackReceiver.OnAfterDeserialize() => OnAfterDeserialize();

        protected virtual void OnAfterDeserialize() { }
    }

    public abstract class SerializedScriptableObject : ScriptableObject { }
}
