// Stand-in for Unity's lights, particle systems, gradients and audio: property bags that keep what the plugin sets; nothing is lit, simulated or heard.
using System;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}

namespace UnityEngine
{
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3 }

    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }

    // State lives in [SerializeField] fields so that Object.Instantiate copies it, as it would in Unity.
    public class Light : Behaviour
    {
        [SerializeField] private LightType m_type = LightType.Point;
        [SerializeField] private Color m_color = new Color(1f, 1f, 1f, 1f);
        [SerializeField] private float m_range = 10f;
        [SerializeField] private float m_intensity = 1f;
        [SerializeField] private LightShadows m_shadows = LightShadows.None;

        public LightType type { get => m_type; set => m_type = value; }
        public Color color { get => m_color; set => m_color = value; }
        public float range { get => m_range; set => m_range = value; }
        public float intensity { get => m_intensity; set => m_intensity = value; }
        public LightShadows shadows { get => m_shadows; set => m_shadows = value; }
    }

    [Serializable]
    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color color, float time)
        {
            this.color = color;
            this.time = time;
        }
    }

    [Serializable]
    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    // Keeps its keys; it is never evaluated here. A new gradient is opaque white, as in Unity.
    [Serializable]
    public class Gradient
    {
        [SerializeField] private GradientColorKey[] m_colorKeys =
            { new GradientColorKey(new Color(1f, 1f, 1f, 1f), 0f), new GradientColorKey(new Color(1f, 1f, 1f, 1f), 1f) };
        [SerializeField] private GradientAlphaKey[] m_alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            if (colorKeys == null) throw new ArgumentNullException(nameof(colorKeys));
            if (alphaKeys == null) throw new ArgumentNullException(nameof(alphaKeys));
            m_colorKeys = (GradientColorKey[])colorKeys.Clone();
            m_alphaKeys = (GradientAlphaKey[])alphaKeys.Clone();
        }
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }

    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5 }

    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }

    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4 }

    // Unity's modules are structs that write through to the system; here each is a small object the system
    // owns, so `var main = ps.main; main.loop = false;` changes the system just the same. Nothing is simulated:
    // Play/Stop/Emit only keep isPlaying and a particle count.
    public class ParticleSystem : Component
    {
        [SerializeField] private MainModule m_main = new MainModule();
        [SerializeField] private EmissionModule m_emission = new EmissionModule();
        [SerializeField] private ShapeModule m_shape = new ShapeModule();
        [SerializeField] private ColorOverLifetimeModule m_colorOverLifetime = new ColorOverLifetimeModule();

        public MainModule main => m_main;
        public EmissionModule emission => m_emission;
        public ShapeModule shape => m_shape;
        public ColorOverLifetimeModule colorOverLifetime => m_colorOverLifetime;

        /// <summary>
        /// playOnAwake is only stored: isPlaying starts false and changes only through Play and
        /// Stop, whereas Unity starts a system with playOnAwake set when its GameObject awakes.
        /// </summary>
        public bool isPlaying { get; private set; }
        public int particleCount { get; private set; }

        // Unity gives every particle system a renderer on the same GameObject.
        internal override void OnAdded()
        {
            if (GetComponent<ParticleSystemRenderer>() == null) gameObject.AddComponent<ParticleSystemRenderer>();
        }

        public void Play(bool withChildren = true)
        {
            foreach (ParticleSystem system in Affected(withChildren)) system.isPlaying = true;
        }

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (ParticleSystem system in Affected(withChildren))
            {
                system.isPlaying = false;
                // With StopEmitting the count stays as it was, because nothing here ages
                // particles. In Unity the particles left after StopEmitting die off over their
                // lifetime until the count reaches zero.
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) system.particleCount = 0;
            }
        }

        public void Emit(int count)
        {
            if (count <= 0) return;
            particleCount = Math.Max(particleCount, (int)Math.Min((long)m_main.maxParticles, (long)particleCount + count));
        }

        private ParticleSystem[] Affected(bool withChildren)
        {
            if (!withChildren || gameObject == null) return new[] { this };
            ParticleSystem[] systems = GetComponentsInChildren<ParticleSystem>(true);
            return Array.IndexOf(systems, this) >= 0 ? systems : new[] { this };
        }

        [Serializable]
        public struct MinMaxCurve
        {
            [SerializeField] private float m_constantMin;
            [SerializeField] private float m_constantMax;

            public MinMaxCurve(float constant)
            {
                m_constantMin = constant;
                m_constantMax = constant;
            }

            public MinMaxCurve(float min, float max)
            {
                m_constantMin = min;
                m_constantMax = max;
            }


            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        [Serializable]
        public struct MinMaxGradient
        {
            [SerializeField] private Color m_colorMin;
            [SerializeField] private Color m_colorMax;
            [SerializeField] private Gradient m_gradient;

            public MinMaxGradient(Color color)
            {
                m_colorMin = color;
                m_colorMax = color;
                m_gradient = null;
            }

            public MinMaxGradient(Color min, Color max)
            {
                m_colorMin = min;
                m_colorMax = max;
                m_gradient = null;
            }

            public MinMaxGradient(Gradient gradient)
            {
                m_colorMin = default(Color);
                m_colorMax = default(Color);
                m_gradient = gradient;
            }

            // As in Unity, the single colour is the same value as colorMax.

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);

            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        [Serializable]
        public struct Burst
        {
            [SerializeField] private float m_time;
            [SerializeField] private short m_minCount;
            [SerializeField] private short m_maxCount;

            public Burst(float time, short count)
            {
                m_time = time;
                m_minCount = count;
                m_maxCount = count;
            }

        }

        [Serializable]
        public sealed class MainModule
        {
            [SerializeField] private bool m_loop = true;
            [SerializeField] private bool m_playOnAwake = true;
            [SerializeField] private float m_duration = 5f;
            [SerializeField] private MinMaxCurve m_startLifetime = 5f;
            [SerializeField] private MinMaxCurve m_startSpeed = 5f;
            [SerializeField] private MinMaxCurve m_startSize = 1f;
            [SerializeField] private MinMaxGradient m_startColor = new Color(1f, 1f, 1f, 1f);
            [SerializeField] private int m_maxParticles = 1000;
            [SerializeField] private ParticleSystemSimulationSpace m_simulationSpace = ParticleSystemSimulationSpace.Local;

            internal MainModule()
            {
            }

            public bool loop { get => m_loop; set => m_loop = value; }
            public bool playOnAwake { get => m_playOnAwake; set => m_playOnAwake = value; }
            public float duration { get => m_duration; set => m_duration = value; }
            public MinMaxCurve startLifetime { get => m_startLifetime; set => m_startLifetime = value; }
            public MinMaxCurve startSpeed { get => m_startSpeed; set => m_startSpeed = value; }
            public MinMaxCurve startSize { get => m_startSize; set => m_startSize = value; }
            public MinMaxGradient startColor { get => m_startColor; set => m_startColor = value; }
            public int maxParticles { get => m_maxParticles; set => m_maxParticles = Math.Max(0, value); }
            public ParticleSystemSimulationSpace simulationSpace { get => m_simulationSpace; set => m_simulationSpace = value; }
        }

        [Serializable]
        public sealed class EmissionModule
        {
            [SerializeField] private bool m_enabled = true;
            [SerializeField] private MinMaxCurve m_rateOverTime = 10f;
            [SerializeField] private Burst[] m_bursts = new Burst[0];

            internal EmissionModule()
            {
            }

            public bool enabled { get => m_enabled; set => m_enabled = value; }
            public MinMaxCurve rateOverTime { get => m_rateOverTime; set => m_rateOverTime = value; }

            public void SetBursts(Burst[] bursts)
            {
                m_bursts = bursts != null ? (Burst[])bursts.Clone() : new Burst[0];
            }
        }

        [Serializable]
        public sealed class ShapeModule
        {
            [SerializeField] private bool m_enabled = true;
            [SerializeField] private ParticleSystemShapeType m_shapeType = ParticleSystemShapeType.Cone;
            [SerializeField] private float m_radius = 1f;

            internal ShapeModule()
            {
            }

            public bool enabled { get => m_enabled; set => m_enabled = value; }
            public ParticleSystemShapeType shapeType { get => m_shapeType; set => m_shapeType = value; }
            public float radius { get => m_radius; set => m_radius = value; }
        }

        [Serializable]
        public sealed class ColorOverLifetimeModule
        {
            [SerializeField] private bool m_enabled;
            [SerializeField] private MinMaxGradient m_color = new Color(1f, 1f, 1f, 1f);

            internal ColorOverLifetimeModule()
            {
            }

            public bool enabled { get => m_enabled; set => m_enabled = value; }
            public MinMaxGradient color { get => m_color; set => m_color = value; }
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        [SerializeField] private ParticleSystemRenderMode m_renderMode = ParticleSystemRenderMode.Billboard;

        public ParticleSystemRenderMode renderMode { get => m_renderMode; set => m_renderMode = value; }
    }

    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }

    // Keeps its interleaved sample data; nothing is ever played.
    public class AudioClip : Object
    {
        private float[] m_data;

        private AudioClip()
        {
        }

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }

        // Seconds.
        public float length => samples / (float)frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            if (lengthSamples <= 0) throw new ArgumentOutOfRangeException(nameof(lengthSamples), "A clip needs at least one sample frame.");
            if (channels <= 0) throw new ArgumentOutOfRangeException(nameof(channels), "A clip needs at least one channel.");
            if (frequency <= 0) throw new ArgumentOutOfRangeException(nameof(frequency), "A clip needs a positive frequency.");
            return new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                m_data = new float[(long)lengthSamples * channels]
            };
        }

        // data is interleaved by channel; offsetSamples counts sample frames. Writing past the end wraps to the start.
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (offsetSamples < 0 || offsetSamples >= samples) throw new ArgumentOutOfRangeException(nameof(offsetSamples));
            int start = offsetSamples * channels;
            int count = Math.Min(data.Length, m_data.Length);
            for (int i = 0; i < count; i++) m_data[(start + i) % m_data.Length] = data[i];
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        [SerializeField] private AudioClip m_clip;
        [SerializeField] private bool m_playOnAwake = true;
        [SerializeField] private bool m_loop;
        [SerializeField] private float m_spatialBlend;
        [SerializeField] private AudioRolloffMode m_rolloffMode = AudioRolloffMode.Logarithmic;
        [SerializeField] private float m_minDistance = 1f;
        [SerializeField] private float m_maxDistance = 500f;
        [SerializeField] private float m_dopplerLevel = 1f;
        [SerializeField] private float m_pitch = 1f;
        [SerializeField] private float m_volume = 1f;
        [SerializeField] private Audio.AudioMixerGroup m_outputAudioMixerGroup;

        public AudioClip clip { get => m_clip; set => m_clip = value; }
        /// <summary>
        /// playOnAwake is only stored, so nothing starts this source when its GameObject awakes.
        /// Unity plays the assigned clip at that point when the flag is set.
        /// </summary>
        public bool playOnAwake { get => m_playOnAwake; set => m_playOnAwake = value; }
        public bool loop { get => m_loop; set => m_loop = value; }
        public float spatialBlend { get => m_spatialBlend; set => m_spatialBlend = Clamp(value, 0f, 1f); }
        public AudioRolloffMode rolloffMode { get => m_rolloffMode; set => m_rolloffMode = value; }
        public float minDistance { get => m_minDistance; set => m_minDistance = Math.Max(0f, value); }
        public float maxDistance { get => m_maxDistance; set => m_maxDistance = Math.Max(0f, value); }
        public float dopplerLevel { get => m_dopplerLevel; set => m_dopplerLevel = value; }
        public float pitch { get => m_pitch; set => m_pitch = value; }
        public float volume { get => m_volume; set => m_volume = Clamp(value, 0f, 1f); }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get => m_outputAudioMixerGroup; set => m_outputAudioMixerGroup = value; }

        // Nothing plays, so a started source stays "playing" until Stop.
        public bool isPlaying { get; private set; }

        public void Play() => isPlaying = m_clip != null && enabled;

        public void Stop() => isPlaying = false;

        private static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    }
}
