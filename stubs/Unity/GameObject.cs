// Stand-in for Unity's CoreModule GameObject / Component / Behaviour / MonoBehaviour. A GameObject holds its
// components and a Transform; AddComponent runs Awake then OnEnable (when active); UnityHost.Frame runs Start,
// Update, coroutines and LateUpdate. Unity's private message methods are found by reflection (cached per type).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool keepOnLoad;
        bool _activeSelf = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
            s_all.Add(this);
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (var type in components) AddComponent(type);
        }

        public Transform transform => (Transform)components[0];
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && !destroyed && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        public GameObject gameObject => this;
        public string tag { get; set; } = "Untagged";
        // The physics layer (see LayerMask).
        public int layer { get; set; }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (!type.IsInstanceOfType(transform)) ReplaceTransform((Transform)Activator.CreateInstance(type, true));
                return transform;
            }
            var c = (Component)Activator.CreateInstance(type, true);
            if (c.NeedsRectTransform && !(transform is RectTransform)) ReplaceTransform(new RectTransform());
            Attach(c);
            if (c is Behaviour b && activeInHierarchy) b.Activate();
            return c;
        }

        internal void Attach(Component c)
        {
            c.owner = this;
            components.Add(c);
        }

        // A UI component turns the plain Transform into a RectTransform, keeping its place in the hierarchy.
        void ReplaceTransform(Transform fresh)
        {
            var old = transform;
            fresh.owner = this;
            fresh.CopyFrom(old);
            components[0] = fresh;
            old.destroyed = true;
        }

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            bool before = activeInHierarchy;
            _activeSelf = value;
            if (before != activeInHierarchy) ActivationChanged(activeInHierarchy);
        }

        // Runs Awake/OnEnable or OnDisable through this object and its children whose own state lets the change through.
        internal void ActivationChanged(bool nowActive)
        {
            foreach (var c in components.ToArray())
                if (c is Behaviour b && !b.destroyed) { if (nowActive) b.Activate(); else b.Deactivate(); }
            foreach (var child in transform.children.ToArray())
                if (child.gameObject._activeSelf) child.gameObject.ActivationChanged(nowActive);
        }

        public T GetComponent<T>() => components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        void Collect<T>(List<T> found, bool includeInactive)
        {
            if (destroyed || (!includeInactive && !activeInHierarchy)) return;
            found.AddRange(GetComponents<T>());
            foreach (var child in transform.children.ToArray()) child.gameObject.Collect(found, includeInactive);
        }

        /// <summary>
        /// This stub walks up through every parent without checking activeInHierarchy, so it can
        /// return a component on an inactive object. Unity's GetComponentInParent skips inactive
        /// objects unless includeInactive is passed, and this stub has no such parameter.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        // Object.Instantiate: copies the hierarchy and its components; references inside the copied hierarchy are
        // pointed at the copies, the rest are shared. The copies' behaviours then wake as new ones do.
        internal static GameObject Clone(GameObject original, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            var copy = CopyTree(original, parent, map);
            foreach (var pair in map)
                if (pair.Value is Component c && !(c is Transform)) Remap(c, map);
            if (copy.activeInHierarchy) copy.ActivationChanged(true);
            return copy;
        }

        static GameObject CopyTree(GameObject original, Transform parent, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(original.name) { _activeSelf = original._activeSelf, tag = original.tag, layer = original.layer };
            map[original] = copy;
            if (original.transform is RectTransform) copy.ReplaceTransform(new RectTransform());
            copy.transform.CopyLocal(original.transform);
            map[original.transform] = copy.transform;
            if (parent != null) copy.transform.SetParent(parent, false);
            foreach (var c in original.components.Skip(1))
            {
                if (c.destroyed) continue;
                var cc = c.CloneComponent();
                copy.Attach(cc);
                map[c] = cc;
            }
            foreach (var child in original.transform.children.ToArray()) CopyTree(child.gameObject, copy.transform, map);
            return copy;
        }

        static void Remap(Component c, Dictionary<Object, Object> map)
        {
            for (var type = c.GetType(); type != null && type != typeof(Component); type = type.BaseType)
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (typeof(Object).IsAssignableFrom(f.FieldType) && f.GetValue(c) is Object o && map.TryGetValue(o, out var to)
                        && f.FieldType.IsInstanceOfType(to))
                        f.SetValue(c, to);
        }
    }

    public class Component : Object
    {
        internal GameObject owner;

        // A component made with `new` (outside AddComponent) gets a GameObject of its own on first use.
        public GameObject gameObject
        {
            get
            {
                if (owner is null) new GameObject(GetType().Name).Attach(this);
                return owner;
            }
        }

        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        internal virtual bool NeedsRectTransform => false;

        internal Component CloneComponent()
        {
            var copy = (Component)MemberwiseClone();
            copy.owner = null;
            copy.AfterClone();
            return copy;
        }

        internal virtual void AfterClone() { }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        bool _enabled = true;
        internal bool awoken, started, onEnableCalled;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (owner is null || !gameObject.activeInHierarchy) return;
                if (value) Activate(); else if (onEnableCalled) { onEnableCalled = false; Send("OnDisable"); }
            }
        }

        public bool isActiveAndEnabled => _enabled && !destroyed && owner != null && owner.activeInHierarchy;

        internal override void AfterClone()
        {
            awoken = started = onEnableCalled = false;
        }

        // The object became active (or was added active): Awake once, then OnEnable if enabled.
        internal void Activate()
        {
            if (!awoken)
            {
                awoken = true;
                UnityHost.Register(this);
                Send("Awake");
                if (destroyed || !owner.activeInHierarchy) return;
            }
            if (_enabled && !onEnableCalled)
            {
                onEnableCalled = true;
                Send("OnEnable");
            }
        }

        internal void Deactivate()
        {
            if (onEnableCalled) { onEnableCalled = false; Send("OnDisable"); }
            (this as MonoBehaviour)?.StopAllCoroutines();
        }

        // Calls a Unity message (Awake, Start, Update …) if this type or a base type declares it, whatever its access.
        internal object Send(string message)
        {
            var method = UnityHost.Message(GetType(), message);
            if (method is null) return null;
            try { return method.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); return null; }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal List<Coroutine> coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine(routine);
            coroutines.Add(c);
            c.Step();
            if (c.done) coroutines.Remove(c);
            return c;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine is null) return;
            routine.done = true;
            coroutines.Remove(routine);
        }

        // Runs the named method of this behaviour after `time` seconds of game time.
        public void Invoke(string methodName, float time) => UnityHost.Later(this, methodName, time);

        internal void StopAllCoroutines()
        {
            foreach (var c in coroutines) c.done = true;
            coroutines.Clear();
        }

        internal void TickCoroutines()
        {
            foreach (var c in coroutines.ToArray())
            {
                if (c.startFrame == Time.frameCount) continue;
                c.Step();
                if (c.done) coroutines.Remove(c);
            }
        }

        internal override void AfterClone()
        {
            base.AfterClone();
            coroutines = new List<Coroutine>();
        }
    }
}
