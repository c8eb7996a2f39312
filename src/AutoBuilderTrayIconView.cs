using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// The taskbar clock tray's auto builder icon: instantiated from the auto builder window prefab as the
    /// last child of the clock panel and hidden until the auto builder is unlocked. It draws a bevel while
    /// hovered (inverted while held), alternates two gear frames while a job runs, blinks once when a job
    /// finishes, and toggles the auto builder window on click.
    /// </summary>
    public sealed class AutoBuilderTrayIconView : MonoBehaviour,
        ITooltipProvider,
        IPointerEnterHandler,
        IPointerExitHandler,
        IPointerDownHandler,
        IPointerUpHandler
    {
        // The two gear frames (TrayGear_A / TrayGear_B under Resources). Frames are sized to whole screen
        // pixels per canvas scale.
        private const string ArtResourcePath = "InternetCafeIdle/AutoBuilderTray/TrayGear_";
        /// <summary>
        /// 16 art pixels at 4 canvas units each fill the 64-unit slot at a canvas scale of 1.
        /// </summary>
        private const float ArtPixels = 16f;
        private const float ArtUnitsPerPixel = 4f;

        // The icon rect's size in canvas units.
        private const float SlotUnits = 64f;
        private const float BevelMargin = 1f;

        private static readonly Color BevelLight = Color.white;
        private static readonly Color BevelShadow = new Color32(128, 128, 128, 255);

        [SerializeField, Tooltip("Click target.")] private Button button;

        [SerializeField,
            Tooltip("The gear icon (child with a centred pivot, so its turn does not move the click target).")]
        private Image icon;

        [SerializeField,
            Tooltip("Hides the icon while the builder is locked; the object stays active to hear the unlock.")]
        private CanvasGroup visibility;

        [SerializeField,
            Tooltip("Tooltip trigger reading this view as its dynamic provider.")]
        private TooltipTriggerView tooltip;

        [SerializeField,
            Tooltip("Fallback gap between the clock tray's left edge and this icon, used only before the tray has a size (the gap otherwise matches the tray's top and bottom gap).")]
        private float trayInset = 14f;

        [SerializeField, Tooltip("Canvas units between this icon and the clock text.")]
        private float trayGap = 6f;

        [SerializeField,
            Min(0.02f),
            Tooltip("Seconds the icon is hidden for its one blink when a job finishes (unscaled time).")]
        private float finishBlinkSeconds = 0.15f;

        private TaskbarView owner;
        private TMP_Text clockText;
        private AutoBuilderUiBinding binding;
        private Sprite[] gearFrames;
        private Image[] bevelEdges;
        private float blinkUntil;
        private float snappedScale = -1f;
        private bool shown;
        private bool installing;
        private bool pointerInside;
        private bool pointerDown;

        /// <summary>
        /// Returns the existing instance, or instantiates the <see cref="AutoBuilderWindowView"/> prefab's
        /// tray icon template under the clock text's panel. Null when the clock text, the prefab or its
        /// template is missing.
        /// </summary>
        public static AutoBuilderTrayIconView Ensure(AutoBuilderTrayIconView existing,
            TaskbarView owner, TMP_Text clockText)
        {
            if (existing != null) return existing;

            RectTransform panel = clockText != null ? clockText.transform.parent as RectTransform : null;
            AutoBuilderWindowView windowInstance = panel != null ? AutoBuilderWindowView.LoadPrefab() : null;
            AutoBuilderTrayIconView template = windowInstance != null ? windowInstance.TrayIconTemplate : null;
            if (template == null) return null;

            AutoBuilderTrayIconView view = Object.Instantiate(template, panel, false);
            view.name = "AutoBuilderTrayIcon";
            view.owner = owner;
            view.clockText = clockText;

            // Anchored to the panel's left edge, vertically centred.
            RectTransform rt = (RectTransform)view.transform;
            rt.anchorMin = new Vector2(0f, 0.5f);
            rt.anchorMax = new Vector2(0f, 0.5f);
            rt.pivot = new Vector2(0f, 0.5f);
            rt.sizeDelta = new Vector2(SlotUnits, SlotUnits);
            // This is the starting spot only. HugClockText moves the icon next to the clock text
            // once the text has characters.
            rt.anchoredPosition = new Vector2(view.trayInset, 0f);

            // The click target grows over the gaps around the icon, so the whole tray area is clickable.
            Graphic clickTarget = view.button != null ? view.button.targetGraphic : null;
            if (clickTarget != null)
            {
                // raycastPadding is (left, bottom, right, top), and negative values enlarge the
                // hit area. For example, an 80-unit panel and a 64-unit icon give 8 units above
                // and below.
                float yGrow = Mathf.Max(0f, panel.rect.height - rt.rect.height) * 0.5f;
                clickTarget.raycastPadding = new Vector4(-view.trayInset, -yGrow, -view.trayGap, -yGrow);
            }

            // Null when either frame is missing. SetWorkFrame then rotates the icon instead of
            // swapping sprites.
            view.gearFrames = LoadGearFrames();
            if (view.gearFrames != null && view.icon != null)
                view.icon.sprite = view.gearFrames[0];
            if (view.icon != null)
            {
                RectTransform iconRt = view.icon.rectTransform;
                // A centred pivot lets the fallback rotation turn the gear in place.
                iconRt.pivot = new Vector2(0.5f, 0.5f);
                iconRt.anchorMin = iconRt.anchorMax = new Vector2(0.5f, 0.5f);
                iconRt.anchoredPosition = Vector2.zero;
            }
            view.BuildBevel();

            view.transform.SetAsLastSibling();
            view.gameObject.SetActive(true);
            return view;
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            pointerInside = true;
            RefreshBevel();
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            pointerInside = false;
            RefreshBevel();
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            pointerDown = true;
            RefreshBevel();
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            pointerDown = false;
            RefreshBevel();
        }

        public string GetTooltipTitle()
        {
            return shown ? Loc.Get("autobuilder.window.title") : string.Empty;
        }

        public string GetTooltipBody()
        {
            return shown
                ? AutoBuilderUiText.TooltipBody(binding != null ? binding.Service : null,
                    owner != null && owner.IsAutoBuilderWindowVisible)
                : string.Empty;
        }

        private void Awake()
        {
            // The finish handler drives the one blink; the refresh handler shows, hides and dims
            // the icon.
            binding = new AutoBuilderUiBinding(
                () => Refresh(),
                finished => HandleJobFinished(finished)
            );

            if (button != null)
            {
                button.onClick.RemoveListener(HandleClicked);
                button.onClick.AddListener(HandleClicked);
            }

            SetShown(false);
        }

        private void OnEnable()
        {
            binding?.Enable();
        }

        private void OnDisable()
        {
            binding?.Disable();
            // End the bevel and the finish blink with the object, so re-enabling never resumes
            // a leftover hover state.
            blinkUntil = 0f;
            pointerInside = false;
            pointerDown = false;
            RefreshBevel();
            // If the object was disabled mid-blink, this restores the icon that the blink had
            // hidden.
            if (icon != null) icon.enabled = true;
        }

        private void OnDestroy()
        {
            if (button != null) button.onClick.RemoveListener(HandleClicked);
        }

        private void LateUpdate()
        {
            binding.EnsureAttached();

            // Without an icon, nothing here has anything to draw on, so the whole frame update
            // stops.
            if (!shown || icon == null) return;

            SnapArtToPixels();
            HugClockText();

            // A job can finish after the last service event; settle to idle once no job is active.
            if (installing && binding.Service != null && binding.Service.ActiveJobs.Count == 0)
                Refresh();

            // Every frame while working, so the gear animates without a service event.
            if (installing) SetWorkFrame(AutoBuilderUiText.GearAngle());

            // End of the finish blink, in unscaled time.
            if (blinkUntil > 0f && Time.unscaledTime >= blinkUntil)
            {
                blinkUntil = 0f;
                icon.enabled = true;
            }
        }

        private void Refresh()
        {
            AutoBuilderService service = binding.Service;
            bool unlocked = service != null && service.IsUnlocked;
            SetShown(unlocked);

            installing = unlocked && AutoBuilderUiText.IsWorking(service);

            if (icon != null)
            {
                icon.color = AutoBuilderUiText.IsDimmed(service) ? AutoBuilderUiText.DimmedTint : Color.white;
                if (!installing) SetWorkFrame(0f);
            }
        }

        // Sizes the art to a whole number of screen pixels per art pixel for the root canvas's scale
        // factor, so the thin lines stay sharp; the bevel follows.
        private void SnapArtToPixels()
        {
            Canvas canvas = icon != null ? icon.canvas : null;
            Canvas root = canvas != null ? canvas.rootCanvas : null;
            float scale = root != null ? root.scaleFactor : 0f;
            // snappedScale starts at -1, so the first valid scale always snaps. After that, the
            // icon is only resized when the scale changes.
            if (gearFrames == null || scale <= 0f || Mathf.Approximately(scale, snappedScale)) return;
            snappedScale = scale;
            // Screen pixels per art pixel, rounded down but with 0.15 of slack, and never below 1.
            // At scale 1.5 that is 6, giving a size of 16*6/1.5 = 64 units. At 1.2 it is
            // floor(4.95) = 4, giving 53.3 units, or 64 screen pixels. At 1.22 it is 5, because
            // 4.88 + 0.15 reaches 5.
            float unitsPerArtPixel = Mathf.Max(1f, Mathf.Floor(ArtUnitsPerPixel * scale + 0.15f));
            float size = ArtPixels * unitsPerArtPixel / scale;
            icon.rectTransform.sizeDelta = new Vector2(size, size);
            // Converted back to canvas units per art pixel for the bevel.
            LayoutBevel(unitsPerArtPixel / scale);
        }

        // Two-frame work animation: frames A and B alternate with the gear angle. Without frames the
        // icon rotates instead.
        private void SetWorkFrame(float angle)
        {
            if (gearFrames != null)
            {
                // Each 45-degree step is one frame, and bit 1 picks the sprite, so the sprites
                // swap every 90 degrees. Angles 0 and 45 show A, 90 and 135 show B, and 180 shows
                // A again. Abs keeps negative angles in the same pattern.
                int frame = Mathf.RoundToInt(Mathf.Abs(angle) / 45f);
                Sprite target = gearFrames[(frame >> 1) & 1];
                if (icon.sprite != target) icon.sprite = target;
                return;
            }

            // Fallback when the frames are missing: the rotating gear.
            RectTransform rt = icon.rectTransform;
            if (!Mathf.Approximately(rt.localEulerAngles.z, Mathf.Repeat(angle, 360f)))
                rt.localEulerAngles = new Vector3(0f, 0f, angle);
        }

        private static Sprite[] LoadGearFrames()
        {
            Sprite frameA = Resources.Load<Sprite>(ArtResourcePath + "A");
            Sprite frameB = Resources.Load<Sprite>(ArtResourcePath + "B");
            if (frameA == null || frameB == null) return null;
            return new[] { frameA, frameB };
        }

        // Four edge images forming the hover bevel, created as the first children so they draw
        // beneath the icon; they never receive raycasts.
        private void BuildBevel()
        {
            RectTransform parent = (RectTransform)transform;
            bevelEdges = new Image[4];
            for (int i = 0; i < bevelEdges.Length; i++)
            {
                var edgeObject = new GameObject("BevelEdge" + i,
                    typeof(RectTransform), typeof(CanvasRenderer), typeof(Image))
                {
                    layer = gameObject.layer
                };
                edgeObject.transform.SetParent(parent, false);
                edgeObject.transform.SetSiblingIndex(i);
                var edge = edgeObject.GetComponent<Image>();
                edge.raycastTarget = false;
                edge.enabled = false;
                bevelEdges[i] = edge;
            }
            // Laid out for a canvas scale of 1 until the first SnapArtToPixels call relayouts it.
            LayoutBevel(ArtUnitsPerPixel);
        }

        // Edges 0 = top, 1 = left, 2 = bottom, 3 = right, each one art pixel thick, around the centre.
        private void LayoutBevel(float unitsPerArtPixel)
        {
            if (bevelEdges == null) return;
            // The edges sit 9 art pixels out from the centre, one art pixel thick, so their inner
            // side meets the 16-pixel art's border. At 4 units per art pixel, the art spans ±32,
            // and each edge is 72 long and spans 32..36.
            float outward = 9f * unitsPerArtPixel;
            float inset = unitsPerArtPixel;
            for (int i = 0; i < bevelEdges.Length; i++)
            {
                RectTransform rt = bevelEdges[i].rectTransform;
                bool horizontal = i == 0 || i == 2;
                rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
                rt.sizeDelta = horizontal
                    ? new Vector2(outward * 2f, inset)
                    : new Vector2(inset, outward * 2f);
                // The centre sits half a thickness inside the outward line, so the outer side
                // lands exactly on it.
                float x = i == 3 ? outward - inset * 0.5f : i == 1 ? -outward + inset * 0.5f : 0f;
                float y = i == 2 ? -outward + inset * 0.5f : i == 0 ? outward - inset * 0.5f : 0f;
                rt.anchoredPosition = new Vector2(x, y);
            }
        }

        // Top and left edges are light and the others dark while hovered; the colours swap while held.
        // Hidden unless shown and hovered.
        private void RefreshBevel()
        {
            if (bevelEdges == null) return;
            bool hovered = shown && pointerInside;
            bool pressed = hovered && pointerDown;
            for (int i = 0; i < bevelEdges.Length; i++)
            {
                bool litEdge = i < 2;
                bevelEdges[i].enabled = hovered;
                // The XOR lights top and left while hovered, and swaps to light bottom and right
                // while pressed.
                bevelEdges[i].color = litEdge != pressed ? BevelLight : BevelShadow;
            }
        }

        private void SetShown(bool value)
        {
            shown = value;
            if (visibility != null)
            {
                visibility.alpha = value ? 1f : 0f;
                visibility.blocksRaycasts = value;
                visibility.interactable = value;
            }
            RefreshBevel();
            ReserveTraySpace(value);
        }

        // Tells the taskbar how much room the icon takes left of the clock text: the edge gap beyond
        // the text's own inset, the icon width and the gap to the text; nothing while hidden.
        private void ReserveTraySpace(bool value)
        {
            if (owner != null)
            {
                // The clock text already keeps ClockTextLeftInset from the edge, so only the
                // excess edge gap is reserved. For example, an edge gap of 8 and an inset of 6
                // reserve 2 + 64 + 6 = 72.
                float gapToEdge = Mathf.Max(0f, GetEdgeGap() - owner.ClockTextLeftInset);
                owner.SetClockTrayIconReserve(value
                    ? gapToEdge + ((RectTransform)transform).rect.width + trayGap
                    : 0f);
            }
        }

        // The panel's top/bottom gap around the icon in whole canvas units; trayInset before the
        // icon has a parent.
        private float GetEdgeGap()
        {
            RectTransform self = (RectTransform)transform;
            RectTransform parent = self.parent as RectTransform;
            // For example, an 80-unit panel around a 64-unit icon gives a gap of 8.
            return parent != null ? Mathf.Max(0f, Mathf.Round((parent.rect.height - self.rect.height) * 0.5f)) : trayInset;
        }

        // Keeps the icon trayGap left of the clock text's rendered left edge, but at least the edge gap
        // from the panel's left edge, and moves the click target's left padding along with it.
        private void HugClockText()
        {
            RectTransform self = (RectTransform)transform;
            RectTransform parent = self.parent as RectTransform;
            TMP_Text text = clockText;
            if (parent == null || text == null || text.textInfo == null || text.textInfo.characterCount == 0)
                return;

            // Reserve the icon's space before measuring the text.
            ReserveTraySpace(true);
            // The text's rendered left edge, measured from the panel's left edge. This is the same
            // reference as the icon's left-anchored anchoredPosition.x.
            float textLeft = ((RectTransform)text.transform).localPosition.x + text.textBounds.min.x - parent.rect.xMin;

            // Floored to whole canvas units.
            float gap = Mathf.Floor(textLeft - trayGap - self.rect.width);
            // When the text sits too far left, the icon stops at the edge gap and no longer keeps
            // trayGap to the text.
            float localX = Mathf.Max(GetEdgeGap(), gap);

            if (Mathf.Approximately(localX, self.anchoredPosition.x)) return;
            self.anchoredPosition = new Vector2(localX, self.anchoredPosition.y);
            Graphic clickTarget = button != null ? button.targetGraphic : null;
            if (clickTarget != null)
            {
                Vector4 pad = clickTarget.raycastPadding;
                // The left padding follows the icon's x, so the hit area still reaches the panel's
                // left edge.
                clickTarget.raycastPadding = new Vector4(-localX, pad.y, pad.z, pad.w);
            }
        }

        // Clicking clears the tooltip so its old text does not stay on screen while the pointer hovers.
        private void HandleClicked()
        {
            if (owner != null) owner.ToggleAutoBuilderWindow();
            if (tooltip != null) tooltip.SetTooltipContent(string.Empty, string.Empty);
        }

        private void HandleJobFinished(AutoBuilderJobFinished finished)
        {
            // Blink once while the icon is shown and the job installed its item.
            if (shown && finished.Installed && icon != null)
            {
                icon.enabled = false;
                // Unscaled time keeps the blink short even while the game's time scale is 0 or
                // changed.
                blinkUntil = Time.unscaledTime + finishBlinkSeconds;
            }
        }
    }
}
