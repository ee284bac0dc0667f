// Stand-in for Odin Inspector (Sirenix.OdinInspector): the base classes whose fields Odin serializes
// in the editor. Here they are the engine stand-in's MonoBehaviour and ScriptableObject.
using UnityEngine;

namespace Sirenix.OdinInspector
{
    public abstract class SerializedMonoBehaviour : MonoBehaviour { }

    public abstract class SerializedScriptableObject : ScriptableObject { }
}
