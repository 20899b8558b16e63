// Stand-in for UnityEngine's object model (the engine can't be had here): Object with the engine's
// null rule, a registry of live objects, Destroy, DontDestroyOnLoad, Instantiate and the Find* searches.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61,
    }

    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        // Every object not yet destroyed, in creation (= instance id) order; destroyed ones are
        // flagged at once and swept out at the end of a frame.
        internal static readonly List<Object> Registry = new List<Object>();
        static int nextId;

        internal int id;
        internal bool destroyed;
        string objectName = "";

        public HideFlags hideFlags;

        public Object() => Register(this);

        static void Register(Object o)
        {
            o.id = ++nextId;
            o.destroyed = false;
            Registry.Add(o);
        }

        public virtual string name { get => objectName; set => objectName = value ?? ""; }

        public override string ToString() => $"{name} ({GetType().FullName})";
        /// <summary>
        /// Equality here is by reference only, unlike Unity's Object.Equals, which follows the same
        /// rule as ==, so that in Unity a destroyed object equals null.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => id;

        static bool IsNull(Object o) => o is null || o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);

        // ---- destruction ---------------------------------------------------------------------

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            Engine.PendingDestroys.Add((obj, Time.time + Math.Max(0f, t)));
        }

        public static void DestroyImmediate(Object obj) => DestroyNow(obj);

        internal static void DestroyNow(Object obj)
        {
            if (IsNull(obj)) return;
            switch (obj)
            {
                case GameObject go:
                    go.DestroyTree();
                    break;
                case Transform tr:
                    Console.Error.WriteLine($"Destroying the transform component is not allowed ({tr.name}); destroy the GameObject instead.");
                    break;
                case Component c:
                    c.DestroyComponent();
                    break;
                default:
                    obj.destroyed = true;
                    break;
            }
        }

        internal void MarkDestroyed() => destroyed = true;

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (IsNull(go)) return;
            go.transform.root.gameObject.ownScene = SceneManager.DontDestroyOnLoadScene;
        }

        // ---- instantiation -------------------------------------------------------------------

        public static T Instantiate<T>(T original) where T : Object => Clone(original, null, false, default, default);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Clone(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => Clone(original, parent, true, position, rotation);

        static T Clone<T>(T original, Transform parent, bool placed, Vector3 position, Quaternion rotation) where T : Object
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source is null)
            {
                // Assets (materials, meshes, scriptable objects...): a plain field copy.
                Object copy = original is Material mat ? new Material(mat) : (Object)original.MemberwiseClone();
                if (copy is not Material) Register(copy);
                copy.name = original.name + "(Clone)";
                return (T)copy;
            }

            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject root = CopyTree(source, map);
            foreach (var pair in map)
                if (pair.Value is Component c) RemapFields(c, map);

            root.name = source.name + "(Clone)";
            Transform t = root.transform;
            if (parent != null) t.AttachTo(parent);
            else root.ownScene = SceneManager.ActiveSceneData;
            if (placed) t.SetPositionAndRotation(position, rotation);

            if (root.Live) GameObject.BecameLive(root);
            return (T)map[original];
        }

        static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = (GameObject)src.MemberwiseClone();
            Register(go);
            go.components = new List<Component>();
            go.ownScene = null;
            map[src] = go;
            foreach (var c in src.components)
            {
                if (c.destroyed) continue;
                // MemberwiseClone copies every instance field, private unserialized ones included.
                // Unity copies through its serializer, so fields it doesn't serialize keep their
                // initial values in the clone.
                var copy = (Component)c.MemberwiseClone();
                Register(copy);
                copy.go = go;
                copy.ResetCopy();
                go.components.Add(copy);
                map[c] = copy;
                if (copy is Transform tr)
                {
                    go.transform = tr;
                    tr.parentTransform = null;
                    tr.children = new List<Transform>();
                }
            }
            foreach (var child in src.transform.children)
            {
                GameObject cc = CopyTree(child.gameObject, map);
                cc.transform.parentTransform = go.transform;
                go.transform.children.Add(cc.transform);
            }
            return go;
        }

        static readonly Dictionary<Type, FieldInfo[]> remapFields = new Dictionary<Type, FieldInfo[]>();

        // Fields of a copied component that point into the original tree are pointed at the copies;
        // arrays and lists are copied, as the engine's serializer does.
        static void RemapFields(Component c, Dictionary<Object, Object> map)
        {
            // Only fields declared directly on the component are remapped here. Unity also remaps
            // Object references held inside nested serializable classes and structs.
            foreach (var f in FieldsOf(c.GetType()))
            {
                object value = f.GetValue(c);
                if (value == null) continue;
                Type ft = f.FieldType;
                if (value is Object o)
                {
                    if (map.TryGetValue(o, out var mapped)) f.SetValue(c, mapped);
                }
                else if (ft.IsArray && value is Array arr)
                {
                    var copy = (Array)arr.Clone();
                    if (typeof(Object).IsAssignableFrom(ft.GetElementType()))
                        for (int i = 0; i < copy.Length; i++)
                            if (copy.GetValue(i) is Object e && map.TryGetValue(e, out var m)) copy.SetValue(m, i);
                    f.SetValue(c, copy);
                }
                else if (ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(List<>))
                {
                    var copy = (IList)Activator.CreateInstance(ft, value);
                    if (typeof(Object).IsAssignableFrom(ft.GetGenericArguments()[0]))
                        for (int i = 0; i < copy.Count; i++)
                            if (copy[i] is Object e && map.TryGetValue(e, out var m)) copy[i] = m;
                    f.SetValue(c, copy);
                }
            }
        }

        static FieldInfo[] FieldsOf(Type type)
        {
            if (remapFields.TryGetValue(type, out var fields)) return fields;
            var list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour) && t != typeof(Transform); t = t.BaseType)
                list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(f => !f.IsLiteral));
            return remapFields[type] = list.ToArray();
        }

        // ---- searches ------------------------------------------------------------------------

        internal static IEnumerable<Object> Search(Type type, bool includeInactive)
        {
            foreach (var o in Registry.ToArray())
            {
                if (o.destroyed || !type.IsInstanceOfType(o)) continue;
                GameObject go = o as GameObject ?? (o as Component)?.go;
                if (o is Component && go is null) continue;
                if (go != null)
                {
                    if (go.scene.data == null) continue; // prefab assets are in no scene
                    if (!includeInactive && (!go.activeInHierarchy || (o is Behaviour b && !b.enabled))) continue;
                }
                yield return o;
            }
        }

        public static T FindObjectOfType<T>() where T : Object => (T)Search(typeof(T), false).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => Search(typeof(T), false).Cast<T>().ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => Search(typeof(T), includeInactive).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type type, bool includeInactive) => Search(type, includeInactive).ToArray();

        // The registry is in instance id order, so every result is sorted whatever the sort mode.
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
            => FindObjectsOfType<T>(findObjectsInactive == FindObjectsInactive.Include);
        public static Object[] FindObjectsByType(Type type, FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode)
            => FindObjectsOfType(type, findObjectsInactive == FindObjectsInactive.Include);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        /// <summary>
        /// Unlike Unity, which sends Awake and OnEnable to a new ScriptableObject, this stub only
        /// runs the constructor.
        /// </summary>
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
    }
}
