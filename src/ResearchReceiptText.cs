/*
 * Turns stored research receipt payloads back into localized display text. A payload is a
 * pipe-separated string whose first field is a format tag. "rn1" carries a localization key
 * followed by tokens. "rr1" and "rs1" carry a research id, a choice id and a template, followed by
 * tokens, and the names are resolved through the research definitions. Each token is a
 * "kind:value" pair that FormatToken turns into display text. TryRender returns false when the
 * payload is malformed or a definition cannot be found.
 */
using System;
using System.Globalization;
using InternetCafeIdle.Numbers;

namespace InternetCafeIdle
{
    public static class ResearchReceiptText
    {
        public static bool TryRender(ResearchService research, string payload, out string text)
        {
            text = string.Empty;
            if (string.IsNullOrEmpty(payload))
            {
                return false;
            }

            // A non-empty string always splits into at least one part, so reading parts[0] is in
            // range.
            string[] parts = payload.Split('|');
            if (parts[0] == "rn1")
            {
                // An "rn1" note needs a key in parts[1]. Its tokens start at index 2.
                if (parts.Length < 2 || string.IsNullOrEmpty(parts[1]))
                {
                    return false;
                }

                text = Loc.Format(parts[1], FormatTokens(parts, 2));
                return !string.IsNullOrEmpty(text);
            }

            bool switched = parts[0] == "rs1";
            // Receipts need at least four fields. For example, "rr1|id||tmpl" is a valid receipt
            // with no choice.
            if ((!switched && parts[0] != "rr1") || parts.Length < 4)
            {
                return false;
            }

            string researchId = parts[1];
            string choiceId = parts[2];
            string template = parts[3];
            ResearchDefinition definition = null;
            if (research == null || !research.TryGetResearchDefinition(researchId, out definition) || definition == null)
            {
                return false;
            }

            string researchName = definition.DisplayName;
            string choiceName = string.Empty;
            // An empty choice id means there is no choice. A choice id that is set but unknown
            // fails the whole render.
            if (!string.IsNullOrEmpty(choiceId))
            {
                if (!definition.TryGetChoice(choiceId, out ResearchChoiceDefinition choice) || choice == null)
                {
                    return false;
                }

                choiceName = choice.DisplayName;
            }

            // With an empty or plain template, only the research name is shown and any tokens are
            // ignored.
            if (string.IsNullOrEmpty(template) || template == "research.receipt.line_plain")
            {
                text = Loc.Format("research.receipt.line_plain", researchName);
                return true;
            }

            string effectText = Loc.Format(template, FormatTokens(parts, 4));
            // The effect text goes into one of three wrappers: a switch, a choice pick, or
            // research with no choice.
            text = switched
                ? Loc.Format("research.receipt.line_switch", researchName, choiceName, effectText)
                : !string.IsNullOrEmpty(choiceName)
                    ? Loc.Format("research.receipt.line_choice", researchName, choiceName, effectText)
                    : Loc.Format("research.receipt.line", researchName, effectText);
            return true;
        }

        private static object[] FormatTokens(string[] parts, int start)
        {
            // Max keeps the count at zero when start is past the end. For example, with 2 parts
            // and start 4, the count is 0 and an empty array is returned.
            int count = Math.Max(0, parts.Length - start);
            object[] tokens = new object[count];
            for (int i = 0; i < count; i++)
            {
                tokens[i] = FormatToken(parts[start + i]);
            }

            return tokens;
        }

        public static string FormatToken(string token)
        {
            if (string.IsNullOrEmpty(token))
            {
                return string.Empty;
            }

            int colon = token.IndexOf(':');
            // If there is no colon, or the kind before it is empty (as in ":5"), the token is
            // returned unchanged.
            if (colon <= 0)
            {
                return token;
            }

            string kind = token.Substring(0, colon);
            // Only the first colon splits the token, so raw may itself contain colons.
            string raw = token.Substring(colon + 1);
            switch (kind)
            {
                case "m":
                case "ms":
                    // "m" is formatted as money and "ms" as money per second. If decoding fails,
                    // the raw text is shown.
                    return ResearchReceiptPayload.TryDecodeBig(raw, out BigDouble value)
                        ? kind == "m" ? BigDoubleFormatter.FormatMoney(value) : BigDoubleFormatter.FormatMoneyPerSecond(value)
                        : raw;
                case "d":
                    return ResearchReceiptPayload.TryDecodeBig(raw, out BigDouble data)
                        ? DefragDisplayFormat.FormatDataSize(data)
                        : raw;
                case "x":
                case "p":
                case "s":
                case "h":
                case "n":
                    if (!ResearchReceiptPayload.TryDecodeDouble(raw, out double number))
                    {
                        return raw;
                    }

                    switch (kind)
                    {
                        case "x": return RegionalFormat.FormatNumber(number, "0.##");
                        case "p": return RegionalFormat.FormatRatioAsPercent(number);
                        case "s":
                        case "h": return RegionalFormat.FormatNumber(number, "0.#");
                        // For "n", values of 100 or more use the format "#,##0" and drop decimals,
                        // so 150.3 shows as 150. Smaller values keep one decimal, so 99.5 stays
                        // 99.5.
                        default: return RegionalFormat.FormatNumber(number, number >= 100d ? "#,##0" : "#,##0.#");
                    }
                case "i":
                    return long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out long whole)
                        ? RegionalFormat.FormatInteger(whole, true)
                        : raw;
                case "k":
                    // For "k", raw is a localization key that is looked up here.
                    return string.IsNullOrEmpty(raw) ? string.Empty : Loc.Get(raw);
                case "t":
                    // The hour is clamped to 0..23, so 27 becomes 23. It is then shown as a game
                    // time on a fixed date, so only the time of day matters.
                    return int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int hour)
                        ? RegionalFormat.FormatGameTime(new RuntimeGameTime(2000, 1, 1, Math.Max(0, Math.Min(23, hour)), 0))
                        : raw;
                // Unknown kinds show the value without its prefix.
                default:
                    return raw;
            }
        }
    }
}
