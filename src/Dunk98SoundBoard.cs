/*
 * Plays basketball match sounds. OnSimEvent maps each simulation event to a cue, a clip and a
 * volume, and the menu and referee helpers feed the same private Play path. Play drops a cue fired
 * again within its MinGap, then hands the clip to the next of six pooled voices with a randomized
 * pitch, while a seventh, looping source carries the crowd bed. The crowd volume changes only
 * inside Tick, which eases it toward the level set by SetCrowd, so Tick must run every frame for
 * the bed to fade in or out. SetPaused and StartupAudioGate both block new one-shots.
 */
using UnityEngine;
using UnityEngine.Audio;

namespace InternetCafeIdle
{
    // One-shot sound board for Dunk 98. The crowd loop carries the match bed; clips rotate per
    // event and ride a random pitch so repeated swishes and bounces never sound canned. One-shots
    // are handed out round-robin over a small voice pool, and each cue has a minimum gap.
    internal sealed class Dunk98SoundBoard
    {
        /// <summary>
        /// Order matters: each value indexes lastPlayed and MinGap, and Count sizes lastPlayed, so
        /// a new cue must go before Count and needs a matching MinGap entry.
        /// </summary>
        private enum Cue
        {
            Bounce,
            Rim,
            Board,
            Swish,
            Squeak,
            Whistle,
            Buzzer,
            Cheer,
            Groan,
            Menu,
            Count
        }

        private const int VoiceCount = 6;
        /// <summary>
        /// Minimum seconds between two plays of the same cue, in Cue order from Bounce to Menu; for
        /// example, a cheer at clock 10.0 blocks another cheer until 12.2.
        /// </summary>
        private static readonly float[] MinGap = { 0.07f, 0.12f, 0.15f, 0.30f, 0.35f, 0.50f, 0.80f, 2.20f, 7.00f, 0.04f };

        private readonly Dunk98Theme theme;
        private readonly AudioSource[] voices = new AudioSource[VoiceCount];
        private readonly AudioSource crowd;
        /// <summary>
        /// Clock time of each cue's last accepted play, seeded at -100 in the constructor so the
        /// first play of every cue clears even the 7-second groan gap.
        /// </summary>
        private readonly float[] lastPlayed = new float[(int)Cue.Count];

        /// <summary>
        /// Voice the next accepted one-shot uses; wraps back to 0 after the sixth.
        /// </summary>
        private int nextVoice;
        /// <summary>
        /// Seconds summed by Tick and the only time base for the gap check; if Tick never runs,
        /// clock stays 0 and each cue plays once, then stays blocked.
        /// </summary>
        private float clock;
        private float crowdTarget;
        private bool paused;
        /// <summary>
        /// Xorshift state for Next; it must stay nonzero, because a zero state only ever yields
        /// zero.
        /// </summary>
        private uint random = 0x9E3779B9u;

        // Sounds actually triggered, after the per-cue gap has filtered out repeats.
        public int PlayedCount { get; private set; }

        public bool CrowdPlaying
        {
            get { return crowd != null && crowd.isPlaying; }
        }

        /// <summary>
        /// Builds six one-shot sources and one looping crowd source on a new child of parent; the
        /// crowd starts silent and only Tick starts it.
        /// </summary>
        public Dunk98SoundBoard(Transform parent, Dunk98Theme theme)
        {
            this.theme = theme;
            for (int i = 0; i < lastPlayed.Length; i++)
            {
                lastPlayed[i] = -100f;
            }

            GameObject holder = new GameObject("Dunk98Audio");
            holder.transform.SetParent(parent, false);
            for (int i = 0; i < VoiceCount; i++)
            {
                voices[i] = CreateSource(holder, false);
            }

            crowd = CreateSource(holder, true);
            crowd.clip = theme.CrowdLoopClip;
            crowd.volume = 0f;
        }

