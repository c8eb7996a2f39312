/*
 * Builds display-ready text and values for the dashboard panel that shows one selected PC desk,
 * along with the row and part value types that panel reads. FromContext resolves the slot from the
 * game context. A missing, unreadable or capacity-locked slot falls back to the no-selection
 * placeholder, and an empty desk gets a desk label only. Otherwise FromPc fills the header,
 * customer session line, quality score, class text, three earnings rows and the part list. Every
 * path starts from CreateBase, which seeds dash placeholders and three default earnings rows.
 * PCStorePartSnapshotFactory turns a component list into part rows in a fixed type order,
 * optionally comparing each part with an old component list. Localized text is resolved at build
 * time, so a snapshot reflects game state and language only as of the call that built it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using InternetCafeIdle.Numbers;
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// Outside code can only read a snapshot, because every property has a private setter and only
    /// the static builders below assign them. A changed slot therefore needs a freshly built
    /// snapshot.
    /// </summary>
    public sealed class DashboardSelectedPcSnapshot
    {
        /// <summary>
        /// Used by GetNoPcSelectedText, which supplies the header text for the placeholder state.
        /// </summary>
        internal const string NoPcSelectedLocalizationKey = "dashboard.selected_pc.no_pc_selected";

        /// <summary>
        /// CreateBase adds three placeholder rows. FromPc clears them and adds three real rows in
        /// the same order (manual, customer, base output), so each build path shown ends with three
        /// rows.
        /// </summary>
        private readonly List<SelectedPcEarningsRowSnapshot> earningsRows = new List<SelectedPcEarningsRowSnapshot>();
        /// <summary>
        /// Filled only by AddPartSnapshots when a PC is present. It stays empty for the
        /// no-selection and empty-desk snapshots.
        /// </summary>
        private readonly List<SelectedPcPartSnapshot> parts = new List<SelectedPcPartSnapshot>();

        /// <summary>
        /// Holds -1 for the no-selection placeholder and the zero-based slot otherwise.
        /// </summary>
        public int SlotIndex { get; private set; }
        /// <summary>
        /// CreateBase derives this from slotIndex &gt;= 0, so only the -1 placeholder reports
        /// false.
        /// </summary>
        public bool HasSelection { get; private set; }
        public bool HasPc { get; private set; }
        /// <summary>
        /// True only for an existing, unlocked slot that has no PC installed.
        /// </summary>
        public bool IsEmpty { get; private set; }
        public bool IsComplete { get; private set; }
        public string HeaderText { get; private set; }
        public Sprite PcIcon { get; private set; }
        /// <summary>
        /// Gates whether the session block is shown. The session texts below are filled even when
        /// this is false.
        /// </summary>
        public bool SessionVisible { get; private set; }
        public string SessionStatusText { get; private set; }
        public string SessionTimeText { get; private set; }
        public string SessionEarnedText { get; private set; }
        /// <summary>
        /// Computed as remaining time over duration, so it falls from 1 toward 0 as an arrival,
        /// session or departure runs out.
        /// </summary>
        public float SessionProgress01 { get; private set; }
        public string StatusText { get; private set; }
        /// <summary>
        /// FromPc sets this to 1 for any PC, alongside the fixed "good" status text.
        /// </summary>
        public float ConditionProgress01 { get; private set; }
        /// <summary>
        /// Normalized from the PC's weighted score and reused for the score text, score bar and
        /// quality class.
        /// </summary>
        public int OverallQuality { get; private set; }
        public PcComponentClass VisualClass { get; private set; }
        public string ScoreText { get; private set; }
        public float ScoreProgress01 { get; private set; }
        public string OverallClassText { get; private set; }
        /// <summary>
        /// Starts as OverallClassText. The PC's trait rating, if any, is appended after a newline.
        /// </summary>
        public string ClassText { get; private set; }
        /// <summary>
        /// Exposes the backing list directly, without copying it.
        /// </summary>
        public IReadOnlyList<SelectedPcEarningsRowSnapshot> EarningsRows => earningsRows;
        public IReadOnlyList<SelectedPcPartSnapshot> Parts => parts;

        /// <summary>
        /// Placeholder for a null context, an unknown or null slot, a capacity-locked slot, and a
        /// slot whose PC is null. CreateBase(-1) already yields HasSelection false and the no-PC
        /// header, so the two assignments below only restate them.
        /// </summary>
        public static DashboardSelectedPcSnapshot NoSelection()
        {
            DashboardSelectedPcSnapshot snapshot = CreateBase(-1);
            snapshot.HasSelection = false;
            snapshot.HeaderText = GetNoPcSelectedText();
            return snapshot;
        }

        /// <summary>
        /// Checks run in order: context and slot lookup, then capacity lock, then empty desk, then
        /// the installed PC.
        /// </summary>
        public static DashboardSelectedPcSnapshot FromContext(InternetCafeGameContext context, int slotIndex)
        {
            if (context == null || !context.Pcs.TryGetSlot(slotIndex, out PcSlotRuntime slot) || slot == null)
            {
                return NoSelection();
            }

            // A desk locked by capacity is shown as nothing selected, not as an empty desk.
            if (slot.IsLockedByCapacity)
            {
                return NoSelection();
            }

            // An empty desk keeps all base placeholders except the header. For example, slot 0
            // gets the desk label with "01".
            if (slot.IsEmpty)
            {
                DashboardSelectedPcSnapshot emptySnapshot = CreateBase(slotIndex);
                emptySnapshot.IsEmpty = true;
                emptySnapshot.HeaderText = GetDeskLabel(slotIndex);
                return emptySnapshot;
            }

            return FromPc(context, slotIndex, slot.Pc);
        }

        /// <summary>
        /// Fills every PC-specific field on top of the CreateBase defaults. A null pc falls back to
        /// the no-selection placeholder.
        /// </summary>
        private static DashboardSelectedPcSnapshot FromPc(
            InternetCafeGameContext context,
            int slotIndex,
            PcRuntime pc)
        {
            if (pc == null)
            {
                return NoSelection();
            }

            DashboardSelectedPcSnapshot snapshot = CreateBase(slotIndex);
            snapshot.HasPc = true;
            snapshot.IsComplete = pc.IsComplete;
            snapshot.HeaderText = GetDeskLabel(slotIndex);
            // Each link is null-checked, so a missing context or state counts as a closed cafe.
            bool cafeOpen = context != null &&
                context.State != null &&
                context.State.CafeStatus == CafeStatus.Open;
            // The session block is shown only while the cafe is open and the PC has all its parts.
            snapshot.SessionVisible = cafeOpen && pc.IsComplete;
            // Runs even when SessionVisible is false, so the session fields are always populated
            // for this PC.
            ApplyCustomerSessionSnapshot(context, slotIndex, snapshot);
            snapshot.StatusText = Loc.Get("dashboard.selected_pc.status.good");
            snapshot.ConditionProgress01 = 1f;
            // The visual class depends on both the normalized quality and the installed
            // components, not on quality alone.
            snapshot.OverallQuality = PcQualityClassifier.NormalizeOverallQuality(pc.WeightedScore);
            snapshot.VisualClass = PcOverallVisualLevelClassifier.ResolveClass(
                snapshot.OverallQuality,
                pc.Components);
            // Counts any non-null entry, so a list made only of nulls counts as having no parts.
            bool hasAnyInstalledPart = HasAnyPart(pc.Components);
            // A PC with no installed parts keeps the "-" score text and a score bar of 0 from
            // CreateBase.
            if (pc.IsComplete || hasAnyInstalledPart)
            {
                snapshot.ScoreText = RegionalFormat.FormatInteger(snapshot.OverallQuality, true, null);
                snapshot.ScoreProgress01 = PcOverallVisualLevelClassifier.NormalizeProgress(snapshot.OverallQuality);
            }

            // Only a complete PC gets a quality class. An incomplete one shows the localized
            // incomplete status instead.
            snapshot.OverallClassText = pc.IsComplete
                ? PcQualityClassifier.GetClass(snapshot.OverallQuality)
                : Loc.Get("dashboard.selected_pc.status.incomplete");
            // The overclocked format wraps the class text already chosen above, and applies only
            // to a complete PC.
            if (pc.IsComplete && pc.IsOverclocked)
            {
                snapshot.OverallClassText = Loc.Format(
                    "dashboard.selected_pc.rating.class_overclocked",
                    snapshot.OverallClassText);
            }

            snapshot.ClassText = snapshot.OverallClassText;
            // Passes null customers when there is no context. Blank or whitespace output adds
            // nothing to ClassText.
            string traitRating = ComponentTraitUiFormatter.FormatPc(pc, context != null ? context.Customers : null);
            if (!string.IsNullOrWhiteSpace(traitRating))
            {
                snapshot.ClassText += "\n" + traitRating;
            }

            // Reads the per-click manual rate and the per-second customer rate for this slot
            // index.
            BigDouble manualRate = context.ManualClick.GetIncomePerClick(slotIndex);
            BigDouble customerRate = context.Customers.GetIncomePerSecond(slotIndex);
            // Clearing first removes the three placeholder rows CreateBase added, so the rows are
            // replaced rather than appended.
            snapshot.earningsRows.Clear();
            snapshot.earningsRows.Add(new SelectedPcEarningsRowSnapshot(
                Loc.Get("dashboard.selected_pc.earnings.manual"),
                BigDoubleFormatter.FormatMoneyPerClick(manualRate),
                BigDoubleFormatter.FormatMoney(pc.TotalManualRevenue)));
            snapshot.earningsRows.Add(new SelectedPcEarningsRowSnapshot(
                Loc.Get("dashboard.selected_pc.earnings.customer"),
                BigDoubleFormatter.FormatMoneyPerSecond(customerRate),
                BigDoubleFormatter.FormatMoney(pc.TotalCustomerRevenue)));
            // An incomplete PC reports a zero base rate. That zero also makes AddPartSnapshots
            // skip per-part contribution text.
            BigDouble baseOutputRate = pc.IsComplete ? pc.PcMinuteRevenue : BigDouble.Zero;
            // Base output has no running total, so its total column is a fixed "-".
            snapshot.earningsRows.Add(new SelectedPcEarningsRowSnapshot(
                Loc.Get("dashboard.selected_pc.earnings.base_output"),
                BigDoubleFormatter.FormatMoneyPerSecond(baseOutputRate),
                "-"));
            // The snapshot is freshly created here, so its part list is empty before this call and
            // ends up holding only this PC's parts.
            AddPartSnapshots(
                snapshot.parts,
                pc.Components,
                baseOutputRate,
                pc.IsComplete,
                context);
            return snapshot;
        }

        /// <summary>
        /// Seeds the shared defaults: dash texts, a "--:--" timer, a zero money balance, the N/A
        /// status and three dash earnings rows. Callers then overwrite only what their case knows.
        /// </summary>
        private static DashboardSelectedPcSnapshot CreateBase(int slotIndex)
        {
            DashboardSelectedPcSnapshot snapshot = new DashboardSelectedPcSnapshot
            {
                SlotIndex = slotIndex,
                HasSelection = slotIndex >= 0,
                HeaderText = GetNoPcSelectedText(),
                SessionStatusText = string.Empty,
                SessionTimeText = "--:--",
                SessionEarnedText = BigDoubleFormatter.FormatMoneyBalance(BigDouble.Zero),
                StatusText = Loc.Get("common.na"),
                OverallQuality = 0,
                ScoreText = "-",
                OverallClassText = "-",
                ClassText = "-"
            };

            // These placeholder rows share titles with the real rows FromPc adds, keeping row
            // order stable across states.
            snapshot.earningsRows.Add(new SelectedPcEarningsRowSnapshot(Loc.Get("dashboard.selected_pc.earnings.manual"), "-", "-"));
            snapshot.earningsRows.Add(new SelectedPcEarningsRowSnapshot(Loc.Get("dashboard.selected_pc.earnings.customer"), "-", "-"));
            snapshot.earningsRows.Add(new SelectedPcEarningsRowSnapshot(Loc.Get("dashboard.selected_pc.earnings.base_output"), "-", "-"));
            return snapshot;
        }

        internal static string GetNoPcSelectedText()
        {
            return Loc.Get(NoPcSelectedLocalizationKey);
        }

        /// <summary>
        /// Appends the PC's part rows to target. A null target or a null component list adds
        /// nothing.
        /// </summary>
        private static void AddPartSnapshots(
            List<SelectedPcPartSnapshot> target,
            IReadOnlyList<PcComponentDefinition> components,
            BigDouble baseOutputRevenue,
            bool isComplete,
            InternetCafeGameContext context)
        {
            if (target == null || components == null)
            {
                return;
            }

            // A complete PC with positive base output uses the contribution overload. That
            // overload computes each part's share of the base rate per second under the
            // base-output-share label. Otherwise the plain overload builds rows with no
            // contribution text and no comparison.
            IReadOnlyList<SelectedPcPartSnapshot> partSnapshots = isComplete &&
                baseOutputRevenue > BigDouble.Zero
                    ? PCStorePartSnapshotFactory.Create(
                        components,
                        baseOutputRevenue,
                        context != null ? context.BalanceConfig : null,
                        PCStorePartContributionUnit.MoneyPerSecond,
                        Loc.Get("dashboard.selected_pc.base_output_share"))
                    : PCStorePartSnapshotFactory.Create(components);
            // Grows capacity once to the final size, so the loop below does not reallocate as it
            // adds.
            if (target.Capacity < target.Count + partSnapshots.Count)
            {
                target.Capacity = target.Count + partSnapshots.Count;
            }

            for (int i = 0; i < partSnapshots.Count; i++)
            {
                target.Add(partSnapshots[i]);
            }
        }

        /// <summary>
        /// True as soon as one non-null component is found. Null or all-null lists return false.
        /// </summary>
        private static bool HasAnyPart(IReadOnlyList<PcComponentDefinition> components)
        {
            if (components == null)
            {
                return false;
            }

            for (int i = 0; i < components.Count; i++)
            {
                if (components[i] != null)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Fills the session texts from the first state found for the slot: arrival, then active
        /// session, then departure, else waiting. Only the active-session branch sets the earned
        /// amount; the others keep CreateBase's zero balance.
        /// </summary>
        private static void ApplyCustomerSessionSnapshot(
            InternetCafeGameContext context,
            int slotIndex,
            DashboardSelectedPcSnapshot snapshot)
        {
            if (snapshot == null)
            {
                return;
            }

            // A missing context or customer service leaves customerState null, which skips all
            // three lookups and lands on the waiting text.
            CustomerRuntimeState customerState = context != null && context.Customers != null
                ? context.Customers.State
                : null;
            string cafeName = context != null && context.State != null
                ? context.State.CafeName
                : string.Empty;

            // An arriving customer takes priority, even if a session or departure is also recorded
            // for the slot.
            if (customerState != null && customerState.TryGetArrivalInSlot(slotIndex, out CustomerArrivalRuntime arrival))
            {
                snapshot.SessionStatusText = GetArrivalStatusText(arrival, cafeName);
                // The arrival countdown is wrapped in the arriving-time format, not shown as a
                // bare timer.
                snapshot.SessionTimeText = Loc.Format(
                    "dashboard.selected_pc.session.arriving_time",
                    FormatSessionTime(arrival.RemainingSeconds));
                snapshot.SessionProgress01 = GetProgress01(arrival.DurationSeconds, arrival.RemainingSeconds);
                return;
            }

            // An active session shows a bare countdown plus the money earned so far in this
            // session.
            if (customerState != null && customerState.TryGetSessionInSlot(slotIndex, out CustomerSessionRuntime session))
            {
                snapshot.SessionStatusText = GetSessionStatusText(session, cafeName);
                snapshot.SessionTimeText = FormatSessionTime(session.RemainingSeconds);
                snapshot.SessionEarnedText = GetSessionEarnedText(session);
                snapshot.SessionProgress01 = GetProgress01(session.DurationSeconds, session.RemainingSeconds);
                return;
            }

            if (customerState != null && customerState.TryGetDepartureInSlot(slotIndex, out CustomerDepartureRuntime departure))
            {
                snapshot.SessionStatusText = GetDepartureStatusText(departure, cafeName);
                // The departure countdown uses the leaving-time format, mirroring the arrival
                // branch.
                snapshot.SessionTimeText = Loc.Format(
                    "dashboard.selected_pc.session.leaving_time",
                    FormatSessionTime(departure.RemainingSeconds));
                snapshot.SessionProgress01 = GetProgress01(departure.DurationSeconds, departure.RemainingSeconds);
                return;
            }

            // With no arrival, session or departure, the timer and bar go back to their idle
            // values.
            snapshot.SessionStatusText = Loc.Get("dashboard.selected_pc.session.waiting");
            snapshot.SessionTimeText = "--:--";
            snapshot.SessionProgress01 = 0f;
        }

        /// <summary>
        /// Names the arriving customer through the display-name helper. A null arrival falls back
        /// to a generic arriving text.
        /// </summary>
        private static string GetArrivalStatusText(CustomerArrivalRuntime arrival, string cafeName)
        {
            if (arrival == null)
            {
                return Loc.Get("dashboard.selected_pc.session.customer_arriving");
            }

            return Loc.Format(
                "dashboard.selected_pc.session.named_arriving",
                CustomerDisplayNames.GetDisplayName(arrival.CustomerId, cafeName));
        }

        /// <summary>
        /// Unlike arrivals and departures, a seated customer's status is the bare display name. A
        /// null session shows the waiting text.
        /// </summary>
        private static string GetSessionStatusText(CustomerSessionRuntime session, string cafeName)
        {
            if (session == null)
            {
                return Loc.Get("dashboard.selected_pc.session.waiting");
            }

            return CustomerDisplayNames.GetDisplayName(session.CustomerId, cafeName);
        }

        /// <summary>
        /// Names the departing customer. A null departure falls back to a generic leaving text.
        /// </summary>
        private static string GetDepartureStatusText(CustomerDepartureRuntime departure, string cafeName)
        {
            if (departure == null)
            {
                return Loc.Get("dashboard.selected_pc.session.customer_leaving");
            }

            return Loc.Format(
                "dashboard.selected_pc.session.named_leaving",
                CustomerDisplayNames.GetDisplayName(departure.CustomerId, cafeName));
        }

        /// <summary>
        /// Rounds up, so 0.2 s shows "0:01" until time truly hits zero. Negative input clamps to
        /// "0:00". Minutes are not padded: 125.3 s rounds up to 126, giving "2:06", and 3600 s
        /// gives "60:00".
        /// </summary>
        private static string FormatSessionTime(float remainingSeconds)
        {
            int roundedSeconds = Mathf.Max(0, Mathf.CeilToInt(remainingSeconds));
            int minutes = roundedSeconds / 60;
            int seconds = roundedSeconds % 60;
            return minutes.ToString(CultureInfo.InvariantCulture) + ":" + seconds.ToString("00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A null session yields an empty string rather than a zero balance.
        /// </summary>
        private static string GetSessionEarnedText(CustomerSessionRuntime session)
        {
            if (session == null)
            {
                return string.Empty;
            }

            return BigDoubleFormatter.FormatMoneyBalance(session.EarnedThisSession);
        }

        /// <summary>
        /// A duration of zero or less returns 0 instead of dividing by it. For example, 30 s
        /// remaining of 120 gives 0.25, and remaining time above the duration clamps to 1.
        /// </summary>
        private static float GetProgress01(float durationSeconds, float remainingSeconds)
        {
            if (durationSeconds <= 0f)
            {
                return 0f;
            }

            return Mathf.Clamp01(remainingSeconds / durationSeconds);
        }

        /// <summary>
        /// Converts the zero-based index to a one-based number with at least two digits: 0 gives
        /// "01", 9 gives "10", and 99 gives "100".
        /// </summary>
        private static string FormatDeskNumber(int index)
        {
            return (index + 1).ToString("00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Desk label used as the header for both empty desks and desks with a PC.
        /// </summary>
        private static string GetDeskLabel(int index)
        {
            return Loc.Format("common.desk_label", FormatDeskNumber(index));
        }
    }

    /// <summary>
    /// One earnings row holding a title, a rate text and a running-total text. Values are stored
    /// exactly as passed, including null.
    /// </summary>
    public readonly struct SelectedPcEarningsRowSnapshot
    {
        public SelectedPcEarningsRowSnapshot(string title, string rateValue, string totalValue)
        {
            Title = title;
            RateValue = rateValue;
            TotalValue = totalValue;
        }

        public string Title { get; }
        public string RateValue { get; }
        public string TotalValue { get; }
    }

    /// <summary>
    /// One part row for the selected-PC panel and the part-comparison views. Every constructor
    /// chains into the full constructor, which replaces null optional texts with empty strings and
    /// settles the compare status.
    /// </summary>
    public readonly struct SelectedPcPartSnapshot
    {
        /// <summary>
        /// Builds a part row with no comparison: no tooltip, no old part, no delta and no traits.
        /// </summary>
        public SelectedPcPartSnapshot(
            string componentId,
            PcComponentType componentType,
            string partTitle,
            string partName,
            float quality01,
            string qualityText,
            string qualityClassText,
            string incomeContributionText,
            string baseValueText)
            : this(
                componentId,
                componentType,
                partTitle,
                partName,
                quality01,
                qualityText,
                qualityClassText,
                incomeContributionText,
                baseValueText,
                false,
                string.Empty,
                string.Empty,
                string.Empty,
                false,
                false,
                0,
                string.Empty)
        {
        }

        /// <summary>
        /// Derives the compare status from the three flags. This route can only produce None, Same,
        /// New or Changed; Upgrade and Downgrade need an explicit status, as the factory passes.
        /// </summary>
        public SelectedPcPartSnapshot(
            string componentId,
            PcComponentType componentType,
            string partTitle,
            string partName,
            float quality01,
            string qualityText,
            string qualityClassText,
            string incomeContributionText,
            string baseValueText,
            bool hasCompareTooltip,
            string compareOldComponentId,
            string compareOldPartName,
            string compareOldQualityText,
            bool compareOldIsEmpty,
            bool compareIsSamePart,
            int compareIncomeDeltaSign,
            string compareIncomeDeltaText)
            : this(
                componentId,
                componentType,
                partTitle,
                partName,
                quality01,
                qualityText,
                qualityClassText,
                incomeContributionText,
                baseValueText,
                hasCompareTooltip,
                compareOldComponentId,
                compareOldPartName,
                compareOldQualityText,
                compareOldIsEmpty,
                compareIsSamePart,
                ResolveCompareStatus(hasCompareTooltip, compareOldIsEmpty, compareIsSamePart),
                compareIncomeDeltaSign,
                compareIncomeDeltaText)
        {
        }

        /// <summary>
        /// Full constructor. PartTitle, PartName and QualityText are stored as given, while the
        /// other texts are null-safe.
        /// </summary>
        public SelectedPcPartSnapshot(
            string componentId,
            PcComponentType componentType,
            string partTitle,
            string partName,
            float quality01,
            string qualityText,
            string qualityClassText,
            string incomeContributionText,
            string baseValueText,
            bool hasCompareTooltip,
            string compareOldComponentId,
            string compareOldPartName,
            string compareOldQualityText,
            bool compareOldIsEmpty,
            bool compareIsSamePart,
            ReadyPcPartCompareStatus compareStatus,
            int compareIncomeDeltaSign,
            string compareIncomeDeltaText,
            string incomeContributionLabel = null,
            string traitText = null,
            string compareTraitDeltaText = null,
            bool wasSkipped = false,
            PcComponentInstallFailureReason skipReason = PcComponentInstallFailureReason.None)
        {
            ComponentId = componentId ?? string.Empty;
            ComponentType = componentType;
            PartTitle = partTitle;
            PartName = partName;
            Quality01 = quality01;
            QualityText = qualityText;
            QualityClassText = qualityClassText ?? string.Empty;
            IncomeContributionText = incomeContributionText ?? string.Empty;
            // A null or whitespace label falls back to the generic output-share label.
            IncomeContributionLabel = string.IsNullOrWhiteSpace(incomeContributionLabel)
                ? Loc.Get("common.output_share")
                : incomeContributionLabel;
            BaseValueText = baseValueText ?? string.Empty;
            HasCompareTooltip = hasCompareTooltip;
            CompareOldComponentId = compareOldComponentId ?? string.Empty;
            CompareOldPartName = compareOldPartName ?? string.Empty;
            CompareOldQualityText = compareOldQualityText ?? string.Empty;
            CompareOldIsEmpty = compareOldIsEmpty;
            CompareIsSamePart = compareIsSamePart;
            // An explicit status is kept. Only None combined with an active tooltip is re-derived:
            // for example, tooltip on, old slot empty and a different part give New.
            CompareStatus = compareStatus == ReadyPcPartCompareStatus.None && hasCompareTooltip
                ? ResolveCompareStatus(hasCompareTooltip, compareOldIsEmpty, compareIsSamePart)
                : compareStatus;
            CompareIncomeDeltaSign = compareIncomeDeltaSign;
            CompareIncomeDeltaText = compareIncomeDeltaText ?? string.Empty;
            TraitText = traitText ?? string.Empty;
            CompareTraitDeltaText = compareTraitDeltaText ?? string.Empty;
            WasSkipped = wasSkipped;
            SkipReason = skipReason;
        }

        /// <summary>
        /// Row for a part that was skipped during install. It records the skip reason and carries
        /// no contribution, price or comparison data.
        /// </summary>
        public SelectedPcPartSnapshot(
            string componentId,
            PcComponentType componentType,
            string partTitle,
            string partName,
            float quality01,
            string qualityText,
            bool wasSkipped,
            PcComponentInstallFailureReason skipReason)
            : this(
                componentId,
                componentType,
                partTitle,
                partName,
                quality01,
                qualityText,
                string.Empty,
                string.Empty,
                string.Empty,
                false,
                string.Empty,
                string.Empty,
                string.Empty,
                false,
                false,
                ReadyPcPartCompareStatus.None,
                0,
                string.Empty,
                null,
                null,
                null,
                wasSkipped,
                skipReason)
        {
        }

        /// <summary>
        /// Shorthand for a row with quality data only. Class, contribution and price texts are
        /// empty.
        /// </summary>
        public SelectedPcPartSnapshot(string componentId, PcComponentType componentType, string partTitle, string partName, float quality01, string qualityText)
            : this(componentId, componentType, partTitle, partName, quality01, qualityText, string.Empty, string.Empty, string.Empty)
        {
        }

        /// <summary>
        /// Defaults to the Processor type with an empty component id.
        /// </summary>
        public SelectedPcPartSnapshot(string partTitle, string partName, float quality01, string qualityText)
            : this(string.Empty, PcComponentType.Processor, partTitle, partName, quality01, qualityText)
        {
        }

        public string ComponentId { get; }
        public PcComponentType ComponentType { get; }
        public string PartTitle { get; }
        public string PartName { get; }
        public float Quality01 { get; }
        public string QualityText { get; }
        public string QualityClassText { get; }
        public string IncomeContributionText { get; }
        public string IncomeContributionLabel { get; }
        public string BaseValueText { get; }
        public bool HasCompareTooltip { get; }
        public string CompareOldComponentId { get; }
        public string CompareOldPartName { get; }
        public string CompareOldQualityText { get; }
        public bool CompareOldIsEmpty { get; }
        public bool CompareIsSamePart { get; }
        public ReadyPcPartCompareStatus CompareStatus { get; }
        public int CompareIncomeDeltaSign { get; }
        public string CompareIncomeDeltaText { get; }
        public string TraitText { get; }
        public string CompareTraitDeltaText { get; }
        public bool WasSkipped { get; }
        public PcComponentInstallFailureReason SkipReason { get; }

        /// <summary>
        /// Checks run in order: no tooltip gives None, then the same part gives Same, then an empty
        /// old slot gives New, otherwise Changed. Same wins even when the old slot is also flagged
        /// as empty.
        /// </summary>
        private static ReadyPcPartCompareStatus ResolveCompareStatus(
            bool hasCompareTooltip,
            bool compareOldIsEmpty,
            bool compareIsSamePart)
        {
            if (!hasCompareTooltip)
            {
                return ReadyPcPartCompareStatus.None;
            }

            if (compareIsSamePart)
            {
                return ReadyPcPartCompareStatus.Same;
            }

            return compareOldIsEmpty ? ReadyPcPartCompareStatus.New : ReadyPcPartCompareStatus.Changed;
        }
    }

    /// <summary>
    /// Pairs a precomputed income-delta text with its sign. Null text becomes empty, so HasText is
    /// false for missing or blank text.
    /// </summary>
    internal readonly struct PCStorePartIncomeDelta
    {
        public PCStorePartIncomeDelta(string text, int sign)
        {
            Text = text ?? string.Empty;
            Sign = sign;
        }

        public string Text { get; }
        public int Sign { get; }
        public bool HasText => !string.IsNullOrWhiteSpace(Text);
    }

    /// <summary>
    /// Builds part rows from component lists. It can also compare against an old list and compute
    /// each part's share of an output revenue.
    /// </summary>
    internal static class PCStorePartSnapshotFactory
    {
        /// <summary>
        /// Fixed display order of the part rows. A component whose type is not listed here never
        /// produces a row.
        /// </summary>
        private static readonly PcComponentType[] PartOrder =
        {
            PcComponentType.Processor,
            PcComponentType.SystemBoard,
            PcComponentType.Memory,
            PcComponentType.DiskDrive,
            PcComponentType.DisplayAdapter,
            PcComponentType.Monitor,
            PcComponentType.Keyboard,
            PcComponentType.Mouse,
            PcComponentType.AudioDevice,
            PcComponentType.ComputerCase
        };
        /// <summary>
        /// Quality changes no larger than this tolerance count as Changed rather than Upgrade or
        /// Downgrade.
        /// </summary>
        private const double QualityEpsilon = 0.0001;

        /// <summary>
        /// Overload with zero revenue and no contribution list, so rows never carry contribution
        /// text. Comparison is still possible.
        /// </summary>
        public static IReadOnlyList<SelectedPcPartSnapshot> Create(
            IReadOnlyList<PcComponentDefinition> components,
            IReadOnlyList<PcComponentDefinition> oldComponents = null,
            IReadOnlyDictionary<PcComponentType, PCStorePartIncomeDelta> compareIncomeDeltas = null)
        {
            return Create(
                components,
                oldComponents,
                compareIncomeDeltas,
                BigDouble.Zero,
                null,
                null,
                PCStorePartContributionUnit.MoneyPerSecond,
                Loc.Get("common.output_share"));
        }

        /// <summary>
        /// Contribution overload without comparison. The shares are computed from the same list
        /// that is displayed.
        /// </summary>
        public static IReadOnlyList<SelectedPcPartSnapshot> Create(
            IReadOnlyList<PcComponentDefinition> components,
            BigDouble outputRevenue,
            BalanceConfig balanceConfig)
        {
            return Create(
                components,
                null,
                null,
                outputRevenue,
                balanceConfig,
                components,
                PCStorePartContributionUnit.MoneyPerSecond,
                Loc.Get("common.output_share"));
        }

        /// <summary>
        /// Like the overload above, but lets the caller choose the money unit and the contribution
        /// label.
        /// </summary>
        public static IReadOnlyList<SelectedPcPartSnapshot> Create(
            IReadOnlyList<PcComponentDefinition> components,
            BigDouble contributionTotal,
            BalanceConfig balanceConfig,
            PCStorePartContributionUnit contributionUnit,
            string contributionLabel)
        {
            return Create(
                components,
                null,
                null,
                contributionTotal,
                balanceConfig,
                components,
                contributionUnit,
                contributionLabel);
        }

        /// <summary>
        /// Lets comparison and contribution use separate lists, with the per-second unit and the
        /// default label.
        /// </summary>
        public static IReadOnlyList<SelectedPcPartSnapshot> Create(
            IReadOnlyList<PcComponentDefinition> components,
            IReadOnlyList<PcComponentDefinition> oldComponents,
            IReadOnlyDictionary<PcComponentType, PCStorePartIncomeDelta> compareIncomeDeltas,
            BigDouble outputRevenue,
            BalanceConfig balanceConfig,
            IReadOnlyList<PcComponentDefinition> contributionComponents)
        {
            return Create(
                components,
                oldComponents,
                compareIncomeDeltas,
                outputRevenue,
                balanceConfig,
                contributionComponents,
                PCStorePartContributionUnit.MoneyPerSecond,
                Loc.Get("common.output_share"));
        }

        /// <summary>
        /// Core builder that all overloads reach. It emits at most one row per type in PartOrder,
        /// skipping types with no component.
        /// </summary>
        public static IReadOnlyList<SelectedPcPartSnapshot> Create(
            IReadOnlyList<PcComponentDefinition> components,
            IReadOnlyList<PcComponentDefinition> oldComponents,
            IReadOnlyDictionary<PcComponentType, PCStorePartIncomeDelta> compareIncomeDeltas,
            BigDouble outputRevenue,
            BalanceConfig balanceConfig,
            IReadOnlyList<PcComponentDefinition> contributionComponents,
            PCStorePartContributionUnit contributionUnit,
            string contributionLabel)
        {
            // Capacity matches the ten ordered types. A null component list returns this empty
            // list rather than null.
            List<SelectedPcPartSnapshot> parts = new List<SelectedPcPartSnapshot>(PartOrder.Length);
            if (components == null)
            {
                return parts;
            }

            for (int i = 0; i < PartOrder.Length; i++)
            {
                // FindComponent returns the first match, so if a list holds two parts of one type
                // only the first gets a row.
                PcComponentDefinition component = FindComponent(components, PartOrder[i]);
                if (component == null)
                {
                    continue;
                }

                // The old part is looked up by the new part's type, so rows exist only for types
                // present in the new list.
                PcComponentDefinition oldComponent = oldComponents != null
                    ? FindComponent(oldComponents, component.ComponentType)
                    : null;
                // Comparison is on whenever an old list is given, even if it has no part of this
                // type. In that case the old part is null, the status becomes New and
                // CompareOldIsEmpty is true.
                bool hasCompareTooltip = oldComponents != null;
                bool compareIsSamePart = oldComponent != null && IsSameComponent(oldComponent, component);
                ReadyPcPartCompareStatus compareStatus = ReadyPcPartCompareStatus.None;
                if (hasCompareTooltip)
                {
                    compareStatus = GetCompareStatus(oldComponent, component, compareIsSamePart);
                }

                // The income delta is shown only when comparing, the part differs, and the
                // dictionary has an entry for this type with non-blank text. Otherwise the sign is
                // 0 and the text empty.
                PCStorePartIncomeDelta incomeDelta;
                incomeDelta = default(PCStorePartIncomeDelta);
                bool showIncomeDelta = oldComponents != null &&
                    !compareIsSamePart &&
                    compareIncomeDeltas != null &&
                    compareIncomeDeltas.TryGetValue(component.ComponentType, out incomeDelta) &&
                    incomeDelta.HasText;

                // Quality is normalized and formatted by the install preview model. The class
                // comes from the normalized quality, the base price is formatted as a cost, and
                // the trait delta is filled only when comparing.
                parts.Add(new SelectedPcPartSnapshot(
                    component.Id,
                    component.ComponentType,
                    GetPartDisplayName(component.ComponentType),
                    component.DisplayName,
                    ReadyPCInstallPreviewModel.NormalizeQuality(component.QualityScore),
                    ReadyPCInstallPreviewModel.FormatQuality(component.QualityScore),
                    PcQualityClassifier.GetClass(PcQualityClassifier.NormalizeOverallQuality(component.QualityScore)),
                    GetContributionText(
                        contributionComponents ?? components,
                        component,
                        outputRevenue,
                        balanceConfig,
                        contributionUnit),
                    BigDoubleFormatter.FormatMoneyCost(component.BasePrice),
                    hasCompareTooltip,
                    oldComponent != null ? oldComponent.Id : string.Empty,
                    oldComponent != null ? oldComponent.DisplayName : string.Empty,
                    oldComponent != null ? ReadyPCInstallPreviewModel.FormatQuality(oldComponent.QualityScore) : string.Empty,
                    oldComponent == null,
                    compareIsSamePart,
                    compareStatus,
                    showIncomeDelta ? incomeDelta.Sign : 0,
                    showIncomeDelta ? incomeDelta.Text : string.Empty,
                    contributionLabel,
                    ComponentTraitUiFormatter.FormatComponent(component),
                    hasCompareTooltip ? ComponentTraitUiFormatter.FormatComponentDelta(oldComponent, component) : string.Empty));
            }

            return parts;
        }

        /// <summary>
        /// Returns empty text unless the revenue is positive and the contribution list forms a
        /// complete PC under PcRevenueCalculator. The contribution must also come out above zero.
        /// Otherwise the share is formatted per click or per second as requested.
        /// </summary>
        private static string GetContributionText(
            IReadOnlyList<PcComponentDefinition> contributionComponents,
            PcComponentDefinition displayedComponent,
            BigDouble outputRevenue,
            BalanceConfig balanceConfig,
            PCStorePartContributionUnit contributionUnit)
        {
            if (contributionComponents == null ||
                displayedComponent == null ||
                outputRevenue <= BigDouble.Zero ||
                !PcRevenueCalculator.IsComplete(contributionComponents))
            {
                return string.Empty;
            }

            // The share is taken from the contribution list's part of the same type. That part can
            // differ from the displayed one when a separate contribution list is passed.
            PcComponentDefinition componentForPosition = FindComponent(
                contributionComponents,
                displayedComponent.ComponentType);
            if (componentForPosition == null)
            {
                return string.Empty;
            }

            BigDouble contribution = PcRevenueCalculator.CalculateRevenueContribution(
                contributionComponents,
                componentForPosition,
                outputRevenue,
                balanceConfig);
            if (contribution <= BigDouble.Zero)
            {
                return string.Empty;
            }

            return contributionUnit == PCStorePartContributionUnit.MoneyPerClick
                ? BigDoubleFormatter.FormatMoneyPerClick(contribution)
                : BigDoubleFormatter.FormatMoneyPerSecond(contribution);
        }

        /// <summary>
        /// Parts match by reference or by ordinal-equal Id, so two separate definitions with the
        /// same Id count as the same part. Two null Ids also match, since string.Equals treats two
        /// nulls as equal.
        /// </summary>
        private static bool IsSameComponent(PcComponentDefinition oldComponent, PcComponentDefinition newComponent)
        {
            if (oldComponent == null || newComponent == null)
            {
                return false;
            }

            return ReferenceEquals(oldComponent, newComponent) ||
                string.Equals(oldComponent.Id, newComponent.Id, StringComparison.Ordinal);
        }

        /// <summary>
        /// Checks run in order: Same, then New when no old part exists, then a quality rise or drop
        /// beyond the tolerance. For example, old 0.50 and new 0.60 give Upgrade, while new 0.50005
        /// gives Changed.
        /// </summary>
        private static ReadyPcPartCompareStatus GetCompareStatus(
            PcComponentDefinition oldComponent,
            PcComponentDefinition newComponent,
            bool compareIsSamePart)
        {
            if (compareIsSamePart)
            {
                return ReadyPcPartCompareStatus.Same;
            }

            if (oldComponent == null)
            {
                return ReadyPcPartCompareStatus.New;
            }

            if (newComponent != null && newComponent.QualityScore > oldComponent.QualityScore + QualityEpsilon)
            {
                return ReadyPcPartCompareStatus.Upgrade;
            }

            if (newComponent != null && newComponent.QualityScore < oldComponent.QualityScore - QualityEpsilon)
            {
                return ReadyPcPartCompareStatus.Downgrade;
            }

            return ReadyPcPartCompareStatus.Changed;
        }

        /// <summary>
        /// Linear scan that skips null entries and returns the first part of the requested type, or
        /// null if none matches.
        /// </summary>
        private static PcComponentDefinition FindComponent(
            IReadOnlyList<PcComponentDefinition> components,
            PcComponentType componentType)
        {
            if (components == null)
            {
                return null;
            }

            for (int i = 0; i < components.Count; i++)
            {
                PcComponentDefinition component = components[i];
                if (component != null && component.ComponentType == componentType)
                {
                    return component;
                }
            }

            return null;
        }

        /// <summary>
        /// Five types use store-specific labels. Processor, Memory, Monitor, Keyboard and Mouse,
        /// and any other type, use the category grouping's display name.
        /// </summary>
        private static string GetPartDisplayName(PcComponentType componentType)
        {
            switch (componentType)
            {
                case PcComponentType.SystemBoard:
                    return Loc.Get("pcstore.part.board");
                case PcComponentType.DiskDrive:
                    return Loc.Get("pcstore.part.disk_drive");
                case PcComponentType.DisplayAdapter:
                    return Loc.Get("pcstore.part.display");
                case PcComponentType.AudioDevice:
                    return Loc.Get("pcstore.part.audio");
                case PcComponentType.ComputerCase:
                    return Loc.Get("pcstore.part.case");
                default:
                    return PcComponentCategoryGrouping.GetCategoryDisplayName(componentType);
            }
        }
    }
}
