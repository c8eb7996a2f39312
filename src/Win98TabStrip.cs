/*
 * Builds a Windows 98 style tab strip at runtime. Create makes a page-frame image under a canvas,
 * Build adds one button per tab with a label cloned from a template text, and Layout sizes the
 * tabs and places them along the top edge of the frame. Clicking a tab calls Select, which moves
 * the highlight, relayouts and raises SelectionChanged; SetLabels swaps label texts and relayouts
 * when any of them changed. Layout needs the pageWidth and tab list that Build sets up, and Create
 * always runs Build before returning.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    public sealed class Win98TabStrip : MonoBehaviour
    {
        /// <summary>
        /// Sizes are in canvas units. StripHeight is 48 + 6 = 54, the height a selected tab reaches
        /// above the frame.
        /// </summary>
        private const float PixelUnits = 3f; public const float FrameThickness = 6f; public const float TabHeight = 48f;
        public const float SelectedRaise = 6f; public const float StripHeight = TabHeight + SelectedRaise;
        private const float TabPadding = 24f; private const float MinTabWidth = 114f;
        /// <summary>
        /// Holds the sprites made in Build, registered through Win98PixelArt.Track so that
        /// OnDestroy can pass them to DestroyAll.
        /// </summary>
        private readonly List<UnityEngine.Object> owned = new List<UnityEngine.Object>();
        /// <summary>
        /// labels records the text last applied through SetLabels, index for index with tabs, and
        /// starts as empty strings.
        /// </summary>
        private readonly List<Tab> tabs = new List<Tab>(); private readonly List<string> labels = new List<string>();
        private float pageWidth;
        public event Action<int> SelectionChanged; public int SelectedIndex { get; private set; } public int TabCount => tabs.Count;
        /// <summary>
        /// The sprite's pixels per unit is the canvas's reference PPU divided by PixelUnits,
        /// falling back to 100 when there is no canvas: 100 / 3 ≈ 33.3, so each art pixel spans 3
        /// reference units. pageTopLeft is measured downward from the parent's top-left corner,
        /// which is why y is negated.
        /// </summary>
        public static Win98TabStrip Create(RectTransform parent, TMP_Text labelSource, Vector2 pageTopLeft, Vector2 pageSize, int tabCount)
        {
            Canvas canvas = parent.GetComponentInParent<Canvas>(); float spritePpu = (canvas != null ? canvas.referencePixelsPerUnit : 100f) / PixelUnits;
            GameObject go = new GameObject("Win98TabStrip", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image)); go.layer = parent.gameObject.layer;
            RectTransform rect = go.GetComponent<RectTransform>(); rect.SetParent(parent, false); rect.anchorMin = new Vector2(0,1); rect.anchorMax = new Vector2(0,1);
            rect.pivot = new Vector2(0,1); rect.anchoredPosition = new Vector2(pageTopLeft.x, -pageTopLeft.y); rect.sizeDelta = pageSize;
            Win98TabStrip strip = go.AddComponent<Win98TabStrip>(); strip.Build(go.GetComponent<Image>(), labelSource, pageSize.x, tabCount, spritePpu); return strip;
        }
        public void Select(int index, bool notify)
        {
            // Out-of-range indices clamp to the nearest end, and with zero tabs the index clamps
            // to 0. Selecting the current tab returns early, so neither Layout nor the event runs;
            // because SelectedIndex starts at 0, selecting tab 0 first does nothing.
            index = Mathf.Clamp(index, 0, Mathf.Max(0, tabs.Count - 1)); if (index == SelectedIndex) return;
            SelectedIndex = index; Layout(); if (notify) SelectionChanged?.Invoke(index);
        }
        public string GetLabel(int index) => index < 0 || index >= tabs.Count ? string.Empty : tabs[index].Label.text;
        public float GetTabWidth(int index) => index < 0 || index >= tabs.Count ? 0f : tabs[index].Width;
        public float GetLabelPreferredWidth(int index) => index < 0 || index >= tabs.Count ? 0f : tabs[index].Label.preferredWidth;
        /// <summary>
        /// Only the first min(tab count, value count) entries are compared, using ordinal
        /// comparison. Extra values are ignored, and tabs beyond the end of values keep their text.
        /// Layout runs once, and only if some text differed.
        /// </summary>
        public void SetLabels(IReadOnlyList<string> values)
        {
            bool changed = false;
            for (int i = 0; i < tabs.Count && i < values.Count; i++)
            {
                if (string.Equals(labels[i], values[i], StringComparison.Ordinal)) continue;
                labels[i] = values[i]; tabs[i].Label.text = values[i]; changed = true;
            }
            if (changed) Layout();
        }

        private void Build(Image frame, TMP_Text labelSource, float width, int tabCount, float spritePpu)
        {
            pageWidth = width;
            Sprite frameSprite = Win98PixelArt.MakePageFrameSprite("Win98PageFrame", spritePpu); Win98PixelArt.Track(owned, frameSprite);
            frame.sprite = frameSprite; frame.type = Image.Type.Sliced; frame.fillCenter = false; frame.raycastTarget = false;
            Sprite sprite = Win98PixelArt.MakeTabSprite("Win98Tab", spritePpu); Win98PixelArt.Track(owned, sprite);
            for (int i = 0; i < tabCount; i++)
            {
                // This copy of the loop variable lets each click lambda capture its own tab index
                // instead of the single shared i.
                int index = i;
                GameObject go = new GameObject("Tab" + i, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button)) { layer = gameObject.layer };
                RectTransform rect = go.GetComponent<RectTransform>(); rect.SetParent(transform, false);
                rect.anchorMin = new Vector2(0,1); rect.anchorMax = new Vector2(0,1); rect.pivot = new Vector2(0,1);
                Image image = go.GetComponent<Image>(); image.sprite = sprite; image.type = Image.Type.Sliced;
                Button button = go.GetComponent<Button>(); button.targetGraphic = image; button.transition = Selectable.Transition.None; button.navigation = new Navigation { mode = Navigation.Mode.None };
                button.onClick.AddListener(() => Select(index, true));
                // Each label is a clone of labelSource, so it keeps the template's font, and is
                // then restyled and stretched to fill its tab.
                TMP_Text label = UnityEngine.Object.Instantiate(labelSource, rect, false); label.name = "Label";
                label.fontSize = 30f; label.alignment = TextAlignmentOptions.Center; label.color = Color.black; label.raycastTarget = false;
                RectTransform labelRect = label.rectTransform; labelRect.anchorMin = Vector2.zero; labelRect.anchorMax = Vector2.one; labelRect.pivot = new Vector2(0.5f,0.5f);
                tabs.Add(new Tab { Rect = rect, Label = label, LabelRect = labelRect }); labels.Add(string.Empty);
            }
            Layout();
        }
        private void Layout()
        {
            // A tab's natural width is its label's preferred width plus 24 padding on each side,
            // with a minimum of 114. It is recomputed from the text on every pass, so earlier
            // shrinking never compounds.
            float total = 0f; for (int i = 0; i < tabs.Count; i++) { tabs[i].Width = Mathf.Max(MinTabWidth, tabs[i].Label.preferredWidth + TabPadding * 2f); total += tabs[i].Width; }
            // If the tabs overflow the space inside both frame borders, every width scales by the
            // same factor. Example: a page width of 600 leaves 588; three tabs 250 wide total 750,
            // giving a shrink of 0.784, so each becomes 196, which can fall below MinTabWidth.
            float available = pageWidth - FrameThickness * 2f; float shrink = total > available && total > 0f ? available / total : 1f; float x = FrameThickness;
            for (int i = 0; i < tabs.Count; i++)
            {
                Tab tab = tabs[i]; float width = tab.Width * shrink; tab.Width = width; bool selected = i == SelectedIndex;
                // With the top-left pivot, an unselected tab's top sits 48 above the frame's top
                // edge and its bottom rests on that edge. The selected tab rises 6, widens 6 on
                // each side and extends 6 downward, so its bottom covers the 6-unit frame border.
                float raise = selected ? SelectedRaise : 0f; float extend = selected ? SelectedRaise : 0f;
                tab.Rect.anchoredPosition = new Vector2(selected ? x - extend : x, TabHeight + raise);
                tab.Rect.sizeDelta = new Vector2(selected ? width + extend * 2f : width, TabHeight + raise + extend);
                // The selected tab's label starts 6 up from its bottom, keeping the text above the
                // strip that overlaps the frame.
                tab.LabelRect.offsetMin = new Vector2(0f, selected ? SelectedRaise : 0f); tab.LabelRect.offsetMax = Vector2.zero;
                // Making the selected tab the last sibling draws it over the neighbours it
                // overlaps. The stored Width is the post-shrink value that GetTabWidth reports.
                if (selected) tab.Rect.SetAsLastSibling(); x += width;
            }
        }
        private void OnDestroy() => Win98PixelArt.DestroyAll(owned);
        private sealed class Tab { public RectTransform Rect; public TMP_Text Label; public RectTransform LabelRect; public float Width; }
    }
}
