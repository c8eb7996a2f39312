using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// Region area as segments, built on the owner's
    /// Win98SegmentedProgressBar with the shared slot geometry. Layers share
    /// one fixed slot count and one slot geometry, so the owner's
    /// slot-snapped fills line up exactly: yours fill from the left, rivals
    /// fill from the right (mirrored), seats a missing language manual keeps
    /// closed hatch behind the rivals, and the gold fill material comes in
    /// once every seat is the player's.
    /// While the owner stays the same, a grown own layer blinks its newest
    /// segment once.
    /// </summary>
    public sealed class FranchiseWorldSegmentBarView : MonoBehaviour
    {
        [Header("Layers (same slot geometry)")]
        [SerializeField] [Tooltip("Your cafes, filled from the left.")]
        private Win98SegmentedProgressBar ownBar;

        [SerializeField] [Tooltip("What the hovered purchase would add, under your layer.")]
        private Win98SegmentedProgressBar ghostBar;

        [SerializeField] [Tooltip("Seats a missing language manual keeps closed, mirrored (filled from the right, under the rivals).")]
        private Win98SegmentedProgressBar hatchBar;

        [SerializeField] [Tooltip("Rival layers, mirrored so they fill from the right. Index 0 is the outermost chain.")]
        private Win98SegmentedProgressBar[] rivalBars = new Win98SegmentedProgressBar[0];

        [Header("Look")]
        [SerializeField] [Tooltip("Fill material of your layer once every seat is yours (the owner's ResearchComplete flow).")]
        private Material fullMaterial;

        [SerializeField] [Tooltip("White block that blinks over the newest segment of your layer.")]
        private RectTransform newSegmentBlink;

        [SerializeField] [Min(1)] [Tooltip("Slot count of every layer (must match the layers' fixed slot count).")]
        private int segmentCount = 50;

        [SerializeField] [Tooltip("Left edge of the first slot, in this bar's local units from its left edge.")]
        private float firstSegmentX = 8f;

        [SerializeField] [Tooltip("Distance from one slot's left edge to the next.")]
        private float segmentStep = 20f;

        [SerializeField] [Min(0.1f)] [Tooltip("Seconds the newest segment blinks after it appears (unscaled time).")]
        private float blinkSeconds = 0.9f;

        [SerializeField] [Min(0.02f)] [Tooltip("Seconds per blink phase.")]
        private float blinkPhaseSeconds = 0.09f;

        /// <summary>
        /// Fixed to three rival layers; rival bars beyond index 2 always draw empty.
        /// </summary>
        private readonly int[] rivalSeats = new int[3];
        private readonly Color32[] rivalColours = new Color32[3];
        private readonly Color32[] appliedRivalColours = new Color32[3];
        /// <summary>
        /// Marks whether a colour was ever pushed, so the first colour is applied even when it
        /// equals the default zero value.
        /// </summary>
        private readonly bool[] rivalColourApplied = new bool[3];

        private int lastOwnSegments = -1;
        private int owner = int.MinValue;

        private bool fullApplied;
        private float blinkTimer;

        /// <summary>
        /// Slot count of the layers.
        /// </summary>
        public int SegmentCount
        {
            get { return segmentCount; }
        }

        private void Awake()
        {
            if (newSegmentBlink != null)
            {
                newSegmentBlink.gameObject.SetActive(false);
            }
            // Update only drives the blink, so the component stays disabled until StartBlink
            // enables it.
            enabled = false;
        }

        private void OnDisable()
        {
            StopBlink();
        }

        /// <summary>
        /// Sets one rival layer's footprint and fill colour.
        /// </summary>
        /// <param name="layer">Outermost chain first.</param>
        /// <param name="seats">Seats the chain holds at this level.</param>
        /// <param name="colour">Chain colour.</param>
        public void SetRival(int layer, int seats, Color32 colour)
        {
            if (layer < 0 || layer >= rivalSeats.Length)
            {
                return;
            }
            // Negative seat counts become zero.
            rivalSeats[layer] = Mathf.Max(0, seats);
            rivalColours[layer] = colour;
        }

        /// <summary>
        /// Clears every rival layer.
        /// </summary>
        public void ClearRivals()
        {
            // Colours are kept; a layer is recoloured later only if its new colour differs.
            for (int index = 0; index < rivalSeats.Length; index++)
            {
                rivalSeats[index] = 0;
            }
        }

        /// <summary>
        /// Sets every layer's fill. A complete own layer swaps in the gold
        /// fill material; while the owner stays the same, a grown own layer
        /// blinks its newest segment once.
        /// </summary>
        /// <param name="ownerKey">Who holds the region (compared to detect a
        /// change of owner between renders).</param>
        /// <param name="own">Your seats.</param>
        /// <param name="quota">Region seat count.</param>
        /// <param name="openSeats">Open-language seats (hatch layer).</param>
        /// <param name="ghostTo">Seat count the ghost layer fills to; at
        /// most your seats draws nothing.</param>
        public void Render(int ownerKey, int own, int quota, int openSeats, int ghostTo)
        {
            // A floor of 1 avoids dividing by zero; a zero quota draws every layer empty or from
            // own alone.
            float quotaF = Mathf.Max(1, quota);
            if (ownBar != null)
            {
                ownBar.SetNormalizedValue(own / quotaF);
                // An empty region (quota 0) is never complete, and without a full material the
                // gold swap never happens.
                bool complete = own >= quota && quota > 0 && fullMaterial != null;
                if (complete != fullApplied)
                {
                    fullApplied = complete;
                    if (complete)
                    {
                        ownBar.SetRuntimeProgressFillMaterial(fullMaterial);
                    }
                    else
                    {
                        ownBar.ClearRuntimeProgressFillMaterial();
                    }
                }
            }
            if (ghostBar != null)
            {
                ghostBar.SetNormalizedValue(ghostTo > own ? ghostTo / quotaF : 0f);
            }
            int rivalTotal = 0;
            for (int layer = 0; layer < rivalBars.Length; layer++)
            {
                Win98SegmentedProgressBar bar = rivalBars[layer];
                if (bar == null)
                {
                    continue;
                }
                int seats = layer < rivalSeats.Length ? rivalSeats[layer] : 0;
                rivalTotal += seats;
                // Colour is pushed only for a layer holding seats and only when it changed.
                if (seats > 0 && layer < rivalSeats.Length
                    && (!rivalColourApplied[layer] || !SameColour(
                        appliedRivalColours[layer], rivalColours[layer])))
                {
                    rivalColourApplied[layer] = true;
                    appliedRivalColours[layer] = rivalColours[layer];
                    bar.SetFillColor(rivalColours[layer]);
                }
                // Each layer fills to the running total. With quota 20, layer 0 holding 5 fills to
                // 0.25 and layer 1 holding 3 fills to 0.4, so layer 1 begins where layer 0 ends.
                bar.SetNormalizedValue(seats > 0 ? rivalTotal / quotaF : 0f);
            }
            if (hatchBar != null)
            {
                // The closed stretch grows inward from the outer edge
                // behind the rivals; the segment snap lands its inner edge
                // exactly on the first open seat.
                int hatched = quota - Mathf.Max(openSeats, own);
                // Quota 20, 14 open seats and own 3 hatch 6 seats; own beyond the open seats
                // shrinks the hatch.
                hatchBar.SetNormalizedValue(hatched > 0 ? hatched / quotaF : 0f);
            }

            // Own 2 of quota 20 with 50 slots gives 5 segments; the result is clamped to
            // 0..segmentCount.
            int ownSegments = Mathf.Clamp(
                Mathf.RoundToInt(Mathf.Clamp01(own / quotaF) * segmentCount), 0, segmentCount);
            bool sameOwner = owner == ownerKey;
            // The blink needs the same owner, a previous render (lastOwnSegments is -1 before one)
            // and a higher segment count. Growth that stays within one segment does not blink.
            if (sameOwner && lastOwnSegments >= 0 && ownSegments > lastOwnSegments
                && ownSegments > 0)
            {
                StartBlink(ownSegments - 1);
            }
            else if (!sameOwner)
            {
                // A change of owner cancels a running blink; shrinking under the same owner leaves
                // it running.
                StopBlink();
            }
            owner = ownerKey;
            lastOwnSegments = ownSegments;
        }

        private void StartBlink(int segment)
        {
            if (newSegmentBlink == null)
            {
                return;
            }
            Vector2 position = newSegmentBlink.anchoredPosition;
            // firstSegmentX 8 and step 20 put segment 17 at x 348.
            position.x = firstSegmentX + segment * segmentStep;
            newSegmentBlink.anchoredPosition = position;
            blinkTimer = 0f;
            newSegmentBlink.gameObject.SetActive(true);
            enabled = true;
        }

        private void StopBlink()
        {
            if (newSegmentBlink != null && newSegmentBlink.gameObject.activeSelf)
            {
                newSegmentBlink.gameObject.SetActive(false);
            }
            enabled = false;
        }

        private void Update()
        {
            // Unscaled time keeps the blink running when timeScale is 0.
            blinkTimer += Time.unscaledDeltaTime;
            if (blinkTimer >= blinkSeconds || newSegmentBlink == null)
            {
                StopBlink();
                return;
            }
            // Even phases show the block: 0.9 s over 0.09 s phases gives ten phases, five of them
            // visible.
            bool visible = ((int)(blinkTimer / blinkPhaseSeconds) & 1) == 0;
            if (newSegmentBlink.gameObject.activeSelf != visible)
            {
                newSegmentBlink.gameObject.SetActive(visible);
            }
        }

        private static bool SameColour(Color32 a, Color32 b)
        {
            // Byte-wise equality of all four channels.
            return a.r == b.r && a.g == b.g && a.b == b.b && a.a == b.a;
        }
    }
}
