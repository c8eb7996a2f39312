using System;
using InternetCafeIdle.Numbers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// The board's top-left face over the globe: the odometer (the digits of the franchise count,
    /// "/ 1998" and the away marks), the franchise income line, the Trial CD stock panel, the
    /// advice and call lines and the two zoom buttons; a market's name follows the pointer while
    /// it hovers one. The view only keeps the face in step with what it is given; besides the
    /// zoom and call line events it raises nothing.
    /// </summary>
    public sealed class FranchiseWorldHudView : MonoBehaviour
    {
        [Header("Globe")]
        [SerializeField, Tooltip("The globe this HUD sits on (hover, pointer position, zoom).")] private FranchiseGlobeView globe;
        [SerializeField, Tooltip("\"/ 1998\" after the counter (all cafes the world can hold).")] private TMP_Text ofTotalText;
        [SerializeField, Tooltip("Franchise income line under the counter.")] private TMP_Text incomeText;

        [Header("Odometer")]
        [SerializeField, Tooltip("Moving strip of each digit window, left to right (4).")] private RectTransform[] digitStrips = new RectTransform[0];
        [SerializeField, Tooltip("Upper digit label of each strip.")] private TMP_Text[] digitUpper = new TMP_Text[0];
        [SerializeField, Tooltip("Lower digit label of each strip (the next digit).")] private TMP_Text[] digitLower = new TMP_Text[0];
        [SerializeField, Min(1f), Tooltip("Height of one digit in canvas units (one roll step).")] private float digitHeight = 92f;
        [SerializeField, Min(0.05f), Tooltip("Seconds of one roll (unscaled time).")] private float rollSeconds = 0.3f;
        [SerializeField, Min(1), Tooltip("Steps of one roll (the mockup rolls in 4 steps).")] private int rollSteps = 4;

        [Header("Trial CDs")]
        [SerializeField, Tooltip("Root of the Trial CD stock box.")] private GameObject cdRoot;
        [SerializeField, Tooltip("Stock label (n / max).")] private TMP_Text cdText;
        [SerializeField, Tooltip("Vertical fill: time until the next CD (optional; the panel shows the time in words instead).")] private Image cdNextFill;
        [SerializeField, Tooltip("\"Next CD 0:32\" under the stock, hidden while the stock is full.")] private TMP_Text cdNextText;
        [SerializeField, Tooltip("Tooltip over the stock box.")] private TooltipTriggerView cdTooltip;
        [SerializeField, Tooltip("Height of the stock box with the next-CD line.")] private float cdHeightWithNext = 156f;
        [SerializeField, Tooltip("Height of the stock box while the stock is full (no next-CD line).")] private float cdHeightFull = 104f;
        [SerializeField, Tooltip("Stock text colour.")] private Color cdColor = new Color32(0x25, 0xE0, 0x25, 255);
        [SerializeField, Tooltip("Stock text colour while the stock is full.")] private Color cdFullColor = new Color32(0xB8, 0xFF, 0xB8, 255);
        [SerializeField, Tooltip("Flash colour when a CD arrives.")] private Color cdPopColor = Color.white;

        [Header("Zoom")]
        [SerializeField, Tooltip("Zoom in button.")] private Button zoomInButton;
        [SerializeField, Tooltip("Zoom out button.")] private Button zoomOutButton;

        [Header("Hover label")]
        [SerializeField, Tooltip("Label box that follows the pointer over a market.")] private RectTransform hoverLabel;
        [SerializeField, Tooltip("Text of the hover label.")] private TMP_Text hoverText;
        [SerializeField, Tooltip("Offset of the label from the pointer, in canvas units.")] private Vector2 hoverOffset = new Vector2(34f, -40f);
        [SerializeField, Tooltip("Horizontal padding of the label box, per side.")] private float hoverPadding = 14f;

        [Header("Moments (C3b-2)")]
        [SerializeField, Tooltip("Counter row (glyph, digits, \"/ 1998\", away marks) and the income line: hidden during the Reveal, enlarged by the Finale. Pivot top-left.")]
        private RectTransform counterGroup;
        [SerializeField, Tooltip("Fades the counter group (hidden during the Reveal).")]
        private CanvasGroup counterCanvas;
        [SerializeField, Tooltip("\">>\" after the counter while the Away replay rolls.")]
        private TMP_Text fastForwardText;
        [SerializeField, Tooltip("\"+N\" after the counter during and shortly after the Away replay.")]
        private TMP_Text plusText;
        [SerializeField, Tooltip("Gap between \"/ 1998\" and the away marks, canvas units.")]
        private float marksGap = 30f;
        [SerializeField, Tooltip("Finale: counter group offset from its normal place, canvas units (x right, y up).")]
        private Vector2 bigOffset = new Vector2(372f, -424f);
        [SerializeField, Min(1f), Tooltip("Finale: counter group scale.")]
        private float bigScale = 1.9f;
        [SerializeField, Min(0.05f), Tooltip("Seconds of the stepped grow / shrink (unscaled).")]
        private float bigSeconds = 0.5f;
        [SerializeField, Min(1), Tooltip("Steps of the grow / shrink (the mockup: 5).")]
        private int bigSteps = 5;

        [Header("Call line (P2.4)")]
        [SerializeField, Tooltip("Blinking line under the counter while a cafe calls (phone icon + \"Karachi calling\"); clicking it answers.")]
        private Button callLine;
        [SerializeField, Tooltip("Text of the call line.")] private TMP_Text callText;
        [SerializeField, Tooltip("Width of the call line without its text (border, icon, gaps).")]
        private float callChromeWidth = 120f;

        [Header("Finale suffix (P2.7)")]
        [SerializeField, Tooltip("Dark plate behind \"/ 1,998\" (like the digit windows), so the suffix reads over bright lights.")]
        private RectTransform ofTotalPlate;
        [SerializeField, Tooltip("Padding of the suffix plate around the text.")]
        private float ofTotalPlatePadding = 10f;

        [Header("Explanations (build-2)")]
        [SerializeField, Tooltip("Tooltip over the counter (glyph, digits, \"/ 1,998 cafes\").")] private TooltipTriggerView counterTooltip;
        [SerializeField, Tooltip("Tooltip over the income line.")] private TooltipTriggerView incomeTooltip;
        [SerializeField, Tooltip("Tooltip of the zoom in button.")] private TooltipTriggerView zoomInTooltip;
        [SerializeField, Tooltip("Tooltip of the zoom out button.")] private TooltipTriggerView zoomOutTooltip;
        [SerializeField, Tooltip("The one line of advice under the income line (the most useful purchase now); the call line takes its place while a cafe calls.")]
        private TMP_Text adviceText;
        [SerializeField, Min(100f), Tooltip("Widest the advice line may be (it ends left of the rival fax window); a longer text uses its short form, then the bare purchase name.")]
        private float adviceMaxWidth = 878f;
        [SerializeField, Tooltip("Tooltip over the advice line (the rule that picks it and the pick's numbers).")]
        private TooltipTriggerView adviceTooltip;

        [Header("Readability (build-3)")]
        [SerializeField, Tooltip("Thousands separator between the first and the second digit window (the regional separator is written at runtime).")]
        private TMP_Text digitSeparatorText;
        [SerializeField, Tooltip("Dark plate behind the income line (like the suffix plate), fitted to the text and shown with it.")]
        private RectTransform incomePlate;
        [SerializeField, Tooltip("Dark plate behind the advice line (like the suffix plate), fitted to the text and shown with it.")]
        private RectTransform advicePlate;

        public FranchiseWorldFloatingTextLayer RiseLayer { get; private set; }

        private readonly int[] shownDigits = new int[4];
        private readonly float[] rollFrom = new float[4];
        private readonly float[] rollTo = new float[4];
        private readonly float[] rollTime = new float[4];
        private readonly bool[] rolling = new bool[4];
        private int shownTotal = -1;
        /// <summary>
        /// -1 together with incomeShown false means nothing has been shown yet. The first
        /// RenderIncome always writes.
        /// </summary>
        private BigDouble shownIncome = new BigDouble(-1d);
        private bool incomeShown;
        private bool ofTotalShown;
        private int shownCds = -1;
        private int shownCdSeconds = int.MinValue;
        private int shownCdMax = -1;
        private bool shownCdFull;
        private float cdPopTime = -1f;
        private int hoverMarket = -1;
        private int hoverOwn = -1;
        /// <summary>
        /// NaN never compares equal, so the first Update after this always places the label.
        /// </summary>
        private Vector2 lastPointer = new Vector2(float.NaN, float.NaN);
        private int plusShown = -1;
        private Func<int, string> hoverTextFor;
        private Vector2 counterHome;
        private bool counterHomeKnown;
        private bool counterHidden;
        private bool big;
        private float bigT;
        private bool bigAnimating;
        private bool fastForwardShown;

        /// <summary>The zoom in/out buttons were pressed.</summary>
        public event Action ZoomPressed;

        /// <summary>The call line was clicked (P2.4).</summary>
        public event Action CallLinePressed;

        /// <summary>The clickable call line.</summary>
        public Button CallLine { get { return callLine; } }

        /// <summary>Whether the call line is on.</summary>
        public bool IsCallShown { get { return callLine != null && callLine.gameObject.activeSelf; } }

        private void Awake()
        {
            // The true argument also finds a rise layer on an inactive child.
            RiseLayer = GetComponentInChildren<FranchiseWorldFloatingTextLayer>(true);
            if (callLine != null)
            {
                callLine.onClick.AddListener(HandleCallLine);
                // The call line starts hidden; ApplyCdVisibility shows it only while a call is
                // wanted.
                callLine.gameObject.SetActive(false);
            }
            if (zoomInButton != null)
            {
                zoomInButton.onClick.AddListener(HandleZoomIn);
            }
            if (zoomOutButton != null)
            {
                zoomOutButton.onClick.AddListener(HandleZoomOut);
            }
            if (hoverLabel != null)
            {
                hoverLabel.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// The listeners added in Awake are removed so the buttons hold no handler of a destroyed
        /// view.
        /// </summary>
        private void OnDestroy()
        {
            if (callLine != null)
            {
                callLine.onClick.RemoveListener(HandleCallLine);
            }
            if (zoomInButton != null)
            {
                zoomInButton.onClick.RemoveListener(HandleZoomIn);
            }
            if (zoomOutButton != null)
            {
                zoomOutButton.onClick.RemoveListener(HandleZoomOut);
            }
        }

        /// <summary>Lets the view name the market under the pointer (the HUD owns that wording).</summary>
        public void SetHoverTextProvider(Func<int, string> provider)
        {
            hoverTextFor = provider;
        }

        /// <summary>
        /// The blinking offer line (P2.4): shown with the text (a market and its tagline) while a
        /// cafe calls, hidden with null.
        /// </summary>
        public void SetCall(string text)
        {
            if (callLine == null)
            {
                return;
            }
            bool wanted = !string.IsNullOrEmpty(text);
            if (wanted && callText != null)
            {
                FranchiseWorldText.FitDosFont(callText, text);
                callText.text = text;
                float width = callChromeWidth + callText.GetPreferredValues(text).x;
                RectTransform callRect = (RectTransform)callLine.transform;
                // Width is rounded up to a multiple of 8. For example, 120 + 211.3 = 331.3 becomes
                // 336.
                callRect.sizeDelta = new Vector2(Mathf.Ceil(width / 8f) * 8f, callRect.sizeDelta.y);
            }
            // the line is only switched when its visibility actually changes
            callWanted = wanted;
            ApplyCdVisibility();
        }

        private void HandleCallLine()
        {
            CallLinePressed?.Invoke();
        }

        /// <summary>The counter group is hidden behind the Reveal's ledger (hidden wholly, not faded).</summary>
        public void SetCounterHidden(bool hidden)
        {
            counterHidden = hidden;
            if (counterCanvas != null)
            {
                // Alpha 0 hides the group while its layout stays put. Turning raycasts off keeps
                // its tooltips from answering while it is invisible.
                counterCanvas.alpha = hidden ? 0f : 1f;
                counterCanvas.blocksRaycasts = !hidden;
            }
            ApplyCdVisibility();
        }

        /// <summary>The Away replay's marks: "&gt;&gt;" while the tie rolls, "+N" when away cafes were claimed (-1 hides it).</summary>
        public void SetAwayMarks(bool fastForward, int plus)
        {
            // Nothing to do when neither mark changed. ForgetText defeats this check on purpose.
            if (fastForward == fastForwardShown && plus == plusShown)
            {
                return;
            }
            fastForwardShown = fastForward;
            // The "+N" text only changes when a number actually arrives.
            if (plus != plusShown && plusText != null && plus >= 0)
            {
                // A negative plus leaves the old text in place; ApplyMarks hides the mark instead.
                string text = Loc.Format("franchiseworld.format.plus", FranchiseWorldText.Integer(plus));
                FranchiseWorldText.FitDosFont(plusText, text);
                plusText.text = text;
            }
            plusShown = plus;
            ApplyMarks();
        }

        /// <summary>The Finale counter grows to its offset (or shrinks back home) in steps.</summary>
        public void SetBig(bool value)
        {
            // With no counter group the flag is still stored, so the visibility rules that read
            // big follow it, but nothing animates.
            if (value == big || counterGroup == null)
            {
                big = value;
                return;
            }
            // The home position is read once, before the first grow moves the group. Every later
            // pose is measured from it.
            if (!counterHomeKnown)
            {
                counterHomeKnown = true;
                counterHome = counterGroup.anchoredPosition;
            }
            // big and bigAnimating must be set before ApplyMarks and ApplyCdVisibility so that the
            // marks, the stock box, the call line and the advice line are hidden for the grow.
            big = value;
            bigAnimating = true;
            ApplyMarks();
            ApplyCdVisibility();
            if (incomeText != null && value)
            {
                // hidden while the counter is grown; the end of the shrink shows it again
                incomeText.gameObject.SetActive(false);
            }
            SyncPlates();
        }

        /// <summary>Whether the Finale's grown pose is up.</summary>
        public bool IsBig { get { return big; } }

        /// <summary>Whether the stepped grow or shrink is still running.</summary>
        public bool IsBigAnimating { get { return bigAnimating; } }

        /// <summary>Back to the normal pose at once (a fresh World, or a World left mid-moment).</summary>
        public void ResetBig()
        {
            big = false;
            bigT = 0f;
            // Without a recorded home there is no pose to restore, since the group has never been
            // moved.
            if (counterGroup == null || !counterHomeKnown)
            {
                bigAnimating = false;
                return;
            }
            bigAnimating = true;
            // With big false and bigT 0, this single step puts the group home at scale 1 and ends
            // the animation at once. It also shows the income line and re-applies marks and boxes.
            StepBig(0f);
        }

        private void ApplyCdVisibility()
        {
            // the stock box shows only while the counter is up and not grown
            bool cds = cdWanted && !counterHidden && !big;
            if (cdRoot != null && cdRoot.activeSelf != cds)
            {
                cdRoot.SetActive(cds);
            }
            // the advice line steps back while the call line rings
            bool call = callWanted && !counterHidden && !big;
            if (callLine != null && callLine.gameObject.activeSelf != call)
            {
                callLine.gameObject.SetActive(call);
            }
            // The advice line ignores counterHidden, unlike the stock box and the call line. It
            // yields to the call line and to the Finale pose, including the whole grow or shrink.
            bool wantAdvice = adviceWanted && !call && !big && !bigAnimating;
            if (adviceText != null && adviceText.gameObject.activeSelf != wantAdvice)
            {
                adviceText.gameObject.SetActive(wantAdvice);
            }
            SyncPlates();
        }

        private bool cdWanted;
        private bool callWanted;
        private bool adviceWanted;
        private string adviceLong;
        private string adviceShort;
        private string adviceBare;

        /// <summary>
        /// The advice line under the income line, or hidden with null; the pick's explanation sits
        /// on the line's tooltip.
        /// </summary>
        public void SetAdvice(string longText, string shortText, string bareText, string tipTitle, string tipBody)
        {
            adviceWanted = !string.IsNullOrEmpty(longText);
            if (adviceText != null && adviceWanted)
            {
                // retyped only when the pick changes
                if (!string.Equals(longText, adviceLong, StringComparison.Ordinal)
                    || !string.Equals(shortText, adviceShort, StringComparison.Ordinal)
                    || !string.Equals(bareText, adviceBare, StringComparison.Ordinal))
                {
                    adviceLong = longText;
                    adviceShort = shortText;
                    adviceBare = bareText;
                    // The font is fitted to the long form, and all three forms are measured with
                    // that fitting.
                    FranchiseWorldText.FitDosFont(adviceText, longText);
                    // longest first, the short form when the longest is too wide, then the bare name
                    string pick = longText;
                    // Without a short form the long text is kept even when it is too wide. The
                    // bare name is used when the short form is also too wide, and it is not
                    // measured itself.
                    if (!string.IsNullOrEmpty(shortText) && adviceText.GetPreferredValues(longText).x > adviceMaxWidth)
                    {
                        pick = string.IsNullOrEmpty(bareText) || adviceText.GetPreferredValues(shortText).x <= adviceMaxWidth
                            ? shortText : bareText;
                    }
                    adviceText.text = pick;
                    FitPlate(advicePlate, adviceText);
                }
            }
            if (adviceTooltip != null && adviceWanted)
            {
                adviceTooltip.SetTooltipContent(tipTitle, tipBody);
            }
            ApplyCdVisibility();
        }

        /// <summary>The tooltips over the counter and the income line.</summary>
        public void SetCounterTooltips(string counterTitle, string counterBody, string incomeTitle, string incomeBody)
        {
            if (counterTooltip != null)
            {
                counterTooltip.SetTooltipContent(counterTitle, counterBody);
            }
            if (incomeTooltip != null)
            {
                incomeTooltip.SetTooltipContent(incomeTitle, incomeBody);
            }
        }

        /// <summary>Tooltips over the zoom in and out buttons (shown by the surface).</summary>
        public void SetZoomTooltips(string inTitle, string inBody, string outTitle, string outBody)
        {
            if (zoomInTooltip != null) zoomInTooltip.SetTooltipContent(inTitle, inBody);
            if (zoomOutTooltip != null) zoomOutTooltip.SetTooltipContent(outTitle, outBody);
        }

        /// <summary>Fits a plate's width to its text plus padding, on pairs of canvas pixels.</summary>
        private void FitPlate(RectTransform plate, TMP_Text text)
        {
            if (plate == null || text == null)
            {
                return;
            }
            // Rounded up to an even width; the suffix padding is shared by every plate. A text of
            // 301.4 with padding 10 gives 321.4, which becomes 322.
            float width = Mathf.Ceil((text.GetPreferredValues(text.text).x + ofTotalPlatePadding * 2f) / 2f) * 2f;
            if (!Mathf.Approximately(plate.sizeDelta.x, width))
            {
                plate.sizeDelta = new Vector2(width, plate.sizeDelta.y);
            }
        }

        private void SyncPlates()
        {
            SyncPlate(incomePlate, incomeText);
            SyncPlate(advicePlate, adviceText);
        }

        private static void SyncPlate(RectTransform plate, TMP_Text text)
        {
            // A plate shows only while its text object is active and holds text. Callers run this
            // after any change to either.
            bool show = text != null && text.gameObject.activeSelf && !string.IsNullOrEmpty(text.text);
            if (plate != null && plate.gameObject.activeSelf != show)
            {
                plate.gameObject.SetActive(show);
            }
        }

        /// <summary>
        /// The Trial CD stock box: the count (n / max, its colour when full), a fill and a line
        /// with the time until the next CD (hidden while full); the count flashes when a CD arrives.
        /// Hidden when off.
        /// </summary>
        public void RenderTrialCds(bool on, int stock, int max, double timer, double every, bool force)
        {
            cdWanted = on;
            ApplyCdVisibility();
            if (!on)
            {
                shownCds = -1;
                return;
            }
            bool full = stock >= max;
            if (cdNextFill != null)
            {
                // Full shows a complete fill. A non-positive interval shows an empty one instead
                // of dividing by zero.
                float fraction = full ? 1f : (every > 0 ? Mathf.Clamp01((float)(timer / every)) : 0f); // 28 steps
                // Snapped to 28 levels. With timer 10 and every 30, 0.333 * 28 = 9.33 rounds to 9,
                // giving a fill of 9/28.
                fraction = Mathf.Round(fraction * 28f) / 28f;
                if (!Mathf.Approximately(cdNextFill.fillAmount, fraction))
                {
                    cdNextFill.fillAmount = fraction;
                }
            }
            if (cdNextText != null)
            {
                // rounded up so the line holds until the CD actually lands
                int secondsLeft = full ? -1 : (int)Math.Ceiling(Math.Max(0, every - timer));
                // With every 30 and timer 27.4, 2.6 rounds up to 3 seconds. Full gives -1, which
                // hides the line. The initial int.MinValue makes the first render write it.
                if (secondsLeft != shownCdSeconds || force)
                {
                    bool wanted = secondsLeft >= 0;
                    // The box height changes only when the next-CD line appears or disappears, not
                    // on each second.
                    if (cdNextText.gameObject.activeSelf != wanted)
                    {
                        cdNextText.gameObject.SetActive(wanted);
                        if (cdRoot != null && cdRoot.transform is RectTransform box)
                        {
                            box.sizeDelta = new Vector2(box.sizeDelta.x, wanted ? cdHeightWithNext : cdHeightFull);
                        }
                    }
                    if (wanted)
                    {
                        string phrase = Loc.Format("franchiseworld.hud.cd.next",
                            FranchiseWorldText.MinutesSeconds(secondsLeft));
                        FranchiseWorldText.FitDosFont(cdNextText, phrase);
                        cdNextText.text = phrase;
                    }
                    shownCdSeconds = secondsLeft;
                }
            }
            if (stock != shownCds || max != shownCdMax || full != shownCdFull || force)
            {
                // Flashes only on a rise over a count already on screen. After the first render,
                // after the box was off, or after ForgetText, shownCds is -1 and nothing flashes.
                if (shownCds >= 0 && stock > shownCds)
                {
                    cdPopTime = 0f; // a CD just arrived: flash the count
                }
                shownCds = stock;
                shownCdMax = max;
                shownCdFull = full;
                if (cdText != null)
                {
                    cdText.text = FranchiseWorldText.Fraction(stock, max);
                    cdText.color = full ? cdFullColor : cdColor;
                }
            }
        }

        /// <summary>The title and description of the stock box's tooltip (the model's numbers).</summary>
        public void SetTrialCdTooltip(string title, string body)
        {
            if (cdTooltip != null)
            {
                cdTooltip.SetTooltipContent(title, body);
            }
        }

        /// <summary>
        /// Keeps the odometer in step with the count: each digit window rolls in steps to the new
        /// digit when the count changes; with instant the digits are set at once.
        /// </summary>
        public void RenderCounter(int total, bool instant)
        {
            // Clamped to 0..9999 so the count fits the four windows.
            total = Mathf.Clamp(total, 0, 9999);
            if (total == shownTotal && !instant)
            {
                return;
            }
            shownTotal = total;
            // the thousands separator appears once the count is four digits
            if (digitSeparatorText != null)
            {
                // The separator glyph is enabled only from 1000 up, where the first window holds a
                // nonzero digit.
                digitSeparatorText.enabled = total >= 1000;
            }
            int value = total;
            // Digits are taken from the right, one per window. With 1234 and four strips, window 3
            // gets 4 and window 0 gets 1. Windows beyond the four tracked slots still consume a
            // digit but are never drawn.
            for (int i = digitStrips.Length - 1; i >= 0; i--)
            {
                int digit = value % 10;
                value /= 10;
                if (i >= shownDigits.Length)
                {
                    continue;
                }
                // A window that is mid-roll also restarts here, from its current position, even
                // when its digit is unchanged; its timer starts over on every count change.
                if (instant)
                {
                    rolling[i] = false;
                    shownDigits[i] = digit;
                    ShowDigit(i, digit);
                }
                else if (digit != shownDigits[i] || rolling[i])
                {
                    // a new roll starts from where the window stands; the strip always rolls forward
                    float from = rolling[i] ? CurrentRollPosition(i) : shownDigits[i];
                    float to = digit;
                    // Rolling from a higher digit to a lower one goes the long way round through 9
                    // and 0. From 8 to 3, the target becomes 13, so the strip shows 8, 9, 0, 1, 2,
                    // 3.
                    if (to < from)
                    {
                        to += 10f;
                    }
                    rollFrom[i] = from;
                    rollTo[i] = to;
                    rollTime[i] = 0f;
                    rolling[i] = true;
                    shownDigits[i] = digit;
                }
            }
        }

        /// <summary>The income line: what the franchise cafes earn per time right now.</summary>
        public void RenderIncome(BigDouble income, bool force)
        {
            // The "/ 1998" suffix, its plate and the separator glyph are written once. After that,
            // only ForgetText rewrites them.
            if (ofTotalText != null && !ofTotalShown)
            {
                ofTotalShown = true;
                String suffix = Loc.Format("franchiseworld.hud.counter_of",
                    FranchiseWorldText.Integer(FranchiseWorldCatalog.QuotaSum));
                FranchiseWorldText.FitDosFont(ofTotalText, suffix);
                ofTotalText.text = suffix;
                if (ofTotalPlate != null)
                {
                    // the plate behind the suffix fits its text, on pairs of canvas pixels
                    float width = ofTotalText.GetPreferredValues(ofTotalText.text).x + ofTotalPlatePadding * 2f;
                    ofTotalPlate.sizeDelta = new Vector2(Mathf.Ceil(width / 2f) * 2f, ofTotalPlate.sizeDelta.y);
                }
                if (digitSeparatorText != null)
                {
                    digitSeparatorText.text = FranchiseWorldText.GroupSeparator();
                }
            }
            if (incomeText == null || (!force && incomeShown && income == shownIncome))
            {
                return;
            }
            // The plate behind the income line only resizes when the text changes (or on the
            // first or a forced render).
            bool firstIncome = force || !incomeShown;
            incomeShown = true;
            shownIncome = income;
            string text = Loc.Format("franchiseworld.format.income_rate", FranchiseWorldText.Money(income));
            // A rate that changes but formats to the same text leaves the label and its plate
            // untouched.
            if (!string.Equals(text, incomeText.text, StringComparison.Ordinal))
            {
                FranchiseWorldText.FitDosFont(incomeText, text);
                incomeText.text = text;
                firstIncome = true;
            }
            if (firstIncome)
            {
                FitPlate(incomePlate, incomeText);
            }
            SyncPlates();
        }

        /// <summary>
        /// Forgets what the surface last put on the labels, so the next render writes them anew
        /// (a fresh World after Reset / Repeat, or one rebuilt after a language switch).
        /// </summary>
        public void ForgetText()
        {
            incomeShown = false;
            ofTotalShown = false;
            // the advice line and a shown "+N" mark are written again as well
            adviceLong = null;
            adviceBare = null;
            if (plusShown >= 0)
            {
                int plus = plusShown;
                // -2 matches no real value, so the early return in SetAwayMarks is passed and the
                // "+N" text is rewritten in the current language.
                plusShown = -2;
                SetAwayMarks(fastForwardShown, plus);
            }
            shownCds = -1;
            // int.MinValue matches no hover result, so the next Update rewrites the hover label
            // text.
            hoverMarket = int.MinValue;
        }

        /// <summary>
        /// Rewrites the hover label's text when the hovered market's owned value changes; the
        /// label itself follows the pointer in Update.
        /// </summary>
        public void RefreshHoverLabel(int hoveredOwn)
        {
            // the surface draws the hover highlight and detects the hover from its own pointer
            // ray; this view only owns the label's text and follow
            if (hoveredOwn != hoverOwn)
            {
                hoverOwn = hoveredOwn;
                ApplyHoverText();
            }
        }

        private void Update()
        {
            float dt = Time.unscaledDeltaTime;
            // Bounded by both arrays, so extra strips beyond the four tracked windows are never
            // stepped.
            for (int i = 0; i < digitStrips.Length && i < rolling.Length; i++)
            {
                if (!rolling[i])
                {
                    continue;
                }
                rollTime[i] += dt;
                if (rollTime[i] >= rollSeconds)
                {
                    rolling[i] = false;
                    ShowDigit(i, shownDigits[i]);
                }
                else
                {
                    ShowRollPosition(i, CurrentRollPosition(i));
                }
            }
            if (cdPopTime >= 0f && cdText != null)
            {
                // three blinks over one and a half seconds, then the stock colour again
                cdPopTime += dt;
                // White during 0.25-0.5, 0.75-1.0 and 1.25-1.5 s. The colour between and after the
                // flashes follows the full state, even if it changed mid-flash.
                Color target = cdPopTime < 1.5f && cdPopTime % 0.5f >= 0.25f
                    ? cdPopColor : (shownCdFull ? cdFullColor : cdColor);
                if (cdText.color != target)
                {
                    cdText.color = target;
                }
                if (cdPopTime >= 1.5f)
                {
                    cdPopTime = -1f;
                }
            }
            if (bigAnimating && counterGroup != null)
            {
                StepBig(dt);
            }
            UpdateHoverLabel();
        }

        private float CurrentRollPosition(int k)
        {
            // The roll advances in whole steps rather than smoothly. With rollSeconds 0.3 and
            // rollSteps 4, at 0.2 s the fraction is floor(0.667 * 4) / 4 = 0.5, so a roll from 8
            // to 13 stands at 10.5.
            float frame = Mathf.Floor(Mathf.Clamp01(rollTime[k] / rollSeconds) * rollSteps) / rollSteps;
            return rollFrom[k] + (rollTo[k] - rollFrom[k]) * frame;
        }

        private void ShowDigit(int k, int digit)
        {
            ShowRollPosition(k, digit);
        }

        private void ShowRollPosition(int k, float position)
        {
            // The small bias keeps float error from flooring a whole position such as 2.9999999
            // down to 2. Positions above 9 reach FranchiseWorldText.Digit as 10 and up.
            int from = Mathf.FloorToInt(position + 0.0001f);
            float into = Mathf.Max(0f, position - from);
            if (k < digitUpper.Length && digitUpper[k] != null)
            {
                string text = FranchiseWorldText.Digit(from);
                if (!ReferenceEquals(digitUpper[k].text, text))
                {
                    digitUpper[k].text = text;
                }
            }
            if (k < digitLower.Length && digitLower[k] != null)
            {
                string text = FranchiseWorldText.Digit(from + 1);
                if (!ReferenceEquals(digitLower[k].text, text))
                {
                    digitLower[k].text = text;
                }
            }
            RectTransform strip = digitStrips[k];
            if (strip != null)
            {
                // The strip offset is the fraction past the upper digit times one digit height,
                // snapped to even units. At 10.5 with digitHeight 92 it is round(0.5 * 92 / 2) * 2
                // = 46.
                Vector2 position2 = new Vector2(0f, Mathf.Round(into * digitHeight / 2f) * 2f);
                if (strip.anchoredPosition != position2)
                {
                    strip.anchoredPosition = position2;
                }
            }
        }

        private void UpdateHoverLabel()
        {
            if (hoverLabel == null || globe == null)
            {
                return;
            }
            // The hovered market is polled each frame. A change also resets hoverOwn so the next
            // RefreshHoverLabel rewrites the text.
            if (globe.HoveredMarket != hoverMarket)
            {
                hoverOwn = int.MinValue;
                ApplyHoverText();
            }
            // Only a market index (0 and up) or -9 shows the label, matching the rule in
            // ApplyHoverText.
            bool wanted = hoverMarket >= 0 || hoverMarket == -9;
            if (hoverLabel.gameObject.activeSelf != wanted)
            {
                hoverLabel.gameObject.SetActive(wanted);
            }
            if (!wanted)
            {
                return;
            }
            Vector2 pointer = globe.PointerLocalPosition;
            // Position work is skipped while the pointer stands still. ApplyHoverText resets
            // lastPointer to force one placement after the text or size changes.
            if (pointer == lastPointer)
            {
                return;
            }
            lastPointer = pointer;
            var globeRect = globe.transform as RectTransform;
            RectTransform boardRect = hoverLabel.parent as RectTransform;
            if (globeRect == null || boardRect == null)
            {
                return;
            }
            Vector3 world = globeRect.TransformPoint(pointer);
            Vector2 local = boardRect.InverseTransformPoint(world);
            // The pointer is carried from globe space to board space through world space. The
            // final position is measured from the board's top-left corner (xMin, yMax).
            Rect area = boardRect.rect;
            Vector2 size = hoverLabel.sizeDelta;
            float x = local.x + hoverOffset.x;
            float y = local.y + hoverOffset.y;
            // When the label would come within 16 units of the board's right edge, it moves to the
            // left of the pointer by the same offset.
            if (x + size.x > area.xMax - 16f)
            {
                x = local.x - hoverOffset.x - size.x;
            }
            // Likewise, when it would come within 16 units of the bottom, it moves above the
            // pointer.
            if (y - size.y < area.yMin + 16f)
            {
                y = local.y - hoverOffset.y + size.y;
            }
            // snapped to even canvas pixels so the label's glyphs stay crisp while it follows
            Vector2 position = new Vector2(
                Mathf.Round((x - area.xMin) / 2f) * 2f,
                Mathf.Round((y - area.yMax) / 2f) * 2f);
            if (hoverLabel.anchoredPosition != position)
            {
                hoverLabel.anchoredPosition = position;
            }
        }

        private void ApplyHoverText()
        {
            int market = globe != null ? globe.HoveredMarket : -1;
            hoverMarket = market;
            // only a market (or the special -9 target) earns the label
            if (hoverText == null || hoverTextFor == null || (market < 0 && market != -9))
            {
                return;
            }
            string text = hoverTextFor(market);
            FranchiseWorldText.FitDosFont(hoverText, text);
            hoverText.text = text;
            // the box grows to its own text, on pairs of canvas pixels
            float boxWidth = hoverText.GetPreferredValues(text).x + hoverPadding * 2f;
            // For example, a text of 180.5 with padding 14 gives 208.5, which becomes 210.
            hoverLabel.sizeDelta = new Vector2(Mathf.Ceil(boxWidth / 2f) * 2f, hoverLabel.sizeDelta.y);
            lastPointer = new Vector2(float.NaN, float.NaN); // force a reposition
        }

        private void HandleZoomIn()
        {
            if (globe != null)
            {
                globe.ZoomIn();
                // The globe is told the zoom came from the user. ZoomPressed is raised even
                // without a globe.
                globe.NotifyUserInput();
            }
            ZoomPressed?.Invoke();
        }

        private void HandleZoomOut()
        {
            if (globe != null)
            {
                globe.ZoomOut();
                globe.NotifyUserInput();
            }
            ZoomPressed?.Invoke();
        }

        private void StepBig(float dt)
        {
            // bigT runs toward 1 while big and toward 0 otherwise. A reversal mid-grow therefore
            // shrinks back from the current step instead of jumping.
            bigT = Mathf.Clamp01(bigT + (big ? dt : -dt) / bigSeconds);
            // Stepped pose, with the bias guarding whole steps against float error. With bigSteps
            // 5 and bigT 0.35, eased is floor(1.75) / 5 = 0.2, so the scale is 1.18 at the default
            // 1.9 and the offset is 0.2 * bigOffset.
            float eased = Mathf.Floor(bigT * bigSteps + 0.0001f) / bigSteps;
            float scale = Mathf.Lerp(1f, bigScale, eased);
            counterGroup.localScale = new Vector3(scale, scale, 1f);
            counterGroup.anchoredPosition = counterHome + bigOffset * eased;
            if (big && bigT >= 1f || !big && bigT <= 0f)
            {
                // Cleared before ApplyCdVisibility below, because the advice line stays hidden
                // while bigAnimating is set.
                bigAnimating = false;
                if (!big && incomeText != null)
                {
                    // the shrink is done: the income line, the marks and the boxes come back
                    incomeText.gameObject.SetActive(true);
                    ApplyMarks();
                    // The shrink's end is the only place that brings the income line back after
                    // SetBig(true) hid it.
                    ApplyCdVisibility();
                }
            }
        }

        /// <summary>The away marks ride behind the suffix; hidden while the counter is grown.</summary>
        private void ApplyMarks()
        {
            bool fast = fastForwardShown && !big;
            bool plus = plusShown >= 0 && !big;
            float cursor = 0f;
            if ((fast || plus) && ofTotalText != null)
            {
                // The marks are placed one after another to the right of the suffix text: ">>"
                // first, then "+N", each followed by marksGap. If the suffix text is missing, they
                // start at x 0.
                cursor = ofTotalText.rectTransform.anchoredPosition.x
                         + ofTotalText.GetPreferredValues(ofTotalText.text).x + marksGap;
            }
            if (fastForwardText != null)
            {
                if (fastForwardText.gameObject.activeSelf != fast)
                {
                    fastForwardText.gameObject.SetActive(fast);
                }
                if (fast)
                {
                    RectTransform rt = fastForwardText.rectTransform;
                    rt.anchoredPosition = new Vector2(cursor, rt.anchoredPosition.y);
                    cursor += fastForwardText.GetPreferredValues(fastForwardText.text).x + marksGap;
                }
            }
            if (plusText != null)
            {
                if (plusText.gameObject.activeSelf != plus)
                {
                    plusText.gameObject.SetActive(plus);
                }
                if (plus)
                {
                    RectTransform rt = plusText.rectTransform;
                    rt.anchoredPosition = new Vector2(cursor, rt.anchoredPosition.y);
                }
            }
        }
    }
}
