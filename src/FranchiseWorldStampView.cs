using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// One market stamp in the FranchiseWorldPanel grid.
    ///
    /// A grey RawImage sits under an ink RawImage. The ink is anchored to the cell's bottom edge and
    /// its height follows the market's filled rows of the 34 texel stamp picture. The stamp also shows
    /// a postmark once the market is full, a flagship mark once the flagship is planted, locked
    /// stripes for a locked region, selection stripes on the selected market and hover stripes while
    /// the pointer is over an open stamp. A short code label and a cafes / quota label sit under the
    /// picture. The panel hands out all data; a stamp never reads game data.
    /// </summary>
    public sealed class FranchiseWorldStampView : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        [SerializeField] [Tooltip("Button on the stamp (selects the market and opens its Country card).")]
        Button button;
        [SerializeField] [Tooltip("The grey (empty) stamp picture.")]
        RawImage greyImage;
        [SerializeField] [Tooltip("The inked stamp picture; its height follows the fill (anchored at the bottom).")]
        RawImage inkImage;
        [SerializeField] [Tooltip("Mark shown once every seat of the market is yours (his green check).")]
        GameObject postmark;
        [SerializeField] [Tooltip("Flagship marker shown once the market's flagship is planted (flagship markets only).")]
        GameObject flagshipMark;
        [SerializeField] [Tooltip("Short country code under the stamp (UK, DE, BNL ...).")]
        TMP_Text codeText;
        [SerializeField] [Tooltip("The owner's selection stripes (SELECTED_BORDER) on the selected market's stamp.")]
        GameObject selectedVisual;
        [SerializeField] [Tooltip("The owner's hover stripes (HOVER_BORDER).")]
        GameObject hoverVisual;
        [SerializeField] [Tooltip("The owner's locked stripes over a stamp of a locked region.")]
        GameObject lockedStripe;
        [SerializeField] [Tooltip("Dims the whole stamp while its region is locked.")]
        CanvasGroup canvasGroup;
        [SerializeField] [Tooltip("Cafes / quota under the stamp.")]
        TMP_Text label;
        [SerializeField] [Tooltip("Tooltip on the stamp.")]
        TooltipTriggerView tooltip;
        [SerializeField] [Tooltip("The count label blinks off twice when cafes open in this market (P2.8: where the world grows right now).")]
        FranchiseWorldFlash growthFlash;
        [SerializeField] [Tooltip("Canvas units per stamp texel (2 = 1 px at 1080p, 2 px at 2160p).")]
        float texelUnits = 2f;
        [SerializeField] [Tooltip("Alpha of a stamp whose region is locked.")]
        [Range(0f, 1f)] float lockedAlpha = 0.45f;
        [SerializeField] [Tooltip("Label colour of an open region.")]
        Color labelColor = Color.black;
        [SerializeField] [Tooltip("Label colour of a locked region.")]
        Color lockedLabelColor = new Color32(128, 128, 128, 255);

        Action<int> clicked;
        int inkRows = -1;
        int state = -1;
        int flagshipState = -1;
        bool selected;
        bool hovering;
        string lastLabel;

        public int Market { get; private set; } = -1;

        /// <summary>The main button of the stamp.</summary>
        public Button Button => button;

        /// <summary>Blinks the cafe count off twice unless it is already blinking.</summary>
        public void FlashGrowth()
        {
            // A growth during a running blink does not restart it.
            if (growthFlash != null && !growthFlash.IsFlashing)
            {
                growthFlash.Play();
            }
        }

        public void Initialize(int market, Texture grey, Texture ink, Action<int> onClick)
        {
            Market = market;
            clicked = onClick;
            if (greyImage != null) greyImage.texture = grey;
            if (inkImage != null) inkImage.texture = ink;
            if (button != null)
            {
                // Removing first keeps a repeated Initialize from stacking listeners, so one click
                // invokes the callback once.
                button.onClick.RemoveListener(HandleClicked);
                button.onClick.AddListener(HandleClicked);
            }

            // Reset the change caches so a stamp that is initialised again redraws its state, ink
            // and flagship on the next calls. The label cache is kept; ForgetText clears it.
            inkRows = -1;
            state = -1;
            flagshipState = -1;
            SetActive(hoverVisual, false);
        }

        /// <summary>
        /// Applies the region's open / full state, the selection, the inked rows and the label text;
        /// each part is only applied on change.
        /// </summary>
        public void Render(bool open, bool full, bool isSelected, int rows, string labelText)
        {
            // State 0 is locked, 1 is open and 2 is open and full. The -1 set by Initialize never
            // matches, so the first Render after it applies every part.
            int nextState = !open ? 0 : (full ? 2 : 1);
            if (nextState != state)
            {
                state = nextState;
                SetActive(lockedStripe, !open);
                SetActive(postmark, open && full);
                if (canvasGroup != null) canvasGroup.alpha = open ? 1f : lockedAlpha;
                if (button != null && button.interactable != open) button.interactable = open;
                if (label != null) label.color = open ? labelColor : lockedLabelColor;
                if (codeText != null) codeText.color = open ? labelColor : lockedLabelColor;
                // Locking under the pointer drops the hover stripes at once. OnPointerEnter would
                // not show them on a locked stamp either.
                if (!open)
                {
                    hovering = false;
                    SetActive(hoverVisual, false);
                }
            }

            // A locked stamp never shows selection, even for the selected market.
            bool stampSelected = isSelected && open;
            if (stampSelected != selected)
            {
                selected = stampSelected;
                SetActive(selectedVisual, stampSelected);
            }

            if (rows != inkRows)
            {
                inkRows = rows;
                ApplyInk(rows);
            }

            // A null label text leaves the current label in place.
            if (label != null && labelText != null && !string.Equals(lastLabel, labelText, StringComparison.Ordinal))
            {
                lastLabel = labelText;
                label.text = labelText;
            }
        }

        /// <summary>Shows the flagship mark once the market's flagship is planted; only applied on change.</summary>
        public void SetFlagship(bool planted)
        {
            int target = planted ? 1 : 0;
            if (target != flagshipState)
            {
                flagshipState = target;
                SetActive(flagshipMark, planted);
            }
        }

        /// <summary>The tiny country code under the picture; only applied on change.</summary>
        public void SetCode(string code)
        {
            if (codeText != null && !string.Equals(codeText.text, code, StringComparison.Ordinal))
            {
                codeText.text = code;
            }
        }

        public void SetTooltip(string title, string body)
        {
            if (tooltip != null) tooltip.SetTooltipContent(title, body);
        }

        /// <summary>
        /// Clears the label cache so the next Render writes its text even when it equals the last
        /// one.
        /// </summary>
        public void ForgetText() => lastLabel = null;

        /// <summary>Hover stripes are shown on open stamps only.</summary>
        public void OnPointerEnter(PointerEventData eventData)
        {
            hovering = state != 0;
            SetActive(hoverVisual, hovering);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            hovering = false;
            SetActive(hoverVisual, false);
        }

        /// <summary>
        /// A disabled stamp drops its hover stripes so it does not come back showing them.
        /// </summary>
        void OnDisable()
        {
            hovering = false;
            SetActive(hoverVisual, false);
        }

        void OnDestroy()
        {
            if (button != null) button.onClick.RemoveListener(HandleClicked);
        }

        void HandleClicked() => clicked?.Invoke(Market);

        void ApplyInk(int rows)
        {
            if (inkImage == null) return;
            // Zero or negative rows hide the ink object instead of leaving a zero-height image.
            bool visible = rows > 0;
            SetActive(inkImage.gameObject, visible);
            if (!visible) return;
            int pictureRows = 34;
            var rect = inkImage.rectTransform;
            var size = rect.sizeDelta;
            size.y = rows * texelUnits;
            rect.sizeDelta = size;
            // The ink shows the bottom rows/34 of the picture at rows * texelUnits canvas units,
            // so texels stay square. For example, 17 rows at 2 units give a 34 unit tall image
            // that uses the lower half of the texture (uv height 0.5).
            inkImage.uvRect = new Rect(0f, 0f, 1f, (float)rows / pictureRows);
        }

        static void SetActive(GameObject target, bool active)
        {
            if (target != null && target.activeSelf != active) target.SetActive(active);
        }
    }
}
