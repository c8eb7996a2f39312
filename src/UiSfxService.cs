using System.Collections.Generic;
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// Plays UI-only sound effects through a dedicated AudioSource.
    /// Supports a global default click sound plus per-button overrides.
    /// </summary>
    public sealed partial class UiSfxService : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("AudioSource used to play UI SFX. Leave empty to use an AudioSource on this GameObject.")]
        private AudioSource audioSource;

        [SerializeField]
        [Tooltip("Default click sound used when a button has no override SFX.")]
        private AudioClip defaultButtonClickClip;

        [SerializeField]
        [Tooltip("When enabled, default button clicks choose a random clip from Default Button Click Clips.")]
        private bool useRandomDefaultButtonClickClips;

        [SerializeField]
        [Tooltip("Random default click sounds used when Use Random Default Button Click Clips is enabled.")]
        private List<AudioClip> defaultButtonClickClips = new List<AudioClip>();

        [SerializeField]
        [Range(0f, 1f)]
        [Tooltip("Volume applied to button click SFX.")]
        private float buttonClickVolume = 1f;

        [SerializeField]
        [Tooltip("Default hover sound used when a button has no override SFX.")]
        private AudioClip defaultButtonHoverClip;

        [SerializeField]
        [Tooltip("When enabled, default button hovers choose a random clip from Default Button Hover Clips.")]
        private bool useRandomDefaultButtonHoverClips;

        [SerializeField]
        [Tooltip("Random default hover sounds used when Use Random Default Button Hover Clips is enabled.")]
        private List<AudioClip> defaultButtonHoverClips = new List<AudioClip>();

        [SerializeField]
        [Range(0f, 1f)]
        [Tooltip("Volume applied to button hover SFX.")]
        private float buttonHoverVolume = 0.45f;

        private bool warnedMissingAudioSource;

        /// <summary>
        /// The active UI SFX service instance.
        /// </summary>
        public static UiSfxService Instance { get; private set; }

        private void Awake()
        {
            // A later duplicate leaves Instance untouched and skips resolving its source here.
            if (Instance != null && Instance != this)
            {
                Debug.LogWarning("Duplicate UiSfxService detected. The first active service will keep handling UI SFX.", this);
                return;
            }

            Instance = this;
            ResolveAudioSource();
        }

        private void OnEnable()
        {
            // Claims the empty slot, for example when this object is re-enabled after the previous
            // instance was destroyed.
            if (Instance == null)
            {
                Instance = this;
            }

            ResolveAudioSource();
            StartupAudioGate.BootIsolationChanged += HandleBootIsolationChanged;
            // Applies the current gate state at once, since the event only fires on changes.
            HandleBootIsolationChanged(StartupAudioGate.AllowsOnlyBootAndAmbience);
        }

        private void OnDisable()
        {
            StartupAudioGate.BootIsolationChanged -= HandleBootIsolationChanged;
        }

        private void OnDestroy()
        {
            StartupAudioGate.BootIsolationChanged -= HandleBootIsolationChanged;

            // Clear only our own registration, so destroying a duplicate leaves the active service
            // in place.
            if (Instance == this)
            {
                Instance = null;
            }
        }

        /// <summary>
        /// Plays a click sound, using the provided clip when available or the default click otherwise.
        /// </summary>
        /// <param name="overrideClip">Optional clip for a specific button.</param>
        public void PlayButtonClick(AudioClip overrideClip = null)
        {
            // Uses the base volume as is; the Range attribute keeps it within 0..1 in the
            // Inspector.
            PlayButtonClickInternal(overrideClip, buttonClickVolume);
        }

        /// <summary>
        /// Plays a click sound with an additional per-button volume scale.
        /// </summary>
        /// <param name="overrideClip">Optional clip for a specific button.</param>
        /// <param name="volumeScale">Per-button volume scale before global UI SFX volume.</param>
        public void PlayButtonClick(AudioClip overrideClip, float volumeScale)
        {
            // Negative scales count as 0 and the product is capped at 1. Base 0.8 with scale 1.5
            // gives 1.2, which plays at 1.
            PlayButtonClickInternal(overrideClip, Mathf.Clamp01(buttonClickVolume * Mathf.Max(0f, volumeScale)));
        }

        /// <summary>
        /// Plays a hover sound, using the provided clip when available or the default hover otherwise.
        /// </summary>
        /// <param name="overrideClip">Optional clip for a specific button.</param>
        public void PlayButtonHover(AudioClip overrideClip = null)
        {
            PlayButtonHoverInternal(overrideClip, buttonHoverVolume);
        }

        /// <summary>
        /// Plays a hover sound with an additional per-button volume scale.
        /// </summary>
        /// <param name="overrideClip">Optional clip for a specific button.</param>
        /// <param name="volumeScale">Per-button volume scale before global UI SFX volume.</param>
        public void PlayButtonHover(AudioClip overrideClip, float volumeScale)
        {
            PlayButtonHoverInternal(overrideClip, Mathf.Clamp01(buttonHoverVolume * Mathf.Max(0f, volumeScale)));
        }

        /// <summary>
        /// Gets the current default click clip source settings.
        /// </summary>
        /// <returns>Default click clip, random clip list, random mode flag, and base volume.</returns>
        public DefaultSfxSettings GetDefaultButtonClickSettings()
        {
            return new DefaultSfxSettings(
                defaultButtonClickClip,
                useRandomDefaultButtonClickClips,
                defaultButtonClickClips,
                buttonClickVolume);
        }

        /// <summary>
        /// Gets the current default hover clip source settings.
        /// </summary>
        /// <returns>Default hover clip, random clip list, random mode flag, and base volume.</returns>
        public DefaultSfxSettings GetDefaultButtonHoverSettings()
        {
            return new DefaultSfxSettings(
                defaultButtonHoverClip,
                useRandomDefaultButtonHoverClips,
                defaultButtonHoverClips,
                buttonHoverVolume);
        }

        private void PlayButtonClickInternal(AudioClip overrideClip, float volume)
        {
            // While only boot and ambience audio is allowed, UI sounds are dropped, not queued.
            if (StartupAudioGate.AllowsOnlyBootAndAmbience)
            {
                return;
            }

            // An override always wins. The default can be null, for example in random mode with no
            // usable clips, and then nothing plays.
            var clip = overrideClip != null ? overrideClip : GetDefaultButtonClickClip();
            if (clip == null || !ResolveAudioSource())
            {
                return;
            }

            // PlayOneShot lets rapid clicks overlap instead of cutting each other off.
            audioSource.PlayOneShot(clip, volume);
        }

        private void PlayButtonHoverInternal(AudioClip overrideClip, float volume)
        {
            if (StartupAudioGate.AllowsOnlyBootAndAmbience)
            {
                return;
            }

            var clip = overrideClip != null ? overrideClip : GetDefaultButtonHoverClip();
            if (clip == null || !ResolveAudioSource())
            {
                return;
            }

            audioSource.PlayOneShot(clip, volume);
        }

        private void HandleBootIsolationChanged(bool isActive)
        {
            if (isActive && audioSource != null)
            {
                // Cuts off any UI sound still playing when isolation begins.
                audioSource.Stop();
            }
        }

        private AudioClip GetDefaultButtonClickClip()
        {
            // In random mode the fixed clip is ignored, even when the list has no usable entries.
            if (!useRandomDefaultButtonClickClips)
            {
                return defaultButtonClickClip;
            }

            return GetRandomClip(defaultButtonClickClips);
        }

        private AudioClip GetDefaultButtonHoverClip()
        {
            if (!useRandomDefaultButtonHoverClips)
            {
                return defaultButtonHoverClip;
            }

            return GetRandomClip(defaultButtonHoverClips);
        }

        private bool ResolveAudioSource()
        {
            if (audioSource == null)
            {
                // Only this GameObject is searched and nothing is added. A missing source warns
                // once and keeps UI sounds silent.
                audioSource = GetComponent<AudioSource>();
            }

            if (audioSource == null && !warnedMissingAudioSource)
            {
                warnedMissingAudioSource = true;
                Debug.LogWarning("UiSfxService needs an AudioSource on the same GameObject to play UI SFX.", this);
            }

            return audioSource != null;
        }

        /// <summary>
        /// Picks uniformly among non-null entries, so gaps in the list do not skew the odds. A
        /// null, empty or all-null list gives null.
        /// </summary>
        private static AudioClip GetRandomClip(IReadOnlyList<AudioClip> clips)
        {
            if (clips == null || clips.Count == 0)
            {
                return null;
            }

            var validClipCount = 0;
            for (var i = 0; i < clips.Count; i++)
            {
                if (clips[i] != null)
                {
                    validClipCount++;
                }
            }

            if (validClipCount <= 0)
            {
                return null;
            }

            // The int overload excludes the upper bound. With [A, null, B] the count is 2, so the
            // index is 0 or 1, and 1 skips the null and returns B.
            var selectedIndex = Random.Range(0, validClipCount);
            for (var i = 0; i < clips.Count; i++)
            {
                var candidate = clips[i];
                if (candidate == null)
                {
                    continue;
                }

                if (selectedIndex == 0)
                {
                    return candidate;
                }

                selectedIndex--;
            }

            return null;
        }

        /// <summary>
        /// Immutable snapshot of default button sound data used by services.
        /// </summary>
        public readonly partial struct DefaultSfxSettings
        {
            /// <summary>
            /// Fixed default clip slot (used when not random).
            /// </summary>
            public AudioClip Clip { get; }

            /// <summary>
            /// Whether defaults should select from <see cref="RandomClips"/>.
            /// </summary>
            public bool UseRandomClips { get; }

            /// <summary>
            /// Random clip candidates (used only when <see cref="UseRandomClips"/> is true).
            /// </summary>
            public IReadOnlyList<AudioClip> RandomClips { get; }

            /// <summary>
            /// Base default volume (0..1).
            /// </summary>
            public float Volume { get; }
        }
    }
}
