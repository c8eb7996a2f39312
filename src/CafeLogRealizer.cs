/*
 * Turns a message definition, a variant ID, a language code and a list of typed arguments into
 * display text, and reports failures as structured errors instead of exceptions. Realize finds the
 * variant by ordinal ID and resolves its template for the language. It then scans the template and
 * replaces each {n} token with the nth argument, formatted by ResolveArgument. Any error makes the
 * result unsuccessful with empty text, but the result still names the definition and variant for
 * diagnosis. The descriptor overload first finds the definition in a catalog, and TryRealize
 * reduces the result to the text plus the first error's detail.
 */
using System;
using System.Globalization;
using System.Text;
using InternetCafeIdle.Numbers;

namespace InternetCafeIdle
{
    /// <summary>
    /// One realization failure. Token is the offending text and CharacterIndex is its position in
    /// the template, or -1 when the failure has no position. A null token or detail becomes an
    /// empty string.
    /// </summary>
    public sealed class CafeLogRealizationError
    {
        public CafeLogRealizationErrorKind Kind { get; }
        public string Token { get; }
        public int CharacterIndex { get; }
        public string Detail { get; }

        public CafeLogRealizationError(
            CafeLogRealizationErrorKind kind,
            string token,
            int characterIndex,
            string detail)
        {
            Kind = kind;
            Token = token ?? string.Empty;
            CharacterIndex = characterIndex;
            Detail = detail ?? string.Empty;
        }
    }

    /// <summary>
    /// Outcome of one realization. On failure Text is empty, while DefinitionId and VariantId still
    /// name what was attempted, where known.
    /// </summary>
    public sealed class CafeLogRealizationResult
    {
        private readonly CafeLogRealizationError[] errors;
        public bool Success { get; }
        public string Text { get; }
        public string DefinitionId { get; }
        public string VariantId { get; }
        public System.Collections.Generic.IReadOnlyList<CafeLogRealizationError> Errors => errors;

        public CafeLogRealizationResult(
            bool success,
            string text,
            string definitionId,
            string variantId,
            System.Collections.Generic.IReadOnlyList<CafeLogRealizationError> errors)
        {
            Success = success;
            Text = text ?? string.Empty;
            DefinitionId = definitionId ?? string.Empty;
            VariantId = variantId ?? string.Empty;
            // Copying into a private array keeps the result fixed if the caller goes on adding to
            // the list it passed in. Realize passes its working list here.
            this.errors = Copy(errors);
        }

        private static CafeLogRealizationError[] Copy(System.Collections.Generic.IReadOnlyList<CafeLogRealizationError> values)
        {
            if (values == null || values.Count == 0)
            {
                return Array.Empty<CafeLogRealizationError>();
            }

            var copy = new CafeLogRealizationError[values.Count];
            for (var i = 0; i < values.Count; i++)
            {
                copy[i] = values[i];
            }

            return copy;
        }
    }

