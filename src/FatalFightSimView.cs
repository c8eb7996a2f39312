/*
 * Copies one fixed-step state of a two-fighter simulation into its presentation scene and only
 * reads the sim. Each fighter view gets its model, palette, clip, clip time, position and facing.
 * The HUD gets names, health and lag fractions, a timer, wins and a banner chosen from the round
 * phase, and the camera then snaps to or eases toward both fighters. The two hit-stop helpers read
 * fighter state the same way.
 */
using System;

namespace InternetCafeIdle
{
    /// <summary>Copies fixed-step simulation state into the presentation scene. Keep FatalFightScene,
    /// FatalFightFighterView, FatalFightSprites and FatalFightHud behaviour-only; do not move gameplay here.</summary>
    public static class FatalFightSimView
    {
        public static void Fill(FatalFightSim sim, FatalFightScene scene, int palette0, int palette1, bool snapCamera)
        {
            // Passing null for both names makes the HUD fall back to each fighter definition's
            // display name.
            Fill(sim, scene, palette0, palette1, snapCamera, null, null);
        }

        /// <summary>A non-null name replaces that fighter's character name on the HUD.</summary>
        public static void Fill(FatalFightSim sim, FatalFightScene scene, int palette0, int palette1, bool snapCamera, string name0, string name1)
        {
            // Indices 0 and 1 pair sim.Fighters with scene.Fighters, so both arrays need at least
            // two entries; index 0 takes palette0 and index 1 takes palette1.
            for (var index = 0; index < 2; index++)
            {
                var fighter = sim.Fighters[index];
                var view = scene.Fighters[index];
                view.Visible = true;
                view.Model = fighter.Tuning.Def.Model;
                view.Palette = index == 0 ? palette0 : palette1;
                view.Clip = fighter.Clip;
                // Clip frames become seconds at 60 per second: frame 30 gives 0.5.
                view.ClipTime = fighter.ClipFrame / 60f;
                view.UsePose = false;
                view.X = FatalFightFighterTuning.Metres(fighter.X);
                view.Y = FatalFightFighterTuning.Metres(fighter.Y);
                view.Facing = fighter.Facing;
            }

            var hud = scene.Hud;
            var a = sim.Fighters[0];
            var b = sim.Fighters[1];
            hud.Name1 = name0 ?? a.Tuning.Def.DisplayName;
            hud.Name2 = name1 ?? b.Tuning.Def.DisplayName;
            hud.Health1 = Fraction(a.Health, a.MaxHealth);
            hud.Health2 = Fraction(b.Health, b.MaxHealth);
            // The lag bar is never drawn below live health: with MaxHealth 100, Health 40 and
            // LagHealth 30, Lag1 is max(0.4, 0.3) = 0.4.
            hud.Lag1 = Math.Max(hud.Health1, Fraction(a.LagHealth, a.MaxHealth));
            hud.Lag2 = Math.Max(hud.Health2, Fraction(b.LagHealth, b.MaxHealth));
            // Rounds up to whole seconds so the display reaches 0 only when no frames remain: 61
            // frames shows 2, 60 shows 1 and 0 shows 0.
            hud.Timer = (sim.TimerFrames + 59) / 60;
            hud.Wins1 = a.Wins;
            hud.Wins2 = b.Wins;
            hud.WinsNeeded = 2;
            hud.BannerRound = sim.Round;
            switch (sim.Phase)
            {
                case FatalFightRoundPhase.Intro:
                    // During the intro, the first 60 phase frames show the round banner and later
                    // frames show the fight banner.
                    hud.Banner = sim.PhaseFrames < 60 ? FatalFightBanner.Round : FatalFightBanner.Fight;
                    break;
                case FatalFightRoundPhase.RoundEnd:
                case FatalFightRoundPhase.MatchOver:
                    // Round end and match over share this choice; an end reason other than
                    // knockout or time over shows no banner.
                    hud.Banner = sim.RoundEnd == FatalFightRoundEnd.KnockOut ? FatalFightBanner.Ko
                        : sim.RoundEnd == FatalFightRoundEnd.TimeOver ? FatalFightBanner.TimeOver : FatalFightBanner.None;
                    break;
                default:
                    hud.Banner = FatalFightBanner.None;
                    break;
            }

            scene.Time = sim.Frame / 60f;
            var centreA = FatalFightFighterTuning.Metres(a.X);
            var centreB = FatalFightFighterTuning.Metres(b.X);
            // Snap jumps straight to the pair's centres; Follow eases toward them with a one-frame
            // step of 1/60 s.
            if (snapCamera) scene.Camera.Snap(centreA, centreB);
            else scene.Camera.Follow(centreA, centreB, 1f / 60f);
        }

        /// <summary>Longest pending hit-stop on either fighter.</summary>
        public static int HitStopFrames(FatalFightSim sim)
        {
            return Math.Max(sim.Fighters[0].HitStop, sim.Fighters[1].HitStop);
        }

        /// <summary>Strongest strength among the fighters' pending hit-stops.</summary>
        public static FatalFightHitStrength HitStopStrength(FatalFightSim sim)
        {
            var a = sim.Fighters[0].HitStop > 0 ? sim.Fighters[0].HitStopStrength : FatalFightHitStrength.None;
            var b = sim.Fighters[1].HitStop > 0 ? sim.Fighters[1].HitStopStrength : FatalFightHitStrength.None;
            // Compares enum values, so the later-declared strength wins. A fighter with no pending
            // hit-stop counts as None, so two idle fighters give None.
            return a > b ? a : b;
        }

        /// <summary>
        /// Clamps to 0..1 and returns 0 when max is not positive, which also avoids dividing by
        /// zero: 30 of 120 gives 0.25, -5 gives 0 and 150 gives 1.
        /// </summary>
        private static float Fraction(int value, int max) { return max > 0 ? (value <= 0 ? 0f : (value >= max ? 1f : (float)value / max)) : 0f; }
    }
}