        /// <summary>
        /// Sources are 2D (spatialBlend 0), routed to the theme's SFX mixer group, and never sound
        /// on their own because playOnAwake is off; they also pause with AudioListener.pause.
        /// </summary>
        private AudioSource CreateSource(GameObject holder, bool loop)
        {
            AudioSource source = holder.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = loop;
            source.spatialBlend = 0f;
            source.ignoreListenerPause = false;
            source.outputAudioMixerGroup = theme.SfxGroup;
            return source;
        }

        /// <summary>
        /// Eases the crowd toward crowdTarget times theme.CrowdVolume at 0.6 per second, so with
        /// level 1 and a CrowdVolume of 0.32 the full bed is reached in about 0.53 seconds. The
        /// loop starts once the target is above zero and the gate allows it, and it stops only
        /// after both volume and target reach zero, so fade-outs finish. The clock advances before
        /// the pause check, so gap timing keeps running while paused.
        /// </summary>
        public void Tick(float dt)
        {
            clock += dt;
            if (crowd == null || crowd.clip == null || paused)
            {
                return;
            }

            float target = crowdTarget * theme.CrowdVolume;
            crowd.volume = Mathf.MoveTowards(crowd.volume, target, dt * 0.6f);
            if (target > 0f && !crowd.isPlaying && !StartupAudioGate.AllowsOnlyBootAndAmbience)
            {
                crowd.Play();
            }
            else if (crowd.isPlaying && crowd.volume <= 0f && target <= 0f)
            {
                crowd.Stop();
            }
        }

        /// <summary>
        /// Clamps the level to 0..1 and only stores it; Tick applies it.
        /// </summary>
        public void SetCrowd(float level)
        {
            crowdTarget = Mathf.Clamp01(level);
        }

        /// <summary>
        /// Returns early when the state is unchanged; otherwise pauses or resumes each voice and
        /// the crowd in place, keeping their playback positions.
        /// </summary>
        public void SetPaused(bool value)
        {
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

            if (crowd != null)
            {
                if (value)
                {
                    crowd.Pause();
                }
                else
                {
                    crowd.UnPause();
                }
            }
        }

        /// <summary>
        /// Stops every source at once without a fade and zeroes the target, so a later SetCrowd
        /// fades the bed in from silence.
        /// </summary>
        public void StopAll()
        {
            for (int i = 0; i < voices.Length; i++)
            {
                if (voices[i] != null)
                {
                    voices[i].Stop();
                }
            }

            if (crowd != null)
            {
                crowd.Stop();
                crowd.volume = 0f;
            }

            crowdTarget = 0f;
        }

        public void MenuMove()
        {
            Play(Cue.Menu, theme.MenuMoveClip, theme.MenuVolume);
        }

        public void MenuSelect()
        {
            Play(Cue.Menu, theme.MenuSelectClip, theme.MenuVolume);
        }

        public void MenuBack()
        {
            Play(Cue.Menu, theme.MenuBackClip, theme.MenuVolume);
        }

        public void Whistle()
        {
            Play(Cue.Whistle, theme.WhistleClip, 0.8f);
        }

        public void Buzzer()
        {
            Play(Cue.Buzzer, theme.BuzzerClip, 0.85f);
        }

        // A quieter dribble bounce on the user's command.
        public void Dribble()
        {
            Play(Cue.Bounce, Pick(theme.BounceClips), 0.45f);
        }

