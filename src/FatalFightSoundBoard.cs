/*
 * Plays short menu and fight sound cues on a fixed ring of 2D audio sources. The constructor binds
 * theme clips to cue slots and creates the voices under one child object of the given parent. Play
 * rejects unavailable or too-frequent cues and hands each accepted cue to the next voice in turn,
 * cutting off whatever that voice was still playing. SetPaused freezes all voices and blocks new
 * cues until resumed, and StopAll silences and unloads every voice without changing the pause
 * state.
 */
using UnityEngine;
using UnityEngine.Audio;

namespace InternetCafeIdle
{
    /// <summary>
    /// FatalFightSoundBoard plays FatalFightFeedback cues through a small pool of
    /// voices routed to the theme's mixer group. The theme's clips are matched
    /// to cues by file name, and missing clips stay silent. A cue that repeats
    /// within 30 ms of the same cue is dropped.
    /// </summary>
    internal sealed class FatalFightSoundBoard
    {
        public const int VoiceCount = 8;
        /// <summary>
        /// A FatalFightSound whose integer value is 19 or more never gets a clip, and Play ignores
        /// it.
        /// </summary>
        private const int CueCount = 19;
        private const float SameCueGap = 0.030f;

        private readonly AudioSource[] voices = new AudioSource[VoiceCount];
        private readonly AudioClip[] clips = new AudioClip[CueCount];
        private readonly float[] lastPlayed = new float[CueCount];
        private readonly FatalFightTheme theme;
        private int nextVoice;
        private bool paused;

        public FatalFightSoundBoard(Transform parent, FatalFightTheme theme)
        {
            this.theme = theme;
            AudioClip[] clips = theme != null ? theme.SfxClips : null;
            for (int i = 0; clips != null && i < clips.Length; i++)
            {
                AudioClip clip = clips[i];
                if (clip == null || clip.length <= 0f)
                {
                    continue;
                }

                // Each clip fills the first empty slot whose expected file name matches. A later
                // clip with the same name finds that slot taken and is ignored.
                for (int cue = 0; cue < this.clips.Length; cue++)
                {
                    if (this.clips[cue] == null
                        && clip.name == FatalFightFeedback.FileName((FatalFightSound)cue))
                    {
                        this.clips[cue] = clip;
                        ClipsFound++;
                        break;
                    }
                }
            }

            for (int i = 0; i < lastPlayed.Length; i++)
            {
                // -1 marks a cue as never played, since Time.unscaledTime is never negative.
                lastPlayed[i] = -1f;
            }

            var root = new GameObject("FatalFightAudio");
            root.transform.SetParent(parent, false);
            for (int i = 0; i < voices.Length; i++)
            {
                var source = root.AddComponent<AudioSource>();
                source.playOnAwake = false;
                source.loop = false;
                source.spatialBlend = 0f;
                source.ignoreListenerPause = false;
                source.outputAudioMixerGroup = theme != null ? theme.SfxGroup : null;
                voices[i] = source;
            }
        }

        public int ClipsFound { get; }

        public int PlayedCount { get; private set; }

        public void Play(FatalFightSound sound)
        {
            int index = (int)sound;
            if (paused || index < 0 || index >= clips.Length || clips[index] == null
                || StartupAudioGate.AllowsOnlyBootAndAmbience)
            {
                return;
            }

            float now = Time.unscaledTime;
            // Uses unscaled time, so the gap holds while the time scale is zero. Example: a cue
            // played at 1.000 s and again at 1.020 s is dropped because 0.020 < 0.030; a replay at
            // 1.031 s goes through.
            if (lastPlayed[index] >= 0f && now - lastPlayed[index] < SameCueGap)
            {
                return;
            }

            lastPlayed[index] = now;
            AudioSource voice = voices[nextVoice];
            // Round robin over eight voices: the ninth accepted cue reuses voice 0.
            nextVoice = (nextVoice + 1) % voices.Length;
            if (voice == null)
            {
                return;
            }

            // Stopping before swapping the clip makes a reused voice restart from the beginning.
            voice.Stop();
            voice.clip = clips[index];
            // Picks the menu or effects scale by cue kind, or 1 when there is no theme, then
            // clamps it to 0 to 1.
            voice.volume = Mathf.Clamp01(IsMenuCue(sound)
                ? (theme != null ? theme.MenuVolume : 1f)
                : (theme != null ? theme.EffectsVolume : 1f));
            voice.pitch = 1f;
            voice.Play();
            PlayedCount++;
        }

        public void SetPaused(bool value)
        {
            // A repeated call with the same value does nothing, so voices are never paused or
            // resumed twice.
            if (paused == value)
            {
                return;
            }

            paused = value;
            for (int i = 0; i < voices.Length; i++)
            {
                if (voices[i] == null)
                {
                    continue;
                }

                if (value)
                {
                    voices[i].Pause();
                }
                else
                {
                    voices[i].UnPause();
                }
            }
        }

        public void StopAll()
        {
            for (int i = 0; i < voices.Length; i++)
            {
                if (voices[i] != null)
                {
                    voices[i].Stop();
                    // Clearing the clip drops the reference; the paused flag stays as it was.
                    voices[i].clip = null;
                }
            }
        }

        /// <summary>
        /// Menu blips, the pause cue and the prize coin use the theme's menu
        /// volume instead of the effects volume.
        /// </summary>
        private static bool IsMenuCue(FatalFightSound sound)
        {
            return sound == FatalFightSound.MenuMove
                || sound == FatalFightSound.MenuConfirm
                || sound == FatalFightSound.MenuBack
                || sound == FatalFightSound.Pause
                || sound == FatalFightSound.CoinPrize;
        }
    }
}