    /// <summary>
    /// Deterministically resolves a semantic catalog with typed indexed arguments only.
    /// It never evaluates expressions or resolves names from an argument value.
    /// </summary>
    public static class CafeLogRealizer
    {
        /// <summary>
        /// Labels are matched to component types by position: entry i belongs to the i-th type in
        /// PcComponentRules.RequiredComponentTypes, and CafeLogLocalizedText picks the string for
        /// the language. Reordering this table or that list changes which label a component gets.
        /// </summary>
        private static readonly CafeLogLocalizedText[] ComponentLabels =
        {
            new CafeLogLocalizedText(new[] { "processor", "Prozessor", "procesador", "procesador", "processeur", "processore", "プロセッサ", "프로세서", "procesor", "processador", "processador", "процессор", "處理器", "处理器", "islemci" }),
            new CafeLogLocalizedText(new[] { "system board", "Systemplatine", "placa base", "placa base", "carte mere", "scheda madre", "システムボード", "시스템 보드", "plyta glowna", "placa-mae", "placa principal", "системная плата", "主機板", "主板", "anakart" }),
            new CafeLogLocalizedText(new[] { "display adapter", "Grafikadapter", "adaptador de pantalla", "adaptador de pantalla", "adaptateur graphique", "scheda video", "ディスプレイアダプタ", "디스플레이 어댑터", "karta graficzna", "adaptador de video", "adaptador de video", "видеоадаптер", "顯示卡", "显示适配器", "goruntu karti" }),
            new CafeLogLocalizedText(new[] { "memory", "Arbeitsspeicher", "memoria", "memoria", "memoire", "memoria", "メモリ", "메모리", "pamiec", "memoria", "memoria", "память", "記憶體", "内存", "bellek" }),
            new CafeLogLocalizedText(new[] { "disk drive", "Laufwerk", "unidad de disco", "unidad de disco", "lecteur de disque", "unita disco", "ディスクドライブ", "디스크 드라이브", "naped dyskowy", "unidade de disco", "unidade de disco", "дисковод", "磁碟機", "磁盘驱动器", "disk surucusu" }),
            new CafeLogLocalizedText(new[] { "computer case", "PC-Gehauese", "gabinete", "caja", "boitier", "case", "PCケース", "컴퓨터 케이스", "obudowa komputera", "gabinete", "caixa do computador", "корпус", "電腦機殼", "电脑机箱", "kasa" }),
            new CafeLogLocalizedText(new[] { "monitor", "Monitor", "monitor", "monitor", "moniteur", "monitor", "モニター", "모니터", "monitor", "monitor", "monitor", "монитор", "螢幕", "显示器", "monitor" }),
            new CafeLogLocalizedText(new[] { "audio device", "Audiogeraet", "dispositivo de audio", "dispositivo de audio", "peripherique audio", "dispositivo audio", "オーディオデバイス", "오디오 장치", "urzadzenie audio", "dispositivo de audio", "dispositivo de audio", "аудиоустройство", "音效裝置", "音频设备", "ses aygiti" }),
            new CafeLogLocalizedText(new[] { "keyboard", "Tastatur", "teclado", "teclado", "clavier", "tastiera", "キーボード", "키보드", "klawiatura", "teclado", "teclado", "клавиатура", "鍵盤", "键盘", "klavye" }),
            new CafeLogLocalizedText(new[] { "mouse", "Maus", "mouse", "raton", "souris", "mouse", "マウス", "마우스", "mysz", "mouse", "rato", "мышь", "滑鼠", "鼠标", "fare" })
        };

        public static CafeLogRealizationResult Realize(
            CafeLogMessageDefinition definition,
            string variantId,
            string languageCode,
            System.Collections.Generic.IReadOnlyList<CafeLogArgumentValue> arguments)
        {
            var errors = new System.Collections.Generic.List<CafeLogRealizationError>();
            // Each early failure returns at once with a single error, and no later step runs.
            if (definition == null)
            {
                errors.Add(new CafeLogRealizationError(
                    CafeLogRealizationErrorKind.MissingDefinition, string.Empty, -1,
                    "message definition is null"));
                return Failure(string.Empty, variantId, errors);
            }

            var variant = FindVariant(definition, variantId);
            if (variant == null)
            {
                errors.Add(new CafeLogRealizationError(
                    CafeLogRealizationErrorKind.MissingVariant, variantId, -1,
                    "semantic variant ID was not found in the typed catalog"));
                return Failure(definition.Id, variantId, errors);
            }

            // A keyed variant whose key resolves to null or empty is reported as missing. A
            // non-keyed variant with an empty template goes on and realizes to empty text with
            // Success true.
            var template = variant.Resolve(languageCode);
            if (variant.IsKeyed && string.IsNullOrEmpty(template))
            {
                errors.Add(new CafeLogRealizationError(
                    CafeLogRealizationErrorKind.MissingVariant, variant.VariantId, -1,
                    "localization key did not resolve: " + variant.LocKey));
                return Failure(definition.Id, variant.VariantId, errors);
            }

            // ResolveIndexedTokens stops at the first bad token, so it records at most one token
            // error.
            var text = ResolveIndexedTokens(template, languageCode, arguments, errors);
            // The scan rejects any literal brace in the template, so a brace left here can only
            // come from argument text, such as a label containing '{'. Such output fails as
            // UnresolvedToken, with the whole text as the token. This check is skipped when a
            // token error already exists.
            if (errors.Count == 0 && ContainsBrace(text))
            {
                errors.Add(new CafeLogRealizationError(
                    CafeLogRealizationErrorKind.UnresolvedToken, text, -1,
                    "realized text still contains a token"));
            }

            if (errors.Count != 0)
            {
                return Failure(definition.Id, variant.VariantId, errors);
            }

            // The error list is empty here and is copied into an empty array, so a successful
            // result has zero errors.
            return new CafeLogRealizationResult(
                true, text, definition.Id, variant.VariantId, errors);
        }

