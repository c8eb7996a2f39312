using System;

namespace InternetCafeIdle
{
    // Shooter98Types.cs declares these enums too; that copy (Centre, the name the callers use) is
    // built, this one is left out.
#if SHOOTER98_GAME_ENUM_COPIES
    public enum Shooter98GameTextAlign { Left, Center, Right }
    public enum Shooter98GameTextSize { Small, Normal, Large }
    /// <summary>
    /// Key is localised; Int and Time read Value; Literal prints Text verbatim.
    /// </summary>
    public enum Shooter98GameTextArgKind { None, Key, Int, Time, Literal }
#endif

    /// <summary>
    /// Text arguments for <see cref="Shooter98GameTextLayer"/>. A key argument is still
    /// localised; `Int`/`Time` carry a number; `Literal` is verbatim text.
    /// </summary>
    public struct Shooter98GameTextArg
    {
        public Shooter98GameTextArgKind Kind;
        public string Text;     // for Key: the key; for Literal: the text
        public int Value;       // for Int: the integer; for Time: elapsed seconds

        public static Shooter98GameTextArg Key(string key)
        {
            return new Shooter98GameTextArg { Kind = Shooter98GameTextArgKind.Key, Text = key };
        }
        public static Shooter98GameTextArg Int(int value)
        {
            return new Shooter98GameTextArg { Kind = Shooter98GameTextArgKind.Int, Value = value };
        }
        public static Shooter98GameTextArg Time(int seconds)
        {
            return new Shooter98GameTextArg { Kind = Shooter98GameTextArgKind.Time, Value = seconds };
        }
        public static Shooter98GameTextArg Literal(string text)
        {
            return new Shooter98GameTextArg { Kind = Shooter98GameTextArgKind.Literal, Text = text };
        }
    }

    public struct Shooter98GameTextItem
    {
        public string Key;      // null for a literal line
        public string Literal;  // a raw line the runtime owns, never a string key
        public Shooter98GameTextArg Arg0, Arg1;
        public int X, Y;
        /// <summary>
        /// Lines is stored as a byte, so a line count above 255 wraps.
        /// </summary>
        public int Width;       // 0 means unbounded
        public byte Lines;
        public Shooter98GameTextAlign Align;
        public Shooter98GameTextSize Size;
        public byte Colour;

        public static int LineHeight(Shooter98GameTextSize size)
        {
            switch (size)
            {
                case Shooter98GameTextSize.Large: return 16;
                case Shooter98GameTextSize.Normal: return 10;
                default: return 8;
            }
        }
    }

    /// <summary>
    /// Cabinet text. Items are drawn top to bottom; <see cref="Version"/> changes whenever a
    /// frame's items differ from the previous frame's.
    /// </summary>
    public sealed class Shooter98GameTextLayer
    {
        /// <summary>
        /// Items past Capacity are dropped silently.
        /// </summary>
        public const int Capacity = 48;
        public readonly Shooter98GameTextItem[] Items = new Shooter98GameTextItem[Capacity];
        public int Count;
        public int Version;
        int previousCount;
        readonly Shooter98GameTextItem[] previous = new Shooter98GameTextItem[Capacity];

        /// <summary>
        /// Call Begin before the frame's Adds and End after. Begin snapshots the last frame's items
        /// so End can compare.
        /// </summary>
        public void Begin() { Array.Copy(Items, previous, Count); previousCount = Count; Count = 0; }
        public void End()
        {
            // A changed count bumps Version at once. Otherwise the items are compared in order, so
            // a reordering also counts as a change.
            if (Count != previousCount) { Version++; return; }
            for (int a = 0; a < Count; a++)
                if (!Same(Items[a], previous[a])) { Version++; return; }
        }

        static bool Same(in Shooter98GameTextItem a, in Shooter98GameTextItem b)
        {
            // The static string.Equals treats two nulls as equal, so literal lines with a null Key
            // compare correctly.
            return string.Equals(a.Key, b.Key)
                && string.Equals(a.Literal, b.Literal)
                && a.X == b.X && a.Y == b.Y && a.Width == b.Width
                && a.Lines == b.Lines && a.Align == b.Align
                && a.Size == b.Size && a.Colour == b.Colour
                && SameArg(a.Arg0, b.Arg0) && SameArg(a.Arg1, b.Arg1);
        }

        static bool SameArg(in Shooter98GameTextArg a, in Shooter98GameTextArg b)
        {
            // Every field is compared whatever the kind, so the factory methods leave unused
            // fields at their defaults.
            return a.Kind == b.Kind && a.Value == b.Value && string.Equals(a.Text, b.Text);
        }

        public void Add(string key, int x, int y, Shooter98GameTextAlign align,
            Shooter98GameTextSize size, byte colour,
            Shooter98GameTextArg arg0 = default, Shooter98GameTextArg arg1 = default,
            int width = 0, int lines = 0)
        {
            if (Count >= Capacity) return;
            // A null key adds nothing. Raw text goes through AddLiteral instead.
            if (key == null) return;
            // The slot still holds an older item, so every field is written.
            ref Shooter98GameTextItem item = ref Items[Count++];
            item.Key = key; item.Literal = null;
            item.Arg0 = arg0; item.Arg1 = arg1;
            item.X = x; item.Y = y; item.Width = width;
            item.Lines = (byte)lines; item.Align = align;
            item.Size = size; item.Colour = colour;
        }

        /// <summary>A raw line the runtime owns end to end — no string key.</summary>
        public void AddLiteral(string text, int x, int y, Shooter98GameTextAlign align,
            Shooter98GameTextSize size, byte colour, int width = 0)
        {
            // Null or empty text adds nothing.
            if (Count >= Capacity || string.IsNullOrEmpty(text)) return;
            ref Shooter98GameTextItem item = ref Items[Count++];
            // The args are cleared so leftovers in the reused slot cannot make Same report a
            // difference.
            item.Key = null; item.Literal = text; item.Arg0 = default; item.Arg1 = default;
            item.X = x; item.Y = y; item.Width = width; item.Lines = 0;
            item.Align = align; item.Size = size; item.Colour = colour;
        }
    }
}
