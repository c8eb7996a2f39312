using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// Plays a simulated Canteen sales feed on the Sales screen: every interval it pushes one freshly simulated
    /// sample into a PingStabilityGraphView.
    ///
    /// Shape: a noisy baseline crossed by tall thin spikes. A spike is a simulated sale, happening with
    /// saleChancePerSample on each sample; the value at a spike is a fresh random level, the trace holds there for
    /// one or two samples and then halves its distance to the baseline on every following sample.
    ///
    /// Each sale adds one to Sold and moves a few single points of share between the loaded meters, kept only while
    /// the leading product stays on top. The Best Seller label shows the leader's share.
    ///
    /// Playback is unscaled time; a long frame catches up at most two steps. The first enable plays the CRT
    /// power-on and hides the CCTV feed until it has finished.
    /// </summary>
    public sealed class CanteenPanelPreviewFeed : MonoBehaviour
    {
        /// <summary>
        /// Trace levels are in graph units. The baseline sits at 50 and noise spreads each sample
        /// ±4 around the current level. A sale jumps to a random level between 130 and 220.
        /// </summary>
        const float TraceBaseline = 50.0f;
        const float TraceNoise = 8.0f;
        const float TraceSaleMin = 130.0f;
        const float TraceSaleMax = 220.0f;
        const float TraceDecay = 0.5f;
        /// <summary>
        /// Sizes only the default meters array. The slot count actually used is the length of
        /// productMeters.
        /// </summary>
        const int MaximumProductSlots = 4;
        const int MinActiveSharePercent = 10;

        [Header("Sales")]
        [SerializeField]
        [Tooltip("Graph on the Sales screen that receives one simulated sample per interval.")]
        PingStabilityGraphView salesGraph;
        [SerializeField]
        [Tooltip("Totals value label that counts simulated sales.")]
        TMP_Text soldValueText;
        [SerializeField]
        [Tooltip("Best Seller share label; shows the top meter's share.")]
        TMP_Text bestSellerShareText;

        [Header("By Product")]
        [SerializeField]
        [Tooltip("Product share meters in product order.")]
        NetworkLoadMeterView[] productMeters = new NetworkLoadMeterView[MaximumProductSlots];
        [SerializeField]
        [Tooltip("Starting share per meter in whole percent, summing to 100. Meters starting at 0 are unloaded and stay at 0.")]
        int[] startSharePercents = { 0, 65, 0, 35 };
        [SerializeField]
        [Min(0)]
        [Tooltip("Sold count shown when the preview starts.")]
        int startSold = 52;
        [SerializeField]
        [Min(0.1f)]
        [Tooltip("Seconds between graph samples (unscaled time). The Dashboard ping graph uses 0.45.")]
        float sampleIntervalSeconds = 0.45f;
        [SerializeField]
        [Range(0.0f, 1.0f)]
        [Tooltip("Chance that a simulated sale happens on each sample.")]
        float saleChancePerSample = 0.14f;

        [Header("Camera")]
        [SerializeField]
        [Tooltip("CRT power-on on the plain camera feed. Played the first time the panel is enabled.")]
        CafeViewCRTPowerOnBoot feedPowerOn;
        [SerializeField]
        [Tooltip("CCTV-styled feed drawn over the plain feed; hidden while the power-on plays.")]
        Graphic cctvFeed;

        readonly System.Random random = new System.Random();
        int[] shares;
        int leaderIndex;
        float traceLevel = TraceBaseline;
        int sold;
        float sampleTimer;
        int sampleVersion;
        int holdSamples;
        bool powerOnPending;
        bool powerOnStarted;

        void Awake()
        {
            // The shares array matches the meter count. Missing startSharePercents entries become
            // 0, so a null productMeters array gives no shares at all.
            int slotCount = productMeters != null ? productMeters.Length : 0;
            shares = new int[slotCount];
            for (int index = 0; index < slotCount; index++)
            {
                shares[index] = startSharePercents != null && index < startSharePercents.Length
                    ? startSharePercents[index] : 0;
                // A strict comparison keeps the earlier slot on a tie. With the defaults { 0, 65,
                // 0, 35 } the leader is slot 1. DriftShares never lets another slot catch up, so
                // leaderIndex is fixed after Awake.
                if (shares[index] > shares[leaderIndex])
                    leaderIndex = index;
            }
            sold = startSold;
        }

        void OnEnable()
        {
            // Each enable waits a full interval before the first timed sample.
            sampleTimer = 0.0f;
            // The panel opens with a CRT power-on over the plain feed; the CCTV layer waits behind it.
            if (!powerOnStarted && feedPowerOn != null)
            {
                powerOnPending = true;
                SetCctvVisible(false);
            }
        }

        void Start()
        {
            // Start runs after OnEnable. It draws the initial totals and meters and pushes one
            // sample so the graph is not empty for the first interval.
            RenderTotals();
            RenderMeters();
            PushSample();
        }

        void Update()
        {
            // The power-on is started from Update. feedPowerOn is non-null here because OnEnable
            // only sets the flag when it is assigned.
            if (powerOnPending)
            {
                powerOnPending = false;
                powerOnStarted = true;
                feedPowerOn.PlayOnce();
            }
            // Runs every frame. The CCTV layer reappears as soon as the power-on stops playing, or
            // stays on when there is no power-on.
            SetCctvVisible(feedPowerOn == null || !feedPowerOn.IsPlaying);
            // The clamp to two intervals limits the catch-up after a long frame. With 0.45 s, a 3
            // s hitch gives 0.9 s, so two steps run and the remainder is dropped.
            sampleTimer = Mathf.Min(sampleTimer + Time.unscaledDeltaTime, sampleIntervalSeconds * 2.0f);
            while (sampleTimer >= sampleIntervalSeconds)
            {
                sampleTimer -= sampleIntervalSeconds;
                Step();
            }
        }

        void Step()
        {
            if (random.NextDouble() < saleChancePerSample)
            {
                sold++;
                DriftShares();
                RenderTotals();
                RenderMeters();
                traceLevel = Mathf.Lerp(TraceSaleMin, TraceSaleMax, (float)random.NextDouble());
                // Next(2) gives 0 or 1. The level therefore holds for one or two further samples
                // before decaying.
                holdSamples = 1 + random.Next(2);
            }
            else if (holdSamples > 0)
            {
                holdSamples--;
            }
            else
            {
                // Halves the distance to the baseline. From 200 the next levels are 125, 87.5 and
                // 68.75.
                traceLevel = TraceBaseline + (traceLevel - TraceBaseline) * TraceDecay;
            }
            PushSample();
        }

        void PushSample()
        {
            if (salesGraph == null)
                return;
            float value = traceLevel + ((float)random.NextDouble() - 0.5f) * TraceNoise;
            // The version only advances when a graph is assigned.
            sampleVersion++;
            salesGraph.Render(Mathf.RoundToInt(value), 100, value, false, null, null, sampleVersion, false, 0.0f);
        }

        /// <summary>
        /// A handful of single-point moves between loaded meters, each kept only while the leading product stays
        /// on top.
        /// </summary>
        void DriftShares()
        {
            if (shares.Length < 2)
                return;
            // One to three attempted moves per sale.
            int moves = 1 + random.Next(3);
            for (int move = 0; move < moves; move++)
            {
                int from = random.Next(shares.Length);
                int to = random.Next(shares.Length);
                // A source must stay above 10% after giving a point, and a target must already be
                // loaded. Unloaded meters stay at 0, and the total never changes.
                if (from == to || shares[from] <= MinActiveSharePercent || shares[to] <= 0)
                    continue;
                shares[from]--;
                shares[to]++;
                // A tie counts as losing the lead, so the move is undone.
                if (!IsLeaderOnTop())
                {
                    shares[from]++;
                    shares[to]--;
                }
            }
        }

        bool IsLeaderOnTop()
        {
            for (int index = 0; index < shares.Length; index++)
            {
                if (index != leaderIndex && shares[index] >= shares[leaderIndex])
                    return false;
            }
            return true;
        }

        void RenderTotals()
        {
            if (soldValueText != null)
                soldValueText.text = RegionalFormat.FormatInteger(sold);
        }

        void RenderMeters()
        {
            for (int index = 0; index < shares.Length; index++)
            {
                if (productMeters[index] != null)
                    productMeters[index].Render(shares[index] / 100.0f);
            }
            // The length check keeps leaderIndex valid. The share 65 is shown as the ratio 0.65.
            if (bestSellerShareText != null && shares.Length != 0)
                bestSellerShareText.text = RegionalFormat.FormatRatioAsPercent(shares[leaderIndex] / 100.0f, 0, 0, null);
        }

        void SetCctvVisible(bool visible)
        {
            // Writes only on a change, since this runs every frame.
            if (cctvFeed != null && cctvFeed.enabled != visible)
                cctvFeed.enabled = visible;
        }
    }
}
