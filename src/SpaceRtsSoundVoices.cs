/*
 * Plays GLXY sound effects on a fixed pool of eight non-spatial AudioSources, each voice playing
 * one clip at a time. The constructor matches the theme's clips by name into the slots of
 * SpaceRtsSoundBoard.ClipNames and creates the sources on one child object. Callers then address
 * voices and clips by index, and out-of-range indices are ignored.
 */
using UnityEngine;
using UnityEngine.Audio;

namespace InternetCafeIdle
{
    // Real AudioSources playing the extracted GLXY clips.
    internal sealed class SpaceRtsSoundVoices : ISpaceRtsVoiceOutput
    {
        private readonly SpaceRtsTheme theme;
        private readonly AudioSource[] voices = new AudioSource[8];
        private readonly AudioClip[] clips = new AudioClip[SpaceRtsSoundBoard.ClipNames.Length];

        public SpaceRtsSoundVoices(Transform parent, SpaceRtsTheme theme)
        {
            this.theme = theme;
            Lengths = new float[clips.Length];
            AudioClip[] source = theme != null ? theme.SfxClips : null;
            for (int i = 0; source != null && i < source.Length; i++)
            {
                AudioClip clip = source[i];
                if (clip == null) continue;
                int id = System.Array.IndexOf(SpaceRtsSoundBoard.ClipNames, clip.name);
                // A clip is skipped if its name is not on the board, its slot is already filled,
                // or its length is zero. The first match wins, and Lengths stays 0 for missing
                // clips.
                if (id < 0 || clips[id] != null || clip.length <= 0f) continue;
                clips[id] = clip;
                Lengths[id] = clip.length;
                ClipsFound++;
            }
            GameObject holder = new GameObject("SpaceRtsAudio");
            holder.transform.SetParent(parent, false);
            for (int i = 0; i < voices.Length; i++)
            {
                AudioSource voice = holder.AddComponent<AudioSource>();
                voice.playOnAwake = false;
                voice.loop = false;
                voice.spatialBlend = 0f;
                voice.ignoreListenerPause = false;
                voice.outputAudioMixerGroup = theme != null ? theme.SfxGroup : null;
                voices[i] = voice;
            }
        }

        public float[] Lengths { get; }
        public int ClipsFound { get; }
        public int VoiceCount { get { return voices.Length; } }

        public void Play(int voice, int clip, float volume, float pitch)
        {
            AudioSource source = Voice(voice);
            // Nothing plays while StartupAudioGate.AllowsOnlyBootAndAmbience is true or the clip
            // slot is empty.
            if (source == null || clip < 0 || clip >= clips.Length || clips[clip] == null || StartupAudioGate.AllowsOnlyBootAndAmbience) return;
            // Stopping first cuts off whatever this voice was playing before.
            source.Stop();
            source.clip = clips[clip];
            // Volume is scaled by the theme's EffectsVolume and clamped: 0.8 × 1.5 = 1.2, which
            // plays at 1. Without a theme the scale is 1.
            source.volume = Mathf.Clamp01(volume * (theme != null ? theme.EffectsVolume : 1f));
            source.pitch = pitch;
            source.Play();
        }

        public void Stop(int voice)
        {
            AudioSource source = Voice(voice);
            if (source != null) source.Stop();
        }

        public void Pause(int voice)
        {
            AudioSource source = Voice(voice);
            if (source != null) source.Pause();
        }

        public void UnPause(int voice)
        {
            AudioSource source = Voice(voice);
            if (source != null) source.UnPause();
        }

        public void Release()
        {
            for (int i = 0; i < voices.Length; i++)
            {
                if (voices[i] == null) continue;
                voices[i].Stop();
                // Sources stay on the holder object; only playback and the clip references are
                // dropped.
                voices[i].clip = null;
            }
        }

        private AudioSource Voice(int index)
        {
            if (index < 0 || index >= voices.Length) return null;
            return voices[index];
        }
    }
}
