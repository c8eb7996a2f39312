/*
 * Builds a Win98-style vertical scrollbar for a ScrollRect out of textures generated in code, with
 * arrow buttons that step while held. Win98ScrollBar.Create pins a bar to the parent's right edge.
 * Build then makes the sprites, lays out the track, thumb and two square arrow cells, and binds a
 * Scrollbar to scrollRect.verticalScrollbar. It records every generated asset in owned so that
 * OnDestroy can free them. Each arrow carries a Win98ScrollArrow that converts lineStep units into
 * a change of verticalNormalizedPosition, and the thumb follows through that binding. MakeTexture
 * and the palette are internal, so Win98PixelArt uses them too.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// Arrow-button behavior shared by both the up and down arrows: pressing
    /// down steps once in the arrow's configured direction, and holding past
    /// a short delay keeps stepping while the pointer stays over the button,
    /// until pointer-up. The step moves ScrollRect.verticalNormalizedPosition,
    /// carrying the thumb along via the ScrollRect's verticalScrollbar
    /// binding.
    /// </summary>
    public sealed class Win98ScrollArrow : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler
    {
        /// <summary>
        /// Both waits use real time, so the repeat keeps running even when Time.timeScale is zero;
        /// the first repeat comes 0.4s after the press, then one step every 0.05s.
        /// </summary>
        const float FirstRepeatDelay = 0.4f;
        const float RepeatInterval = 0.05f;

        ScrollRect scrollRect;
        float direction;   // +1 = toward the top, -1 = toward the bottom
        float lineStep;    // scroll distance one press moves
        Image face;
        Sprite raised;
        Sprite pressed;
        RectTransform glyph;

        /// <summary>
        /// These wait objects are created once and reused; Repeat resets each one before yielding
        /// it, so its timer starts fresh on every use.
        /// </summary>
        readonly WaitForSecondsRealtime firstRepeatWait = new WaitForSecondsRealtime(FirstRepeatDelay);
        readonly WaitForSecondsRealtime repeatWait = new WaitForSecondsRealtime(RepeatInterval);
        /// <summary>
        /// The pressed look and repeat stepping both need held and over together, so dragging off
        /// the button pauses stepping without ending the hold.
        /// </summary>
        bool held;
        bool over;
        /// <summary>
        /// The running Repeat coroutine is kept so that a new press or a release can stop it.
        /// </summary>
        Coroutine repeating;

        /// <summary>
        /// Until this is called, Step returns at once and ApplyLook skips the null face and glyph.
        /// </summary>
        public void Configure(ScrollRect target, float scrollDirection, float step, Image faceImage,
            Sprite raisedSprite, Sprite pressedSprite, RectTransform glyphRect)
        {
            scrollRect = target;
            direction = scrollDirection;
            lineStep = step;
            face = faceImage;
            raised = raisedSprite;
            pressed = pressedSprite;
            glyph = glyphRect;
        }

        /// <summary>
        /// One discrete step, public so it can be driven without a real
        /// pointer event.
        /// </summary>
        public void Step(float lines = 1f)
        {
            // lineStep is in units, so it is divided by the scrollable distance to get a
            // normalized change. Example: content 1000, viewport 600 gives 400 scrollable;
            // lineStep 40 on the up arrow moves 0.5 to 0.6, clamped to 0..1.
            if (scrollRect == null || scrollRect.content == null || scrollRect.viewport == null) return;
            float scrollable = scrollRect.content.rect.height - scrollRect.viewport.rect.height;
            // Content that fits the viewport, or overflows it by at most one unit, has nothing to
            // scroll; this also keeps the division away from zero.
            if (scrollable <= 1f) return;
            scrollRect.verticalNormalizedPosition = Mathf.Clamp01(
                scrollRect.verticalNormalizedPosition + direction * lines * lineStep / scrollable);
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            held = true;
            // A press means the pointer is over the button, even if no enter event has arrived
            // yet.
            over = true;
            Step();
            // Stopping the previous coroutine keeps two repeat loops from stepping at double rate.
            if (repeating != null) StopCoroutine(repeating);
            repeating = StartCoroutine(Repeat());
            ApplyLook();
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            Release();
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            over = true;
            ApplyLook();
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            over = false;
            ApplyLook();
        }

        IEnumerator Repeat()
        {
            firstRepeatWait.Reset();
            yield return firstRepeatWait;
            // The loop runs on while the pointer is away but only steps while over is true, so
            // coming back mid-hold resumes stepping.
            while (held)
            {
                if (over) Step();
                repeatWait.Reset();
                yield return repeatWait;
            }
        }

        /// <summary>
        /// A disabled object may never receive pointer-up, so held is cleared here and the raised
        /// look restored.
        /// </summary>
        void OnDisable()
        {
            held = false;
            ApplyLook();
        }

        void Release()
        {
            held = false;
            if (repeating != null)
            {
                StopCoroutine(repeating);
                repeating = null;
            }
            ApplyLook();
        }

        void ApplyLook()
        {
            // While engaged, the glyph moves 3 units right and down, one artwork pixel at
            // PixelUnits, along with the sunken sprite.
            bool engaged = held && over;
            if (face != null) face.sprite = engaged ? pressed : raised;
            if (glyph != null)
                glyph.anchoredPosition = engaged ? new Vector2(3f, -3f) : Vector2.zero;
        }
    }

    /// <summary>
    /// A Win98 vertical scrollbar on the right edge of a ScrollRect: a
    /// checkered track, a beveled thumb and two raised bevel arrow buttons.
    /// Tied to the ScrollRect via ScrollRect.verticalScrollbar, so dragging
    /// and the mouse wheel both move the panel. Pixel art is authored in
    /// artwork pixels drawn at PixelUnits units each.
    /// </summary>
    public sealed class Win98ScrollBar : MonoBehaviour
    {
        // Win98 palette.
        internal static readonly Color32 Face = new Color32(212, 208, 200, 255);
        /// <summary>
        /// Win98PixelArt also reads these colors for its own widgets.
        /// </summary>
        internal static readonly Color32 White = new Color32(255, 255, 255, 255);
        internal static readonly Color32 Dark = new Color32(64, 64, 64, 255);
        internal static readonly Color32 Black = new Color32(0, 0, 0, 255);
        internal static readonly Color32 Clear = new Color32(0, 0, 0, 0);

        /// <summary>
        /// BarWidth is BarPixels times PixelUnits: 16 x 3 = 48 units.
        /// </summary>
        public const float PixelUnits = 3f;   // units per artwork pixel
        public const int BarPixels = 16;
        public const float BarWidth = 48f;

        /// <summary>
        /// Holds the generated sprites and textures; OnDestroy destroys them, because they are not
        /// freed with the GameObject.
        /// </summary>
        readonly List<UnityEngine.Object> owned = new List<UnityEngine.Object>();
        Scrollbar scrollbar;
        RectTransform thumb;

        public Scrollbar Scrollbar { get { return scrollbar; } }
        public RectTransform Thumb { get { return thumb; } }

        public static Win98ScrollBar Create(RectTransform parent, ScrollRect scrollRect, float lineStep)
        {
            var canvas = parent.GetComponentInParent<Canvas>();
            // Dividing by PixelUnits makes one texel draw as PixelUnits units; with the 100
            // fallback that is about 33.3 sprite pixels per unit, one texel per 3 units.
            float spritePixelsPerUnit = (canvas != null ? canvas.referencePixelsPerUnit : 100f) / Win98ScrollBar.PixelUnits;

            var barRect = NewRect("Win98ScrollBar", parent);
            // The bar stretches over the parent's full height at its right edge and is BarWidth
            // wide.
            barRect.anchorMin = new Vector2(1f, 0f);
            barRect.anchorMax = new Vector2(1f, 1f);
            barRect.pivot = new Vector2(1f, 0.5f);
            barRect.anchoredPosition = Vector2.zero;
            barRect.sizeDelta = new Vector2(BarWidth, 0f);

            var bar = barRect.gameObject.AddComponent<Win98ScrollBar>();
            bar.Build(barRect, scrollRect, lineStep, spritePixelsPerUnit);
            return bar;
        }

        void Build(RectTransform barRect, ScrollRect scrollRect, float lineStep, float spritePixelsPerUnit)
        {
            var raised = Own(MakeBevelSprite("Win98ScrollRaised", false, spritePixelsPerUnit));
            var pressed = Own(MakeBevelSprite("Win98ScrollPressed", true, spritePixelsPerUnit));
            var upGlyph = Own(MakeArrowSprite("Win98ScrollArrowUp", true, spritePixelsPerUnit));
            var downGlyph = Own(MakeArrowSprite("Win98ScrollArrowDown", false, spritePixelsPerUnit));

            // Track: the space between the two arrow cells, filled with a
            // tiled white/face checker.
            var trackRect = NewRect("Track", barRect);
            trackRect.anchorMin = Vector2.zero;
            trackRect.anchorMax = Vector2.one;
            // The track is inset by one BarWidth at top and bottom, leaving room for the square
            // arrow cells.
            trackRect.offsetMin = new Vector2(0f, BarWidth);
            trackRect.offsetMax = new Vector2(0f, -BarWidth);
            var trackTexture = MakeTexture("Win98ScrollTrack", 2, 2, (x, y) => (x + y) % 2 == 0 ? White : Face);
            trackTexture.wrapMode = TextureWrapMode.Repeat;
            var trackImage = trackRect.gameObject.AddComponent<RawImage>();
            trackImage.texture = Own(trackTexture);

            // Thumb: beveled raised face, synced with the ScrollRect through
            // the Scrollbar below.
            thumb = NewRect("Thumb", trackRect);
            thumb.anchorMin = Vector2.zero;
            thumb.anchorMax = Vector2.one;
            thumb.offsetMin = Vector2.zero;
            thumb.offsetMax = Vector2.zero;
            var thumbImage = thumb.gameObject.AddComponent<Image>();
            thumbImage.sprite = raised;
            thumbImage.type = Image.Type.Sliced;

            // The Scrollbar sits on the track and sizes and places the thumb within it.
            // BottomToTop makes a value of 1 mean the top, the same convention as
            // verticalNormalizedPosition.
            scrollbar = trackRect.gameObject.AddComponent<Scrollbar>();
            scrollbar.handleRect = thumb;
            scrollbar.targetGraphic = thumbImage;
            scrollbar.direction = Scrollbar.Direction.BottomToTop;
            // With no transition the thumb keeps its raised sprite, and with no navigation it
            // takes no keyboard focus moves.
            scrollbar.transition = Selectable.Transition.None;
            scrollbar.navigation = new Navigation { mode = Navigation.Mode.None };

            BuildArrow(barRect, scrollRect, true, lineStep, raised, pressed, upGlyph);
            BuildArrow(barRect, scrollRect, false, lineStep, raised, pressed, downGlyph);
            // Once assigned, the ScrollRect drives the scrollbar's value and size, and dragging
            // the thumb scrolls the content. Permanent keeps the bar shown even when the content
            // fits.
            scrollRect.verticalScrollbar = scrollbar;
            scrollRect.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;

            // One 2x2 checker tile per 6 units: one artwork pixel per texel.
            const float checkerUnits = 6f;
            float barHeight = barRect.rect.height > 0f ? barRect.rect.height : 990f; // fallback before layout
            // uvRect repeats the 2x2 tile across the track. Width 48/6 gives 8 tiles; a 990 bar
            // gives (990 - 96)/6 = 149 rows. Max(1, ...) keeps the height positive when the bar is
            // shorter than two arrow cells. This is set once at build.
            trackImage.uvRect = new Rect(0f, 0f, BarWidth / checkerUnits, Mathf.Max(1f, barHeight - 2f * BarWidth) / checkerUnits);
        }

        /// <summary>
        /// One arrow: a raised bevel button with a small black triangle
        /// glyph. A Win98ScrollArrow on the button owns the press handling.
        /// </summary>
        static void BuildArrow(RectTransform barRect, ScrollRect scrollRect, bool top, float lineStep,
            Sprite raised, Sprite pressed, Sprite glyph)
        {
            var arrow = NewRect(top ? "Up" : "Down", barRect);
            // The top arrow is anchored and pivoted to the top edge, the bottom one to the bottom
            // edge; each spans the full width at BarWidth tall, a 48 x 48 square.
            arrow.anchorMin = new Vector2(0f, top ? 1f : 0f);
            arrow.anchorMax = new Vector2(1f, top ? 1f : 0f);
            arrow.pivot = new Vector2(0.5f, top ? 1f : 0f);
            arrow.anchoredPosition = Vector2.zero;
            arrow.sizeDelta = new Vector2(0f, BarWidth);
            var image = arrow.gameObject.AddComponent<Image>();
            image.sprite = raised;
            image.type = Image.Type.Sliced;

            var glyphRect = NewRect("Glyph", arrow);
            glyphRect.anchorMin = new Vector2(0.5f, 0.5f);
            glyphRect.anchorMax = new Vector2(0.5f, 0.5f);
            glyphRect.pivot = new Vector2(0.5f, 0.5f);
            glyphRect.anchoredPosition = Vector2.zero;
            // 7x4 artwork pixels become 21x12 units, matching the arrow texture at one texel per 3
            // units. raycastTarget is off so presses land on the button image.
            glyphRect.sizeDelta = new Vector2(7f * PixelUnits, 4f * PixelUnits);
            var glyphImage = glyphRect.gameObject.AddComponent<Image>();
            glyphImage.sprite = glyph;
            glyphImage.raycastTarget = false;

            var pressable = arrow.gameObject.AddComponent<Win98ScrollArrow>();
            // The top arrow gets +1 because a verticalNormalizedPosition of 1 is the top of the
            // content.
            pressable.Configure(scrollRect, top ? 1f : -1f, lineStep, image, raised, pressed, glyphRect);
        }

        void OnDestroy()
        {
            // Null checks skip assets that are already gone before Destroy is called.
            for (int i = 0; i < owned.Count; i++)
                if (owned[i] != null) UnityEngine.Object.Destroy(owned[i]);
            owned.Clear();
        }

        /// <summary>
        /// For a sprite, its texture is tracked too, so OnDestroy frees both; the asset is returned
        /// for inline use.
        /// </summary>
        T Own<T>(T asset) where T : UnityEngine.Object
        {
            owned.Add(asset);
            var sprite = asset as Sprite;
            if (sprite != null) owned.Add(sprite.texture);
            return asset;
        }

        static RectTransform NewRect(string objectName, Transform parent)
        {
            var rect = new GameObject(objectName, typeof(RectTransform)).GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            // The new object takes its parent's layer so it sits on the same layer as the rest of
            // the UI.
            rect.gameObject.layer = parent.gameObject.layer;
            return rect;
        }

        internal static Texture2D MakeTexture(string textureName, int width, int height, Func<int, int, Color32> pixelFromTop)
        {
            // Point filtering and no mipmaps keep each texel sharp when scaled up. Clamp is the
            // default here; tiling callers switch the texture to Repeat afterwards.
            var tex = new Texture2D(width, height, TextureFormat.RGBA32, mipChain: false) { name = textureName };
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Clamp;

            var pixels = new Color32[width * height];
            for (int y = 0; y < height; y++)
            {
                // pixelFromTop uses a top-left origin; Unity's texture rows
                // start at the bottom, so rows are flipped here.
                for (int x = 0; x < width; x++)
                    pixels[(height - 1 - y) * width + x] = pixelFromTop(x, y);
            }
            tex.SetPixels32(pixels);
            // After upload the CPU copy is released, so the texture's pixels can no longer be read
            // or written from script.
            tex.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            return tex;
        }

        /// <summary>
        /// A 15x15 texture with a 5-texel slice border holds both bevel rings, and the sliced Image
        /// stretches only the flat center.
        /// </summary>
        static Sprite MakeBevelSprite(string spriteName, bool isPressed, float spritePixelsPerUnit)
        {
            const int size = 15;
            return Sprite.Create(
                MakeTexture(spriteName, size, size, (x, y) => isPressed ? PressedPixel(x, y) : RaisedPixel(x, y)),
                new Rect(0, 0, size, size),
                new Vector2(0.5f, 0.5f),
                spritePixelsPerUnit,
                0,
                SpriteMeshType.FullRect,
                new Vector4(5f, 5f, 5f, 5f));
        }

        static Color32 RaisedPixel(int x, int y)
        {
            // Lower-right checks run first, so the corners (14,0) and (0,14) are black, and (13,1)
            // is dark rather than white.
            if (x == 15 - 1 || y == 15 - 1) return Black;            // outer shadow
            if (x == 0 || y == 0) return Face;                       // outer lit
            if (x == 15 - 2 || y == 15 - 2) return Dark;             // inner shadow
            if (x == 1 || y == 1) return White;                      // inner lit
            return Face;
        }

        static Color32 PressedPixel(int x, int y)
        {
            // The bevel is inverted so the outer top-left is black. The inner x checks come before
            // the y checks, so (1,13) is dark and (13,1) is white.
            if (x == 15 - 1 || y == 15 - 1) return Face;             // outer lit (inverted)
            if (x == 0 || y == 0) return Black;                      // outer shadow (inverted)
            if (x == 1) return Dark;
            if (x == 13) return White;
            if (y == 1) return Dark;
            if (y == 13) return White;
            return Face;
        }

        /// <summary>
        /// 7x4 solid black triangle, pointing up or down, transparent
        /// outside.
        /// </summary>
        static Sprite MakeArrowSprite(string spriteName, bool pointsUp, float spritePixelsPerUnit)
        {
            var tex = MakeTexture(spriteName, 7, 4, (x, y) =>
            {
                // The half width grows with y when pointing up: row 0 fills only x=3 and row 3
                // fills x 0..6, giving a point at the top. pointsUp false reverses the rows.
                int halfWidth = pointsUp ? y : 3 - y;
                return Mathf.Abs(x - 3) > halfWidth ? Clear : Black;
            });
            return Sprite.Create(tex, new Rect(0, 0, 7, 4),
                new Vector2(0.5f, 0.5f), spritePixelsPerUnit, 0, SpriteMeshType.FullRect);
        }
    }
}
