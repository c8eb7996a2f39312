/*
 * Loads the theme's sound clips into fixed slots, plays one-shot cues on a round-robin pool of
 * voices, and runs a looping crowd bed. The constructor matches each clip by name, once; after
 * that, Play handles one-shot cues and SetLoops is called to turn the crowd on or off and set its
 * level. SetPaused and the startup audio gate mute new sound, and StopAll clears the clips from
 * every source.
 */
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// LIGA 98's sounds: the game's feedback one-shots on a small pool of voices and a looping crowd
    /// bed, routed to the theme's SFX mixer group.
    ///
    /// Only the clips found in the theme play; missing clips stay silent.
    /// </summary>
    internal sealed class Liga98SoundBoard
    {
        public const int VoiceCount = 6;
        /// <summary>Minimum gap between two plays of the same cue.</summary>
        private const float SameCueGap = 0.03f;

        private readonly Liga98Theme theme;
        private readonly AudioSource[] voices = new AudioSource[VoiceCount];
        private readonly AudioSource crowd;
        /// <summary>
        /// Fourteen slots, indexed by the Liga98Sound value; lastPlayed runs parallel to them.
        /// </summary>
        private readonly AudioClip[] clips = new AudioClip[14];
        private readonly float[] lastPlayed = new float[14];
        /// <summary>
        /// Round-robin cursor into voices; it wraps at VoiceCount.
        /// </summary>
        private int nextVoice;
        private bool paused;

        public Liga98SoundBoard(Transform parent, Liga98Theme theme)
        {
            this.theme = theme;

            AudioClip crowdBed = null;
            int count = 0;
            AudioClip[] authored = theme != null ? theme.SfxClips : null;
            for (int index = 0; authored != null && index < authored.Length; index++)
            {
                AudioClip clip = authored[index];
                // Null clips and clips with zero length are skipped and not counted in ClipsFound.
                if (clip == null || clip.length <= 0f)
                {
                    continue;
                }
                string name = clip.name;
                // Only the first clip with the crowd-bed name becomes the loop; a later duplicate
                // goes on to the slot search below.
                if (name == "liga98_crowd_bed" && crowdBed == null)
                {
                    crowdBed = clip;
                    count++;
                    continue;
                }
                // A clip fills only an empty slot whose file name matches, so a second clip with
                // the same name is dropped uncounted.
                for (int slot = 0; slot < clips.Length; slot++)
                {
                    // Matched by the game's own shipped name, so adding a later sound cannot shift
                    // which file plays one.
                    if (clips[slot] == null && name == Liga98Feedback.FileName((Liga98Sound)slot))
                    {
                        clips[slot] = clip;
                        count++;
                        break;
                    }
                }
            }
            // Includes the crowd bed, so a full theme reports up to 15.
            ClipsFound = count;
            for (int slot = 0; slot < lastPlayed.Length; slot++)
            {
                // -1 marks a cue that has never played, so the gap check below skips it.
                lastPlayed[slot] = -1f;
            }

            GameObject holder = new GameObject("Liga98Audio");
            holder.transform.SetParent(parent, false);
            for (int index = 0; index < voices.Length; index++)
            {
                voices[index] = NewSource(holder, loop: false);
            }
            crowd = NewSource(holder, loop: true);
            crowd.clip = crowdBed;
        }

        /// <summary>Clips resolved from the theme.</summary>
        public int ClipsFound { get; }

        /// <summary>Cues accepted.</summary>
        public int PlayedCount { get; private set; }

        /// <summary>True while the crowd loop is playing.</summary>
        public bool CrowdAudible
        {
            get { return crowd != null && crowd.isPlaying; }
        }

        public void Play(Liga98Sound sound)
        {
            int index = (int)sound;
            // Checked in this order: paused, index out of range, no clip for this slot, startup
            // gate. Each one returns with no sound and no count.
            if (paused || index < 0 || index >= clips.Length || clips[index] == null
                || StartupAudioGate.AllowsOnlyBootAndAmbience)
            {
                return;
            }
            // Unscaled time keeps the gap working while Time.timeScale is 0. Example: a cue at
            // 1.00 s followed by a repeat at 1.02 s gives a gap of 0.02, which is under 0.03, so
            // the repeat is dropped; a repeat at 1.04 plays.
            float now = Time.unscaledTime;
            if (lastPlayed[index] >= 0f && now - lastPlayed[index] < SameCueGap)
            {
                // Same cue while the last is still inside the gap: let it finish rather than doubling.
                return;
            }
            lastPlayed[index] = now;
            // The oldest voice is taken even if it is still sounding. With six voices, a seventh
            // cue cuts off the first.
            AudioSource voice = voices[nextVoice];
            nextVoice = (nextVoice + 1) % voices.Length;
            if (voice == null)
            {
                return;
            }
            voice.Stop();
            voice.clip = clips[index];
            // Menu blips use MenuVolume and every other cue uses EffectsVolume. Without a theme
            // both are 1.
            voice.volume = Mathf.Clamp01(IsMenuCue(sound)
                ? (theme != null ? theme.MenuVolume : 1f)
                : (theme != null ? theme.EffectsVolume : 1f));
            voice.pitch = 1f;
            voice.Play();
            PlayedCount++;
        }

        public void SetLoops(Liga98Feedback feedback)
        {
            bool on = !paused && feedback != null && !StartupAudioGate.AllowsOnlyBootAndAmbience;
            // The loop volume is the theme's volume times the feedback level, clamped in Drive.
            // For example, 0.45 × 0.5 = 0.225. A null feedback turns the crowd off.
            Drive(crowd, on && (feedback != null && feedback.CrowdBedOn),
                (theme != null ? theme.CrowdVolume : 1f) * (feedback != null ? feedback.CrowdLevel : 1f));
        }

        public void SetPaused(bool value)
        {
            // Repeat calls with the same value do nothing, so no source is paused or resumed
            // twice.
            if (paused == value)
            {
                return;
            }
            paused = value;
            for (int index = 0; index < voices.Length; index++)
            {
                Pause(voices[index], value);
            }
            // Pause and UnPause keep each source's play position, unlike Stop.
            Pause(crowd, value);
        }

        public void StopAll()
        {
            for (int index = 0; index < voices.Length; index++)
            {
                // Voices get a new clip on each Play, but the crowd clip is assigned only in the
                // constructor. After StopAll, Drive finds no clip and the crowd stays silent.
                Release(voices[index]);
            }
            Release(crowd);
        }

        private AudioSource NewSource(GameObject holder, bool loop)
        {
            AudioSource source = holder.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = loop;
            source.spatialBlend = 0f;
            // Leaving ignoreListenerPause false means a global AudioListener pause also silences
            // these sources.
            source.ignoreListenerPause = false;
            // SFX group of MIX_Main, so the player's sound volume applies.
            source.outputAudioMixerGroup = theme != null ? theme.SfxGroup : null;
            return source;
        }

        private static void Drive(AudioSource source, bool on, float volume)
        {
            if (source == null || source.clip == null)
            {
                return;
            }
            // Play is called only when the source is not already playing, so calling SetLoops
            // every frame never restarts the loop from its start.
            if (on)
            {
                source.volume = Mathf.Clamp01(volume);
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

        private static void Release(AudioSource source)
        {
            if (source != null)
            {
                source.Stop();
                source.clip = null;
            }
        }

        private static bool IsMenuCue(Liga98Sound sound)
        {
            return sound == Liga98Sound.MenuMove || sound == Liga98Sound.MenuSelect
                || sound == Liga98Sound.MenuBack;
        }
    }
}
