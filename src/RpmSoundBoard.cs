/*
 * Plays RPM audio: one-shot cues rotate through a fixed pool of six sources, while three looping
 * sources for engine, skid and off-road are started, retuned or stopped on each SetLoops call. The
 * constructor matches the theme's clips by name into those loops and into eleven one-shot slots,
 * then creates every source under one child object of the given parent. Pausing, the startup audio
 * gate and a short same-cue throttle each suppress playback. SetPaused pauses and resumes every
 * source, and StopAll stops them and drops their clips.
 */
using UnityEngine;
using UnityEngine.Audio;

namespace InternetCafeIdle
{
    /// <summary>The RPM sound board: a pool of one-shot voices plus a looping engine, skid and surface voice.</summary>
    internal sealed class RpmSoundBoard
    {
        /// <summary>
        /// At most six one-shots sound at once; the seventh Play reuses the oldest voice in turn
        /// and cuts it off.
        /// </summary>
        public const int VoiceCount = 6;

        // Share of the effects volume given to the off-road loop.
        private const float OffroadVolumeShare = 0.6f;

        /// <summary>
        /// A repeat of the same cue within this many unscaled seconds is dropped: played at 1.00, a
        /// request at 1.02 is ignored and one at 1.04 plays.
        /// </summary>
        private const float SameCueGap = 0.03f;

        /// <summary>
        /// One-shot clips indexed by the RpmSound value cast to int; the eleven slots match
        /// lastPlayed and the first eleven names in RpmTheme.ClipNames.
        /// </summary>
        private readonly AudioClip[] clips = new AudioClip[11];
        private readonly AudioSource[] voices = new AudioSource[VoiceCount];
        /// <summary>
        /// Unscaled time each cue last started; -1 marks a cue never played, which skips the gap
        /// test.
        /// </summary>
        private readonly float[] lastPlayed = new float[11];
        private readonly RpmTheme theme;
        private readonly AudioSource engine;
        private readonly AudioSource skid;
        private readonly AudioSource offroad;
        private int nextVoice;
        private bool paused;

        public RpmSoundBoard(Transform parent, RpmTheme theme)
        {
            this.theme = theme;
            AudioClip engineClip = null;
            AudioClip skidClip = null;
            AudioClip offroadClip = null;
            // Counts matched clips including the three loops, published as ClipsFound.
            int found = 0;
            var source = theme != null ? theme.SfxClips : null;
            for (int index = 0; source != null && index < source.Length; index++)
            {
                var clip = source[index];
                // Null or zero-length clips are skipped, so they never occupy a slot.
                if (clip == null || clip.length <= 0f)
                {
                    continue;
                }

                // Only the first clip carrying each loop name is kept.
                if (clip.name == "rpm_engine" && engineClip == null)
                {
                    engineClip = clip;
                    found++;
                }
                else if (clip.name == "rpm_skid" && skidClip == null)
                {
                    skidClip = clip;
                    found++;
                }
                else if (clip.name == "rpm_offroad" && offroadClip == null)
                {
                    offroadClip = clip;
                    found++;
                }
                else
                {
                    // A one-shot clip goes into the first empty slot whose RpmFeedback file name
                    // equals its name; a clip matching no empty slot is ignored.
                    for (int slot = 0; slot < clips.Length; slot++)
                    {
                        if (clips[slot] == null && clip.name == RpmFeedback.FileName((RpmSound)slot))
                        {
                            clips[slot] = clip;
                            found++;
                            break;
                        }
                    }
                }
            }

            ClipsFound = found;
            for (int slot = 0; slot < lastPlayed.Length; slot++)
            {
                lastPlayed[slot] = -1f;
            }

            var holder = new GameObject("RpmAudio");
            // Passing false keeps the holder's local transform relative to the parent.
            holder.transform.SetParent(parent, false);
            for (int slot = 0; slot < voices.Length; slot++)
            {
                voices[slot] = NewSource(holder, false);
            }

            engine = NewSource(holder, true);
            engine.clip = engineClip;
            skid = NewSource(holder, true);
            skid.clip = skidClip;
            offroad = NewSource(holder, true);
            offroad.clip = offroadClip;
        }

        public int ClipsFound { get; }
        public int PlayedCount { get; private set; }
        public bool EngineAudible => engine != null && engine.isPlaying;
        public float EnginePitch => engine != null ? engine.pitch : 0f;
        public bool SkidAudible => skid != null && skid.isPlaying;
        public bool OffroadAudible => offroad != null && offroad.isPlaying;

