// Stand-in for Unity's core module (UnityEngine.CoreModule): plain objects, components, a parent
// hierarchy and a list of loaded scenes, with only the members that the mod, the example and the
// tests use. No engine runs behind it.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }
    }

    public class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this, name = name };
            _components.Add(c);
            return c;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (var c in _components)
                if (c is T found) return found;
            return null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public T GetComponentInParent<T>() where T : Component
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return null;
        }
    }

    public class Transform : Component
    {
        public Transform parent { get; set; }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single,
        Additive
    }

    public struct Scene
    {
        public string name { get; internal set; }
        public int buildIndex { get; internal set; }
    }

    public static class SceneManager
    {
        private static readonly List<Scene> _scenes = new List<Scene>();

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static int sceneCount => _scenes.Count;

        public static Scene GetSceneAt(int index) => _scenes[index];

        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single) _scenes.Clear();
            // Unlike Unity, where buildIndex comes from the build settings and LoadScene finishes
            // on the next frame, this stub numbers scenes by load order and raises sceneLoaded at
            // once.
            var scene = new Scene { name = sceneName, buildIndex = _scenes.Count };
            _scenes.Add(scene);
            sceneLoaded?.Invoke(scene, mode);
        }
    }
}
