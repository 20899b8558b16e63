// Stand-in for Unity's render pipeline volumes and HDRP post-processing and fog (the engine can't be
// had here): volumes, profiles, components and parameters that only hold their values.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine.Rendering
{
    public class Volume : MonoBehaviour
    {
        public bool isGlobal = true;
        public float priority;
        public float weight = 1f;
        public VolumeProfile sharedProfile;
    }

    public class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        public T Add<T>(bool overrides = false) where T : VolumeComponent, new()
        {
            if (Has<T>()) throw new InvalidOperationException("Component already exists in the volume");
            var c = CreateInstance<T>();
            c.name = typeof(T).Name;
            if (overrides) c.SetAllOverridesTo(true);
            components.Add(c);
            return c;
        }

        public bool Has<T>() where T : VolumeComponent => components.Any(c => c is T);
    }

    public class VolumeComponent : ScriptableObject
    {
        public IEnumerable<VolumeParameter> parameters => GetType()
            .GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .Where(f => typeof(VolumeParameter).IsAssignableFrom(f.FieldType))
            .Select(f => (VolumeParameter)f.GetValue(this))
            .Where(p => p != null);

        public void SetAllOverridesTo(bool state)
        {
            foreach (var p in parameters) p.overrideState = state;
        }
    }

    public abstract class VolumeParameter
    {
        public bool overrideState;
    }

    public class VolumeParameter<T> : VolumeParameter
    {
        protected T m_Value;

        public VolumeParameter() { }
        public VolumeParameter(T value, bool overrideState = false) { m_Value = value; this.overrideState = overrideState; }

        public virtual T value { get => m_Value; set => m_Value = value; }

        /// <summary>
        /// This stub writes through the value setter, so on a ClampedFloatParameter the argument is
        /// clamped to min and max. Unity's Override stores the backing field directly and leaves it
        /// unclamped.
        /// </summary>
        public void Override(T x)
        {
            overrideState = true;
            value = x;
        }

        public override string ToString() => $"{value} ({overrideState})";
    }

    public class FloatParameter : VolumeParameter<float>
    {
        public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class ClampedFloatParameter : FloatParameter
    {
        public float min, max;

        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState)
        {
            this.min = min;
            this.max = max;
        }

        public override float value { get => m_Value; set => m_Value = Mathf.Clamp(value, min, max); }
    }

    public class ColorParameter : VolumeParameter<Color>
    {
        public ColorParameter(Color value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class TextureCurveParameter : VolumeParameter<TextureCurve>
    {
        public TextureCurveParameter(TextureCurve value, bool overrideState = false) : base(value, overrideState) { }
    }

    // A curve of keys, evaluated by linear interpolation between them (held flat past either end).
    public class TextureCurve
    {
        readonly Keyframe[] keys;
        public readonly float zeroValue;
        public readonly bool loop;
        public readonly Vector2 bounds;

        /// <summary>
        /// This stub only keeps the keys, sorted by time, and the other arguments. It has no way to
        /// evaluate the curve and builds no texture, whereas Unity's TextureCurve evaluates the
        /// curve and bakes it into a texture.
        /// </summary>
        public TextureCurve(Keyframe[] keys, float zeroValue, bool loop, ref Vector2 bounds)
        {
            this.keys = (keys ?? new Keyframe[0]).OrderBy(k => k.time).ToArray();
            this.zeroValue = zeroValue;
            this.loop = loop;
            this.bounds = bounds;
        }
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public sealed class ColorAdjustments : VolumeComponent
    {
        public ClampedFloatParameter contrast = new ClampedFloatParameter(0f, -100f, 100f);
        public ClampedFloatParameter saturation = new ClampedFloatParameter(0f, -100f, 100f);
    }

    public sealed class ColorCurves : VolumeComponent
    {
        public TextureCurveParameter hueVsSat = new TextureCurveParameter(Flat(0.5f));

        static TextureCurve Flat(float zero)
        {
            var bounds = new Vector2(0f, 1f);
            return new TextureCurve(new Keyframe[0], zero, true, ref bounds);
        }
    }

    public sealed class Vignette : VolumeComponent
    {
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
        public ColorParameter color = new ColorParameter(Color.black);
    }

    public enum LocalVolumetricFogBlendingMode { Overwrite, Additive, Multiply, Min, Max }
    public enum LocalVolumetricFogFalloffMode { Linear, Exponential }
    public enum LocalVolumetricFogMaskMode { Texture, Material }

    public struct LocalVolumetricFogArtistParameters
    {
        public Color albedo;
        public float meanFreePath;
        public float anisotropy;
        public LocalVolumetricFogBlendingMode blendingMode;
        public bool invertFade;
        public LocalVolumetricFogFalloffMode falloffMode;
        public LocalVolumetricFogMaskMode maskMode;
        public Texture volumeMask;
        public Vector3 textureTiling;
        public Vector3 textureScrollingSpeed;
        public Vector3 size;
        public Vector3 positiveFade;
        public Vector3 negativeFade;

        public LocalVolumetricFogArtistParameters(Color color, float meanFreePath, float anisotropy)
        {
            this = default;
            albedo = color;
            this.meanFreePath = meanFreePath;
            this.anisotropy = anisotropy;
            textureTiling = Vector3.one;
            size = Vector3.one;
        }
    }

    public class LocalVolumetricFog : MonoBehaviour
    {
        public LocalVolumetricFogArtistParameters parameters = new LocalVolumetricFogArtistParameters(Color.white, 10f, 0f);
    }
}
