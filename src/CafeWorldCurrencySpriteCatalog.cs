/*
 * Builds, once per instance, a sprite and a rendering definition for each of the ten currency
 * kinds, which callers then look up by kind. The constructor first asks the theme loaded from
 * Resources for a sprite at each tier index. Where the theme has one, that sprite is used with the
 * theme's size scale; otherwise a pixel-art texture is painted from a character map and a matching
 * colour palette. Each definition's size is the sprite's pixel size times 1.1 times the scale,
 * together with a motion class and a shadow offset chosen by kind. Dispose destroys only the
 * textures and sprites this class generated and leaves theme assets alone.
 */
using UnityEngine;

namespace InternetCafeIdle
{
    internal sealed class CafeWorldCurrencySpriteCatalog : System.IDisposable
    {
        /// <summary>
        /// Also the length of the three per-kind arrays; the constructor casts each index from 0 to
        /// 9 to a kind, so the kinds must follow that numbering.
        /// </summary>
        private const int CurrencyKindCount = 10;
        /// <summary>
        /// Generated sprites map 32 texture pixels to one world unit, so the 11-pixel-wide bronze
        /// coin spans 11/32 of a unit.
        /// </summary>
        private const float GeneratedSpritePixelsPerUnit = 32f;
        /// <summary>
        /// Applied to every tier's pixel size; for a theme sprite it is first multiplied by that
        /// tier's size scale.
        /// </summary>
        private const float RenderedSizeMultiplier = 1.1f;
        /// <summary>
        /// A character's position in this string is its palette index: 'o' reads palette[0], 'b'
        /// reads palette[2] and 'n' reads palette[9].
        /// </summary>
        private const string PaletteChars = "odblhiwegn";

        /// <summary>
        /// Each palette has ten entries to line up with PaletteChars; default entries are fully
        /// transparent, so a map character that points at one paints nothing.
        /// </summary>
        private static readonly Color32[] BronzePalette = new Color32[]
        {
            Hex(0x3B1F0E), Hex(0x8A4A1D), Hex(0xBC6F2D), Hex(0xDE9E4E), Hex(0xF6D392),
            Hex(0x5C2D10), default, default, default, default
        };

        private static readonly Color32[] SilverPalette = new Color32[]
        {
            Hex(0x2E353D), Hex(0x707C88), Hex(0xA3AEB8), Hex(0xCBD4DA), Hex(0xF0F5F8),
            Hex(0x454F59), default, default, default, default
        };

        private static readonly Color32[] BillPalette = new Color32[]
        {
            Hex(0x1B3A21), Hex(0x3E6E43), Hex(0x61A166), Hex(0x8FC48D), Hex(0xC3E3B5),
            Hex(0x17301C), Hex(0xF1EBD3), Hex(0xCFC5A5), Hex(0xEDC55C), Hex(0xB8902F)
        };

        private static readonly Color32[] GoldPalette = new Color32[]
        {
            Hex(0x6B4508), Hex(0xB4831A), Hex(0xE7B62E), Hex(0xF7D45F), Hex(0xFFF0A8),
            default, default, default, default, default
        };

        /// <summary>
        /// Each string is one pixel row, listed from top to bottom; '.' leaves the pixel
        /// transparent, and the first row's length sets the texture width.
        /// </summary>
        private static readonly string[] BronzeCoinMap = new[]
        {
            "...ooooo...",
            "..ohhhhdo..",
            ".ohlbibldo.",
            "ohlbiiibbdo",
            "ohbbibbbbdo",
            "olbbiiibbdo",
            "olbbbbibbdo",
            "odbbiiibbdo",
            ".odbbibbdo.",
            "..odddddo..",
            "...ooooo..."
        };

