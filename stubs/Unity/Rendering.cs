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

        // The first enabled, active camera tagged "MainCamera".
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.CompareTag("MainCamera"));
    }

    public class Renderer : Component
    {
        public Material sharedMaterial;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        public LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;
        public MotionVectorGenerationMode motionVectorGenerationMode = MotionVectorGenerationMode.Object;
    }

    public class MeshRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public sealed class Mesh : Object
    {
        /// <summary>
        /// Unity's vertices, uv and triangles getters return copies, so changing an element has no
        /// effect until the array is assigned back. These are plain fields, so changing an element
        /// here changes the mesh at once.
        /// </summary>
        public Vector3[] vertices = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public int[] triangles = new int[0];
        public bool IsDynamic { get; private set; }

        public void MarkDynamic() => IsDynamic = true;
        /// <summary>
        /// Unity recomputes the mesh bounds from its vertices here; this stub does nothing and has
        /// no bounds.
        /// </summary>
        public void RecalculateBounds() { }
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

        // Every "_Name" property exists on the stand-in's shaders.
        public bool HasProperty(string name) => name != null && name.StartsWith("_");

        public void SetTexture(string name, Texture value) => Values[name] = value;
        public void SetColor(string name, Color value) => Values[name] = value;
        public void SetFloat(string name, float value) => Values[name] = value;
        public void EnableKeyword(string keyword) => Keywords.Add(keyword);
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

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            pixels = new Color32[width * height];
        }

        /// <summary>
        /// Unity reports an error when the array length doesn't match the pixel count. Here the
        /// shorter of the two lengths is copied and the rest of the pixels stay as they were.
        /// </summary>
        public void SetPixels32(Color32[] colors) => Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length));
        /// <summary>
        /// Unity uploads the pixels to the GPU here; this stub only clears isReadable when
        /// makeNoLongerReadable is true.
        /// </summary>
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
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) isReadable = false; }
    }

    public sealed class Sprite : Object { }

    public class Light : Behaviour { }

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
        /// <summary>
        /// layerIndex is ignored: any state added through AddState counts on every layer, whereas
        /// Unity checks the given layer.
        /// </summary>
        public bool HasState(int layerIndex, int stateID) => States.Contains(stateID);

        public void SetBool(string name, bool value) => Bools[StringToHash(name)] = value;
        public void SetInteger(string name, int value) => Integers[StringToHash(name)] = value;
        public void SetTrigger(string name) => Triggers.Add(StringToHash(name));
        public void ResetTrigger(string name) => Triggers.Remove(StringToHash(name));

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

        /// <summary>
        /// Unity advances states, transitions and parameters here; this stub only counts the calls.
        /// </summary>
        public void Update(float deltaTime) => UpdateCount++;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off, BlendProbes }
    public enum ReflectionProbeUsage { Off, BlendProbes }
    public enum CullMode { Off, Front, Back }
}
