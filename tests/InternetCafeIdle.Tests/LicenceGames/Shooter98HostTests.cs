/*
 * Covers the four shooter titles, each opened through the host and left at its title screen, then
 * driven through menu, play, pause, death, level end and quit. State is read from view.Game, and
 * screens are compared as Shooter98GameScreen values rather than names. Several tests reach into
 * Game.World.Sim to place the player, add pickups or apply damage instead of playing the level.
 * StandFacing and PlayToLevelEnd do that setup, and StartPlay must run first so World holds a live
 * level. Prizes are checked under Game.Def.PrizeKey. The cheat test unlocks the booklet through
 * research rather than an override.
 */
using InternetCafeIdle;
using InternetCafeIdle.Numbers;
using UnityEngine.InputSystem;
using Xunit;

namespace InternetCafeIdle.Tests
{
    /// <summary>CORE, FLAW, HELL and PARTWAY as the licences panel opens them through
    /// LicenceGameHost and Shooter98GameHostGlue.</summary>
    [Collection("Engine")]
    public class Shooter98HostTests
    {
        private LicenceGameLaunch launch;
        private Shooter98GameView view;

        /// <summary>
        /// Reads view.Game on every use, so it sees whatever game the view holds at that moment.
        /// </summary>
        private Shooter98Game Game => view.Game;

        /// <summary>Edition 1 is the shareware, 2 the full game; leaves the title showing.</summary>
        private void OpenShooter(string titleKey, int edition)
        {
            launch = LicenceGameLaunch.StartCafe();
            for (int i = 0; i < edition; i++)
            {
                launch.BuyEdition(titleKey);
            }

            Assert.True(launch.Open(titleKey));
            view = launch.Game<Shooter98GameView>();
            // Game<T> casts with "as", so this fails at once if the host opened something other
            // than a Shooter98GameView.
            Assert.NotNull(view);
            // A single Enter after opening brings up the title screen.
            LicenceGameLaunch.Tap(Key.Enter);
            Assert.Equal(Shooter98GameScreen.Title, Game.Screen);
        }

        /// <summary>Confirms through the menu, the first-time controls card and the briefing.</summary>
        private void StartPlay()
        {
            // The number of Enters depends on which screens appear: menu, first-time controls
            // card, briefing. The loop confirms up to 40 times, waiting 20 frames after each, and
            // stops as soon as Play shows.
            for (int i = 0; i < 40 && Game.Screen != Shooter98GameScreen.Play; i++)
            {
                LicenceGameLaunch.Tap(Key.Enter);
                LicenceGameLaunch.Frames(20);
            }

            Assert.Equal(Shooter98GameScreen.Play, Game.Screen);
        }

        /// <summary>Walks for a while, then brings the level down the way its mission asks: the
        /// final target killed by the player, then the player on the exit (CORE ends when its
        /// chamber falls).</summary>
        private void PlayToLevelEnd()
        {
            // Holds W for 60 frames, 2 s, before forcing the level's end.
            Keyboard.current.SetKey(Key.W, true);
            LicenceGameLaunch.Frames(60);
            Keyboard.current.SetKey(Key.W, false);
            Shooter98Sim sim = Game.World.Sim;
            Shooter98Actor player = Game.World.Player;
            // Every active, live actor whose kind is flagged FinalTarget has its armour cleared
            // and then takes damage equal to its health, credited to the player's index. The death
            // test adds Armour * 4 to its damage, so armour otherwise takes part in a hit.
            foreach (Shooter98GameEnemyKind kind in Game.Def.Enemies)
            {
                foreach (Shooter98Actor a in sim.Actors)
                {
                    if (kind.FinalTarget && a.Active && a.Alive && a.Kind == kind.Kind)
                    {
                        a.Armour = 0;
                        sim.Damage(a, a.Health, player.Index);
                    }
                }
            }

            // Ten frames let the game react to the kills. If it has already left Play, as CORE
            // does when its chamber falls, the exit move below is skipped.
            LicenceGameLaunch.Frames(10);
            foreach (Shooter98Trigger t in sim.Triggers)
            {
                if (Game.Screen == Shooter98GameScreen.Play
                    && (t.A.Kind == Shooter98ActionKind.Exit || t.B.Kind == Shooter98ActionKind.Exit))
                {
                    // Moves the player to the centre of the exit trigger's first cell: X0 = 4 with
                    // CellSize 2 gives x = (4 + 0.5) * 2 = 9. The loop keeps going while Play
                    // shows, so the last Exit trigger in the list is where the player ends up.
                    player.X = (t.X0 + 0.5f) * sim.Level.CellSize;
                    player.Z = (t.Z0 + 0.5f) * sim.Level.CellSize;
                }
            }

            // Waits up to 400 frames for the level to register the exit.
            for (int i = 0; i < 400 && Game.Screen == Shooter98GameScreen.Play; i++)
            {
                LicenceGameLaunch.Frames(1);
            }

            Assert.Equal(Shooter98GameScreen.LevelEnd, Game.Screen);
        }