        private static readonly string[] SilverCoinMap = new[]
        {
            "....ooooo....",
            "..oohhhhhoo..",
            "..ohlbbbbdo..",
            ".ohlbbibbbdo.",
            ".olbbiiiibdo.",
            "olbbibbbbbbdo",
            "olbbbiiibbbdo",
            "obbbbbbbibddo",
            ".obbiiiibbdo.",
            ".odbbbibdddo.",
            "..odddddddo..",
            "..oodddddoo..",
            "....ooooo...."
        };

        private static readonly string[] DollarBillMap = new[]
        {
            ".oooooooooooooooooooooo.",
            "olhhhhhhhhhhhhhhhhhhhhlo",
            "obddddddddddddddddddddbo",
            "obdbbbbbbbllilbbbbbbbdbo",
            "obdbddbbblliiilbbbddbdbo",
            "obdbddbbbllilllbbbddbdbo",
            "obdbbbbbblliiilbbbbbbdbo",
            "obdbbbbbbllllilbbbbbbdbo",
            "obdbbbbbblliiilbbbbbbdbo",
            "obdbbbbbbblilllbbbbbbdbo",
            "obddddddddddddddddddddbo",
            "oddddddddddddddddddddddo",
            ".oooooooooooooooooooooo."
        };

        private static readonly string[] DollarStackMap = new[]
        {
            ".oooooooooooooooooooooo.",
            "olhhhhhhhhgggnhhhhhhhhlo",
            "obddddddddgggnddddddddbo",
            "obdbbbbbbbgggnbbbbbbbdbo",
            "obdbddbbbbgggnbbbbddbdbo",
            "obdbddbbbbgggnbbbbddbdbo",
            "obdbbbbbbbgggnbbbbbbbdbo",
            "obddddddddgggnddddddddbo",
            "odddddddddgggndddddddddo",
            "owwwwwwwwwgggnwwwwwwwwwo",
            "oeeeeeeeeeggnneeeeeeeeeo",
            "odddddddddggnndddddddddo",
            "owwwwwwwwwgggnwwwwwwwwwo",
            "oeeeeeeeeeggnneeeeeeeeeo",
            "odddddddddggnndddddddddo",
            ".oooooooooooooooooooooo."
        };

        private static readonly string[] BigDollarStackMap = new[]
        {
            ".oooooooooooooooooooooooo.",
            "olhhhhhgggnhhhhhgggnhhhhlo",
            "obdddddgggndddddgggnddddbo",
            "obdbbbbgggnbbbbbgggnbbbdbo",
            "obdbddbgggnbbbbbgggnddbdbo",
            "obdbddbgggnbbbbbgggnddbdbo",
            "obdbbbbgggnbbbbbgggnbbbdbo",
            "obdddddgggndddddgggnddddbo",
            "oddddddgggndddddgggndddddo",
            "owwwwwwgggnwwwwwgggnwwwwwo",
            "oeeeeeeggnneeeeeggnneeeeeo",
            "oddddddggnndddddggnndddddo",
            "owwwwwwgggnwwwwwgggnwwwwwo",
            "oeeeeeeggnneeeeeggnneeeeeo",
            "oddddddggnndddddggnndddddo",
            "owwwwwwgggnwwwwwgggnwwwwwo",
            "oeeeeeeggnneeeeeggnneeeeeo",
            "oddddddggnndddddggnndddddo",
            ".oooooooooooooooooooooooo."
        };

