/*
 * Builds a small duck sprite at runtime from a character map and shows it as two child sprite
 * renderers: a tinted, offset shadow under a full-colour body, both sorted just above a desk
 * renderer. Awake creates the texture and sprite first, then the two renderers that share that
 * sprite, then applies sorting; this order matters because sorting skips renderers that do not
 * exist yet. Start can move the object next to the top-right corner of the desk's bounds.
 * LateUpdate re-applies sorting whenever the desk's order or layer drifts, and OnDestroy releases
 * the runtime texture and sprite.
 */
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// A pixel-art rubber duck sitting on the desk in World Mode.
    /// The sprite is built at runtime from a code-drawn pixel matrix: one texture displayed twice
    /// (Body over a tinted Shadow) for the desk trinket look. Sorted just above the assigned desk
    /// renderer so it stays on the desk surface. When Auto Place On Desk is on, Start snaps the
    /// object to the desk sprite's top-right corner using Placement Pixel Offset converted through
    /// World Units Per UI Pixel.
    /// </summary>
    public sealed class CafeWorldRubberDuckView : MonoBehaviour
    {
        /// <summary>
        /// Floor for the pixel scale; it keeps the reciprocal in CreateDuckSprite from dividing by
        /// zero or going negative.
        /// </summary>
        private const float MinimumWorldUnitsPerUiPixel = 0.0001f;
        /// <summary>
        /// Each character's position in this string is its index into DuckPalette, so the two must
        /// stay in the same order; '.' is not listed and means transparent.
        /// </summary>
        private const string PaletteChars = "odblhign";

        /// <summary>
        /// Colours are packed as 0xRRGGBB and unpacked by Hex with full alpha.
        /// </summary>
        private static readonly UnityEngine.Color32[] DuckPalette = new[]
        {
            Hex(0x3B2C0C), // o outline
            Hex(0xD9A21F), // d body shadow
            Hex(0xF7CD2E), // b yellow body
            Hex(0xFBE47A), // l light yellow
            Hex(0xFFF4BE), // h highlight
            Hex(0x26190B), // i eye
            Hex(0xEE8A21), // g orange beak
            Hex(0xBE6512), // n beak shadow
        };

        /// <summary>11 px wide, 12 px tall; the first row is the top of the sprite. Palette: o outline, d body shadow, b body yellow, l light yellow, h highlight, i eye, g beak, n beak shadow.</summary>
        private static readonly string[] DuckMap = new[]
        {
            "...ooooo...",
            "..ohhhhbo..",
            ".ohhbbbbbo.",
            ".obibbbibo.",
            ".obbgggbbo.",
            ".obbbnbbbo.",
            "obbbbbbbbbo",
            "obdblllbdbo",
            "obdblllbdbo",
            "obbbblbbbbo",
            "odddddddddo",
            ".ooooooooo.",
        };

        /// <summary>
        /// Can be null: the duck then logs a warning, skips auto placement and sorts on layer ID 0
        /// with the raw offset.
        /// </summary>
        [Header("Placement")]
        [SerializeField]
        [Tooltip("Desk sprite this duck sits on. Used to sort the duck just above the desk and, when Auto Place On Desk is enabled, to snap it to the desk sprite's top-right corner.")]
        private SpriteRenderer deskRenderer;

        [SerializeField]
        [Tooltip("Snap this object to the desk sprite's top-right corner on Start using Placement Pixel Offset. Disable to keep the position authored in the scene.")]
        private bool autoPlaceOnDesk = true;

        /// <summary>
        /// With the default offset and 0.02 units per pixel, the duck lands 0.24 units left of and
        /// 0.18 units below the desk bounds' top-right corner.
        /// </summary>
        [SerializeField]
        [Tooltip("Offset from the desk sprite's top-right corner in Cafe View UI pixels. Negative X moves left onto the desk, negative Y moves down onto the surface.")]
        private Vector2 placementPixelOffset = new Vector2(-12f, -9f);

        /// <summary>
        /// This one scale sets the sprite's pixels per unit, the shadow offset and the placement
        /// offset, so changing it resizes and moves everything together; it is read only in Awake
        /// and Start.
        /// </summary>
        [Header("Rendering")]
        [SerializeField]
        [Tooltip("World units used for one duck sprite pixel. Money pieces use 0.015 and the desk art uses roughly 0.042; the default sits between so the duck reads as a small desk toy next to the mouse.")]
        private float worldUnitsPerUiPixel = 0.02f;

        /// <summary>
        /// Clamped to at least 1 wherever it is added to the desk order, so the shadow never shares
        /// the desk's order; the body takes one more.
        /// </summary>
        [SerializeField]
        [Tooltip("Sorting order added on top of the desk renderer's order so the duck draws above the desk surface.")]
        private int sortingOrderOffset = 1;

        /// <summary>
        /// Multiplied with the sprite colours, so black at alpha 0.3 turns the duck into a dark
        /// translucent silhouette.
        /// </summary>
        [SerializeField]
        [Tooltip("Shadow tint under the duck, matching the Cafe View money piece shadows.")]
        private Color shadowColor = new Color(0f, 0f, 0f, 0.3f);

        [SerializeField]
        [Tooltip("Shadow offset in Cafe View UI pixels.")]
        private Vector2 shadowPixelOffset = new Vector2(1f, -1f);

        /// <summary>
        /// Created in Awake and owned by this component; OnDestroy destroys them because they are
        /// runtime objects, not assets.
        /// </summary>
        private Texture2D duckTexture;
        private Sprite duckSprite;
        private SpriteRenderer bodyRenderer;
        private SpriteRenderer shadowRenderer;

        private void Awake()
        {
            // The warning is only a hint; everything below still runs without a desk.
            if (deskRenderer == null)
            {
                Debug.LogWarning("CafeWorldRubberDuckView has no desk renderer assigned; the duck cannot follow the desk sorting order.", this);
            }

            CreateDuckSprite();
            CreateRenderers();
            ApplySorting();
        }

        private void Start()
        {
            // Runs in Start, after every Awake, and requires a desk sprite so the bounds describe
            // the drawn art.
            if (autoPlaceOnDesk && deskRenderer != null && deskRenderer.sprite != null)
            {
                // World-space bounds, so the corner already includes the desk's position, scale
                // and parent transforms.
                Bounds deskBounds = deskRenderer.bounds;
                float worldUnitsPerPixel = Mathf.Max(MinimumWorldUnitsPerUiPixel, worldUnitsPerUiPixel);
                // Only x and y change; z stays as authored in the scene.
                transform.position = new Vector3(
                    deskBounds.max.x + placementPixelOffset.x * worldUnitsPerPixel,
                    deskBounds.max.y + placementPixelOffset.y * worldUnitsPerPixel,
                    transform.position.z);
            }
        }

        private void LateUpdate()
        {
            if (deskRenderer == null || bodyRenderer == null)
            {
                return;
            }

            // Example: desk order 5 and offset 1 give 6, so the body should sit at 7 and the
            // shadow at 6; any mismatch, or a change of the desk's layer, triggers a full re-sort.
            int expected = deskRenderer.sortingOrder + Mathf.Max(1, sortingOrderOffset);
            if (bodyRenderer.sortingOrder != expected + 1
                || bodyRenderer.sortingLayerID != deskRenderer.sortingLayerID)
            {
                ApplySorting();
            }
        }

        private void OnDestroy()
        {
            // Child renderers are destroyed together with this GameObject; only these two runtime
            // objects need explicit cleanup.
            DestroyRuntimeObject(duckSprite);
            duckSprite = null;
            DestroyRuntimeObject(duckTexture);
            duckTexture = null;
        }

        private void OnValidate()
        {
            // Clamps inspector values in the editor; the runtime code repeats the same floors
            // because OnValidate does not run in builds.
            worldUnitsPerUiPixel = Mathf.Max(MinimumWorldUnitsPerUiPixel, worldUnitsPerUiPixel);
            sortingOrderOffset = Mathf.Max(1, sortingOrderOffset);
        }

        private void CreateDuckSprite()
        {
            int height = DuckMap.Length;
            int width = DuckMap[0].Length;

            duckTexture = new Texture2D(width, height, TextureFormat.RGBA32, false)
            {
                name = "CafeWorldRubberDuck",
            };
            duckTexture.filterMode = FilterMode.Point;
            duckTexture.wrapMode = TextureWrapMode.Clamp;

            Color32[] pixels = new Color32[width * height];
            for (int y = 0; y < height; y++)
            {
                string row = DuckMap[y];
                // Texture rows count up from the bottom while DuckMap lists the top row first, so
                // map row y goes to texture row height - 1 - y; with 12 rows, map row 0 fills
                // indices 121 to 131.
                int rowOffset = (height - 1 - y) * width;
                // Short rows leave their remaining pixels transparent and extra characters are
                // ignored; the width comes only from the first row.
                for (int x = 0; x < width && x < row.Length; x++)
                {
                    char paletteChar = row[x];
                    if (paletteChar == '.')
                    {
                        continue;
                    }

                    // Characters missing from PaletteChars are skipped, leaving the default
                    // transparent Color32.
                    int paletteIndex = PaletteChars.IndexOf(paletteChar);
                    if (paletteIndex >= 0)
                    {
                        pixels[rowOffset + x] = DuckPalette[paletteIndex];
                    }
                }
            }

            duckTexture.SetPixels32(pixels);
            // Skips mipmap generation and releases the CPU-side copy, since the pixels are never
            // read back.
            duckTexture.Apply(false, true);

            // The value passed to Sprite.Create is pixels per unit: 1 / 0.02 = 50, so each texture
            // pixel spans 0.02 world units and the 11 by 12 duck measures 0.22 by 0.24 units.
            float worldUnitsPerPixel = 1f / Mathf.Max(MinimumWorldUnitsPerUiPixel, worldUnitsPerUiPixel);
            duckSprite = Sprite.Create(
                duckTexture,
                new Rect(0f, 0f, width, height),
                new Vector2(0.5f, 0.5f),
                worldUnitsPerPixel);
            duckSprite.name = "CafeWorldRubberDuck";
        }

        private void CreateRenderers()
        {
            float worldUnitsPerPixel = Mathf.Max(MinimumWorldUnitsPerUiPixel, worldUnitsPerUiPixel);

            GameObject shadowObject = new GameObject("Shadow");
            // Passing false keeps local values, so the child starts at the parent's origin before
            // the offset is applied.
            shadowObject.transform.SetParent(transform, false);
            // The default offset (1, -1) times 0.02 moves the shadow 0.02 units right and down, so
            // it shows just below and beside the body.
            shadowObject.transform.localPosition = new Vector3(
                shadowPixelOffset.x * worldUnitsPerPixel,
                shadowPixelOffset.y * worldUnitsPerPixel,
                0f);
            shadowRenderer = shadowObject.AddComponent<SpriteRenderer>();
            shadowRenderer.sprite = duckSprite;
            shadowRenderer.color = shadowColor;

            // White leaves the sprite colours unchanged; ApplySorting puts the body one order
            // above the shadow.
            GameObject bodyObject = new GameObject("Body");
            bodyObject.transform.SetParent(transform, false);
            bodyRenderer = bodyObject.AddComponent<SpriteRenderer>();
            bodyRenderer.sprite = duckSprite;
            bodyRenderer.color = Color.white;
        }

        private void ApplySorting()
        {
            // Called from Awake and LateUpdate; until CreateRenderers has run there is nothing to
            // sort.
            if (bodyRenderer == null || shadowRenderer == null)
            {
                return;
            }

            // Without a desk, sorting falls back to the raw offset on layer ID 0.
            int baseOrder = sortingOrderOffset;
            int sortingLayerID = 0;
            if (deskRenderer != null)
            {
                baseOrder = deskRenderer.sortingOrder + Mathf.Max(1, sortingOrderOffset);
                sortingLayerID = deskRenderer.sortingLayerID;
            }

            shadowRenderer.sortingLayerID = sortingLayerID;
            shadowRenderer.sortingOrder = baseOrder;
            bodyRenderer.sortingLayerID = sortingLayerID;
            bodyRenderer.sortingOrder = baseOrder + 1;
        }

        private static Color32 Hex(int rgb)
        {
            // Example: 0x123456 gives red 0x12, green 0x34 and blue 0x56; bits above the low 24
            // are dropped.
            return new Color32(
                (byte)((rgb >> 16) & 0xFF),
                (byte)((rgb >> 8) & 0xFF),
                (byte)(rgb & 0xFF),
                255);
        }

        private static void DestroyRuntimeObject(Object target)
        {
            if (target == null)
            {
                return;
            }

            // Destroy cannot be used outside play mode, so edit-mode teardown needs
            // DestroyImmediate.
            if (Application.isPlaying)
            {
                Destroy(target);
            }
            else
            {
                DestroyImmediate(target);
            }
        }
    }
}
