// Stand-in for UnityEngine's scenes, Resources and asset bundles: not the real engine. The host
// program registers prefabs for Resources and raises activeSceneChanged when it changes level;
// an asset bundle is any file on disk, and LoadAsset answers what the host program registered
// for the asset's name, else a blank object of the asked type.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
        public int buildIndex { get; internal set; }
        public bool isLoaded => name != null;
        public bool IsValid() => name != null;
    }

    public static class SceneManager
    {
        static Scene _active = new() { name = "Main", buildIndex = 0 };
        public static event Action<Scene, Scene> activeSceneChanged;
        public static Scene GetActiveScene() => _active;
        /// <summary>Host side of the stand-in: unloads the old level's objects and raises the event.</summary>
        public static void LoadScene(string name)
        {
            Scene old = _active;
            Frame.UnloadScene();
            _active = new Scene { name = name, buildIndex = old.buildIndex + 1 };
            activeSceneChanged?.Invoke(old, _active);
        }
    }
}

namespace UnityEngine
{
    public class ResourceRequest : AsyncOperation { public Object asset { get; internal set; } }

    public static class Resources
    {
        /// <summary>Host side of the stand-in: what Load answers for a path.</summary>
        public static readonly Dictionary<string, Object> Registered = new();
        public static Object Load(string path) => Registered.TryGetValue(path, out Object o) ? o : null;
        public static T Load<T>(string path) where T : Object => Load(path) as T;
        public static ResourceRequest LoadAsync(string path) => new() { asset = Load(path) };
        public static ResourceRequest LoadAsync<T>(string path) where T : Object => new() { asset = Load<T>(path) };
    }

    public class AssetBundle : Object
    {
        public static AssetBundle LoadFromFile(string path) => File.Exists(path) ? new AssetBundle { name = Path.GetFileName(path) } : null;
        public T LoadAsset<T>(string assetName) where T : Object => (T)LoadAsset(assetName, typeof(T));
        /// <summary>Host side of the stand-in: what a bundle holds, by asset name (the placeholder files hold nothing).</summary>
        public static readonly Dictionary<string, Object> Registered = new();
        public Object LoadAsset(string assetName, Type type)
        {
            if (Registered.TryGetValue(assetName, out Object held) && type.IsInstanceOfType(held)) return held;
            Object o = type == typeof(GameObject) ? new GameObject(assetName) : (Object)Activator.CreateInstance(type, true);
            o.name = assetName;
            if (o is GameObject go) { go.SetActive(false); Object.DontDestroyOnLoad(go); }
            return o;
        }
        public void Unload(bool unloadAllLoadedObjects) { }
    }
}