        public static CafeLogRealizationResult Realize(
            CafeLogMessageDescriptor descriptor,
            System.Collections.Generic.IReadOnlyList<CafeLogMessageDefinition> catalog,
            string languageCode)
        {
            if (descriptor == null)
            {
                // A null descriptor fails before the catalog is searched. A definition ID that is
                // not in the catalog reaches the other overload as null and is reported as a null
                // definition.
                return Failure(string.Empty, string.Empty, new[]
                {
                    new CafeLogRealizationError(
                        CafeLogRealizationErrorKind.MissingDefinition, string.Empty, -1,
                        "message descriptor is null")
                });
            }

            return Realize(
                FindDefinition(catalog, descriptor.DefinitionId),
                descriptor.VariantId,
                languageCode,
                descriptor.Arguments);
        }

        public static bool TryRealize(
            CafeLogMessageDefinition definition,
            string variantId,
            string languageCode,
            System.Collections.Generic.IReadOnlyList<CafeLogArgumentValue> arguments,
            out string text,
            out string error)
        {
            var result = Realize(definition, variantId, languageCode, arguments);
            text = result.Text;
            // Only the first error's detail is exposed, and text is empty whenever the call
            // returns false.
            error = result.Success
                ? string.Empty
                : result.Errors.Count > 0 ? result.Errors[0].Detail : "realization failed";
            return result.Success;
        }

        public static CafeLogMessageDefinition FindDefinition(
            System.Collections.Generic.IReadOnlyList<CafeLogMessageDefinition> catalog,
            string definitionId)
        {
            // Returns the first definition whose Id equals definitionId by ordinal, case-sensitive
            // comparison. A null catalog or no match gives null, and null entries are skipped.
            for (var i = 0; catalog != null && i < catalog.Count; i++)
            {
                var candidate = catalog[i];
                if (candidate != null
                    && string.Equals(candidate.Id, definitionId, StringComparison.Ordinal))
                {
                    return candidate;
                }
            }

            return null;
        }

