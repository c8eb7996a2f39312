/*
 * Plays a sound when the game's event bus reports a Packet Storm starting, and can fade it out
 * when the storm ends. The component follows InternetCafeGameRoot's runtime context.
 * BindToCurrentRuntime runs on enable and on Start, and RuntimeContextChanged rebinds later; each
 * time, the started and ended subscriptions move to the current context. The clip is picked by
 * whether the storm duration is nearer 7 or 12 seconds. A storm shorter than the clip plays only
 * the clip's tail, faded in, on a second AudioSource added at runtime with settings copied from
 * the configured one. While StartupAudioGate allows only boot and ambience, nothing starts and
 * anything playing is stopped.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Serialization;

namespace InternetCafeIdle
{
    /// <summary>
    /// Plays a one-shot SFX when Packet Storm starts. The clip is chosen from the
    /// storm's per-event roll (7 or 12 seconds), and stacked storms do not retrigger audio.
    /// </summary>
    public sealed class PacketStormSfxPlayer : MonoBehaviour
    {
        private const float PacketStorm7SecondDuration = 7f;
        private const float PacketStorm12SecondDuration = 12f;
        /// <summary>
        /// Length of the fade-out used when a storm ends with more of the clip still to play.
        /// </summary>
        private const float StormEndFadeSeconds = 0.25f;
        /// <summary>
        /// Slack in seconds with two uses: a storm within this of the clip length plays the whole
        /// clip, and a clip with this little left when the storm ends is allowed to finish.
        /// </summary>
        private const float StormClipOverrunToleranceSeconds = 0.5f;
        /// <summary>
        /// Length of the fade-in used when only the clip's tail is played.
        /// </summary>
        private const float StormTailFadeInSeconds = 0.1f;

        [SerializeField, Tooltip("AudioSource used to play Packet Storm SFX. Leave empty to use an AudioSource on this GameObject.")]
        private AudioSource audioSource;

        [SerializeField, Tooltip("SFX played once when a 7 second Packet Storm event starts.")]
        [FormerlySerializedAs("packetStorm5SecondSfx")]
        private AudioClip packetStorm7SecondSfx;

        [SerializeField, Tooltip("SFX played once when a 12 second Packet Storm event starts.")]
        [FormerlySerializedAs("packetStorm8SecondSfx")]
        private AudioClip packetStorm12SecondSfx;

        [SerializeField, Range(0f, 1f), Tooltip("Volume applied to Packet Storm SFX.")]
        private float packetStormSfxVolume = 1f;

        private InternetCafeGameRoot subscribedGameRoot = null;
        private InternetCafeGameContext context = null;
        private IDisposable packetStormStartedSubscription = null;
        private IDisposable packetStormEndedSubscription = null;
        private bool warnedMissingAudioSource = false;

        /// <summary>
        /// Dedicated source for storm playback, created on first use by ResolveStormAudioSource.
        /// Its clip, start time and volume change for each storm, while audioSource keeps its own
        /// settings.
        /// </summary>
        private AudioSource stormAudioSource = null;
        private Coroutine stormFadeRoutine = null;
        /// <summary>
        /// Unscaled time at which the current storm clip runs out; -1 when no clip is being
        /// tracked.
        /// </summary>
        private float stormClipEndUnscaledTime = -1f;
        /// <summary>
        /// Copied from audioSource's volume when the storm source is created; every fade returns
        /// the storm source to this volume.
        /// </summary>
        private float stormBaseVolume = 1f;
        /// <summary>
        /// Target volume of the tail fade-in: base volume times packetStormSfxVolume.
        /// </summary>
        private float stormPlayVolume = 1f;

        private void Awake()
        {
            ResolveAudioSource();
        }

        private void OnEnable()
        {
            StartupAudioGate.BootIsolationChanged += HandleBootIsolationChanged;
            // Applies the gate's current state at once, so sounds stop if isolation is already on
            // when the component is enabled.
            HandleBootIsolationChanged(StartupAudioGate.AllowsOnlyBootAndAmbience);
            // Binding also runs in Start; the equality check in Bind keeps the second call from
            // adding duplicate subscriptions.
            BindToCurrentRuntime();
        }

        private void Start()
        {
            BindToCurrentRuntime();
        }

        private void OnDisable()
        {
            StartupAudioGate.BootIsolationChanged -= HandleBootIsolationChanged;
            ClearContextSubscription();
            UnsubscribeFromRuntimeRoot();
            // Clearing the context means the next enable sees a different context in Bind and
            // subscribes afresh.
            context = null;
            StopStormFade();
        }

        private void OnDestroy()
        {
            StartupAudioGate.BootIsolationChanged -= HandleBootIsolationChanged;
            ClearContextSubscription();
            UnsubscribeFromRuntimeRoot();
        }

        private void OnValidate()
        {
            packetStormSfxVolume = Mathf.Clamp01(packetStormSfxVolume);
        }

        private void BindToCurrentRuntime()
        {
            SubscribeToRuntimeRoot();

            if (InternetCafeGameRoot.HasInstance &&
                InternetCafeGameRoot.Instance.HasContext &&
                InternetCafeGameRoot.TryGetContext(out InternetCafeGameContext runtimeContext))
            {
                Bind(runtimeContext);
                return;
            }

            // With no root instance or no context, Bind(null) drops any subscriptions to a
            // previous context.
            Bind(null);
        }

        private void SubscribeToRuntimeRoot()
        {
            InternetCafeGameRoot gameRoot = InternetCafeGameRoot.HasInstance ? InternetCafeGameRoot.Instance : null;
            // A resubscription happens only when the root instance changes, including to none.
            if (subscribedGameRoot == gameRoot)
            {
                return;
            }

            UnsubscribeFromRuntimeRoot();
            subscribedGameRoot = gameRoot;
            if (subscribedGameRoot != null)
            {
                subscribedGameRoot.RuntimeContextChanged += HandleRuntimeContextChanged;
            }
        }

        private void UnsubscribeFromRuntimeRoot()
        {
            if (subscribedGameRoot != null)
            {
                subscribedGameRoot.RuntimeContextChanged -= HandleRuntimeContextChanged;
            }

            subscribedGameRoot = null;
        }

        private void Bind(InternetCafeGameContext runtimeContext)
        {
            // For the same context, it resubscribes only if the subscriptions were cleared while
            // the context was kept.
            if (context == runtimeContext)
            {
                if (context != null && packetStormStartedSubscription == null)
                {
                    SubscribeToPacketStormStarted();
                }

                return;
            }

            // Old subscriptions are disposed before the context changes, so events from the
            // previous context stop arriving.
            ClearContextSubscription();
            context = runtimeContext;
            SubscribeToPacketStormStarted();
        }

        private void SubscribeToPacketStormStarted()
        {
            if (context == null)
            {
                return;
            }

            packetStormStartedSubscription = context.Events.Subscribe<PacketStormStarted>(HandlePacketStormStarted);
            packetStormEndedSubscription = context.Events.Subscribe<PacketStormEnded>(HandlePacketStormEnded);
        }

        private void ClearContextSubscription()
        {
            packetStormStartedSubscription?.Dispose();
            packetStormStartedSubscription = null;
            packetStormEndedSubscription?.Dispose();
            packetStormEndedSubscription = null;
        }

        private void HandleRuntimeContextChanged(InternetCafeGameContext runtimeContext)
        {
            Bind(runtimeContext);
        }

        private void HandlePacketStormStarted(PacketStormStarted packetStormStarted)
        {
            if (StartupAudioGate.AllowsOnlyBootAndAmbience)
            {
                return;
            }

            AudioClip packetStormSfx = GetPacketStormSfx(packetStormStarted.DurationSeconds);
            // If there is no clip for the chosen length, or no configured AudioSource to copy
            // settings from, the storm stays silent.
            if (packetStormSfx == null || !ResolveStormAudioSource())
            {
                return;
            }

            // Cancels any fade from a previous storm and restores the base volume before this
            // storm's clip starts.
            StopStormFade();

            float tailStartSeconds = GetTailStartSeconds(packetStormSfx.length, packetStormStarted.DurationSeconds);
            if (tailStartSeconds <= 0f)
            {
                // Full-length storms play the whole clip.
                stormAudioSource.PlayOneShot(packetStormSfx, packetStormSfxVolume);
                // Recorded so the end handler can tell how much of the clip is still left.
                stormClipEndUnscaledTime = Time.unscaledTime + packetStormSfx.length;
                return;
            }

            // Short storms play the clip's tail instead of its opening, faded in.
            stormPlayVolume = stormBaseVolume * packetStormSfxVolume;
            // The clip is assigned to the source for tail playback because PlayOneShot cannot
            // start partway into a clip.
            stormAudioSource.clip = packetStormSfx;
            stormAudioSource.time = tailStartSeconds;
            // Starts at zero; FadeInStormClip raises it to stormPlayVolume over 0.1 s.
            stormAudioSource.volume = 0f;
            stormAudioSource.Play();
            // E.g. a 12.3 s clip and a 7 s storm: playback starts at 5.3 s, and the end time is
            // now + 7.
            stormClipEndUnscaledTime = Time.unscaledTime + (packetStormSfx.length - tailStartSeconds);
            stormFadeRoutine = StartCoroutine(FadeInStormClip());
        }

        /// <summary>
        /// Start offset into the storm clip for a storm's duration: 0 plays the whole
        /// clip (storms about as long as the clip, or without a duration), otherwise the last N seconds.
        /// </summary>
        public static float GetTailStartSeconds(float clipLengthSeconds, float stormDurationSeconds)
        {
            // A 12 s storm with a 12.3 s clip: 12 ≥ 11.8, so it returns 0 and the whole clip
            // plays. A 7 s storm gives 12.3 − 7 = 5.3. A zero or negative duration also returns 0.
            if (stormDurationSeconds <= 0f ||
                stormDurationSeconds >= clipLengthSeconds - StormClipOverrunToleranceSeconds)
            {
                return 0f;
            }

            return clipLengthSeconds - stormDurationSeconds;
        }

        private System.Collections.IEnumerator FadeInStormClip()
        {
            for (float elapsedSeconds = 0f; elapsedSeconds < StormTailFadeInSeconds; elapsedSeconds += Time.unscaledDeltaTime)
            {
                // Volume rises linearly in unscaled time, so the fade runs the same while the game
                // is paused or time-scaled.
                stormAudioSource.volume = stormPlayVolume * (elapsedSeconds / StormTailFadeInSeconds);
                yield return null;
            }

            // Sets the exact target, because the last loop step stops below it.
            stormAudioSource.volume = stormPlayVolume;
            stormFadeRoutine = null;
        }

        private void HandlePacketStormEnded(PacketStormEnded packetStormEnded)
        {
            // The tracked end is cleared first, so a repeated end event finds a negative remainder
            // and does nothing.
            float remainingClipSeconds = stormClipEndUnscaledTime - Time.unscaledTime;
            stormClipEndUnscaledTime = -1f;
            if (remainingClipSeconds <= StormClipOverrunToleranceSeconds ||
                stormAudioSource == null ||
                !isActiveAndEnabled)
            {
                return;
            }

            // Read before StopStormFade, which resets the volume to base; the fade-out then starts
            // from wherever a fade-in had reached.
            float fadeStartVolume = stormAudioSource.volume;
            StopStormFade();
            stormFadeRoutine = StartCoroutine(FadeOutStormClip(fadeStartVolume));
        }

        private System.Collections.IEnumerator FadeOutStormClip(float fadeStartVolume)
        {
            for (float elapsedSeconds = 0f; elapsedSeconds < StormEndFadeSeconds; elapsedSeconds += Time.unscaledDeltaTime)
            {
                // E.g. starting from 0.8, the volume is 0.4 halfway through the 0.25 s fade.
                stormAudioSource.volume = fadeStartVolume * (1f - elapsedSeconds / StormEndFadeSeconds);
                yield return null;
            }

            stormAudioSource.Stop();
            // After stopping, the source goes back to base volume, which a later full-length
            // PlayOneShot is scaled by.
            stormAudioSource.volume = stormBaseVolume;
            stormPlayVolume = stormBaseVolume;
            stormFadeRoutine = null;
        }

        private void StopStormFade()
        {
            if (stormFadeRoutine != null)
            {
                StopCoroutine(stormFadeRoutine);
                stormFadeRoutine = null;
            }

            if (stormAudioSource != null)
            {
                stormAudioSource.volume = stormBaseVolume;
            }

            // Also clears any fade-in target left by a tail play.
            stormPlayVolume = stormBaseVolume;
        }

        private void HandleBootIsolationChanged(bool isActive)
        {
            // Isolation turning on stops both the configured source and the storm source;
            // isolation turning off changes nothing.
            if (isActive && audioSource != null)
            {
                audioSource.Stop();
            }

            if (isActive && stormAudioSource != null)
            {
                StopStormFade();
                stormAudioSource.Stop();
            }
        }

        private AudioClip GetPacketStormSfx(float packetStormDurationSeconds)
        {
            // Ties go to 12 s: a 9.5 s storm is 2.5 from both and uses the 12 second clip. A 9 s
            // storm is nearer 7 and uses the 7 second clip.
            bool use12SecondSfx =
                Mathf.Abs(packetStormDurationSeconds - PacketStorm12SecondDuration) <=
                Mathf.Abs(packetStormDurationSeconds - PacketStorm7SecondDuration);
            return use12SecondSfx ? packetStorm12SecondSfx : packetStorm7SecondSfx;
        }

        private bool ResolveAudioSource()
        {
            if (audioSource == null)
            {
                audioSource = GetComponent<AudioSource>();
            }

            // The warning is logged once per component, however many lookups fail.
            if (audioSource == null &&
                !warnedMissingAudioSource)
            {
                warnedMissingAudioSource = true;
                Debug.LogWarning($"{nameof(PacketStormSfxPlayer)} needs an {nameof(AudioSource)} to play Packet Storm SFX.", this);
            }

            return audioSource != null;
        }

        private bool ResolveStormAudioSource()
        {
            if (stormAudioSource != null)
            {
                return true;
            }

            if (!ResolveAudioSource())
            {
                return false;
            }

            // Copies mixer group, spatial blend, priority, pitch and listener-pause behaviour from
            // audioSource, so storm sounds are routed and played like the configured source.
            stormAudioSource = gameObject.AddComponent<AudioSource>();
            stormAudioSource.playOnAwake = false;
            stormAudioSource.outputAudioMixerGroup = audioSource.outputAudioMixerGroup;
            stormAudioSource.spatialBlend = audioSource.spatialBlend;
            stormAudioSource.priority = audioSource.priority;
            stormAudioSource.pitch = audioSource.pitch;
            stormAudioSource.ignoreListenerPause = audioSource.ignoreListenerPause;
            stormBaseVolume = audioSource.volume;
            stormAudioSource.volume = stormBaseVolume;
            return true;
        }
    }
}
