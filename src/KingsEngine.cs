using UnityEngine;
using UnityEngine.Audio;

namespace InternetCafeIdle
{
    /// <summary>
    /// Every callback here is invoked without a null check in these files, so the host decides
    /// which ones must be set.
    /// </summary>
    public sealed class KingsLaunchOptions
    {
        // Shareware restricts play to the fixed shareware skirmish.
        public bool Shareware;
        // Called once when setup opens; returns the already-formatted PRIZE line (empty when none is set).
        public System.Func<string> PreMatchPrizeLine;
        // Called once after a human victory; returns a message to show, or null.
        public System.Func<KingsMatchResult, string> AwardPrize;
        // Re-read after the result is built; must reflect the award just given.
        public System.Func<string> FinalPrizeLine;
    }

    // Outcome handed back to the machine so prizes, program risk and rent react to KINGS play.
    public sealed class KingsMatchResult
    {
        public bool HumanWon;
        public bool Surrendered;
        public bool Draw;
        public int ElapsedSeconds;
        // The full skirmish clock (the parsed clock setting). ElapsedSeconds may be lower when a match ends before the limit.
        public int ClockSeconds;
        public int HumanPlayer;
        public int Winner;
        /// <summary>
        /// Sized for exactly two players; the entries stay null until the result builder fills
        /// them.
        /// </summary>
        public KingsPlayerResult[] Players = new KingsPlayerResult[2];
        public bool Shareware;
        public SpaceRtsAiDifficulty Difficulty;
        public string MapId;
    }

    // Map, factions and AI difficulty chosen for one skirmish.
    public sealed class KingsSkirmishSettings
    {
        public int MapIndex;
        public KingsFaction HumanFaction;
        /// <summary>
        /// The defaults apply to a custom skirmish. Shareware() overrides every field.
        /// </summary>
        public KingsFaction AiFaction = KingsFaction.Harrowmoor;
        public SpaceRtsAiDifficulty Difficulty = SpaceRtsAiDifficulty.Normal;

        // Fixed setup of the shareware build: first map, Vessmark against an easy Harrowmoor.
        public static KingsSkirmishSettings Shareware()
        {
            return new KingsSkirmishSettings
            {
                MapIndex = 0,
                HumanFaction = KingsFaction.Vessmark,
                AiFaction = KingsFaction.Harrowmoor,
                Difficulty = SpaceRtsAiDifficulty.Easy
            };
        }
    }

    // Adapts the game's TMP theme fonts and pooled audio sources to the core's SFX ports.
    internal sealed class KingsSoundVoices : ISpaceRtsVoiceOutput
    {
        private readonly KingsTheme theme;
        /// <summary>
        /// Eight voices, indexed 0..7. Any other index reaches no voice, so Play, Stop, Pause and
        /// UnPause do nothing for it.
        /// </summary>
        private readonly AudioSource[] voices = new AudioSource[8];
        /// <summary>
        /// One slot per entry of KingsSoundBoard.ClipNames. The clip index the core passes is the
        /// position of that name in the list.
        /// </summary>
        private readonly AudioClip[] clips = new AudioClip[KingsSoundBoard.ClipNames.Length];

        public KingsSoundVoices(Transform parent, KingsTheme theme)
        {
            this.theme = theme;
            Lengths = new float[clips.Length];

            AudioClip[] candidates = theme != null ? theme.SfxClips : null;
            for (int i = 0; candidates != null && i < candidates.Length; i++)
            {
                AudioClip candidate = candidates[i];
                if (candidate == null) continue;
                // Matching is by asset name only. A clip whose name is not in ClipNames is
                // ignored.
                int slot = System.Array.IndexOf(KingsSoundBoard.ClipNames, candidate.name);
                // The first usable clip for a name wins, and later duplicates are dropped.
                // Zero-length clips never fill a slot, so their Lengths entry stays 0 and
                // ClipsFound does not count them.
                if (slot >= 0 && clips[slot] == null && candidate.length > 0f)
                {
                    clips[slot] = candidate;
                    Lengths[slot] = candidate.length;
                    ClipsFound++;
                }
            }

            // All eight sources share one child object of `parent`, so destroying that parent also
            // removes them.
            GameObject holder = new GameObject("KingsAudio");
            holder.transform.SetParent(parent, false);
            for (int i = 0; i < voices.Length; i++)
            {
                AudioSource source = holder.AddComponent<AudioSource>();
                source.playOnAwake = false;
                source.loop = false;
                // A blend of 0 makes the sound fully 2D, so its volume does not depend on where
                // the listener is.
                source.spatialBlend = 0f;
                source.ignoreListenerPause = false;
                source.outputAudioMixerGroup = theme != null ? theme.SfxGroup : null;
                voices[i] = source;
            }
        }

        public float[] Lengths { get; }
        public int ClipsFound { get; }
        public int VoiceCount => voices.Length;

        public void Play(int voice, int clip, float volume, float pitch)
        {
            AudioSource source = Voice(voice);
            // A missing clip, a bad index and the startup gate all end the call silently, leaving
            // whatever the voice was already playing.
            if (source == null || clip < 0 || clip >= clips.Length || clips[clip] == null || StartupAudioGate.AllowsOnlyBootAndAmbience) return;
            // Playing on a busy voice cuts off its current sound instead of layering over it.
            source.Stop();
            source.clip = clips[clip];
            // Example: volume 1 with EffectsVolume 0.8 plays at 0.8. Without a theme the scale is
            // 1. The result is clamped to 0..1.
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

        // Stops every voice and drops its clip reference.
        public void Release()
        {
            // The sources and their holder object stay alive, so the voices can be played again
            // afterwards.
            for (int i = 0; i < voices.Length; i++)
            {
                if (voices[i] != null)
                {
                    voices[i].Stop();
                    voices[i].clip = null;
                }
            }
        }

        private AudioSource Voice(int index)
        {
            return index >= 0 && index < voices.Length ? voices[index] : null;
        }
    }
}
