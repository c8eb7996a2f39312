/*
 * A ScriptableObject asset, loaded from Resources by Load, that supplies the RPM title and body
 * fonts, the mixer group its sounds route through, three volume scales and the raw list of sound
 * clips. The sound board reads SfxClips and matches them by name, and ClipNames lists the fourteen
 * names it looks for.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Audio;

namespace InternetCafeIdle
{
    /// <summary>Fonts, audio routing and sound clips used by the RPM surface.</summary>
    [CreateAssetMenu(fileName = "RpmTheme", menuName = "Internet Cafe Idle/RPM/Theme")]
    public sealed class RpmTheme : ScriptableObject
    {
        /// <summary>
        /// Path relative to a Resources folder; Load returns null when no asset is found there.
        /// </summary>
        public const string ResourcePath = "InternetCafeIdle/RpmTheme";

        [Header("Fonts")]
        [SerializeField]
        [Tooltip("Display pixel font for titles, headings and big signs (ari-w9500-display SDF). Must be a localization base font so every language has glyphs.")]
        private TMP_FontAsset titleFont;

        [SerializeField]
        [Tooltip("Pixel font for menu items, body text, hints and HUD words (ari-w9500 SDF). Must be a localization base font.")]
        private TMP_FontAsset bodyFont;

        /// <summary>
        /// Each font falls back to the other, so one assigned font serves both, and the result is
        /// null only when neither is set.
        /// </summary>
        public TMP_FontAsset TitleFont => titleFont != null ? titleFont : bodyFont;
        public TMP_FontAsset BodyFont => bodyFont != null ? bodyFont : titleFont;

        [Header("Audio Routing")]
        [SerializeField]
        [Tooltip("SFX group of MIX_Main, so the player's sound volume applies to every game sound.")]
        private AudioMixerGroup sfxGroup;

        [SerializeField]
        [Range(0f, 1f)]
        [Tooltip("Volume scale for race one-shots (bump, wall, shift, countdown beeps, go, lap, finish, result) and the skid / off-road loops.")]
        private float effectsVolume = 0.8f;

        [SerializeField]
        [Range(0f, 1f)]
        [Tooltip("Volume scale for menu blips.")]
        private float menuVolume = 0.6f;

        [SerializeField]
        [Range(0f, 1f)]
        [Tooltip("Volume of the engine loop (its pitch follows the revs).")]
        private float engineVolume = 0.5f;

        [Header("Sound Clips")]
        [SerializeField]
        [Tooltip("RPM sound clips from Audio/Rpm (rpm_*.wav: 11 one-shots and the engine, skid and off-road loops). Matched by file name when the game opens, so the order does not matter; missing clips stay silent. Filled by the theme builder.")]
        private AudioClip[] sfxClips = new AudioClip[0];

        public AudioMixerGroup SfxGroup => sfxGroup;

        public float EffectsVolume => effectsVolume;
        public float MenuVolume => menuVolume;
        public float EngineVolume => engineVolume;

        /// <summary>The clips as placed on the theme asset; unmatched entries are skipped at runtime.</summary>
        public AudioClip[] SfxClips => sfxClips;

        /// <summary>File names the sound board tries to match, in slot order followed by the three loops.</summary>
        public static string[] ClipNames()
        {
            // Fourteen names: eleven one-shot slots in RpmSound order, which must match the sound
            // board's clip indices, followed by the three loop names.
            var names = new string[14];
            for (int index = 0; index < 11; index++)
            {
                names[index] = RpmFeedback.FileName((RpmSound)index);
            }

            names[11] = "rpm_engine";
            names[12] = "rpm_skid";
            names[13] = "rpm_offroad";
            return names;
        }

        public static RpmTheme Load() => Resources.Load<RpmTheme>(ResourcePath);
    }
}
