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
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    internal sealed class SceneData
    {
        private static int s_NextHandle;
        internal static readonly List<SceneData> Loaded = new List<SceneData>();
        internal static SceneData Active;
        internal static SceneData DontDestroy;
        internal readonly int Handle = ++s_NextHandle;
        internal string Name;
        internal int BuildIndex;
        internal bool IsLoaded;

        static SceneData() { ResetAll(); }

        internal static void ResetAll()
        {
            Loaded.Clear();
            SceneManager.s_Pending.Clear();
            DontDestroy = new SceneData { Name = "DontDestroyOnLoad", BuildIndex = -1, IsLoaded = true };
            Active = new SceneData { Name = "Main", BuildIndex = 0, IsLoaded = true };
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
        public int buildIndex => m_Data?.BuildIndex ?? -1;
        /// <summary>The scene asset's path: empty, as for scenes Unity makes at run time (no assets here).</summary>
        public string path => m_Data == null ? null : "";
        public bool isLoaded => m_Data != null && m_Data.IsLoaded;
        public bool IsValid() => m_Data != null;
        public GameObject[] GetRootGameObjects() => m_Data?.Roots.ToArray() ?? Array.Empty<GameObject>();
        public static bool operator ==(Scene a, Scene b) => a.m_Data == b.m_Data;
        public static bool operator !=(Scene a, Scene b) => a.m_Data != b.m_Data;
        public bool Equals(Scene o) => m_Data == o.m_Data;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        internal static readonly List<AsyncOperation> s_Pending = new List<AsyncOperation>();

        public static Scene GetActiveScene() => new Scene(SceneData.Active);

        public static void LoadScene(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode) => LoadSceneAsync(sceneName, mode);
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex) => Later(() => Load(sceneBuildIndex == 0 ? "Main" : "Scene" + sceneBuildIndex, LoadSceneMode.Single, sceneBuildIndex));
        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode) => Later(() => Load(sceneName, mode, -1));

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

        private static void Load(string sceneName, LoadSceneMode mode, int buildIndex)
        {
            if (mode == LoadSceneMode.Single)
                foreach (var s in SceneData.Loaded.ToArray()) Unload(s);
            var data = new SceneData { Name = sceneName, BuildIndex = buildIndex, IsLoaded = true };
            SceneData.Loaded.Add(data);
            var scene = new Scene(data);
            if (mode == LoadSceneMode.Single || SceneData.Active == null)
            {
                var old = new Scene(SceneData.Active);
                SceneData.Active = data;
                activeSceneChanged?.Invoke(old, scene);
            }
            sceneLoaded?.Invoke(scene, mode);
        }

        private static void Unload(SceneData data)
        {
            foreach (var go in data.Roots.ToArray()) go.DestroyNow();
            data.IsLoaded = false;
            SceneData.Loaded.Remove(data);
            if (SceneData.Active == data) SceneData.Active = null;
            sceneUnloaded?.Invoke(new Scene(data));
        }
    }
}
