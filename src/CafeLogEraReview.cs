/*
 * Screens log text for wording that does not fit the game's era: production or meta phrases,
 * modern terms, emoji, and a small set of chat shorthands that pass only in reviewed pairs of
 * activity and intent. CafeLogEraRules.Review lowercases the text and runs each word list through
 * a phrase search that respects word boundaries. It then checks each shorthand found against its
 * CafeLogEraReviewedException for the caller's CafeLogEraContext, and scans the raw text for emoji
 * code points. Each hit becomes a CafeLogEraFinding, and CafeLogEraReview wraps the list with a
 * HasViolations flag computed once. The static lists are fixed when the type loads and are exposed
 * read-only.
 */
using System;
using System.Collections.Generic;

namespace InternetCafeIdle
{
    /// <summary>
    /// Kinds of finding that Review emits. ReviewedException is the only kind Review creates with
    /// IsViolation false; every other kind is created as a violation.
    /// </summary>
    public enum CafeLogEraFindingKind
    {
        ModernTerm,
        ProductionMeta,
        Emoji,
        UnapprovedShorthand,
        ReviewedException
    }

    /// <summary>
    /// Describes where a line of text will be used, so shorthand exceptions can be matched against
    /// its activity and intent. Because this is a struct, default(CafeLogEraContext) skips the
    /// constructor: SourceId is null and AllowReviewedExceptions is false, so every shorthand found
    /// under such a context is reported as unapproved.
    /// </summary>
    public readonly struct CafeLogEraContext
    {
        public CafeLogEraContext(CafeLogChannel channel, CafeLogIntent intent, CafeLogActivity activity, CafeLogEventType trigger = CafeLogEventType.None, string sourceId = null, bool allowReviewedExceptions = true)
        {
            Channel = channel;
            Intent = intent;
            Activity = activity;
            Trigger = trigger;
            // A null source id becomes empty here, and findings normalise it again, so even a
            // default context yields empty rather than null source ids.
            SourceId = sourceId ?? string.Empty;
            AllowReviewedExceptions = allowReviewedExceptions;
        }

        public CafeLogChannel Channel { get; }
        public CafeLogIntent Intent { get; }
        public CafeLogActivity Activity { get; }
        public CafeLogEventType Trigger { get; }
        public string SourceId { get; }
        public bool AllowReviewedExceptions { get; }

        /// <summary>
        /// A null definition falls back to the Customer channel, the Observation intent and no
        /// trigger. An explicit sourceId takes precedence over the definition's Id.
        /// </summary>
        public static CafeLogEraContext FromDefinition(CafeLogMessageDefinition definition, CafeLogActivity activity = CafeLogActivity.None, string sourceId = null)
        {
            if (definition == null)
            {
                return new CafeLogEraContext(CafeLogChannel.Customer, CafeLogIntent.Observation, activity, CafeLogEventType.None, sourceId);
            }

            return new CafeLogEraContext(definition.Channel, definition.Intent, activity, definition.Trigger, sourceId ?? definition.Id);
        }
    }

    /// <summary>
    /// One matched token with its kind, its reason and whether it counts as a violation. Token,
    /// Reason and SourceId are never null, because null inputs are stored as empty strings.
    /// </summary>
    public sealed class CafeLogEraFinding
    {
        public CafeLogEraFinding(CafeLogEraFindingKind kind, string token, string reason, bool isViolation, string sourceId)
        {
            Kind = kind;
            Token = token ?? string.Empty;
            Reason = reason ?? string.Empty;
            IsViolation = isViolation;
            SourceId = sourceId ?? string.Empty;
        }

        public CafeLogEraFindingKind Kind { get; }
        public string Token { get; }
        public string Reason { get; }
        public bool IsViolation { get; }
        public string SourceId { get; }
    }

    /// <summary>
    /// Result of one Review call. HasViolations is fixed at construction: it becomes true at the
    /// first non-null finding with IsViolation set, and it is false for a null or empty array.
    /// </summary>
    public sealed class CafeLogEraReview
    {
        private readonly CafeLogEraFinding[] findings;

