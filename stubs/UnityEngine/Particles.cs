// Stand-in for the game engine's particle systems: the colour settings of each module are held
// by the system, and the module structs read and write through to it.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum GradientMode { Blend, Fixed }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemCustomData { Custom1, Custom2 }
    public enum ParticleSystemCustomDataMode { Disabled, Vector, Color }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        /// <summary>
        /// A new Gradient here starts with no keys at all, whereas the engine's new Gradient starts
        /// with two white colour keys and two opaque alpha keys, at times 0 and 1.
        /// </summary>
        private GradientColorKey[] m_colorKeys = new GradientColorKey[0];
        private GradientAlphaKey[] m_alphaKeys = new GradientAlphaKey[0];
        public GradientMode mode { get; set; }
        /// <summary>A fresh copy each time, as the engine gives it.</summary>
        public GradientColorKey[] colorKeys { get => (GradientColorKey[])m_colorKeys.Clone(); set => m_colorKeys = (GradientColorKey[])value.Clone(); }
        public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])m_alphaKeys.Clone(); set => m_alphaKeys = (GradientAlphaKey[])value.Clone(); }
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
    }

    public class ParticleSystemRenderer : Renderer { }

    public class ParticleSystem : Component
    {
        private MinMaxGradient m_start = new MinMaxGradient(Color.white), m_life = new MinMaxGradient(Color.white), m_speed = new MinMaxGradient(Color.white);
        private bool m_lifeOn, m_speedOn, m_dataOn;
        private readonly Dictionary<ParticleSystemCustomData, ParticleSystemCustomDataMode> m_modes = new Dictionary<ParticleSystemCustomData, ParticleSystemCustomDataMode>();
        private readonly Dictionary<ParticleSystemCustomData, MinMaxGradient> m_data = new Dictionary<ParticleSystemCustomData, MinMaxGradient>();

        public MainModule main => new MainModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public ColorBySpeedModule colorBySpeed => new ColorBySpeedModule(this);
        public CustomDataModule customData => new CustomDataModule(this);

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color color, colorMin, colorMax;
            public Gradient gradient, gradientMin, gradientMax;
            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; this.color = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; this.gradient = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }
            public static implicit operator MinMaxGradient(Color c) => new MinMaxGradient(c);
        }

        public struct MainModule
        {
            private readonly ParticleSystem m_ps;
            internal MainModule(ParticleSystem ps) { m_ps = ps; }
            public MinMaxGradient startColor { get => m_ps.m_start; set => m_ps.m_start = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem m_ps;
            internal ColorOverLifetimeModule(ParticleSystem ps) { m_ps = ps; }
            public bool enabled { get => m_ps.m_lifeOn; set => m_ps.m_lifeOn = value; }
            public MinMaxGradient color { get => m_ps.m_life; set => m_ps.m_life = value; }
        }

        public struct ColorBySpeedModule
        {
            private readonly ParticleSystem m_ps;
            internal ColorBySpeedModule(ParticleSystem ps) { m_ps = ps; }
            public bool enabled { get => m_ps.m_speedOn; set => m_ps.m_speedOn = value; }
            public MinMaxGradient color { get => m_ps.m_speed; set => m_ps.m_speed = value; }
        }

        public struct CustomDataModule
        {
            private readonly ParticleSystem m_ps;
            internal CustomDataModule(ParticleSystem ps) { m_ps = ps; }
            public bool enabled { get => m_ps.m_dataOn; set => m_ps.m_dataOn = value; }
            public ParticleSystemCustomDataMode GetMode(ParticleSystemCustomData s) => m_ps.m_modes.TryGetValue(s, out var m) ? m : ParticleSystemCustomDataMode.Disabled;
            public void SetMode(ParticleSystemCustomData s, ParticleSystemCustomDataMode m) => m_ps.m_modes[s] = m;
            public MinMaxGradient GetColor(ParticleSystemCustomData s) => m_ps.m_data.TryGetValue(s, out var g) ? g : new MinMaxGradient(Color.white);
            public void SetColor(ParticleSystemCustomData s, MinMaxGradient g) => m_ps.m_data[s] = g;
        }
    }
}
