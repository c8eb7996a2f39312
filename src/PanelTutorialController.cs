/*
 * Runs a one-time guided tour over each of four side panels, shown through a tooltip and a pulse
 * border that both hang off an invisible proxy rect fitted around the current step's targets. A
 * router panel change puts an eligible panel into a waiting phase. LateTick then retries building
 * that panel's plan until its view is found and reports ready, and afterwards keeps the proxy
 * aligned while steps advance on Next. Control cycles Idle, Waiting, Running, Idle. Finishing the
 * last step, skipping, leaving the panel or an interruption ends the tour and records it as seen,
 * while a dropped wait or Cancel records nothing. Panel changes reach HandlePanelChanged through
 * Bind or a direct call, and nothing advances unless LateTick is called every frame.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// Side panel tutorials. Step text lives under <c>tutorial.panel.&lt;id&gt;.N</c>. If a panel opens
    /// before its view exists, the first step waits briefly instead of spending the panel's one tutorial.
    /// </summary>
    public sealed class PanelTutorialController
    {
        /// <summary>
        /// These ids come from TryGetPanelTutorialId and are the keys passed to
        /// HasSeenPanelTutorial and MarkPanelTutorialSeen; the step text keys are separate
        /// literals.
        /// </summary>
        public const string DefragId = "defrag";
        public const string LicencesId = "licences";
        public const string CanteenId = "canteen";
        public const string FranchiseId = "franchise";
        private const string NextLabelKey = "tutorial.action.next";
        private const string GotItLabelKey = "tutorial.action.got_it";
        /// <summary>
        /// After this many seconds of waiting the pending tutorial is dropped, except while a plan
        /// that waits without a timeout is still not ready.
        /// </summary>
        private const float WaitTimeoutSeconds = 3f;

        /// <summary>
        /// Idle means nothing is pending, Waiting means the panel is eligible but no step is shown
        /// yet, and Running means a step is on screen.
        /// </summary>
        private enum Phase { Idle, Waiting, Running }

        /// <summary>
        /// Collect fills the rects to frame, SuppressPulse hides the pulse border while it returns
        /// true, and Prepare runs only on animated shows (the first step and Next), never on
        /// refreshes.
        /// </summary>
        private sealed class Step
        {
            public string TextKey;
            public Action<List<RectTransform>> Collect;
            public Func<bool> SuppressPulse;
            public Action Prepare;
        }

        /// <summary>
        /// Fallback is the panel root used when a step yields no target. IsReady gates the start
        /// and IsInterrupted ends a running tour. SetHold(true) is applied for the life of the
        /// tour, and WaitsWithoutTimeout keeps a not-ready plan waiting past the timeout.
        /// </summary>
        private sealed class Plan
        {
            public RectTransform Fallback;
            public Func<bool> IsReady;
            public Func<bool> IsInterrupted;
            public Action<bool> SetHold;
            public bool WaitsWithoutTimeout;
            public readonly List<Step> Steps = new List<Step>();
        }

        private readonly MainPanelRouter router;
        private readonly Func<IntroProgressionService> getIntro;
        private readonly Func<bool> isIntroTutorialRunning;
        private readonly Func<TutorialTooltipView> createTooltip;
        private readonly Func<TutorialPulseBorderView> getPulsePrefab;

        private TutorialTooltipView tooltip;
        /// <summary>
        /// Sibling of the tooltip under the same parent; UpdateProxy moves and sizes it to the
        /// bounding box of the targets so the tooltip and pulse border can anchor to a single rect.
        /// </summary>
        private RectTransform proxy;
        private GameObject pulseRoot;
        private Plan plan;
        private readonly List<RectTransform> targets = new List<RectTransform>();
        /// <summary>
        /// Kept apart from targets so the fallback probe in TickRunning can collect without
        /// replacing the list UpdateProxy keeps fitting to.
        /// </summary>
        private readonly List<RectTransform> probeTargets = new List<RectTransform>();
        /// <summary>
        /// Reused buffer for GetWorldCorners, which fills exactly four corners.
        /// </summary>
        private readonly Vector3[] corners = new Vector3[4];
        private Phase phase;
        private PanelId activePanel;
        private string activeId = string.Empty;
        private int stepIndex;
        /// <summary>
        /// Time and frame count since the current wait began; both are reset in HandlePanelChanged.
        /// </summary>
        private float waited;
        private int waitedFrames;
        /// <summary>
        /// Seconds since the last re-probe for real targets while the step is framed on the
        /// fallback.
        /// </summary>
        private float sinceFallbackProbe;
        /// <summary>
        /// True while the current step is framed on the panel root instead of its own targets.
        /// </summary>
        private bool usingFallback;
        private bool routerBound;

        public PanelTutorialController(MainPanelRouter router, Func<IntroProgressionService> getIntro,
            Func<bool> isIntroTutorialRunning, Func<TutorialTooltipView> createTooltip,
            Func<TutorialPulseBorderView> getPulsePrefab)
        {
            this.router = router;
            this.getIntro = getIntro;
            this.isIntroTutorialRunning = isIntroTutorialRunning;
            this.createTooltip = createTooltip;
            this.getPulsePrefab = getPulsePrefab;
        }

        public bool IsWaiting { get { return phase == Phase.Waiting; } }
        public bool IsRunning { get { return phase == Phase.Running; } }

        /// <summary>
        /// Only these four panels have tutorials; any other panel returns false with an empty id.
        /// </summary>
        public static bool TryGetPanelTutorialId(PanelId panelId, out string id)
        {
            switch (panelId)
            {
                case PanelId.Defrag: id = DefragId; return true;
                case PanelId.Licences: id = LicencesId; return true;
                case PanelId.Canteen: id = CanteenId; return true;
                case PanelId.Franchise: id = FranchiseId; return true;
                default: id = string.Empty; return false;
            }
        }

        /// <summary>
        /// False when there is no progression state, while the intro tutorial runs, or once this
        /// panel's tutorial is recorded as seen.
        /// </summary>
        public static bool IsEligible(string panelTutorialId, IntroProgressionState state,
            bool introTutorialRunning)
        {
            return state != null && !introTutorialRunning && !state.HasSeenPanelTutorial(panelTutorialId);
        }

        /// <summary>
        /// The routerBound flag keeps repeated calls from subscribing the handler twice.
        /// </summary>
        public void Bind()
        {
            if (router != null && !routerBound)
            {
                router.PanelChanged += HandlePanelChanged;
                routerBound = true;
            }
        }

        public void Unbind()
        {
            if (router != null && routerBound) router.PanelChanged -= HandlePanelChanged;
            routerBound = false;
        }

        /// <summary>
        /// A running tour ends without being marked seen, so it is offered again next time the
        /// panel opens; a pending wait is simply dropped.
        /// </summary>
        public void Cancel()
        {
            if (phase == Phase.Running) End(false);
            else CancelWaiting();
        }

        /// <summary>
        /// The pulse instance was instantiated under the proxy, so destroying the proxy's
        /// GameObject takes it along as well.
        /// </summary>
        public void Dispose()
        {
            Unbind();
            Cancel();
            if (proxy != null) UnityEngine.Object.Destroy(proxy.gameObject);
            if (tooltip != null) UnityEngine.Object.Destroy(tooltip.gameObject);
            proxy = null;
            pulseRoot = null;
            tooltip = null;
        }

        /// <summary>
        /// Any panel change first closes the previous tutorial: a running tour ends and is marked
        /// seen, a pending one is dropped. Only then is the new panel checked. The plan is not
        /// built here because the panel's view may not be set up in the same frame.
        /// </summary>
        public void HandlePanelChanged(PanelId panelId)
        {
            if (phase == Phase.Running) End(true);
            else CancelWaiting();
            string id;
            if (!TryGetPanelTutorialId(panelId, out id)) return;
            var progression = getIntro != null ? getIntro() : null;
            bool running = isIntroTutorialRunning != null && isIntroTutorialRunning();
            if (!IsEligible(id, progression != null ? progression.State : null, running)) return;
            activePanel = panelId;
            activeId = id;
            // Cleared so TickWaiting builds a fresh plan against the newly opened panel.
            plan = null;
            waited = 0f;
            waitedFrames = 0;
            phase = Phase.Waiting;
        }

        public void HandleLanguageChanged()
        {
            // Re-shows the current step without animation so the tooltip picks up text in the new
            // language; if it cannot be shown, the tour ends and is marked seen.
            if (phase == Phase.Running && plan != null && !ShowStep(stepIndex, false)) End(true);
        }

        public void LateTick(float deltaSeconds)
        {
            if (phase == Phase.Waiting) TickWaiting(deltaSeconds);
            else if (phase == Phase.Running) TickRunning(deltaSeconds);
        }

        private void TickWaiting(float deltaSeconds)
        {
            waited += deltaSeconds;
            waitedFrames++;
            var progression = getIntro != null ? getIntro() : null;
            bool running = isIntroTutorialRunning != null && isIntroTutorialRunning();
            // Since && binds tighter than ||, this reads as (router present and the panel differs)
            // or no progression or intro running.
            if (router != null && router.CurrentPanelId != activePanel || progression == null || running)
            {
                CancelWaiting();
                return;
            }
            // At least one frame lets a just-opened panel complete its first setup pass.
            if (waitedFrames <= 1) return;
            // BuildPlan returns null until the panel root and view exist, and plan stays null, so
            // the build is retried every tick until it succeeds or the wait times out.
            if (plan == null) plan = BuildPlan(activePanel);
            bool ready = plan != null && (plan.IsReady == null || plan.IsReady());
            if (ready)
            {
                stepIndex = 0;
                // The hold is raised before the first step's Prepare and show so held content
                // stays put, and it is released again if the show fails so the next tick can
                // retry.
                if (plan.SetHold != null) plan.SetHold(true);
                if (ShowStep(0, true))
                {
                    phase = Phase.Running;
                    return;
                }
                if (plan.SetHold != null) plan.SetHold(false);
            }
            // Example: a Franchise plan still not ready after 3.2 s has waited ≥ 3, is not null,
            // not ready, and waits without a timeout, so it keeps waiting. A plan that was ready
            // but failed to show is dropped once the timeout passes.
            if (waited >= WaitTimeoutSeconds && (plan == null || ready || !plan.WaitsWithoutTimeout))
                CancelWaiting();
        }

        private void TickRunning(float deltaSeconds)
        {
            // Plan is always set while Running, because End clears it in the same step that leaves
            // Running.
            if (router != null && router.CurrentPanelId != activePanel || plan.IsInterrupted != null && plan.IsInterrupted())
            {
                End(true);
                return;
            }
            // The proxy is inactive whenever the presentation is hidden, so there is nothing to
            // keep aligned.
            if (proxy == null || !proxy.gameObject.activeSelf) return;
            // Refitting every frame lets the frame follow scrolling and layout changes. If the
            // targets vanish or collapse, the step is re-shown, which recollects targets and may
            // drop to the fallback before giving up.
            if (!UpdateProxy())
            {
                if (!ShowStep(stepIndex, false)) End(true);
                return;
            }
            if (usingFallback)
            {
                sinceFallbackProbe += deltaSeconds;
                // Every quarter second it checks whether the step's own targets have become
                // usable, and re-shows the step to move the frame off the panel root.
                if (sinceFallbackProbe >= 0.25f)
                {
                    sinceFallbackProbe = 0f;
                    if (HasUsableTarget(plan.Steps[stepIndex]) && !ShowStep(stepIndex, false)) End(true);
                }
            }
        }

        /// <summary>
        /// True if any collected target is non-null, active in the hierarchy and has positive rect
        /// width and height; it measures the local rect, not world corners.
        /// </summary>
        private bool HasUsableTarget(Step step)
        {
            probeTargets.Clear();
            if (step.Collect != null) step.Collect(probeTargets);
            for (int i = 0; i < probeTargets.Count; i++)
            {
                RectTransform target = probeTargets[i];
                if (target != null && target.gameObject.activeInHierarchy && target.rect.width > 0f && target.rect.height > 0f)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Prepare may switch tabs, so ForceUpdateCanvases runs before targets are measured. Any
        /// failure hides the whole presentation and returns false, and stepIndex changes only on
        /// success.
        /// </summary>
        private bool ShowStep(int index, bool animate)
        {
            Step step = plan.Steps[index];
            if (animate && step.Prepare != null) step.Prepare();
            Canvas.ForceUpdateCanvases();
            CollectTargets(step);
            if (!EnsurePresenter()) return false;
            proxy.gameObject.SetActive(true);
            // The fallback is tried when the collected targets exist but are all inactive or
            // zero-sized, a case CollectTargets does not cover.
            if (!UpdateProxy() && !TryFallbackTarget())
            {
                HidePresentation();
                return false;
            }
            // The proxy goes to the top first and the tooltip after it, so the tooltip draws above
            // the pulse border.
            proxy.SetAsLastSibling();
            string text = Loc.Get(step.TextKey);
            if (!tooltip.TryShowAt(text, proxy, Vector2.zero, animate))
            {
                HidePresentation();
                return false;
            }
            tooltip.transform.SetAsLastSibling();
            // The last step's button gets the "got it" label, and pressing it reaches HandleNext,
            // which then ends the tour.
            bool last = index == plan.Steps.Count - 1;
            tooltip.TryShowActionButton(Loc.Get(last ? GotItLabelKey : NextLabelKey), HandleNext);
            tooltip.TryShowSkipButton(HandleSkip);
            ShowPulse(step);
            stepIndex = index;
            return true;
        }

        /// <summary>
        /// Falls back to the panel root only when Collect adds nothing at all.
        /// </summary>
        private void CollectTargets(Step step)
        {
            targets.Clear();
            usingFallback = false;
            if (step.Collect != null) step.Collect(targets);
            if (targets.Count == 0 && plan.Fallback != null)
            {
                targets.Add(plan.Fallback);
                usingFallback = true;
            }
        }

        private bool TryFallbackTarget()
        {
            if (plan.Fallback == null) return false;
            targets.Clear();
            targets.Add(plan.Fallback);
            usingFallback = true;
            return UpdateProxy();
        }

        /// <summary>
        /// On the last step next equals the step count and the tour ends as seen; a later step that
        /// fails to show also ends it as seen.
        /// </summary>
        private void HandleNext()
        {
            if (phase != Phase.Running || plan == null) return;
            int next = stepIndex + 1;
            if (next >= plan.Steps.Count || !ShowStep(next, true)) End(true);
        }

        private void HandleSkip()
        {
            if (phase == Phase.Running) End(true);
        }

        private void End(bool markSeen)
        {
            // Plan and id are captured first because state is reset before MarkSeen runs; activeId
            // itself is left as is.
            var endingPlan = plan;
            string id = activeId;
            HidePresentation();
            if (endingPlan != null && endingPlan.SetHold != null) endingPlan.SetHold(false);
            plan = null;
            phase = Phase.Idle;
            if (markSeen) MarkSeen(id);
        }

        /// <summary>
        /// Used only outside Running, where nothing is on screen and any hold raised during a
        /// failed start has already been released.
        /// </summary>
        private void CancelWaiting()
        {
            plan = null;
            phase = Phase.Idle;
        }

        /// <summary>
        /// A save is requested only when MarkPanelTutorialSeen returns true and a game root
        /// instance exists.
        /// </summary>
        private void MarkSeen(string panelTutorialId)
        {
            var progression = getIntro != null ? getIntro() : null;
            if (progression != null && progression.MarkPanelTutorialSeen(panelTutorialId)
                && InternetCafeGameRoot.HasInstance)
                InternetCafeGameRoot.Instance.RequestSave();
        }

        /// <summary>
        /// Returns false when no tooltip can be created or its parent is not a RectTransform. The
        /// proxy and its pulse instance are created once and start inactive.
        /// </summary>
        private bool EnsurePresenter()
        {
            if (tooltip == null && createTooltip != null) tooltip = createTooltip();
            var parent = tooltip != null ? tooltip.transform.parent as RectTransform : null;
            if (parent == null) return false;
            if (proxy == null)
            {
                var object_ = new GameObject("PanelTutorialTarget",
                    typeof(RectTransform), typeof(CanvasGroup));
                object_.layer = tooltip.gameObject.layer;
                proxy = object_.GetComponent<RectTransform>();
                proxy.SetParent(parent, false);
                // Centred anchors and pivot make the localPosition set in UpdateProxy the box
                // centre and sizeDelta its full size.
                proxy.anchorMin = proxy.anchorMax = proxy.pivot = new Vector2(0.5f, 0.5f);
                proxy.localScale = Vector3.one;
                var group = object_.GetComponent<CanvasGroup>();
                // The proxy and the pulse border under it take no clicks, so the panel underneath
                // stays usable.
                group.interactable = false;
                group.blocksRaycasts = false;
                object_.SetActive(false);
                var pulse = getPulsePrefab != null ? getPulsePrefab() : null;
                if (pulse != null)
                {
                    var instance = UnityEngine.Object.Instantiate(pulse, proxy);
                    pulseRoot = instance.gameObject;
                    pulseRoot.name = pulse.gameObject.name + " (Panel Tutorial)";
                    pulseRoot.SetActive(false);
                }
            }
            return true;
        }

        private void ShowPulse(Step step)
        {
            if (pulseRoot == null) return;
            pulseRoot.SetActive(false);
            // The pulse is first switched off, then re-enabled unless the step suppresses it.
            if (step.SuppressPulse == null || !step.SuppressPulse()) pulseRoot.SetActive(true);
        }

        private void HidePresentation()
        {
            if (tooltip != null) tooltip.Hide();
            if (pulseRoot != null) pulseRoot.SetActive(false);
            if (proxy != null) proxy.gameObject.SetActive(false);
        }

        private bool UpdateProxy()
        {
            var parent = proxy != null ? proxy.parent as RectTransform : null;
            if (parent == null) return false;
            // Example: active targets spanning x -100..-20 and 40..120 in parent space give left
            // -100 and right 120, so width 220 and centre x 10. With no active target, right -
            // left is -infinity and the check below returns false.
            float left = float.PositiveInfinity, bottom = float.PositiveInfinity;
            float right = float.NegativeInfinity, top = float.NegativeInfinity;
            for (int i = 0; i < targets.Count; i++)
            {
                var target = targets[i];
                if (target == null || !target.gameObject.activeInHierarchy) continue;
                target.GetWorldCorners(corners);
                for (int c = 0; c < corners.Length; c++)
                {
                    var local = parent.InverseTransformPoint(corners[c]);
                    left = Mathf.Min(left, local.x);
                    bottom = Mathf.Min(bottom, local.y);
                    right = Mathf.Max(right, local.x);
                    top = Mathf.Max(top, local.y);
                }
            }
            float width = right - left;
            float height = top - bottom;
            if (float.IsInfinity(width) || width <= 0f || height <= 0f) return false;
            // Rotation and scale are reset so the sizeDelta matches the measured box in parent
            // units.
            proxy.localRotation = Quaternion.identity;
            proxy.localScale = Vector3.one;
            proxy.localPosition = new Vector3((left + right) * 0.5f, (bottom + top) * 0.5f, proxy.localPosition.z);
            proxy.sizeDelta = new Vector2(width, height);
            return true;
        }

        private Plan BuildPlan(PanelId panelId)
        {
            GameObject root;
            // A null result leaves TickWaiting retrying on later ticks.
            if (router == null || !router.TryGetPanelRoot(panelId, out root) || root == null) return null;
            switch (panelId)
            {
                case PanelId.Defrag: return BuildDefragPlan(root);
                case PanelId.Licences: return BuildLicencesPlan(root);
                case PanelId.Canteen: return BuildCanteenPlan(root);
                case PanelId.Franchise: return BuildFranchisePlan(root);
                default: return null;
            }
        }

        private static Plan BuildDefragPlan(GameObject root)
        {
            // Inactive children are searched too. Each target getter is read at every collection,
            // so rects that appear later are still found.
            var view = root.GetComponentInChildren<DefragPanelView>(true);
            if (view == null) return null;
            var plan = NewPlan(root);
            plan.Steps.Add(One("tutorial.panel.defrag.1", () => view.TutorialDrivesTarget));
            plan.Steps.Add(One("tutorial.panel.defrag.2", () => view.TutorialMapTarget));
            plan.Steps.Add(One("tutorial.panel.defrag.3", () => view.TutorialStatusTarget));
            plan.Steps.Add(One("tutorial.panel.defrag.4", () => view.TutorialUpgradesTarget));
            return plan;
        }

        private static Plan BuildLicencesPlan(GameObject root)
        {
            var view = root.GetComponentInChildren<LicencesPanelView>(true);
            var details = view != null ? view.TutorialDetailsView : null;
            if (view == null || details == null) return null;
            var plan = NewPlan(root);
            // While a game is open from the panel, the running tour ends and is marked seen.
            plan.IsInterrupted = () => view.TutorialGameOpen;
            plan.Steps.Add(Group("tutorial.panel.licences.1", view.CollectTutorialIconTargets));
            plan.Steps.Add(Group("tutorial.panel.licences.2", details.CollectTutorialEditionCardTargets));
            plan.Steps.Add(One("tutorial.panel.licences.3", () => details.TutorialRequirementsTarget));
            // Without a play button, the whole details view is framed instead.
            plan.Steps.Add(One("tutorial.panel.licences.4", () =>
                details.TutorialPlayButtonTarget != null ? details.TutorialPlayButtonTarget : details.transform as RectTransform));
            return plan;
        }

        private static Plan BuildCanteenPlan(GameObject root)
        {
            var view = root.GetComponentInChildren<CanteenMachinesPanelView>(true);
            if (view == null) return null;
            var plan = NewPlan(root);
            plan.Steps.Add(Group("tutorial.panel.canteen.1", view.CollectTutorialTabTargets));
            // Frames the buy-machine control when present, else the machine picture.
            plan.Steps.Add(One("tutorial.panel.canteen.2",
                () => view.TutorialBuyMachineTarget != null ? view.TutorialBuyMachineTarget : view.TutorialMachinePictureTarget));
            plan.Steps.Add(Group("tutorial.panel.canteen.3", view.CollectTutorialProductCardTargets));
            plan.Steps.Add(One("tutorial.panel.canteen.4", () => view.TutorialMachinePictureTarget));
            return plan;
        }

        private static Plan BuildFranchisePlan(GameObject root)
        {
            var world = root.GetComponentInChildren<FranchiseWorldPanelView>(true);
            if (world == null) return null;
            var moments = world.GetComponent<FranchiseWorldMoments>();
            var country = world.CountryPage;
            var plan = NewPlan(root);
            plan.WaitsWithoutTimeout = true;
            // With a moments component, its clear flag decides readiness; without one, the plan
            // waits for the reveal-seen state.
            plan.IsReady = () => moments != null ? moments.IsClearForTutorial
                : world.Source != null && world.Source.State.RevealSeen;
            // Without a moments component the hold does nothing.
            plan.SetHold = hold => { if (moments != null) moments.HoldForTutorial = hold; };
            plan.Steps.Add(One("tutorial.panel.franchise.1", () =>
                world.Globe != null ? world.Globe.transform as RectTransform : null));
            plan.Steps.Add(new Step
            {
                TextKey = "tutorial.panel.franchise.2",
                Collect = targets => {
                    var plant = country != null ? country.TutorialPlantTarget : null;
                    // Frames the plant target when present, else the actions target; the country
                    // page is captured once when the plan is built.
                    var action = plant != null ? plant : (country != null ? country.TutorialActionsTarget : null);
                    if (action != null) targets.Add(action);
                },
                SuppressPulse = () => country != null && country.TutorialPlantPulseActive,
                Prepare = () => ShowCountryPage(world)
            });
            plan.Steps.Add(new Step
            {
                TextKey = "tutorial.panel.franchise.3",
                Collect = targets => {
                    var item = country != null ? country.TutorialFocusTarget : null;
                    // Frames the focus target when present, else the market group.
                    var market = item != null ? item : (country != null ? country.TutorialMarketGroupTarget : null);
                    if (market != null) targets.Add(market);
                },
                Prepare = () => ShowCountryPage(world)
            });
            // Only tab buttons active in the hierarchy are framed, so hidden tabs do not stretch
            // the box.
            plan.Steps.Add(Group("tutorial.panel.franchise.4", targets => {
                var buttons = world.TabButtons;
                for (int i = 0; i < buttons.Count; i++)
                {
                    var button = buttons[i];
                    if (button != null && button.gameObject.activeInHierarchy
                        && button.transform is RectTransform tab) targets.Add(tab);
                }
            }));
            return plan;
        }

        private static void ShowCountryPage(FranchiseWorldPanelView world)
        {
            // Switches to the country tab only when needed, and selects the first market only when
            // none is selected (index below zero).
            if (world.CurrentTab != FranchiseWorldTab.Country) world.ShowTab(FranchiseWorldTab.Country);
            if (world.SelectedMarket < 0) world.SelectMarket(FranchiseWorldCatalog.FirstMarketIndex, false);
        }

        private static Plan NewPlan(GameObject root)
        {
            // Fallback is null when the root has no RectTransform, leaving steps without a
            // fallback.
            return new Plan { Fallback = root.transform as RectTransform };
        }

        /// <summary>
        /// Wraps one getter; a null result adds nothing, which sends CollectTargets to the
        /// fallback.
        /// </summary>
        private static Step One(string textKey, Func<RectTransform> target)
        {
            return new Step { TextKey = textKey, Collect = targets => {
                var value = target();
                if (value != null) targets.Add(value);
            } };
        }

        private static Step Group(string textKey, Action<List<RectTransform>> collect)
        {
            return new Step { TextKey = textKey, Collect = collect };
        }
    }
}
