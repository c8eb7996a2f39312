// The match rules and the product: how a match is reported, the arcade ladder, what a finished
// match pays, the sounds and sparks a fight makes, and the fighters' portraits.
using System;

namespace InternetCafeIdle
{
    // What a match reports when it ends, for the game layer to score and for the round to display.
    public sealed class FatalFightMatchResult
    {
        public int MatchId;
        public FatalFightMode Mode;
        public bool Shareware;
        public int PlayerFighter;
        public int OpponentFighter;
        public bool Boss;
        public int Arena;
        public FatalFightCpuLevel Level;
        public bool HumanWon;
        public bool Draw;
        public int PlayerRounds;
        public int CpuRounds;
        public int RoundsPlayed;

        // The ladder. Zero outside Arcade.
        public int LadderStep;
        /// <summary>
        /// PaysLadderBonus requires this together with Arcade mode and a real win.
        /// </summary>
        public bool LadderCompleted;
        public bool LadderCheated;
    }

    // What is true for the running process, not for one match: the how-to-play screen is shown
    // once, and the chosen level is remembered between matches.
    public sealed class FatalFightSessionMemory
    {
        /// <summary>
        /// One shared instance for the whole process, so its values outlive any single match.
        /// </summary>
        public static readonly FatalFightSessionMemory App = new FatalFightSessionMemory();

        public bool HowToPlaySeen;
        public FatalFightCpuLevel Level = FatalFightCpuLevel.Normal;
    }

    // The arcade structure around one match: every roster fighter but the player's own, then the boss.
    public sealed class FatalFightLadder
    {
        public const string BossFighterId = "hollin";
        public const int BossArena = 0;
        /// <summary>
        /// Also the number of arenas: Step % 3 cycles 0, 1, 2.
        /// </summary>
        public const int StepUpMatch = 3;

        private readonly int[] opponents;
        public readonly int Player;
        public readonly int BossFighter;

        public int Step { get; private set; }
        public int Continues { get; private set; }
        public bool CheatUsed { get; set; }

        // Counted opponents plus the boss.
        public int Count { get { return opponents.Length + 1; } }

        /// <summary>
        /// Step never passes the opponent count, because Advance stops there. With a one-fighter
        /// roster there are no opponents, so the first fight is already the boss.
        /// </summary>
        public bool IsBoss { get { return Step >= opponents.Length; } }

        public int Opponent { get { return IsBoss ? BossFighter : opponents[Step]; } }

        // A counted opponent rotates the three arenas; the boss always fights in the first.
        public int Arena { get { return IsBoss ? BossArena : Step % StepUpMatch; } }

        // The CPU plays the level the player asked for, whichever fight it is.
        public FatalFightCpuLevel LevelFor(FatalFightCpuLevel chosen) { return chosen; }

        // 0 for the early opponents, 1 from the step-up match on, 2 for the boss.
        public int CpuStage { get { return IsBoss ? 2 : Step + 1 < StepUpMatch ? 0 : 1; } }

        internal void AddContinue() { Continues++; }

        // True once the boss has been beaten. Beating an opponent moves the ladder on to the next.
        internal bool Advance()
        {
            bool ended = IsBoss;
            if (!ended) Step++;
            return ended;
        }

        public FatalFightLadder(FatalFightRoster roster, int player)
        {
            if (roster == null) throw new ArgumentNullException("roster");
            Player = player;
            // Math.Max keeps an empty roster from making a negative length. The ladder is then the
            // boss alone.
            opponents = new int[Math.Max(0, roster.Count - 1)];
            int k = 0;
            // Opponents follow the player round the roster and wrap. With 6 fighters and player 2
            // the order is 3, 4, 5, 0, 1. The player never appears, because i stops before Count.
            for (int i = 1; i < roster.Count; i++) opponents[k++] = (player + i) % roster.Count;
            // If no fighter has the boss id, the boss is index 0. The boss is found by id but not
            // removed from the counted opponents, so unless it is the player it appears there as
            // well.
            BossFighter = 0;
            for (int i = 0; i < roster.Count; i++)
                if (roster[i].Id == BossFighterId) BossFighter = i;
        }
    }

