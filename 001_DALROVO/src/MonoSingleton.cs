using Cysharp.Threading.Tasks;
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// Scene singleton: the first instance to wake becomes <see cref="Instance"/>; a later one is
    /// destroyed. Instance is null while none is alive (Unity's null check also drops a destroyed
    /// one). Derived classes that override Awake must call base.Awake().
    /// </summary>
    public abstract class MonoSingleton<T> : MonoBehaviour, IInitializeAsync where T : MonoSingleton<T>
    {
        private static T instance;

        public static T Instance => instance ? instance : null;

        protected virtual void Awake()
        {
            if (instance && instance != this)
            {
                Destroy(gameObject);
                return;
            }

            instance = (T)this;
        }

        /// <summary>Asynchronous setup, awaited by the loader; nothing to do by default.</summary>
        public virtual UniTask InitAsync() => UniTask.CompletedTask;
    }
}
