// Stand-in for Unity's engine (UnityEngine.SceneManagement): a scene is a named set of root objects.
// Loading a scene makes an empty scene of that name (there are no scene assets here) at the end of the
// frame; an operation that may not activate yet waits at 90% progress, as in Unity.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        private Action<AsyncOperation> m_Completed;
        internal Action m_Action;
        internal float m_Progress;
        internal bool m_Done;
        public bool isDone => m_Done;
        public float progress => m_Done ? 1f : m_Progress;
        public bool allowSceneActivation { get; set; } = true;
        public event Action<AsyncOperation> completed
        {
            add { if (m_Done) value(this); else m_Completed += value; }
            remove => m_Completed -= value;
        }
        internal void Complete() { m_Done = true; var c = m_Completed; m_Completed = null; c?.Invoke(this); }
    }
}

namespace UnityEngine.SceneManagement
{
    internal sealed class SceneData
    {
        private static int s_NextHandle;
        internal static readonly List<SceneData> Loaded = new List<SceneData>();
        internal static SceneData Active;
        internal static SceneData DontDestroy;
        internal readonly int Handle = ++s_NextHandle;
        internal string Name;

        static SceneData() { ResetAll(); }

        internal static void ResetAll()
        {
            Loaded.Clear();
            SceneManager.s_Pending.Clear();
            DontDestroy = new SceneData { Name = "DontDestroyOnLoad" };
            Active = new SceneData { Name = "Main" };
            Loaded.Add(Active);
        }

        internal IEnumerable<GameObject> Roots => GameObject.s_All.Where(g => Object.Alive(g) && g.transform.m_Parent == null && g.m_Scene == this);
    }

    public struct Scene : IEquatable<Scene>
    {
        private readonly SceneData m_Data;
        internal Scene(SceneData data) { m_Data = data; }
        public int handle => m_Data?.Handle ?? 0;
        public string name => m_Data?.Name;
        /// <summary>The scene asset's path: empty, as for scenes Unity makes at run time (no assets here).</summary>
        public string path => m_Data == null ? null : "";
        public bool IsValid() => m_Data != null;
        public static bool operator ==(Scene a, Scene b) => a.m_Data == b.m_Data;
        public static bool operator !=(Scene a, Scene b) => a.m_Data != b.m_Data;
        public bool Equals(Scene o) => m_Data == o.m_Data;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        public static event Action<Scene, Scene> activeSceneChanged;

        internal static readonly List<AsyncOperation> s_Pending = new List<AsyncOperation>();

        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex) => Later(() => Load(sceneBuildIndex == 0 ? "Main" : "Scene" + sceneBuildIndex));

        private static AsyncOperation Later(Action action)
        {
            var op = new AsyncOperation { m_Action = action };
            s_Pending.Add(op);
            return op;
        }

        // Run by the player loop at the end of each frame.
        internal static void RunPending()
        {
            foreach (var op in s_Pending.ToArray())
            {
                if (!op.allowSceneActivation) { op.m_Progress = 0.9f; continue; }
                s_Pending.Remove(op);
                op.m_Action();
                op.Complete();
            }
        }

        /// <summary>Loads a scene in place of every loaded one (Unity's LoadSceneMode.Single).</summary>
        private static void Load(string sceneName)
        {
            foreach (var s in SceneData.Loaded.ToArray()) Unload(s);
            var data = new SceneData { Name = sceneName };
            SceneData.Loaded.Add(data);
            var old = new Scene(SceneData.Active);
            SceneData.Active = data;
            activeSceneChanged?.Invoke(old, new Scene(data));
        }

        private static void Unload(SceneData data)
        {
            foreach (var go in data.Roots.ToArray()) go.DestroyNow();
            SceneData.Loaded.Remove(data);
            if (SceneData.Active == data) SceneData.Active = null;
        }
    }
}
