/*
 * Drives RpmKeys from the live Keyboard.current. Each Poll samples the keyboard. WasPressed
 * reports a key only on the poll where it goes down, while IsHeld stays true for as long as the
 * key is down, and one physical key can answer several RpmKey values. Reset marks keys that are
 * already down so they give no press edge. The constructor resets StandInPlayer into a fresh temp
 * folder before every test.
 */
using System.IO;
using InternetCafeIdle;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace InternetCafeIdle.Tests
{
    /// <summary>The race's key reader over the live keyboard: shared keys, edges, and layers opening over held keys.</summary>
    [Collection("Engine")]
    public class RpmKeysTests
    {
        public RpmKeysTests()
        {
            StandInPlayer.Reset(Path.Combine(Path.GetTempPath(), "rpm-keys-" + Path.GetRandomFileName()));
        }

        [Fact]
        public void SpaceConfirmsAndFiresNitroOnceThenHolds()
        {
            var keys = new RpmKeys();
            Keyboard.current.SetKey(Key.Space, true);
            Keyboard.current.SetKey(Key.W, true);
            keys.Poll();
            Assert.True(keys.WasPressed(RpmKey.Confirm) && keys.WasPressed(RpmKey.Nitro));
            Assert.True(keys.IsHeld(RpmKey.Accelerate) && keys.IsHeld(RpmKey.Up));
            Assert.False(keys.IsHeld(RpmKey.Brake));

            // No key changed since the last poll, so Nitro is held but is no longer a fresh press.
            keys.Poll();
            Assert.False(keys.WasPressed(RpmKey.Nitro));
            Assert.True(keys.IsHeld(RpmKey.Nitro));
        }

        [Fact]
        public void ResetSwallowsKeysAlreadyDown()
        {
            var keys = new RpmKeys();
            Keyboard.current.SetKey(Key.Escape, true);
            keys.Reset();
            keys.Poll();
            Assert.False(keys.EscapePressed);
            Assert.True(keys.IsHeld(RpmKey.Back));
        }
    }
}