    // Pure product rules, separated from UI and machine state for deterministic tests.
    public static class FatalFightPrizeRule
    {
        public const string MatchPrizeKey = "FatalFight";
        public const string LadderPrizeKey = "FatalFightLadder";

        // One match: 2 minutes, paid for a win, a loss and a draw alike.
        public const int MatchPaidSeconds = 2 * 60;

        // Completing the arcade ladder with a win: 8 minutes.
        public const int LadderBonusSeconds = 8 * 60;

        // Every finished match pays.
        public static bool ShouldPay(FatalFightMatchResult result)
        {
            // Any finished match, whether win, loss or draw, pays. Only a missing result does not.
            return result != null;
        }

        // Stats only. Do not use this to gate money.
        public static bool PaysAsWin(FatalFightMatchResult result)
        {
            // A draw never counts as a win, even if HumanWon is set.
            return result != null && result.HumanWon && !result.Draw;
        }

        public static int PaidSeconds(FatalFightMatchResult result)
        {
            // Always 120 seconds for a result, whatever the outcome. The ladder bonus of 480 is a
            // separate amount, decided by PaysLadderBonus.
            return result != null ? MatchPaidSeconds : 0;
        }

        public static bool PaysLadderBonus(FatalFightMatchResult result)
        {
            return result != null
                && result.Mode == FatalFightMode.Arcade
                && result.LadderCompleted
                && PaysAsWin(result);
        }
    }

    // Sounds and hitsparks derived from what the game and the simulation already show: menu
    // moves, move starts, blocks, hits, throws, landings and round edges.
    public sealed class FatalFightFeedback
    {
        /// <summary>
        /// Sounds are kept until ClearSounds. Once 48 are waiting, new ones are dropped and counted
        /// rather than overwriting older ones. Sparks instead displace the oldest.
        /// </summary>
        public const int MaxSounds = 48;
        public const int MaxSparks = 16;

        // What the Unity host calls the clip that carries one of these sounds.
        public const string FilePrefix = "fatalfight_";
        // The timer ticks on each of the last five seconds.
        public const int TickSeconds = 5;

        private readonly FatalFightSoundEvent[] sounds = new FatalFightSoundEvent[MaxSounds];
        private int soundCount;

        private struct LiveSpark
        {
            public int Kind;
            public float X;
            public float Y;
            public int AgeFrames;
            public int LifeFrames;
        }

        private readonly LiveSpark[] sparks = new LiveSpark[MaxSparks];
        private int sparkCount;

        private FatalFightSim tracked;
        private int trackedFrame;
        private FatalFightRoundPhase prevPhase;
        private int prevSeconds;
        // Reused for the hit-box read on every contact spark.
        private readonly FatalFightBox[] boxes = new FatalFightBox[6];
        private readonly int[] prevHealth = new int[2];
        /// <summary>
        /// Each attacker's latest attack, kept so that a hit landing on a later frame can choose
        /// light, medium or heavy.
        /// </summary>
        private readonly FatalFightMove[] lastAttack = new FatalFightMove[2];
        private bool menuSynced;
        private int prevCursor;
        private int prevSelectCursor;
        private int prevSelectStep;
        private int prevPage;
        private bool prevQuit;
        private int stampFrame;

        public int SoundCount { get { return soundCount; } }
        public int DroppedSounds { get; private set; }
        public int SparkCount { get { return sparkCount; } }

        /// <summary>
        /// Only indices below SoundCount hold this batch. Later slots keep stale entries.
        /// </summary>
        public FatalFightSoundEvent Sound(int index) { return sounds[index]; }

        public static string SoundId(FatalFightSound sound)
        {
            var i = (int)sound;
            // A value outside the enum has no id and gives null.
            return i < 0 || i >= Ids.Length ? null : Ids[i];
        }