        private static readonly string[] VeryBigDollarStackMap = new[]
        {
            ".oooooooooooooooooooooooooooo.",
            "olhhhhhhgggnhhhhhhhgggnhhhhhlo",
            "obddddddgggndddddddgggndddddbo",
            "obdbbbbbgggnbgggbbbgggnbbbbdbo",
            "obdbddbbgggnbhgggnbgggnddbbdbo",
            "obdbddbbgggnbggggnbgggnddbbdbo",
            "obdbbbbbgggnbnnnbbbgggnbbbbdbo",
            "obddddddgggndddddddgggndddddbo",
            "odddddddgggndddddddgggnddddddo",
            "owwwwwwwgggnwwwwwwwgggnwwwwwwo",
            "oeeeeeeeggnneeeeeeeggnneeeeeeo",
            "odddddddggnndddddddggnnddddddo",
            "owwwwwwwgggnwwwwwwwgggnwwwwwwo",
            "oeeeeeeeggnneeeeeeeggnneeeeeeo",
            "odddddddggnndddddddggnnddddddo",
            "owwwwwwwgggnwwwwwwwgggnwwwwwwo",
            "oeeeeeeeggnneeeeeeeggnneeeeeeo",
            "odddddddggnndddddddggnnddddddo",
            "owwwwwwwgggnwwwwwwwgggnwwwwwwo",
            "oeeeeeeeggnneeeeeeeggnneeeeeeo",
            "odddddddggnndddddddggnnddddddo",
            ".oooooooooooooooooooooooooooo."
        };

        private static readonly string[] GoldBarMap = new[]
        {
            ".......oooooooooo.......",
            ".....oohhhhhhhhhloo.....",
            "...oohlllllllllllldoo...",
            ".oohlllllllllllllllddoo.",
            "ohlllllllllllllllllllddo",
            "ohhhhhhhhhhhhhhhhhhhhhdo",
            "olbbbbbbbbbbbbbbbbbbbddo",
            "olbbbbbbddddddddbbbbbddo",
            "olbbbbbbdbbbllbdbbbbbddo",
            "olbbbbbbdbbllbbdbbbbbddo",
            "olbbbbbbdllbbbbdbbbbbddo",
            "olbbbbbbddddddddbbbbbddo",
            "odbbbbbbbbbbbbbbbbbbbddo",
            ".oooooooooooooooooooooo."
        };

        /// <summary>
        /// Holds only the textures this class painted; a null slot marks a tier whose sprite came
        /// from the theme, and Dispose uses that to decide what to destroy.
        /// </summary>
        private readonly Texture2D[] textures = new Texture2D[CurrencyKindCount];
        private readonly Sprite[] sprites = new Sprite[CurrencyKindCount];
        /// <summary>
        /// Indexed by kind like the sprites; Dispose does not clear it, so definitions stay
        /// readable after disposal.
        /// </summary>
        private readonly CafeWorldCurrencyVisualDefinition[] definitions = new CafeWorldCurrencyVisualDefinition[CurrencyKindCount];

        public CafeWorldCurrencySpriteCatalog()
        {
            // Null when no theme asset exists at the resource path, which sends every tier down
            // the generated branch.
            CafeWorldCurrencyTheme theme = CafeWorldCurrencyTheme.Load();
            for (int i = 0; i < CurrencyKindCount; i++)
            {
                CafeWorldCurrencyKind kind = (CafeWorldCurrencyKind)i;
                // Tier index and kind index are the same number, so theme slot i supplies the
                // sprite for kind i.
                Sprite themeSprite = theme != null ? theme.GetTierSprite(i) : null;
                Vector2 baseSize;
                float sizeScale = 1f;
                if (themeSprite != null)
                {
                    sprites[i] = themeSprite;
                    // rect.size is in texture pixels, so a 64x64 theme sprite with a 0.5 scale
                    // gets 64 × 1.1 × 0.5 = 35.2 per side.
                    baseSize = themeSprite.rect.size;
                    sizeScale = theme.GetTierSizeScale(i);
                }
                else
                {
                    string[] pixelMap = GetPixelMap(kind);
                    Color32[] palette = GetPalette(kind);
                    textures[i] = CreateTexture(pixelMap, palette, "CafeWorldCurrency_" + kind);
                    sprites[i] = CreateSprite(textures[i], "CafeWorldCurrency_" + kind);
                    // Generated tiers keep sizeScale at 1, so the 11x11 bronze coin becomes 12.1 ×
                    // 12.1.
                    baseSize = new Vector2(textures[i].width, textures[i].height);
                }

                definitions[i] = new CafeWorldCurrencyVisualDefinition(
                    kind,
                    GetMotionClass(kind),
                    baseSize * (RenderedSizeMultiplier * sizeScale),
                    GetShadowOffset(kind));
            }
        }

