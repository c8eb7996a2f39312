/*
 * Splits a fixed row of equal blocks among four states in proportion to their counts and paints
 * them left to right in state order. Render clamps the counts, lets Allocate compute per-state
 * block counts into shown, and repaints only when those differ from applied, the counts last
 * painted. Paint chooses each block's fill and dither by state. A separate blink path, started
 * from Render and run by Update, flashes the rightmost state-0 block when that state gains blocks
 * for the same ownerKey.
 */
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// The franchise world's horizontal block bar. The same-sized blocks are split between the states in
    /// proportion to their counts (largest remainder, every weighted state keeps at least one block). The
    /// editor kit builds the blocks, and their count is fixed. The newest state-0 block can blink when
    /// state 0 grows.
    /// </summary>
    public sealed class FranchiseWorldBlockBarView : MonoBehaviour
    {
        /// <summary>Block states in fixed slot order: yours, rivals, locked, free.</summary>
        public const int StateCount = 4;

        [Header("Blocks (built by the editor kit, left to right)")]
        [SerializeField, Tooltip("Block fills, left to right, all the same size on one pixel grid.")]
        private Image[] blocks = new Image[0];
        [SerializeField, Tooltip("Dither of each block, shown while the block is in the locked state.")]
        private RawImage[] dithers = new RawImage[0];

        [Header("Look")]
        [SerializeField, Tooltip("Block colour of state 0 (yours).")]
        private Color firstColor = new Color32(0x00, 0x00, 0x80, 0xFF);
        [SerializeField, Tooltip("Block colour of state 1 (rivals).")]
        private Color secondColor = new Color32(0x80, 0x00, 0x00, 0xFF);
        [SerializeField, Tooltip("Dither dot colour of state 2 (locked).")]
        private Color ditherColor = new Color32(0x80, 0x80, 0x80, 0xFF);
        [SerializeField, Tooltip("Blink the newest state-0 block when state 0 grows on the same owner (unscaled time).")]
        private bool blinkNewest;
        [SerializeField, Min(0.1f), Tooltip("Seconds the newest block blinks.")]
        private float blinkSeconds = 0.9f;
        [SerializeField, Min(0.02f), Tooltip("Seconds per blink phase.")]
        private float blinkPhaseSeconds = 0.09f;

        // The 2×2 dither for the locked state: white dots on a transparent field, tinted in the locked colour.
        private static Texture2D ditherTexture;

        /// <summary>
        /// counts holds the clamped inputs, shown the allocation just computed, applied the
        /// allocation last painted; applied starts at -1 so the first Render always paints.
        /// </summary>
        private readonly int[] counts = new int[StateCount];
        private readonly int[] shown = new int[StateCount];
        private readonly int[] applied = new int[] { -1, -1, -1, -1 };
        /// <summary>
        /// Scratch buffer shared by every call to Allocate, so no array is created per call.
        /// </summary>
        private static readonly double[] Remainders = new double[StateCount];
        /// <summary>
        /// Key of the owner last rendered; int.MinValue makes the first Render count as an owner
        /// change.
        /// </summary>
        private int owner = int.MinValue;
        private float blinkTimer;
        /// <summary>
        /// Index of the blinking block, or -1 when none.
        /// </summary>
        private int blinkBlock = -1;

        /// <summary>How many blocks the kit built.</summary>
        public int BlockCount
        {
            get { return blocks.Length; }
        }

        /// <summary>The block count a state shows.</summary>
        public int BlocksOf(int state)
        {
            return state >= 0 && state < StateCount ? shown[state] : 0;
        }

        private void Awake()
        {
            Texture2D dither = DitherTexture();
            for (int i = 0; i < dithers.Length; i++)
            {
                if (dithers[i] != null)
                {
                    dithers[i].texture = dither;
                    dithers[i].color = ditherColor;
                }
            }

            // Update only drives the blink, so it stays off until StartBlink.
            enabled = false;
        }

        private void OnDisable()
        {
            StopBlink();
        }

        /// <summary>
        /// Shows the four state counts for <paramref name="ownerKey"/>. Growth of state 0 on the same owner
        /// blinks its newest block when <c>blinkNewest</c> is set.
        /// </summary>
        public void Render(int ownerKey, int first, int second, int locked, int free)
        {
            counts[0] = Mathf.Max(0, first);
            counts[1] = Mathf.Max(0, second);
            counts[2] = Mathf.Max(0, locked);
            counts[3] = Mathf.Max(0, free);
            // -1 when the owner changed, which rules out a blink on a bar that now shows someone
            // else.
            int previousFirst = owner == ownerKey ? shown[0] : -1;
            Allocate(counts, blocks.Length, shown);
            // Unchanged allocation: nothing is repainted and a running blink carries on.
            if (shown[0] == applied[0] && shown[1] == applied[1] && shown[2] == applied[2] && shown[3] == applied[3])
            {
                owner = ownerKey;
                return;
            }

            int block = 0;
            for (int i = 0; i < StateCount; i++)
            {
                applied[i] = shown[i];
                // States fill blocks in slot order, so state 0 always holds the leftmost blocks:
                // shown {4,2,0,1} paints blocks 0–3 yours, 4–5 rivals and 6 free.
                for (int j = 0; j < shown[i] && block < blocks.Length; j++, block++)
                {
                    Paint(block, i);
                }
            }

            // Any blocks past the allocated ones are painted free.
            for (; block < blocks.Length; block++)
            {
                Paint(block, 3);
            }

            // Blink only when state 0 grew for the same owner: going from 3 to 4 blocks blinks
            // block 3, the new rightmost one.
            if (blinkNewest && previousFirst >= 0 && shown[0] > previousFirst && shown[0] > 0)
            {
                StartBlink(shown[0] - 1);
            }
            else if (owner != ownerKey)
            {
                // The owner switched, so a blink left over from the old owner stops.
                StopBlink();
            }

            owner = ownerKey;
        }

        /// <summary>
        /// Each value's block count: share = value × blockCount / total, floored, the remaining blocks to
        /// the largest remainders, then no held value stays below one block.
        /// </summary>
        public static void Allocate(int[] values, int blockCount, int[] result)
        {
            long total = 0L;
            for (int i = 0; i < StateCount; i++)
            {
                result[i] = 0;
                total += values[i];
            }

            // With no weight or no blocks, every block goes to the free slot (state 3).
            if (total <= 0L || blockCount <= 0)
            {
                if (blockCount > 0)
                {
                    result[3] = blockCount;
                }

                return;
            }

            double[] remainder = Remainders;
            int used = 0;
            for (int i = 0; i < StateCount; i++)
            {
                // Example: values {5,3,0,2} on 7 blocks, total 10, give shares 3.5, 2.1, 0 and
                // 1.4, floored to 3, 2, 0, 1 with one block left over.
                double share = (double)values[i] * blockCount / total;
                result[i] = (int)System.Math.Floor(share);
                remainder[i] = share - result[i];
                used += result[i];
            }

            // Leftover blocks go to the largest remainder among positive values, and ties keep the
            // lower index; in the example 0.5 beats 0.4 and 0.1, giving {4,2,0,1}.
            for (; used < blockCount; used++)
            {
                int pick = -1;
                for (int i = 0; i < StateCount; i++)
                {
                    if (values[i] <= 0)
                    {
                        continue;
                    }

                    if (pick < 0 || remainder[i] > remainder[pick])
                    {
                        pick = i;
                    }
                }

                result[pick]++;
                // A state that took a leftover ranks below every unmarked state for the next pick.
                remainder[pick] = -1d;
            }

            // Each held value with no block takes one from the largest state, but only while that
            // state keeps at least one: {98,1,0,1} on 10 blocks goes 10,0,0,0 to 9,1,0,0 to
            // 8,1,0,1.
            for (int i = 0; i < StateCount; i++)
            {
                if (values[i] > 0 && result[i] <= 0)
                {
                    int biggest = 0;
                    for (int j = 1; j < StateCount; j++)
                    {
                        if (result[j] > result[biggest])
                        {
                            biggest = j;
                        }
                    }

                    if (result[biggest] > 1)
                    {
                        result[biggest]--;
                        result[i]++;
                    }
                }
            }
        }

        private void Paint(int block, int state)
        {
            Image fill = blocks[block];
            if (fill != null)
            {
                // Only yours and rivals fill a block; locked and free hide the fill image.
                bool filled = state == 0 || state == 1;
                if (fill.enabled != filled)
                {
                    fill.enabled = filled;
                }

                if (filled)
                {
                    Color color = state == 0 ? firstColor : secondColor;
                    if (fill.color != color)
                    {
                        fill.color = color;
                    }
                }
            }

            RawImage dither = block < dithers.Length ? dithers[block] : null;
            // The dither shows only for locked blocks; blocks without a dither entry skip this
            // step.
            if (dither != null && dither.enabled != (state == 2))
            {
                dither.enabled = state == 2;
            }
        }

        private void StartBlink(int block)
        {
            if (block < 0 || block >= blocks.Length || blocks[block] == null)
            {
                return;
            }

            StopBlink();
            blinkBlock = block;
            blinkTimer = 0f;
            enabled = true;
        }

        private void StopBlink()
        {
            if (blinkBlock >= 0 && blinkBlock < blocks.Length && blocks[blinkBlock] != null)
            {
                // Restores the normal colour: the state-0 colour while the block is still inside
                // the state-0 range, otherwise the rival colour.
                blocks[blinkBlock].color = blinkBlock < applied[0] ? firstColor : secondColor;
            }

            blinkBlock = -1;
            enabled = false;
        }

        private void Update()
        {
            blinkTimer += Time.unscaledDeltaTime;
            // The blink also ends once state 0 shrinks below the blinking block.
            if (blinkTimer >= blinkSeconds || blinkBlock < 0 || blinkBlock >= applied[0])
            {
                StopBlink();
                return;
            }

            // Phases alternate white and the state-0 colour: at 0.09 s per phase, 0.05 s is phase
            // 0 (white) and 0.10 s is phase 1.
            bool show = (int)(blinkTimer / blinkPhaseSeconds) % 2 == 0;
            blocks[blinkBlock].color = show ? Color.white : firstColor;
        }

        // A 2×2 white dot field on transparent, one shared texture for every block.
        private static Texture2D DitherTexture()
        {
            if (ditherTexture != null)
            {
                return ditherTexture;
            }

            // Point filtering keeps the two-pixel pattern hard-edged and Repeat lets it tile;
            // HideAndDontSave keeps it out of the hierarchy and out of saved scenes.
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
            {
                name = "FranchiseWorldDither",
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Repeat,
                hideFlags = HideFlags.HideAndDontSave
            };
            ditherTexture = texture;
            Color32 dot = new Color32(0xFF, 0xFF, 0xFF, 0xFF);
            Color32 clear = new Color32(0xFF, 0xFF, 0xFF, 0x00);
            // Pixels run from the bottom row, which puts dots at (0,0) and (1,1), a diagonal
            // checker.
            ditherTexture.SetPixels32(new[] { dot, clear, clear, dot });
            // The CPU copy is released after upload, so the texture can no longer be read or
            // edited from script.
            ditherTexture.Apply(false, true);
            return ditherTexture;
        }
    }
}
