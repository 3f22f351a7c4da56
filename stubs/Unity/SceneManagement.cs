// Stand-in for the Unity engine: scenes. LoadScene takes effect at the end of the frame, as in Unity,
// building the scene from the host's scene table (EngineHost.Scenes).
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    /// <summary>
    /// Scene wraps one of the host's scene records, and SceneManager reads the host's loaded scenes
    /// and hands load and unload requests to the host's queues.
    /// </summary>
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        internal readonly SceneData data;
        internal Scene(SceneData data) { this.data = data; }

        public string name { get { return data == null ? null : data.name; } }
        public int handle { get { return data == null ? 0 : data.handle; } }
        public bool isLoaded { get { return data != null && data.loaded; } }
        public bool IsValid() { return data != null; }
        public GameObject[] GetRootGameObjects() { return data == null ? new GameObject[0] : data.roots.ToArray(); }

        public static bool operator ==(Scene a, Scene b) { return a.data == b.data; }
        public static bool operator !=(Scene a, Scene b) { return a.data != b.data; }
        public override bool Equals(object other) { return other is Scene s && s.data == data; }
        public override int GetHashCode() { return handle; }
    }

    public static class SceneManager
    {
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        internal static void raiseLoaded(Scene scene, LoadSceneMode mode) { sceneLoaded?.Invoke(scene, mode); }

        public static Scene GetActiveScene() { return new Scene(EngineHost.activeScene); }
        public static int sceneCount { get { return EngineHost.loadedScenes.Count - 1; } }
        public static Scene GetSceneByName(string name)
        {
            foreach (SceneData s in EngineHost.loadedScenes) if (s.name == name && s != EngineHost.dontDestroyScene) return new Scene(s);
            return new Scene(null);
        }

        // The scene ends at the end of the frame; the operation is done then.
        public static AsyncOperation UnloadSceneAsync(Scene scene) { return EngineHost.queueUnload(scene.data); }
        public static AsyncOperation UnloadSceneAsync(string sceneName) { return UnloadSceneAsync(GetSceneByName(sceneName)); }
        public static void LoadScene(string sceneName) { LoadScene(sceneName, LoadSceneMode.Single); }
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            // Unity writes no log for a load; here every request is logged.
            Debug.Log("LoadScene " + sceneName + (mode == LoadSceneMode.Additive ? " (additive)" : ""));
            EngineHost.queueLoad(sceneName, mode);
        }
    }
}
