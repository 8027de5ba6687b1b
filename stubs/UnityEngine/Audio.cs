// Stand-in for the Unity engine: AudioClip, AudioSource (records what was played), AudioListener and ParticleSystem.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AudioDataLoadState { Unloaded = 0, Loading = 1, Loaded = 2, Failed = 3 }
    public enum AudioClipLoadType { DecompressOnLoad = 0, CompressedInMemory = 1, Streaming = 2 }
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }
    public enum AudioVelocityUpdateMode { Auto = 0, Fixed = 1, Dynamic = 2 }

    public sealed class AudioClip : Object
    {
        public delegate void PCMReaderCallback(float[] data);
        public delegate void PCMSetPositionCallback(int position);
        private float[] m_Data;
        private AudioClip() { }
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => Create(name, lengthSamples, channels, frequency, stream, null, null);
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback)
            => Create(name, lengthSamples, channels, frequency, stream, pcmreadercallback, null);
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
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public bool ambisonic => false;
        public bool preloadAudioData => true;
        public bool loadInBackground => false;
        public AudioClipLoadType loadType => AudioClipLoadType.DecompressOnLoad;
        public AudioDataLoadState loadState => AudioDataLoadState.Loaded;
        public bool LoadAudioData() => true;
        public bool UnloadAudioData() => true;
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            int start = offsetSamples * channels;
            for (int i = 0; i < data.Length && start + i < m_Data.Length; i++) m_Data[start + i] = data[i];
            return true;
        }
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            int start = offsetSamples * channels;
            for (int i = 0; i < data.Length; i++) data[i] = start + i < m_Data.Length ? m_Data[start + i] : 0f;
            return true;
        }
    }

    public class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
        public AudioVelocityUpdateMode velocityUpdateMode { get; set; }
    }

    public class AudioSource : Behaviour
    {
        private AudioClip m_Clip;
        private bool m_Playing, m_Paused;
        private double m_PlayStart;
        public AudioClip clip { get => m_Clip; set => m_Clip = value; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float panStereo { get; set; }
        public float reverbZoneMix { get; set; } = 1f;
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }
        public int priority { get; set; } = 128;
        public bool mute { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool ignoreListenerPause { get; set; }
        public bool ignoreListenerVolume { get; set; }
        public bool bypassEffects { get; set; }
        public bool bypassListenerEffects { get; set; }
        public bool bypassReverbZones { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public int timeSamples { get => m_Clip != null ? (int)(time * m_Clip.frequency) : 0; set => time = m_Clip != null && m_Clip.frequency > 0 ? (float)value / m_Clip.frequency : 0f; }
        public float time
        {
            get => m_Playing && m_Clip != null ? (float)((Time.s_UnscaledTime - m_PlayStart) * Math.Abs(pitch)) % Math.Max(1e-6f, m_Clip.length) : 0f;
            set => m_PlayStart = Time.s_UnscaledTime - value;
        }
        public bool isPlaying
        {
            get
            {
                if (!m_Playing || m_Paused || m_Clip == null) return false;
                if (loop) return true;
                if ((Time.s_UnscaledTime - m_PlayStart) * Math.Max(1e-6f, Math.Abs(pitch)) >= m_Clip.length) m_Playing = false;
                return m_Playing;
            }
        }
        public bool isVirtual => false;

        internal override void OnRegistered()
        {
            if (playOnAwake && m_Clip != null && m_GameObject.activeInHierarchy && !m_GameObject.m_IsAsset) Play();
        }

        public void Play()
        {
            if (!isActiveAndEnabled) { Debug.LogWarning("Can not play a disabled audio source"); return; }
            m_Playing = true; m_Paused = false; m_PlayStart = Time.s_UnscaledTime;
            StandIn.AudioHost.Record(this, m_Clip, volume, false);
        }
        public void Play(ulong delay) => Play();
        public void PlayDelayed(float delay) => Play();
        public void PlayScheduled(double time) => Play();
        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) { Debug.LogWarning("PlayOneShot was called with a null AudioClip."); return; }
            if (!isActiveAndEnabled) { Debug.LogWarning("Can not play a disabled audio source"); return; }
            StandIn.AudioHost.Record(this, clip, volume * volumeScale, true);
        }
        public void Stop() { m_Playing = false; m_Paused = false; }
        public void Stop(bool stopOneShots) => Stop();
        public void Pause() { if (m_Playing) m_Paused = true; }
        public void UnPause() { m_Paused = false; }
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position) => PlayClipAtPoint(clip, position, 1f);
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume)
        {
            if (clip == null) return;
            StandIn.AudioHost.Record(null, clip, volume, true);
        }
        public bool GetSpatializerFloat(int index, out float value) { value = 0f; return false; }
        public void GetOutputData(float[] samples, int channel) { Array.Clear(samples, 0, samples.Length); }
        public void GetSpectrumData(float[] samples, int channel, FFTWindow window) { Array.Clear(samples, 0, samples.Length); }
    }
    public enum FFTWindow { Rectangular = 0, Triangle = 1, Hamming = 2, Hanning = 3, Blackman = 4, BlackmanHarris = 5 }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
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
        internal readonly EmissionData m_Emission = new EmissionData();

        [Serializable]
        internal sealed class MainData
        {
            public float duration = 5f; public bool loop = true; public bool playOnAwake = true; public bool prewarm;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, startRotation = 0f, startDelay = 0f, gravityModifier = 0f;
            public MinMaxGradient startColor = Color.white; public float simulationSpeed = 1f; public int maxParticles = 1000;
            public ParticleSystemSimulationSpace simulationSpace; public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
            public bool useUnscaledTime;
        }
        [Serializable]
        internal sealed class EmissionData { public bool enabled = true; public MinMaxCurve rateOverTime = 10f, rateOverDistance = 0f; }

        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode { get; set; }
            public float constant { get => constantMax; set { constantMin = constantMax = value; } }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float curveMultiplier { get; set; }
            public MinMaxCurve(float constant) { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = constant; curveMultiplier = 1f; }
            public MinMaxCurve(float min, float max) { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; curveMultiplier = 1f; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
            public float Evaluate(float time) => constantMax;
        }
        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode { get; set; }
            public Color color { get => colorMax; set { colorMin = colorMax = value; } }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public MinMaxGradient(Color color) { mode = ParticleSystemGradientMode.Color; colorMin = colorMax = color; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }
        public struct MainModule
        {
            internal MainData d;
            public float duration { get => d.duration; set => d.duration = value; }
            public bool loop { get => d.loop; set => d.loop = value; }
            public bool playOnAwake { get => d.playOnAwake; set => d.playOnAwake = value; }
            public bool prewarm { get => d.prewarm; set => d.prewarm = value; }
            public MinMaxCurve startLifetime { get => d.startLifetime; set => d.startLifetime = value; }
            public MinMaxCurve startSpeed { get => d.startSpeed; set => d.startSpeed = value; }
            public MinMaxCurve startSize { get => d.startSize; set => d.startSize = value; }
            public MinMaxCurve startRotation { get => d.startRotation; set => d.startRotation = value; }
            public MinMaxCurve startDelay { get => d.startDelay; set => d.startDelay = value; }
            public MinMaxCurve gravityModifier { get => d.gravityModifier; set => d.gravityModifier = value; }
            public MinMaxGradient startColor { get => d.startColor; set => d.startColor = value; }
            public float simulationSpeed { get => d.simulationSpeed; set => d.simulationSpeed = value; }
            public int maxParticles { get => d.maxParticles; set => d.maxParticles = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => d.simulationSpace; set => d.simulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => d.scalingMode; set => d.scalingMode = value; }
            public bool useUnscaledTime { get => d.useUnscaledTime; set => d.useUnscaledTime = value; }
        }
        public struct EmissionModule
        {
            internal EmissionData d;
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public MinMaxCurve rateOverTime { get => d.rateOverTime; set => d.rateOverTime = value; }
            public MinMaxCurve rateOverDistance { get => d.rateOverDistance; set => d.rateOverDistance = value; }
        }
        public MainModule main => new MainModule { d = m_Main };
        public EmissionModule emission => new EmissionModule { d = m_Emission };

        internal override void OnRegistered()
        {
            if (m_Main.playOnAwake && m_GameObject.activeInHierarchy && !m_GameObject.m_IsAsset) Play(false);
        }
        private double Now => m_Main.useUnscaledTime ? Time.s_UnscaledTime : Time.s_Time;
        private bool Alive => m_Playing && (m_Main.loop || (Now - m_PlayStart) * m_Main.simulationSpeed < m_Main.duration + m_Main.startLifetime.constantMax);
        public bool isPlaying => Alive && !m_Paused;
        public bool isEmitting => isPlaying && (m_Main.loop || (Now - m_PlayStart) * m_Main.simulationSpeed < m_Main.duration);
        public bool isStopped => !Alive;
        public bool isPaused => m_Paused;
        public float time { get => m_Playing ? (float)((Now - m_PlayStart) * m_Main.simulationSpeed) : 0f; set => m_PlayStart = Now - value; }
        public int particleCount => isPlaying ? Math.Min(m_Main.maxParticles, m_Emitted + (int)(m_Emission.enabled ? m_Emission.rateOverTime.constantMax * Math.Min(time, m_Main.startLifetime.constantMax) : 0)) : 0;
        public uint randomSeed { get; set; }
        public bool useAutoRandomSeed { get; set; } = true;

        private IEnumerable<ParticleSystem> Targets(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
        public void Play() => Play(true);
        public void Play(bool withChildren)
        {
            foreach (var p in Targets(withChildren))
            {
                if (p.m_Paused) { p.m_Paused = false; continue; }
                if (!p.Alive) { p.m_PlayStart = p.Now; p.m_Emitted = 0; }
                p.m_Playing = true;
            }
        }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (var p in Targets(withChildren)) { p.m_Playing = false; p.m_Paused = false; if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) p.m_Emitted = 0; }
        }
        public void Pause() => Pause(true);
        public void Pause(bool withChildren) { foreach (var p in Targets(withChildren)) if (p.m_Playing) p.m_Paused = true; }
        public void Clear() => Clear(true);
        public void Clear(bool withChildren) { foreach (var p in Targets(withChildren)) p.m_Emitted = 0; }
        public void Emit(int count) { m_Emitted += count; if (!m_Playing) { m_Playing = true; m_PlayStart = Now; } }
        public void Simulate(float t) => Simulate(t, true, true, true);
        public void Simulate(float t, bool withChildren) => Simulate(t, withChildren, true, true);
        public void Simulate(float t, bool withChildren, bool restart) => Simulate(t, withChildren, restart, true);
        public void Simulate(float t, bool withChildren, bool restart, bool fixedTimeStep)
        {
            foreach (var p in Targets(withChildren)) { p.m_Playing = true; p.m_Paused = true; p.m_PlayStart = p.Now - (restart ? t : p.time + t); }
        }
        public bool IsAlive() => IsAlive(true);
        public bool IsAlive(bool withChildren) { foreach (var p in Targets(withChildren)) if (p.Alive) return true; return false; }
    }
    public class ParticleSystemRenderer : Renderer { }
}

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        private readonly Dictionary<string, float> m_Params = new Dictionary<string, float>();
        public bool SetFloat(string name, float value) { m_Params[name] = value; return true; }
        public bool GetFloat(string name, out float value) => m_Params.TryGetValue(name, out value);
        public bool ClearFloat(string name) => m_Params.Remove(name);
    }
    public class AudioMixerGroup : Object { public AudioMixer audioMixer { get; set; } }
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
