using System;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;

namespace InternetCafeIdle
{
    /// <summary>
    /// FatalFightTheme holds the FATAL FIGHT look and sound. It has a display
    /// font for titles and a body font for menus and text; each font falls back
    /// to the other when only one is assigned. It also holds the SFX mixer
    /// group, volume scales and sound clips. Load returns null when the asset is
    /// absent.
    /// </summary>
    [CreateAssetMenu(
        fileName = "FatalFightTheme",
        menuName = "Internet Cafe Idle/FATAL FIGHT/Theme")]
    public sealed class FatalFightTheme : ScriptableObject
    {
        /// <summary>Resources path: Assets/Resources/InternetCafeIdle/FatalFightTheme.asset.</summary>
        public const string ResourcePath = "InternetCafeIdle/FatalFightTheme";

        [Header("Fonts")]

        [SerializeField]
        [Tooltip("Display pixel font for titles, headings and big cards (ari-w9500-display SDF). Must be a localization base font so every language has glyphs.")]
        private TMP_FontAsset titleFont;

        [SerializeField]
        [Tooltip("Pixel font for menu items, body text and hints (ari-w9500 SDF). Must be a localization base font.")]
        private TMP_FontAsset bodyFont;

        [Header("Audio Routing")]

        [SerializeField]
        [Tooltip("SFX group of MIX_Main, so the player's sound volume applies to every game sound.")]
        private AudioMixerGroup sfxGroup;

        [SerializeField]
        [Range(0f, 1f)]
        [Tooltip("Volume scale for fight sounds (hits, blocks, swings, throws, round bell, gong).")]
        private float effectsVolume = 0.8f;

        [SerializeField]
        [Range(0f, 1f)]
        [Tooltip("Volume scale for menu blips, the pause cue and the prize coin.")]
        private float menuVolume = 0.6f;

        [Header("Sound Clips")]

        [SerializeField]
        [Tooltip("FATAL FIGHT sound effects from Audio/FatalFight (fatalfight_*.wav). Matched by file name when the game opens, so the order does not matter; missing clips stay silent. Filled by the theme builder.")]
        private AudioClip[] sfxClips = Array.Empty<AudioClip>();

        /// <summary>
        /// Returns null only when neither font is assigned.
        /// </summary>
        public TMP_FontAsset TitleFont => titleFont != null ? titleFont : bodyFont;

        public TMP_FontAsset BodyFont => bodyFont != null ? bodyFont : titleFont;

        public AudioMixerGroup SfxGroup => sfxGroup;

        public float EffectsVolume => effectsVolume;

        public float MenuVolume => menuVolume;

        public AudioClip[] SfxClips => sfxClips;

        /// <summary>
        /// Returns null when no asset exists at ResourcePath. FatalFightSoundBoard then stays
        /// silent and uses its default volume.
        /// </summary>
        public static FatalFightTheme Load()
        {
            return Resources.Load<FatalFightTheme>(ResourcePath);
        }
    }
}