        public CafeLogEraReview(CafeLogEraFinding[] findings)
        {
            this.findings = findings ?? Array.Empty<CafeLogEraFinding>();
            for (int i = 0; i < this.findings.Length; i++)
            {
                if (this.findings[i] != null && this.findings[i].IsViolation)
                {
                    HasViolations = true;
                    break;
                }
            }
        }

        public bool HasViolations { get; }
        /// <summary>
        /// The stored array is exposed as it is, so any null elements in an array the caller
        /// supplied stay in Findings.
        /// </summary>
        public IReadOnlyList<CafeLogEraFinding> Findings => findings;
    }

    /// <summary>
    /// A shorthand token that is accepted only in certain activities, given as a flag set, and only
    /// for the listed intents. The intents array is cloned, so later changes to the caller's array
    /// do not alter the rule.
    /// </summary>
    public sealed class CafeLogEraReviewedException
    {
        private readonly CafeLogIntent[] intents;

        public CafeLogEraReviewedException(string token, CafeLogActivity activities, string reviewId, params CafeLogIntent[] intents)
        {
            Token = token ?? string.Empty;
            Activities = activities;
            ReviewId = reviewId ?? string.Empty;
            this.intents = intents != null ? (CafeLogIntent[])intents.Clone() : Array.Empty<CafeLogIntent>();
        }

        public string Token { get; }
        public CafeLogActivity Activities { get; }
        public IReadOnlyList<CafeLogIntent> Intents => intents;
        public string ReviewId { get; }

        /// <summary>
        /// A match needs both an activity overlap and an intent match. An Activities value of Any
        /// accepts every context activity. Otherwise a context activity of None or Any is rejected,
        /// as is one that shares no flag. Example: the brb rule (ChatRoom | Email) against a
        /// LanShooter context ANDs to None and fails. An empty intents list never matches.
        /// </summary>
        public bool Matches(CafeLogEraContext context)
        {
            if (Activities != CafeLogActivity.Any &&
                (context.Activity == CafeLogActivity.None ||
                 context.Activity == CafeLogActivity.Any ||
                 (Activities & context.Activity) == CafeLogActivity.None))
            {
                return false;
            }

            for (int i = 0; i < intents.Length; i++)
            {
                if (intents[i] == context.Intent)
                {
                    return true;
                }
            }

            return false;
        }
    }

    public static class CafeLogEraRules
    {
        /// <summary>
        /// Each entry is matched as a whole phrase against the lowercased text, with letters or
        /// digits on either side blocking the match.
        /// </summary>
        private static readonly string[] ProductionMetaTokens =
        {
            "internetcafe98", "internet cafe 98", "wishlist", "this game", "developer"
        };

        /// <summary>
        /// Overlapping entries are reported separately. Text containing "app store" also matches
        /// "app", because the space after it counts as a boundary, and "push notification" also
        /// matches "notification".
        /// </summary>
        private static readonly string[] ModernTokens =
        {
            "smartphone", "smartphones", "selfie", "social media", "streaming", "streamer",
            "hashtag", "wi-fi", "wifi", "app store", "app", "meme", "viral", "notification",
            "push notification", "cloud sync", "follow me", "like and subscribe", "influencer",
            "online shopping", "video call", "qr code"
        };

