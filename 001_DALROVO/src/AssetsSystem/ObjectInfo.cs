/*
 * Pairs a Unity object reference with a name in a serializable value type.
 */
using UnityEngine;

namespace DALROVO.AssetsSystem {

    [System.Serializable]
    public struct ObjectInfo {
        /// <summary>
        /// Object here means UnityEngine.Object, since only UnityEngine is imported.
        /// </summary>
        public Object Object;
        public string Name;

        public ObjectInfo(Object obj, string name) {
            Object = obj;
            Name = name;
        }
    }
}
