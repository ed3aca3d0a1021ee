/*
 * Stand-in for the Unity engine's scene management. One level is loaded at a time; LoadScene(name)
 * destroys every object that DontDestroyOnLoad did not keep, then raises sceneLoaded and
 * activeSceneChanged. Kept objects live in the "DontDestroyOnLoad" scene.
 */
using System;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single,
        Additive
    }

    public struct Scene
    {
        internal Scene(string name, int handle)
        {
            this.name = name;
            this.handle = handle;
        }

        public string name { get; }

        public int handle { get; }

        public bool IsValid() => handle != 0;
    }

    public static class SceneManager
    {
        private static readonly Scene Kept = new Scene("DontDestroyOnLoad", -1);
        private static Scene active = new Scene("Main", 1);

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static event Action<Scene, Scene> activeSceneChanged;

        internal static Scene SceneOf(GameObject go) => go.transform.root.gameObject.keptOnLoad ? Kept : active;

        public static void LoadScene(string sceneName)
        {
            foreach (GameObject go in GameObject.Live.ToArray())
            {
                if (go && go.transform.parent == null && !go.keptOnLoad)
                {
                    Object.Destroy(go);
                }
            }

            Scene previous = active;
            active = new Scene(sceneName, previous.handle + 1);
            sceneLoaded?.Invoke(active, LoadSceneMode.Single);
            activeSceneChanged?.Invoke(previous, active);
        }
    }
}
