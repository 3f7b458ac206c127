// Stand-in for Unity's SceneManagement (CoreModule): a scene is a name; UnityHost.LoadScene(name) destroys
// the objects not kept with DontDestroyOnLoad and raises sceneLoaded (Single mode).
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static void LoadScene(string sceneName)
        {
            foreach (var go in GameObject.s_all.ToArray())
                if (go.transform.parent == null && !go.keepOnLoad) UnityHost.DestroyNow(go);
            sceneLoaded?.Invoke(new Scene { name = sceneName }, LoadSceneMode.Single);
        }
    }
}
