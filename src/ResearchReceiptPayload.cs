/*
 * Encodes research receipts and notes as single separator-delimited strings: a tag, identifying
 * fields and a template key, followed by typed value tokens. The token helpers prefix each value
 * with a short type code and write numbers in invariant culture, so they decode the same under any
 * locale. Every field passes through Clean, so an embedded separator cannot split a field. Big
 * numbers swap the separator for a tilde first, so TryDecodeBig can restore them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using InternetCafeIdle.Numbers;

namespace InternetCafeIdle
{
    /// <summary>
    /// Localizable research receipt fields. User-authored strings stay untranslated; all other values are tokens.
    /// </summary>
    public static class ResearchReceiptPayload
    {
        public const string PurchaseTag = "rr1";
        public const string SwitchTag = "rs1";
        public const string NoteTag = "rn1";
        public const char Separator = '|';

        /// <summary>
        /// The output layout is tag|researchId|choiceId|templateKey, then one more field per token;
        /// a null token list adds nothing.
        /// </summary>
        public static string BuildReceipt(bool isSwitch, string researchId, string choiceId, string templateKey, IReadOnlyList<string> tokens)
        {
            var builder = new StringBuilder(96);
            builder.Append(isSwitch ? SwitchTag : PurchaseTag).Append(Separator);
            builder.Append(Clean(researchId)).Append(Separator);
            builder.Append(Clean(choiceId)).Append(Separator);
            builder.Append(Clean(templateKey));
            AppendTokens(builder, tokens);
            return builder.ToString();
        }

        /// <summary>
        /// For example, BuildNote("tip", Integer(5)) yields "rn1|tip|i:5".
        /// </summary>
        public static string BuildNote(string templateKey, params string[] tokens)
        {
            var builder = new StringBuilder(64);
            builder.Append(NoteTag).Append(Separator).Append(Clean(templateKey));
            AppendTokens(builder, tokens);
            return builder.ToString();
        }

        public static string Money(BigDouble value) { return "m:" + EncodeBig(value); }
        public static string MoneyPerSecond(BigDouble value) { return "ms:" + EncodeBig(value); }
        public static string Multiplier(double value) { return "x:" + EncodeDouble(value); }
        public static string Percent(double ratio) { return "p:" + EncodeDouble(ratio); }
        public static string Seconds(double value) { return "s:" + EncodeDouble(value); }
        public static string Number(double value) { return "n:" + EncodeDouble(value); }
        public static string Integer(long value) { return "i:" + value.ToString(CultureInfo.InvariantCulture); }
        public static string DataSize(BigDouble megabytes) { return "d:" + EncodeBig(megabytes); }
        public static string Key(string locKey) { return "k:" + Clean(locKey); }
        public static string Hours(double value) { return "h:" + EncodeDouble(value); }
        /// <summary>
        /// The hour is clamped to 0..23, so 25 becomes "t:23" and -3 becomes "t:0".
        /// </summary>
        public static string ClockHour(int hour) { return "t:" + Math.Max(0, Math.Min(23, hour)).ToString(CultureInfo.InvariantCulture); }

        public static bool TryDecodeBig(string text, out BigDouble value)
        {
            // Null text is treated as empty, and tildes are turned back into separators to undo
            // EncodeBig.
            return BigDouble.TryParseSaveString((text ?? string.Empty).Replace('~', Separator), out value);
        }

        public static bool TryDecodeDouble(string text, out double value)
        {
            // Parses with the same invariant culture that EncodeDouble writes with.
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        private static string EncodeBig(BigDouble value)
        {
            // Without this swap, Clean would turn any separator in the save string into a slash
            // that TryDecodeBig could not reverse.
            return value.ToSaveString().Replace(Separator, '~');
        }

        private static string EncodeDouble(double value)
        {
            // NaN and infinity become zero, and "R" keeps enough digits to round-trip the value.
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                value = 0d;
            }
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        private static void AppendTokens(StringBuilder builder, IReadOnlyList<string> tokens)
        {
            for (int i = 0; tokens != null && i < tokens.Count; i++)
            {
                builder.Append(Separator).Append(Clean(tokens[i]));
            }
        }

        private static string Clean(string value)
        {
            // Separators become slashes, so a field read back can differ from what was passed in.
            return string.IsNullOrEmpty(value) ? string.Empty : value.Replace(Separator, '/');
        }
    }
}