        public static string FileName(FatalFightSound sound)
        {
            var id = SoundId(sound);
            // For example, the id "hit_light" becomes "fatalfight_hit_light". Null stays null.
            return id == null ? null : FilePrefix + id;
        }

        internal void ClearSounds()
        {
            soundCount = 0;
            DroppedSounds = 0;
        }

        // The next match never inherits the one before it.
        internal void Reset()
        {
            // Clearing menuSynced makes the next AfterFrame only record the menu state, so the
            // reset itself makes no sound.
            ClearSounds();
            sparkCount = 0;
            tracked = null;
            menuSynced = false;
        }

        public void PrizePaid()
        {
            // Fighter -1 marks a sound not tied to either fighter. The frame is the last one
            // stamped by BeginFrame or AfterFrame.
            Add(FatalFightSound.CoinPrize, -1, stampFrame);
        }

        public void FillSparks(FatalFightScene scene)
        {
            // If the scene has fewer slots than there are live sparks, the extra sparks are not
            // drawn.
            var n = Math.Min(sparkCount, scene.Sparks.Length);
            for (var i = 0; i < n; i++)
            {
                scene.Sparks[i].Kind = sparks[i].Kind;
                scene.Sparks[i].X = sparks[i].X;
                scene.Sparks[i].Y = sparks[i].Y;
                scene.Sparks[i].Z = 0;
                // Age is converted from frames to seconds at 60 frames per second.
                scene.Sparks[i].Age = sparks[i].AgeFrames / 60f;
            }
            scene.SparkCount = n;
        }

        internal void BeginFrame(int frame) { stampFrame = frame; }

        // Menu cues from the game layer, then the simulation's own cues.
        internal void AfterFrame(FatalFightGameController game, FatalFightScreen before)
        {
            stampFrame = game.Frame;
            var key = game.Screen;
            var enter = game.Pressed(FatalFightKey.Enter);
            var esc = game.Pressed(FatalFightKey.Escape);
            // The prev* fields mean nothing until one frame has been recorded, so the first call
            // after Reset stays silent.
            if (menuSynced)
            {
                if (key != before)
                {
                    // Entering or leaving pause plays its own sound instead of confirm or back.
                    if ((before == FatalFightScreen.Fight && key == FatalFightScreen.Paused)
                        || (before == FatalFightScreen.Paused && key == FatalFightScreen.Fight))
                        Add(FatalFightSound.Pause, -1, stampFrame);
                    else KeyCue(esc, enter);
                }
                else if (game.QuitRequested && !prevQuit) KeyCue(esc, enter);
                else if (key == FatalFightScreen.FighterSelect && game.SelectStep != prevSelectStep) KeyCue(esc, enter);
                else if (key != FatalFightScreen.Fight &&
                         (game.Cursor != prevCursor || game.SelectCursor != prevSelectCursor ||
                          game.Page != prevPage))
                    Add(FatalFightSound.MenuMove, -1, stampFrame);
            }
            menuSynced = true;
            prevCursor = game.Cursor;
            prevSelectCursor = game.SelectCursor;
            prevSelectStep = game.SelectStep;
            prevPage = game.Page;
            prevQuit = game.QuitRequested;
            if (game.Sim != null) ObserveSim(game.Sim);
            else if (tracked != null) { tracked = null; sparkCount = 0; }
        }

        // Escape goes back, Enter confirms.
        private void KeyCue(bool esc, bool enter)
        {
            if (esc) Add(FatalFightSound.MenuBack, -1, stampFrame);
            else if (enter) Add(FatalFightSound.MenuConfirm, -1, stampFrame);
        }

