using System.IO;
using InternetCafeIdle;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace InternetCafeIdle.Tests
{
    /// <summary>The game's key reader over the live keyboard: letters through the layout, edges and repeat.</summary>
    [Collection("Engine")]
    public class Dunk98KeysTests
    {
        public Dunk98KeysTests()
        {
            StandInPlayer.Reset(Path.Combine(Path.GetTempPath(), "dunk98-keys-" + Path.GetRandomFileName()));
        }

        [Fact]
        public void LettersMapToTheMatchButtons()
        {
            var keys = new Dunk98Keys();
            Keyboard.current.SetKey(Key.S, true);
            Keyboard.current.SetKey(Key.RightArrow, true);
            Keyboard.current.SetKey(Key.LeftShift, true);
            keys.Poll(0.016f);

            Dunk98Input input = keys.MatchInput();

            Assert.True(input.Shoot && input.Jump && input.Turbo);
            Assert.False(input.Pass || input.Steal);
            Assert.Equal(1f, input.MoveX);
            Assert.Equal(0f, input.MoveZ);
        }

        [Fact]
        public void HeldArrowRepeatsAfterTheDelayButOtherKeysFireOnce()
        {
            var keys = new Dunk98Keys();
            Keyboard.current.SetKey(Key.DownArrow, true);
            Keyboard.current.SetKey(Key.Enter, true);
            keys.Poll(0.1f);
            Assert.True(keys.WasPressed(Dunk98Key.Down | Dunk98Key.Enter));

            int repeats = 0;
            bool enterAgain = false;
            for (int i = 0; i < 6; i++)
            {
                keys.Poll(0.1f);
                repeats += keys.WasPressedOrRepeated(Dunk98Key.Down) ? 1 : 0;
                enterAgain |= keys.WasPressedOrRepeated(Dunk98Key.Enter);
            }

            // 0.6 s held: the first repeat at 0.38 s, then every 0.11 s, one per poll at most.
            Assert.Equal(3, repeats);
            Assert.False(enterAgain);
        }

        [Fact]
        public void ResetTakesHeldKeysAsBaseline()
        {
            var keys = new Dunk98Keys();
            Keyboard.current.SetKey(Key.Escape, true);
            keys.Reset();
            keys.Poll(0.016f);
            Assert.False(keys.WasPressed(Dunk98Key.Escape));
            Assert.True(keys.IsHeld(Dunk98Key.Escape));
        }
    }
}
