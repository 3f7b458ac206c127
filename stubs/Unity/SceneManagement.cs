// Stand-in for Unity's SceneManagement (CoreModule): a scene is a name; UnityHost.LoadScene(name) destroys
// the objects not kept with DontDestroyOnLoad, makes the new scene active and raises sceneLoaded (Single mode).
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
        static Scene s_active = new Scene { name = "" };

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => s_active;

        public static void LoadScene(string sceneName)
        {
            foreach (var go in GameObject.s_all.ToArray())
                if (go.transform.parent == null && !go.keepOnLoad) UnityHost.DestroyNow(go);
            s_active = new Scene { name = sceneName };
            sceneLoaded?.Invoke(s_active, LoadSceneMode.Single);
        }
    }
}
