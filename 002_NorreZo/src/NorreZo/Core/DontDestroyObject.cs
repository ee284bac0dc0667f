/*
 * Keeps a GameObject's whole hierarchy alive across scene loads: on Awake, or through the static
 * helpers, it passes the root of the given transform to DontDestroyOnLoad, returning false for a
 * null transform.
 */
using UnityEngine;

namespace NorreZo.Core
{
    public class DontDestroyObject : MonoBehaviour
    {
        private void Awake()
        {
            DontDestory(transform);
        }

        public static bool DontDestory(GameObject gameObject)
        {
            return DontDestory(gameObject.transform);
        }

        public static bool DontDestory(Transform transform)
        {
            if (transform == null)
            {
                return false;
            }
            
            //设置为不会被销毁
            DontDestroyOnLoad(transform.root.gameObject);
            return true;
        }
    }
}
