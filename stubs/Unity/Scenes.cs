// Stand-in for UnityEngine.SceneManagement and UnityEngine.Events (the engine can't be had here):
// scenes that hold root objects, loads that happen at once and raise sceneLoaded, UnityEvent.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    internal sealed class SceneData
    {
        static int nextHandle;
        internal readonly string name;
        internal readonly int handle = ++nextHandle;
        internal bool loaded = true;
        internal SceneData(string name) => this.name = name;
    }

    public struct Scene : IEquatable<Scene>
    {
        internal readonly SceneData data;
        internal Scene(SceneData data) => this.data = data;

        public string name => data?.name;
        public int handle => data?.handle ?? 0;
        public bool IsValid() => data != null && data.loaded;

        public GameObject[] GetRootGameObjects()
        {
            var d = data;
            if (d == null) return new GameObject[0];
            return Object.Registry.OfType<GameObject>()
                .Where(g => !g.destroyed && g.transform.parentTransform == null && g.ownScene == d).ToArray();
        }

        public bool Equals(Scene other) => ReferenceEquals(data, other.data);
        public override bool Equals(object obj) => obj is Scene s && Equals(s);
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        static readonly List<SceneData> loaded = new List<SceneData>();
        static SceneData active;
        static SceneData dontDestroy;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        static SceneManager() => ResetScenes();

        internal static SceneData ActiveSceneData => active;
        internal static SceneData DontDestroyOnLoadScene => dontDestroy ??= new SceneData("DontDestroyOnLoad");

        internal static void ResetScenes()
        {
            foreach (var s in loaded) s.loaded = false;
            loaded.Clear();
            active = new SceneData("SampleScene");
            loaded.Add(active);
            dontDestroy = null;
            sceneLoaded = null;
            sceneUnloaded = null;
            activeSceneChanged = null;
        }

        public static Scene GetActiveScene() => new Scene(active);
        public static Scene GetSceneByName(string name) => new Scene(loaded.FirstOrDefault(s => s.name == name));

        public static bool SetActiveScene(Scene scene)
        {
            if (!scene.IsValid() || !loaded.Contains(scene.data)) return false;
            var old = active;
            active = scene.data;
            activeSceneChanged?.Invoke(new Scene(old), scene);
            return true;
        }

        // Happens at once: a Single load unloads every other scene (not DontDestroyOnLoad) first.
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
                foreach (var s in loaded.ToArray()) Unload(s);
            // Unity only loads scenes listed in the build settings; here any name, even an unknown
            // one, makes a new empty scene.
            var scene = new SceneData(sceneName);
            loaded.Add(scene);
            if (mode == LoadSceneMode.Single || active == null) active = scene;
            sceneLoaded?.Invoke(new Scene(scene), mode);
        }

        public static AsyncOperation UnloadSceneAsync(string sceneName)
        {
            var s = loaded.FirstOrDefault(x => x.name == sceneName);
            if (s == null || loaded.Count == 1) return null; // the last loaded scene can't be unloaded
            // Unity unloads over the following frames and reports through the returned operation;
            // here the scene and its roots are gone before this returns.
            Unload(s);
            return new AsyncOperation();
        }

        static void Unload(SceneData s)
        {
            foreach (var root in new Scene(s).GetRootGameObjects()) Object.DestroyImmediate(root);
            loaded.Remove(s);
            s.loaded = false;
            if (active == s) active = loaded.FirstOrDefault();
            sceneUnloaded?.Invoke(new Scene(s));
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}
