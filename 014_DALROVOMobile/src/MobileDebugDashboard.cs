/*
 * A MonoBehaviour with a static instance field, a pressed-object field and a cached
 * PointerEventData field, plus Update and an after-scene-load static hook.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace DALROVO.Mobile
{
    public class MobileDebugDashboard : MonoBehaviour
    {
        private static MobileDebugDashboard instance;
        
        private GameObject pressedObject;
        private PointerEventData cachedPointerData;

        private void Update()
        {
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void AutoCreate()
        {
        }
    }
}
