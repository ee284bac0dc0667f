using UnityEngine;

namespace TelnoLio.Core
{
    /// <summary>
    /// Scene singleton of the framework's managers: the first instance to wake becomes
    /// <see cref="Instance"/> and a later one removes itself. Instance is null while none is alive;
    /// derived classes that override Awake or OnDestroy must call the base method.
    /// </summary>
    public abstract class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        private static T instance;

        public static T Instance => instance ? instance : null;

        protected virtual void Awake()
        {
            if (instance && instance != this)
            {
                Destroy(this);
                return;
            }

            instance = (T)this;
        }

        protected virtual void OnDestroy()
        {
            if (ReferenceEquals(instance, this))
                instance = null;
        }
    }
}