        public void Play(RpmSound sound)
        {
            int index = (int)sound;
            // Paused boards, out-of-range sounds, slots with no matched clip and the startup gate
            // all leave the cue silent without touching the throttle or the voice rotation.
            if (paused || index < 0 || index >= clips.Length || clips[index] == null || StartupAudioGate.AllowsOnlyBootAndAmbience)
            {
                return;
            }

            float now = Time.unscaledTime;
            if (lastPlayed[index] >= 0f && now - lastPlayed[index] < SameCueGap)
            {
                return;
            }

            lastPlayed[index] = now;
            // The cursor advances round-robin even when the slot is null, so a missing voice skips
            // that turn rather than blocking later cues.
            var voice = voices[nextVoice];
            nextVoice = (nextVoice + 1) % voices.Length;
            if (voice == null)
            {
                return;
            }

            // Stopping first lets a reused voice restart cleanly with the new clip.
            voice.Stop();
            voice.clip = clips[index];
            // Menu cues take MenuVolume and all others EffectsVolume; with no theme both are 1.
            voice.volume = Mathf.Clamp01(IsMenuCue(sound)
                ? (theme != null ? theme.MenuVolume : 1f)
                : (theme != null ? theme.EffectsVolume : 1f));
            voice.pitch = 1f;
            voice.Play();
            PlayedCount++;
        }

        public void SetLoops(RpmFeedback feedback)
        {
            // When audible is false every loop is turned off, and the && short-circuits keep a
            // null feedback from being dereferenced.
            bool audible = !paused && feedback != null && !StartupAudioGate.AllowsOnlyBootAndAmbience;
            float effects = theme != null ? theme.EffectsVolume : 1f;
            Drive(engine, audible && feedback.EngineOn, theme != null ? theme.EngineVolume : 1f, audible ? feedback.EnginePitch : 1f);
            // Skid volume scales by the effects volume: a SkidVolume of 0.5 with EffectsVolume 0.8
            // gives 0.4.
            Drive(skid, audible && feedback.SkidOn, audible ? feedback.SkidVolume * effects : 0f, 1f);
            // Off-road volume ignores the feedback: with EffectsVolume 0.8 it plays at 0.8 × 0.6 =
            // 0.48.
            Drive(offroad, audible && feedback.OffroadOn, effects * OffroadVolumeShare, 1f);
        }

        public void SetPaused(bool value)
        {
            // Returning on an unchanged value avoids repeating Pause or UnPause on every source.
            if (paused == value)
            {
                return;
            }

            paused = value;
            for (int index = 0; index < voices.Length; index++)
            {
                Pause(voices[index], value);
            }

            Pause(engine, value);
            Pause(skid, value);
            Pause(offroad, value);
        }

        public void StopAll()
        {
            for (int index = 0; index < voices.Length; index++)
            {
                Release(voices[index]);
            }

            Release(engine);
            Release(skid);
            Release(offroad);
        }

        private AudioSource NewSource(GameObject holder, bool loop)
        {
            var source = holder.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = loop;
            source.spatialBlend = 0f;
            // Leaving this false makes the sources follow the global AudioListener pause.
            source.ignoreListenerPause = false;
            // Route through the theme's SFX group so the player's sound volume applies.
            source.outputAudioMixerGroup = theme != null ? theme.SfxGroup : null;
            return source;
        }

        private static void Drive(AudioSource source, bool on, float volume, float pitch)
        {
            // A loop with no clip stays silent; after StopAll the loops have no clip, so later
            // SetLoops calls leave them silent.
            if (source == null || source.clip == null)
            {
                return;
            }

            if (on)
            {
                source.volume = Mathf.Clamp01(volume);
                source.pitch = pitch;
                // Volume and pitch update on every call, but Play runs only when stopped, so a
                // running loop is not restarted each frame.
                if (!source.isPlaying)
                {
                    source.Play();
                }
            }
            else if (source.isPlaying)
            {
                source.Stop();
            }
        }

        private static void Pause(AudioSource source, bool value)
        {
            if (source == null)
            {
                return;
            }

            if (value)
            {
                source.Pause();
            }
            else
            {
                source.UnPause();
            }
        }

        /// <summary>
        /// Stops the source and clears its clip; Play assigns one-shot voices a fresh clip, but the
        /// loop sources are not given theirs back.
        /// </summary>
        private static void Release(AudioSource source)
        {
            if (source != null)
            {
                source.Stop();
                source.clip = null;
            }
        }

        /// <summary>
        /// Only these three cues use the menu volume.
        /// </summary>
        private static bool IsMenuCue(RpmSound sound) =>
            sound == RpmSound.MenuMove || sound == RpmSound.MenuOk || sound == RpmSound.MenuBack;
    }
}
