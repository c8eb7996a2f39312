/*
 * Switches a two-tab panel between Log and Cafe content, keeping the panel roots, selected
 * visuals, the Cafe button's interactable state, the signal/no-signal content and a localized
 * title in step. Awake and OnEnable rebind the buttons and reapply all state, then go through the
 * private SetActiveTab, which does nothing until both panel roots are assigned and refuses Cafe
 * while it is locked. The title can type in through a coroutine driven by unscaled time. A running
 * reveal is stopped before each new title is set, and it is snapped to the target text on disable
 * or destroy. A language-change subscription, taken only while the component is active and
 * enabled, refreshes the title and the no-signal placeholder text.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    public sealed class CafeLogCategoriesView : MonoBehaviour
    {
        public enum Tab
        {
            Log = 0,
            Cafe = 1
        }

        [SerializeField]
        [Tooltip("Button that opens the Log content inside Cafe Log.")]
        private Button logButton;

        [SerializeField]
        [Tooltip("Button that opens the Cafe content inside Cafe Log.")]
        private Button cafeButton;

        [SerializeField]
        [Tooltip("Panel root shown by the Log tab.")]
        private GameObject logPanelRoot;

        [SerializeField]
        [Tooltip("Panel root shown by the Cafe tab.")]
        private GameObject cafePanelRoot;

        [SerializeField]
        [Tooltip("Optional selected/pressed visual shown only while Log is active.")]
        private GameObject logSelectedVisual;

        [SerializeField]
        [Tooltip("Optional selected/pressed visual shown only while Cafe is active.")]
        private GameObject cafeSelectedVisual;

        [SerializeField]
        [Tooltip("Title text updated to match the active Log/Cafe tab.")]
        private TMP_Text titleText;

        [SerializeField]
        [Tooltip("Title shown while the Log tab is active.")]
        private string logTitleText = "Cafe Log";

        [SerializeField]
        [Tooltip("Title shown while the Cafe tab is active.")]
        private string cafeTitleText = "Cafe View";

        [SerializeField]
        [Tooltip("Whether the active tab title should type in when the tab changes.")]
        private bool titleTypewriterEnabled = true;

        [SerializeField]
        [Min(1f)]
        [Tooltip("Characters revealed per second while animating the active tab title.")]
        private float titleCharactersPerSecond = 24f;

        [SerializeField]
        [Tooltip("Tab shown when this view initializes.")]
        private Tab defaultTab = Tab.Cafe;

        [Header("Cafe Signal")]
        [SerializeField]
        [Tooltip("Content root shown inside the Cafe tab when the cafe signal is available. Uses the first Cafe panel child when empty.")]
        private GameObject cafeViewSignalRoot;

        [SerializeField]
        [Tooltip("Content root shown inside the Cafe tab while the cafe signal is unavailable. Created at runtime when empty.")]
        private GameObject cafeNoSignalRoot;

        [SerializeField]
        [Tooltip("Text shown by the generated Cafe tab no-signal placeholder.")]
        private string noSignalText = "No signal";

        /// <summary>
        /// Awake replaces this with defaultTab, but only when both panel roots exist. Otherwise
        /// SetActiveTab returns early and OnEnable reapplies this initial Cafe value.
        /// </summary>
        private Tab activeTab = Tab.Cafe;
        private Coroutine titleTypewriterRoutine;
        /// <summary>
        /// Holds the last title requested. StopTitleTypewriter(true) writes it, so an interrupted
        /// reveal still ends on the full title.
        /// </summary>
        private string titleTargetText = string.Empty;
        /// <summary>
        /// Starts false, so the no-signal content is shown until SetCafeSignalAvailable(true) is
        /// called.
        /// </summary>
        private bool cafeSignalAvailable;
        private bool cafeTabLocked;
        /// <summary>
        /// Records whether Cafe was showing when the lock began, so that unlocking can return to
        /// it.
        /// </summary>
        private bool restoreCafeTabWhenUnlocked;
        /// <summary>
        /// Holds the button's interactable value from before the lock. The flag below makes this
        /// snapshot single-use: it is taken once, restored once, then cleared.
        /// </summary>
        private bool cafeButtonInteractableBeforeLock = true;
        private bool hasStoredCafeButtonInteractable;
        private bool warnedMissingLogPanelRoot;
        private bool warnedMissingCafePanelRoot;
        /// <summary>
        /// Null while not subscribed. A non-null value blocks a second subscription.
        /// </summary>
        private System.IDisposable languageChangedSubscription;

        public Tab ActiveTab
        {
            get { return activeTab; }
        }

        /// <summary>
        /// Buttons and raycasts are set up first, then lock and signal state, then the default tab
        /// without animation, so the first title appears at once.
        /// </summary>
        private void Awake()
        {
            BindButtons();
            ConfigureDecorativeRaycasts();
            ApplyCafeButtonLockState();
            ApplyCafeSignalState();
            SetActiveTab(defaultTab, false);
        }

        /// <summary>
        /// On the first enable this repeats Awake's work. It restores the current tab rather than
        /// the default, so a re-enabled view keeps its last tab.
        /// </summary>
        private void OnEnable()
        {
            BindLanguageChangedEvent();
            BindButtons();
            ConfigureDecorativeRaycasts();
            ApplyCafeButtonLockState();
            ApplyCafeSignalState();
            SetActiveTab(activeTab, false);
        }

        /// <summary>
        /// Finishes any running title reveal on its target text, so it is never left half-typed.
        /// </summary>
        private void OnDisable()
        {
            ClearLanguageChangedEvent();
            StopTitleTypewriter(true);
        }

        private void OnDestroy()
        {
            ClearLanguageChangedEvent();
            StopTitleTypewriter(true);
            UnbindButtons();
        }

        public void ShowLog()
        {
            SetActiveTab(Tab.Log);
        }

        public void ShowCafe()
        {
            if (cafeTabLocked)
            {
                return;
            }

            SetActiveTab(Tab.Cafe);
        }

        /// <summary>
        /// The title animates only if the tab actually changes.
        /// </summary>
        public void SetActiveTab(Tab tab)
        {
            SetActiveTab(tab, true);
        }

        /// <summary>
        /// A call with the current value only reapplies the button state. Locking takes a snapshot
        /// of the button before forcing it non-interactable, remembers whether Cafe was active, and
        /// falls back to Log. Example: Cafe active, lock, and Log shows with the button disabled;
        /// unlock, and the button regains its old state and Cafe shows again with an animated
        /// title.
        /// </summary>
        public void SetCafeTabLocked(bool locked)
        {
            if (cafeTabLocked == locked)
            {
                ApplyCafeButtonLockState();
                return;
            }

            if (locked)
            {
                StoreCafeButtonInteractable();
                restoreCafeTabWhenUnlocked = activeTab == Tab.Cafe;
                cafeTabLocked = true;
                ApplyCafeButtonLockState();

                if (activeTab == Tab.Cafe)
                {
                    SetActiveTab(Tab.Log);
                }

                return;
            }

            cafeTabLocked = false;
            ApplyCafeButtonLockState();

            // The flag is read and cleared before switching, so each lock restores Cafe at most
            // once.
            bool shouldRestoreCafeTab = restoreCafeTabWhenUnlocked;
            restoreCafeTabWhenUnlocked = false;
            if (shouldRestoreCafeTab)
            {
                SetActiveTab(Tab.Cafe);
            }
        }

        /// <summary>
        /// An unchanged value still reapplies the state, so signal roots resolved or created since
        /// the last call get the right active state.
        /// </summary>
        public void SetCafeSignalAvailable(bool available)
        {
            if (cafeSignalAvailable == available)
            {
                ApplyCafeSignalState();
                return;
            }

            cafeSignalAvailable = available;
            ApplyCafeSignalState();
        }

        /// <summary>
        /// Subscribing here retries the language binding when the game root did not exist at
        /// OnEnable. The title animates only if both the caller asks for it and the tab differs:
        /// showing Log while Log is active sets the title instantly.
        /// </summary>
        private void SetActiveTab(Tab tab, bool animateTitleIfChanged)
        {
            BindLanguageChangedEvent();

            if (!CanShowTab())
            {
                return;
            }

            if (tab == Tab.Cafe && cafeTabLocked)
            {
                return;
            }

            bool tabChanged = activeTab != tab;
            activeTab = tab;
            ApplyState(activeTab);
            SetTitle(GetTitleText(activeTab), animateTitleIfChanged && tabChanged);
        }

        /// <summary>
        /// Both roots are checked without short-circuiting, so each missing reference gets its own
        /// warning, logged once per instance.
        /// </summary>
        private bool CanShowTab()
        {
            bool canShow = true;

            if (logPanelRoot == null)
            {
                WarnOnce(ref warnedMissingLogPanelRoot, "CafeLogCategoriesView requires a Log panel root reference.", this);
                canShow = false;
            }

            if (cafePanelRoot == null)
            {
                WarnOnce(ref warnedMissingCafePanelRoot, "CafeLogCategoriesView requires a Cafe panel root reference.", this);
                canShow = false;
            }

            return canShow;
        }

        /// <summary>
        /// Removing before adding keeps exactly one listener per button, even though Awake and
        /// OnEnable both call this.
        /// </summary>
        private void BindButtons()
        {
            if (logButton != null)
            {
                logButton.onClick.RemoveListener(ShowLog);
                logButton.onClick.AddListener(ShowLog);
            }

            if (cafeButton != null)
            {
                cafeButton.onClick.RemoveListener(ShowCafe);
                cafeButton.onClick.AddListener(ShowCafe);
            }
        }

        private void UnbindButtons()
        {
            if (logButton != null)
            {
                logButton.onClick.RemoveListener(ShowLog);
            }

            if (cafeButton != null)
            {
                cafeButton.onClick.RemoveListener(ShowCafe);
            }
        }

        /// <summary>
        /// The panels and selected visuals follow the tab. Lock and signal state are reapplied
        /// after them, and the signal step may create the no-signal root on first use.
        /// </summary>
        private void ApplyState(Tab tab)
        {
            SetActiveIfAssigned(logPanelRoot, tab == Tab.Log);
            SetActiveIfAssigned(cafePanelRoot, tab == Tab.Cafe);
            SetActiveIfAssigned(logSelectedVisual, tab == Tab.Log);
            SetActiveIfAssigned(cafeSelectedVisual, tab == Tab.Cafe);
            ApplyCafeButtonLockState();
            ApplyCafeSignalState();
        }

        /// <summary>
        /// The target is stored before stopping the previous reveal with false, because the new
        /// text is written right after. The title is then set at once, or typed in when animation
        /// is allowed.
        /// </summary>
        private void SetTitle(string title, bool animate)
        {
            if (titleText == null)
            {
                return;
            }

            string resolvedTitle = title ?? string.Empty;
            titleTargetText = resolvedTitle;
            StopTitleTypewriter(false);

            if (!animate || !CanAnimateTitle(resolvedTitle))
            {
                ApplyTitleImmediate(resolvedTitle);
                return;
            }

            titleTypewriterRoutine = StartCoroutine(PlayTitleTypewriter(resolvedTitle));
        }

        /// <summary>
        /// Sets the full text with zero visible characters and forces a mesh update, so
        /// textInfo.characterCount counts rendered characters, rich-text tags excluded. It falls
        /// back to the string length if textInfo is null.
        /// </summary>
        private IEnumerator PlayTitleTypewriter(string title)
        {
            TMP_Text targetText = titleText;
            string resolvedTitle = title ?? string.Empty;
            targetText.text = resolvedTitle;
            targetText.maxVisibleCharacters = 0;
            targetText.ForceMeshUpdate(false, false);

            int characterCount = targetText.textInfo != null
                ? targetText.textInfo.characterCount
                : resolvedTitle.Length;

            // Nothing to reveal, so the title is shown at once and the coroutine ends.
            if (characterCount <= 0)
            {
                ApplyTitleImmediate(resolvedTitle);
                titleTypewriterRoutine = null;
                yield break;
            }

            // The rate is floored at one character per second.
            float charactersPerSecond = Mathf.Max(1f, titleCharactersPerSecond);
            float revealedCharacters = 0f;
            int visibleCharacters = 0;

            while (visibleCharacters < characterCount)
            {
                // Ends quietly if the label is destroyed mid-reveal.
                if (targetText == null)
                {
                    titleTypewriterRoutine = null;
                    yield break;
                }

                // Unscaled time keeps the reveal moving while the time scale is zero. Example at
                // 24 characters per second with 1/60 s frames: revealedCharacters grows by 0.4
                // each frame, giving 1, 1, 2, 2, 2, 3 visible. The clamp's lower bound of 1 shows
                // something on the first frame, and its upper bound ends the loop.
                revealedCharacters += Time.unscaledDeltaTime * charactersPerSecond;
                int nextVisibleCharacters = Mathf.Clamp(
                    Mathf.CeilToInt(revealedCharacters),
                    1,
                    characterCount);

                if (nextVisibleCharacters != visibleCharacters)
                {
                    visibleCharacters = nextVisibleCharacters;
                    targetText.maxVisibleCharacters = visibleCharacters;
                }

                yield return null;
            }

            // Removes the visibility limit so later text changes are not cut off.
            if (targetText != null)
            {
                targetText.maxVisibleCharacters = int.MaxValue;
                targetText.text = resolvedTitle;
            }

            titleTypewriterRoutine = null;
        }

        /// <summary>
        /// Animation needs both this component and the title label to be active, because a
        /// coroutine cannot be started on an inactive object. Otherwise SetTitle applies the text
        /// at once.
        /// </summary>
        private bool CanAnimateTitle(string title)
        {
            return titleTypewriterEnabled
                && !string.IsNullOrEmpty(title)
                && titleCharactersPerSecond > 0f
                && isActiveAndEnabled
                && gameObject.activeInHierarchy
                && titleText != null
                && titleText.isActiveAndEnabled
                && titleText.gameObject.activeInHierarchy;
        }

        private void ApplyTitleImmediate(string title)
        {
            if (titleText == null)
            {
                return;
            }

            titleText.maxVisibleCharacters = int.MaxValue;
            titleText.text = title ?? string.Empty;
        }

        /// <summary>
        /// Does nothing when no reveal is running, so applyTargetText only matters while one is in
        /// progress.
        /// </summary>
        private void StopTitleTypewriter(bool applyTargetText)
        {
            if (titleTypewriterRoutine == null)
            {
                return;
            }

            StopCoroutine(titleTypewriterRoutine);
            titleTypewriterRoutine = null;

            if (applyTargetText)
            {
                ApplyTitleImmediate(titleTargetText);
            }
        }

        /// <summary>
        /// The title comes from CafeLogUiText for the current language, so it follows language
        /// changes.
        /// </summary>
        private string GetTitleText(Tab tab)
        {
            switch (tab)
            {
                case Tab.Log:
                    return CafeLogUiText.LogTitle(GetCurrentLanguageCode());
                case Tab.Cafe:
                    return CafeLogUiText.CafeTitle(GetCurrentLanguageCode());
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// The selected visuals are marked so that none of their graphics, inactive children
        /// included, catch pointer events.
        /// </summary>
        private void ConfigureDecorativeRaycasts()
        {
            DisableGraphicRaycasts(logSelectedVisual);
            DisableGraphicRaycasts(cafeSelectedVisual);
        }

        /// <summary>
        /// While locked, the button is forced non-interactable. After unlock, the snapshot is
        /// restored once and cleared. With no snapshot, the button's interactable value is left as
        /// it is.
        /// </summary>
        private void ApplyCafeButtonLockState()
        {
            if (cafeButton == null)
            {
                return;
            }

            if (cafeTabLocked)
            {
                cafeButton.interactable = false;
                return;
            }

            if (hasStoredCafeButtonInteractable)
            {
                cafeButton.interactable = cafeButtonInteractableBeforeLock;
                hasStoredCafeButtonInteractable = false;
            }
        }

        /// <summary>
        /// Only the first snapshot is kept until it is restored, so a repeated lock cannot capture
        /// the forced false value.
        /// </summary>
        private void StoreCafeButtonInteractable()
        {
            if (cafeButton == null || hasStoredCafeButtonInteractable)
            {
                return;
            }

            cafeButtonInteractableBeforeLock = cafeButton.interactable;
            hasStoredCafeButtonInteractable = true;
        }

        private void ApplyCafeSignalState()
        {
            ResolveCafeSignalRoots();
            SetActiveIfAssigned(cafeViewSignalRoot, cafeSignalAvailable);
            SetActiveIfAssigned(cafeNoSignalRoot, !cafeSignalAvailable);
        }

        /// <summary>
        /// Picks the first child of the Cafe panel that is not the no-signal root. The search runs
        /// before the placeholder is created, and SetParent appends it as the last child, so
        /// earlier children win. With no children, only the no-signal root is toggled.
        /// </summary>
        private void ResolveCafeSignalRoots()
        {
            if (cafePanelRoot == null)
            {
                return;
            }

            if (cafeViewSignalRoot == null)
            {
                Transform cafePanel = cafePanelRoot.transform;
                for (int i = 0; i < cafePanel.childCount; i++)
                {
                    Transform child = cafePanel.GetChild(i);
                    // Skips the generated placeholder on later calls, when the view root is still
                    // unassigned.
                    if (child == null || child.gameObject == cafeNoSignalRoot)
                    {
                        continue;
                    }

                    cafeViewSignalRoot = child.gameObject;
                    break;
                }
            }

            if (cafeNoSignalRoot == null)
            {
                cafeNoSignalRoot = CreateNoSignalRoot(cafePanelRoot.transform);
            }
        }

        /// <summary>
        /// Builds a text object stretched to fill the parent with zero offsets. Its text is taken
        /// from CafeLogUiText for the current language.
        /// </summary>
        private GameObject CreateNoSignalRoot(Transform parent)
        {
            GameObject root = new GameObject(
                "NoSignal",
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(TextMeshProUGUI));

            RectTransform rootRect = root.GetComponent<RectTransform>();
            rootRect.SetParent(parent, false);
            rootRect.anchorMin = Vector2.zero;
            rootRect.anchorMax = Vector2.one;
            rootRect.offsetMin = Vector2.zero;
            rootRect.offsetMax = Vector2.zero;

            TextMeshProUGUI text = root.GetComponent<TextMeshProUGUI>();
            text.text = CafeLogUiText.NoSignal(GetCurrentLanguageCode());
            text.alignment = TextAlignmentOptions.Center;
            text.fontSize = 36f;
            text.fontStyle = FontStyles.Bold;
            text.color = Color.black;
            // The placeholder never catches pointer events.
            text.raycastTarget = false;

            return root;
        }

        /// <summary>
        /// Skips when inactive, already subscribed or without a game root. Later SetActiveTab calls
        /// retry.
        /// </summary>
        private void BindLanguageChangedEvent()
        {
            if (!isActiveAndEnabled || languageChangedSubscription != null || !InternetCafeGameRoot.HasInstance)
            {
                return;
            }

            languageChangedSubscription = InternetCafeGameRoot.Instance.ApplicationEvents
                .Subscribe<LanguageChanged>(_ => RefreshLocalizedContent());
        }

        private void ClearLanguageChangedEvent()
        {
            languageChangedSubscription?.Dispose();
            languageChangedSubscription = null;
        }

        /// <summary>
        /// The title is replaced without animation. The placeholder text is updated only if the
        /// no-signal root carries a TMP_Text.
        /// </summary>
        private void RefreshLocalizedContent()
        {
            SetTitle(GetTitleText(activeTab), false);

            if (cafeNoSignalRoot != null)
            {
                TMP_Text noSignalText = cafeNoSignalRoot.GetComponent<TMP_Text>();
                if (noSignalText != null)
                {
                    noSignalText.text = CafeLogUiText.NoSignal(GetCurrentLanguageCode());
                }
            }
        }

        /// <summary>
        /// Falls back to "en" when there is no game root or no localization.
        /// </summary>
        private static string GetCurrentLanguageCode()
        {
            if (!InternetCafeGameRoot.HasInstance || InternetCafeGameRoot.Instance.Localization == null)
            {
                return "en";
            }

            return InternetCafeGameRoot.Instance.Localization.CurrentLanguage;
        }

        private static void SetActiveIfAssigned(GameObject target, bool active)
        {
            if (target != null)
            {
                target.SetActive(active);
            }
        }

        private static void DisableGraphicRaycasts(GameObject target)
        {
            if (target == null)
            {
                return;
            }

            Graphic[] graphics = target.GetComponentsInChildren<Graphic>(true);
            for (int i = 0; i < graphics.Length; i++)
            {
                graphics[i].raycastTarget = false;
            }
        }

        /// <summary>
        /// The flag is set before logging, so each flag produces at most one warning.
        /// </summary>
        private static void WarnOnce(ref bool warned, string message, Object context)
        {
            if (warned)
            {
                return;
            }

            warned = true;
            Debug.LogWarning(message, context);
        }
    }
}