        public static CafeLogLocalizedVariant FindVariant(
            CafeLogMessageDefinition definition,
            string variantId)
        {
            // Same first-match ordinal search over the definition's variants; a null definition
            // gives null.
            for (var i = 0; definition != null && i < definition.Variants.Count; i++)
            {
                var candidate = definition.Variants[i];
                if (candidate != null
                    && string.Equals(candidate.VariantId, variantId, StringComparison.Ordinal))
                {
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// Converts one indexed typed argument to text with deterministic regional formatting.
        /// Person, PC, source, and machine names are data identities, never display expressions.
        /// </summary>
        public static string ResolveArgument(CafeLogArgumentValue argument, string languageCode)
        {
            // The culture is worked out before the switch, even for kinds that do not format
            // numbers.
            var culture = ResolveCulture(languageCode);
            switch (argument.Kind)
            {
                case CafeLogArgumentKind.Component:
                    return ResolveComponent(argument, languageCode);
                case CafeLogArgumentKind.Activity:
                    // Activity arguments keep the enum in IntValue. If CafeLogActivities has no
                    // activity for it, the stored StringValue is shown instead.
                    var activity = CafeLogActivities.Get((CafeLogActivity)argument.IntValue);
                    return activity != null
                        ? activity.ResolveDisplayName(languageCode)
                        : argument.StringValue;
                case CafeLogArgumentKind.CustomerCount:
                case CafeLogArgumentKind.Seconds:
                    return RegionalFormat.FormatInteger(argument.IntValue, true, culture);
                case CafeLogArgumentKind.Time:
                    // Runtime seconds can exceed Int32 after a very long session; keep
                    // the dedicated 64-bit typed value rather than truncating it.
                    return RegionalFormat.FormatNumber(argument.NumberValue, "0.##", culture);
                case CafeLogArgumentKind.Money:
                    return BigDoubleFormatter.FormatMoney(argument.MoneyValue, culture);
                case CafeLogArgumentKind.PcLabel:
                case CafeLogArgumentKind.SpeakerName:
                case CafeLogArgumentKind.TextLabel:
                    return argument.StringValue ?? string.Empty;
                case CafeLogArgumentKind.LicenceTitle:
                    // Licence titles are looked up through CafeLogUiText by the value held in
                    // StringValue, not shown raw.
                    return CafeLogUiText.LicenceTitleName(languageCode, argument.StringValue);
                default:
                    // Unknown kinds fall back to the raw string, as the label kinds do.
                    return argument.StringValue ?? string.Empty;
            }
        }

        /// <summary>
        /// Copies template characters to the output and replaces each brace-delimited token with a
        /// resolved argument. A token is read only as a non-negative decimal index after trimming,
        /// so '{ 1 }' means argument 1, while '{name}', '{-1}' and '{}' are errors. For example,
        /// 'Seats: {0}' with a CustomerCount argument of 3 emits 'Seats: ' and then
        /// RegionalFormat.FormatInteger(3, true, culture). The first problem adds one error and
        /// returns empty text, and there is no escape for a literal brace.
        /// </summary>
        private static string ResolveIndexedTokens(
            string template,
            string languageCode,
            System.Collections.Generic.IReadOnlyList<CafeLogArgumentValue> arguments,
            System.Collections.Generic.List<CafeLogRealizationError> errors)
        {
            var source = template ?? string.Empty;
            if (source.Length == 0)
            {
                return string.Empty;
            }

            var builder = new StringBuilder(source.Length + 16);
            var index = 0;
            while (index < source.Length)
            {
                var current = source[index];
                if (current == '{')
                {
                    // The first '}' after the opening brace ends the token, so '{0{1}' yields the
                    // token '0{1', which then fails syntax parsing.
                    var close = source.IndexOf('}', index + 1);
                    if (close < 0)
                    {
                        // The error token is the rest of the template from the unclosed brace, and
                        // its index is the brace position.
                        errors.Add(new CafeLogRealizationError(
                            CafeLogRealizationErrorKind.MalformedToken,
                            source.Substring(index), index,
                            "indexed token is not closed"));
                        return string.Empty;
                    }

                    var rawToken = source.Substring(index + 1, close - index - 1).Trim();
                    int argumentIndex;
                    if (!TryParseIndex(rawToken, out argumentIndex))
                    {
                        errors.Add(new CafeLogRealizationError(
                            rawToken.Length == 0
                                ? CafeLogRealizationErrorKind.EmptyToken
                                : CafeLogRealizationErrorKind.InvalidTokenSyntax,
                            rawToken, index,
                            "only indexed typed arguments such as {0} are allowed"));
                        return string.Empty;
                    }

                    // An index past the end of the list, or any index when the list is null, is
                    // reported as MissingArgument at the brace position.
                    if (arguments == null || argumentIndex < 0 || argumentIndex >= arguments.Count)
                    {
                        errors.Add(new CafeLogRealizationError(
                            CafeLogRealizationErrorKind.MissingArgument, rawToken, index,
                            "indexed argument was not supplied"));
                        return string.Empty;
                    }

                    builder.Append(ResolveArgument(arguments[argumentIndex], languageCode));
                    // Scanning resumes after the closing brace, so argument text is never scanned
                    // for tokens itself. Braces inside it are caught later by ContainsBrace.
                    index = close + 1;
                    continue;
                }

                // A '}' reached outside a token has no matching opening brace and fails at once.
                if (current == '}')
                {
                    errors.Add(new CafeLogRealizationError(
                        CafeLogRealizationErrorKind.MalformedToken, "}", index,
                        "closing brace has no indexed opening token"));
                    return string.Empty;
                }

                builder.Append(current);
                index++;
            }

            return builder.ToString();
        }

        /// <summary>
        /// Accepts only the ASCII digits 0 to 9, so signs, inner spaces and other digit scripts are
        /// rejected. Leading zeros are allowed, so '007' is index 7.
        /// </summary>
        private static bool TryParseIndex(string token, out int index)
        {
            index = 0;
            if (string.IsNullOrEmpty(token))
            {
                return false;
            }

            for (var i = 0; i < token.Length; i++)
            {
                var character = token[i];
                if (character < '0' || character > '9')
                {
                    return false;
                }
                // Overflow guard: a digit is appended only while index*10+digit stays within
                // int.MaxValue. For '2147483647' the last step has index 214748364 and a bound of
                // (2147483647-7)/10 = 214748364, so it passes. For '2147483648' the bound is
                // 214748363, so parsing fails.
                if (index > (int.MaxValue - (character - '0')) / 10)
                {
                    return false;
                }
                index = (index * 10) + (character - '0');
            }

            return true;
        }

        private static string ResolveComponent(CafeLogArgumentValue argument, string languageCode)
        {
            // The component type is held in IntValue and is mapped to a label by its position in
            // the required component list.
            var type = (PcComponentType)argument.IntValue;
            var order = PcComponentRules.RequiredComponentTypes;
            for (var i = 0; i < order.Count; i++)
            {
                if (order[i] == type && i < ComponentLabels.Length)
                {
                    return ComponentLabels[i].Resolve(languageCode);
                }
            }

            // When no label fits, the stored StringValue is used. Only a null StringValue falls
            // back to the enum name, so an empty string yields empty text.
            return argument.StringValue ?? type.ToString();
        }

        private static CultureInfo ResolveCulture(string languageCode)
        {
            // Codes are trimmed and lower-cased first, so ' PT-BR ' maps like 'pt-br'. Blank input
            // and every code not listed, including plain 'es' and 'zh', fall to en-US.
            var code = string.IsNullOrWhiteSpace(languageCode)
                ? "en"
                : languageCode.Trim().ToLowerInvariant();
            string name;
            switch (code)
            {
                case "de": name = "de-DE"; break;
                case "es-419": name = "es-MX"; break;
                case "es-es": name = "es-ES"; break;
                case "fr": name = "fr-FR"; break;
                case "it": name = "it-IT"; break;
                case "ja": name = "ja-JP"; break;
                case "ko": name = "ko-KR"; break;
                case "pl": name = "pl-PL"; break;
                case "pt-br": name = "pt-BR"; break;
                case "pt-pt": name = "pt-PT"; break;
                case "ru": name = "ru-RU"; break;
                case "sc": name = "zh-CN"; break;
                case "tc": name = "zh-TW"; break;
                case "tr": name = "tr-TR"; break;
                default: name = "en-US"; break;
            }

            // GetCultureInfo throws CultureNotFoundException when the runtime lacks data for the
            // name, for example under invariant globalization. That case falls back to en-US.
            try
            {
                return CultureInfo.GetCultureInfo(name);
            }
            catch (CultureNotFoundException)
            {
                return CultureInfo.GetCultureInfo("en-US");
            }
        }

        private static bool ContainsBrace(string text)
        {
            return !string.IsNullOrEmpty(text)
                && (text.IndexOf('{') >= 0 || text.IndexOf('}') >= 0);
        }

        /// <summary>
        /// Every failure carries empty text along with the IDs passed in.
        /// </summary>
        private static CafeLogRealizationResult Failure(
            string definitionId,
            string variantId,
            System.Collections.Generic.IReadOnlyList<CafeLogRealizationError> errors)
        {
            return new CafeLogRealizationResult(false, string.Empty, definitionId, variantId, errors);
        }
    }
}