        // Sim layer only: move starts, blocks, hits, throws, landings and phase edges.
        internal void ObserveSim(FatalFightSim sim)
        {
            if (sim == null) return;
            // The full diff runs only for the same simulation on exactly the next frame.
            if (sim != tracked || sim.Frame != trackedFrame + 1)
            {
                // Same match and same frame again: nothing since the last look.
                if (sim == tracked && sim.Frame == trackedFrame) return;
                // A new match, or a frame that is not the next one: start clean rather than
                // invent what changed between two looks.
                if (sim != tracked) sparkCount = 0;
                // After skipped frames of the same match, Sync adopts the current state with no
                // sounds. Sparks are kept but not aged.
                Sync(sim);
                return;
            }
            var frame = sim.Frame;

            // Sparks are aged before any are spawned, so a spark born this frame starts at age 0.
            AgeSparks();
            for (var i = 0; i < sim.EventCount; i++)
            {
                var e = sim.Events[i];
                if (e.Kind == FatalFightSimEventKind.ThrowStarted)
                    Add(FatalFightSound.ThrowGrab, e.Fighter, frame);
                else if (e.Kind == FatalFightSimEventKind.MoveStarted)
                {
                    var move = e.Move;
                    if (IsJump(move))
                        Add(FatalFightSound.Jump, e.Fighter, frame);
                    else if (FatalFightSim.IsAttackMove(move) && move != FatalFightMove.Throw)
                    {
                        lastAttack[e.Fighter] = move;
                        Add(IsSpecial(move) ? FatalFightSound.Special
                            : IsLight(move) ? FatalFightSound.WhooshLight
                            : FatalFightSound.WhooshHeavy, e.Fighter, frame);
                    }
                }
            }
            for (var f = 0; f < 2; f++)
            {
                var fighter = sim.Fighters[f];
                // Health lost since the last observed frame. A frame that only heals does not
                // count.
                var hurt = fighter.Health < prevHealth[f];
                var blocked = false;
                var thrown = false;
                var hit = false;
                for (var i = 0; i < sim.EventCount; i++)
                {
                    var e = sim.Events[i];
                    // Fighter f is the defender here. Its own events say whether it blocked, was
                    // hit or was thrown.
                    if (e.Fighter != f) continue;
                    if (e.Kind == FatalFightSimEventKind.MoveStarted)
                    {
                        blocked |= e.Move == FatalFightMove.BlockHitStand || e.Move == FatalFightMove.BlockHitCrouch;
                        hit |= e.Move == FatalFightMove.HitHigh
                            || e.Move == FatalFightMove.HitLow
                            || e.Move == FatalFightMove.HitCrouch;
                    }
                    else if (e.Kind == FatalFightSimEventKind.ClipEvent
                             && e.Move == FatalFightMove.Thrown
                             && e.ClipEvent == FatalFightClipEvent.Contact)
                        thrown = true;
                }
                // Block outranks throw, and throw outranks hit, so each fighter makes at most one
                // sound per frame.
                if (blocked)
                {
                    Add(FatalFightSound.Block, f, frame);
                    // The spark sits on the other fighter's hit box, because that fighter is the
                    // attacker. Spark kind 1 is used for blocks.
                    SparkAtContact(sim, 1 - f, 1);
                }
                else if (thrown && hurt)
                {
                    Add(FatalFightSound.ThrowSlam, f, frame);
                    // Kind 3 is spawned at floor height under the thrown fighter.
                    Spawn(3, FatalFightFighterTuning.Metres(fighter.X), 0f);
                }
                else if (hurt || hit)
                {
                    var attack = lastAttack[1 - f];
                    // A blow that brings health to 0, and any special, is always heavy.
                    var sound = (fighter.Health == 0 && hurt) || IsSpecial(attack) ? FatalFightSound.HitHeavy
                        : IsLight(attack) ? FatalFightSound.HitLight
                        : FatalFightSound.HitMedium;
                    Add(sound, f, frame);
                    SparkAtContact(sim, 1 - f, sound == FatalFightSound.HitLight ? 0 : 2);
                }
                // Health is recorded every frame, including frames with no sound, so damage is
                // never counted twice.
                prevHealth[f] = fighter.Health;
            }

            for (var i = 0; i < sim.EventCount; i++)
            {
                var e = sim.Events[i];
                if (e.Kind == FatalFightSimEventKind.Landed)
                {
                    Add(FatalFightSound.Land, e.Fighter, frame);
                    Spawn(3, FatalFightFighterTuning.Metres(sim.Fighters[e.Fighter].X), 0f);
                }
            }

            var phase = sim.Phase;
            if (prevPhase == FatalFightRoundPhase.Intro
                && phase == FatalFightRoundPhase.Fight)
                Add(FatalFightSound.RoundBell, -1, frame);
            if (prevPhase == FatalFightRoundPhase.Fight
                && phase == FatalFightRoundPhase.RoundEnd
                && sim.RoundEnd == FatalFightRoundEnd.KnockOut)
                Add(FatalFightSound.KoGong, -1, frame);

            var seconds = Seconds(sim);
            // A tick plays only while both frames are Playing and the shown second changes into
            // 5..1. For example, timer 301 to 300 goes from 6 to 5 and ticks.
            if (phase == FatalFightRoundPhase.Fight
                && prevPhase == FatalFightRoundPhase.Fight
                && seconds != prevSeconds
                && seconds >= 1 && seconds <= TickSeconds)
                Add(FatalFightSound.TimerTick, -1, frame);

            prevPhase = phase;
            prevSeconds = seconds;
            trackedFrame = frame;
        }

