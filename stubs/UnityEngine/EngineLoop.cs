// Stand-in for Unity's engine (UnityEngine): the player loop that the start (and the tests) drive in
// place of Unity's player. Not a Unity type: it is the one static entry of the stand-in.
// A frame (Tick): Start of new scripts, fixed steps (FixedUpdate, FixedStep hook, WaitForFixedUpdate),
// BeforeUpdate hook, Update, Invoke, coroutines, AfterUpdate hook, LateUpdate, AfterLateUpdate hook,
// WaitForEndOfFrame, then the destruction of what Destroy marked and the scene loads asked for.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class EngineLoop
    {
        private static readonly RuntimeInitializeLoadType[] InitializeOrder =
        {
            RuntimeInitializeLoadType.SubsystemRegistration,
            RuntimeInitializeLoadType.AfterAssembliesLoaded,
            RuntimeInitializeLoadType.BeforeSplashScreen,
            RuntimeInitializeLoadType.BeforeSceneLoad,
            RuntimeInitializeLoadType.AfterSceneLoad
        };

        /// <summary>Set by Application.Quit; the start ends with ExitCode once it is set.</summary>
        public static bool QuitRequested { get; internal set; }

        public static int ExitCode { get; internal set; }

        /// <summary>The length of one frame in unscaled seconds (1/60 by default).</summary>
        public static float FrameTime { get; set; } = 1f / 60f;

        /// <summary>Run at each fixed step after FixedUpdate (physics, and what resumes there).</summary>
        public static event Action FixedStep;
        /// <summary>Run each frame before Update.</summary>
        public static event Action BeforeUpdate;
        /// <summary>Run each frame after Update, Invoke and coroutines.</summary>
        public static event Action AfterUpdate;
        /// <summary>Run each frame after LateUpdate.</summary>
        public static event Action AfterLateUpdate;

        private static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        private static readonly List<MonoBehaviour> s_StartQueue = new List<MonoBehaviour>();
        private static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        private static readonly List<InvokeEntry> s_Invokes = new List<InvokeEntry>();
        private static readonly List<(Object obj, double due)> s_Destroys = new List<(Object, double)>();
        private static double s_FixedAccumulator;
        private static bool s_QuitNotified;

        private sealed class InvokeEntry
        {
            public MonoBehaviour Owner; public string Name; public double Due; public float Rate; public bool Cancelled;
        }

        /// <summary>Runs every [RuntimeInitializeOnLoadMethod] method of the assemblies in Unity's order.</summary>
        public static void RunInitializers(params Assembly[] assemblies)
        {
            var methods = new List<(MethodInfo method, RuntimeInitializeLoadType when)>();
            foreach (var assembly in assemblies.Distinct())
            {
                foreach (var type in LoadableTypes(assembly))
                {
                    foreach (var method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var attribute = method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                        if (attribute != null && method.GetParameters().Length == 0 && !method.ContainsGenericParameters)
                            methods.Add((method, attribute.loadType));
                    }
                }
            }

            foreach (var when in InitializeOrder)
            {
                foreach (var (method, _) in methods.Where(m => m.when == when))
                {
                    try
                    {
                        method.Invoke(null, null);
                    }
                    catch (TargetInvocationException e)
                    {
                        Console.Error.WriteLine(e.InnerException);
                    }
                }
            }
        }

        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null);
            }
        }

        /// <summary>Advances one frame.</summary>
        public static void Tick()
        {
            Time.BeginFrame(FrameTime);
            RunStarts();
            if (Time.timeScale > 0f)
            {
                s_FixedAccumulator += Time.deltaTime;
                int steps = 0;
                // At most 8 fixed steps run in one frame, and if a step is still owed after the
                // eighth, the whole backlog is dropped at the check below. Unity instead bounds
                // the catch-up by capping the frame's delta at Time.maximumDeltaTime.
                while (s_FixedAccumulator >= Time.fixedDeltaTime - 1e-7 && steps++ < 8)
                {
                    s_FixedAccumulator -= Time.fixedDeltaTime;
                    Time.BeginFixed();
                    Call(m => m.FixedUpdate);
                    Hook(FixedStep);
                    StepCoroutines(Coroutine.Wait.Fixed);
                    Time.EndFixed();
                }
                if (steps > 8) s_FixedAccumulator = 0;
            }
            Hook(BeforeUpdate);
            RunStarts();
            Call(m => m.Update);
            RunInvokes();
            StepCoroutines(Coroutine.Wait.NextFrame);
            Hook(AfterUpdate);
            Call(m => m.LateUpdate);
            Hook(AfterLateUpdate);
            StepCoroutines(Coroutine.Wait.EndOfFrame);
            RunDestroys();
            SceneManager.RunPending();
            GameObject.Compact();
            if (QuitRequested && !s_QuitNotified) NotifyQuit();
        }

        /// <summary>Advances frames for the given span of unscaled seconds.</summary>
        public static void Run(float seconds)
        {
            int frames = Math.Max(1, (int)Math.Ceiling(seconds / FrameTime - 1e-6));
            for (int i = 0; i < frames && !QuitRequested; i++) Tick();
        }

        /// <summary>Destroys every object but the assets in Resources (which outlive a scene, as in Unity) and clears
        /// the loop, the clock and the scenes (for tests).</summary>
        public static void Reset()
        {
            foreach (var go in GameObject.s_All.ToArray())
                if (Object.Alive(go) && go.transform.m_Parent == null) go.DestroyNow();
            foreach (var so in ScriptableObject.s_All.ToArray())
                if (!ResourcesCatalog.assets.ContainsValue(so)) so.DestroyNow();
            GameObject.s_All.Clear();
            s_Behaviours.Clear(); s_StartQueue.Clear(); s_Coroutines.Clear(); s_Invokes.Clear(); s_Destroys.Clear();
            s_FixedAccumulator = 0; s_QuitNotified = false; QuitRequested = false; ExitCode = 0;
            Time.ResetClock();
            SceneData.ResetAll();
        }

        private static void Hook(Action hook)
        {
            if (hook == null) return;
            foreach (Action a in hook.GetInvocationList())
            {
                try { a(); } catch (Exception e) { Debug.LogException(e); }
            }
        }

        // ---- behaviours ----
        // A behaviour leaves the list lazily (many are enabled and disabled each frame by pools).
        internal static void Register(MonoBehaviour b)
        {
            b.m_InLoop = true;
            if (b.m_InList) return;
            b.m_InList = true;
            int order = b.Msg.Order, i = s_Behaviours.Count;
            while (i > 0 && s_Behaviours[i - 1].Msg.Order > order) i--;
            s_Behaviours.Insert(i, b);
        }
        internal static void Unregister(MonoBehaviour b) { if (b.m_InLoop) { b.m_InLoop = false; s_Unregistered = true; } }
        private static bool s_Unregistered;
        private static MonoBehaviour[] LoopSnapshot()
        {
            if (s_Unregistered)
            {
                s_Unregistered = false;
                s_Behaviours.RemoveAll(b => { if (b.m_InLoop) return false; b.m_InList = false; return true; });
            }
            return s_Behaviours.ToArray();
        }
        internal static void QueueStart(MonoBehaviour b) => s_StartQueue.Add(b);

        private static void RunStarts()
        {
            while (s_StartQueue.Count > 0)
            {
                var batch = s_StartQueue.ToArray();
                s_StartQueue.Clear();
                Array.Sort(batch, (a, b) => a.Msg.Order.CompareTo(b.Msg.Order));
                foreach (var b in batch) b.RunStart();
            }
        }

        private static void Call(Func<Messages, MethodInfo> pick)
        {
            foreach (var b in LoopSnapshot())
            {
                var m = pick(b.Msg);
                if (m != null && b.m_Live && b.m_Started && !b.m_Destroyed) Messages.Call(m, b);
            }
        }

        internal static void NotifyQuit()
        {
            s_QuitNotified = true;
            foreach (var go in GameObject.s_All.ToArray())
                foreach (var c in go.m_Components.ToArray())
                    if (c is MonoBehaviour mb && Object.Alive(mb)) Messages.Call(mb.Msg.OnApplicationQuit, mb);
            Application.RaiseQuitting();
        }

        // ---- coroutines ----
        internal static void AddCoroutine(Coroutine c) => s_Coroutines.Add(c);

        private static void StepCoroutines(Coroutine.Wait phase)
        {
            foreach (var c in s_Coroutines.ToArray())
            {
                if (c.m_Done) continue;
                if (!Object.Alive(c.m_Owner) || !c.m_Owner.m_GameObject.activeInHierarchy) { c.Stop(); continue; }
                if (c.Ready(phase)) c.Advance();
            }
            s_Coroutines.RemoveAll(c => c.m_Done);
        }

        // ---- invokes ----
        internal static void AddInvoke(MonoBehaviour owner, string name, float time, float rate)
        {
            s_Invokes.Add(new InvokeEntry { Owner = owner, Name = name, Due = Time.timeAsDouble + Math.Max(0f, time), Rate = rate });
        }
        internal static void CancelInvokes(MonoBehaviour owner, string name)
        {
            foreach (var e in s_Invokes) if (e.Owner == (object)owner && (name == null || e.Name == name)) e.Cancelled = true;
            s_Invokes.RemoveAll(e => e.Cancelled);
        }
        internal static bool IsInvoking(MonoBehaviour owner, string name) => s_Invokes.Any(e => !e.Cancelled && e.Owner == (object)owner && (name == null || e.Name == name));

        private static void RunInvokes()
        {
            foreach (var e in s_Invokes.ToArray())
            {
                if (e.Cancelled) continue;
                if (!Object.Alive(e.Owner)) { e.Cancelled = true; continue; }
                if (Time.timeAsDouble + 1e-9 < e.Due) continue;
                if (e.Rate > 0f) e.Due += e.Rate; else e.Cancelled = true;
                Messages.Call(e.Owner.Msg.Find(e.Name, 0), e.Owner);
            }
            s_Invokes.RemoveAll(e => e.Cancelled);
        }

        // ---- destruction ----
        internal static void QueueDestroy(Object obj, double due) => s_Destroys.Add((obj, due));

        private static void RunDestroys()
        {
            for (int guard = 0; guard < 16; guard++)
            {
                var now = Time.timeAsDouble + 1e-9;
                var due = s_Destroys.Where(d => d.due <= now).ToList();
                if (due.Count == 0) return;
                s_Destroys.RemoveAll(d => d.due <= now);
                foreach (var (obj, _) in due) if (Object.Alive(obj)) obj.DestroyNow();
            }
        }
    }
}
