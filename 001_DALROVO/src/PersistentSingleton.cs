using UnityEngine;

/// <summary>
/// A <see cref="MonoSingleton{T}"/> that survives scene loads: the instance that wins Awake is
/// moved out of its scene with DontDestroyOnLoad; duplicates are destroyed.
/// </summary>
public abstract class PersistentSingleton<T> : MonoSingleton<T> where T : PersistentSingleton<T>
{
    protected override void Awake()
    {
        base.Awake();
        if (Instance != this)
        {
            return;
        }

        // Only a root object can be kept across scenes, so the root is kept.
        DontDestroyOnLoad(transform.root.gameObject);
    }
}
