// Stand-in for UnityEngine's rendering and animation types (the engine can't be had here): cameras,
// renderers, meshes, materials, shaders, textures, lights and the Animator only hold their values.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat { ARGB32 = 5, RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum MotionVectorGenerationMode { Camera, Object, ForceNoMotion }

    public class Camera : Behaviour
    {
        public int cullingMask = -1;
        public float fieldOfView = 60f;
        public float nearClipPlane = 0.3f;
        public float farClipPlane = 1000f;
        public float depth;

        // The first enabled, active camera tagged "MainCamera".
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.CompareTag("MainCamera"));
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        public LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;
        public MotionVectorGenerationMode motionVectorGenerationMode = MotionVectorGenerationMode.Object;

        // The same material as sharedMaterial here (the engine would hand out a per-renderer copy).
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public Material[] sharedMaterials { get => sharedMaterial != null ? new[] { sharedMaterial } : new Material[0]; set => sharedMaterial = value.FirstOrDefault(); }
    }

    public class MeshRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public int[] triangles = new int[0];
        public Vector3[] normals = new Vector3[0];
        public bool IsDynamic { get; private set; }
        public int vertexCount => vertices.Length;

        public void MarkDynamic() => IsDynamic = true;
        public void RecalculateBounds() { }

        // Area-weighted vertex normals.
        public void RecalculateNormals()
        {
            var n = new Vector3[vertices.Length];
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
                var face = Vector3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a]);
                n[a] += face; n[b] += face; n[c] += face;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            normals = n;
        }

        public void Clear() { vertices = new Vector3[0]; uv = new Vector2[0]; triangles = new int[0]; normals = new Vector3[0]; }
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();

        // In this stand-in every named shader exists.
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!shaders.TryGetValue(name, out var s) || s == null) shaders[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Material : Object
    {
        public Shader shader;
        public readonly Dictionary<string, object> Values = new Dictionary<string, object>();
        public readonly HashSet<string> Keywords = new HashSet<string>();

        public Material(Shader shader) => this.shader = shader;

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            Values = new Dictionary<string, object>(source.Values);
            Keywords = new HashSet<string>(source.Keywords);
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        // Every "_Name" property exists on the stand-in's shaders.
        public bool HasProperty(string name) => name != null && name.StartsWith("_");

        public void SetTexture(string name, Texture value) => Values[name] = value;
        public Texture GetTexture(string name) => Values.TryGetValue(name, out var v) ? v as Texture : null;
        public void SetColor(string name, Color value) => Values[name] = value;
        public Color GetColor(string name) => Values.TryGetValue(name, out var v) && v is Color c ? c : default;
        public void SetFloat(string name, float value) => Values[name] = value;
        public float GetFloat(string name) => Values.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public void SetInt(string name, int value) => Values[name] = (float)value;
        public int GetInt(string name) => (int)GetFloat(name);
        public void EnableKeyword(string keyword) => Keywords.Add(keyword);
        public void DisableKeyword(string keyword) => Keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => Keywords.Contains(keyword);
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode;
        public FilterMode filterMode = FilterMode.Bilinear;
        public bool isReadable { get; protected set; } = true;
    }

    public sealed class Texture2D : Texture
    {
        Color32[] pixels;
        public TextureFormat format { get; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            pixels = new Color32[width * height];
        }

        public void SetPixels32(Color32[] colors) => Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length));
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;
        public Color GetPixel(int x, int y) => pixels[y * width + x];
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) isReadable = false; }
    }

    public sealed class Texture3D : Texture
    {
        Color32[] pixels;
        public int depth { get; }
        public TextureFormat format { get; }

        public Texture3D(int width, int height, int depth, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
            format = textureFormat;
            pixels = new Color32[width * height * depth];
        }

        public void SetPixels32(Color32[] colors) => Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length));
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) isReadable = false; }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture;
    }

    public class Light : Behaviour
    {
        public float intensity = 1f;
        public Color color = Color.white;
        public float range = 10f;
    }

    public class Animator : Behaviour
    {
        public Dictionary<int, bool> Bools = new Dictionary<int, bool>();
        public Dictionary<int, int> Integers = new Dictionary<int, int>();
        public Dictionary<int, float> Floats = new Dictionary<int, float>();
        public HashSet<int> Triggers = new HashSet<int>();
        public HashSet<int> States = new HashSet<int>();
        public int CurrentState { get; private set; }
        public float CurrentNormalizedTime { get; private set; }
        public int UpdateCount { get; private set; }
        public float speed = 1f;

        // FNV-1a over the UTF-16 code units.
        public static int StringToHash(string name)
        {
            unchecked
            {
                uint h = 2166136261;
                foreach (char c in name ?? "") { h ^= c; h *= 16777619; }
                return (int)h;
            }
        }

        public void AddState(string name) => States.Add(StringToHash(name));
        public bool HasState(int layerIndex, int stateID) => States.Contains(stateID);

        public void SetBool(string name, bool value) => Bools[StringToHash(name)] = value;
        public void SetBool(int id, bool value) => Bools[id] = value;
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public bool GetBool(int id) => Bools.TryGetValue(id, out var v) && v;
        public void SetInteger(string name, int value) => Integers[StringToHash(name)] = value;
        public void SetInteger(int id, int value) => Integers[id] = value;
        public int GetInteger(string name) => GetInteger(StringToHash(name));
        public int GetInteger(int id) => Integers.TryGetValue(id, out var v) ? v : 0;
        public void SetFloat(string name, float value) => Floats[StringToHash(name)] = value;
        public void SetFloat(int id, float value) => Floats[id] = value;
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => Floats.TryGetValue(id, out var v) ? v : 0f;
        public void SetTrigger(string name) => Triggers.Add(StringToHash(name));
        public void SetTrigger(int id) => Triggers.Add(id);
        public void ResetTrigger(string name) => Triggers.Remove(StringToHash(name));
        public void ResetTrigger(int id) => Triggers.Remove(id);
        public bool IsTriggerSet(string name) => Triggers.Contains(StringToHash(name));

        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity) => Play(StringToHash(stateName), layer, normalizedTime);

        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            CurrentState = stateNameHash;
            if (!float.IsNegativeInfinity(normalizedTime)) CurrentNormalizedTime = normalizedTime;
        }

        internal override void ResetCopy()
        {
            base.ResetCopy();
            Bools = new Dictionary<int, bool>(Bools);
            Integers = new Dictionary<int, int>(Integers);
            Floats = new Dictionary<int, float>(Floats);
            Triggers = new HashSet<int>(Triggers);
            States = new HashSet<int>(States);
        }

        public void Update(float deltaTime) => UpdateCount++;
        public void Rebind() { Bools.Clear(); Integers.Clear(); Floats.Clear(); Triggers.Clear(); }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off, BlendProbes }
    public enum ReflectionProbeUsage { Off, BlendProbes }
    public enum CullMode { Off, Front, Back }
}
