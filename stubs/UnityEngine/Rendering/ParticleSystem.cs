// Stand-in for the Unity engine (not the engine): a particle system holding its module settings and counting emitted particles.
using System.Collections.Generic;

namespace UnityEngine
{
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        internal bool loop = true;
        internal bool playOnAwake = true;
        internal ParticleSystemSimulationSpace simulationSpace = ParticleSystemSimulationSpace.Local;
        internal MinMaxGradient startColor = Color.white;
        internal MinMaxCurve startLifetime = new MinMaxCurve(5f, 5f);
        internal MinMaxCurve startSize = new MinMaxCurve(1f, 1f);
        internal MinMaxCurve startSpeed = new MinMaxCurve(5f, 5f);
        internal int maxParticles = 1000;
        internal bool emissionEnabled = true;
        internal bool shapeEnabled = true;
        internal float shapeRadius = 1f;
        internal ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
        internal bool colorOverLifetimeEnabled;
        internal MinMaxGradient colorOverLifetimeGradient = Color.white;
        internal bool sizeOverLifetimeEnabled;
        internal MinMaxCurve sizeOverLifetimeCurve = new MinMaxCurve(1f, 1f);
        private List<float> deathTimes = new List<float>();

        internal ParticleSystem()
        {
        }

        public MainModule main
        {
            get { return new MainModule(this); }
        }

        public EmissionModule emission
        {
            get { return new EmissionModule(this); }
        }

        public ShapeModule shape
        {
            get { return new ShapeModule(this); }
        }

        public ColorOverLifetimeModule colorOverLifetime
        {
            get { return new ColorOverLifetimeModule(this); }
        }

        public SizeOverLifetimeModule sizeOverLifetime
        {
            get { return new SizeOverLifetimeModule(this); }
        }

        internal int particleCount
        {
            get
            {
                // The count drops only when Time.time passes a recorded death time; unlike Unity,
                // no simulation step moves or removes particles.
                deathTimes.RemoveAll(death => death <= Time.time);
                return deathTimes.Count;
            }
        }

        /// <summary>
        /// Emitting here only records a death time per particle, up to the room left under
        /// maxParticles. No particle gets a position, velocity, color or size, so the startColor
        /// and startSize in EmitParams are kept but never used, unlike Unity, which applies them to
        /// the new particles.
        /// </summary>
        public void Emit(EmitParams emitParams, int count)
        {
            int room = maxParticles - particleCount;
            for (int i = 0; i < count && i < room; i++)
            {
                // Without an explicit lifetime this draws between the two constants, so a
                // curve-based startLifetime gives just its multiplier, whereas Unity evaluates the
                // curve.
                float lifetime = emitParams.lifetimeSet ? emitParams.lifetime
                    : Random.Range(startLifetime.constantMin, startLifetime.constantMax);
                deathTimes.Add(Time.time + lifetime);
            }
        }

        internal override Object CloneObject()
        {
            ParticleSystem copy = (ParticleSystem)base.CloneObject();
            copy.deathTimes = new List<float>();
            return copy;
        }

        public struct MinMaxCurve
        {
            internal float constantMin;
            internal float constantMax;
            internal float curveMultiplier;
            internal AnimationCurve curve;

            public MinMaxCurve(float multiplier, AnimationCurve curve)
            {
                constantMin = multiplier;
                constantMax = multiplier;
                curveMultiplier = multiplier;
                this.curve = curve;
            }

            public MinMaxCurve(float min, float max)
            {
                constantMin = min;
                constantMax = max;
                curveMultiplier = 1f;
                curve = null;
            }
        }

        public struct MinMaxGradient
        {
            internal Color color;
            internal Gradient gradient;

            public static implicit operator MinMaxGradient(Color color)
            {
                return new MinMaxGradient { color = color };
            }

            public static implicit operator MinMaxGradient(Gradient gradient)
            {
                return new MinMaxGradient { color = Color.white, gradient = gradient };
            }
        }

        public struct EmitParams
        {
            internal Color32 color;
            internal float lifetime;
            internal float size;
            internal bool colorSet;
            internal bool lifetimeSet;
            internal bool sizeSet;

            public Color32 startColor
            {
                get { return color; }
                set { color = value; colorSet = true; }
            }

            public float startLifetime
            {
                get { return lifetime; }
                set { lifetime = value; lifetimeSet = true; }
            }

            public float startSize
            {
                get { return size; }
                set { size = value; sizeSet = true; }
            }
        }

        public struct MainModule
        {
            private readonly ParticleSystem system;

            internal MainModule(ParticleSystem system)
            {
                this.system = system;
            }

            public bool loop
            {
                get { return system.loop; }
                set { system.loop = value; }
            }

            public bool playOnAwake
            {
                get { return system.playOnAwake; }
                set { system.playOnAwake = value; }
            }

            public ParticleSystemSimulationSpace simulationSpace
            {
                get { return system.simulationSpace; }
                set { system.simulationSpace = value; }
            }

            public MinMaxGradient startColor
            {
                get { return system.startColor; }
                set { system.startColor = value; }
            }

            public MinMaxCurve startLifetime
            {
                get { return system.startLifetime; }
                set { system.startLifetime = value; }
            }

            public MinMaxCurve startSize
            {
                get { return system.startSize; }
                set { system.startSize = value; }
            }

            public MinMaxCurve startSpeed
            {
                get { return system.startSpeed; }
                set { system.startSpeed = value; }
            }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem system;

            internal EmissionModule(ParticleSystem system)
            {
                this.system = system;
            }

            public bool enabled
            {
                get { return system.emissionEnabled; }
                set { system.emissionEnabled = value; }
            }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem system;

            internal ShapeModule(ParticleSystem system)
            {
                this.system = system;
            }

            public bool enabled
            {
                get { return system.shapeEnabled; }
                set { system.shapeEnabled = value; }
            }

            public float radius
            {
                get { return system.shapeRadius; }
                set { system.shapeRadius = value; }
            }

            public ParticleSystemShapeType shapeType
            {
                get { return system.shapeType; }
                set { system.shapeType = value; }
            }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem system;

            internal ColorOverLifetimeModule(ParticleSystem system)
            {
                this.system = system;
            }

            public bool enabled
            {
                get { return system.colorOverLifetimeEnabled; }
                set { system.colorOverLifetimeEnabled = value; }
            }

            public MinMaxGradient color
            {
                get { return system.colorOverLifetimeGradient; }
                set { system.colorOverLifetimeGradient = value; }
            }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem system;

            internal SizeOverLifetimeModule(ParticleSystem system)
            {
                this.system = system;
            }

            public bool enabled
            {
                get { return system.sizeOverLifetimeEnabled; }
                set { system.sizeOverLifetimeEnabled = value; }
            }

            public MinMaxCurve size
            {
                get { return system.sizeOverLifetimeCurve; }
                set { system.sizeOverLifetimeCurve = value; }
            }
        }
    }
}
