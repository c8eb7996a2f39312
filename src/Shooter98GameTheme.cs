/*
 * Holds the fonts, mixer group, volume and sound clips for one Shooter98 title, and looks that
 * asset up by id from Resources. Load joins ResourcePath and the id to form the asset path. Each
 * font getter falls back to the other font when its own is unassigned.
 */
using UnityEngine;
using UnityEngine.Audio;
using TMPro;

namespace InternetCafeIdle
{
    /// <summary>
    /// Authored theme for the Shooter98 game frame, per title. One asset per definitionId, loaded from
    /// Resources/InternetCafeIdle/Shooter98Theme_{id}.
    /// </summary>
    [CreateAssetMenu(fileName = "Shooter98Theme_id", menuName = "Internet Cafe Idle/Shooter98/Theme")]
    public sealed class Shooter98GameTheme : ScriptableObject
    {
        /// <summary>
        /// Load appends the definition id to this prefix, so the id "abc" resolves to
        /// "InternetCafeIdle/Shooter98Theme_abc".
        /// </summary>
        public const string ResourcePath = "InternetCafeIdle/Shooter98Theme_";

        [Header("Fonts")]
        [Tooltip("Pixel font for headings (Large text). Must be a localization base font so every language has glyphs.")]
        [SerializeField] TMP_FontAsset titleFont;
        [Tooltip("Pixel font for menu rows, cards, messages (Small / Normal text). Must be a localization base font.")]
        [SerializeField] TMP_FontAsset bodyFont;

        [Header("Audio Routing")]
        [Tooltip("SFX group of MIX_Main, so the player's sound volume applies to every game sound.")]
        [SerializeField] AudioMixerGroup sfxGroup;
        [Tooltip("Volume scale for every game sound.")]
        [SerializeField, Range(0f, 1f)] float effectsVolume = 0.8f;

        [Header("Sound Clips")]
        [Tooltip("The pack's clips, matched by file name to the names in its Shooter98GameSoundTable / loadout / enemy rows (e.g. {id}_sfx_pistol). Order does not matter; a missing clip is silent.")]
        [SerializeField] AudioClip[] sfxClips = new AudioClip[0];

        /// <summary>
        /// Returns null only when neither font is assigned.
        /// </summary>
        public TMP_FontAsset TitleFont => titleFont != null ? titleFont : bodyFont;
        public TMP_FontAsset BodyFont => bodyFont != null ? bodyFont : titleFont;
        public AudioMixerGroup SfxGroup => sfxGroup;
        public float EffectsVolume => effectsVolume;
        public AudioClip[] SfxClips => sfxClips;

        public static Shooter98GameTheme Load(string definitionId)
        {
            // Resources.Load returns null when no theme asset exists at that path, so callers must
            // handle a missing theme.
            return Resources.Load<Shooter98GameTheme>(ResourcePath + definitionId);
        }
    }
}
