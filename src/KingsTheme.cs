/*
 * Holds the KINGS look and sound settings as a ScriptableObject asset loaded from Resources. These
 * are two TMP fonts, the mixer group and volume scale for effects, and the effect clips that
 * KingsSoundVoices matches to its slots by clip name.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Audio;

namespace InternetCafeIdle
{
    [CreateAssetMenu(fileName = "KingsTheme", menuName = "Internet Cafe Idle/KINGS/Theme")]
    public sealed class KingsTheme : ScriptableObject
    {
        public const string ResourcePath = "InternetCafeIdle/KingsTheme";

        [Header("Fonts")]
        [SerializeField, Tooltip("Wide pixel font for headings and menu entries. Must be a localization base font so every language has glyphs.")]
        private TMP_FontAsset titleFont;
        [SerializeField, Tooltip("Pixel font for body text, messages and hints. Must be a localization base font.")]
        private TMP_FontAsset bodyFont;

        [Header("Audio Routing")]
        [SerializeField, Tooltip("SFX group of MIX_Main, so the player's sound volume applies to every game sound.")]
        private AudioMixerGroup sfxGroup;
        /// <summary>
        /// KingsSoundVoices.Play multiplies each requested volume by this scale before clamping to
        /// 0..1, so a request of 0.5 at 0.8 plays at 0.4.
        /// </summary>
        [SerializeField, Range(0f, 1f), Tooltip("Volume scale for game one-shots (weapons, explosions, acknowledgements, alerts).")]
        private float effectsVolume = 0.8f;

        [Header("Sound Clips")]
        [SerializeField, Tooltip("KINGS sound effects from Audio/Kings (kings_sfx_*.wav). Matched by file name when the game opens, so the order does not matter; missing clips stay silent. Filled by the theme builder.")]
        private AudioClip[] sfxClips = new AudioClip[0];

        /// <summary>
        /// Each font getter falls back to the other font, so one assigned font serves both roles.
        /// Both return null only when neither is set.
        /// </summary>
        public TMP_FontAsset TitleFont { get { return titleFont != null ? titleFont : bodyFont; } }
        public TMP_FontAsset BodyFont { get { return bodyFont != null ? bodyFont : titleFont; } }
        public AudioMixerGroup SfxGroup { get { return sfxGroup; } }
        public float EffectsVolume { get { return effectsVolume; } }
        public AudioClip[] SfxClips { get { return sfxClips; } }

        /// <summary>
        /// Resources.Load looks the asset up by ResourcePath under a Resources folder and returns
        /// null when none is found. KingsSoundVoices accepts a null theme.
        /// </summary>
        public static KingsTheme Load()
        {
            return Resources.Load<KingsTheme>(ResourcePath);
        }
    }
}
