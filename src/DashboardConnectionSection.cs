/*
 * Three small pieces of dashboard UI and logging. ConnectionStatusView writes a
 * DashboardNetworkSnapshot into its labels, capacity bar and icon. CafeLogExperienceEvidence
 * reduces an experience timeline snapshot to a set of CafeLogEvidence flags.
 * DashboardEarningsRowView writes two preformatted strings. Both views are pushed data by their
 * callers, keep no state beyond a cached defaults provider, and skip any reference left
 * unassigned.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// One popover section showing the current connection: icon, network name and gateway, status,
    /// capacity with its fill bar, median ping and line quality.
    /// </summary>
    public sealed class ConnectionStatusView : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("Image used for the current network icon.")]
        private Image networkIcon;

        [SerializeField]
        [Tooltip("TextMeshPro current network name and gateway label. Renders as NetworkName newline Gateway.")]
        private TMP_Text networkNameText;

        [SerializeField]
        [Tooltip("TextMeshPro status value label.")]
        private TMP_Text statusValueText;

        [SerializeField]
        [Tooltip("TextMeshPro capacity value label.")]
        private TMP_Text capacityValueText;

        [SerializeField]
        [Tooltip("TextMeshPro median ping value label.")]
        private TMP_Text pingValueText;

        [SerializeField]
        [Tooltip("TextMeshPro line quality value label.")]
        private TMP_Text lineQualityValueText;

        [SerializeField]
        [Tooltip("Optional capacity bar shown under Link Status.")]
        private Win98ProgressBar capacityBar;

        private PcVisualDefaultsProvider visualDefaultsProvider;

        public void Render(DashboardNetworkSnapshot snapshot)
        {
            if (networkNameText != null)
            {
                // Reapplied on every render so that a long name or gateway does not wrap.
                networkNameText.textWrappingMode = TextWrappingModes.NoWrap;
            }

            SetText(networkNameText, FormatNetworkTitle(snapshot.NetworkName, snapshot.GatewayName));
            SetText(statusValueText, snapshot.StatusText);
            // Counts are formatted for the region before they are handed to the localized
            // template.
            SetText(capacityValueText, Loc.Format(
                "dashboard.network.capacity",
                RegionalFormat.FormatInteger(snapshot.ConnectedMachineCount),
                RegionalFormat.FormatInteger(snapshot.NetworkCapacity)));
            SetText(pingValueText, Loc.Format(
                "dashboard.network.ping",
                RegionalFormat.FormatInteger(snapshot.MedianPingMs)));
            SetText(lineQualityValueText, RegionalFormat.FormatPercent(snapshot.LineQualityPercent, 0, 0, null));
            if (capacityBar != null)
            {
                // The bar is optional and receives the snapshot's load value as given.
                capacityBar.SetNormalizedValue(snapshot.LoadNormalized);
            }
            if (networkIcon != null)
            {
                // Falls back to the default network icon when the snapshot has none; the fallback
                // itself may be null.
                var icon = snapshot.Icon != null ? snapshot.Icon : GetFallbackNetworkIcon();
                PcIconVisualResolver.ApplyIcon(networkIcon, icon);
                // The icon, like every label written through SetText, is kept from intercepting
                // pointer events.
                networkIcon.raycastTarget = false;
            }
        }

        private Sprite GetFallbackNetworkIcon()
        {
            // The field is passed by reference, so the resolver can assign the provider for later
            // calls.
            var defaults = PcIconVisualResolver.ResolveVisualDefaults(this, ref visualDefaultsProvider);
            return defaults != null ? defaults.DefaultNetworkIcon : null;
        }

        /// <summary>Network name and gateway as one title; either alone when the other is empty.</summary>
        private static string FormatNetworkTitle(string networkName, string gatewayName)
        {
            // Null counts as empty. ("Home", null) gives "Home", (null, "GW") gives "GW", and only
            // when both are present is the localized title template used.
            var name = networkName ?? string.Empty;
            var gateway = gatewayName ?? string.Empty;
            if (string.IsNullOrEmpty(gateway))
            {
                return name;
            }

            if (string.IsNullOrEmpty(name))
            {
                return gateway;
            }

            return Loc.Format("dashboard.network.title", name, gateway);
        }

        private static void SetText(TMP_Text text, string value)
        {
            if (text != null)
            {
                text.text = value ?? string.Empty;
                text.raycastTarget = false;
            }
        }
    }

    /// <summary>
    /// Labels a session's experience timeline with evidence flags: outcome, PC quality band, network,
    /// cafe activity, packet storms, timer freezes, recovery and degradation, and component weakness
    /// or strength.
    /// </summary>
    public static class CafeLogExperienceEvidence
    {
        /// <summary>
        /// Average quality at or below 34 counts as a slow PC, at or above 65 as a fast PC, and
        /// anything between as mid.
        /// </summary>
        public static CafeLogEvidence FromSnapshot(CafeLogExperienceTimelineSnapshot snapshot)
        {
            // Returns None, with no outcome flag either, for a missing or empty timeline.
            if (snapshot == null || snapshot.SampleCount <= 0)
            {
                return CafeLogEvidence.None;
            }

            // Exactly one outcome is set: Completed requires a finished, non-partial session, and
            // anything else counts as Aborted.
            var outcome = snapshot.IsCompleted && !snapshot.IsPartialSession
                ? CafeLogEvidence.Completed
                : CafeLogEvidence.Aborted;

            var evidence = outcome;
            // Exactly one PC band is set. For example, 34.5 counts as mid and 65 as fast.
            if (snapshot.AverageOverallQuality <= 34f)
            {
                evidence |= CafeLogEvidence.SlowPc;
            }
            else if (snapshot.AverageOverallQuality >= 65f)
            {
                evidence |= CafeLogEvidence.FastPc;
            }
            else
            {
                evidence |= CafeLogEvidence.MidPc;
            }

            // Each network and cafe flag is tested on its own, so opposite flags can both be set
            // when both ratios reach 0.5.
            if (snapshot.BadNetworkRatio >= 0.5f)
            {
                evidence |= CafeLogEvidence.BadNetwork;
            }
            if (snapshot.GoodNetworkRatio >= 0.5f)
            {
                evidence |= CafeLogEvidence.GoodNetwork;
            }
            if (snapshot.BusyCafeRatio >= 0.5f)
            {
                evidence |= CafeLogEvidence.BusyCafe;
            }
            if (snapshot.QuietCafeRatio >= 0.5f)
            {
                evidence |= CafeLogEvidence.QuietCafe;
            }
            // Any positive amount of storm time sets the flag.
            if (snapshot.PacketStormSeconds > 0f)
            {
                evidence |= CafeLogEvidence.PacketStorm;
            }
            if (snapshot.ExperiencedTimerFreeze)
            {
                evidence |= CafeLogEvidence.TimerFrozen;
            }
            // Any recorded recovery or degradation step is enough, and both flags can be set
            // together.
            if (snapshot.RecoverySequence.Count > 0)
            {
                evidence |= CafeLogEvidence.SessionRecovered;
            }
            if (snapshot.DegradationSequence.Count > 0)
            {
                evidence |= CafeLogEvidence.SessionDegraded;
            }
            // Component weakness or strength is flagged only when components are the dominant
            // factor.
            if (snapshot.DominantIssue == CafeLogExperienceFactor.Component)
            {
                evidence |= CafeLogEvidence.ComponentWeak;
            }
            if (snapshot.DominantStrength == CafeLogExperienceFactor.Component)
            {
                evidence |= CafeLogEvidence.ComponentStrong;
            }

            return evidence;
        }
    }

    /// <summary>
    /// Earnings row view: a title label and a value label.
    /// </summary>
    public sealed class DashboardEarningsRowView : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("TextMeshPro label for the earnings row title.")]
        private TMP_Text EarningsTitle_TXT;

        [SerializeField]
        [Tooltip("TextMeshPro label for the earnings row value.")]
        private TMP_Text EarningsValue_TXT;

        /// <summary>Title and value arrive already formatted.</summary>
        public void Refresh(string title, string value)
        {
            SetText(EarningsTitle_TXT, title);
            SetText(EarningsValue_TXT, value);
        }

        /// <summary>
        /// Unlike the connection view's SetText, this one leaves raycastTarget unchanged.
        /// </summary>
        private static void SetText(TMP_Text text, string value)
        {
            if (text != null)
            {
                text.text = value ?? string.Empty;
            }
        }
    }
}
