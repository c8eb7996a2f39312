/*
 * Plays one looping clip on a single AudioSource while callers report through
 * SetDecodingLoopActive that decoding is active, raising the volume from zero to the target over
 * fadeSeconds of unscaled time. The StartupAudioGate boot-isolation flag blocks starting the loop,
 * and when the flag turns on it stops a loop that is already playing. At most one fade coroutine
 * runs at a time, tracked in fadeRoutine, and the stop path cancels it before silencing the
 * source. Enabling subscribes to the gate and checks its current state at once; disabling or
 * destroying unsubscribes and stops the loop.
 */
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// Plays a looping decoding SFX while the active research package is decoding.
    /// </summary>
    public sealed class ResearchDecodingLoopSfxPlayer : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("Looping SFX played while the Research panel is open and the active research package is decoding.")]
        private AudioClip decodingLoopClip;

        [SerializeField]
        [Range(0f, 1f)]
        [Tooltip("Target volume applied to the decoding loop.")]
        private float volume = 1f;

        [SerializeField]
        [Min(0f)]
        [Tooltip("Seconds used to fade in the decoding loop.")]
        private float fadeSeconds = 0.15f;

        [SerializeField]
        [Tooltip("Dedicated AudioSource used for the decoding loop. Leave empty to create one at runtime.")]
        private AudioSource audioSource;

        /// <summary>
        /// Handle of the running fade, or null; FadeVolume clears it when it finishes or loses its
        /// source, and StopFadeRoutine clears it when it cancels the fade.
        /// </summary>
        private Coroutine fadeRoutine;

        private void Awake()
        {
            // Gets or creates and configures the source early, before any play request arrives.
            ResolveAudioSource();
        }

        private void OnEnable()
        {
            StartupAudioGate.BootIsolationChanged += HandleBootIsolationChanged;
            // Applies the gate's current state immediately, because the event only reports later
            // changes.
            HandleBootIsolationChanged(StartupAudioGate.AllowsOnlyBootAndAmbience);
        }

        private void OnDisable()
        {
            StartupAudioGate.BootIsolationChanged -= HandleBootIsolationChanged;
            StopDecodingLoop();
        }

        private void OnDestroy()
        {
            StartupAudioGate.BootIsolationChanged -= HandleBootIsolationChanged;
            StopDecodingLoop();
        }

        private void OnValidate()
        {
            // Keeps inspector values within 0..1 for volume and at or above zero for fade time,
            // which PlayDecodingLoop and FadeVolume rely on.
            volume = Mathf.Clamp01(volume);
            fadeSeconds = Mathf.Max(0f, fadeSeconds);
        }

        /// <summary>
        /// Starts or stops the looping decode SFX to match the current decode state.
        /// </summary>
        /// <param name="active">True while the active research package is decoding.</param>
        public void SetDecodingLoopActive(bool active)
        {
            if (active)
            {
                PlayDecodingLoop();
                return;
            }

            StopDecodingLoop();
        }

        private void PlayDecodingLoop()
        {
            // Does nothing while the gate isolates boot audio, when no clip is assigned, or when
            // no source can be obtained.
            if (StartupAudioGate.AllowsOnlyBootAndAmbience || decodingLoopClip == null || !ResolveAudioSource())
            {
                return;
            }

            ConfigureAudioSource(audioSource);
            // Already looping this clip: it does not restart, so repeated calls keep playback
            // position, and it only resumes a fade when volume is below target and no fade is
            // running.
            if (audioSource.isPlaying && audioSource.clip == decodingLoopClip)
            {
                if (fadeRoutine == null && audioSource.volume < volume)
                {
                    fadeRoutine = StartCoroutine(FadeVolume(volume));
                }

                return;
            }

            StopFadeRoutine();
            audioSource.clip = decodingLoopClip;
            // With fadeSeconds at 0 the loop starts at full target volume; otherwise it starts
            // silent and FadeVolume raises it.
            audioSource.volume = fadeSeconds > 0f ? 0f : volume;
            audioSource.Play();

            if (fadeSeconds > 0f)
            {
                fadeRoutine = StartCoroutine(FadeVolume(volume));
            }
        }

        private void HandleBootIsolationChanged(bool isActive)
        {
            // Only the switch to isolation acts; when isolation ends the loop stays off until
            // SetDecodingLoopActive(true) is called again.
            if (isActive)
            {
                StopDecodingLoop();
            }
        }

        private void StopDecodingLoop()
        {
            StopFadeRoutine();
            if (audioSource == null)
            {
                return;
            }

            if (audioSource.isPlaying)
            {
                audioSource.Stop();
            }

            audioSource.volume = 0f;
        }

        private System.Collections.IEnumerator FadeVolume(float targetVolume)
        {
            var startVolume = audioSource != null ? audioSource.volume : 0f;
            var elapsedSeconds = 0f;
            // The small floor avoids dividing by zero; e.g. fadeSeconds 0.15 from 0 to 1 gives
            // about 0.33 after 0.05 unscaled seconds.
            var durationSeconds = Mathf.Max(0.0001f, fadeSeconds);

            while (elapsedSeconds < durationSeconds)
            {
                if (audioSource == null)
                {
                    fadeRoutine = null;
                    yield break;
                }

                // Unscaled time keeps the fade moving even when Time.timeScale is 0.
                elapsedSeconds += Time.unscaledDeltaTime;
                audioSource.volume = Mathf.Lerp(startVolume, targetVolume, Mathf.Clamp01(elapsedSeconds / durationSeconds));
                yield return null;
            }

            if (audioSource != null)
            {
                audioSource.volume = targetVolume;
            }

            fadeRoutine = null;
        }

        private bool ResolveAudioSource()
        {
            if (audioSource == null)
            {
                // A source added at runtime is kept in the field, so later calls reuse it.
                audioSource = gameObject.AddComponent<AudioSource>();
            }

            ConfigureAudioSource(audioSource);
            return audioSource != null;
        }

        private void StopFadeRoutine()
        {
            if (fadeRoutine == null)
            {
                return;
            }

            StopCoroutine(fadeRoutine);
            fadeRoutine = null;
        }

        private static void ConfigureAudioSource(AudioSource source)
        {
            if (source == null)
            {
                return;
            }

            source.loop = true;
            source.playOnAwake = false;
            source.spatialBlend = 0f;
        }
    }
}
