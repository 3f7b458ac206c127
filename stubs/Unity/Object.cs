// Stand-in for Unity's CoreModule UnityEngine.Object: the base of every engine object. Here it holds a name,
// an instance id and a "destroyed" mark; a destroyed object compares == null as in Unity. Destroy is carried
// out at the end of the host's frame (UnityHost.Frame); Find* search the live GameObjects of this process.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        static int s_nextId;
        // Objects that are not part of a GameObject (clips, textures, assets), kept weakly for Resources.FindObjectsOfTypeAll.
        static readonly List<WeakReference<Object>> s_loose = new List<WeakReference<Object>>();
        readonly int _id = Interlocked.Increment(ref s_nextId);
        string _name = "";
        internal bool destroyed;

        public Object()
        {
            UnityHost.EnsureStarted();
            if (!(this is GameObject) && !(this is Component))
                lock (s_loose) s_loose.Add(new WeakReference<Object>(this));
        }

        public virtual string name { get => _name; set => _name = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;
        public override string ToString() => $"{name} ({GetType().FullName})";
        public override int GetHashCode() => _id;
        public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;

        static bool Dead(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);

        // Marks the object for destruction at the end of the current frame.
        public static void Destroy(Object obj) => UnityHost.ScheduleDestroy(obj);

        // Keeps the root GameObject across UnityHost.LoadScene.
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.keepOnLoad = true;
        }

        // Copies the GameObject with its children and components under the given parent.
        public static GameObject Instantiate(GameObject original, Transform parent) => GameObject.Clone(original, parent);

        // The live objects of type T on active GameObjects (and those that belong to none).
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            var found = All<T>(false);
            if (sortMode == FindObjectsSortMode.InstanceID) found = found.OrderBy(o => o.GetInstanceID());
            return found.ToArray();
        }

        // Every live object of type T: components and GameObjects of the scene (inactive ones only when asked),
        // and objects that belong to no GameObject.
        internal static IEnumerable<T> All<T>(bool includeInactive) where T : Object
        {
            var result = new List<T>();
            foreach (var go in GameObject.s_all.ToArray())
            {
                if (go.destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                if (go is T g) result.Add(g);
                foreach (var c in go.components) if (c is T t && !c.destroyed) result.Add(t);
            }
            lock (s_loose)
            {
                s_loose.RemoveAll(w => !w.TryGetTarget(out var o) || o.destroyed);
                foreach (var w in s_loose) if (w.TryGetTarget(out var o) && o is T t) result.Add(t);
            }
            return result;
        }
    }

    // Plain asset object; created with ScriptableObject.CreateInstance or by the game's stand-ins.
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    // Stand-in for Resources: only lookup of the objects already loaded in this process.
    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.All<T>(true).ToArray();
    }
}
