/*
 * Paints one barrier's tile from the values a caller passes to Render: background, icon, name,
 * effect chip, level pips, the Director row and the done check. Render compares each value with
 * what is already on screen or in the last-string fields and writes only differences, so it can be
 * called on every refresh. A separate pulse path lets Pulse light a border for pulseSeconds of
 * unscaled time, with Update counting down and switching itself off. Flash and the tooltip setters
 * pass straight through to their components and do nothing when those are unassigned.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// One barrier tile of the franchise world. It shows the icon and the name, and the effect chip. It
    /// shows level pips or a done row, and the Fix button. The tile is painted through <see cref="Render"/>
    /// and re-rendered in place.
    /// </summary>
    public sealed class FranchiseWorldBarrierTileView : MonoBehaviour
    {
        [Header("Look")]
        [SerializeField, Tooltip("Pip colour of a bought level (the bar blue).")]
        private Color pipFilledColor = new Color32(0x00, 0x3A, 0x99, 0xFF);
        [SerializeField, Tooltip("Pip colour of a bought level once the barrier is fixed.")]
        private Color pipDoneColor = new Color32(0x00, 0x3A, 0x99, 0xFF);
        [SerializeField, Tooltip("Pip colour of a level not bought yet.")]
        private Color pipEmptyColor = Color.white;
        [SerializeField, Tooltip("Text colour while the barrier stands.")]
        private Color activeTextColor = Color.black;
        [SerializeField, Tooltip("Text colour once the barrier is fixed (a win reads black, never greyed).")]
        private Color doneTextColor = Color.black;
        [SerializeField, Tooltip("Icon tint once the barrier is fixed (full colour: a win, not a lock).")]
        private Color doneIconColor = Color.white;
        [SerializeField, Min(0.1f), Tooltip("Seconds the pulse border stays on (unscaled time); three of the tutorial's 1.15 s pulses.")]
        private float pulseSeconds = 3.45f;
        [SerializeField, Tooltip("Short state flash when the barrier gains a level or is fixed (P2.2).")]
        private FranchiseWorldFlash stateFlash;

        [SerializeField, Tooltip("Tile background: raised while the barrier stands, sunken once it is fixed.")]
        private Image background;
        [SerializeField, Tooltip("Sprite of the tile while the barrier stands (raised).")]
        private Sprite raisedSprite;
        [SerializeField, Tooltip("Sprite of the tile once the barrier is fixed (sunken).")]
        private Sprite sunkenSprite;
        [SerializeField, Tooltip("Barrier icon in the white well.")]
        private Image iconImage;
        [SerializeField, Tooltip("Barrier name.")]
        private TMP_Text nameText;
        [SerializeField, Tooltip("Icon of the effect chip (speed, cap or coin).")]
        private Image chipIcon;
        [SerializeField, Tooltip("Text of the effect chip (x0.5, max 9, all).")]
        private TMP_Text chipText;
        [SerializeField, Tooltip("Level pips (Phone Lines, Depot). Hidden for one-step fixes.")]
        private Image[] pips = System.Array.Empty<Image>();
        [SerializeField, Tooltip("Root of the pips row.")]
        private GameObject pipsRoot;
        [SerializeField, Min(0f), Tooltip("How far the row's text moves right while the Director's bust sits at the start of the row (bust width + gap).")]
        private float directorRowIndent = 56f;
        [SerializeField, Tooltip("The region Director's bust at the start of the \"Director: on it\" row, shown while the Director buys this fix.")]
        private GameObject directorNote;
        [SerializeField, Tooltip("Image of the Director's bust (whole-number scale of the bust crop).")]
        private Image directorBust;
        [SerializeField, Tooltip("Text of the done row (\"Fixed: Generators\").")]
        private TMP_Text doneText;
        [SerializeField, Tooltip("Check and \"Fixed\" shown once the barrier is fixed.")]
        private GameObject checkIcon;
        [SerializeField, Tooltip("Fix button (price, red price or lock).")]
        private FranchiseWorldActionButtonView fixButton;
        [SerializeField, Tooltip("Tooltip over the tile.")]
        private TooltipTriggerView tooltip;
        [SerializeField, Tooltip("Tooltip over the level pips (build-2).")]
        private TooltipTriggerView pipsTooltip;
        [SerializeField, Tooltip("The owner's TutorialPulseBorder, shown for a moment when a chat line points at this tile.")]
        private GameObject pulseBorder;

        /// <summary>
        /// rowLeft is the chip text's original left offset, captured on the first Render that has a
        /// chip text; every later inset is measured from it.
        /// </summary>
        private bool rowLeftKnown;
        private float rowLeft;
        /// <summary>
        /// Last strings written to the name, chip and done texts, compared ordinally so unchanged
        /// text is not reassigned.
        /// </summary>
        private string lastName;
        private string lastChip;
        private string lastDone;
        /// <summary>
        /// Unscaled seconds since the last Pulse.
        /// </summary>
        private float pulseTimer;

        /// <summary>The barrier this tile shows.</summary>
        public FranchiseWorldBarrier Barrier { get; private set; }

        /// <summary>The Fix button.</summary>
        public FranchiseWorldActionButtonView FixButton
        {
            get { return fixButton; }
        }

        private void Awake()
        {
            if (pulseBorder != null)
            {
                pulseBorder.SetActive(false);
            }

            // Update only runs while a pulse is counting down, so it starts off.
            enabled = false;
        }

        /// <summary>
        /// Paints the tile for one barrier's current state. Only what changed is written.
        /// </summary>
        public void Render(FranchiseWorldBarrier barrier, Sprite icon, string barrierName, Sprite chipSprite, string chip,
            int steps, int level, bool done, bool directorHandles, Sprite directorSprite = null, string doneLabel = null)
        {
            // Stored even when every visual is unassigned, so callers can always read which
            // barrier the tile holds.
            Barrier = barrier;
            if (background != null)
            {
                Sprite backgroundSprite = done ? sunkenSprite : raisedSprite;
                // A missing sprite for the current state leaves whichever sprite is already there.
                if (backgroundSprite != null && background.sprite != backgroundSprite)
                {
                    background.sprite = backgroundSprite;
                }
            }

            if (iconImage != null)
            {
                if (iconImage.sprite != icon)
                {
                    iconImage.sprite = icon;
                }

                // A standing barrier uses a plain white tint so the icon shows its own colours;
                // doneIconColor applies only once the barrier is fixed.
                Color iconColor = done ? doneIconColor : Color.white;
                if (iconImage.color != iconColor)
                {
                    iconImage.color = iconColor;
                }
            }

            if (nameText != null)
            {
                // Two nulls count as equal and skip the write, while null against a real name
                // always writes.
                if (!string.Equals(lastName, barrierName, System.StringComparison.Ordinal))
                {
                    lastName = barrierName;
                    nameText.text = barrierName;
                }

                Color nameColor = done ? doneTextColor : activeTextColor;
                if (nameText.color != nameColor)
                {
                    nameText.color = nameColor;
                }
            }

            if (chipIcon != null && chipIcon.sprite != chipSprite)
            {
                chipIcon.sprite = chipSprite;
            }

            if (chipText != null)
            {
                if (!string.Equals(lastChip, chip, System.StringComparison.Ordinal))
                {
                    lastChip = chip;
                    chipText.text = chip;
                }

                Color chipColor = done ? doneTextColor : activeTextColor;
                if (chipText.color != chipColor)
                {
                    chipText.color = chipColor;
                }
            }

            // Steps only decides whether the row shows; the number of pips painted is the length
            // of pips, whatever steps is.
            bool hasPips = steps > 0;
            if (pipsRoot != null && pipsRoot.activeSelf != hasPips)
            {
                pipsRoot.SetActive(hasPips);
            }

            for (int i = 0; i < pips.Length; i++)
            {
                if (pips[i] == null)
                {
                    continue;
                }

                // Pips below level are bought: with level 2, pips 0 and 1 take the filled colour
                // (or the done colour) and pip 2 onward the empty colour.
                Color pipColor = i >= level ? pipEmptyColor : (done ? pipDoneColor : pipFilledColor);
                if (pips[i].color != pipColor)
                {
                    pips[i].color = pipColor;
                }
            }

            // The bust sprite and the text indent below depend on the same directorHandles flag.
            if (directorNote != null && directorNote.activeSelf != directorHandles)
            {
                directorNote.SetActive(directorHandles);
            }

            // The row's text block moves right while the Director's bust sits at the row's start.
            if (chipText != null)
            {
                RectTransform textRect = chipText.rectTransform;
                // Read once, before any indent is applied, so the indent never stacks on itself.
                if (!rowLeftKnown)
                {
                    rowLeft = textRect.offsetMin.x;
                    rowLeftKnown = true;
                }

                // The indent applies only when the note object exists: rowLeft 8 with the default
                // 56 gives 64, otherwise 8.
                float inset = rowLeft + (directorHandles && directorNote != null ? directorRowIndent : 0f);
                if (!Mathf.Approximately(textRect.offsetMin.x, inset))
                {
                    textRect.offsetMin = new Vector2(inset, textRect.offsetMin.y);
                }
            }

            // The bust sprite only changes while the Director handles the fix; otherwise it keeps
            // its last sprite under the hidden note.
            if (directorHandles && directorBust != null && directorBust.sprite != directorSprite)
            {
                directorBust.sprite = directorSprite;
            }

            // A null doneLabel, or a barrier not yet done, leaves the done text as last written.
            if (done && doneText != null && doneLabel != null)
            {
                if (!string.Equals(lastDone, doneLabel, System.StringComparison.Ordinal))
                {
                    lastDone = doneLabel;
                    doneText.text = doneLabel;
                }
            }

            if (checkIcon != null && checkIcon.activeSelf != done)
            {
                checkIcon.SetActive(done);
            }
        }

        /// <summary>Flashes the tile's state (P2.2: level bought, or barrier fixed).</summary>
        public void Flash()
        {
            if (stateFlash != null)
            {
                stateFlash.Play();
            }
        }

        /// <summary>Sets the tile's tooltip.</summary>
        public void SetTooltip(string title, string body)
        {
            if (tooltip != null)
            {
                tooltip.SetTooltipContent(title, body);
            }
        }

        /// <summary>Hands the level pips' tooltip in (build-2).</summary>
        public void SetPipsTooltip(string title, string body)
        {
            if (pipsTooltip != null)
            {
                pipsTooltip.SetTooltipContent(title, body);
            }
        }

        /// <summary>
        /// Chat sent the player to this tile. The border pulses for <c>pulseSeconds</c>. The tile moves to
        /// the end of its siblings, so the border draws on top.
        /// </summary>
        public void Pulse()
        {
            if (pulseBorder == null)
            {
                return;
            }

            // Restarting from zero means a second Pulse during a running one gives a full
            // pulseSeconds again.
            pulseTimer = 0f;
            // The last sibling is drawn after its siblings, which puts the border over
            // neighbouring tiles.
            transform.SetAsLastSibling();
            // Switching off then on gives the border a fresh activation even when it was already
            // showing.
            pulseBorder.SetActive(false);
            pulseBorder.SetActive(true);
            enabled = true;
        }

        private void OnDisable()
        {
            // Disabling the tile mid-pulse also hides the border, so it is not left showing with
            // no Update to turn it off.
            if (pulseBorder != null && pulseBorder.activeSelf)
            {
                pulseBorder.SetActive(false);
            }

            enabled = false;
        }

        private void Update()
        {
            // Unscaled time keeps the pulse the same length when the game's time scale is changed
            // or set to zero.
            pulseTimer += Time.unscaledDeltaTime;
            if (pulseTimer >= pulseSeconds)
            {
                pulseBorder.SetActive(false);
                enabled = false;
            }
        }
    }
}
