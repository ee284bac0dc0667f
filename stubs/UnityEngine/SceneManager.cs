// Stand-in for Unity's engine (UnityEngine.SceneManagement): a scene is a named set of root objects.
// Loading a scene by name makes an empty scene of that name (there are no scene assets here).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        private Action<AsyncOperation> m_Completed;
        internal bool m_Done;
        public bool isDone => m_Done;
        public float progress => m_Done ? 1f : 0f;
        public int priority { get; set; }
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
    public enum UnloadSceneOptions { None = 0, UnloadAllEmbeddedSceneObjects = 1 }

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
        public string path => m_Data == null ? null : "Assets/Scenes/" + m_Data.Name + ".unity";
        public int buildIndex => m_Data?.BuildIndex ?? -1;
        public bool isLoaded => m_Data != null && m_Data.IsLoaded;
        public int rootCount => m_Data?.Roots.Count() ?? 0;
        public bool IsValid() => m_Data != null;
        public GameObject[] GetRootGameObjects() => m_Data?.Roots.ToArray() ?? Array.Empty<GameObject>();
        public void GetRootGameObjects(List<GameObject> roots) { roots.Clear(); roots.AddRange(GetRootGameObjects()); }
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

        public static int sceneCount => SceneData.Loaded.Count;
        public static int sceneCountInBuildSettings => 1;
        public static Scene GetActiveScene() => new Scene(SceneData.Active);
        public static Scene GetSceneAt(int index) => new Scene(SceneData.Loaded[index]);
        public static Scene GetSceneByName(string name) => new Scene(SceneData.Loaded.FirstOrDefault(s => s.Name == name));
        public static Scene GetSceneByBuildIndex(int buildIndex) => new Scene(SceneData.Loaded.FirstOrDefault(s => s.BuildIndex == buildIndex));

        public static bool SetActiveScene(Scene scene)
        {
            var data = SceneData.Loaded.FirstOrDefault(s => s.Handle == scene.handle);
            if (data == null) return false;
            var old = GetActiveScene();
            SceneData.Active = data;
            if (old != scene) activeSceneChanged?.Invoke(old, scene);
            return true;
        }

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(int sceneBuildIndex) => LoadScene(sceneBuildIndex == 0 ? "Main" : "Scene" + sceneBuildIndex, LoadSceneMode.Single, sceneBuildIndex);
        public static void LoadScene(string sceneName, LoadSceneMode mode) => LoadScene(sceneName, mode, -1);
        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode) => LoadScene("Scene" + sceneBuildIndex, mode, sceneBuildIndex);

        private static Scene LoadScene(string sceneName, LoadSceneMode mode, int buildIndex)
        {
            if (mode == LoadSceneMode.Single)
                foreach (var s in SceneData.Loaded.ToArray()) Unload(s);
            var data = new SceneData { Name = sceneName, BuildIndex = buildIndex, IsLoaded = true };
            SceneData.Loaded.Add(data);
            var scene = new Scene(data);
            if (mode == LoadSceneMode.Single || SceneData.Active == null || !SceneData.Active.IsLoaded)
            {
                var old = new Scene(SceneData.Active);
                SceneData.Active = data;
                Time.LevelLoaded();
                activeSceneChanged?.Invoke(old, scene);
            }
            sceneLoaded?.Invoke(scene, mode);
            return scene;
        }

        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex) => LoadSceneAsync("Scene" + sceneBuildIndex, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode) => LoadSceneAsync("Scene" + sceneBuildIndex, mode);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            var op = new AsyncOperation();
            void Next() { EngineLoop.AfterUpdate -= Next; LoadScene(sceneName, mode, -1); op.Complete(); }
            EngineLoop.AfterUpdate += Next;
            return op;
        }

        public static AsyncOperation UnloadSceneAsync(string sceneName) => UnloadSceneAsync(GetSceneByName(sceneName));
        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            var data = SceneData.Loaded.FirstOrDefault(s => s.Handle == scene.handle);
            if (data == null) return null;
            var op = new AsyncOperation();
            void Next() { EngineLoop.AfterUpdate -= Next; Unload(data); op.Complete(); }
            EngineLoop.AfterUpdate += Next;
            return op;
        }

        private static void Unload(SceneData data)
        {
            foreach (var go in data.Roots.ToArray()) go.DestroyNow();
            data.IsLoaded = false;
            SceneData.Loaded.Remove(data);
            if (SceneData.Active == data) SceneData.Active = SceneData.Loaded.FirstOrDefault();
            sceneUnloaded?.Invoke(new Scene(data));
        }

        public static Scene CreateScene(string sceneName)
        {
            var data = new SceneData { Name = sceneName, BuildIndex = -1, IsLoaded = true };
            SceneData.Loaded.Add(data);
            return new Scene(data);
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            var data = SceneData.Loaded.FirstOrDefault(s => s.Handle == scene.handle);
            if (data != null && go != null && go.transform.m_Parent == null) go.m_Scene = data;
        }
    }
}
