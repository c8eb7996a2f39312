/*
 * Runs the taskbar Start menu: it shows and hides a menu root GameObject, closes it when a pointer
 * press lands outside it, and wires its rows to game windows, settings, external links and a
 * confirmed quit. Rows left unassigned in the Inspector are found under the menu root by
 * GameObject name, or by localization key for Quit Game. Listeners are bound in OnEnable and
 * removed in OnDisable and OnDestroy, always removing before adding so repeated enables keep one
 * listener per row. Game windows other than Bombduster and Settings are built on first use as
 * siblings just after the Bombduster layer, and their draw order is sibling order: each open
 * handler places the opened window against the others, and TryHandleEscape reads that same order
 * to choose what Esc closes. FreeCell and CD player rows are cloned from the Solitaire row once
 * research unlocks them, and the menu grows by one row step for each visible clone.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// Only one instance per GameObject is allowed, because the component holds per-menu state such
    /// as the shown frame, the set of layers with backdrops and the cached window references.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class StartMenuView : MonoBehaviour
    {
        /// <summary>
        /// Localization keys used for dialog text and tooltips; the Quit Game key is also how
        /// ResolveQuitButton finds the Quit row when quitButton is unassigned, compared ordinally.
        /// </summary>
        private const string QuitGameLocalizationKey = "taskbar.start_menu.quit_game";
        private const string QuitConfirmationConfirmLocalizationKey = "taskbar.start_menu.quit_confirmation.confirm";
        private const string QuitConfirmationMessageLocalizationKey = "taskbar.start_menu.quit_confirmation.message";
        private const string QuitConfirmationTitleLocalizationKey = "taskbar.start_menu.quit_confirmation.title";
        private const string ComingSoonTooltipLocalizationKey = "taskbar.start_menu.tooltip.coming_soon";
        private const string DemoUnavailableTooltipLocalizationKey = "taskbar.start_menu.tooltip.demo_unavailable";
        /// <summary>
        /// Fallback link targets returned by the Resolved*Url properties whenever the matching
        /// serialized override is null, empty or whitespace.
        /// </summary>
        private const string DefaultWishlistUrl = "https://store.example/app/wishlist/";
        private const string DefaultFeedbackUrl = "https://feedback.example/form";
        private const string DefaultDiscordUrl = "https://chat.example/invite";
        /// <summary>
        /// GameObject names that ResolveButton matches with ordinal, case-sensitive equality;
        /// renaming a row in the hierarchy stops the runtime lookup from finding it when its field
        /// is unassigned.
        /// </summary>
        private const string WishlistButtonName = "Wishlist";
        private const string FeedbackButtonName = "Feedback";
        private const string DiscordButtonName = "Discord";

        /// <summary>
        /// Row names that ConfigureMenuTooltips gives the demo-unavailable tooltip; with no names
        /// in the array, that loop runs zero times.
        /// </summary>
        private static readonly string[] LockedButtonNames =
        {
        };

        private const string BombdusterButtonName = "Bombduster";
        private const string SyveTraButtonName = "SyveTra";
        private const string SolitaireButtonName = "Solitaire";
        private const string AchievementsButtonName = "Achievements";
        /// <summary>
        /// Child object names inside a menu row: EntryIconName is the Image that ShowEntryIcon
        /// turns on, and the padlock names are the child it turns off; Solitaire and Achievements
        /// rows share one padlock name, SyveTra uses EntryPadlockName.
        /// </summary>
        private const string AchievementsPadlockName = "IMG_1";
        private const string SolitaireLabelLocalizationKey = "taskbar.start_menu.solitaire";
        private const string EntryIconName = "IMG";
        private const string EntryPadlockName = "IMG_2";
        private const string SolitairePadlockName = "IMG_1";
        /// <summary>
        /// These names serve twice: SyveTra-style lookups are not used for them; SyncResearchEntry
        /// names each cloned row after them, and IsGameFeatureUnlocked passes them as research
        /// feature IDs.
        /// </summary>
        private const string FreeCellButtonName = "FreeCell";
        private const string FreeCellLabelLocalizationKey = "taskbar.start_menu.freecell";
        private const string CdPlayerButtonName = "CdPlayer";
        private const string CdPlayerLabelLocalizationKey = "taskbar.start_menu.cd_player";

        /// <summary>
        /// When null, ResolveMenuRoot uses this component's own GameObject, so hiding the menu
        /// deactivates this object, which runs OnDisable and unbinds every row until the next Show
        /// re-enables it.
        /// </summary>
        [SerializeField]
        [Tooltip("Start menu root shown by the taskbar Start button. Uses this GameObject when empty.")]
        private GameObject menuRoot;
        [SerializeField]
        [Tooltip("Settings entry inside the Start menu.")]
        private Button settingsButton;
        /// <summary>
        /// Needed by HandleSettingsClicked and TryHandleEscape; its WindowRoot is the layer that
        /// AttachPopupBackdrops gives a backdrop.
        /// </summary>
        [SerializeField]
        [Tooltip("Settings window opened by the Settings entry.")]
        private SettingsTabsView settingsView;
        [SerializeField]
        [Tooltip("Quit Game entry inside the Start menu. When empty, the localized Quit Game entry is resolved at runtime.")]
        private Button quitButton;

        [Header("Games")]
        [SerializeField]
        [Tooltip("Bombduster entry inside the Start menu. When empty, it is resolved by name at runtime.")]
        private Button bombdusterButton;
        /// <summary>
        /// Anchor for every window built at runtime: each is created under this window's parent at
        /// its sibling index plus one, so without this reference SyveTra, Solitaire, Achievements,
        /// Auto Builder, FreeCell and CD player cannot be built.
        /// </summary>
        [SerializeField]
        [Tooltip("Bombduster window opened by the Bombduster entry.")]
        private BombdusterWindowView bombdusterWindow;
        [SerializeField]
        [Tooltip("SyveTra entry inside the Start menu. When empty, it is resolved by name at runtime. The SyveTra window itself is built at runtime next to the Bombduster layer.")]
        private Button syveTraButton;
        /// <summary>
        /// Window and row references below are filled at runtime by the Resolve* and Sync* methods
        /// and cached; each stays null until its first successful build.
        /// </summary>
        private SyveTraWindowView syveTraWindow;
        private Button solitaireButton;
        private SolitaireWindowView solitaireWindow;
        private Button freeCellButton;
        private FreeCellWindowView freeCellWindow;
        private Button cdPlayerButton;
        private CdPlayerWindowView cdPlayerWindow;
        /// <summary>
        /// Height already added to the menu window for visible research rows;
        /// UpdateResearchEntriesHeight applies only the difference from this value, so repeated
        /// refreshes do not keep growing the window.
        /// </summary>
        private float researchEntriesExtraHeight;
        [SerializeField]
        [Tooltip("Achievements entry inside the Start menu. When empty, it is resolved by name at runtime. The Achievements window is loaded from Resources/InternetCafeIdle/PF_AchievementsWindow next to the Bombduster layer.")]
        private Button achievementsButton;
        private AchievementsWindowView achievementsWindow;
        private AutoBuilderWindowView autoBuilderWindow;
        private bool warnedMissingAutoBuilderWindow;

        /// <summary>
        /// Each warned* flag limits its warning to one log per instance; warnedMissingQuitButton is
        /// reset once the button is found, so it can warn again if a later lookup fails.
        /// </summary>
        private bool warnedMissingAchievementsWindow;
        private bool warnedMissingSettingsView;
        private bool warnedMissingQuitButton;
        private bool warnedMissingSyveTraParent;
        /// <summary>
        /// Set just before Application.Quit so a repeated click or a second confirmation cannot
        /// save and quit twice.
        /// </summary>
        private bool quitRequested;
        /// <summary>
        /// Subscription token from the application event bus; non-null means language changes
        /// already trigger ConfigureMenuTooltips, and BindLanguageChangedEvent will not subscribe
        /// again.
        /// </summary>
        private IDisposable languageChangedSubscription;
        /// <summary>
        /// Frame on which the menu was last enabled or shown; LateUpdate ignores pointer presses on
        /// exactly this frame, starting at -1 so no real frame matches before the first enable.
        /// </summary>
        private int shownFrame = -1;

        [Header("External Links")]
        [SerializeField]
        [Tooltip("Optional store page override opened by the Wishlist entry. Uses the Internet Cafe 98 Steam page when empty.")]
        private string wishlistUrl = DefaultWishlistUrl;
        [SerializeField]
        [Tooltip("Wishlist entry inside the Start menu. When empty, it is resolved by name at runtime.")]
        private Button wishlistButton;
        [SerializeField]
        [Tooltip("Optional Google Forms page override opened by the Feedback entry. Uses the Internet Cafe 98 feedback form when empty.")]
        private string feedbackUrl = DefaultFeedbackUrl;
        [SerializeField]
        [Tooltip("Feedback entry inside the Start menu. When empty, it is resolved by name at runtime.")]
        private Button feedbackButton;
        [SerializeField]
        [Tooltip("Discord invite opened by the Discord entry.")]
        private string discordInviteUrl = DefaultDiscordUrl;
        [SerializeField]
        [Tooltip("Discord entry inside the Start menu. When empty, it is resolved by name at runtime.")]
        private Button discordButton;
        /// <summary>
        /// Layers that already received a PopupBackdrop; HashSet.Add returning false is what stops
        /// AttachPopupBackdrops from attaching a second backdrop when it runs again after a new
        /// window is built.
        /// </summary>
        private readonly HashSet<Transform> backdropAttachedLayers = new HashSet<Transform>();

        /// <summary>
        /// Raised with the new state only when SetVisible actually changes the root's active flag,
        /// never on a redundant Show or Hide.
        /// </summary>
        public event Action<bool> VisibilityChanged;

        public bool IsVisible
        {
            // Reads activeSelf rather than activeInHierarchy, so it reports the root's own flag
            // even while a parent is inactive.
            get { return ResolveMenuRoot().activeSelf; }
        }

        public bool IsMenuOrWindowVisible
        {
            get
            {
                // True when the menu or any of the listed windows is open; the Auto Builder window
                // is reported on its own by IsAutoBuilderWindowVisible.
                return IsVisible
                    || (settingsView != null && settingsView.IsVisible)
                    || (achievementsWindow != null && achievementsWindow.IsVisible)
                    || (solitaireWindow != null && solitaireWindow.IsVisible)
                    || (freeCellWindow != null && freeCellWindow.IsVisible)
                    || (cdPlayerWindow != null && cdPlayerWindow.IsVisible)
                    || (syveTraWindow != null && syveTraWindow.IsVisible)
                    || (bombdusterWindow != null && bombdusterWindow.IsVisible);
            }
        }

        public bool IsAutoBuilderWindowVisible
        {
            get { return autoBuilderWindow != null && autoBuilderWindow.IsVisible; }
        }

        public bool HasValidWishlistUrl
        {
            get
            {
                string _;
                // Only validates; the normalized string is thrown away and nothing is opened.
                return TryNormalizeExternalUrl(ResolvedWishlistUrl, out _);
            }
        }

        /// <summary>
        /// Each Resolved*Url falls back to its default only for null, empty or whitespace text; a
        /// non-blank but malformed override is returned unchanged and rejected later by
        /// TryNormalizeExternalUrl.
        /// </summary>
        private string ResolvedWishlistUrl
        {
            get { return string.IsNullOrWhiteSpace(wishlistUrl) ? DefaultWishlistUrl : wishlistUrl; }
        }

        private string ResolvedDiscordUrl
        {
            get { return string.IsNullOrWhiteSpace(discordInviteUrl) ? DefaultDiscordUrl : discordInviteUrl; }
        }

        private string ResolvedFeedbackUrl
        {
            get { return string.IsNullOrWhiteSpace(feedbackUrl) ? DefaultFeedbackUrl : feedbackUrl; }
        }

        /// <summary>
        /// Binds every row each time the component is enabled. BindSolitaireButton must run before
        /// RefreshResearchEntries, which clones the Solitaire row, and the link rows are resolved
        /// before ConfigureMenuTooltips reads them. Setting shownFrame first keeps the press that
        /// enabled the menu from closing it in this frame's LateUpdate.
        /// </summary>
        private void OnEnable()
        {
            shownFrame = UnityEngine.Time.frameCount;
            BindSettingsButton();
            BindBombdusterButton();
            BindSyveTraButton();
            BindSolitaireButton();
            RefreshResearchEntries();
            BindAchievementsButton();
            BindQuitButton();
            BindExternalLinkButtons();
            BindLanguageChangedEvent();
            ConfigureMenuTooltips();
            AttachPopupBackdrops();
        }

        /// <summary>
        /// Retries the language subscription for the case where no game root existed during
        /// OnEnable, then configures tooltips again; if the root is still missing, no subscription
        /// is made until the next enable.
        /// </summary>
        private void Start()
        {
            if (languageChangedSubscription == null)
            {
                BindLanguageChangedEvent();
            }

            ConfigureMenuTooltips();
        }

        /// <summary>
        /// Closes the menu on any pointer press outside its rect, checked after Update so this
        /// frame's input is settled. Example: a taskbar click shows the menu on frame 100, and that
        /// same press on frame 100 is skipped; a press outside on frame 101 calls Hide, which does
        /// nothing if the menu is already hidden.
        /// </summary>
        private void LateUpdate()
        {
            Vector2 pointerPosition;
            if (UnityEngine.Time.frameCount == shownFrame
                || !TryGetPointerPressPosition(out pointerPosition)
                || IsPointerInsideMenu(pointerPosition))
            {
                return;
            }

            Hide();
        }

        /// <summary>
        /// Unbinds every row and drops the language subscription; OnDestroy repeats the same steps,
        /// and each one checks for a missing button or a null subscription, so running both leaves
        /// nothing to undo twice.
        /// </summary>
        private void OnDisable()
        {
            UnbindSettingsButton();
            UnbindBombdusterButton();
            UnbindSyveTraButton();
            UnbindSolitaireButton();
            UnbindAchievementsButton();
            UnbindQuitButton();
            UnbindExternalLinkButtons();
            ClearLanguageChangedEvent();
        }

        private void OnDestroy()
        {
            UnbindSettingsButton();
            UnbindBombdusterButton();
            UnbindSyveTraButton();
            UnbindSolitaireButton();
            UnbindAchievementsButton();
            UnbindQuitButton();
            UnbindExternalLinkButtons();
            ClearLanguageChangedEvent();
        }

        public void Toggle()
        {
            SetVisible(!IsVisible);
        }

        public void Show()
        {
            SetVisible(true);
        }

        public void Hide()
        {
            SetVisible(false);
        }

        /// <summary>
        /// Closes the top-most open item and returns true, or returns false when nothing was open
        /// so the caller can treat Esc otherwise. Settings wins outright; FreeCell and CD player
        /// close only when IsFrontMostLayer holds; Auto Builder, Achievements, Solitaire and
        /// SyveTra each close only when in front of every open window named in their own condition;
        /// Bombduster follows, and the menu itself comes last.
        /// </summary>
        public bool TryHandleEscape()
        {
            if (settingsView != null && settingsView.IsVisible)
            {
                settingsView.Hide();
                return true;
            }

            var bombdusterOpen = bombdusterWindow != null && bombdusterWindow.IsVisible;
            var syveTraOpen = syveTraWindow != null && syveTraWindow.IsVisible;
            var solitaireOpen = solitaireWindow != null && solitaireWindow.IsVisible;
            var achievementsOpen = achievementsWindow != null && achievementsWindow.IsVisible;

            // Example: with FreeCell and Solitaire both open and FreeCell at a lower sibling
            // index, IsFrontMostLayer fails here and Esc falls through to the later checks.
            if (freeCellWindow != null && freeCellWindow.IsVisible
                && IsFrontMostLayer(freeCellWindow.transform))
            {
                freeCellWindow.HandleEscape();
                return true;
            }

            if (cdPlayerWindow != null && cdPlayerWindow.IsVisible
                && IsFrontMostLayer(cdPlayerWindow.transform))
            {
                cdPlayerWindow.Close();
                return true;
            }

            // A window that is closed or missing does not block this check; each open one among
            // Bombduster, SyveTra, Solitaire and Achievements must have the Auto Builder in front
            // of it.
            if (autoBuilderWindow != null && autoBuilderWindow.IsVisible
                && (!bombdusterOpen || autoBuilderWindow.IsInFrontOf(bombdusterWindow.transform))
                && (!syveTraOpen || autoBuilderWindow.IsInFrontOf(syveTraWindow.transform))
                && (!solitaireOpen || autoBuilderWindow.IsInFrontOf(solitaireWindow.transform))
                && (!achievementsOpen || autoBuilderWindow.IsInFrontOf(achievementsWindow.transform)))
            {
                autoBuilderWindow.HandleEscape();
                return true;
            }

            if (achievementsWindow != null && achievementsWindow.IsVisible
                && (!bombdusterOpen || achievementsWindow.IsInFrontOf(bombdusterWindow.transform))
                && (!syveTraOpen || achievementsWindow.IsInFrontOf(syveTraWindow.transform))
                && (!solitaireOpen || achievementsWindow.IsInFrontOf(solitaireWindow.transform)))
            {
                achievementsWindow.Close();
                return true;
            }

            if (solitaireWindow != null && solitaireWindow.IsVisible
                && (!bombdusterOpen || solitaireWindow.IsInFrontOf(bombdusterWindow.transform))
                && (!syveTraOpen || solitaireWindow.IsInFrontOf(syveTraWindow.transform)))
            {
                solitaireWindow.HandleEscape();
                return true;
            }

            if (syveTraWindow != null && syveTraWindow.IsVisible
                && (!bombdusterOpen || syveTraWindow.IsInFrontOf(bombdusterWindow.transform)))
            {
                syveTraWindow.HandleEscape();
                return true;
            }

            if (bombdusterOpen)
            {
                bombdusterWindow.Close();
                return true;
            }

            // With no window handled, Esc closes the menu only when it is open; returning false
            // leaves the key to the caller.
            if (!IsVisible)
            {
                return false;
            }

            Hide();
            return true;
        }

        /// <summary>
        /// Passed as the last argument of PopupBackdrop.Attach for FreeCell and CD player; it
        /// returns false on every call.
        /// </summary>
        private static bool KeepGameWindowOpen()
        {
            return false;
        }

        /// <summary>
        /// Gives each existing window layer a backdrop once. It runs again after each window is
        /// built on demand, which is how windows created later get their backdrop. Settings gets a
        /// predicate that is false while its GameSettingsView page reports IsBusy; FreeCell and CD
        /// player get a predicate reading their own IsVisible.
        /// </summary>
        private void AttachPopupBackdrops()
        {
            if (settingsView != null)
            {
                var settingsLayer = settingsView.WindowRoot;
                if (settingsLayer != null && backdropAttachedLayers.Add(settingsLayer))
                {
                    // Looked up once, inactive children included; if no page is found the
                    // predicate is true on every call.
                    var settingsPage = settingsView.GetComponentInChildren<GameSettingsView>(true);
                    PopupBackdrop.Attach(settingsLayer, settingsView.Hide, null,
                        () => settingsPage == null || !settingsPage.IsBusy);
                }
            }

            // Add returns false for a layer already handled, so a second call skips the attach.
            if (freeCellWindow != null && backdropAttachedLayers.Add(freeCellWindow.transform))
            {
                PopupBackdrop.Attach(freeCellWindow.transform, freeCellWindow.HandleEscape,
                    () => freeCellWindow.IsVisible,
                    KeepGameWindowOpen);
            }

            if (cdPlayerWindow != null && backdropAttachedLayers.Add(cdPlayerWindow.transform))
            {
                PopupBackdrop.Attach(cdPlayerWindow.transform, cdPlayerWindow.Close,
                    () => cdPlayerWindow.IsVisible,
                    KeepGameWindowOpen);
            }

            if (achievementsWindow != null && backdropAttachedLayers.Add(achievementsWindow.transform))
            {
                PopupBackdrop.Attach(achievementsWindow.transform, achievementsWindow.Close);
            }
        }

        /// <summary>
        /// Attaches backdrops before showing so the settings layer has one on first use, then hides
        /// the menu; with no settings reference it only warns, once per instance.
        /// </summary>
        private void HandleSettingsClicked()
        {
            if (settingsView == null)
            {
                if (!warnedMissingSettingsView)
                {
                    warnedMissingSettingsView = true;
                    Debug.LogWarning("StartMenuView requires a SettingsTabsView reference.", this);
                }

                return;
            }

            AttachPopupBackdrops();
            settingsView.Show();
            Hide();
        }

        /// <summary>
        /// Entry point bound to the Quit row. Does nothing where the platform cannot quit or once
        /// quit has begun; otherwise asks the UI root for a confirmation dialog whose confirm
        /// callback is ConfirmQuitGame and whose last argument is null. If no dialog can be shown,
        /// only a warning is logged and the game keeps running.
        /// </summary>
        public void QuitGame()
        {
            if (!RuntimePlatformCapabilities.Current.SupportsApplicationQuit)
            {
                return;
            }

            if (quitRequested)
            {
                return;
            }

            var uiRoot = InternetCafeUiRoot.Instance;
            if (uiRoot == null || !uiRoot.TryShowConfirmation(
                Loc.Get(QuitConfirmationTitleLocalizationKey),
                Loc.Get(QuitConfirmationMessageLocalizationKey),
                Loc.Get(QuitConfirmationConfirmLocalizationKey),
                ConfirmQuitGame,
                null))
            {
                Debug.LogWarning("Cannot request quit confirmation because the UI confirmation dialog is unavailable.", this);
            }
        }

        /// <summary>
        /// Tries a final save through the game root when it has a context, logs but does not stop
        /// on a missing root or a failed save, then marks quit as requested and calls
        /// Application.Quit. The repeat check stops a second confirmation from saving again before
        /// the application exits.
        /// </summary>
        private void ConfirmQuitGame()
        {
            if (quitRequested)
            {
                return;
            }

            if (!InternetCafeGameRoot.HasInstance)
            {
                Debug.LogWarning("InternetCafeGameRoot is unavailable, so quit is continuing without a final save.", this);
            }
            else
            {
                var gameRoot = InternetCafeGameRoot.Instance;
                if (gameRoot.HasContext)
                {
                    var result = gameRoot.SaveBeforeQuit();
                    if (result.Failed)
                    {
                        Debug.LogWarning("Quit is continuing without a successful final save: " + result.Message, this);
                    }
                }
            }

            quitRequested = true;
            Application.Quit();
        }

        /// <summary>
        /// Single path for showing and hiding; it returns early when the root already has the
        /// requested state, so VisibilityChanged fires only on real changes. Showing refreshes
        /// research rows first so newly unlocked games appear; hiding clears a selection inside the
        /// menu before the root is deactivated.
        /// </summary>
        private void SetVisible(bool visible)
        {
            var root = ResolveMenuRoot();
            if (root.activeSelf == visible)
            {
                return;
            }

            if (visible)
            {
                // The press that opens the menu must not also count as an outside click.
                shownFrame = UnityEngine.Time.frameCount;
                RefreshResearchEntries();
            }
            else
            {
                ClearMenuSelection(root);
            }

            root.SetActive(visible);
            VisibilityChanged?.Invoke(visible);
        }

        private void BindSettingsButton()
        {
            if (settingsButton == null)
            {
                return;
            }

            // Remove before add, so enabling more than once leaves a single listener rather than
            // one per enable.
            settingsButton.onClick.RemoveListener(HandleSettingsClicked);
            settingsButton.onClick.AddListener(HandleSettingsClicked);
        }

        private void UnbindSettingsButton()
        {
            if (settingsButton != null)
            {
                settingsButton.onClick.RemoveListener(HandleSettingsClicked);
            }
        }

        private void BindBombdusterButton()
        {
            // Keeps an assigned reference; otherwise finds the row by name and stores it in the
            // field so UnbindBombdusterButton can reach the same button.
            bombdusterButton = ResolveButton(bombdusterButton, BombdusterButtonName);
            if (bombdusterButton == null)
            {
                return;
            }

            bombdusterButton.onClick.RemoveListener(HandleBombdusterClicked);
            bombdusterButton.onClick.AddListener(HandleBombdusterClicked);
        }

        private void UnbindBombdusterButton()
        {
            if (bombdusterButton != null)
            {
                bombdusterButton.onClick.RemoveListener(HandleBombdusterClicked);
            }
        }

        /// <summary>
        /// Opens Bombduster, then places every other existing window against the Bombduster layer
        /// through PlaceLayer with false, the same flag SendResearchWindowsBehind uses for FreeCell
        /// and CD player, and hides the menu. With no Bombduster reference it logs a warning on
        /// every click.
        /// </summary>
        private void HandleBombdusterClicked()
        {
            if (bombdusterWindow == null)
            {
                Debug.LogWarning("StartMenuView requires a BombdusterWindowView reference.", this);
                return;
            }

            AttachPopupBackdrops();
            bombdusterWindow.Open();
            if (syveTraWindow != null)
            {
                syveTraWindow.PlaceLayer(bombdusterWindow.transform, false);
            }
            if (solitaireWindow != null)
            {
                solitaireWindow.PlaceLayer(bombdusterWindow.transform, false);
            }
            if (achievementsWindow != null)
            {
                achievementsWindow.PlaceLayer(bombdusterWindow.transform, false);
            }
            if (autoBuilderWindow != null)
            {
                autoBuilderWindow.PlaceLayer(bombdusterWindow.transform, false);
            }
            SendResearchWindowsBehind(bombdusterWindow.transform);
            Hide();
        }

        private void BindSyveTraButton()
        {
            syveTraButton = ResolveButton(syveTraButton, SyveTraButtonName);
            if (syveTraButton == null)
            {
                return;
            }

            syveTraButton.onClick.RemoveListener(HandleSyveTraClicked);
            syveTraButton.onClick.AddListener(HandleSyveTraClicked);
            // With no theme loaded the sprite is null, so the row keeps its current icon sprite,
            // but the icon is still shown and the padlock hidden.
            var theme = SyveTraTheme.Load();
            ShowEntryIcon(syveTraButton, theme != null ? theme.StartMenuIcon : null, EntryPadlockName);
        }

        private void UnbindSyveTraButton()
        {
            if (syveTraButton != null)
            {
                syveTraButton.onClick.RemoveListener(HandleSyveTraClicked);
            }
        }

        /// <summary>
        /// Order is chained: SyveTra is placed with true against Bombduster, and Solitaire,
        /// Achievements and Auto Builder are placed with false against SyveTra. If the window
        /// cannot be built the method returns before Hide, so the menu stays open.
        /// </summary>
        private void HandleSyveTraClicked()
        {
            var window = ResolveSyveTraWindow();
            if (window == null)
            {
                return;
            }

            window.Open();
            if (bombdusterWindow != null)
            {
                window.PlaceLayer(bombdusterWindow.transform, true);
            }
            if (solitaireWindow != null)
            {
                solitaireWindow.PlaceLayer(window.transform, false);
            }
            if (achievementsWindow != null)
            {
                achievementsWindow.PlaceLayer(window.transform, false);
            }
            if (autoBuilderWindow != null)
            {
                autoBuilderWindow.PlaceLayer(window.transform, false);
            }
            SendResearchWindowsBehind(window.transform);
            Hide();
        }

        /// <summary>
        /// Builds the window once under Bombduster's parent at Bombduster's sibling index plus one,
        /// e.g. index 4 when Bombduster is at 3, then attaches its backdrop. Without Bombduster or
        /// its parent it warns once and returns null, and the next click tries again.
        /// </summary>
        private SyveTraWindowView ResolveSyveTraWindow()
        {
            if (syveTraWindow != null)
            {
                return syveTraWindow;
            }

            var bombduster = bombdusterWindow != null ? bombdusterWindow.transform : null;
            if (bombduster == null || bombduster.parent == null)
            {
                if (!warnedMissingSyveTraParent)
                {
                    warnedMissingSyveTraParent = true;
                    Debug.LogWarning("StartMenuView needs the Bombduster window reference to place the SyveTra window.", this);
                }

                return null;
            }

            syveTraWindow = SyveTraWindowView.Create(bombduster.parent, bombduster.GetSiblingIndex() + 1);
            AttachPopupBackdrops();
            return syveTraWindow;
        }

        /// <summary>
        /// Toggles the Auto Builder window, loaded from
        /// Resources/InternetCafeIdle/PF_AutoBuilderWindow, built above the
        /// bombduster layer like the other start menu windows.
        /// </summary>
        public void ToggleAutoBuilderWindow()
        {
            // A second call closes the window; the unlock check below applies only to opening.
            if (IsAutoBuilderWindowVisible)
            {
                autoBuilderWindow.Close();
                return;
            }

            InternetCafeGameContext context;
            // Opening needs a game context whose AutoBuilder exists and reports IsUnlocked;
            // otherwise the call does nothing and logs nothing.
            if (!InternetCafeGameRoot.TryGetContext(out context)
                || context.AutoBuilder == null
                || !context.AutoBuilder.IsUnlocked)
            {
                return;
            }

            var window = ResolveAutoBuilderWindow();
            if (window == null)
            {
                return;
            }

            // Placed with true against each existing game window, so up to four PlaceLayer calls
            // run, and FreeCell and CD player are then placed against it. Unlike the menu's game
            // rows, this path does not hide the menu.
            window.Open();
            if (bombdusterWindow != null)
            {
                window.PlaceLayer(bombdusterWindow.transform, true);
            }
            if (syveTraWindow != null)
            {
                window.PlaceLayer(syveTraWindow.transform, true);
            }
            if (solitaireWindow != null)
            {
                window.PlaceLayer(solitaireWindow.transform, true);
            }
            if (achievementsWindow != null)
            {
                window.PlaceLayer(achievementsWindow.transform, true);
            }
            SendResearchWindowsBehind(window.transform);
        }

        /// <summary>
        /// Builds once at Bombduster's sibling index plus one; it attaches no backdrop, and it
        /// warns once whenever no window results, including when Create itself returns null.
        /// </summary>
        private AutoBuilderWindowView ResolveAutoBuilderWindow()
        {
            if (autoBuilderWindow != null)
            {
                return autoBuilderWindow;
            }

            var bombduster = bombdusterWindow != null ? bombdusterWindow.transform : null;
            if (bombduster != null && bombduster.parent != null)
            {
                autoBuilderWindow = AutoBuilderWindowView.Create(bombduster.parent, bombduster.GetSiblingIndex() + 1);
            }

            if (autoBuilderWindow == null && !warnedMissingAutoBuilderWindow)
            {
                warnedMissingAutoBuilderWindow = true;
                Debug.LogWarning("StartMenuView could not open the Auto Builder window: it needs the Bombduster window reference and the prefab at Resources/InternetCafeIdle/PF_AutoBuilderWindow.", this);
            }

            return autoBuilderWindow;
        }

        /// <summary>
        /// Forces the row interactable, binds its click once, passes its label and key to
        /// LocalizedTextView.Ensure, and shows its icon with the theme sprite when a theme loads.
        /// </summary>
        private void BindSolitaireButton()
        {
            solitaireButton = ResolveButton(solitaireButton, SolitaireButtonName);
            if (solitaireButton == null)
            {
                return;
            }

            solitaireButton.interactable = true;
            solitaireButton.onClick.RemoveListener(HandleSolitaireClicked);
            solitaireButton.onClick.AddListener(HandleSolitaireClicked);
            var label = solitaireButton.GetComponentInChildren<TMP_Text>(true);
            LocalizedTextView.Ensure(label, SolitaireLabelLocalizationKey);
            var theme = SolitaireTheme.Load();
            ShowEntryIcon(solitaireButton, theme != null ? theme.StartMenuIcon : null, SolitairePadlockName);
        }

        private void UnbindSolitaireButton()
        {
            if (solitaireButton != null)
            {
                solitaireButton.onClick.RemoveListener(HandleSolitaireClicked);
            }
        }

        /// <summary>
        /// Solitaire is placed with true against Bombduster and SyveTra, while Achievements and
        /// Auto Builder are placed against it with false; as with SyveTra, a failed build leaves
        /// the menu open.
        /// </summary>
        private void HandleSolitaireClicked()
        {
            var window = ResolveSolitaireWindow();
            if (window == null)
            {
                return;
            }

            window.Open();
            if (bombdusterWindow != null)
            {
                window.PlaceLayer(bombdusterWindow.transform, true);
            }
            if (syveTraWindow != null)
            {
                window.PlaceLayer(syveTraWindow.transform, true);
            }
            if (achievementsWindow != null)
            {
                achievementsWindow.PlaceLayer(window.transform, false);
            }
            if (autoBuilderWindow != null)
            {
                autoBuilderWindow.PlaceLayer(window.transform, false);
            }
            SendResearchWindowsBehind(window.transform);
            Hide();
        }

        /// <summary>
        /// Without Bombduster or its parent it logs on every attempt, since there is no warned flag
        /// for Solitaire; success also attaches the new layer's backdrop.
        /// </summary>
        private SolitaireWindowView ResolveSolitaireWindow()
        {
            if (solitaireWindow != null)
            {
                return solitaireWindow;
            }

            var bombduster = bombdusterWindow != null ? bombdusterWindow.transform : null;
            if (bombduster == null || bombduster.parent == null)
            {
                Debug.LogWarning("StartMenuView needs the Bombduster window reference to place the Solitaire window.", this);
                return null;
            }

            solitaireWindow = SolitaireWindowView.Create(bombduster.parent, bombduster.GetSiblingIndex() + 1);
            AttachPopupBackdrops();
            return solitaireWindow;
        }

        /// <summary>
        /// Passes no sprite, so the row keeps its existing icon image and only the padlock child is
        /// hidden.
        /// </summary>
        private void BindAchievementsButton()
        {
            achievementsButton = ResolveButton(achievementsButton, AchievementsButtonName);
            if (achievementsButton == null)
            {
                return;
            }

            achievementsButton.interactable = true;
            achievementsButton.onClick.RemoveListener(HandleAchievementsClicked);
            achievementsButton.onClick.AddListener(HandleAchievementsClicked);
            ShowEntryIcon(achievementsButton, null, AchievementsPadlockName);
        }

        private void UnbindAchievementsButton()
        {
            if (achievementsButton != null)
            {
                achievementsButton.onClick.RemoveListener(HandleAchievementsClicked);
            }
        }

        /// <summary>
        /// Unlike SyveTra and Solitaire, a failed build still hides the menu. On success
        /// Achievements is placed with true against Bombduster, SyveTra and Solitaire, and only
        /// Auto Builder is placed against it.
        /// </summary>
        private void HandleAchievementsClicked()
        {
            var window = ResolveAchievementsWindow();
            if (window == null)
            {
                Hide();
                return;
            }

            window.Open();
            if (bombdusterWindow != null)
            {
                window.PlaceLayer(bombdusterWindow.transform, true);
            }
            if (syveTraWindow != null)
            {
                window.PlaceLayer(syveTraWindow.transform, true);
            }
            if (solitaireWindow != null)
            {
                window.PlaceLayer(solitaireWindow.transform, true);
            }
            if (autoBuilderWindow != null)
            {
                autoBuilderWindow.PlaceLayer(window.transform, false);
            }
            SendResearchWindowsBehind(window.transform);
            Hide();
        }

        /// <summary>
        /// The backdrop is attached only when creation is attempted; a warning is logged once when
        /// the window is still null afterwards.
        /// </summary>
        private AchievementsWindowView ResolveAchievementsWindow()
        {
            if (achievementsWindow != null)
            {
                return achievementsWindow;
            }

            var bombduster = bombdusterWindow != null ? bombdusterWindow.transform : null;
            if (bombduster != null && bombduster.parent != null)
            {
                achievementsWindow = AchievementsWindowView.Create(bombduster.parent, bombduster.GetSiblingIndex() + 1);
                AttachPopupBackdrops();
            }

            if (achievementsWindow == null && !warnedMissingAchievementsWindow)
            {
                warnedMissingAchievementsWindow = true;
                Debug.LogWarning("StartMenuView could not open the Achievements window: it needs the Bombduster window reference and the prefab at Resources/InternetCafeIdle/PF_AchievementsWindow.", this);
            }

            return achievementsWindow;
        }

        /// <summary>
        /// Shows, hides or creates the FreeCell and CD player rows from research state on every
        /// enable and every Show, then resizes the window. Both rows are cloned from Solitaire, so
        /// nothing happens without that row.
        /// </summary>
        private void RefreshResearchEntries()
        {
            solitaireButton = ResolveButton(solitaireButton, SolitaireButtonName);
            if (solitaireButton == null)
            {
                return;
            }

            var solitaireTheme = SolitaireTheme.Load();
            // FreeCell sits one slot below Solitaire and borrows the Solitaire theme icon; CD
            // player sits two slots below when FreeCell is visible, else one. Example: Solitaire
            // at index 5 gives FreeCell 6 and CD player 7, or CD player 6 when FreeCell is locked.
            freeCellButton = SyncResearchEntry(freeCellButton, FreeCellButtonName,
                FreeCellLabelLocalizationKey, IsGameFeatureUnlocked(FreeCellButtonName),
                solitaireTheme != null ? solitaireTheme.StartMenuIcon : null, HandleFreeCellClicked, 1);
            // CD player needs both a loaded track list and the research unlock; the track list
            // also supplies the row icon.
            var cdTheme = CdPlayerTrackList.Load();
            cdPlayerButton = SyncResearchEntry(cdPlayerButton, CdPlayerButtonName,
                CdPlayerLabelLocalizationKey,
                cdTheme != null && IsGameFeatureUnlocked(CdPlayerButtonName),
                cdTheme != null ? cdTheme.StartMenuIcon : null, HandleCdPlayerClicked,
                freeCellButton != null && freeCellButton.gameObject.activeSelf ? 2 : 1);
            UpdateResearchEntriesHeight();
        }

        /// <summary>
        /// Returns the row to store back in its field. When locked, an existing row is deactivated
        /// and returned, or null is returned if none was ever built. When unlocked, the Solitaire
        /// row is cloned once under the same parent, given its own click handler, label and empty
        /// tooltip, and on every call it is moved to Solitaire's index plus the offset and
        /// activated.
        /// </summary>
        private Button SyncResearchEntry(Button entry, string objectName, string labelKey,
            bool unlocked, Sprite icon, UnityEngine.Events.UnityAction onClick, int offsetBelowSolitaire)
        {
            if (!unlocked)
            {
                if (entry != null && entry.gameObject.activeSelf)
                {
                    entry.gameObject.SetActive(false);
                }

                return entry;
            }

            if (entry == null)
            {
                entry = UnityEngine.Object.Instantiate(
                    solitaireButton, solitaireButton.transform.parent, false);
                entry.name = objectName;
                entry.onClick.RemoveAllListeners();
                entry.onClick.AddListener(onClick);
                entry.interactable = true;
                var label = entry.GetComponentInChildren<TMP_Text>(true);
                // The key is also set directly on the result, so the clone does not keep the
                // Solitaire key it was copied with.
                var localizedLabel = LocalizedTextView.Ensure(label, labelKey);
                if (localizedLabel != null)
                {
                    localizedLabel.SetLocalizationKey(labelKey);
                }

                ShowEntryIcon(entry, icon, SolitairePadlockName);
                // Clears tooltip content copied with the row; when the clone has no trigger,
                // SetTooltipContent adds none for empty strings.
                SetTooltipContent(entry, string.Empty, string.Empty);
            }

            // Re-applied on every refresh, because unlocking FreeCell later moves the slot where
            // CD player belongs.
            entry.transform.SetSiblingIndex(
                solitaireButton.transform.GetSiblingIndex() + offsetBelowSolitaire);
            if (!entry.gameObject.activeSelf)
            {
                entry.gameObject.SetActive(true);
            }

            return entry;
        }

        /// <summary>
        /// Game entries stack below Solitaire in the vertical layout. Whenever the
        /// set of unlocked game entries changes, the extra height they need is
        /// added to (or given back from) the start menu window's bottom edge.
        /// </summary>
        private void UpdateResearchEntriesHeight()
        {
            // Resizes only when the rows' parent has a parent RectTransform and stretches
            // vertically over it (anchorMin.y at most 0 and anchorMax.y at least 1), so growing
            // the window also grows the row list.
            var canvas = solitaireButton.transform.parent as RectTransform;
            var window = canvas != null ? canvas.parent as RectTransform : null;
            if (window == null || canvas.anchorMin.y > 0f || canvas.anchorMax.y < 1f)
            {
                return;
            }

            var layout = canvas.GetComponent<VerticalLayoutGroup>();
            // One row step is Solitaire's rect height plus the layout spacing, e.g. 24 + 2 = 26,
            // so two visible research rows need 52 extra units.
            var entryStep = ((RectTransform)solitaireButton.transform).rect.height
                + (layout != null ? layout.spacing : 0);
            var extraHeight = ((freeCellButton != null && freeCellButton.gameObject.activeSelf)
                    ? entryStep : 0f)
                + ((cdPlayerButton != null && cdPlayerButton.gameObject.activeSelf)
                    ? entryStep : 0f);
            // Only the change is applied: going from 26 to 52 adds 26, hiding both rows from 52
            // gives -52, and a near-zero change returns without touching the window.
            var delta = extraHeight - researchEntriesExtraHeight;
            if (Mathf.Approximately(delta, 0f))
            {
                return;
            }

            researchEntriesExtraHeight = extraHeight;
            window.sizeDelta += new Vector2(0f, delta);
            // Adding delta times pivot.y to the position keeps the bottom edge fixed and raises
            // the top edge by delta; e.g. pivot.y 0.5 and delta 26 grows the height by 26 and
            // moves the centre up by 13.
            window.anchoredPosition += new Vector2(0f, delta * window.pivot.y);
        }

        /// <summary>
        /// False when there is no game context or no research service, so rows count as locked
        /// until the game root is ready.
        /// </summary>
        private static bool IsGameFeatureUnlocked(string featureId)
        {
            InternetCafeGameContext context;
            return InternetCafeGameRoot.TryGetContext(out context)
                   && context.Research != null
                   && context.Research.IsGameFeatureUnlocked(featureId);
        }

        /// <summary>
        /// Hides the menu even when the window could not be built; a window that does open is
        /// raised above the other game window layers, open or closed.
        /// </summary>
        private void HandleFreeCellClicked()
        {
            var window = ResolveFreeCellWindow();
            if (window != null)
            {
                window.Open();
                BringResearchWindowToFront(window.transform);
            }

            Hide();
        }

        /// <summary>
        /// Builds once at Bombduster's sibling index plus one and attaches its backdrop; without
        /// Bombduster or its parent it returns null without any warning.
        /// </summary>
        private FreeCellWindowView ResolveFreeCellWindow()
        {
            var bombduster = bombdusterWindow != null ? bombdusterWindow.transform : null;
            if (freeCellWindow == null && bombduster != null && bombduster.parent != null)
            {
                freeCellWindow = FreeCellWindowView.Create(bombduster.parent,
                    bombduster.GetSiblingIndex() + 1);
                AttachPopupBackdrops();
            }

            return freeCellWindow;
        }

        private void HandleCdPlayerClicked()
        {
            var window = ResolveCdPlayerWindow();
            if (window != null)
            {
                window.Open();
                BringResearchWindowToFront(window.transform);
            }

            Hide();
        }

        private CdPlayerWindowView ResolveCdPlayerWindow()
        {
            var bombduster = bombdusterWindow != null ? bombdusterWindow.transform : null;
            if (cdPlayerWindow == null && bombduster != null && bombduster.parent != null)
            {
                // CD player also takes the Bombduster window's LedDigitSprites, so building it
                // reads from the component, not only its transform.
                cdPlayerWindow = CdPlayerWindowView.Create(bombduster.parent,
                    bombduster.GetSiblingIndex() + 1, bombdusterWindow.LedDigitSprites);
                AttachPopupBackdrops();
            }

            return cdPlayerWindow;
        }

        /// <summary>
        /// Raises the layer past each sibling window above it, one at a time. Example: layer at 4,
        /// Bombduster at 3 and Solitaire at 6 leaves the layer at 6 with Solitaire shifted to 5.
        /// Auto Builder is then placed with true against the layer.
        /// </summary>
        private void BringResearchWindowToFront(Transform layer)
        {
            PlaceInFrontOf(layer, bombdusterWindow != null ? bombdusterWindow.transform : null);
            PlaceInFrontOf(layer, syveTraWindow != null ? syveTraWindow.transform : null);
            PlaceInFrontOf(layer, solitaireWindow != null ? solitaireWindow.transform : null);
            PlaceInFrontOf(layer, achievementsWindow != null ? achievementsWindow.transform : null);
            PlaceInFrontOf(layer, freeCellWindow != null ? freeCellWindow.transform : null);
            PlaceInFrontOf(layer, cdPlayerWindow != null ? cdPlayerWindow.transform : null);
            if (autoBuilderWindow != null)
            {
                autoBuilderWindow.PlaceLayer(layer, true);
            }
        }

        /// <summary>
        /// Only FreeCell and CD player are moved, each placed against the given front layer with
        /// false; a null layer does nothing.
        /// </summary>
        private void SendResearchWindowsBehind(Transform frontLayer)
        {
            if (frontLayer == null)
            {
                return;
            }

            if (freeCellWindow != null)
            {
                freeCellWindow.PlaceLayer(frontLayer, false);
            }
            if (cdPlayerWindow != null)
            {
                cdPlayerWindow.PlaceLayer(frontLayer, false);
            }
        }

        /// <summary>
        /// Only raises, never lowers: a layer already above the other, the same layer, or a window
        /// under a different parent stays where it is.
        /// </summary>
        private static void PlaceInFrontOf(Transform layer, Transform other)
        {
            if (layer == null || other == null || other == layer || other.parent != layer.parent)
            {
                return;
            }

            var siblingIndex = other.GetSiblingIndex();
            if (layer.GetSiblingIndex() < siblingIndex)
            {
                layer.SetSiblingIndex(siblingIndex);
            }
        }

        /// <summary>
        /// Whether the given window layer draws above every other currently open
        /// game window, so Esc belongs to it.
        /// </summary>
        private bool IsFrontMostLayer(Transform layer)
        {
            // Closed or missing windows become null, and IsAbove treats null as no obstacle, so
            // only open windows are compared.
            var bombduster = bombdusterWindow != null && bombdusterWindow.IsVisible
                ? bombdusterWindow.transform : null;
            var syveTra = syveTraWindow != null && syveTraWindow.IsVisible
                ? syveTraWindow.transform : null;
            var solitaire = solitaireWindow != null && solitaireWindow.IsVisible
                ? solitaireWindow.transform : null;
            var achievements = achievementsWindow != null && achievementsWindow.IsVisible
                ? achievementsWindow.transform : null;
            var autoBuilder = autoBuilderWindow != null && autoBuilderWindow.IsVisible
                ? autoBuilderWindow.transform : null;
            var freeCell = freeCellWindow != null && freeCellWindow.IsVisible
                ? freeCellWindow.transform : null;
            var cdPlayer = cdPlayerWindow != null && cdPlayerWindow.IsVisible
                ? cdPlayerWindow.transform : null;
            return IsAbove(layer, bombduster)
                && IsAbove(layer, syveTra)
                && IsAbove(layer, solitaire)
                && IsAbove(layer, achievements)
                && IsAbove(layer, autoBuilder)
                && IsAbove(layer, freeCell)
                && IsAbove(layer, cdPlayer);
        }

        /// <summary>
        /// A higher sibling index is drawn later in a Unity UI hierarchy, so it appears on top;
        /// windows under another parent are not compared and do not block.
        /// </summary>
        private static bool IsAbove(Transform layer, Transform other)
        {
            return other == null || other == layer || other.parent != layer.parent
                || layer.GetSiblingIndex() > other.GetSiblingIndex();
        }

        /// <summary>
        /// Shows an entry's icon, optionally swapping in a sprite, and hides its padlock icon.
        /// </summary>
        private static void ShowEntryIcon(Button entryButton, Sprite sprite, string padlockName)
        {
            var row = entryButton.transform;
            var iconTransform = row.Find(EntryIconName);
            var image = iconTransform != null
                ? iconTransform.GetComponent<Image>()
                : null;
            // A row without the icon child or without an Image on it is left untouched, padlock
            // included.
            if (image == null)
            {
                return;
            }

            if (sprite != null)
            {
                image.sprite = sprite;
            }

            image.gameObject.SetActive(true);
            var padlock = row.Find(padlockName);
            if (padlock != null)
            {
                padlock.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Resolves and binds each link row, then makes it interactable only when its resolved URL
        /// passes validation, so an override that fails validation disables the row while a blank
        /// one falls back to the default.
        /// </summary>
        private void BindExternalLinkButtons()
        {
            wishlistButton = ResolveButton(wishlistButton, WishlistButtonName);
            feedbackButton = ResolveButton(feedbackButton, FeedbackButtonName);
            discordButton = ResolveButton(discordButton, DiscordButtonName);

            BindButton(wishlistButton, HandleWishlistClicked);
            BindButton(feedbackButton, HandleFeedbackClicked);
            BindButton(discordButton, HandleDiscordClicked);

            SetButtonInteractable(wishlistButton, HasValidWishlistUrl);
            string _;
            SetButtonInteractable(feedbackButton, TryNormalizeExternalUrl(ResolvedFeedbackUrl, out _));
            SetButtonInteractable(discordButton, TryNormalizeExternalUrl(ResolvedDiscordUrl, out _));
        }

        private void UnbindExternalLinkButtons()
        {
            UnbindButton(wishlistButton, HandleWishlistClicked);
            UnbindButton(feedbackButton, HandleFeedbackClicked);
            UnbindButton(discordButton, HandleDiscordClicked);
        }

        /// <summary>
        /// Hides the menu only when a URL was actually opened.
        /// </summary>
        private void HandleWishlistClicked()
        {
            if (TryOpenWishlist())
            {
                Hide();
            }
        }

        /// <summary>
        /// Opens the configured wishlist URL without closing the start menu.
        /// </summary>
        public bool TryOpenWishlist()
        {
            string url;
            if (!TryNormalizeExternalUrl(ResolvedWishlistUrl, out url))
            {
                return false;
            }

            // Opens the normalized form, not the raw setting.
            Application.OpenURL(url);
            return true;
        }

        private void HandleFeedbackClicked()
        {
            OpenExternalUrl(ResolvedFeedbackUrl);
        }

        private void HandleDiscordClicked()
        {
            OpenExternalUrl(ResolvedDiscordUrl);
        }

        /// <summary>
        /// An invalid URL does nothing and the menu stays open.
        /// </summary>
        private void OpenExternalUrl(string value)
        {
            string url;
            if (!TryNormalizeExternalUrl(value, out url))
            {
                return;
            }

            Application.OpenURL(url);
            Hide();
        }

        /// <summary>
        /// Where quitting is unsupported the row is deactivated rather than bound; otherwise
        /// QuitGame is bound once through remove-then-add. Finding the button clears the warning
        /// flag.
        /// </summary>
        private void BindQuitButton()
        {
            var resolvedQuitButton = ResolveQuitButton();
            if (resolvedQuitButton == null)
            {
                if (!warnedMissingQuitButton)
                {
                    warnedMissingQuitButton = true;
                    Debug.LogWarning("StartMenuView could not find the localized Quit Game button.", this);
                }

                return;
            }

            warnedMissingQuitButton = false;
            if (!RuntimePlatformCapabilities.Current.SupportsApplicationQuit)
            {
                resolvedQuitButton.gameObject.SetActive(false);
                return;
            }

            resolvedQuitButton.onClick.RemoveListener(QuitGame);
            resolvedQuitButton.onClick.AddListener(QuitGame);
        }

        private void UnbindQuitButton()
        {
            if (quitButton != null)
            {
                quitButton.onClick.RemoveListener(QuitGame);
            }
        }

        /// <summary>
        /// Scans every LocalizedTextView under the menu root, inactive ones included, for the Quit
        /// Game key, and keeps the first whose GetComponentInParent finds a Button; the result is
        /// cached in quitButton, which UnbindQuitButton uses.
        /// </summary>
        private Button ResolveQuitButton()
        {
            if (quitButton != null)
            {
                return quitButton;
            }

            var root = ResolveMenuRoot();
            var localizedEntries = root.GetComponentsInChildren<LocalizedTextView>(true);
            for (var i = 0; i < localizedEntries.Length; i++)
            {
                var entry = localizedEntries[i];
                if (entry == null || !string.Equals(entry.LocalizationKey, QuitGameLocalizationKey, StringComparison.Ordinal))
                {
                    continue;
                }

                quitButton = entry.GetComponentInParent<Button>();
                if (quitButton != null)
                {
                    break;
                }
            }

            return quitButton;
        }

        /// <summary>
        /// Returns the current reference when set; otherwise the first Button under the menu root,
        /// inactive ones included, whose GameObject name matches exactly, or null. Callers store
        /// the result so the scan is not repeated.
        /// </summary>
        private Button ResolveButton(Button current, string objectName)
        {
            if (current != null)
            {
                return current;
            }

            var root = ResolveMenuRoot();
            var buttons = root.GetComponentsInChildren<Button>(true);
            for (var i = 0; i < buttons.Length; i++)
            {
                var button = buttons[i];
                if (button == null)
                {
                    continue;
                }

                if (string.Equals(button.gameObject.name, objectName, StringComparison.Ordinal))
                {
                    return button;
                }
            }

            return null;
        }

        /// <summary>
        /// Runs on enable, in Start and on each language change so localized titles follow the
        /// current language. Link rows get a titled coming-soon tooltip only when their URL fails
        /// validation.
        /// </summary>
        private void ConfigureMenuTooltips()
        {
            wishlistButton = ResolveButton(wishlistButton, WishlistButtonName);
            feedbackButton = ResolveButton(feedbackButton, FeedbackButtonName);

            ConfigureLinkTooltip(
                wishlistButton,
                ResolvedWishlistUrl,
                "taskbar.start_menu.wishlist");
            ConfigureLinkTooltip(
                feedbackButton,
                ResolvedFeedbackUrl,
                "taskbar.start_menu.feedback");

            // Read once for all rows in the loop.
            string demoUnavailableTooltipBody = Loc.Get(DemoUnavailableTooltipLocalizationKey);
            for (var i = 0; i < LockedButtonNames.Length; i++)
            {
                string buttonName = LockedButtonNames[i];
                // A null current reference forces a lookup by name; a missing row gives null,
                // which SetTooltipContent ignores.
                SetTooltipContent(
                    ResolveButton(null, buttonName),
                    GetLockedTooltipTitle(buttonName),
                    demoUnavailableTooltipBody);
            }

            // Solitaire and Achievements entries get no tooltip content.
            SetTooltipContent(ResolveButton(solitaireButton, SolitaireButtonName), string.Empty, string.Empty);
            SetTooltipContent(ResolveButton(achievementsButton, AchievementsButtonName), string.Empty, string.Empty);
        }

        /// <summary>
        /// Valid URL: empty title and body, which clears an existing tooltip; invalid: the row's
        /// localized title and the coming-soon body.
        /// </summary>
        private static void ConfigureLinkTooltip(
            Button button,
            string url,
            string titleLocalizationKey)
        {
            string _;
            var hasValidUrl = TryNormalizeExternalUrl(url, out _);
            SetTooltipContent(
                button,
                hasValidUrl ? string.Empty : Loc.Get(titleLocalizationKey),
                hasValidUrl ? string.Empty : Loc.Get(ComingSoonTooltipLocalizationKey));
        }

        /// <summary>
        /// Achievements gets a localized title; any other name is used as the title text unchanged,
        /// and null becomes empty.
        /// </summary>
        private static string GetLockedTooltipTitle(string buttonName)
        {
            if (buttonName == AchievementsButtonName)
            {
                return Loc.Get("taskbar.start_menu.achievements");
            }

            return buttonName ?? string.Empty;
        }

        /// <summary>
        /// Adds a TooltipTriggerView only when there is text to show; an existing trigger is always
        /// updated, so empty strings clear a tooltip set earlier.
        /// </summary>
        private static void SetTooltipContent(Button button, string title, string body)
        {
            if (button == null)
            {
                return;
            }

            var trigger = button.GetComponent<TooltipTriggerView>();
            if (trigger == null)
            {
                if (string.IsNullOrWhiteSpace(title) && string.IsNullOrWhiteSpace(body))
                {
                    return;
                }

                trigger = button.gameObject.AddComponent<TooltipTriggerView>();
            }

            trigger.SetTooltipContent(title, body);
        }

        /// <summary>
        /// Subscribes at most once, and only while enabled and while a game root exists; the
        /// handler reruns ConfigureMenuTooltips on each LanguageChanged event.
        /// </summary>
        private void BindLanguageChangedEvent()
        {
            if (!isActiveAndEnabled || languageChangedSubscription != null || !InternetCafeGameRoot.HasInstance)
            {
                return;
            }

            languageChangedSubscription = InternetCafeGameRoot.Instance.ApplicationEvents.Subscribe<LanguageChanged>(
                _ => ConfigureMenuTooltips());
        }

        /// <summary>
        /// Disposing and nulling lets the next OnEnable subscribe again.
        /// </summary>
        private void ClearLanguageChangedEvent()
        {
            languageChangedSubscription?.Dispose();
            languageChangedSubscription = null;
        }

        private static void BindButton(Button button, UnityEngine.Events.UnityAction listener)
        {
            if (button == null)
            {
                return;
            }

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

        private static void SetButtonInteractable(Button button, bool interactable)
        {
            if (button != null)
            {
                button.interactable = interactable;
            }
        }

        /// <summary>
        /// Accepts only absolute http or https URIs with a non-blank host, after trimming
        /// surrounding spaces, and outputs Uri.AbsoluteUri, which lower-cases the scheme and host
        /// and adds a trailing slash to a bare host. Any other scheme, a relative path or blank
        /// input returns false with an empty output.
        /// </summary>
        private static bool TryNormalizeExternalUrl(string value, out string normalizedUrl)
        {
            normalizedUrl = string.Empty;
            Uri uri;
            if (string.IsNullOrWhiteSpace(value)
                || !Uri.TryCreate(value.Trim(), UriKind.Absolute, out uri)
                || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                || string.IsNullOrWhiteSpace(uri.Host))
            {
                return false;
            }

            normalizedUrl = uri.AbsoluteUri;
            return true;
        }

        /// <summary>
        /// A null menuRoot means the menu is this component's own GameObject.
        /// </summary>
        private GameObject ResolveMenuRoot()
        {
            return menuRoot != null ? menuRoot : gameObject;
        }

        /// <summary>
        /// Clears the EventSystem's selection when it sits inside the menu being hidden,
        /// so a previously clicked row does not stay selected.
        /// </summary>
        private static void ClearMenuSelection(GameObject root)
        {
            var eventSystem = EventSystem.current;
            var selected = eventSystem != null ? eventSystem.currentSelectedGameObject : null;
            // Nothing is cleared when there is no EventSystem, nothing selected, or the selection
            // lies outside the menu.
            if (root == null || selected == null || !selected.transform.IsChildOf(root.transform))
            {
                return;
            }

            eventSystem.SetSelectedGameObject(null);
        }

        /// <summary>
        /// Screen Space Overlay canvases need a null camera for RectangleContainsScreenPoint, while
        /// other modes use the canvas's worldCamera. A root without a RectTransform reports every
        /// press as outside.
        /// </summary>
        private bool IsPointerInsideMenu(Vector2 screenPosition)
        {
            var rect = ResolveMenuRoot().transform as RectTransform;
            if (rect == null)
            {
                return false;
            }

            var canvas = rect.GetComponentInParent<Canvas>();
            var camera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? canvas.worldCamera
                : null;
            return RectTransformUtility.RectangleContainsScreenPoint(rect, screenPosition, camera);
        }

        /// <summary>
        /// Checks the Input System pointer first, then the legacy left mouse button, then any touch
        /// that began this frame, and returns the first press found.
        /// </summary>
        private static bool TryGetPointerPressPosition(out Vector2 screenPosition)
        {
            var pointer = Pointer.current;
            if (pointer != null && pointer.press.wasPressedThisFrame)
            {
                screenPosition = pointer.position.ReadValue();
                return true;
            }

            if (Input.GetMouseButtonDown(0))
            {
                screenPosition = Input.mousePosition;
                return true;
            }

            for (var i = 0; i < Input.touchCount; i++)
            {
                var touch = Input.GetTouch(i);
                if (touch.phase != TouchPhase.Began)
                {
                    continue;
                }

                screenPosition = touch.position;
                return true;
            }

            // No press this frame, so LateUpdate keeps the menu open.
            screenPosition = Vector2.zero;
            return false;
        }
    }
}
