// Stand-in for the Unity engine: AudioClip, AudioSource (records what was played), AudioListener and ParticleSystem.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        public delegate void PCMReaderCallback(float[] data);
        public delegate void PCMSetPositionCallback(int position);
        private float[] m_Data;
        private AudioClip() { }
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => Create(name, lengthSamples, channels, frequency, stream, null, null);
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback, PCMSetPositionCallback pcmsetpositioncallback)
        {
            if (name == null) throw new NullReferenceException();
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0");
            if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0");
            var clip = new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, m_Data = new float[lengthSamples * channels] };
            if (pcmreadercallback != null) pcmreadercallback(clip.m_Data);
            return clip;
        }
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            int start = offsetSamples * channels;
            for (int i = 0; i < data.Length && start + i < m_Data.Length; i++) m_Data[start + i] = data[i];
            return true;
        }
    }

    public class AudioListener : Behaviour
    {
    }

    public class AudioSource : Behaviour
    {
        private AudioClip m_Clip;
        private bool m_Playing, m_Paused;
        private double m_PlayStart;
        public float volume { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool ignoreListenerPause { get; set; }

        internal override void OnRegistered()
        {
            if (playOnAwake && m_Clip != null && m_GameObject.activeInHierarchy && !m_GameObject.m_IsAsset) Play();
        }

        public void Play()
        {
            if (!isActiveAndEnabled) { Debug.LogWarning("Can not play a disabled audio source"); return; }
            m_Playing = true; m_Paused = false; m_PlayStart = Time.s_UnscaledTime;
            // No sound is produced. Unlike Unity, Play only records the request in AudioHost.
            StandIn.AudioHost.Record(this, m_Clip, volume, false);
        }
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) { Debug.LogWarning("PlayOneShot was called with a null AudioClip."); return; }
            if (!isActiveAndEnabled) { Debug.LogWarning("Can not play a disabled audio source"); return; }
            StandIn.AudioHost.Record(this, clip, volume * volumeScale, true);
        }
    }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }

    public sealed class ParticleSystem : Component
    {
        private bool m_Playing, m_Paused;
        private double m_PlayStart;
        private int m_Emitted;
        internal readonly MainData m_Main = new MainData();

        [Serializable]
        internal sealed class MainData
        {
            public float duration = 5f; public bool loop = true; public bool playOnAwake = true; public bool prewarm;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, startRotation = 0f, startDelay = 0f, gravityModifier = 0f;
            public MinMaxGradient startColor = Color.white; public float simulationSpeed = 1f; public int maxParticles = 1000;
            public ParticleSystemSimulationSpace simulationSpace; public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
            public bool useUnscaledTime;
        }

        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode { get; set; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float curveMultiplier { get; set; }
            public MinMaxCurve(float constant) { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = constant; curveMultiplier = 1f; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }
        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode { get; set; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public MinMaxGradient(Color color) { mode = ParticleSystemGradientMode.Color; colorMin = colorMax = color; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        internal override void OnRegistered()
        {
            if (m_Main.playOnAwake && m_GameObject.activeInHierarchy && !m_GameObject.m_IsAsset) Play(false);
        }
        private double Now => m_Main.useUnscaledTime ? Time.s_UnscaledTime : Time.s_Time;
        /// <summary>
        /// No particles are simulated, unlike Unity, and isPlaying comes only from elapsed time.
        /// With the defaults (duration 5, startLifetime 5, simulationSpeed 1), a non-looping system
        /// reads as alive for 10 seconds after Play.
        /// </summary>
        private bool Alive => m_Playing && (m_Main.loop || (Now - m_PlayStart) * m_Main.simulationSpeed < m_Main.duration + m_Main.startLifetime.constantMax);
        public bool isPlaying => Alive && !m_Paused;

        private IEnumerable<ParticleSystem> Targets(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
        public void Play(bool withChildren)
        {
            foreach (var p in Targets(withChildren))
            {
                if (p.m_Paused) { p.m_Paused = false; continue; }
                if (!p.Alive) { p.m_PlayStart = p.Now; p.m_Emitted = 0; }
                p.m_Playing = true;
            }
        }
    }
}

namespace UnityEngine.Audio
{
}

namespace UnityEngine.StandIn
{
    /// <summary>Every sound the audio stand-in was asked to play.</summary>
    public static class AudioHost
    {
        public struct PlayedSound { public AudioSource Source; public AudioClip Clip; public float Volume; public bool OneShot; public int Frame; }
        private static readonly List<PlayedSound> s_Played = new List<PlayedSound>();
        public static int PlayCount { get; private set; }
        public static AudioClip LastClip { get; private set; }
        public static float LastVolume { get; private set; }
        public static AudioSource LastSource { get; private set; }
        /// <summary>The last 256 sounds, oldest first.</summary>
        public static IReadOnlyList<PlayedSound> Played => s_Played;
        internal static void Record(AudioSource source, AudioClip clip, float volume, bool oneShot)
        {
            PlayCount++; LastClip = clip; LastVolume = volume; LastSource = source;
            s_Played.Add(new PlayedSound { Source = source, Clip = clip, Volume = volume, OneShot = oneShot, Frame = Time.frameCount });
            if (s_Played.Count > 256) s_Played.RemoveAt(0);
        }
        public static void Clear() { s_Played.Clear(); PlayCount = 0; LastClip = null; LastVolume = 0f; LastSource = null; }
    }
}
