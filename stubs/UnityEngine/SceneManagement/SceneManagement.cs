// Stand-in for the Unity engine: scenes (not Unity itself; see README).
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0
    }

    /// <summary>
    /// A scene. The stand-in has one scene, build index 0, always loaded: every object the host
    /// creates lives in it.
    /// </summary>
    public struct Scene
    {
        private readonly int handle;

        internal Scene(int handle)
        {
            this.handle = handle;
        }

        public int buildIndex
        {
            get { return IsValid() ? 0 : -1; }
        }

        public bool isLoaded
        {
            get { return IsValid(); }
        }

        public bool IsValid()
        {
            return handle != 0;
        }

        public static bool operator ==(Scene lhs, Scene rhs)
        {
            return lhs.handle == rhs.handle;
        }

        public static bool operator !=(Scene lhs, Scene rhs)
        {
            return lhs.handle != rhs.handle;
        }

        public override bool Equals(object other)
        {
            return other is Scene scene && scene.handle == handle;
        }

        public override int GetHashCode()
        {
            return handle;
        }

        /// <summary>The objects without a parent, inactive ones included.</summary>
        public GameObject[] GetRootGameObjects()
        {
            var roots = new List<GameObject>();
            if (!IsValid())
            {
                return roots.ToArray();
            }

            Transform[] transforms = Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            for (int i = 0; i < transforms.Length; i++)
            {
                if (transforms[i] != null && transforms[i].parent == null)
                {
                    roots.Add(transforms[i].gameObject);
                }
            }

            return roots.ToArray();
        }
    }

    public static class SceneManager
    {
        private static readonly Scene activeScene = new Scene(1);

        // Unity types this event as UnityAction<Scene, LoadSceneMode>; the game only adds and
        // removes method groups, so a System.Action of the same shape serves.
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        /// <summary>
        /// Stand-in API for the host: told when the game asks for a scene load (build index,
        /// mode). The stand-in has no scene files: the host rebuilds its objects and then calls
        /// NotifySceneLoaded.
        /// </summary>
        public static event Action<int, LoadSceneMode> LoadRequested;

        public static Scene GetActiveScene()
        {
            return activeScene;
        }

        /// <summary>Passes the request to the host (LoadRequested); the operation is done at once.</summary>
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode)
        {
            if (sceneBuildIndex != 0)
            {
                throw new ArgumentException("Scene with build index " + sceneBuildIndex + " is not in the build.", nameof(sceneBuildIndex));
            }

            Debug.Log("SceneManager: load of scene " + sceneBuildIndex + " (" + mode + ") requested.");
            Action<int, LoadSceneMode> handler = LoadRequested;
            if (handler != null)
            {
                handler(sceneBuildIndex, mode);
            }

            return new AsyncOperation();
        }

        /// <summary>
        /// Stand-in API for the host: raises sceneLoaded for the active scene, as the player does
        /// once the scene's objects exist (at start and after a load).
        /// </summary>
        public static void NotifySceneLoaded()
        {
            Action<Scene, LoadSceneMode> handler = sceneLoaded;
            if (handler != null)
            {
                handler(activeScene, LoadSceneMode.Single);
            }
        }
    }
}
