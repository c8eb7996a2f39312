/*
 * Shows one of two end-of-game modals, chosen by the demo-completion milestone that the game
 * context reports as pending, and lets the player dismiss it with Keep Playing. OnEnable and Start
 * bind the game-root singleton, which binds its context. The context's
 * DemoCompletionPendingChanged events drive Render, which activates at most one modal root,
 * refreshes all localized text and plays confetti only when a modal newly opens. Every text
 * refresh flags the button layout as dirty, and LateUpdate then refits both Keep Playing buttons
 * to their labels once. Update cycles the animated art on whichever modal image is active, and
 * OnDisable or OnDestroy release every subscription.
 */
using InternetCafeIdle.Numbers;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// Owns the two independent end-of-game modals. The Gold Master CD (the final
    /// research node) opens the Game Finished modal; a 100%-complete collection after
    /// that opens the 100% completion modal.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class DemoCompletionOverlayView : MonoBehaviour
    {
        private const string KeepPlayingLocalizationKey = "demo_completion.action.keep_playing";
        private const string KeepPlayingTooltipLocalizationKey = "demo_completion.keep_playing.tooltip";
        private const string GameFinishedBodyLocalizationKey = "demo_completion.game_finished.body";
        private const string GameFinishedTitleLocalizationKey = "demo_completion.game_finished.title";
        private const string HundredPercentBodyLocalizationKey = "demo_completion.hundred_percent.all_maxed";
        private const string HundredPercentTitleLocalizationKey = "demo_completion.hundred_percent.title";
        /// <summary>
        /// Both modals look up their title and body by these exact, case-sensitive GameObject names
        /// anywhere below their root, inactive children included.
        /// </summary>
        private const string BodyTextObjectName = "EndOfTheDemoTXT";
        private const string TitleTextObjectName = "MainPanelTitleText";
        /// <summary>
        /// Keep Playing buttons are sized to the label's one-line width at a fixed 40 pt font plus
        /// 64 px of padding, and never narrower than 340 px.
        /// </summary>
        private const float KeepPlayingButtonMinimumWidth = 340f;
        private const float LocalizedButtonHorizontalPadding = 64f;
        private const float LocalizedButtonFontSize = 40f;

        // Sibling index at which the confetti burst is inserted under the modal root.
        private const int ConfettiSiblingIndex = 1;

        // Animated signature sprites replace the static art on each modal's IMG child,
        // which is also scaled up on the instance.
        private const string ArtImageObjectName = "IMG";
        private const float ArtImageScale = 1.2f;
        /// <summary>
        /// Extra downward offset applied only to the Gold Master image, on top of its prefab
        /// position.
        /// </summary>
        private const float GoldCdDownShift = 27f;

        [Header("Game Finished")]
        [SerializeField]
        [Tooltip("Modal root shown when the Gold Master CD research (the final research node) is completed.")]
        private GameObject demoCompletedRoot;

        [SerializeField]
        [Tooltip("Keep Playing button inside the Game Finished modal.")]
        private Button demoCompletedKeepPlayingButton;

        [SerializeField]
        [Tooltip("Legacy demo-era Wishlist button inside the Game Finished modal. Always hidden at runtime.")]
        private Button demoCompletedWishlistButton;

        [Header("100% Completion")]
        [SerializeField]
        [Tooltip("Modal root shown when every physical PC is maxed after the Gold Master CD.")]
        private GameObject hundredPercentRoot;

        [SerializeField]
        [Tooltip("Keep Playing button inside the 100% completion modal.")]
        private Button hundredPercentKeepPlayingButton;

        [SerializeField]
        [Tooltip("Legacy demo-era Wishlist button inside the 100% completion modal. Always hidden at runtime.")]
        private Button hundredPercentWishlistButton;

        /// <summary>
        /// While this is non-null its RuntimeContextChanged event is subscribed, so replacing it
        /// must go through UnbindGameRoot first.
        /// </summary>
        private InternetCafeGameRoot gameRoot;
        private InternetCafeGameContext context;
        private IDisposable languageChangedSubscription;
        /// <summary>
        /// Subscription to the current context's pending-milestone events; at most one exists,
        /// because BindContext disposes the old one before subscribing.
        /// </summary>
        private IDisposable pendingChangedSubscription;
        /// <summary>
        /// The milestone now on screen, handed to Acknowledge when Keep Playing is clicked; HideAll
        /// resets it to None.
        /// </summary>
        private DemoCompletionMilestone displayedMilestone;
        /// <summary>
        /// Each warning flag makes its warning log at most once per component instance.
        /// </summary>
        private bool warnedMissingLocalizedTextTargets;
        private bool warnedMissingReferences;
        /// <summary>
        /// Every text refresh sets this, and LateUpdate consumes it, so button widths are refitted
        /// once per frame after the text has changed.
        /// </summary>
        private bool localizedButtonLayoutDirty;

        /// <summary>
        /// Null when DemoCompletionArt.Load returns null, which turns Update into a no-op.
        /// </summary>
        private DemoCompletionArt art;
        private Image goldCdImage;
        private Image hundredPercentTitleImage;

        private void Awake()
        {
            // The modal roots may carry a NewGameCafeNameView copied from the New Game UI;
            // disable it so it cannot drive these modals.
            DisableCopiedNewGameView(demoCompletedRoot);
            DisableCopiedNewGameView(hundredPercentRoot);
            // Wishlist buttons are hidden and both modals closed before any binding can render a
            // milestone.
            HideWishlistButtons();
            HideAll();
            // Art is loaded and the images rescaled only once per component lifetime, not on every
            // enable.
            ApplyArt();
        }

        private void OnEnable()
        {
            // The view starts hidden; BindGameRoot then renders the context's pending milestone,
            // so an unacknowledged modal reappears after a re-enable.
            HideAll();
            BindButtons();
            BindGameRoot();
            // Does nothing if already subscribed or if no game root exists yet.
            BindLanguageChangedEvent();
            RefreshLocalizedContent();
        }

        private void Start()
        {
            // Covers the case where the singleton did not exist yet during OnEnable; if binding
            // already succeeded, this step is skipped.
            if (gameRoot == null)
            {
                BindGameRoot();
            }

            // Retried for the same reason: OnEnable may have run before the game root existed.
            BindLanguageChangedEvent();
            RefreshLocalizedContent();
        }

        private void Update()
        {
            if (art == null)
            {
                return;
            }

            // Unscaled time keeps the strips animating regardless of Time.timeScale.
            double time = Time.unscaledTimeAsDouble;
            AnimateArt(goldCdImage, art.GoldCdFrames, art.FramesPerSecond, time);
            AnimateArt(hundredPercentTitleImage, art.HundredPercentTitleFrames, art.FramesPerSecond, time);
        }

        private void LateUpdate()
        {
            if (!localizedButtonLayoutDirty)
            {
                return;
            }

            // The flag is cleared before refitting, so a refresh triggered during the refit marks
            // the layout for the next frame.
            localizedButtonLayoutDirty = false;
            RefreshLocalizedButtonWidths();
        }

        private void OnDisable()
        {
            // Drops any pending resize, because LateUpdate does not run while disabled; the
            // refresh in OnEnable sets the flag again.
            localizedButtonLayoutDirty = false;
            ClearLanguageChangedEvent();
            UnbindGameRoot();
            UnbindContext();
            UnbindButtons();
            HideAll();
        }

        private void OnDestroy()
        {
            // Repeats the OnDisable teardown; each step is a no-op on state that is already
            // cleared.
            ClearLanguageChangedEvent();
            UnbindGameRoot();
            UnbindContext();
            UnbindButtons();
        }

        // Prepares the two IMG images: scales the static art and attaches the matching
        // animated strip. A null art or sprite disables the animation and leaves the
        // static art in place.
        private void ApplyArt()
        {
            art = DemoCompletionArt.Load();
            if (art == null)
            {
                return;
            }

            goldCdImage = PrepareArtImage(demoCompletedRoot, art.GoldCdFrames);
            if (goldCdImage != null)
            {
                // Shifts the image down by 27 units from wherever the prefab anchored it.
                goldCdImage.rectTransform.anchoredPosition += new Vector2(0f, -GoldCdDownShift);
            }

            hundredPercentTitleImage = PrepareArtImage(hundredPercentRoot, art.HundredPercentTitleFrames);
        }

        private static Image PrepareArtImage(GameObject root, Sprite[] frames)
        {
            // A non-null first frame is required because it becomes the image's initial sprite.
            if (root == null || frames == null || frames.Length == 0 || frames[0] == null)
            {
                return null;
            }

            // Inactive children are included because the modal roots are already hidden by the
            // time Awake calls this.
            Image[] images = root.GetComponentsInChildren<Image>(true);
            for (int index = 0; index < images.Length; index++)
            {
                // The first Image named IMG in hierarchy order wins; any later matches are left
                // untouched.
                if (!string.Equals(images[index].gameObject.name, ArtImageObjectName, StringComparison.Ordinal))
                {
                    continue;
                }

                images[index].sprite = frames[0];
                images[index].preserveAspect = true;
                // Scales only x and y, so z stays 1.
                images[index].rectTransform.localScale = new Vector3(ArtImageScale, ArtImageScale, 1f);
                return images[index];
            }

            return null;
        }

        private static void AnimateArt(Image image, Sprite[] frames, float framesPerSecond, double time)
        {
            // Skips images on hidden modals, so only the open modal changes sprites each frame.
            if (image == null || frames == null || !image.isActiveAndEnabled)
            {
                return;
            }

            // Both strips get the same time value, so their frame choice advances on a shared
            // clock.
            Sprite frame = frames[SpriteStripAnimator.SelectFrame(time, framesPerSecond, frames.Length)];
            // Assigns only when the frame actually differs, so the Image is not dirtied every
            // frame.
            if (frame != null && image.sprite != frame)
            {
                image.sprite = frame;
            }
        }

        private void BindGameRoot()
        {
            InternetCafeGameRoot nextRoot = InternetCafeGameRoot.HasInstance
                ? InternetCafeGameRoot.Instance
                : null;
            // For the same root, this only rebinds when the root's context has changed since the
            // last bind; otherwise the existing subscription stays.
            if (gameRoot == nextRoot)
            {
                if (gameRoot != null && gameRoot.HasContext && context != gameRoot.Context)
                {
                    BindContext(gameRoot.Context);
                }

                return;
            }

            UnbindGameRoot();
            gameRoot = nextRoot;
            if (gameRoot == null)
            {
                // With no root, BindContext(null) clears the context subscription and hides both
                // modals.
                BindContext(null);
                return;
            }

            // Subscribed only after the old root was unbound, so at most one root's event points
            // at this view.
            gameRoot.RuntimeContextChanged += HandleRuntimeContextChanged;
            BindContext(gameRoot.HasContext ? gameRoot.Context : null);
        }

        private void UnbindGameRoot()
        {
            if (gameRoot != null)
            {
                gameRoot.RuntimeContextChanged -= HandleRuntimeContextChanged;
            }

            gameRoot = null;
        }

        private void HandleRuntimeContextChanged(InternetCafeGameContext runtimeContext)
        {
            BindContext(runtimeContext);
        }

        private void BindContext(InternetCafeGameContext runtimeContext)
        {
            // The previous context's subscription is always disposed first, so only one context
            // feeds Render.
            UnbindContext();
            context = runtimeContext;
            if (context == null || context.DemoCompletion == null)
            {
                HideAll();
                return;
            }

            // Each pending-changed event re-renders with the milestone the event carries.
            pendingChangedSubscription = context.Events.Subscribe<DemoCompletionPendingChanged>(
                changed => Render(changed.CurrentMilestone));
            // Renders immediately, so a milestone that was already pending when binding happens
            // shows without waiting for an event.
            Render(context.DemoCompletion.PendingMilestone);
        }

        private void UnbindContext()
        {
            pendingChangedSubscription?.Dispose();
            pendingChangedSubscription = null;
            context = null;
        }

        private void BindButtons()
        {
            BindButton(demoCompletedKeepPlayingButton, HandleKeepPlayingClicked);
            BindButton(hundredPercentKeepPlayingButton, HandleKeepPlayingClicked);
        }

        private void UnbindButtons()
        {
            UnbindButton(demoCompletedKeepPlayingButton, HandleKeepPlayingClicked);
            UnbindButton(hundredPercentKeepPlayingButton, HandleKeepPlayingClicked);
        }

        private void HandleKeepPlayingClicked()
        {
            // Acknowledge receives the milestone on screen, not a freshly read pending one. On
            // success this method renders nothing itself.
            if (context == null || context.DemoCompletion == null
                || !context.DemoCompletion.Acknowledge(displayedMilestone))
            {
                // On failure, or with no service, the view re-renders from the service's pending
                // milestone, or from None, which closes both modals.
                Render(context?.DemoCompletion?.PendingMilestone ?? DemoCompletionMilestone.None);
            }
        }

        private void Render(DemoCompletionMilestone milestone)
        {
            // Without all four references nothing is shown; the checks below would otherwise
            // dereference null roots.
            if (!HasRequiredReferences())
            {
                HideAll();
                return;
            }

            displayedMilestone = milestone;
            // Visibility is read before activation so the confetti check below can tell a fresh
            // opening from a repeat render of the same milestone.
            bool wasDemoCompletedVisible = demoCompletedRoot.activeSelf;
            bool wasHundredPercentVisible = hundredPercentRoot.activeSelf;
            // At most one root becomes active; None or any other value deactivates both.
            demoCompletedRoot.SetActive(milestone == DemoCompletionMilestone.DemoCompleted);
            hundredPercentRoot.SetActive(milestone == DemoCompletionMilestone.HundredPercent);
            // Refreshes on every render because the Game Finished body reads live wallet, playtime
            // and PC values.
            RefreshLocalizedContent();

            // Fire once per modal opening, never on the LateUpdate layout pass: the burst
            // keeps playing for its one-shot duration while the player reads the modal.
            if (milestone == DemoCompletionMilestone.DemoCompleted && !wasDemoCompletedVisible)
            {
                PlayConfetti(demoCompletedRoot, ConfettiPresets.GoldMaster);
            }
            else if (milestone == DemoCompletionMilestone.HundredPercent && !wasHundredPercentVisible)
            {
                PlayConfetti(hundredPercentRoot, ConfettiPresets.HundredPercent);
            }
        }

        private static void PlayConfetti(GameObject modalRoot, ConfettiPreset preset)
        {
            // Confetti needs a RectTransform parent, so a root without one plays nothing.
            if (modalRoot != null && modalRoot.transform is RectTransform modalRect)
            {
                ConfettiBurstView.Play(modalRect, ConfettiSiblingIndex, preset);
            }
        }

        private bool HasRequiredReferences()
        {
            // Wishlist buttons are not required because they are only ever hidden.
            bool hasReferences = demoCompletedRoot != null
                && demoCompletedKeepPlayingButton != null
                && hundredPercentRoot != null
                && hundredPercentKeepPlayingButton != null;
            if (!hasReferences && !warnedMissingReferences)
            {
                warnedMissingReferences = true;
                Debug.LogWarning("DemoCompletionOverlayView requires both modal roots and both Keep Playing buttons.", this);
            }

            return hasReferences;
        }

        private void BindLanguageChangedEvent()
        {
            // Subscribes at most once; ClearLanguageChangedEvent nulls the handle so the next
            // enable can subscribe again.
            if (languageChangedSubscription == null && InternetCafeGameRoot.HasInstance)
            {
                languageChangedSubscription = InternetCafeGameRoot.Instance.ApplicationEvents
                    .Subscribe<LanguageChanged>(_ => RefreshLocalizedContent());
            }
        }

        private void ClearLanguageChangedEvent()
        {
            languageChangedSubscription?.Dispose();
            languageChangedSubscription = null;
        }

        private void RefreshLocalizedContent()
        {
            bool result = true;
            // Marked dirty before the localization check, so buttons are refitted even when the
            // text could not be set.
            localizedButtonLayoutDirty = true;
            // Returns silently without warning; the text is set on a later refresh from render,
            // language change or enable.
            if (!InternetCafeGameRoot.HasInstance || InternetCafeGameRoot.Instance.Localization == null)
            {
                return;
            }

            // Non-short-circuit &= means every target is still attempted after an earlier one
            // fails.
            result &= SetNamedText(demoCompletedRoot, TitleTextObjectName, GameFinishedTitleLocalizationKey);
            result &= SetFormattedNamedText(demoCompletedRoot, BodyTextObjectName, BuildGameFinishedBody());
            result &= SetNamedText(hundredPercentRoot, TitleTextObjectName, HundredPercentTitleLocalizationKey);
            result &= SetNamedText(hundredPercentRoot, BodyTextObjectName, HundredPercentBodyLocalizationKey);
            result &= SetButtonText(demoCompletedKeepPlayingButton, KeepPlayingLocalizationKey);
            result &= SetButtonText(hundredPercentKeepPlayingButton, KeepPlayingLocalizationKey);
            // Tooltip results are not counted toward the warning.
            SetKeepPlayingTooltip(demoCompletedKeepPlayingButton);
            SetKeepPlayingTooltip(hundredPercentKeepPlayingButton);

            if (!result && !warnedMissingLocalizedTextTargets)
            {
                warnedMissingLocalizedTextTargets = true;
                Debug.LogWarning("DemoCompletionOverlayView could not resolve every localized title, body, or Keep Playing label.", this);
            }
        }

        // The Gold Master body reports lifetime cash, total playtime, and active PCs.
        private string BuildGameFinishedBody()
        {
            // With no context or wallet the body shows zero money; playtime and the PC count below
            // fall back to 0 in the same way.
            BigDouble lifetimeEarned = context != null && context.Wallet != null
                ? context.Wallet.TotalEarned
                : BigDouble.Zero;
            double playtimeSeconds = context != null && context.Playtime != null
                ? context.Playtime.TotalSeconds
                : 0d;
            int activePcs = CountActivePcs();
            // Arguments are passed in a fixed order: formatted lifetime money, playtime duration,
            // active PC count.
            return Loc.Format(GameFinishedBodyLocalizationKey,
                BigDoubleFormatter.FormatMoney(lifetimeEarned),
                PlaytimeService.FormatDuration(playtimeSeconds),
                RegionalFormat.FormatInteger(activePcs, true));
        }

        private int CountActivePcs()
        {
            // Returns 0 without a context, PC service or slot list; null slots and inactive PCs
            // are not counted.
            if (context == null || context.Pcs == null || context.Pcs.Slots == null)
            {
                return 0;
            }

            int active = 0;
            foreach (PcSlotRuntime pc in context.Pcs.Slots)
            {
                if (pc != null && pc.IsActive)
                {
                    active++;
                }
            }

            return active;
        }

        private static void SetKeepPlayingTooltip(Button button)
        {
            if (button == null)
            {
                return;
            }

            // The tooltip component is added the first time it is needed and reused on later
            // refreshes.
            TooltipTriggerView tooltipTrigger = button.GetComponent<TooltipTriggerView>();
            if (tooltipTrigger == null)
            {
                tooltipTrigger = button.gameObject.AddComponent<TooltipTriggerView>();
            }

            // The tooltip title reuses the button's own label key.
            tooltipTrigger.SetTooltipContent(Loc.Get(KeepPlayingLocalizationKey), Loc.Get(KeepPlayingTooltipLocalizationKey));
        }

        private void RefreshLocalizedButtonWidths()
        {
            FitLocalizedButton(demoCompletedKeepPlayingButton, KeepPlayingButtonMinimumWidth);
            FitLocalizedButton(hundredPercentKeepPlayingButton, KeepPlayingButtonMinimumWidth);
            RebuildButtonRow(demoCompletedKeepPlayingButton);
            RebuildButtonRow(hundredPercentKeepPlayingButton);
        }

        private static void FitLocalizedButton(Button button, float minimumWidth)
        {
            if (button == null || !(button.transform is RectTransform rectTransform))
            {
                return;
            }

            TMP_Text label = button.GetComponentInChildren<TMP_Text>(true);
            if (label == null)
            {
                return;
            }

            // Auto-sizing and wrapping are turned off so the preferred width measures the whole
            // label on one line at 40 pt.
            label.enableAutoSizing = false;
            label.fontSize = LocalizedButtonFontSize;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            // The forced mesh update makes the measurement reflect the text and font size just
            // assigned.
            label.ForceMeshUpdate(true, true);

            float preferredWidth = label.GetPreferredValues(label.text).x;
            // Example: a preferred width of 250.3 gives Ceil(314.3)=315, raised to the 340
            // minimum; 300 gives 364.
            float fittedWidth = Mathf.Max(
                minimumWidth,
                Mathf.Ceil(preferredWidth + LocalizedButtonHorizontalPadding));
            rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, fittedWidth);
        }

        private static void RebuildButtonRow(Button button)
        {
            if (button == null || !(button.transform.parent is RectTransform parentRectTransform))
            {
                return;
            }

            // The button's parent is rebuilt at once so its siblings reflow around the new width
            // in the same frame.
            LayoutRebuilder.ForceRebuildLayoutImmediate(parentRectTransform);
        }

        /// <summary>
        /// The Wishlist affordance on the prefab modals is a demo-era surface and is
        /// removed from the shipping UI. Called from Awake so it cannot be missed
        /// regardless of which path first opens a modal.
        /// </summary>
        private void HideWishlistButtons()
        {
            SetActive(demoCompletedWishlistButton != null ? demoCompletedWishlistButton.gameObject : null, false);
            SetActive(hundredPercentWishlistButton != null ? hundredPercentWishlistButton.gameObject : null, false);
        }

        private void HideAll()
        {
            // Resetting to None means a Keep Playing click while hidden acknowledges nothing
            // specific.
            displayedMilestone = DemoCompletionMilestone.None;
            SetActive(demoCompletedRoot, false);
            SetActive(hundredPercentRoot, false);
        }

        private static bool SetNamedText(GameObject root, string objectName, string localizationKey)
        {
            TMP_Text text = FindNamedText(root, objectName);
            if (text == null)
            {
                return false;
            }

            // Any LocalizedTextView on the label is pointed at the same key; the resolved text is
            // also written directly so it shows at once.
            if (text.TryGetComponent(out LocalizedTextView localizedText))
            {
                localizedText.SetLocalizationKey(localizationKey);
            }

            text.text = Loc.Get(localizationKey);
            return true;
        }

        /// <summary>
        /// Sets text that already carries its own placeholders, disabling the localized-key
        /// binding so the argument-formatted value is not overwritten.
        /// </summary>
        private static bool SetFormattedNamedText(GameObject root, string objectName, string text)
        {
            TMP_Text textView = FindNamedText(root, objectName);
            if (textView == null)
            {
                return false;
            }

            if (textView.TryGetComponent(out LocalizedTextView localizedText))
            {
                localizedText.enabled = false;
            }

            textView.text = text;
            return true;
        }

        private static TMP_Text FindNamedText(GameObject root, string objectName)
        {
            if (root == null)
            {
                return null;
            }

            // Inactive children are searched, and the first object with a matching name wins.
            TMP_Text[] texts = root.GetComponentsInChildren<TMP_Text>(true);
            for (int index = 0; index < texts.Length; index++)
            {
                TMP_Text candidate = texts[index];
                if (candidate == null
                    || !string.Equals(candidate.gameObject.name, objectName, StringComparison.Ordinal))
                {
                    continue;
                }

                return candidate;
            }

            return null;
        }

        private static bool SetButtonText(Button button, string localizationKey)
        {
            if (button == null)
            {
                return false;
            }

            // Uses the first TMP_Text under the button, the same one FitLocalizedButton measures.
            TMP_Text text = button.GetComponentInChildren<TMP_Text>(true);
            if (text == null)
            {
                return false;
            }

            text.text = Loc.Get(localizationKey);
            return true;
        }

        private static void DisableCopiedNewGameView(GameObject root)
        {
            // Checks only the root object itself, not its children.
            if (root != null && root.TryGetComponent(out NewGameCafeNameView newGameView))
            {
                newGameView.enabled = false;
            }
        }

        private static void SetActive(GameObject target, bool active)
        {
            // Skips SetActive when the state already matches, avoiding redundant enable or disable
            // callbacks.
            if (target != null && target.activeSelf != active)
            {
                target.SetActive(active);
            }
        }

        private static void BindButton(Button button, UnityEngine.Events.UnityAction listener)
        {
            if (button == null)
            {
                return;
            }

            // Removing before adding keeps the listener registered once, even across repeated
            // OnEnable calls.
            button.onClick.RemoveListener(listener);
            button.onClick.AddListener(listener);
        }

        private static void UnbindButton(Button button, UnityEngine.Events.UnityAction listener)
        {
            if (button != null)
            {
                button.onClick.RemoveListener(listener);
            }
        }
    }
}