        /// <summary>Puts the player on open floor beside a cell, facing it (yaw 0 looks along +z);
        /// false when no side of it is open.</summary>
        private bool StandFacing(int cell, int[] own)
        {
            Shooter98Level level = Game.World.Sim.Level;
            Shooter98Actor player = Game.World.Player;
            // Cells are indexed row by row. With Width 32, cell 70 gives cx = 70 % 32 = 6 and cz =
            // 70 / 32 = 2.
            int cx = cell % level.Width, cz = cell / level.Width;
            int[] stepX = { 1, -1, 0, 0 }, stepZ = { 0, 0, 1, -1 };
            for (int d = 0; d < 4; d++)
            {
                // The standing cell is one step back from the target in direction d. It is skipped
                // if it is out of bounds, solid, or one of own's cells, so the player never stands
                // inside the door it faces.
                int fx = cx - stepX[d], fz = cz - stepZ[d];
                if (!level.InBounds(fx, fz) || level.IsSolid(fx, fz) || System.Array.IndexOf(own, fz * level.Width + fx) >= 0)
                {
                    continue;
                }

                player.X = (fx + 0.5f) * level.CellSize;
                player.Z = (fz + 0.5f) * level.CellSize;
                player.Y = level.FloorAt(player.X, player.Z);
                // Atan2(stepX, stepZ) turns the player toward the target. A step of (0, 1) along
                // +z gives yaw 0, and a step of (1, 0) gives π/2.
                player.Yaw = (float)System.Math.Atan2(stepX[d], stepZ[d]);
                return true;
            }

            return false;
        }

        [Theory]
        [InlineData("CORE")]
        [InlineData("FLAW")]
        [InlineData("HELL")]
        [InlineData("PARTWAY")]
        public void SharewareOpensForItsTitleKeyAndPlaysItsLevel(string titleKey)
        {
            OpenShooter(titleKey, 1);
            // One purchase opens the title with Options.Shareware set.
            Assert.True(Game.Options.Shareware);
            StartPlay();
            Shooter98Actor player = Game.World.Player;
            float x = player.X, z = player.Z;
            Keyboard.current.SetKey(Key.W, true);
            LicenceGameLaunch.Frames(20);
            Keyboard.current.SetKey(Key.W, false);
            // After 20 frames of W, |dx| + |dz| must exceed 0.5, and the renderer must have drawn
            // at least one cell.
            Assert.True(System.Math.Abs(player.X - x) + System.Math.Abs(player.Z - z) > 0.5f);
            Assert.True(Game.Renderer.CellsDrawn > 0);
        }

