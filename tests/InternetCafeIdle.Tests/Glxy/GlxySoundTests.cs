/*
 * Loads the GLXY theme into a SpaceRtsSoundVoices pool under a new GameObject and checks that
 * every clip the board names was found. The board then plays a menu cue and, after a surrendered
 * match, a victory stinger on the pool's AudioSources.
 */
using System.IO;
using InternetCafeIdle;
using UnityEngine;
using Xunit;

namespace InternetCafeIdle.Tests
{
    /// <summary>GLXY's sounds: the theme's clips found by name, and the board's cues on the voice pool.</summary>
    [Collection("Engine")]
    public class GlxySoundTests
    {
        public GlxySoundTests()
        {
            // Each test resets StandInPlayer to its own random folder under the temp path.
            StandInPlayer.Reset(Path.Combine(Path.GetTempPath(), "glxy-sound-" + Path.GetRandomFileName()));
        }

        [Fact]
        public void TheThemeCarriesEveryClipAndTheBoardPlaysMenuAndTickCuesOnItsVoices()
        {
            var holder = new GameObject("GlxyAudio");
            var voices = new SpaceRtsSoundVoices(holder.transform, SpaceRtsTheme.Load());
            Assert.Equal(SpaceRtsSoundBoard.ClipNames.Length, voices.ClipsFound);
            var board = new SpaceRtsSoundBoard(voices, voices.Lengths, () => Time.unscaledTime);
            // The board plays on AudioSource children of the holder, so later asserts read clip
            // names from these sources.
            AudioSource[] sources = holder.GetComponentsInChildren<AudioSource>();

            board.MenuMove();
            Assert.Equal("glxy_sfx_menu_move", sources[0].clip.name);

            var sim = new SpaceRtsSim(SpaceRtsMaps.ByIndex(0), 3, SpaceRtsFaction.Thalassin, SpaceRtsFaction.Veiled);
            // Player 1 surrenders, which leaves player 0, the viewer passed to AfterTick, as the
            // winner.
            sim.Issue(SpaceRtsSimCommand.Make(SpaceRtsSimCommandKind.Surrender, 1, null, 0));
            sim.Tick();
            board.AfterTick(sim, 0);

            Assert.Contains(sources, s => s.clip != null && s.clip.name == "glxy_sfx_stinger_victory");
        }
    }
}
