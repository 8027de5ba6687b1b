/*
 * Provides an optional local click sound and a motion setting for the panel, backed by three
 * config entries. Initialize must run before DrawPanel, which reads the entries without null
 * checks. Click builds a hidden audio object and a synthesized clip on first use and plays it at
 * most once every 0.06 seconds. Shutdown destroys the object and clip and clears the references,
 * so a later Click rebuilds them.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace RepoGeral
{
    // Sound is rate-limited. All effects stay on the player's own computer.
    internal static class UiFeedback
    {
        private static ConfigEntry<bool> sounds, motion;
        private static ConfigEntry<float> volume;
        private static GameObject audioRoot;
        private static AudioSource source;
        private static AudioClip click;
        private static float nextSound;

        internal static bool Motion { get { return motion != null && motion.Value; } }

        internal static void Initialize(ConfigFile config)
        {
            sounds = config.Bind("Interface", "SonsSuaves", false, "Retorno sonoro local ao clicar. Não usa voz nem transmite áudio.");
            motion = config.Bind("Interface", "AnimarRobo", true, "Movimento discreto do robô no painel aberto.");
            volume = config.Bind("Interface", "VolumeInterface", .12f, new ConfigDescription("Volume dos cliques locais.", new AcceptableValueRange<float>(0f, .4f)));
        }

        internal static void Click()
        {
            // The sound is skipped when disabled, before Initialize, or within 0.06 seconds of the
            // last one.
            if (sounds == null || !sounds.Value || Time.unscaledTime < nextSound) return;
            nextSound = Time.unscaledTime + .06f;
            // A destroyed source also tests false here, so the object and clip are rebuilt.
            if (!source)
            {
                audioRoot = new GameObject("ROPE UI audio") { hideFlags = HideFlags.HideAndDontSave };
                UnityEngine.Object.DontDestroyOnLoad(audioRoot);
                source = audioRoot.AddComponent<AudioSource>();
                source.spatialBlend = 0f;
                source.playOnAwake = false;
                source.ignoreListenerPause = true;
                // 1102 samples at 22050 Hz is about 50 milliseconds.
                float[] samples = new float[1102];
                for (int index = 0; index < samples.Length; index++)
                {
                    float progress = index / (float)samples.Length;
                    // A 660 Hz sine shaped by a half-sine window and an exponential decay, peaking
                    // well under 0.35 amplitude.
                    samples[index] = Mathf.Sin(index * 2 * Mathf.PI * 660f / 22050f) *
                        Mathf.Sin(progress * Mathf.PI) * Mathf.Exp(-5f * progress) * .35f;
                }
                click = AudioClip.Create("ROPE soft click", samples.Length, 1, 22050, false);
                click.SetData(samples, 0);
            }
            source.PlayOneShot(click, volume.Value);
        }

        internal static void DrawPanel()
        {
            HudTheme.Section("Toque pessoal");
            sounds.Value = HudTheme.Toggle(sounds.Value, "Sons suaves", "Somente os seus cliques; ninguém na sala ouve.");
            motion.Value = HudTheme.Toggle(motion.Value, "Robô animado", "Desligue para reduzir movimento.");
            if (sounds.Value) { GUILayout.Label(L.T("Volume dos cliques")); volume.Value = GUILayout.HorizontalSlider(volume.Value, 0f, .4f); }
        }

        internal static void Shutdown()
        {
            if (audioRoot) UnityEngine.Object.Destroy(audioRoot);
            if (click) UnityEngine.Object.Destroy(click);
            source = null; audioRoot = null; click = null;
        }
    }
}