        /// <summary>
        /// Out-of-range kinds are clamped instead of rejected, so any value past the last kind
        /// returns the last tier's sprite; after Dispose this returns null for every kind.
        /// </summary>
        public Sprite GetSprite(CafeWorldCurrencyKind kind)
        {
            return sprites[ClampIndex(kind)];
        }

        public CafeWorldCurrencyVisualDefinition GetDefinition(CafeWorldCurrencyKind kind)
        {
            return definitions[ClampIndex(kind)];
        }

        /// <summary>
        /// Theme sprites belong to their asset and are only dropped from the array, not destroyed;
        /// generated sprites are destroyed before their texture. A second call finds every slot
        /// null and does nothing.
        /// </summary>
        public void Dispose()
        {
            for (int i = 0; i < CurrencyKindCount; i++)
            {
                if (textures[i] != null)
                {
                    DestroyObject(sprites[i]);
                    DestroyObject(textures[i]);
                }

                sprites[i] = null;
                textures[i] = null;
            }
        }

        /// <summary>
        /// All four gold-bar kinds share one map, so generated gold bars look identical; any
        /// unlisted kind falls back to the bronze coin map.
        /// </summary>
        private static string[] GetPixelMap(CafeWorldCurrencyKind kind)
        {
            switch (kind)
            {
                case CafeWorldCurrencyKind.BronzeCoin:
                    return BronzeCoinMap;
                case CafeWorldCurrencyKind.SilverCoin:
                    return SilverCoinMap;
                case CafeWorldCurrencyKind.DollarBill:
                    return DollarBillMap;
                case CafeWorldCurrencyKind.DollarStack:
                    return DollarStackMap;
                case CafeWorldCurrencyKind.BigDollarStack:
                    return BigDollarStackMap;
                case CafeWorldCurrencyKind.VeryBigDollarStack:
                    return VeryBigDollarStackMap;
                case CafeWorldCurrencyKind.GoldBar:
                case CafeWorldCurrencyKind.GoldBar10M:
                case CafeWorldCurrencyKind.GoldBar100M:
                case CafeWorldCurrencyKind.GoldBar1B:
                    return GoldBarMap;
                default:
                    return BronzeCoinMap;
            }
        }

        /// <summary>
        /// Bills and all stack kinds take the default branch and share the bill palette, the only
        /// palette that defines the 'w', 'e', 'g' and 'n' entries the stack maps use.
        /// </summary>
        private static Color32[] GetPalette(CafeWorldCurrencyKind kind)
        {
            switch (kind)
            {
                case CafeWorldCurrencyKind.BronzeCoin:
                    return BronzePalette;
                case CafeWorldCurrencyKind.SilverCoin:
                    return SilverPalette;
                case CafeWorldCurrencyKind.GoldBar:
                case CafeWorldCurrencyKind.GoldBar10M:
                case CafeWorldCurrencyKind.GoldBar100M:
                case CafeWorldCurrencyKind.GoldBar1B:
                    return GoldPalette;
                default:
                    return BillPalette;
            }
        }

        /// <summary>
        /// DollarStack, BigDollarStack, VeryBigDollarStack and any unlisted kind reach the default
        /// Stack class.
        /// </summary>
        private static CafeWorldCurrencyMotionClass GetMotionClass(CafeWorldCurrencyKind kind)
        {
            switch (kind)
            {
                case CafeWorldCurrencyKind.BronzeCoin:
                case CafeWorldCurrencyKind.SilverCoin:
                    return CafeWorldCurrencyMotionClass.Coin;
                case CafeWorldCurrencyKind.DollarBill:
                    return CafeWorldCurrencyMotionClass.Bill;
                case CafeWorldCurrencyKind.GoldBar:
                case CafeWorldCurrencyKind.GoldBar10M:
                case CafeWorldCurrencyKind.GoldBar100M:
                case CafeWorldCurrencyKind.GoldBar1B:
                    return CafeWorldCurrencyMotionClass.GoldBar;
                default:
                    return CafeWorldCurrencyMotionClass.Stack;
            }
        }