        [Theory]
        [InlineData("CORE")]
        [InlineData("FLAW")]
        [InlineData("HELL")]
        [InlineData("PARTWAY")]
        public void DifficultyPickedOnTheMenuIsTheOneTheLevelPlays(string titleKey)
        {
            OpenShooter(titleKey, 2);
            LicenceGameLaunch.Tap(Key.Enter);
            // The next difficulty index wraps: with three difficulties and current 2, next is 0.
            // Down reaches the difficulty row, Right steps it, and Up returns to the row StartPlay
            // confirms.
            int next = (Game.Difficulty + 1) % Game.Def.Difficulties.Length;
            LicenceGameLaunch.Tap(Key.DownArrow);
            LicenceGameLaunch.Tap(Key.RightArrow);
            LicenceGameLaunch.Tap(Key.UpArrow);
            StartPlay();
            // Assert.Same requires the world to hold the very object from Def.Difficulties, not an
            // equal one.
            Assert.Same(Game.Def.Difficulties[next], Game.World.Difficulty);
        }

        [Theory]
        [InlineData("CORE")]
        [InlineData("FLAW")]
        [InlineData("HELL")]
        [InlineData("PARTWAY")]
        public void ControlsPageReturnsToTheMainMenu(string titleKey)
        {
            OpenShooter(titleKey, 2);
            LicenceGameLaunch.Tap(Key.Enter);
            // Two Downs from the menu's default row reach Controls.
            LicenceGameLaunch.Tap(Key.DownArrow);
            LicenceGameLaunch.Tap(Key.DownArrow);
            LicenceGameLaunch.Tap(Key.Enter);
            Assert.Equal(Shooter98GameScreen.Controls, Game.Screen);
            LicenceGameLaunch.Tap(Key.Enter);
            Assert.Equal(Shooter98GameScreen.Menu, Game.Screen);
        }

        [Theory]
        [InlineData("CORE")]
        [InlineData("FLAW")]
        [InlineData("HELL")]
        [InlineData("PARTWAY")]
        public void FireUsesTheWeaponInHand(string titleKey)
        {
            OpenShooter(titleKey, 2);
            StartPlay();
            Shooter98Actor player = Game.World.Player;
            // The cooldown is 0 on arrival, and three frames holding LeftCtrl fire the weapon.
            Assert.Equal(0, player.Cooldown);
            Keyboard.current.SetKey(Key.LeftCtrl, true);
            LicenceGameLaunch.Frames(3);
            Keyboard.current.SetKey(Key.LeftCtrl, false);
            // The weapon's refire wait runs only once it has been used.
            Assert.True(player.Cooldown > 0);
        }

        [Theory]
        [InlineData("CORE")]
        [InlineData("FLAW")]
        [InlineData("HELL")]
        [InlineData("PARTWAY")]
        public void WalkingOntoAKeyPicksItUp(string titleKey)
        {
            OpenShooter(titleKey, 2);
            StartPlay();
            Shooter98Actor player = Game.World.Player;
            float x = player.X, z = player.Z;
            Keyboard.current.SetKey(Key.W, true);
            LicenceGameLaunch.Frames(6);
            // After 6 frames of W, dx and dz give the walking direction. The key is placed 0.6
            // units ahead along that unit vector, and W stays held 10 more frames so the player
            // walks over it.
            float dx = player.X - x, dz = player.Z - z;
            float length = (float)System.Math.Sqrt(dx * dx + dz * dz);
            Assert.Equal(0, player.Keys & 1);
            // Adds the key with mask 1, the same bit that Keys & 1 tests before and after. The
            // returned slot is then checked to have gone inactive.
            int slot = Game.World.Sim.AddPickup(Shooter98PickupKind.Key, 1, 1,
                player.X + dx / length * 0.6f, player.Z + dz / length * 0.6f);
            LicenceGameLaunch.Frames(10);
            Keyboard.current.SetKey(Key.W, false);
            Assert.False(Game.World.Sim.Pickups[slot].Active);
            Assert.Equal(1, player.Keys & 1);
        }

