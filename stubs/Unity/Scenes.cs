// Stand-in for the Unity engine: UnityEngine.SceneManagement. There are no scene files; each
// request goes to the host, which builds or destroys the scene's objects.
using System;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single,
        Additive,
    }

    public static class SceneManager
    {
        /// <summary>
        /// Host hook: takes each request as the scene name, the load mode (null to unload) and the
        /// operation to mark done.
        /// </summary>
        public static Action<string, LoadSceneMode?, AsyncOperation> host;

        public static void LoadScene(string sceneName)
        {
            LoadSceneAsync(sceneName, LoadSceneMode.Single);
        }

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            return Request(sceneName, mode);
        }

        public static AsyncOperation UnloadSceneAsync(string sceneName)
        {
            return Request(sceneName, null);
        }

        private static AsyncOperation Request(string sceneName, LoadSceneMode? mode)
        {
            var operation = new AsyncOperation();
            host(sceneName, mode, operation);
            return operation;
        }
    }
}
