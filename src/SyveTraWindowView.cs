/*
 * Hosts a self-contained mini-game window: a static factory loads the theme, creates a full-screen
 * layer rect and adds this component, whose Awake builds the whole UI tree once. While the window
 * is visible, Update advances the current run by a clamped frame delta, ticks the tank, shop,
 * skill tree and completion sub-views, and refreshes the status bar. The view follows the global
 * game root and its runtime context through events, rebinding every sub-view whenever the
 * service's run object changes. Language-change events re-apply localized text, and the view owns
 * the outlined text material it creates, destroying it on teardown.
 */
using System;
using System.Globalization;
using InternetCafeIdle.Numbers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// The SyveTra game window. Completely self-contained: it builds its own
    /// UI tree and rebinds cached children whenever the underlying run changes.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class SyveTraWindowView : MonoBehaviour
    {
        private const string LayerName = "SyveTraLayer";

        private const string TitleKey = "syvetra.window.title";
        private const string HintKey = "syvetra.hint.pop";
        private const string StatusBubblesKey = "syvetra.status.bubbles";
        private const string StatusRewardKey = "syvetra.status.reward";
        private const string StatusCompleteKey = "syvetra.status.complete";

        private const float Px = 4f;
        private const float ViewportWidth = 1920f;
        private const float ViewportHeight = 1080f;
        private const float PanelWidth = 400f;
        private const float FramePadding = 8f;
        private const float SidePadding = 24f;
        private const float TitleBarHeight = 92f;
        private const float StatusSpacing = 12f;
        private const float StatusHeight = 48f;
        private const float BottomPadding = 16f;
        private const float WindowOffsetY = 50f;
        private const float OutlineWidth = 0.22f;
        private const float MaxFrameDeltaSeconds = 0.1f;

        private const float WindowFramePixelsPerUnitMultiplier = 0.66f;
        private const float ChromePixelsPerUnitMultiplier = 0.5208333f;

        private SyveTraTheme theme;
        private GameObject windowRoot;
        private TextMeshProUGUI titleLabel;
        private TextMeshProUGUI statusLeftLabel;
        private TextMeshProUGUI statusRightLabel;
        private Canvas viewportCanvas;
        private Material outlinedMaterial;
        private int statusSecond = -1;
        private int statusVersion = -1;

        private SyveTraTooltip tooltip;
        private SyveTraTank tank;
        private SyveTraShopPanel shop;
        private SyveTraSkillTree skillTree;
        private SyveTraCompletionPanel completion;

        private InternetCafeGameRoot gameRoot;
        private InternetCafeGameContext context;
        private SyveTraRun shownRun;
        private IDisposable languageChangedSubscription;

        private bool completionShown;

        public bool IsVisible => windowRoot != null && windowRoot.activeSelf;

        public static SyveTraWindowView Create(Transform layerParent, int siblingIndex)
        {
            // A null parent yields no view; callers must handle a null result, as they must for a
            // missing or incomplete theme.
            if (layerParent == null)
            {
                return null;
            }

            SyveTraTheme loadedTheme = SyveTraTheme.Load();
            if (loadedTheme == null)
            {
                Debug.LogWarning("SyveTra theme is missing at Resources/InternetCafeIdle/SyveTraTheme. Run Tools/Internet Cafe Idle/SyveTra/Build Theme Asset.");
                return null;
            }

            string missingAsset;
            if (!loadedTheme.HasRequiredAssets(out missingAsset))
            {
                Debug.LogWarning("SyveTra theme is incomplete (" + missingAsset + " is empty).", loadedTheme);
                return null;
            }

            // The new layer is already a child when childCount is read, so the clamp keeps the
            // index inside the existing range (0 to last child).
            RectTransform root = SyveTraUi.CreateRect(LayerName, layerParent);
            SyveTraUi.Stretch(root);
            root.SetSiblingIndex(Mathf.Clamp(siblingIndex, 0, layerParent.childCount - 1));
            // Unity does not run Awake on an inactive object, so deactivating first delays Awake
            // until the theme field is assigned; reactivating then runs Awake (which builds) and
            // OnEnable.
            root.gameObject.SetActive(false);

            SyveTraWindowView view = root.gameObject.AddComponent<SyveTraWindowView>();
            view.theme = loadedTheme;
            root.gameObject.SetActive(true);

            return view;
        }

        private void Awake()
        {
            // Build needs the theme's sprites and fonts, so a view created any other way, without
            // a theme, stays empty and every windowRoot check short-circuits.
            if (theme != null)
            {
                Build();
            }
        }

        private void OnEnable()
        {
            BindGameRoot();
            BindLanguageChangedEvent();
        }

        private void OnDisable()
        {
            UnbindGameRoot();
            ClearLanguageChangedEvent();
            // Dropping the context makes the next OnEnable rebind from scratch, since BindContext
            // skips work only when the reference is unchanged.
            context = null;
        }

        private void OnDestroy()
        {
            ClearLanguageChangedEvent();
            if (outlinedMaterial != null)
            {
                // Destroy is not allowed outside play mode, so edit-mode teardown needs
                // DestroyImmediate.
                if (Application.isPlaying)
                {
                    Destroy(outlinedMaterial);
                }
                else
                {
                    DestroyImmediate(outlinedMaterial);
                }

                outlinedMaterial = null;
            }
        }

        private void Update()
        {
            if (!IsVisible)
            {
                return;
            }

            SyveTraService service = context != null ? context.SyveTra : null;
            if (service == null)
            {
                return;
            }

            // The service can replace its run object (new run after a win).
            if (!ReferenceEquals(shownRun, service.Run))
            {
                BindRun(service);
            }

            // The clamp caps simulation per frame: after a 2-second hitch the run advances only
            // 0.1 seconds, so long stalls do not pay out a burst of progress.
            float delta = Mathf.Min(Time.unscaledDeltaTime, MaxFrameDeltaSeconds);
            service.Run.AdvanceTime(delta);
            // The event camera lets the tank convert pointer positions for the canvas render mode;
            // it is null for overlay canvases.
            tank.Tick(delta, ResolveEventCamera());
            shop.Tick(delta);
            skillTree.Tick(delta);
            completion.Tick(delta);

            // completionShown stops the panel and its sound from firing again on every frame while
            // the service keeps reporting the same completion.
            if (service.HasCompletion && !completionShown)
            {
                ShowCompletion(service.LastCompletion);
            }

            // The status text refreshes at most once per whole second of unscaled time, unless the
            // run's Version changes, which forces an immediate refresh.
            if (Mathf.FloorToInt(Time.unscaledTime) != statusSecond
                || statusVersion != service.Run.Version)
            {
                RefreshStatus(service);
            }
        }

        public void Open()
        {
            if (windowRoot == null)
            {
                return;
            }

            // Binding again here catches a game root or context that appeared after OnEnable ran.
            BindGameRoot();
            windowRoot.SetActive(true);
            // Moving to the last sibling draws this window above any other children of the layer.
            windowRoot.transform.SetAsLastSibling();
            RefreshLocalizedContent();

            SyveTraService service = context != null ? context.SyveTra : null;
            if (service != null && !ReferenceEquals(shownRun, service.Run))
            {
                BindRun(service);
            }

            // Clearing stale pointer state avoids reacting to a position recorded before the
            // window was hidden.
            tank.ForgetPointer();
        }

        public void Close()
        {
            if (windowRoot == null)
            {
                return;
            }

            // Closing the skill tree and tooltip first means reopening the window starts from the
            // main view with no leftover overlay.
            skillTree.Close();
            tooltip.Hide();
            windowRoot.SetActive(false);
        }

        public void HandleEscape()
        {
            // Escape unwinds one level at a time: an open skill tree closes first, and only a
            // second press closes the whole window.
            if (skillTree != null && skillTree.IsOpen)
            {
                skillTree.Close();
                return;
            }

            Close();
        }

        public void PlaceLayer(Transform otherLayer, bool inFront)
        {
            if (otherLayer == null || otherLayer.parent != transform.parent)
            {
                return;
            }

            int otherIndex = otherLayer.GetSiblingIndex();
            // Unity's SetSiblingIndex removes and reinserts, so moving to otherIndex lands this
            // layer directly in front of the other when it started behind it, and directly behind
            // it when it started in front. Nothing moves when the order already matches.
            int vellanex = transform.GetSiblingIndex();
            if ((inFront && vellanex < otherIndex) || (!inFront && vellanex > otherIndex))
            {
                transform.SetSiblingIndex(otherIndex);
            }
        }

        public bool IsInFrontOf(Transform otherLayer)
        {
            return otherLayer != null
                && otherLayer.parent == transform.parent
                && transform.GetSiblingIndex() > otherLayer.GetSiblingIndex();
        }

        private void Build()
        {
            // With a 1920x1080 viewport and 8 padding, the inner frame is 1936x1096, making the
            // window 24*2+1936 = 1984 wide and 92+1096+12+48+16 = 1264 tall.
            float innerWidth = ViewportWidth + FramePadding * 2f;
            float innerHeight = ViewportHeight + FramePadding * 2f;

            Image windowRootImage = SyveTraUi.CreateSliced(
                "SyveTraWindow",
                transform,
                theme.WindowFrameSprite,
                WindowFramePixelsPerUnitMultiplier,
                true);
            windowRoot = windowRootImage.gameObject;
            RectTransform window = windowRootImage.rectTransform;
            window.anchorMin = new Vector2(0.5f, 0.5f);
            window.anchorMax = new Vector2(0.5f, 0.5f);
            window.pivot = new Vector2(0.5f, 0.5f);
            window.anchoredPosition = new Vector2(0f, WindowOffsetY);
            window.sizeDelta = new Vector2(
                SidePadding * 2f + innerWidth,
                TitleBarHeight + innerHeight + StatusSpacing + StatusHeight + BottomPadding);

            titleLabel = SyveTraUi.CreateText(
                "TitleTXT",
                window,
                theme.WindowFont,
                null,
                StatusHeight,
                Color.white,
                TextAlignmentOptions.Left);
            RectTransform title = titleLabel.rectTransform;
            title.anchorMin = new Vector2(0f, 1f);
            title.anchorMax = new Vector2(1f, 1f);
            title.pivot = new Vector2(0.5f, 1f);
            // A negative width shrinks the stretched title by 116 units, leaving room on the right
            // for the 64-unit close button and its margin.
            title.sizeDelta = new Vector2(-116f, 74f);
            title.anchoredPosition = new Vector2(-30f, -6f);

            Image closeImage = SyveTraUi.CreateSliced(
                "CloseButton",
                window,
                theme.WindowButtonSprite,
                ChromePixelsPerUnitMultiplier,
                true);
            RectTransform closeRect = closeImage.rectTransform;
            closeRect.anchorMin = new Vector2(1f, 1f);
            closeRect.anchorMax = new Vector2(1f, 1f);
            closeRect.pivot = new Vector2(1f, 1f);
            closeRect.sizeDelta = new Vector2(64f, 64f);
            closeRect.anchoredPosition = new Vector2(-12f, -12f);

            Image closeIcon = SyveTraUi.CreateImage("Icon", closeRect, theme.WindowCloseIconSprite, Color.white, false);
            SyveTraUi.Stretch(closeIcon.rectTransform);

            // The button's target graphic is the frame image, so the whole 64x64 square is
            // clickable, not just the icon.
            Button closeButton = SyveTraUi.AddButton(closeImage);
            closeButton.onClick.AddListener(Close);
            ButtonClickSfx.Ensure(closeButton);

            Image innerFrame = SyveTraUi.CreateSliced(
                "ViewportFrame",
                window,
                theme.InnerFrameSprite,
                ChromePixelsPerUnitMultiplier,
                false);
            RectTransform innerFrameRect = innerFrame.rectTransform;
            SyveTraUi.PlaceTopLeft(
                innerFrameRect,
                SidePadding,
                TitleBarHeight, innerWidth, innerHeight);

            RectTransform viewport = SyveTraUi.CreateRect("Viewport", innerFrameRect);
            // The viewport sits inside the frame by FramePadding on the top and left, which
            // matches the padding added to innerWidth and innerHeight.
            SyveTraUi.PlaceTopLeft(viewport, FramePadding, FramePadding, ViewportWidth, ViewportHeight);

            // A nested canvas isolates the game's redraws from the outer UI. The extra shader
            // channels supply the vertex data that TextMeshPro's outlined shaders read.
            viewportCanvas = viewport.gameObject.AddComponent<Canvas>();
            viewportCanvas.additionalShaderChannels
                |= AdditionalCanvasShaderChannels.TexCoord1 | AdditionalCanvasShaderChannels.Normal | AdditionalCanvasShaderChannels.Tangent;
            // The nested canvas needs its own raycaster for its children to receive clicks, and
            // RectMask2D clips everything to the 1920x1080 viewport.
            viewport.gameObject.AddComponent<GraphicRaycaster>();
            viewport.gameObject.AddComponent<RectMask2D>();

            Image background = SyveTraUi.CreateImage("Background", viewport, theme.BackgroundSprite, Color.white, false);
            SyveTraUi.Stretch(background.rectTransform);

            // All sub-views share this single material instance, and OnDestroy frees it.
            outlinedMaterial = SyveTraUi.CreateOutlinedMaterial(theme.GameFont, OutlineWidth);
            tooltip = new SyveTraTooltip(viewport, theme, outlinedMaterial);

            // The tank fills the viewport width minus the 400-unit shop panel: 1920-400 = 1520 by
            // 1080.
            tank = new SyveTraTank(viewport, new Vector2(ViewportWidth - PanelWidth, ViewportHeight), theme, outlinedMaterial);
            shop = new SyveTraShopPanel(viewport, PanelWidth, ViewportHeight, theme, outlinedMaterial, tooltip);
            skillTree = new SyveTraSkillTree(
                viewport,
                new Vector2(ViewportWidth, ViewportHeight),
                theme,
                outlinedMaterial,
                tooltip);
            completion = new SyveTraCompletionPanel(viewport, theme, outlinedMaterial);

            // The sub-views raise these events; the view answers by opening the skill tree, the
            // store page or a fresh run.
            shop.SkillTreeRequested += OpenSkillTree;
            shop.FullGameRequested += OpenStorePage;
            completion.FullGameRequested += OpenStorePage;
            completion.PlayAgainRequested += StartNewRun;

            // The status row starts 92+1096+12 = 1200 below the window top. Each half is 1936/2-8
            // = 960 wide, and the right label starts at 24+968 = 992.
            float statusTop = TitleBarHeight + innerHeight + StatusSpacing;
            float halfStatusWidth = innerWidth * 0.5f - 8f;

            statusLeftLabel = SyveTraUi.CreateText(
                "StatusLeft", window, theme.WindowFont, null, 32f, Color.black, TextAlignmentOptions.Left);
            SyveTraUi.PlaceTopLeft(statusLeftLabel.rectTransform, 32f, statusTop,
                halfStatusWidth, StatusHeight);

            statusRightLabel = SyveTraUi.CreateText(
                "StatusRight", window, theme.WindowFont, null, 32f, Color.black, TextAlignmentOptions.Right);
            SyveTraUi.PlaceTopLeft(statusRightLabel.rectTransform,
                SidePadding + innerWidth * 0.5f, statusTop,
                halfStatusWidth, StatusHeight);

            // The drag area is limited to the title bar height, so dragging inside the game
            // viewport does not move the window.
            GameWindowDragHandle.Attach(window, TitleBarHeight);
            // The window starts hidden until Open is called; only the empty layer rect stays
            // active.
            windowRoot.SetActive(false);
        }

        private void BindRun(SyveTraService service)
        {
            // Storing the run reference lets Update detect when the service swaps in a new run
            // object.
            shownRun = service.Run;
            tank.Bind(service);
            shop.Bind(service);
            skillTree.Bind(service);
            completion.Hide();
            completionShown = false;

            // When a finished run is bound, its result shows straight away without the sound that
            // ShowCompletion plays.
            if (service.HasCompletion)
            {
                completion.Show(service.LastCompletion);
                completionShown = true;
            }

            // Setting both markers to -1 forces RefreshStatus on the next visible Update.
            statusSecond = -1;
            statusVersion = -1;
        }

        private void ShowCompletion(SyveTraCompletionResult result)
        {
            completionShown = true;
            skillTree.Close();
            tooltip.Hide();
            // The payout banner is hidden so it does not overlap the completion panel.
            tank.HidePayoutBanner();
            completion.Show(result);
            SyveTraAudio.Play(theme.CompleteClip, 1f);
        }

        private void OpenSkillTree()
        {
            tooltip.Hide();
            skillTree.Open();
        }

        private void StartNewRun()
        {
            SyveTraService service = context != null ? context.SyveTra : null;
            if (service == null)
            {
                return;
            }

            service.StartNewRun();
            // Rebinding at once, rather than waiting for Update to see the new run, resets
            // completionShown and hides the old completion panel in the same click.
            BindRun(service);
        }

        private void OpenStorePage()
        {
            string url;
            if (!TryNormalizeExternalUrl(theme.StoreUrl, out url))
            {
                Debug.LogWarning("SyveTra store URL is not a valid http(s) link: " + theme.StoreUrl, theme);
                return;
            }

            Application.OpenURL(url);
        }

        private void RefreshStatus(SyveTraService service)
        {
            // The markers are recorded before the localization check, so with no localization the
            // refresh is retried only on the next second or version change, not every frame.
            statusSecond = Mathf.FloorToInt(Time.unscaledTime);
            statusVersion = service.Run.Version;

            if (!HasLocalization())
            {
                return;
            }

            SyveTraRun run = service.Run;
            // Counts use the invariant culture and are passed to Loc.Format as strings. Money goes
            // through BigDoubleFormatter, both paid and previewed.
            SyveTraUi.SetText(statusLeftLabel, run.IsComplete
                ? Loc.Get(StatusCompleteKey)
                : Loc.Format(StatusBubblesKey, run.TotalBubbles.ToString(CultureInfo.InvariantCulture),
                    SyveTraCatalog.TotalTankCapacity.ToString(CultureInfo.InvariantCulture)));
            SyveTraUi.SetText(statusRightLabel, Loc.Format(StatusRewardKey,
                BigDoubleFormatter.FormatMoney(service.PaidThisRun),
                BigDoubleFormatter.FormatMoney(service.PreviewReward())));
        }

        private void RefreshLocalizedContent()
        {
            if (windowRoot == null || !HasLocalization())
            {
                return;
            }

            SyveTraUi.SetText(titleLabel, Loc.Get(TitleKey));
            tank.SetHint(Loc.Get(HintKey));
            shop.RefreshLocalizedContent();
            // A hidden completion panel is not refreshed here; BindRun or ShowCompletion supply
            // its text when it is shown.
            if (completion.IsVisible)
            {
                completion.RefreshLocalizedContent();
            }

            // Resetting the markers makes the status labels pick up the new language on the next
            // visible frame.
            statusSecond = -1;
            statusVersion = -1;
        }

        private Camera ResolveEventCamera()
        {
            Canvas rootCanvas = viewportCanvas != null ? viewportCanvas.rootCanvas : null;
            // Screen-space overlay canvases convert pointer positions with a null camera, as does
            // a viewport that was never built.
            if (rootCanvas == null || rootCanvas.renderMode == RenderMode.ScreenSpaceOverlay)
            {
                return null;
            }

            return rootCanvas.worldCamera;
        }

        private void BindGameRoot()
        {
            InternetCafeGameRoot nextRoot = InternetCafeGameRoot.HasInstance
                ? InternetCafeGameRoot.Instance
                : null;
            // When the root is unchanged, its context may still have changed while no handler was
            // subscribed, so it is compared and rebound directly.
            if (gameRoot == nextRoot)
            {
                if (gameRoot != null && gameRoot.HasContext && !ReferenceEquals(context, gameRoot.Context))
                {
                    BindContext(gameRoot.Context);
                }

                return;
            }

            // The old root's handler is removed before switching, so only one root ever drives
            // BindContext.
            UnbindGameRoot();
            gameRoot = nextRoot;
            if (gameRoot == null)
            {
                BindContext(null);
                return;
            }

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
            // Repeated notifications for the same context are ignored, which keeps the open window
            // and bound run untouched.
            if (ReferenceEquals(context, runtimeContext))
            {
                return;
            }

            bool hadRuntime = context != null;
            context = runtimeContext;
            // Clearing shownRun makes Open or Update rebind even if the new service happens to
            // expose the same run object.
            shownRun = null;

            // The window closes only when an earlier context is replaced, not when the first
            // context arrives.
            if (hadRuntime)
            {
                Close();
            }

            SyveTraService service = context != null ? context.SyveTra : null;
            if (service != null && windowRoot != null)
            {
                BindRun(service);
            }
        }

        private void BindLanguageChangedEvent()
        {
            // A single subscription is kept. Without a game root none is made, and OnEnable is the
            // only place that retries.
            if (languageChangedSubscription != null || !InternetCafeGameRoot.HasInstance)
            {
                return;
            }

            languageChangedSubscription = InternetCafeGameRoot.Instance.ApplicationEvents
                .Subscribe<LanguageChanged>(_ => RefreshLocalizedContent());
        }

        private void ClearLanguageChangedEvent()
        {
            // Disposing the subscription stops RefreshLocalizedContent from running on a disabled
            // or destroyed view.
            languageChangedSubscription?.Dispose();
            languageChangedSubscription = null;
        }

        private static bool HasLocalization()
        {
            return InternetCafeGameRoot.HasInstance && InternetCafeGameRoot.Instance.Localization != null;
        }

        private static bool TryNormalizeExternalUrl(string value, out string normalizedUrl)
        {
            // The out value is empty on every failure path, so callers must check the return
            // value.
            normalizedUrl = string.Empty;
            Uri uri;
            // The value is trimmed before parsing. Blank or relative input, any scheme other than
            // http or https, and a URI with an empty host are all rejected.
            if (string.IsNullOrWhiteSpace(value)
                || !Uri.TryCreate(value.Trim(), UriKind.Absolute, out uri)
                || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                || string.IsNullOrWhiteSpace(uri.Host))
            {
                return false;
            }

            // AbsoluteUri returns the parsed, escaped form, so the opened string can differ from
            // the themed text, for example with spaces percent-encoded.
            normalizedUrl = uri.AbsoluteUri;
            return true;
        }
    }
}
