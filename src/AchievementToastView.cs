/*
 * Listens for AchievementUnlocked on the current game context and queues each id, then drives a
 * show/hide timer in Update, in unscaled time, that shows the queued ids one at a time. The game
 * root is looked up again on enable and on start; its context events and new-game event rebind the
 * listener. Each rebind drops the queue and any toast on screen. A LanguageChanged event redraws
 * the visible toast, and the static Suppressed flag discards both new and queued unlocks.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// The "Achievement unlocked" toast: watches <see cref="AchievementUnlocked"/> and shows each new
    /// unlock for a few seconds.
    /// <para>
    /// Shows and hides a child root, so this host keeps listening while the toast is hidden. Clicks pass
    /// through: the canvas group blocks no raycasts. An unlock raised while <see cref="Suppressed"/> is
    /// not queued. Several unlocks at once queue up and are shown one after the other.
    /// </para>
    /// </summary>
    public sealed class AchievementToastView : MonoBehaviour
    {
        public const string ResourcePath = "InternetCafeIdle/PF_AchievementToast";

        const string TitleLocalizationKey = "achievements.toast.title";

        [SerializeField]
        [Tooltip("The toast window shown and hidden for each unlock. A child of this object, so this host keeps listening while the toast is hidden.")]
        GameObject toastRoot;

        [SerializeField]
        [Tooltip("Window title bar label. Shows \"Achievement unlocked\".")]
        TMP_Text titleText;

        [SerializeField]
        [Tooltip("Achievement name.")]
        TMP_Text nameText;

        [Header("Audio")]
        [SerializeField]
        [Tooltip("Played when a toast appears. Optional; silent when empty.")]
        AudioClip unlockClip;

        [SerializeField]
        [Tooltip("Seconds each toast stays visible, in unscaled time.")]
        [Min(0.5f)]
        float displaySeconds = 4f;

        [SerializeField]
        [Tooltip("Seconds between two queued toasts.")]
        [Min(0f)]
        float gapSeconds = 0.25f;

        [SerializeField]
        [Tooltip("Volume scale applied to the clip on the shared UI SFX source.")]
        [Range(0f, 2f)]
        float volumeScale = 1f;

        InternetCafeGameRoot subscribedGameRoot;
        InternetCafeGameContext context;
        IDisposable unlockedSubscription;
        IDisposable languageChangedSubscription;
        readonly Queue<string> pendingIds = new Queue<string>();
        /// <summary>
        /// Null means no toast is on screen.
        /// </summary>
        string shownId;
        /// <summary>
        /// Counts down whichever phase is running: the display time of a shown toast, or the gap
        /// after it.
        /// </summary>
        float remainingSeconds;

        /// <summary>
        /// True while unlocks are recorded without a toast.
        /// </summary>
        public static bool Suppressed { get; set; }

        /// <summary>
        /// Runs at subsystem registration, so a Suppressed value left over from an earlier play
        /// session in the editor does not carry into the next one.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetSuppressed()
        {
            Suppressed = false;
        }

        void Awake()
        {
            SetToastVisible(false);

            // The whole window is neutral to raycasts so it never swallows a click meant for the screen.
            CanvasGroup group = GetComponent<CanvasGroup>();
            if (group == null)
            {
                group = gameObject.AddComponent<CanvasGroup>();
            }
            group.blocksRaycasts = false;
            group.interactable = false;
        }

        void OnEnable()
        {
            // OnEnable can run before the game root exists, so Start tries again. Repeat calls do
            // nothing extra, because each step returns early when the root and context are
            // unchanged.
            BindToCurrentRuntime();
        }

        void Start()
        {
            BindToCurrentRuntime();
        }

        void OnDisable()
        {
            languageChangedSubscription?.Dispose();
            languageChangedSubscription = null;
            // Bind(null) disposes the unlock subscription. The queue is cleared again below
            // because Bind returns early when the context is already null.
            Bind(null);
            UnsubscribeFromRuntimeRoot();
            pendingIds.Clear();
            shownId = null;
            SetToastVisible(false);
        }

        void Update()
        {
            // The timer stops while idle, so a leftover gap still has to run out first. At start
            // remainingSeconds is 0, so the first unlock shows on the next frame. An unlock
            // arriving after a gap that ran out with nothing queued waits what is left of that
            // 0.25 s.
            if (shownId == null && pendingIds.Count == 0)
            {
                return;
            }

            // Suppression wins over everything, including the display timer: queued and shown toasts
            // are dropped.
            if (Suppressed)
            {
                pendingIds.Clear();
                shownId = null;
                SetToastVisible(false);
                return;
            }

            // With the defaults, a toast stays up for 4 s, then 0.25 s pass with nothing shown
            // before the next queued id appears.
            remainingSeconds -= Time.unscaledDeltaTime;
            if (remainingSeconds > 0f)
            {
                return;
            }

            // Hides the expired toast and starts the gap. The next id is shown only on a later
            // frame, once the gap has elapsed.
            if (shownId != null)
            {
                shownId = null;
                SetToastVisible(false);
                remainingSeconds = gapSeconds;
                return;
            }

            // Never cover the boot splash.
            if (!BiosBootAnimator.IsBootActive)
            {
                ShowNext();
            }
        }

        void ShowNext()
        {
            // Dequeue cannot hit an empty queue here: Update only gets this far when no toast is
            // shown and at least one id is pending.
            shownId = pendingIds.Dequeue();
            remainingSeconds = displaySeconds;

            Render();
            SetToastVisible(true);

            UiSfxService sfx = UiSfxService.Instance;
            if (unlockClip != null && sfx != null)
            {
                sfx.PlayButtonClick(unlockClip, volumeScale);
            }
        }

        void Render()
        {
            // A LanguageChanged event with no toast on screen ends here.
            if (shownId == null)
            {
                return;
            }

            if (titleText != null)
            {
                titleText.text = Loc.Get(TitleLocalizationKey);
            }

            if (nameText != null)
            {
                // An id missing from the catalog is shown as the raw id.
                nameText.text = AchievementCatalog.TryGet(shownId, out AchievementDefinition definition)
                    ? Loc.Get(definition.NameKey)
                    : shownId;
            }
        }

        void HandleUnlocked(AchievementUnlocked value)
        {
            if (Suppressed || string.IsNullOrEmpty(value.AchievementId))
            {
                return;
            }

            pendingIds.Enqueue(value.AchievementId);
        }

        void BindToCurrentRuntime()
        {
            SubscribeToRuntimeRoot();
            // The context is only passed on once the root reports one. Until then the toast
            // listens for no unlocks.
            Bind(subscribedGameRoot != null && subscribedGameRoot.HasContext ? subscribedGameRoot.Context : null);

            // Created once per root. SubscribeToRuntimeRoot disposes it when the root changes, so
            // the next bind subscribes to the new root.
            if (languageChangedSubscription == null && subscribedGameRoot != null)
            {
                languageChangedSubscription = subscribedGameRoot.ApplicationEvents
                    .Subscribe<LanguageChanged>(_ => Render());
            }
        }

        void SubscribeToRuntimeRoot()
        {
            InternetCafeGameRoot runtimeRoot = InternetCafeGameRoot.HasInstance
                ? InternetCafeGameRoot.Instance
                : null;
            if (subscribedGameRoot == runtimeRoot)
            {
                return;
            }

            UnsubscribeFromRuntimeRoot();
            languageChangedSubscription?.Dispose();
            languageChangedSubscription = null;

            subscribedGameRoot = runtimeRoot;
            if (subscribedGameRoot != null)
            {
                subscribedGameRoot.RuntimeContextChanged += HandleRuntimeContextChanged;
                subscribedGameRoot.NewGameWaitingForCafeName += HandleNewGameWaitingForCafeName;
            }
        }

        void UnsubscribeFromRuntimeRoot()
        {
            if (subscribedGameRoot != null)
            {
                subscribedGameRoot.RuntimeContextChanged -= HandleRuntimeContextChanged;
                subscribedGameRoot.NewGameWaitingForCafeName -= HandleNewGameWaitingForCafeName;
            }

            subscribedGameRoot = null;
        }

        void HandleRuntimeContextChanged(InternetCafeGameContext runtimeContext)
        {
            Bind(runtimeContext);
        }

        void HandleNewGameWaitingForCafeName()
        {
            Bind(null);
        }

        void Bind(InternetCafeGameContext runtimeContext)
        {
            // Binding the same context again keeps the queue and the toast. A different context,
            // or null, first drops all pending and shown ids, so unlocks from a previous game
            // never appear in the next one.
            if (context == runtimeContext)
            {
                return;
            }

            unlockedSubscription?.Dispose();
            unlockedSubscription = null;
            pendingIds.Clear();
            shownId = null;
            SetToastVisible(false);

            context = runtimeContext;
            if (context != null)
            {
                unlockedSubscription = context.Events.Subscribe<AchievementUnlocked>(HandleUnlocked);
            }
        }

        void SetToastVisible(bool visible)
        {
            // Never toggles this host itself: deactivating it would call OnDisable and end every
            // subscription.
            if (toastRoot != null && toastRoot != gameObject && toastRoot.activeSelf != visible)
            {
                toastRoot.SetActive(visible);
            }
        }
    }
}