        [Theory]
        [InlineData("CORE")]
        [InlineData("FLAW")]
        [InlineData("HELL")]
        [InlineData("PARTWAY")]
        public void UseOpensADoorOfTheLevel(string titleKey)
        {
            OpenShooter(titleKey, 2);
            StartPlay();
            Shooter98Sim sim = Game.World.Sim;
            Shooter98Actor player = Game.World.Player;
            Shooter98Mover door = null;
            foreach (Shooter98Mover m in sim.Movers)
            {
                // door == null short-circuits, so StandFacing runs only until the first
                // use-activated mover with an open side is found. StandFacing moves the player as
                // a side effect, and stopping there leaves the player facing that door.
                if (door == null && m != null && m.UseActivated && m.Cells.Length > 0 && StandFacing(m.Cells[0], m.Cells))
                {
                    door = m;
                }
            }

            Assert.NotNull(door);
            // A key with the door's whole mask is dropped on the player's own spot. Three frames
            // pick it up, and every bit of the mask must then be held.
            if (door.KeyMask != 0)
            {
                // A locked door (FLAW's only usable one) wants its key: picked up where the player stands.
                sim.AddPickup(Shooter98PickupKind.Key, 1, door.KeyMask, player.X, player.Z);
                LicenceGameLaunch.Frames(3);
                Assert.Equal(door.KeyMask, player.Keys & door.KeyMask);
            }

            // The door starts at home. After E and 10 frames it has moved off its home position.
            Assert.True(door.AtHome);
            LicenceGameLaunch.Tap(Key.E);
            LicenceGameLaunch.Frames(10);
            Assert.False(door.AtHome);
        }

        [Theory]
        [InlineData("CORE")]
        [InlineData("FLAW")]
        [InlineData("HELL")]
        [InlineData("PARTWAY")]
        public void UseThrowsASwitchOfTheLevel(string titleKey)
        {
            OpenShooter(titleKey, 2);
            StartPlay();
            Shooter98Switch lever = null;
            foreach (Shooter98Switch sw in Game.World.Sim.Switches)
            {
                // Same search, limited to switches that need no key (KeyMask 0). Only the switch's
                // own cell is excluded from standing, and the lever == null check keeps the player
                // at the first match.
                if (lever == null && sw != null && sw.KeyMask == 0 && StandFacing(sw.Cell, new[] { sw.Cell }))
                {
                    lever = sw;
                }
            }

            Assert.NotNull(lever);
            Assert.False(lever.Used);
            LicenceGameLaunch.Tap(Key.E);
            LicenceGameLaunch.Frames(2);
            Assert.True(lever.Used);
        }

        [Theory]
        [InlineData("CORE")]
        [InlineData("FLAW")]
        [InlineData("HELL")]
        [InlineData("PARTWAY")]
        public void DeathOffersARetryThatRestartsTheLevel(string titleKey)
        {
            OpenShooter(titleKey, 2);
            StartPlay();
            Shooter98Actor player = Game.World.Player;
            // Deals health plus four times armour from source -1: health 100 and armour 50 give
            // 300. The Death screen is then expected within 60 frames.
            Game.World.Sim.Damage(player, player.Health + player.Armour * 4, -1);
            LicenceGameLaunch.Frames(60);
            Assert.Equal(Shooter98GameScreen.Death, Game.Screen);
            LicenceGameLaunch.Frames(20);
            // After 20 frames on Death, Enter retries. Attempt becomes 1 and the player is alive
            // again in Play.
            LicenceGameLaunch.Tap(Key.Enter);
            Assert.Equal(Shooter98GameScreen.Play, Game.Screen);
            Assert.Equal(1, Game.Attempt);
            Assert.True(Game.World.Player.Alive);
        }

        [Theory]
        [InlineData("CORE")]
        [InlineData("FLAW")]
        [InlineData("HELL")]
        [InlineData("PARTWAY")]
        public void LevelPlayedToItsEndPaysThePrize(string titleKey)
        {
            OpenShooter(titleKey, 2);
            StartPlay();
            BigDouble before = launch.Context.Wallet.CurrentMoney;
            PlayToLevelEnd();
            Assert.True(Game.LastRun.Completed);
            Assert.True(launch.Context.Wallet.CurrentMoney > before);
            Assert.True(launch.Context.LicenceGamePrizes.GetCooldownRemainingSeconds(Game.Def.PrizeKey) > 0d);
        }