        private void Sync(FatalFightSim sim)
        {
            tracked = sim;
            trackedFrame = sim.Frame;
            prevPhase = sim.Phase;
            prevSeconds = Seconds(sim);
            for (var i = 0; i < 2; i++)
            {
                prevHealth[i] = sim.Fighters[i].Health;
                // A fight joined mid-attack keeps that attack, so a hit on the next frame still
                // picks the right weight.
                lastAttack[i] = FatalFightSim.IsAttackMove(sim.Fighters[i].Move)
                    ? sim.Fighters[i].Move : FatalFightMove.Stand;
            }
        }

        // Seconds as the board shows them: a 90-frame timer is "2".
        private static int Seconds(FatalFightSim sim) { return (sim.TimerFrames + 60 - 1) / 60; }

        private static bool IsJump(FatalFightMove move)
        {
            return move == FatalFightMove.JumpUp || move == FatalFightMove.JumpForward || move == FatalFightMove.JumpBack;
        }

        private static bool IsSpecial(FatalFightMove move)
        {
            return move == FatalFightMove.Special1 || move == FatalFightMove.Special2;
        }

        private static bool IsLight(FatalFightMove move)
        {
            switch (move)
            {
                case FatalFightMove.LightPunch:
                case FatalFightMove.LightKick:
                case FatalFightMove.CrouchLightPunch:
                case FatalFightMove.CrouchLightKick:
                case FatalFightMove.JumpLightPunch:
                case FatalFightMove.JumpLightKick:
                    return true;
                default:
                    return false;
            }
        }

        private void Add(FatalFightSound sound, int fighter, int frame)
        {
            // When full, the new sound is the one lost, and the loss is counted.
            if (soundCount >= MaxSounds) { DroppedSounds++; return; }
            sounds[soundCount].Sound = sound;
            sounds[soundCount].Fighter = fighter;
            sounds[soundCount].Frame = frame;
            soundCount++;
        }

        // The spark sits on the attacker's hit-box edge nearest the defender's centre; without a
        // hit box, halfway between the two fighters at chest height.
        private void SparkAtContact(FatalFightSim sim, int attacker, int kind)
        {
            var a = sim.Fighters[attacker];
            var d = sim.Fighters[1 - attacker];
            var dcx = FatalFightFighterTuning.Metres(d.CentreX);
            var n = sim.HitBoxes(attacker, boxes);
            var found = false;
            var bestX = 0f;
            var bestY = 0f;
            var best = float.MaxValue;
            for (var i = 0; i < n; i++)
            {
                var b = boxes[i];
                if (b.IsEmpty) continue;
                // Takes the box side facing the defender's centre, and the box whose side is
                // closest wins.
                var edge = dcx >= (b.X0 + b.X1) * 0.5f ? b.X1 : b.X0;
                var gap = Math.Abs(dcx - edge);
                if (gap < best) { best = gap; bestX = edge; bestY = (b.Y0 + b.Y1) * 0.5f; found = true; }
            }
            if (!found)
            {
                bestX = (FatalFightFighterTuning.Metres(a.CentreX) + dcx) * 0.5f;
                // Chest height is 1.3 metres above the defender's Y.
                bestY = FatalFightFighterTuning.Metres(d.Y) + 1.3f;
            }
            Spawn(kind, bestX, bestY);
        }

