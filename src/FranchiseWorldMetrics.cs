/*
 * Supplies the shared layout numbers for the franchise screens: type sizes, spacing, well and card
 * dimensions, and timings. It also provides two TextMeshPro helpers. One finds CJK ideographs
 * drawn from a fallback font, measures how far that font's ink sits below its ascent line, and
 * moves the label's generated vertices up by half that amount. The other centres an icon and its
 * label as a single group inside a slot.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace InternetCafeIdle
{
    public static class FranchiseWorldMetrics
    {
        // Type sizes and TMP line heights.
        public const float Caption = 28f, Body = 32f, Title = 40f, Page = 48f;
        public const float LineCaption = 28f, LineBody = 32f, LineTitle = 40f,
                           LinePage = 56f;
        // No authored Latin child is relied upon as the center of a line; all
        // centered labels lift only by their measured CJK ideograph ink.
        public const float LabelOffsetY = 0f;
        public const TextAlignmentOptions CentredLabel = TextAlignmentOptions.Capline;
        /// <summary>
        /// Per-font cache of the ideograph drop in font units. Nothing here removes entries, so
        /// each font asset is measured at most once after a successful lookup.
        /// </summary>
        static readonly Dictionary<TMP_FontAsset, float> IdeographDrops =
            new Dictionary<TMP_FontAsset, float>();
        /// <summary>
        /// Exposes the vertex lift as a delegate over a finished TMP_TextInfo. It edits mesh
        /// vertices in place, so it must run after geometry is generated, and running it twice on
        /// the same mesh doubles the shift.
        /// </summary>
        public static readonly Action<TMP_TextInfo> LiftCentredLabel =
            LiftCentredLabelInk;
        public static float CentredLabelLift(TMP_TextInfo info)
        {
            TMP_Text text = info.textComponent;
            float required = 0f;
            for (int i = 0; i < info.characterCount; i++)
            {
                TMP_CharacterInfo character = info.characterInfo[i];
                // Only visible characters in U+4E00–U+9FFF that came from a font other than the
                // label's primary font count. Glyphs from the primary font, and any other
                // characters, add no lift.
                if (!character.isVisible || character.character < 0x4E00 ||
                    character.character > 0x9FFF || character.fontAsset == null ||
                    character.fontAsset == text.font)
                    continue;
                required = Mathf.Max(required, IdeographDrop(character.fontAsset));
            }
            // Converts the largest drop from font units to the label's size and halves it. For
            // example, a drop of 12 at fontSize 32 with pointSize 96 gives 12/2×32/96 = 2.
            return required <= 0f ? 0f :
                required / 2f * text.fontSize / text.font.faceInfo.pointSize;
        }

        /// <summary>
        /// The drop is the gap between the font's ascent line and the top of the reference
        /// ideograph 0x4E16, clamped at zero.
        /// </summary>
        static float IdeographDrop(TMP_FontAsset font)
        {
            float cached;
            if (IdeographDrops.TryGetValue(font, out cached)) return cached;
            TMP_Character glyph;
            // If the font has no lookup table or lacks the reference glyph, 0 is returned without
            // caching, so the lookup is tried again on the next call.
            if (font.characterLookupTable == null ||
                !font.characterLookupTable.TryGetValue(0x4E16, out glyph) ||
                glyph.glyph == null) return 0f;
            cached = Mathf.Max(0f, font.faceInfo.ascentLine -
                glyph.glyph.metrics.horizontalBearingY);
            IdeographDrops[font] = cached;
            return cached;
        }

        static void LiftCentredLabelInk(TMP_TextInfo info)
        {
            float lift = CentredLabelLift(info);
            // A zero lift skips the mesh walk entirely, which covers labels with no fallback
            // ideographs.
            if (lift == 0f) return;
            for (int m = 0; m < info.meshInfo.Length; m++)
            {
                var vertices = info.meshInfo[m].vertices;
                // Only the first vertexCount vertices are shifted, and null vertex arrays are
                // skipped.
                for (int v = 0; vertices != null && v < info.meshInfo[m].vertexCount;
                     v++) vertices[v].y += lift;
            }
        }
        public static readonly float[] AllowedSizes = { 28f, 32f, 40f, 48f };
        /// <summary>
        /// Sizes match within 0.01, so 32.005 passes but 32.02 fails.
        /// </summary>
        public static bool IsAllowedSize(float size)
        {
            for (int i = 0; i < AllowedSizes.Length; i++)
                if (Mathf.Abs(AllowedSizes[i] - size) < 0.01f) return true;
            return false;
        }

        // Frame and wells.
        public const float PageInset = 29f, PageW = 1040f, PageH = 1678f;
        public const float HeaderH = 84f;
        public const float Gap = 24f, GroupGap = 32f, GroupTop = 40f,
                           GroupPad = 16f, GroupInnerW = 1008f;
        public const float CardPad = 12f, CardGap = 12f, IconGap = 12f,
                           SmallGap = 8f;
        // Icon wells.
        public const float IconWell = 80f;
        public const float IconInWell = 64f, PortraitWell = 96f, SmallIcon = 32f;
        // Pips: 24 logical token in a 32px square with 8px spacing.
        public const float Pip = 24f, PipStep = 32f;
        // Markers and buttons.
        public const float CardPpum = 1f;
        public const float TabPpum = 0.5f;
        public const float MainButtonH = 72f, CardButtonH = 48f;
        public const float MarkerInset = 6f, MarkerZone = 40f;
        // Label columns.
        public const float LabelCol = 240f, HqLabelCol = 280f, HqDesksCol = 328f;
        // Three-tab switcher.
        public const float TabW = 264f, TabH = 90f, TabStep = 278f,
                           TabLabelInset = 8f;
        // Impact rows.
        public const int ImpactRows = 4;
        public const float ImpactFullH = 184f;
        public const float ContentBottom = 1462f;
        /// <summary>
        /// Equal to PageH, so without the purchase area the content runs to the bottom of the page.
        /// </summary>
        public const float ContentBottomNoPurchase = 1678f;
        // Card layout metrics: barrier cards side by side on the 1008-inner
        // width.
        public const float BarrierCardW = (GroupInnerW - CardGap) / 2f;
        /// <summary>
        /// Barrier cards sit two per row, each (1008 − 12) / 2 = 498 wide.
        /// </summary>
        public const float BarrierCardH = 184f,
                           RivalCardH = 104f, RivalButtonW = 300f;
        public const float DirectorCardH = 168f, DirectorLockedH = 64f,
                           DirectorRightW = 420f;
        public const float LanguageGap = 8f, LanguageTileW = 246f,
                           LanguageNameH = 56f, LanguageNameY = 8f,
                           LanguageFooterY = 72f, LanguageTileH = 132f;
        public const int ProjectCount = 4;
        public const float ProjectCardMinH = 188f;
        public const float ProjectCardH = 329f;
        public const int BadgesPerRow = 3;
        public const float BadgeGap = 12f, BadgeW = 328f;
        public const int StampsPerRow = 8;
        public const float StampLabelInset = 4f;
        public const float StampLabelGap = 4f;
        public const float StampRowGap = 8f, AlbumRegionGap = 16f;
        public const float HintSeconds = 12f, AdviceSeconds = 1f;
        /// <summary>
        /// Nothing happens when label is null. An icon counts only if it is non-null and active
        /// itself, and it adds its width plus gap to the group.
        /// </summary>
        public static void CentreIconLabel(
            RectTransform icon, TMP_Text label, float slotWidth, float gap)
        {
            if (label == null) return;
            bool hasIcon = icon != null && icon.gameObject.activeSelf;
            float iconWidth = hasIcon ?
                icon.rect.width : 0f, iconLane = hasIcon ? iconWidth + gap : 0f;
            float visibleGlyphWidth = 0f, centerOffset = 0f;
            if (!string.IsNullOrEmpty(label.text))
            {
                // Lane and centerline metrics derive from the label's own
                // character info rather than its rendered width.
                label.ForceMeshUpdate();
                TMP_TextInfo info = label.textInfo;
                // With no characters, left stays greater than right, so width and offset remain 0
                // and only the icon lane is centred.
                float left = float.MaxValue, right = float.MinValue;
                for (int i = 0; i < info.characterCount; i++)
                {
                    // The span runs from the smallest origin to the largest xAdvance over every
                    // character, including invisible ones.
                    left = Mathf.Min(left, info.characterInfo[i].origin);
                    right = Mathf.Max(right, info.characterInfo[i].xAdvance);
                }
                if (left <= right)
                {
                    visibleGlyphWidth = right - left;
                    centerOffset = (left + right) * 0.5f -
                        label.rectTransform.rect.center.x;
                }
            }
            // Left edge of the icon-plus-text group. With a slot of 240, a 32 icon, gap 12 and
            // text 100 wide: iconLane is 44, so x = (240 − 144)/2 = 48.
            float x = (slotWidth - (iconLane + visibleGlyphWidth)) * 0.5f;
            RectTransform labelRect = label.rectTransform;
            Vector2 labelPosition = labelRect.anchoredPosition;
            // Moves the label right by half the icon lane and cancels the text's offset from its
            // rect centre. In the example above the label sits at 22.
            labelPosition.x = iconLane * 0.5f - centerOffset;
            // Positions are assigned only when they change, so an unchanged layout leaves the
            // transforms untouched.
            if (!Mathf.Approximately(labelRect.anchoredPosition.x, labelPosition.x))
                labelRect.anchoredPosition = labelPosition;
            if (hasIcon)
            {
                Vector2 iconPosition = icon.anchoredPosition;
                // The icon's x is rounded to a whole pixel, while the label keeps its fractional
                // position.
                iconPosition.x = Mathf.Round(x);
                if (!Mathf.Approximately(icon.anchoredPosition.x, iconPosition.x))
                    icon.anchoredPosition = iconPosition;
            }
        }
    }
}