        [Fact]
        public void SharewareEndsOnItsPitchAndClosesTheGame()
        {
            OpenShooter("HELL", 1);
            StartPlay();
            PlayToLevelEnd();
            // Sixty frames after LevelEnd, Enter leads the shareware to its Shareware screen. Two
            // frames let its text appear, then the loop looks for any text item key ending
            // ".shareware.pitch".
            LicenceGameLaunch.Frames(60);
            LicenceGameLaunch.Tap(Key.Enter);
            Assert.Equal(Shooter98GameScreen.Shareware, Game.Screen);
            LicenceGameLaunch.Frames(2);
            bool pitch = false;
            for (int i = 0; i < Game.Text.Count; i++)
            {
                pitch |= Game.Text.Items[i].Key != null && Game.Text.Items[i].Key.EndsWith(".shareware.pitch");
            }

            Assert.True(pitch);
            // Another Enter on the pitch closes the host entirely.
            LicenceGameLaunch.Frames(60);
            LicenceGameLaunch.Tap(Key.Enter);
            Assert.False(launch.Host.IsOpen);
        }

        [Theory]
        [InlineData("CORE")]
        [InlineData("FLAW")]
        [InlineData("HELL")]
        [InlineData("PARTWAY")]
        public void PauseHoldsPlayUntilResumed(string titleKey)
        {
            OpenShooter(titleKey, 2);
            StartPlay();
            LicenceGameLaunch.Frames(10);
            // Escape reaches the game as the café routes it: through the host.
            Assert.True(launch.Host.TryHandleEscape());
            Assert.Equal(Shooter98GameScreen.Pause, Game.Screen);
            int tick = Game.World.Sim.Tick;
            LicenceGameLaunch.Frames(30);
            Assert.Equal(tick, Game.World.Sim.Tick);
            LicenceGameLaunch.Tap(Key.Enter);
            Assert.Equal(Shooter98GameScreen.Play, Game.Screen);
            LicenceGameLaunch.Frames(10);
            Assert.NotEqual(tick, Game.World.Sim.Tick);
        }

        [Theory]
        [InlineData("CORE")]
        [InlineData("FLAW")]
        [InlineData("HELL")]
        [InlineData("PARTWAY")]
        public void HidingTheLicencesPanelHoldsPlayUntilShownAgain(string titleKey)
        {
            OpenShooter(titleKey, 2);
            StartPlay();
            // Host.Pause freezes the sim tick and makes WantsKeyboard false. After Resume, one
            // Enter and 30 frames bring back Play with the tick moving again.
            launch.Host.Pause();
            Assert.False(launch.Host.WantsKeyboard);
            int tick = Game.World.Sim.Tick;
            LicenceGameLaunch.Frames(30);
            Assert.Equal(tick, Game.World.Sim.Tick);
            launch.Host.Resume();
            LicenceGameLaunch.Tap(Key.Enter);
            LicenceGameLaunch.Frames(30);
            Assert.Equal(Shooter98GameScreen.Play, Game.Screen);
            Assert.NotEqual(tick, Game.World.Sim.Tick);
        }

        [Theory]
        [InlineData("CORE")]
        [InlineData("FLAW")]
        [InlineData("HELL")]
        [InlineData("PARTWAY")]
        public void QuitFromPauseEndsTheRunEarlyWithoutAPrize(string titleKey)
        {
            OpenShooter(titleKey, 2);
            StartPlay();
            BigDouble before = launch.Context.Wallet.CurrentMoney;
            // After 60 frames of play, Escape pauses, and Up then Enter on the pause card quits to
            // Menu. The run is not Completed, the wallet is unchanged, and the prize cooldown
            // stays at 0.
            LicenceGameLaunch.Frames(60);
            Assert.True(launch.Host.TryHandleEscape());
            LicenceGameLaunch.Tap(Key.UpArrow);
            LicenceGameLaunch.Tap(Key.Enter);
            Assert.Equal(Shooter98GameScreen.Menu, Game.Screen);
            Assert.False(Game.LastRun.Completed);
            Assert.Equal(before, launch.Context.Wallet.CurrentMoney);
            Assert.Equal(0d, launch.Context.LicenceGamePrizes.GetCooldownRemainingSeconds(Game.Def.PrizeKey));
        }

