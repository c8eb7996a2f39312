namespace InternetCafeIdle
{
    /// <summary>
    /// Presentation-only football audio and crowd state.
    /// </summary>
    public sealed class Liga98Feedback
    {
        /// <summary>
        /// The most football sounds that one fixed step may return.
        /// </summary>
        public const int MaxSounds = 32;

        /// <summary>
        /// Every clip of this set shares one prefix.
        /// </summary>
        public const string FilePrefix = "liga98_";

        /// <summary>
        /// The crowd sound that plays under the match rather than once per event.
        /// </summary>
        public const string CrowdBedClip = "liga98_crowd_bed";

        /// <summary>
        /// Kick strength from which a kick sounds hard.
        /// </summary>
        public const float HardKickSpeed = 14f;

        /// <summary>
        /// The buffer is reused every step to avoid allocation. Slots at or beyond SoundCount hold
        /// earlier sounds.
        /// </summary>
        private readonly Liga98SoundEvent[] sounds =
            new Liga98SoundEvent[MaxSounds];
        /// <summary>
        /// The order must match the Liga98Sound values, because SoundId indexes this array by the
        /// enum's integer value.
        /// </summary>
        private static readonly string[] Ids =
        {
            "whistle_short", "whistle_long", "whistle_final",
            "kick_soft", "kick_hard", "net", "post", "catch", "tackle",
            "crowd_ooh", "goal_roar",
            "menu_move_v2", "menu_select_v2", "menu_back_v2",
        };

        public int SoundCount { get; private set; }

        /// <summary>
        /// Sounds the cap discarded this step.
        /// </summary>
        public int DroppedSounds { get; private set; }

        /// <summary>
        /// The read-only sounds of the current step.
        /// </summary>
        public Liga98SoundEvent Sound(int index)
        {
            // Callers must keep index below SoundCount; entries beyond it are leftovers from
            // earlier steps.
            return sounds[index];
        }

        public static string SoundId(Liga98Sound sound)
        {
            int index = (int)sound;
            // A value outside the table gives null, and FileName then returns null too.
            return index < 0 || index >= Ids.Length ? null : Ids[index];
        }

        public static string FileName(Liga98Sound sound)
        {
            string id = SoundId(sound);
            return id == null ? null : FilePrefix + id;
        }

        internal void ClearSounds()
        {
            // Called at the start of each step, so DroppedSounds counts only that step.
            SoundCount = 0;
            DroppedSounds = 0;
        }

        internal void Add(Liga98Sound sound, int frame, float x = 0f)
        {
            // Once the cap is reached, later sounds are only counted, so the earliest 32 of a step
            // are the ones kept.
            if (SoundCount >= MaxSounds)
            {
                DroppedSounds++;
                return;
            }

            sounds[SoundCount] = new Liga98SoundEvent
            {
                Sound = sound,
                Frame = frame,
                X = x,
            };
            SoundCount++;
        }

        /// <summary>
        /// The current crowd level, eased each step towards its target; 1 is
        /// the loudest it ever gets.
        /// </summary>
        public float CrowdLevel { get; private set; } = 0.5f;
        public bool CrowdBedOn { get; private set; }

        /// <summary>
        /// Crowd level for play in midfield.
        /// </summary>
        public const float CrowdLevelMid = 0.5f;

        /// <summary>
        /// Crowd level at half time.
        /// </summary>
        public const float CrowdLevelBreak = 0.35f;

        /// <summary>
        /// Per-step easing rates for a rising and a falling crowd level.
        /// </summary>
        private const float CrowdRise = 0.08f;
        private const float CrowdFall = 0.025f;

        /// <summary>
        /// Goal gives 1 and half time gives 0.35. Otherwise the level stays at 0.5 until the ball
        /// is 30% of the half length from centre, then eases up to 1 at the box edge. For example,
        /// with half 50 and box depth 15, a ball at 25 gives t 0.5 and a level of 0.75.
        /// </summary>
        public static float CrowdTarget(Liga98Match match)
        {
            if (match == null) return CrowdLevelMid;
            if (match.Phase == Liga98Phase.Goal) return 1f;
            if (match.Phase == Liga98Phase.HalfTime) return CrowdLevelBreak;

            float half = match.Pitch.HalfLength;
            float nearZone = half * 0.3f;
            float box = half - match.Pitch.BoxDepth;
            float along = match.BallX < 0f ? -match.BallX : match.BallX;
            // If the box edge is not beyond the near zone, the target stays at the midfield level.
            float t = box > nearZone ? (along - nearZone) / (box - nearZone) : 0f;
            t = t < 0f ? 0f : t > 1f ? 1f : t;
            // Smoothstep, so the rise starts and ends gently.
            t = t * t * (3f - 2f * t);
            return CrowdLevelMid + (1f - CrowdLevelMid) * t;
        }

        /// <summary>
        /// Walk the crowd level one step towards its target.
        /// </summary>
        internal void StepCrowdLevel(Liga98Match match)
        {
            float target = CrowdTarget(match);
            float level = CrowdLevel;
            // The level rises faster than it falls. From 0.5 towards 1 it moves to 0.54 in one
            // step; from 1 towards 0.5 it falls to 0.9875.
            level += (target - level) * (target > level ? CrowdRise : CrowdFall);
            CrowdLevel = level;
        }

        /// <summary>
        /// A fresh fixture starts from the middle, not wherever the last one
        /// left it.
        /// </summary>
        internal void ResetCrowdLevel()
        {
            CrowdLevel = CrowdLevelMid;
        }

        internal void SetCrowdBed(bool on)
        {
            CrowdBedOn = on;
        }

        /// <summary>
        /// The match must not be null. Event kinds not listed make no sound.
        /// </summary>
        internal void ObserveStep(Liga98Match match, int frame)
        {
            for (int i = 0; i < match.EventCount; i++)
            {
                Liga98Event evt = match.GetEvent(i);
                switch (evt.Kind)
                {
                    case Liga98EventKind.Whistle:
                        // Value 3 is the final whistle, 2 is long, and anything else is short.
                        Add(evt.Value == 3 ? Liga98Sound.WhistleFinal
                            : evt.Value == 2 ? Liga98Sound.WhistleLong
                            : Liga98Sound.WhistleShort, frame, evt.X);
                        break;
                    case Liga98EventKind.Kick:
                        Add(evt.Strength >= HardKickSpeed
                            ? Liga98Sound.KickHard : Liga98Sound.KickSoft,
                            frame, evt.X);
                        break;
                    case Liga98EventKind.Save:
                    case Liga98EventKind.Block:
                        Add(Liga98Sound.KickSoft, frame, evt.X);
                        break;
                    case Liga98EventKind.Net:
                        Add(Liga98Sound.Net, frame, evt.X);
                        break;
                    case Liga98EventKind.Post:
                        Add(Liga98Sound.Post, frame, evt.X);
                        break;
                    case Liga98EventKind.Catch:
                        Add(Liga98Sound.Catch, frame, evt.X);
                        break;
                    case Liga98EventKind.Tackle:
                        // Light tackles stay silent; only a strength of 1 or more, or Value 2,
                        // makes a sound.
                        if (evt.Strength >= 1f || evt.Value == 2)
                            Add(Liga98Sound.Tackle, frame, evt.X);
                        break;
                    case Liga98EventKind.NearMiss:
                        Add(Liga98Sound.CrowdOoh, frame, evt.X);
                        break;
                    case Liga98EventKind.Goal:
                        Add(Liga98Sound.GoalRoar, frame, evt.X);
                        break;
                }
            }
        }
    }
}