        private void Spawn(int kind, float x, float y)
        {
            var slot = sparkCount;
            // The oldest spark is the one with the highest age. On a tie the lowest index is
            // replaced.
            if (sparkCount >= MaxSparks)
            {
                // Displace the oldest spark.
                slot = 0;
                for (var i = 1; i < sparkCount; i++)
                    if (sparks[i].AgeFrames > sparks[slot].AgeFrames) slot = i;
            }
            else sparkCount++;
            sparks[slot].Kind = kind;
            sparks[slot].X = x;
            sparks[slot].Y = y;
            sparks[slot].AgeFrames = 0;
            // Four simulation frames per spark frame: a kind with 5 frames lives 20 frames.
            sparks[slot].LifeFrames = FatalFightSparks.FrameCount(kind) * 4;
        }

        private void AgeSparks()
        {
            // One frame older each simulation frame; expired sparks are dropped and the rest packed down.
            var w = 0;
            for (var i = 0; i < sparkCount; i++)
            {
                // s is a copy of the spark, so it is written back packed at w. Raising the age on
                // the copy alone would be lost.
                var s = sparks[i];
                s.AgeFrames++;
                if (s.AgeFrames < s.LifeFrames) sparks[w++] = s;
            }
            sparkCount = w;
        }

        // Indexed by FatalFightSound.
        private static readonly string[] Ids =
        {
            "hit_light", "hit_medium", "hit_heavy", "block",
            "whoosh_light", "whoosh_heavy", "throw_grab", "throw_slam",
            "special", "jump", "land",
            "ko_gong", "round_bell", "timer_tick", "menu_move_v2", "menu_confirm_v2", "menu_back_v2",
            "pause",
            "coin_prize",
        };
    }

    // A fighter's portrait for the story panels, rendered through the fight's own raster and
    // camera from the fighter's standing pose.
    //
    // Portraits come in two sizes: small at 56x64 and large at 80x96. Each renders from its own
    // camera, so the large picture is not the small one scaled.
    public sealed class FatalFightPortraits
    {
        /// <summary>
        /// Counts cache misses only. Repeated Get calls for a cached portrait leave it unchanged.
        /// </summary>
        public int RenderCount; // renders performed, for the cache test

        private readonly FatalFightRoster roster;
        private readonly System.Collections.Generic.Dictionary<int, FatalFightTexture> cache =
            new System.Collections.Generic.Dictionary<int, FatalFightTexture>();
        private FatalFightRaster raster;
        private readonly FatalFightSkeleton skeleton = new FatalFightSkeleton();

        public const int SmallWidth = 56;
        public const int SmallHeight = 64;
        public const int LargeWidth = 80;
        public const int LargeHeight = 96;
        private const float SmallPixelsPerMetre = 88f;
        private const float LargePixelsPerMetre = 132f;
        private const float CameraDistance = 5f;
        private const float CameraYawDegrees = 48f;
        private const float CameraRise = 0.12f;         // per metre of camera distance
        private const int HeadMarginSmall = 7;          // pixels above the head
        private const int HeadMarginLarge = 10;
        private static readonly UnityEngine.Color32 BackA = FatalFightPalette.ForestDark;
        private static readonly UnityEngine.Color32 BackB = FatalFightPalette.ForestMid;

        public FatalFightPortraits(FatalFightRoster roster)
        {
            this.roster = roster ?? throw new ArgumentNullException("roster");
        }