        /// <summary>
        /// A negative humanTeam counts as team 0. A score cheers only for the human team (0.75) or
        /// for an opponent's three-pointer (0.45). An opponent's steal adds a groan half the time,
        /// an opponent's block always groans and a human block cheers. Catches and rebounds squeak
        /// 30% of the time, and event types not listed play nothing.
        /// </summary>
        public void OnSimEvent(Dunk98SimEvent e, int humanTeam)
        {
            int human = humanTeam >= 0 ? humanTeam : 0;
            switch (e.Type)
            {
                case Dunk98SimEventType.Bounce:
                    Play(Cue.Bounce, Pick(theme.BounceClips), 0.7f);
                    break;
                case Dunk98SimEventType.Rim:
                    Play(Cue.Rim, Pick(theme.RimClips), 0.85f);
                    break;
                case Dunk98SimEventType.Backboard:
                    Play(Cue.Board, theme.BackboardClip, 0.8f);
                    break;
                case Dunk98SimEventType.Swish:
                    Play(Cue.Swish, theme.SwishClip, 0.9f);
                    break;
                case Dunk98SimEventType.Score:
                    if (e.Team == human || e.Points == 3)
                    {
                        Play(Cue.Cheer, theme.CheerClip, e.Team == human ? 0.75f : 0.45f);
                    }
                    break;
                case Dunk98SimEventType.Dunk:
                    Play(Cue.Cheer, theme.CheerClip, 0.8f);
                    break;
                case Dunk98SimEventType.Steal:
                    Play(Cue.Squeak, Pick(theme.SqueakClips), 0.7f);
                    if (e.Team != human && Next() < 0.5f)
                    {
                        Play(Cue.Groan, theme.GroanClip, 0.5f);
                    }

                    break;
                case Dunk98SimEventType.Block:
                    Play(Cue.Squeak, Pick(theme.SqueakClips), 0.7f);
                    if (e.Team != human)
                    {
                        Play(Cue.Groan, theme.GroanClip, 0.5f);
                    }
                    else
                    {
                        Play(Cue.Cheer, theme.CheerClip, 0.55f);
                    }

                    break;
                case Dunk98SimEventType.Catch:
                case Dunk98SimEventType.Rebound:
                    if (Next() < 0.3f)
                    {
                        Play(Cue.Squeak, Pick(theme.SqueakClips), 0.5f);
                    }

                    break;
                case Dunk98SimEventType.Whistle:
                case Dunk98SimEventType.Turnover:
                case Dunk98SimEventType.OutOfBounds:
                    Whistle();
                    break;
                case Dunk98SimEventType.Buzzer:
                case Dunk98SimEventType.PeriodEnd:
                case Dunk98SimEventType.ShotClockViolation:
                case Dunk98SimEventType.FinalBuzzer:
                    Buzzer();
                    break;
            }
        }

        /// <summary>
        /// Null clips, the paused state and the startup gate are rejected before the gap check, so
        /// those calls do not stamp lastPlayed.
        /// </summary>
        private void Play(Cue cue, AudioClip clip, float volume)
        {
            if (clip == null || paused || StartupAudioGate.AllowsOnlyBootAndAmbience)
            {
                return;
            }

            int index = (int)cue;
            if (clock - lastPlayed[index] < MinGap[index])
            {
                return;
            }

            // The gap is stamped and the voice index advanced before the null-source check.
            lastPlayed[index] = clock;
            AudioSource source = voices[nextVoice];
            nextVoice = (nextVoice + 1) % voices.Length;
            if (source == null)
            {
                return;
            }

            // Menu, buzzer and whistle keep natural pitch; every other cue gets 0.94 +
            // Next()*0.12, from 0.94 up to 1.06.
            source.pitch = cue == Cue.Menu || cue == Cue.Buzzer || cue == Cue.Whistle
                ? 1f : 0.94f + (Next() * 0.12f);
            // Menu blips use the MenuVolume passed in, unscaled; other cues are scaled by
            // EffectsVolume, so a rim at 0.85 with the default 0.8 plays at 0.68.
            source.PlayOneShot(clip, volume * (cue == Cue.Menu ? 1f : theme.EffectsVolume));
            PlayedCount++;
        }

        /// <summary>
        /// Returns null for a missing or empty array, which Play then skips; with three clips and
        /// Next() at 0.7, the index is 2.
        /// </summary>
        private AudioClip Pick(AudioClip[] clips)
        {
            if (clips == null || clips.Length == 0)
            {
                return null;
            }

            return clips[(int)(Next() * clips.Length) % clips.Length];
        }

        /// <summary>
        /// One xorshift step on the 32-bit state; the low 24 bits divided by 2^24 give a float in
        /// [0, 1).
        /// </summary>
        private float Next()
        {
            random ^= random << 13;
            random ^= random >> 17;
            random ^= random << 5;
            return (random & 0xFFFFFF) / (float)0x1000000;
        }
    }
}
