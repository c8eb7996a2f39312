/*
 * Plays a sound when the game's event bus reports a ResearchDiscovered event, with two limits on
 * how often it sounds. An event closer than sameBurstSuppressSeconds to the previous event is
 * dropped outright. A sound that would come within minSecondsBetweenSfx of the last one is held as
 * a single pending sound, which a coroutine plays once the gap has passed. The component binds to
 * InternetCafeGameRoot's current runtime context on enable and Start, and rebinds on
 * RuntimeContextChanged. While StartupAudioGate allows only boot and ambience nothing plays, and
 * turning isolation on cancels the pending sound and stops the source.
 */
using System;
using System.Collections;
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// Plays a one-shot SFX when research packages finish decoding.
    /// Keeps bursty decode events from hitting the mixer at a jarring frequency.
    /// </summary>
    public sealed class ResearchDecodeCompleteSfxPlayer : MonoBehaviour
    {
        [SerializeField, Tooltip("AudioSource used to play research decode complete SFX. Leave empty to use an AudioSource on this GameObject.")]
        private AudioSource audioSource;

        [SerializeField, Tooltip("SFX played when a research package finishes decoding.")]
        private AudioClip decodeCompleteSfx;

        [SerializeField, Range(0f, 1f), Tooltip("Volume applied to research decode complete SFX.")]
        private float volume = 1f;

        [SerializeField, Min(0f), Tooltip("Minimum seconds between research decode complete SFX plays. Extra events during this window queue one pending SFX.")]
        private float minSecondsBetweenSfx = 0.85f;

        [SerializeField, Min(0f), Tooltip("Events received within this window are treated as the same decode burst and do not queue another SFX.")]
        private float sameBurstSuppressSeconds = 0.08f;

        private InternetCafeGameRoot subscribedGameRoot = null;
        private InternetCafeGameContext context = null;
        private IDisposable researchDiscoveredSubscription = null;
        /// <summary>
        /// The running pending-sound coroutine, or null; it is started only when this is null, so
        /// at most one runs at a time.
        /// </summary>
        private Coroutine pendingSfxCoroutine = null;
        /// <summary>
        /// Time of the last event received, whether played or not; used only by the burst check.
        /// </summary>
        private float lastResearchDiscoveredEventTime = float.NegativeInfinity;
        /// <summary>
        /// Time of the last sound actually played; used by the spacing check and the pending wait.
        /// </summary>
        private float lastSfxPlayedTime = float.NegativeInfinity;
        /// <summary>
        /// Set when an event arrives inside the spacing window; any number of such events still
        /// yield one pending sound.
        /// </summary>
        private bool hasPendingSfx = false;
        private bool warnedMissingAudioSource = false;

        private void Awake()
        {
            ResolveAudioSource();
        }

        private void OnEnable()
        {
            StartupAudioGate.BootIsolationChanged += HandleBootIsolationChanged;
            // Applies the gate's current state at once, so a queued sound is cancelled if
            // isolation is already on.
            HandleBootIsolationChanged(StartupAudioGate.AllowsOnlyBootAndAmbience);
            BindToCurrentRuntime();
        }

        private void Start()
        {
            // Start repeats the binding; Bind's equality check keeps it from subscribing twice.
            BindToCurrentRuntime();
        }

        private void OnDisable()
        {
            StartupAudioGate.BootIsolationChanged -= HandleBootIsolationChanged;
            ClearContextSubscription();
            UnsubscribeFromRuntimeRoot();
            // Also clears the pending flag, so nothing queued before disabling plays later.
            StopPendingSfxCoroutine();
            context = null;
        }

        private void OnDestroy()
        {
            StartupAudioGate.BootIsolationChanged -= HandleBootIsolationChanged;
            ClearContextSubscription();
            UnsubscribeFromRuntimeRoot();
            StopPendingSfxCoroutine();
        }

        private void OnValidate()
        {
            volume = Mathf.Clamp01(volume);
            minSecondsBetweenSfx = Mathf.Max(0f, minSecondsBetweenSfx);
            sameBurstSuppressSeconds = Mathf.Max(0f, sameBurstSuppressSeconds);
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

            Bind(null);
        }

        private void SubscribeToRuntimeRoot()
        {
            InternetCafeGameRoot gameRoot = InternetCafeGameRoot.HasInstance ? InternetCafeGameRoot.Instance : null;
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
            if (context == runtimeContext)
            {
                // Resubscribes only if the subscription for the kept context was cleared.
                if (context != null && researchDiscoveredSubscription == null)
                {
                    SubscribeToResearchDiscovered();
                }

                return;
            }

            ClearContextSubscription();
            context = runtimeContext;
            SubscribeToResearchDiscovered();
        }

        private void SubscribeToResearchDiscovered()
        {
            if (context == null)
            {
                return;
            }

            researchDiscoveredSubscription = context.Events.Subscribe<ResearchDiscovered>(HandleResearchDiscovered);
        }

        private void ClearContextSubscription()
        {
            researchDiscoveredSubscription?.Dispose();
            researchDiscoveredSubscription = null;
        }

        private void HandleRuntimeContextChanged(InternetCafeGameContext runtimeContext)
        {
            Bind(runtimeContext);
        }

        private void HandleResearchDiscovered(ResearchDiscovered _)
        {
            if (StartupAudioGate.AllowsOnlyBootAndAmbience)
            {
                return;
            }

            float now = Time.unscaledTime;
            // Compared with the previous event, not the previous sound, and the time updates even
            // for dropped events. So events arriving every 0.05 s keep extending one burst, and
            // only the first of them counts.
            bool sameBurst = now - lastResearchDiscoveredEventTime <= sameBurstSuppressSeconds;
            lastResearchDiscoveredEventTime = now;
            if (sameBurst)
            {
                return;
            }

            // E.g. with 0.85 s spacing and a sound at 0.0: a new burst at 0.5 is 0.35 s early, so
            // it becomes pending, and the coroutine plays it at about 0.85.
            bool canPlayNow = now - lastSfxPlayedTime >= minSecondsBetweenSfx;
            if (canPlayNow)
            {
                PlayDecodeCompleteSfx(now);
            }
            else
            {
                hasPendingSfx = true;
                // StartCoroutine needs an active, enabled component. While a coroutine is already
                // running, it picks up the flag set above.
                if (pendingSfxCoroutine == null && isActiveAndEnabled)
                {
                    pendingSfxCoroutine = StartCoroutine(PlayPendingSfxWhenReady());
                }
            }
        }

        private IEnumerator PlayPendingSfxWhenReady()
        {
            while (hasPendingSfx)
            {
                float timeSinceLastSfx = Time.unscaledTime - lastSfxPlayedTime;
                // Recomputed from the current time on each pass, so the wait covers only what
                // remains of the spacing window.
                float waitSeconds = minSecondsBetweenSfx - timeSinceLastSfx;
                if (waitSeconds > 0f)
                {
                    yield return WaitForUnscaledSeconds(waitSeconds);
                }

                if (!hasPendingSfx)
                {
                    break;
                }

                // If isolation came on during the wait, the pending sound is discarded rather than
                // kept for later.
                if (StartupAudioGate.AllowsOnlyBootAndAmbience)
                {
                    hasPendingSfx = false;
                    break;
                }

                hasPendingSfx = false;
                PlayDecodeCompleteSfx(Time.unscaledTime);
            }

            // Cleared on exit so the next early event starts a new coroutine.
            pendingSfxCoroutine = null;
        }

        /// <summary>
        /// Counts frames using unscaled delta time, so the wait runs the same while the game is
        /// paused or time-scaled. Unity runs a yielded IEnumerator as a nested wait.
        /// </summary>
        private static IEnumerator WaitForUnscaledSeconds(float seconds)
        {
            if (seconds <= 0f)
            {
                yield break;
            }

            float elapsedSeconds = 0f;
            while (elapsedSeconds < seconds)
            {
                elapsedSeconds += Time.unscaledDeltaTime;
                yield return null;
            }
        }

        private void PlayDecodeCompleteSfx(float now)
        {
            if (StartupAudioGate.AllowsOnlyBootAndAmbience ||
                decodeCompleteSfx == null ||
                !ResolveAudioSource())
            {
                return;
            }

            // The time is recorded only when a sound actually plays, so a missing clip or source
            // does not start a spacing window.
            lastSfxPlayedTime = now;
            audioSource.PlayOneShot(decodeCompleteSfx, volume);
        }

        private void HandleBootIsolationChanged(bool isActive)
        {
            // Leaving isolation needs no action; new events play again as soon as the gate opens.
            if (!isActive)
            {
                return;
            }

            StopPendingSfxCoroutine();
            if (audioSource != null)
            {
                audioSource.Stop();
            }
        }

        private void StopPendingSfxCoroutine()
        {
            hasPendingSfx = false;
            if (pendingSfxCoroutine == null)
            {
                return;
            }

            StopCoroutine(pendingSfxCoroutine);
            pendingSfxCoroutine = null;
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
                Debug.LogWarning($"{nameof(ResearchDecodeCompleteSfxPlayer)} needs an {nameof(AudioSource)} to play research decode complete SFX.", this);
            }

            return audioSource != null;
        }
    }
}
