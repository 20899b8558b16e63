// Stand-in for UnityEngine's GameObject and Component (the engine can't be had here): active state,
// components, the searches over a hierarchy and the Awake/OnEnable/OnDisable/OnDestroy messages.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        /// <summary>
        /// There is only a one-type constructor here, whereas Unity's RequireComponent also has
        /// constructors that take two or three types.
        /// </summary>
        public RequireComponent(Type requiredComponent) => m_Type0 = requiredComponent;
    }

    public sealed class GameObject : Object
    {
        internal List<Component> components = new List<Component>();
        internal Transform transformField;
        internal SceneData ownScene; // meaningful on a root only
        bool activeSelfField = true;

        public int layer;
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            ownScene = SceneManager.ActiveSceneData;
            var t = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            t.go = this;
            transformField = t;
            this.components.Add(t);
            foreach (var type in components)
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        public Transform transform { get => transformField; internal set => transformField = value; }
        public bool activeSelf => activeSelfField;
        public bool activeInHierarchy => activeSelfField && (transformField.parentTransform == null || transformField.parentTransform.go.activeInHierarchy);
        public Scene scene => new Scene(transformField.root.go.ownScene);

        // Active in the hierarchy and in a scene (a prefab asset is in none): Awake has run, Update runs.
        internal bool Live => activeInHierarchy && !destroyed && transformField.root.go.ownScene != null;

        public void SetActive(bool value)
        {
            if (value == activeSelfField) return;
            bool was = Live;
            activeSelfField = value;
            Changed(this, was);
        }

        // After a change that may have switched this subtree on or off.
        internal static void Changed(GameObject go, bool wasLive)
        {
            bool now = go.Live;
            if (now && !wasLive) BecameLive(go);
            else if (!now && wasLive) BecameDead(go);
        }

        internal static void BecameLive(GameObject go)
        {
            foreach (var c in go.components.ToArray())
            {
                if (c.destroyed || c.go != go || !go.Live) continue;
                c.Activate();
            }
            foreach (var child in go.transformField.children.ToArray())
                if (child.go.activeSelf) BecameLive(child.go);
        }

        internal static void BecameDead(GameObject go)
        {
            foreach (var c in go.components.ToArray()) c.Deactivate();
            foreach (var child in go.transformField.children.ToArray())
                if (child.go.activeSelf) BecameDead(child.go);
        }

        internal void DestroyTree()
        {
            if (destroyed) return;
            var all = new List<GameObject>();
            Collect(this, all);
            if (Live) BecameDead(this);
            foreach (var go in all)
                foreach (var c in go.components.ToArray())
                    if (c.awoken) { c.awoken = false; Messages.Send(c, Messages.OnDestroy); }
            transformField.Detach();
            foreach (var go in all)
            {
                foreach (var c in go.components) c.MarkDestroyed();
                go.MarkDestroyed();
            }
        }

        static void Collect(GameObject go, List<GameObject> into)
        {
            into.Add(go);
            foreach (var child in go.transformField.children) Collect(child.go, into);
        }

        // ---- components ----------------------------------------------------------------------

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType == typeof(RectTransform)) { UseRectTransform(); return transformField; }
                throw new ArgumentException("A GameObject has exactly one Transform.");
            }
            // The engine's [RequireComponent]; UI types require a RectTransform, which replaces the
            // plain Transform in place (children, parent and local values kept).
            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var needed in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (needed != null && GetComponent(needed) == null) AddComponent(needed);

            var c = (Component)Activator.CreateInstance(componentType, true);
            c.go = this;
            components.Add(c);
            if (Live) c.Activate();
            return c;
        }

        void UseRectTransform()
        {
            if (transformField is RectTransform) return;
            var old = transformField;
            var rt = new RectTransform { go = this };
            rt.localPosition = old.localPosition;
            rt.localRotation = old.localRotation;
            rt.localScale = old.localScale;
            rt.parentTransform = old.parentTransform;
            if (old.parentTransform != null) old.parentTransform.children[old.parentTransform.children.IndexOf(old)] = rt;
            rt.children = old.children;
            foreach (var child in rt.children) child.parentTransform = rt;
            old.children = new List<Transform>();
            old.parentTransform = null;
            components[components.IndexOf(old)] = rt;
            transformField = rt;
            old.MarkDestroyed();
        }

        internal Component Find(Type type)
        {
            foreach (var c in components)
                if (!c.destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T GetComponent<T>() => (T)(object)Find(typeof(T));
        public Component GetComponent(Type type) => Find(type);
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public Component[] GetComponents(Type type) => components.Where(c => !c.destroyed && type.IsInstanceOfType(c)).ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) => InChildren(typeof(T), includeInactive).Cast<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => InChildren(typeof(T), includeInactive).Cast<T>().ToArray();
        public T GetComponentInParent<T>(bool includeInactive = false) => InParents(typeof(T), includeInactive).Cast<T>().FirstOrDefault();

        internal IEnumerable<Component> InChildren(Type type, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            foreach (var c in components)
                if (!c.destroyed && type.IsInstanceOfType(c)) yield return c;
            foreach (var child in transformField.children.ToArray())
                foreach (var c in child.go.InChildren(type, includeInactive)) yield return c;
        }

        internal IEnumerable<Component> InParents(Type type, bool includeInactive)
        {
            for (var t = transformField; t != null; t = t.parentTransform)
            {
                if (!includeInactive && !t.go.activeInHierarchy) continue;
                foreach (var c in t.go.components)
                    if (!c.destroyed && type.IsInstanceOfType(c)) yield return c;
            }
        }

        // The first active object of that name (a path "a/b" is followed from a root named "a").
        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            string path = name.TrimStart('/');
            int slash = path.IndexOf('/');
            string first = slash < 0 ? path : path.Substring(0, slash);
            foreach (var o in Registry.ToArray())
            {
                if (o is not GameObject go || go.destroyed || go.name != first || !go.Live) continue;
                if (slash < 0) return go;
                if (go.transformField.parentTransform != null) continue;
                var t = go.transformField.Find(path.Substring(slash + 1));
                if (t != null && t.go.activeInHierarchy) return t.go;
            }
            return null;
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        internal bool awoken;

        public GameObject gameObject => go;
        public Transform transform => go?.transformField;
        public override string name { get => go != null ? go.name : base.name; set { if (go != null) go.name = value; else base.name = value; } }
        public bool CompareTag(string t) => go != null && go.tag == t;

        internal virtual void ResetCopy() { awoken = false; }

        // The object came alive (or this was added to a live object): Awake once, then OnEnable.
        internal virtual void Activate()
        {
            if (!awoken)
            {
                awoken = true;
                Messages.Send(this, Messages.Awake);
                if (destroyed || !go.Live) return;
            }
            if (this is Behaviour b && b.enabledField) b.Enabled();
        }

        internal virtual void Deactivate()
        {
            if (awoken && this is Behaviour b && b.enabledField) b.Disabled();
        }

        internal void DestroyComponent()
        {
            if (go != null && go.Live) Deactivate();
            if (awoken) { awoken = false; Messages.Send(this, Messages.OnDestroy); }
            go?.components.Remove(this);
            MarkDestroyed();
        }

        public T GetComponent<T>() => go.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => go.TryGetComponent(out component);
        public Component[] GetComponents(Type type) => go.GetComponents(type);
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => go.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool enabledField = true;

        public bool enabled
        {
            get => enabledField;
            set
            {
                if (value == enabledField) return;
                enabledField = value;
                if (!awoken || go == null || !go.Live) return;
                if (value) Enabled(); else Disabled();
            }
        }

        public bool isActiveAndEnabled => enabledField && go != null && go.Live;

        internal virtual void Enabled() => Messages.Send(this, Messages.OnEnable);
        internal virtual void Disabled() => Messages.Send(this, Messages.OnDisable);
    }
}