        private static Vector2 GetShadowOffset(CafeWorldCurrencyKind kind)
        {
            // Relies on enum order: kinds numbered at or below DollarBill get a one-unit drop
            // shadow, and every later kind gets two.
            if ((int)kind <= (int)CafeWorldCurrencyKind.DollarBill)
            {
                return new Vector2(1f, -1f);
            }

            return new Vector2(2f, -2f);
        }

        private static Texture2D CreateTexture(string[] map, Color32[] palette, string textureName)
        {
            // The row count sets the height and the first row's length sets the width; a shorter
            // row leaves its tail transparent, and the x bound ignores extra characters in a
            // longer row.
            int height = map.Length;
            int width = map[0].Length;
            Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, false)
            {
                name = textureName
            };
            // Point filtering keeps each map cell a hard-edged block when scaled up, and Clamp
            // stops edge pixels from sampling the opposite side.
            texture.filterMode = FilterMode.Point;
            texture.wrapMode = TextureWrapMode.Clamp;
            // Color32 defaults to all zero, so any cell that is never written stays fully
            // transparent.
            Color32[] pixels = new Color32[width * height];

            for (int y = 0; y < height; y++)
            {
                string row = map[y];
                // Unity textures start at the bottom row, so map row 0 is written to texture row
                // height - 1 to keep the drawing upright.
                int flippedY = height - 1 - y;
                int rowOffset = flippedY * width;
                for (int x = 0; x < width && x < row.Length; x++)
                {
                    char pixel = row[x];
                    if (pixel == '.')
                    {
                        continue;
                    }

                    // Characters missing from PaletteChars are skipped like '.', which leaves the
                    // pixel transparent.
                    int paletteIndex = PaletteChars.IndexOf(pixel);
                    if (paletteIndex >= 0)
                    {
                        pixels[rowOffset + x] = palette[paletteIndex];
                    }
                }
            }

            texture.SetPixels32(pixels);
            // Uploads without mipmaps and releases the CPU-side copy, so the texture cannot be
            // read or repainted after this.
            texture.Apply(false, true);
            return texture;
        }

        private static Sprite CreateSprite(Texture2D texture, string spriteName)
        {
            // Covers the whole texture with a centred pivot, so the sprite is positioned by its
            // middle.
            Sprite sprite = Sprite.Create(
                texture,
                new Rect(0f, 0f, texture.width, texture.height),
                new Vector2(0.5f, 0.5f),
                GeneratedSpritePixelsPerUnit);
            sprite.name = spriteName;
            return sprite;
        }

        private static Color32 Hex(int rgb)
        {
            // Splits a 0xRRGGBB value into bytes with full alpha; for example, 0x102030 becomes
            // (16, 32, 48, 255).
            return new Color32((byte)((rgb >> 16) & 0xff), (byte)((rgb >> 8) & 0xff), (byte)(rgb & 0xff), 255);
        }

        private static int ClampIndex(CafeWorldCurrencyKind kind)
        {
            // Negative values map to 0 and anything past the last kind maps to 9, so lookups never
            // index outside the arrays.
            return Mathf.Clamp((int)kind, 0, CurrencyKindCount - 1);
        }

        private static void DestroyObject(Object target)
        {
            // Unity's overloaded comparison also treats an already destroyed object as null here.
            if (target == null)
            {
                return;
            }

            // Destroy is deferred to the end of the frame in play mode; it is not allowed outside
            // play mode, so DestroyImmediate is used there.
            if (Application.isPlaying)
            {
                Object.Destroy(target);
            }
            else
            {
                Object.DestroyImmediate(target);
            }
        }
    }
}
