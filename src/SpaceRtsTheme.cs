/*
 * Asset holding the GLXY fonts, the mixer group and volume scale for effects, and the effect
 * clips. It is loaded from Resources at ResourcePath.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;

namespace InternetCafeIdle
{
    [CreateAssetMenu(
        fileName = "SpaceRtsTheme",
        menuName = "Internet Cafe Idle/GLXY/Theme")]
    public sealed class SpaceRtsTheme : ScriptableObject
    {
        public const string ResourcePath = "InternetCafeIdle/SpaceRtsTheme";

        [Header("Fonts")]
        [SerializeField]
        [Tooltip("Wide pixel font for headings and menu entries. Must be a localization base font so every language has glyphs.")]
        private TMP_FontAsset titleFont;

        [SerializeField]
        [Tooltip("Pixel font for body text, messages and hints. Must be a localization base font.")]
        private TMP_FontAsset bodyFont;

        [Header("Audio Routing")]
        [SerializeField]
        [Tooltip("SFX group of MIX_Main, so the player's sound volume applies to every game sound.")]
        private AudioMixerGroup sfxGroup;

        [SerializeField]
        [Range(0f, 1f)]
        [Tooltip("Volume scale for game one-shots (weapons, explosions, acknowledgements, alerts).")]
        private float effectsVolume = 0.8f;

        [Header("Sound Clips")]
        [SerializeField]
        [Tooltip("GLXY sound effects from Audio/SpaceRts (glxy_sfx_*.wav). Matched by file name when the game opens, so the order does not matter; missing clips stay silent. Filled by the theme builder.")]
        private AudioClip[] sfxClips = new AudioClip[0];

        /// <summary>
        /// Each font falls back to the other, so setting one is enough. Both are null only if
        /// neither is set.
        /// </summary>
        public TMP_FontAsset TitleFont { get { return titleFont != null ? titleFont : bodyFont; } }
        public TMP_FontAsset BodyFont { get { return bodyFont != null ? bodyFont : titleFont; } }
        public AudioMixerGroup SfxGroup { get { return sfxGroup; } }
        public float EffectsVolume { get { return effectsVolume; } }
        public AudioClip[] SfxClips { get { return sfxClips; } }

        public static SpaceRtsTheme Load()
        {
            // Resources.Load returns null when no asset exists at the path, so callers must allow
            // a null theme, as SpaceRtsSoundVoices does.
            return Resources.Load<SpaceRtsTheme>(ResourcePath);
        }
    }
}
