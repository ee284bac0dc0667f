// Stand-in for Unity's engine (UnityEngine.Pool): ObjectPool and the collection pools, working pools.
using System;
using System.Collections.Generic;

namespace UnityEngine.Pool
{
    public interface IObjectPool<T> where T : class
    {
        T Get();
        void Release(T element);
        void Clear();
    }

    /// <summary>
    /// Unity's ObjectPool also counts its objects (CountAll, CountActive, CountInactive); this stub
    /// keeps no counts, only the stack of released items.
    /// </summary>
    public class ObjectPool<T> : IObjectPool<T>, IDisposable where T : class
    {
        private readonly Stack<T> m_Stack;
        private readonly Func<T> m_Create;
        private readonly Action<T> m_OnGet, m_OnRelease, m_OnDestroy;
        private readonly bool m_CollectionCheck;
        private readonly int m_MaxSize;

        public ObjectPool(Func<T> createFunc, Action<T> actionOnGet = null, Action<T> actionOnRelease = null, Action<T> actionOnDestroy = null, bool collectionCheck = true, int defaultCapacity = 10, int maxSize = 10000)
        {
            if (maxSize <= 0) throw new ArgumentException("Max Size must be greater than 0", nameof(maxSize));
            m_Stack = new Stack<T>(defaultCapacity);
            m_Create = createFunc ?? throw new ArgumentNullException(nameof(createFunc));
            m_OnGet = actionOnGet; m_OnRelease = actionOnRelease; m_OnDestroy = actionOnDestroy;
            m_CollectionCheck = collectionCheck; m_MaxSize = maxSize;
        }

        public T Get()
        {
            T item;
            if (m_Stack.Count == 0) item = m_Create();
            else item = m_Stack.Pop();
            m_OnGet?.Invoke(item);
            return item;
        }

        public void Release(T element)
        {
            if (m_CollectionCheck && m_Stack.Count > 0 && m_Stack.Contains(element))
                throw new InvalidOperationException("Trying to release an object that has already been released to the pool.");
            m_OnRelease?.Invoke(element);
            if (m_Stack.Count < m_MaxSize) m_Stack.Push(element);
            else m_OnDestroy?.Invoke(element);
        }

        public void Clear()
        {
            if (m_OnDestroy != null) foreach (var item in m_Stack) m_OnDestroy(item);
            m_Stack.Clear();
        }
        public void Dispose() => Clear();
    }

    public class CollectionPool<TCollection, TItem> where TCollection : class, ICollection<TItem>, new()
    {
        internal static readonly ObjectPool<TCollection> s_Pool = new ObjectPool<TCollection>(() => new TCollection(), null, l => l.Clear());
        public static TCollection Get() => s_Pool.Get();
        public static void Release(TCollection toRelease) => s_Pool.Release(toRelease);
    }
}
