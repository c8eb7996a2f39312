/*
 * Builds a tree of report keys; each key holds a list of value rows, plus an optional refresher
 * and a visibility test. ReportsKeyWriter rewrites one key's rows in place. Begin resets a cursor,
 * each Text, Money, MoneyPerSecond or Count call overwrites or adds the row at the cursor, and End
 * trims the rows left over. Rows are therefore reused between refreshes instead of being rebuilt.
 * ReportsModifierRow pairs a localization format key with its arguments.
 */
using System;
using System.Collections.Generic;
using InternetCafeIdle.Numbers;

namespace InternetCafeIdle
{
    public sealed class ReportsKey
    {
        private readonly List<ReportsKey> children = new List<ReportsKey>();
        private readonly List<ReportsValue> values = new List<ReportsValue>();
        private readonly Func<bool> visibility;

        internal ReportsKey(string id, string locSegment, ReportsKey parent, Action<ReportsKeyWriter> refresher, Func<bool> visibility = null)
        {
            Id = id;
            LocSegment = locSegment;
            Parent = parent;
            Refresher = refresher;
            this.visibility = visibility;
            NameLocKey = "reports.key." + locSegment;
            // The root, which has no parent, gets an empty Path. Its children get their bare id,
            // and deeper keys join ids with a backslash, so root → "a" → "b" gives "a\b".
            Path = parent == null ? string.Empty : (string.IsNullOrEmpty(parent.Path) ? id : parent.Path + "\\" + id);
            // Each key adds itself to its parent's children when built, so the tree is wired up
            // just by constructing keys.
            parent?.children.Add(this);
        }

        public string Id { get; }
        public string Path { get; }
        public string LocSegment { get; }
        public string NameLocKey { get; }
        public ReportsKey Parent { get; }
        public IReadOnlyList<ReportsKey> Children => children;
        public IReadOnlyList<ReportsValue> Values => values;
        internal Action<ReportsKeyWriter> Refresher { get; }
        internal List<ReportsValue> MutableValues => values;
        /// <summary>
        /// With no test the key is always visible; otherwise the test runs again on every read.
        /// </summary>
        public bool IsVisible => visibility == null || visibility();
    }

    public sealed class ReportsValue
    {
        public string ValueId { get; internal set; }
        public string NameLocKey { get; internal set; }
        public string TooltipLocKey { get; internal set; }
        public ReportsValueType Type { get; internal set; }
        public string TypeLocKey => GetTypeLocKey(Type);
        public string DisplayValue { get; internal set; }

        public static string GetTypeLocKey(ReportsValueType type)
        {
            switch (type)
            {
                case ReportsValueType.DWord: return "reports.type.reg_dword";
                case ReportsValueType.Binary: return "reports.type.reg_binary";
                // Every type other than DWord and Binary, including String, uses the string type
                // key.
                default: return "reports.type.reg_sz";
            }
        }
    }

    public sealed class ReportsKeyWriter
    {
        private ReportsKey key;
        private int index;

        internal void Begin(ReportsKey target)
        {
            key = target;
            index = 0;
        }

        internal void End()
        {
            var values = key?.MutableValues;
            // Rows past the cursor are left over from a longer earlier refresh. Example: if 5 rows
            // were written before and 3 now, rows 3 and 4 are removed. Writes with no key set,
            // outside Begin and End, are ignored.
            if (values != null && index < values.Count) values.RemoveRange(index, values.Count - index);
            key = null;
        }

        public void Text(string valueId, string text)
        {
            var value = text ?? string.Empty;
            // Text equal to the localized "none" placeholder is shown bare; all other text is
            // wrapped by the string format.
            Write(valueId, ReportsValueType.String, string.Equals(value, Loc.Get("reports.data.none"), StringComparison.Ordinal) ? value : Quote(value));
        }

        public void Money(string valueId, BigDouble amount) => Write(valueId, ReportsValueType.String, Quote(BigDoubleFormatter.FormatMoney(amount)));
        public void MoneyPerSecond(string valueId, BigDouble amountPerSecond) => Write(valueId, ReportsValueType.String, Quote(BigDoubleFormatter.FormatMoneyPerSecond(amountPerSecond)));
        private static string Quote(string text) => Loc.Format("reports.format.reg_sz", text);

        public void Count(string valueId, long count)
        {
            // Negative counts show as zero. The value is shown both as 8-digit lowercase hex and
            // as a regional integer, e.g. 255 gives "000000ff".
            var clamped = Math.Max(0L, count);
            Write(valueId, ReportsValueType.DWord,
                Loc.Format("reports.format.dword", clamped.ToString("x8", System.Globalization.CultureInfo.InvariantCulture), RegionalFormat.FormatInteger(clamped)));
        }

        private void Write(string valueId, ReportsValueType type, string display)
        {
            if (key == null || string.IsNullOrEmpty(valueId)) return;
            var values = key.MutableValues;
            ReportsValue value;
            if (index < values.Count) value = values[index];
            else
            {
                value = new ReportsValue();
                values.Add(value);
            }

            // Name and tooltip keys are rebuilt only when a different id lands on this slot, so a
            // refresh in the same order keeps the existing strings.
            if (!string.Equals(value.ValueId, valueId, StringComparison.Ordinal))
            {
                value.ValueId = valueId;
                value.NameLocKey = "reports.value." + key.LocSegment + "." + valueId;
                value.TooltipLocKey = "reports.tooltip." + key.LocSegment + "." + valueId;
            }
            value.Type = type;
            value.DisplayValue = display;
            index++;
        }
    }

    public readonly struct ReportsModifierRow
    {
        private readonly string[] args;

        public ReportsModifierRow(string valueId, string formatKey, params string[] args)
        {
            ValueId = valueId;
            FormatKey = formatKey;
            this.args = args ?? Array.Empty<string>();
        }

        public string ValueId { get; }
        public string FormatKey { get; }
        /// <summary>
        /// A default struct has null args; in that case Args returns an empty list instead of null.
        /// </summary>
        public IReadOnlyList<string> Args => args ?? Array.Empty<string>();
        public string FormatData()
        {
            // With no format key, the first argument is shown as is, or an empty string if there
            // are none. With a key, the key is looked up directly or formatted with the arguments.
            if (string.IsNullOrEmpty(FormatKey)) return args == null || args.Length == 0 ? string.Empty : args[0];
            return args == null || args.Length == 0 ? Loc.Get(FormatKey) : Loc.Format(FormatKey, args);
        }
    }
}
