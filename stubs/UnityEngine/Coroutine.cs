// Stand-in for Unity's engine (UnityEngine): coroutines and the things they wait on. A coroutine is a
// stack of enumerators stepped by the player loop; nested enumerators run inside it.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Stands in for Unity's yield instructions and its Coroutine type. A Coroutine keeps its
    /// routine and any nested enumerators on a stack. Advance steps the top one until it yields
    /// something to wait on, records the kind of wait and returns. The player loop later passes its
    /// current phase to Ready to decide when to step again. A null or unknown value waits one
    /// frame, a finished coroutine or AsyncOperation is passed over at once, and an exception is
    /// logged and stops the routine.
    /// </summary>
    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private double m_Until = -1;
        private readonly float waitTime;
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (m_Until < 0) m_Until = Time.realtimeSinceStartupAsDouble + waitTime;
                if (Time.realtimeSinceStartupAsDouble < m_Until) return true;
                m_Until = -1; return false;
            }
        }
        public override void Reset() { m_Until = -1; }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> m_Predicate;
        public WaitUntil(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => !m_Predicate();
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal enum Wait { None, NextFrame, Seconds, EndOfFrame, Fixed, Other, Operation }
        internal readonly MonoBehaviour m_Owner;
        internal readonly IEnumerator m_Root;
        internal string m_MethodName;
        private readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal Wait m_Wait;
        private double m_Until;
        private int m_Frame;
        private Coroutine m_Other;
        private AsyncOperation m_Operation;
        internal bool m_Done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_Owner = owner; m_Root = routine; m_Stack.Push(routine);
        }

        private List<Coroutine> m_Waiters;

        // A routine that waits on this one goes on at once when this one ends, as in Unity.
        internal void Stop()
        {
            if (m_Done) return;
            m_Done = true; m_Stack.Clear();
            m_Owner?.m_Coroutines.Remove(this);
            if (m_Waiters == null) return;
            foreach (var w in m_Waiters)
                if (!w.m_Done && w.m_Wait == Wait.Other && w.m_Other == this && Object.Alive(w.m_Owner) && w.m_Owner.m_GameObject.activeInHierarchy) w.Advance();
            m_Waiters = null;
        }

        internal bool Ready(Wait phase)
        {
            switch (m_Wait)
            {
                case Wait.NextFrame: return phase == Wait.NextFrame && Time.frameCount > m_Frame;
                case Wait.Seconds: return phase == Wait.NextFrame && Time.frameCount > m_Frame && Time.timeAsDouble >= m_Until;
                case Wait.EndOfFrame: return phase == Wait.EndOfFrame;
                case Wait.Fixed: return phase == Wait.Fixed;
                case Wait.Other: return false;
                case Wait.Operation: return phase == Wait.NextFrame && m_Operation.isDone;
                default: return false;
            }
        }

        // Steps the enumerators until one yields something to wait on, or the routine ends.
        internal void Advance()
        {
            while (!m_Done)
            {
                var top = m_Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Stop(); return; }
                if (m_Done) return;
                if (!more)
                {
                    m_Stack.Pop();
                    if (m_Stack.Count == 0) { Stop(); return; }
                    continue;
                }
                m_Frame = Time.frameCount;
                switch (top.Current)
                {
                    case null: m_Wait = Wait.NextFrame; return;
                    case WaitForSeconds w: m_Wait = Wait.Seconds; m_Until = Time.timeAsDouble + w.m_Seconds; return;
                    case WaitForEndOfFrame _: m_Wait = Wait.EndOfFrame; return;
                    case WaitForFixedUpdate _: m_Wait = Wait.Fixed; return;
                    case Coroutine c: if (c.m_Done) continue; m_Other = c; m_Wait = Wait.Other; (c.m_Waiters ??= new List<Coroutine>()).Add(this); return;
                    case AsyncOperation op: if (op.isDone) continue; m_Operation = op; m_Wait = Wait.Operation; return;
                    case IEnumerator e: m_Stack.Push(e); continue;
                    default: m_Wait = Wait.NextFrame; return;
                }
            }
        }
    }
}
