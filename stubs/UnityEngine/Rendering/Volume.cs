// Stand-in for the Unity engine (not the engine): post-processing volumes, profiles, components and their parameters as data.
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Rendering
{
    public class Volume : MonoBehaviour
    {
        internal Volume()
        {
        }

        public bool isGlobal { get; set; } = true;

        public float priority { get; set; }

        public float weight { get; set; } = 1f;

        public VolumeProfile sharedProfile { get; set; }
    }

    public sealed class VolumeProfile : ScriptableObject
    {
        internal readonly List<VolumeComponent> components = new List<VolumeComponent>();

        internal VolumeProfile()
        {
        }

        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            foreach (VolumeComponent existing in components)
            {
                if (existing.GetType() == typeof(T)) throw new System.InvalidOperationException("Component already exists in the volume");
            }
            // Like Unity, adding a second component of exactly the same type throws. Unlike Unity,
            // this stub leaves the new component's hide flags unset and does not mark the profile
            // dirty.
            T component = CreateInstance<T>();
            component.name = typeof(T).Name;
            component.SetAllOverridesTo(overrides);
            components.Add(component);
            return component;
        }
    }

    public class VolumeComponent : ScriptableObject
    {
        internal VolumeComponent()
        {
        }

        public bool active { get; set; } = true;

        /// <summary>
        /// Unity gathers the parameters once, when the component is enabled. This stub reflects
        /// over the fields on every read, so a parameter field assigned later is still found.
        /// </summary>
        internal IEnumerable<VolumeParameter> parameters
        {
            get
            {
                foreach (FieldInfo member in GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (member.GetValue(this) is VolumeParameter parameter) yield return parameter;
                }
            }
        }

        internal void SetAllOverridesTo(bool state)
        {
            foreach (VolumeParameter parameter in parameters) parameter.overrideState = state;
        }
    }

    public abstract class VolumeParameter
    {
        internal bool overrideState;
    }

    public class VolumeParameter<T> : VolumeParameter
    {
        internal T storedValue;

        internal VolumeParameter(T value, bool overrideState)
        {
            storedValue = value;
            this.overrideState = overrideState;
        }

        internal virtual T value
        {
            get { return storedValue; }
            set { storedValue = value; }
        }

        public void Override(T x)
        {
            overrideState = true;
            value = x;
        }
    }

    public class BoolParameter : VolumeParameter<bool>
    {
        internal BoolParameter(bool value, bool overrideState = false) : base(value, overrideState)
        {
        }
    }

    public class MinFloatParameter : VolumeParameter<float>
    {
        internal readonly float min;

        internal MinFloatParameter(float value, float min, bool overrideState = false) : base(value, overrideState)
        {
            this.min = min;
        }

        internal override float value
        {
            get { return storedValue; }
            set { storedValue = Mathf.Max(value, min); }
        }
    }

    public class ClampedFloatParameter : VolumeParameter<float>
    {
        internal readonly float min;
        internal readonly float max;

        internal ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState)
        {
            this.min = min;
            this.max = max;
        }

        internal override float value
        {
            get { return storedValue; }
            set { storedValue = Mathf.Clamp(value, min, max); }
        }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum DepthOfFieldMode
    {
        Off,
        Gaussian,
        Bokeh
    }

    public sealed class DepthOfFieldModeParameter : VolumeParameter<DepthOfFieldMode>
    {
        internal DepthOfFieldModeParameter(DepthOfFieldMode value, bool overrideState = false) : base(value, overrideState)
        {
        }
    }

    public sealed class DepthOfField : VolumeComponent
    {
        public DepthOfFieldModeParameter mode = new DepthOfFieldModeParameter(DepthOfFieldMode.Off);
        public MinFloatParameter gaussianStart = new MinFloatParameter(10f, 0f);
        public MinFloatParameter gaussianEnd = new MinFloatParameter(30f, 0f);
        public ClampedFloatParameter gaussianMaxRadius = new ClampedFloatParameter(1f, 0.5f, 1.5f);
        public BoolParameter highQualitySampling = new BoolParameter(false);
        public MinFloatParameter focusDistance = new MinFloatParameter(10f, 0.1f);
        public ClampedFloatParameter aperture = new ClampedFloatParameter(5.6f, 1f, 32f);
        public ClampedFloatParameter focalLength = new ClampedFloatParameter(50f, 1f, 300f);

        internal DepthOfField()
        {
        }
    }
}

namespace UnityEngine.Rendering.Universal.Internal
{
    internal static class PassNamespace
    {
    }
}
