using System;
using UnityEngine;

namespace InternetCafeIdle
{
    public sealed class Liga98RenderBridge
    {
        /// <summary>
        /// Indexed by team, 0 home and 1 away. Filled by Begin before any player reads them.
        /// </summary>
        private readonly Liga98Kit[] outfield = new Liga98Kit[2];
        private readonly Liga98Kit[] keeper = new Liga98Kit[2];

        public static Liga98Pose PoseOf(Liga98Action action)
        {
            // The keeper's throw has its own pose; every other action shares its pose's value.
            switch (action)
            {
                case Liga98Action.KeeperThrow: return Liga98Pose.KeeperKickOut;
                // The cast relies on each Liga98Action value equalling the Liga98Pose value of the
                // same pose. Reordering either enum breaks every pose but the throw.
                default: return (Liga98Pose)action;
            }
        }

        public static Liga98Kit ClubKit(int club, bool alt)
        {
            return alt ? Liga98KitTable.Away(club) : Liga98KitTable.Home(club);
        }

        /// <summary>
        /// The match's kit choices. Whether the away side plays in its alt kit
        /// comes from Liga98Tables.AwayUsesAltKit. Of the two keeper kits, the
        /// home keeper gets the one that clashes less with both shirts, the
        /// away keeper the other.
        /// </summary>
        public static void FixtureKits(int homeClub, int awayClub,
            out Liga98Kit home, out Liga98Kit away, out Liga98Kit homeKeeper, out Liga98Kit awayKeeper)
        {
            home = ClubKit(homeClub, false);
            away = ClubKit(awayClub, Liga98Tables.AwayUsesAltKit(homeClub, awayClub));

            Liga98Kit orangeKit = Liga98KitTable.Keeper(0);
            Liga98Kit lightGreenKit = Liga98KitTable.Keeper(1);
            // Each keeper kit is scored by its nearer shirt, and the larger distance clashes less.
            // Example: orange 40 from the nearer shirt and light green 300 puts light green on the
            // home keeper. A tie goes to orange.
            int orangeClash = Math.Min(Distance(orangeKit.Shirt, home.Shirt), Distance(orangeKit.Shirt, away.Shirt));
            int lightGreenClash = Math.Min(Distance(lightGreenKit.Shirt, home.Shirt), Distance(lightGreenKit.Shirt, away.Shirt));
            homeKeeper = orangeClash >= lightGreenClash ? orangeKit : lightGreenKit;
            awayKeeper = orangeClash >= lightGreenClash ? lightGreenKit : orangeKit;
        }

        private static int Distance(Color32 a, Color32 b)
        {
            // Sum of the per-channel RGB differences, 0 to 765. Alpha is ignored.
            return Math.Abs(a.r - b.r) + Math.Abs(a.g - b.g) + Math.Abs(a.b - b.b);
        }

        // Hair is picked per club and squad number from a fixed list.
        public static Color32 HairOf(int club, int number)
        {
            // The first club's number 9 always has brown hair.
            if (club == 0 && number == 9) return Liga98Palette.HairBrown;

            // Club and number must be non-negative, since a negative sum leaves a negative
            // remainder in C# and the index throws. Example: club 1, number 4 gives 31 % 5 = 1,
            // dark brown.
            return HairChoices[(club * 3 + number * 7) % HairChoices.Length];
        }

        private static readonly Color32[] HairChoices =
        {
            Liga98Palette.HairBrown, Liga98Palette.HairDarkBrown, Liga98Palette.HairBlack,
            Liga98Palette.HairBlond, Liga98Palette.HairAuburn
        };

        private static readonly Color32[] SkinChoices =
        {
            Liga98Palette.SkinMid, Liga98Palette.SkinLight, Liga98Palette.SkinTan, Liga98Palette.SkinDark
        };

        // Skin is picked per club and squad number from a fixed list.
        public static Color32 SkinOf(int club, int number)
        {
            // Example: club 2, number 3 gives 19 % 4 = 3, SkinDark. The same non-negative rule
            // applies.
            return SkinChoices[(club * 5 + number * 3) % SkinChoices.Length];
        }

        public void Begin(Liga98Match match, Liga98RenderState state)
        {
            // Must run before the player loop, which reads the per-team kits filled here.
            FixtureKits(match.Clubs[0], match.Clubs[1], out outfield[0], out outfield[1],
                out keeper[0], out keeper[1]);

            // One owner of the decision — if this ever fires, the kit choice above has
            // drifted from the simulation's.
            if (match.AwayAltKit != Liga98Tables.AwayUsesAltKit(match.Clubs[0], match.Clubs[1]))
                throw new InvalidOperationException("LIGA 98: the sim's clash decision differs from Liga98Tables.AwayUsesAltKit");

            state.PitchLength = match.Pitch.Length;
            state.PitchWidth = match.Pitch.Width;

            // At most 22 players are carried into the state, whatever PlayerCount says.
            int count = Math.Min(match.PlayerCount, 22);
            state.PlayerCount = count;
            for (int i = 0; i < count; i++)
            {
                Liga98Player player = match.Players[i];
                bool gk = player.Role == Liga98Role.Keeper;
                state.Team[i] = (byte)player.Team;
                state.Number[i] = player.Number;
                state.IsKeeper[i] = gk;
                state.Kit[i] = gk ? keeper[player.Team] : outfield[player.Team];
                int club = match.Clubs[player.Team];
                state.Hair[i] = HairOf(club, player.Number);
                state.Skin[i] = SkinOf(club, player.Number);
            }

            // Called after PlayerCount is set, since Fill loops over state.PlayerCount.
            Fill(match, state);
            state.CameraCut = true;
        }

        public void Fill(Liga98Match match, Liga98RenderState state, bool cut = false)
        {
            int count = state.PlayerCount;

            // The thrower carries the ball while a throw-in waits to be taken.
            bool servingThrowIn = match.Phase == Liga98Phase.Restart
                && match.RestartType == Liga98RestartType.ThrowIn
                && match.BallState == Liga98BallState.Dead;
            for (int i = 0; i < count; i++)
            {
                Liga98Player player = match.Players[i];
                state.X[i] = player.X;
                state.Z[i] = player.Z;
                state.Facing[i] = player.Facing;
                state.Pose[i] = PoseOf(player.Action);
                // 60 ticks per second: 30 ticks give 0.5 s into the pose.
                state.PoseTime[i] = player.ActionTicks * (1f / 60f);
                state.HoldsBall[i] = (match.BallState == Liga98BallState.Held && match.BallOwner == i)
                    || (servingThrowIn && match.RestartTaker == i);
            }
            state.Controlled = match.ControlledPlayer;

            state.BallX = match.BallX;
            state.BallY = match.BallY;
            state.BallZ = match.BallZ;
            state.BallVisible = true;

            state.FocusX = match.BallX;
            state.FocusZ = match.BallZ;
            // cut only raises CameraCut. Nothing here ever clears it.
            if (cut) state.CameraCut = true;
        }
    }
}