        [Theory]
        [InlineData("CORE")]
        [InlineData("FLAW")]
        [InlineData("HELL")]
        [InlineData("PARTWAY")]
        public void QuitFromTheMainMenuClosesTheHostedGame(string titleKey)
        {
            OpenShooter(titleKey, 2);
            LicenceGameLaunch.Tap(Key.Enter);
            Assert.Equal(Shooter98GameScreen.Menu, Game.Screen);
            bool closed = false;
            // Records the host's Closed event so the test can check that closing raised it, not
            // just that IsOpen turned false.
            launch.Host.Closed += () => closed = true;
            // The first Escape moves the cursor to Quit, the second asks, Enter answers yes.
            Assert.True(launch.Host.TryHandleEscape());
            Assert.True(launch.Host.TryHandleEscape());
            Assert.True(launch.Host.IsOpen);
            LicenceGameLaunch.Tap(Key.Enter);
            Assert.True(closed);
            Assert.False(launch.Host.IsOpen);
        }

        [Theory]
        [InlineData("CORE", false)]
        [InlineData("CORE", true)]
        [InlineData("FLAW", false)]
        [InlineData("FLAW", true)]
        [InlineData("HELL", false)]
        [InlineData("HELL", true)]
        [InlineData("PARTWAY", false)]
        [InlineData("PARTWAY", true)]
        public void CheatCodesWorkOnlyOnceTheBookletIsUnlocked(string titleKey, bool unlocked)
        {
            OpenShooter(titleKey, 2);
            if (unlocked)
            {
                // Completes research up to CheatBooklet on the café context, the real unlock path,
                // before play starts.
                GameStart.ResearchThrough(launch.Context, "CheatBooklet");
            }

            StartPlay();
            // Codes for cheats A and B come from the title's own Codes table, so one test serves
            // all four titles.
            Keyboard.current.TypeText(Game.Cheats.Codes.Code(LicenceCheat.A));
            LicenceGameLaunch.Frames(2);
            Keyboard.current.TypeText(Game.Cheats.Codes.Code(LicenceCheat.B));
            LicenceGameLaunch.Frames(2);
            Assert.Equal(unlocked, Game.Cheats.AOn);
            Assert.Equal(unlocked, Game.Cheats.BOn);
            Shooter98Actor player = Game.World.Player;
            // When unlocked, NoDamageActor is the player's index, and a 10-point hit leaves health
            // unchanged.
            Assert.Equal(unlocked, Game.World.Sim.NoDamageActor == player.Index);
            int health = player.Health;
            Game.World.Sim.Damage(player, 10, -1);
            Assert.Equal(unlocked, player.Health == health);
            // The full arsenal: every weapon of the loadout in hand, every ammo type at its cap.
            bool all = true;
            foreach (Shooter98GameWeaponSlot weapon in Game.Def.Loadout)
            {
                // WeaponsOwned is a bit mask in which weapon w is owned when bit 1 << w is set;
                // for example, weapon 3 needs bit 8.
                all &= (player.WeaponsOwned & (1 << weapon.Weapon)) != 0;
            }

            int[] caps = Game.World.Sim.AmmoCap;
            for (int i = 0; i < caps.Length; i++)
            {
                // Ammo types with a cap of 0 or less are skipped, and every other type must be
                // exactly at its cap.
                all &= caps[i] <= 0 || player.Ammo[i] == caps[i];
            }

            Assert.Equal(unlocked, all);
        }
    }
}
