// Stand-in for Unity's engine (UnityEngine.Events): UnityAction and UnityEvent. Listeners added at run
// time are called in order; there are no persistent (inspector) calls here.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    [Serializable]
    public abstract class UnityEventBase
    {
        /// <summary>
        /// This is fixed at 0 here, whereas Unity counts the listeners set up in the inspector.
        /// </summary>
        public int GetPersistentEventCount() => 0;
        public abstract void RemoveAllListeners();
    }

    [Serializable]
    public abstract class UnityEventBase<TAction> : UnityEventBase where TAction : Delegate
    {
        [NonSerialized] private List<TAction> m_Calls;
        private List<TAction> Calls => m_Calls ??= new List<TAction>();
        public void AddListener(TAction call) { if (call != null) Calls.Add(call); }
        public void RemoveListener(TAction call) { int i = Calls.LastIndexOf(call); if (i >= 0) m_Calls.RemoveAt(i); }
        public override void RemoveAllListeners() => m_Calls?.Clear();
        protected void Each(Action<TAction> call) { if (m_Calls == null) return; foreach (var c in m_Calls.ToArray()) call(c); }
    }

    [Serializable] public class UnityEvent : UnityEventBase<UnityAction> { public void Invoke() => Each(c => c()); }
    [Serializable] public class UnityEvent<T0> : UnityEventBase<UnityAction<T0>> { public void Invoke(T0 a) => Each(c => c(a)); }
}