        // One render per fighter, palette and size for the life of the portraits.
        public FatalFightTexture Get(int fighter, int palette, bool large)
        {
            var model = roster[fighter].Def.Model;
            // A palette out of range falls back to palette 0, so it shares palette 0's cache
            // entry.
            var pal = palette < 0 || palette >= model.PaletteCount ? 0 : palette;
            // The key is unique while every model has at most 16 palettes. For fighter 2, palette
            // 3, large: (32 + 3) * 2 + 1 = 71.
            var key = (fighter * 16 + pal) * 2 + (large ? 1 : 0);
            FatalFightTexture texture;
            if (!cache.TryGetValue(key, out texture))
            {
                texture = Render(roster[fighter].Def, pal, large);
                // Every caller receives the same cached texture instance.
                cache[key] = texture;
            }
            return texture;
        }

        // Build every portrait once, so the first frame that shows them costs no renders.
        public void BuildAll()
        {
            for (var f = 0; f < roster.Count; f++)
            {
                for (int p = 0; p < roster[f].Def.Model.PaletteCount; p++)
                {
                    Get(f, p, false);
                    Get(f, p, true);
                }
            }
        }

        private FatalFightTexture Render(FatalFightFighterDef def, int palette, bool large)
        {
            RenderCount++;
            var w = large ? LargeWidth : SmallWidth;
            var h = large ? LargeHeight : SmallHeight;
            var ppm = large ? LargePixelsPerMetre : SmallPixelsPerMetre;
            var margin = large ? HeadMarginLarge : HeadMarginSmall;
            // One raster is created on first use and reused by every later render.
            if (raster == null) raster = new FatalFightRaster(128);
            var pose = def.Clip(FatalFightMove.Stand).SampleTick(0);
            // The pose is solved at the origin and facing +1, so every portrait frames the same
            // way.
            skeleton.Solve(pose, def.Body, 0f, 0f, +1);
            // A point inside the head (bone 3); the camera is aimed so the head top sits the
            // margin below the picture's top edge.
            var head = skeleton.Bones[3].Apply(new Dunk98Vec3(0f, def.Body.HeadHeight * 0.55f, 0f));
            // Adding 0.55 head heights again reaches the head top. The target is then lowered by
            // half the picture less the margin, in metres. For the small size that is (32 - 7) /
            // 88, about 0.28 m.
            var targetY = head.Y + def.Body.HeadHeight * 0.55f - (h * 0.5f - margin) / ppm;
            var cameraTarget = new Dunk98Vec3(head.X, targetY, head.Z);
            var yaw = CameraYawDegrees * Math.PI / 180.0;
            var camera = new Dunk98Vec3(cameraTarget.X + CameraDistance * (float)Math.Sin(yaw),
                cameraTarget.Y + CameraDistance * CameraRise,
                cameraTarget.Z - CameraDistance * (float)Math.Cos(yaw));
            // The vertical field of view covers 240 pixels at this scale at the target distance.
            // For the small size the distance is about 5.04 m, giving about 30 degrees.
            var fov = (float)(2 * Math.Atan(120.0 / (ppm * (cameraTarget - camera).Length()))
                              * 180 / Math.PI);

            raster.Clear(BackA);
            var left = (raster.Width - w) / 2;
            // The picture is cut from the centre of a 240-row frame. For the small size, top is
            // (240 - 64) / 2 = 88.
            var top = (240 - h) / 2;
            // The floor under the feet, so the stand reads as standing rather than floating.
            raster.FillRectDither(left, top + h * 2 / 3, w, h - h * 2 / 3, BackA, BackB, 6, 0);
            raster.SetCamera(camera, cameraTarget, fov);
            def.Model.Draw(raster, skeleton, palette);

            var texture = new FatalFightTexture(w, h, false);
            for (var row = 0; row < h; row++)
                Array.Copy(raster.Color, (top + row) * raster.Width + left,
                    texture.Pixels, row * w, w);
            // Forced opaque, so the background and floor always cover whatever is behind the
            // portrait.
            for (var i = 0; i < texture.Pixels.Length; i++) texture.Pixels[i].a = 255;
            return texture;
        }
    }
}