        /// <summary>
        /// Each shorthand token is paired with the activity flags and intents where it is accepted.
        /// The third argument is the review id, which becomes the finding's reason when the use is
        /// allowed.
        /// </summary>
        private static readonly CafeLogEraReviewedException[] ReviewedExceptions =
        {
            new CafeLogEraReviewedException("lol", CafeLogActivity.ChatRoom | CafeLogActivity.Email | CafeLogActivity.WebBrowsing,
                "era.chat.lol", CafeLogIntent.Reply, CafeLogIntent.ActivityReaction, CafeLogIntent.Praise, CafeLogIntent.Observation),
            new CafeLogEraReviewedException("brb", CafeLogActivity.ChatRoom | CafeLogActivity.Email,
                "era.chat.brb", CafeLogIntent.Reply, CafeLogIntent.Callback, CafeLogIntent.Farewell),
            new CafeLogEraReviewedException("afk", CafeLogActivity.LanShooter | CafeLogActivity.Strategy | CafeLogActivity.Racing | CafeLogActivity.ChatRoom,
                "era.chat.afk", CafeLogIntent.Reply, CafeLogIntent.Callback, CafeLogIntent.Observation),
            new CafeLogEraReviewedException("gg", CafeLogActivity.LanShooter | CafeLogActivity.Strategy | CafeLogActivity.Racing,
                "era.lan.gg", CafeLogIntent.ActivityReaction, CafeLogIntent.Farewell, CafeLogIntent.Reply, CafeLogIntent.Praise),
            new CafeLogEraReviewedException("thx", CafeLogActivity.ChatRoom | CafeLogActivity.Email | CafeLogActivity.WebBrowsing,
                "era.chat.thx", CafeLogIntent.Reply, CafeLogIntent.Praise, CafeLogIntent.Farewell),
            new CafeLogEraReviewedException("pls", CafeLogActivity.ChatRoom | CafeLogActivity.Email | CafeLogActivity.WebBrowsing,
                "era.chat.pls", CafeLogIntent.Reply, CafeLogIntent.Question, CafeLogIntent.Advice)
        };

        public static IReadOnlyList<string> ProductionMeta => ProductionMetaTokens;
        public static IReadOnlyList<string> ModernTerms => ModernTokens;
        public static IReadOnlyList<CafeLogEraReviewedException> ReviewedExceptionsList => ReviewedExceptions;

        /// <summary>
        /// Checks run in a fixed order, so findings list production meta first, then modern terms,
        /// then shorthands, then at most one emoji finding. Each token is reported once, however
        /// often it appears. Null text is treated as empty and yields a review with no findings.
        /// </summary>
        public static CafeLogEraReview Review(string text, CafeLogEraContext context)
        {
            List<CafeLogEraFinding> findings = new List<CafeLogEraFinding>();
            string value = text ?? string.Empty;
            // The word lists are all lowercase, so the text is lowered once here rather than per
            // token.
            string lower = value.ToLowerInvariant();

            for (int i = 0; i < ProductionMetaTokens.Length; i++)
            {
                string token = ProductionMetaTokens[i];
                if (ContainsPhrase(lower, token))
                {
                    findings.Add(new CafeLogEraFinding(CafeLogEraFindingKind.ProductionMeta, token,
                        "production metadata is not customer-era copy", true, context.SourceId));
                }
            }

            for (int i = 0; i < ModernTokens.Length; i++)
            {
                string token = ModernTokens[i];
                if (ContainsPhrase(lower, token))
                {
                    findings.Add(new CafeLogEraFinding(CafeLogEraFindingKind.ModernTerm, token,
                        "modern term is outside the 1998 voice", true, context.SourceId));
                }
            }

            // Every shorthand found is recorded, allowed or not. An allowed hit carries the review
            // id as its reason and is not a violation, so it appears in Findings without setting
            // HasViolations.
            for (int i = 0; i < ReviewedExceptions.Length; i++)
            {
                CafeLogEraReviewedException exception = ReviewedExceptions[i];
                if (!ContainsWord(lower, exception.Token))
                {
                    continue;
                }

                // When AllowReviewedExceptions is false, every shorthand found becomes an
                // UnapprovedShorthand violation. Example: "gg" in a Racing context with the Praise
                // intent is allowed, while the same text with the Question intent is not.
                bool allowed = context.AllowReviewedExceptions && exception.Matches(context);
                findings.Add(new CafeLogEraFinding(
                    allowed ? CafeLogEraFindingKind.ReviewedException : CafeLogEraFindingKind.UnapprovedShorthand,
                    exception.Token,
                    allowed ? exception.ReviewId : "1998 shorthand is only allowed in its reviewed activity and intent",
                    !allowed,
                    context.SourceId));
            }

            // Emoji are searched for in the original text rather than in the lowercased copy. Only
            // one Emoji finding is added, however many emoji the text holds.
            if (ContainsEmoji(value))
            {
                findings.Add(new CafeLogEraFinding(CafeLogEraFindingKind.Emoji, "emoji",
                    "emoji is not part of the typed 1998 corpus", true, context.SourceId));
            }

            return new CafeLogEraReview(findings.ToArray());
        }

