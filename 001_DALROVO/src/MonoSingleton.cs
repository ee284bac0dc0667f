using Cysharp.Threading.Tasks;
using DALROVO;
using UnityEngine;

/// <summary>
/// Scene singleton: the first instance to wake becomes <see cref="Instance"/>; a later one is
/// destroyed. Before any has woken, Instance looks for an active one in the loaded scenes; it is
/// null while none is alive (Unity's null check also drops a destroyed one). Derived classes that
/// override Awake must call base.Awake().
/// </summary>
public abstract class MonoSingleton<T> : MonoBehaviour, IInitializeAsync where T : MonoSingleton<T>
{
    private static T instance;

    public static T Instance => instance ? instance : instance = FindObjectOfType<T>();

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
