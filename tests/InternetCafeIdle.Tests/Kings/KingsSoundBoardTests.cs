/*
 * Drives KingsSoundBoard against a fake two-voice output that logs each Play, Stop, Pause and
 * UnPause as text, so a test can compare the exact call sequence. Clip lengths and the clock are
 * injected: every clip gets the same length, and the board reads time from a field the test moves
 * by hand. Tests cover the clip chosen for each refused order, which voice is taken when both are
 * busy, pausing, zero-length clips and the end-of-match stinger.
 */
using System;
using System.Collections.Generic;
using InternetCafeIdle;
using Xunit;

namespace InternetCafeIdle.Tests
{
    /// <summary>The KINGS sound board over a recording voice pool.</summary>
    public class KingsSoundBoardTests
    {
        private sealed class Voices : ISpaceRtsVoiceOutput
        {
            public readonly List<string> Log = new List<string>();
            public int VoiceCount => 2;
            /// <summary>
            /// Records only the voice index and clip name, dropping volume and pitch, so assertions
            /// depend on routing alone.
            /// </summary>
            public void Play(int voice, int clip, float volume, float pitch) { Log.Add(voice + ":" + KingsSoundBoard.ClipNames[clip]); }
            public void Stop(int voice) { Log.Add("stop " + voice); }
            public void Pause(int voice) { Log.Add("pause " + voice); }
            public void UnPause(int voice) { Log.Add("unpause " + voice); }
            public void Release() { }
        }

        private float now;
        private readonly Voices voices = new Voices();

        private KingsSoundBoard Board(float length = 1f)
        {
            var lengths = new float[KingsSoundBoard.ClipNames.Length];
            for (int i = 0; i < lengths.Length; i++) lengths[i] = length;
            // The lambda reads the field each time it is called, so later assignments to now move
            // the board's clock.
            return new KingsSoundBoard(voices, lengths, () => now);
        }

        [Theory]
        [InlineData(KingsCommandResult.NotEnoughCrystals, "kings_sfx_error_gold")]
        [InlineData(KingsCommandResult.NotEnoughWood, "kings_sfx_error_wood")]
        [InlineData(KingsCommandResult.SupplyCapped, "kings_sfx_error_housing")]
        [InlineData(KingsCommandResult.Blocked, "kings_sfx_error")]
        public void ARefusedOrderSaysWhy(KingsCommandResult result, string clip)
        {
            Board().OrderRejected(result);

            Assert.Equal(new[] { "0:" + clip }, voices.Log);
        }

        [Fact]
        public void ABusyPoolCutsOffTheSoundNearestItsEnd()
        {
            KingsSoundBoard board = Board();
            board.MenuMove();
            now = 0.5f;
            board.MenuConfirm();
            // Both voices are busy at 0.7: voice 0 ends at 1.0 and voice 1 at 1.5, so MenuBack
            // takes voice 0; by time 2 both have ended and UiClick lands on voice 0 again.
            now = 0.7f;
            board.MenuBack();
            now = 2f;
            board.UiClick();

            Assert.Equal(new[] { "0:kings_sfx_menu_move", "1:kings_sfx_menu_confirm", "0:kings_sfx_menu_back",
                "0:kings_sfx_ui_click" }, voices.Log);
        }

        [Fact]
        public void PausedBoardsPlayNothingAndClipsWithoutLengthStaySilent()
        {
            KingsSoundBoard board = Board();
            board.SetPaused(true);
            board.UiClick();
            board.SetPaused(false);
            // A second board whose clips all have length 0; its UiClick adds nothing to the log.
            Board(0f).UiClick();

            // The click made while paused never reaches the log, only the pause and unpause of
            // both voices.
            Assert.Equal(new[] { "pause 0", "pause 1", "unpause 0", "unpause 1" }, voices.Log);
        }

        [Theory]
        [InlineData(0, false, "0:kings_sfx_defeat")]
        [InlineData(1, false, "0:kings_sfx_victory")]
        [InlineData(0, true, null)]
        public void TheMatchEndsOnTheHearersStingerUnlessTheWorldIsHeld(int hearer, bool worldPaused, string clip)
        {
            var sim = new KingsSim(KingsMaps.ByIndex(0), 3, KingsFaction.Vessmark, KingsFaction.Harrowmoor);
            KingsSoundBoard board = Board();
            board.SetWorldPaused(worldPaused);
            // Player 0 surrenders, so after one tick the match is over with player 0 beaten:
            // hearer 0 gets the defeat stinger and hearer 1 the victory stinger.
            sim.Issue(KingsSimCommand.Make(SpaceRtsSimCommandKind.Surrender, 0, new int[0], 0));
            sim.Tick();

            board.AfterTick(sim, hearer);

            Assert.True(sim.MatchOver);
            // With the world paused the expected log is empty.
            Assert.Equal(clip == null ? new string[0] : new[] { clip }, voices.Log);
        }
    }
}