        /// <summary>
        /// Checks a single term, not running text. The trimmed term must equal a shorthand token,
        /// ignoring case, so " LOL " matches "lol" but "lol!" does not. Any term that is not a
        /// reviewed shorthand returns false, plain words included, and blank input returns false
        /// too.
        /// </summary>
        public static bool IsAllowed1998Term(string term, CafeLogEraContext context)
        {
            if (string.IsNullOrWhiteSpace(term))
            {
                return false;
            }

            string lower = term.Trim().ToLowerInvariant();
            for (int i = 0; i < ReviewedExceptions.Length; i++)
            {
                if (string.Equals(ReviewedExceptions[i].Token, lower, StringComparison.OrdinalIgnoreCase))
                {
                    return context.AllowReviewedExceptions && ReviewedExceptions[i].Matches(context);
                }
            }

            return false;
        }

        /// <summary>
        /// Uses the same boundary-aware search as the first pass of Review and stops at the first
        /// hit. Null text returns false.
        /// </summary>
        public static bool IsProductionMeta(string text)
        {
            string lower = (text ?? string.Empty).ToLowerInvariant();
            for (int i = 0; i < ProductionMetaTokens.Length; i++)
            {
                if (ContainsPhrase(lower, ProductionMetaTokens[i]))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Uses the same search as the modern-term pass of Review and stops at the first hit. Null
        /// text returns false.
        /// </summary>
        public static bool ContainsModernTerm(string text)
        {
            string lower = (text ?? string.Empty).ToLowerInvariant();
            for (int i = 0; i < ModernTokens.Length; i++)
            {
                if (ContainsPhrase(lower, ModernTokens[i]))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Finds the phrase only where no letter or digit touches it on either side; spaces,
        /// punctuation and the ends of the string all count as boundaries. After a hit with a bad
        /// boundary, the search resumes past the whole phrase. Example: in "apps app", the "app" at
        /// 0 is followed by "s" and rejected; the search restarts at 3, finds "app" at 5 with a
        /// space before it and the string end after it, and returns true. An empty value or phrase
        /// returns false.
        /// </summary>
        private static bool ContainsPhrase(string value, string phrase)
        {
            if (string.IsNullOrEmpty(value) || string.IsNullOrEmpty(phrase))
            {
                return false;
            }

            int index = 0;
            while (index < value.Length)
            {
                index = value.IndexOf(phrase, index, StringComparison.OrdinalIgnoreCase);
                if (index < 0)
                {
                    return false;
                }

                bool beforeBoundary = index == 0 || !char.IsLetterOrDigit(value[index - 1]);
                int end = index + phrase.Length;
                bool afterBoundary = end >= value.Length || !char.IsLetterOrDigit(value[end]);
                if (beforeBoundary && afterBoundary)
                {
                    return true;
                }

                index = index + phrase.Length;
            }

            return false;
        }

        /// <summary>
        /// Shorthand tokens use the same boundary rule as phrases, so "lol" matches in "lol, ok"
        /// but not inside "lollipop".
        /// </summary>
        private static bool ContainsWord(string value, string word)
        {
            return ContainsPhrase(value, word);
        }

        /// <summary>
        /// Walks the UTF-16 text, joins each valid surrogate pair into one code point and skips its
        /// low half, then tests the result against two code point ranges. A lone surrogate is
        /// tested as its own char value, which lies in neither range.
        /// </summary>
        private static bool ContainsEmoji(string value)
        {
            for (int i = 0; i < value.Length; i++)
            {
                int codePoint = value[i];
                if (char.IsHighSurrogate(value[i]) && i + 1 < value.Length && char.IsLowSurrogate(value[i + 1]))
                {
                    codePoint = char.ConvertToUtf32(value[i], value[i + 1]);
                    i++;
                }

                if ((codePoint >= 0x1F000 && codePoint <= 0x1FAFF) || (codePoint >= 0x2600 && codePoint <= 0x27BF))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
