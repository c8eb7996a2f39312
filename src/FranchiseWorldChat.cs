/*
 * Picks flavour chat lines for the franchise markets from the simulation's state and turns them
 * into localized text. PickMarket chooses which owned market speaks. Pick then uses one random
 * roll to choose a tag, a city, a template line and a nickname, and avoids repeats by checking a
 * shared ring of recent keys and that market's stored window. Each finished line is stored in a
 * flat per-market window that FillMarket can backfill and MarketLine reads back. LineText fills in
 * the city or rival chain name and garbles flagged lines. The random stream, the recent ring and
 * the windows are instance state reset by Reset, while the city, nickname and template-key tables
 * are static and built once in the static constructor from the catalog.
 */
using System;
using System.Globalization;
using System.Text;

namespace InternetCafeIdle
{
    // ==================================================================
    // Franchise world chat.
    // Flavour that reads the world state: each line matches its market,
    // mentions its city, names the chain next door. One pick =
    // [tag] {city}[fix {barrier}]; the simulation owns the words.
    // ==================================================================
    public sealed class FranchiseWorldChat
    {
        // ---- templates: short id and line count per tag ----
        // order is FranchiseWorldChatTag; one dictionary key per line
        private static readonly string[] TagIds =
        {
            "g", "c", "n",                  // general | city | new cafe
            "lb", "la", "pb", "pa", "gb", "ga", "ib", "ia",
            "v", "sq", "cd", "eve", "f"     // full street
        };
        /// <summary>
        /// Template counts per tag, in the same order as TagIds and the FranchiseWorldChatTag enum;
        /// each count is how many keys the static constructor builds for that tag, and RecentKey
        /// leaves 64 line slots per tag, so a count must stay below 64.
        /// </summary>
        private static readonly int[] TagCounts =
        {
            30, 16, 8,
            8, 6, 8, 6,
            6, 6, 6, 5,
            10, 5, 10, 10, 6
        };
        /// <summary>
        /// Size of the recent-key ring shared by all markets, so a line said anywhere blocks the
        /// same key for the next 30 picks.
        /// </summary>
        public const int RecentWindow = 30;
        /// <summary>
        /// Slots per market in the flat perMarket array; Keep drops the oldest line once a market
        /// holds this many.
        /// </summary>
        public const int PerMarketLines = 32;
        public const int CountryFillLines = 5;
        /// <summary>
        /// How long after NoteTrialCd a market's picks may still roll the TrialCd tag.
        /// </summary>
        public const double TrialCdRecentSeconds = 30d;
        public const double SqueezeRecentSeconds = 20d;

        // ==================================================================
        // The cities, one row per market: the market key first, then its
        // city ids. Flagships keep their legacy keys so the old lines stay
        // one string.
        // ==================================================================
        private static readonly string[][] CityTable =
        {
            new[] { "uk", "london", "manchester", "glasgow" },
            new[] { "de", "berlin", "hamburg", "munich" },
            new[] { "fr", "paris", "lyon", "marseille" },
            new[] { "it", "rome", "milan", "naples" },
            new[] { "es", "madrid", "barcelona" },
            new[] { "tr", "istanbul", "ankara", "izmir" },
            new[] { "pl", "warsaw", "krakow" },
            new[] { "ru", "moscow", "st_petersburg", "novosibirsk" },
            new[] { "bx", "amsterdam", "brussels" },
            new[] { "no", "stockholm", "oslo", "copenhagen" },
            new[] { "pt", "lisbon", "porto" },
            new[] { "bk", "belgrade", "zagreb", "athens" },
            new[] { "ce", "vienna", "prague", "budapest" },
            new[] { "us", "new_york", "los_angeles", "chicago", "seattle" },
            new[] { "ca", "toronto", "montreal", "vancouver" },
            new[] { "mx", "mexico_city", "guadalajara" },
            new[] { "br", "sao_paulo", "rio" },
            new[] { "ar", "buenos_aires", "cordoba" },
            new[] { "co", "bogota", "medellin" },
            new[] { "an", "lima", "quito", "santiago" },
            new[] { "cb", "havana", "santo_domingo", "caracas" },
            new[] { "cn", "beijing", "shanghai", "guangzhou" },
            new[] { "jp", "tokyo", "osaka" },
            new[] { "kr", "seoul", "busan" },
            new[] { "hk", "hong_kong", "macau" },
            new[] { "id", "jakarta", "surabaya" },
            new[] { "ph", "manila", "cebu" },
            new[] { "vn", "hanoi", "saigon" },
            new[] { "th", "bangkok", "chiang_mai" },
            new[] { "my", "singapore", "kuala_lumpur" },
            new[] { "ka", "tashkent", "almaty" },
            new[] { "pk", "karachi", "lahore" },
            new[] { "in", "mumbai", "delhi", "bangalore" },
            new[] { "au", "sydney", "melbourne" },
            new[] { "nz", "auckland", "wellington" },
            new[] { "za", "cape_town", "johannesburg" },
            new[] { "ng", "lagos", "abuja" },
            new[] { "eg", "cairo", "alexandria" },
            new[] { "gf", "dubai", "riyadh", "doha" },
            new[] { "ea", "nairobi", "dar_es_salaam" },
            new[] { "mg", "casablanca", "algiers", "tunis" },
            new[] { "bd", "dhaka", "chittagong" },
            new[] { "lv", "beirut", "amman" },
        };

        /// <summary>
        /// Sums each row's length minus one, because the first entry of every CityTable row is the
        /// market key, not a city.
        /// </summary>
        public static int CityCount
        {
            get
            {
                int total = 0;
                for (int i = 0; i < CityTable.Length; i++)
                    total += CityTable[i].Length - 1;
                return total;
            }
        }

        /// <summary>
        /// Out-of-range indices give an empty string rather than throwing.
        /// </summary>
        public static string CityKey(int city)
        {
            if (city < 0 || city >= CityKeys.Length)
                return string.Empty;
            return CityKeys[city];
        }

        /// <summary>
        /// LineText and CityName resolve every template, city and chain key through this delegate,
        /// and a null result is treated as an empty string.
        /// </summary>
        public Func<string, string> Lookup { get; set; } = Loc.Get;

        /// <summary>
        /// Flat storage: market m's lines sit at m * PerMarketLines up to m * PerMarketLines +
        /// perMarketCount[m] - 1, oldest first.
        /// </summary>
        private readonly FranchiseWorldChatLine[] perMarket;
        private readonly int[] perMarketCount;
        /// <summary>
        /// Per-market time of the last NoteTrialCd, in the same units as the now passed to Pick.
        /// </summary>
        private readonly double[] trialCdTime;
        private readonly double[] squeezeTime;
        private readonly int[] candidates;
        private readonly int[] evening;
        /// <summary>
        /// Ring of RecentKey values; it fills in order until it is full, then recentHead marks the
        /// slot to overwrite next.
        /// </summary>
        private readonly int[] recent = new int[RecentWindow];
        /// <summary>
        /// Scratch space for the collected barriers; four slots match the four entries of
        /// BeforeOrder and AfterOrder.
        /// </summary>
        private readonly FranchiseWorldBarrier[] pickBuffer = new FranchiseWorldBarrier[4];
        /// <summary>
        /// Reused by LineText for garbling, so its contents are overwritten on every garbled line.
        /// </summary>
        private readonly StringBuilder builder = new StringBuilder(96);
        private FranchiseGlobeRandom random;
        private int recentCount;
        private int recentHead;
        /// <summary>
        /// -1 means no line has been picked yet, which IsNickNeighbour checks before comparing.
        /// </summary>
        private int lastNickGroup = -1;
        private int lastNick = -1;
        /// <summary>
        /// Counts garbled lines across all markets; each new one gets a distinct seed from it.
        /// </summary>
        private int mojibakeCount;
        /// <summary>
        /// Per-market counter of lines picked while the language is missing, which decides which of
        /// them are garbled.
        /// </summary>
        private readonly int[] languageLines;

        // ---- limits ----
        private const int TriesBeforeScan = 12;

        // every third line of a market whose language is not handled yet
        // comes out garbled
        public const int GarbleEvery = 3;

        /// <summary>
        /// Every per-market array is sized from the catalog's market count, so a market index is
        /// valid here only if it is valid in the catalog.
        /// </summary>
        public FranchiseWorldChat(int seed)
        {
            int markets = FranchiseWorldCatalog.Markets.Count;
            perMarket = new FranchiseWorldChatLine[markets * PerMarketLines];
            perMarketCount = new int[markets];
            languageLines = new int[markets];
            trialCdTime = new double[markets];
            squeezeTime = new double[markets];
            candidates = new int[markets];
            evening = new int[markets];
            Reset(seed);
        }

        /// <summary>
        /// Restarts the random stream and clears every window, ring and counter, so the same seed
        /// gives the same sequence of picks.
        /// </summary>
        public void Reset(int seed)
        {
            random = new FranchiseGlobeRandom(seed);
            recentCount = 0;
            recentHead = 0;
            mojibakeCount = 0;
            lastNickGroup = -1;
            lastNick = -1;
            Array.Clear(perMarketCount, 0, perMarketCount.Length);
            Array.Clear(languageLines, 0, languageLines.Length);
            // Negative infinity makes now minus the time infinite, so a market that was never
            // noted never passes the recent-event checks in Pick.
            for (int i = 0; i < trialCdTime.Length; i++)
            {
                trialCdTime[i] = double.NegativeInfinity;
                squeezeTime[i] = double.NegativeInfinity;
            }
        }

        // ---- template keys ----
        public static int TagCount { get { return TagIds.Length; } }
        /// <summary>
        /// Throws for a tag value outside the enum, since it indexes TagCounts directly.
        /// </summary>
        public static int LineCount(FranchiseWorldChatTag tag) { return TagCounts[(int)tag]; }
        public static string LineKey(FranchiseWorldChatTag tag, int line) { return LineKeys[(int)tag][line]; }

        /// <summary>
        /// Indices outside the market range are ignored.
        /// </summary>
        public void NoteTrialCd(int market, double now) { if (market >= 0 && market < trialCdTime.Length) trialCdTime[market] = now; }
        public void NoteSqueeze(int market, double now) { if (market >= 0 && market < squeezeTime.Length) squeezeTime[market] = now; }

        // one random city of its market, -1 when unknown
        public int RandomCity(int market)
        {
            // Returns an index into the flat CityKeys array, not a position in the market's own
            // city list.
            int[] cities = market >= 0 && market < MarketCities.Length ? MarketCities[market] : null;
            if (cities == null || cities.Length == 0)
                return -1;
            return cities[Index(cities.Length)];
        }

        // ---- pick order ----

        public int PickMarket(FranchiseWorldSim sim, int selected)
        {
            // Candidates are owned markets only; evening collects the owned ones that are in their
            // evening.
            int count = 0;
            int eveningCount = 0;
            for (int i = 0; i < candidates.Length; i++)
            {
                if (sim.Own(i) < 1) continue;
                candidates[count++] = i;
                if (sim.IsEvening(i)) evening[eveningCount++] = i;
            }
            if (count == 0)
                return -1;
            // The selected market gets about a quarter of picks when it is owned; the random
            // number is drawn only when the earlier checks pass.
            if (selected >= 0 && selected < candidates.Length && sim.Own(selected) >= 1 && random.Next() < 0.25)
                return selected; // the selected country gets a fixed share
            // Of the picks left, 60% go to a random evening market when there is one.
            if (eveningCount > 0 && random.Next() < 0.6)
                return evening[Index(eveningCount)];
            // stronger countries talk more, but the 0.6 power keeps
            // a small first cafe from complete silence
            double total = 0.0;
            // Weight is own^0.6: one cafe weighs 1 and ten cafes weigh about 3.98, so a market
            // with ten cafes speaks roughly four times as often as one with a single cafe, not ten
            // times as often.
            for (int i = 0; i < count; i++)
                total += Math.Pow(sim.Own(candidates[i]), 0.6);
            double pick = random.Next() * total;
            for (int i = 0; i < count; i++)
            {
                pick -= Math.Pow(sim.Own(candidates[i]), 0.6);
                if (pick <= 0.0)
                    return candidates[i];
            }
            // Reached only if rounding leaves pick slightly above zero after the last subtraction.
            return candidates[count - 1];
        }

        /// <summary>
        /// The caller must pass an owned, valid market index i; force makes NewCafe, TrialCd or
        /// Squeeze win regardless of the roll, and now is compared with the times from NoteTrialCd
        /// and NoteSqueeze.
        /// </summary>
        public FranchiseWorldChatLine Pick(FranchiseWorldSim sim, int i, FranchiseWorldChatForce force, double now)
        {
            FranchiseWorldMarketDefinition definition = FranchiseWorldCatalog.Markets[i];
            _ = sim.State.Markets[i];
            int shops = sim.Own(i);

            // first roll: a real event
            double roll = random.Next();
            // Every branch below tests the same roll against a rising threshold, so the first
            // branch that matches wins; for example, roll 0.45 with no open barrier, no recent
            // event and some fixed barrier gives an After tag.
            FranchiseWorldChatTag tag = FranchiseWorldChatTag.General;
            FranchiseWorldBarrier fix = 0;
            int count = 0;
            // Collects the market's open barriers in BeforeOrder order, so when Language is open
            // it is always pickBuffer[0].
            for (int k = 0; k < BeforeOrder.Length; k++)
            {
                if (IsOpenBarrier(sim, i, BeforeOrder[k]))
                    pickBuffer[count++] = BeforeOrder[k];
            }
            // && binds tighter than ||, so each event tag needs either the force or both a recent
            // event and a low roll; markets with fewer than four cafes get NewCafe on 60% of
            // rolls.
            if (force == FranchiseWorldChatForce.NewCafe || (shops < 4 && roll < 0.6))
                tag = FranchiseWorldChatTag.NewCafe;
            else if (force == FranchiseWorldChatForce.TrialCd || now - trialCdTime[i] < TrialCdRecentSeconds && roll < 0.5)
                tag = FranchiseWorldChatTag.TrialCd;
            else if (force == FranchiseWorldChatForce.Squeeze || now - squeezeTime[i] < SqueezeRecentSeconds && roll < 0.4)
                tag = FranchiseWorldChatTag.Squeeze;
            else if (count > 0 && roll < 0.38)
            {
                // A uniform pick among the open barriers, then biased below.
                fix = pickBuffer[Index(count)];
                // an open language barrier takes the lower half of the
                // barrier rolls
                if (fix != FranchiseWorldBarrier.Language && pickBuffer[0] == FranchiseWorldBarrier.Language && roll < 0.19)
                    fix = FranchiseWorldBarrier.Language;
                // The Before tag matching the chosen barrier.
                tag = BeforeTag(fix);
            }
            else if (roll < 0.5 && TryPickAfter(sim, i, out FranchiseWorldBarrier barrier))
            {
                // TryPickAfter overwrote pickBuffer with fixed barriers, which is harmless because
                // the Before branch was not taken.
                tag = AfterTag(barrier);
            }
            else if (sim.RivalActive(i) && roll < 0.6)
                tag = FranchiseWorldChatTag.Rival;
            else if (sim.IsEvening(i) && roll < 0.75)
                tag = FranchiseWorldChatTag.Evening;
            else if (shops >= sim.Cap(i) - 1 && roll < 0.8)
                tag = FranchiseWorldChatTag.Full;
            else if (roll < 0.88)
                tag = FranchiseWorldChatTag.City;

            // a market without a rival chain has no name for the rival lines
            if (TagHasRivalArgument(tag) && definition.ChainIndex < 0)
                tag = FranchiseWorldChatTag.General;

            // a city the market really has
            int[] cities = MarketCities[i];
            // -1 when the market has no cities; city lines then fall through to General in the
            // fallback below.
            int city = cities.Length != 0 ? cities[Index(cities.Length)] : -1;

            // up to TriesBeforeScan blind tries; after that a scan of the
            // tag, and a used-up tag falls back to City, then General.
            // Scans touch one market, never the whole map
            int nickGroup = MarketNickGroup[i];
            string[] names = Nicknames[nickGroup];
            int line;
            int nick;
            int tries = 0;
            // Nick is redrawn on each try only so that it stays random; the loop condition tests
            // the line key alone.
            do
            {
                line = Index(TagCounts[(int)tag]);
                nick = Index(names.Length);
                tries++;
            }
            while (tries < TriesBeforeScan && IsTaken(i, RecentKey(tag, line, city, definition.ChainIndex)));
            // Still taken after the blind tries: a full scan of the tag, then of City, then of
            // General, and if every General line is taken too, a random one is used anyway.
            if (IsTaken(i, RecentKey(tag, line, city, definition.ChainIndex))
                && !TryScan(i, tag, city, definition.ChainIndex, out line))
            {
                // the tag is used up: plain city
                fix = 0;
                tag = FranchiseWorldChatTag.City;
                // City needs a real city, so a market without cities skips straight to General.
                if (city < 0 || !TryScan(i, tag, city, definition.ChainIndex, out line))
                {
                    tag = FranchiseWorldChatTag.General;
                    if (!TryScan(i, tag, city, definition.ChainIndex, out line))
                        line = Index(TagCounts[(int)tag]);
                }
            }
            // Steps the nickname forward, wrapping around, until it differs from the last pick and
            // from both ends of this market's window; if every name collides, the last one tried
            // is kept.
            for (int nickTries = 0; nickTries < names.Length; nickTries++)
            {
                if (!IsNickNeighbour(i, nickGroup, nick))
                    break;
                nick = (nick + 1) % names.Length;
            }
            lastNickGroup = nickGroup;
            lastNick = nick;
            // The stored key uses the final tag and line, so fallback picks block repeats as well.
            PushRecent(RecentKey(tag, line, city, definition.ChainIndex));

            var result = new FranchiseWorldChatLine
            {
                Market = i, Tag = tag, Line = line, City = city,
                NickGroup = nickGroup, Nick = nick, Fix = fix
            };
            // every third line of a market that still lacks the language
            // comes out garbled
            if (definition.HasLanguage && !sim.LanguageOk(i)
                && languageLines[i]++ % GarbleEvery == GarbleEvery - 1
                && !IsBeforeTag(tag))
            {
                result.Fix = FranchiseWorldBarrier.Language;
                // Distinct per garbled line: the first garbled line in market 5 gets 1 * 977 + 5 =
                // 982.
                result.MojibakeSeed = unchecked(++mojibakeCount * 977 + i);
            }
            // Pick stores every line it makes, so each call grows or rotates this market's window.
            Keep(result);
            return result;
        }

        // ---- per-market window ----
        public int FillMarket(FranchiseWorldSim sim, int i, double now, int lines = 5)
        {
            // Unowned, locked or out-of-range markets get no lines and return 0.
            if (i < 0 || i >= perMarketCount.Length || sim.Own(i) < 1 || !sim.IsUnlocked(i))
                return 0;
            // Clamped to the range 5 to 32: lines = 3 asks for 5 and lines = 40 asks for 32, so
            // the loop never makes Keep drop a line.
            int want = Math.Min(PerMarketLines, Math.Max(CountryFillLines, lines));
            while (perMarketCount[i] < want)
            {
                FranchiseWorldChatLine e = Pick(sim, i, FranchiseWorldChatForce.None, now);
                int at = i * PerMarketLines;
                // Keep already put the new line at the end; shifting right and writing it at slot
                // 0 moves it to the front, so the backfilled line reads as older than the existing
                // ones.
                for (int k = perMarketCount[i] - 1; k > 0; k--)
                    perMarket[at + k] = perMarket[at + k - 1];
                perMarket[at] = e; // backfill: the pick goes in front as the oldest line
            }
            return perMarketCount[i];
        }

        public int MarketLineCount(int i)
        {
            if (i < 0 || i >= perMarketCount.Length) return 0;
            return perMarketCount[i];
        }

        /// <summary>
        /// Reads the flat slot directly; k is valid only below MarketLineCount(i).
        /// </summary>
        public FranchiseWorldChatLine MarketLine(int i, int k) { return perMarket[i * PerMarketLines + k]; }

        public static bool IsOpenBarrier(FranchiseWorldSim sim, int i, FranchiseWorldBarrier barrier)
        {
            // Open means the market has the barrier and the simulation has not yet met its fix
            // condition.
            return FranchiseWorldCatalog.Markets[i].Has(barrier) && !IsFixed(sim, i, barrier);
        }

        public static bool IsFixed(FranchiseWorldSim sim, int i, FranchiseWorldBarrier barrier)
        {
            FranchiseWorldMarketDefinition definition = FranchiseWorldCatalog.Markets[i];
            if (!definition.Has(barrier))
                return false;
            // Fix conditions: phone level 3 or more, generators built, the language handled, or a
            // depot level of 3 or more in the market's region; other barrier values never count as
            // fixed.
            switch (barrier)
            {
                case FranchiseWorldBarrier.PhoneLines: return sim.State.Markets[i].PhoneLevel >= 3;
                case FranchiseWorldBarrier.PowerCuts: return sim.State.Markets[i].Generators;
                case FranchiseWorldBarrier.Language: return sim.LanguageOk(i);
                case FranchiseWorldBarrier.ImportDuty: return sim.State.Depot[definition.RegionIndex] >= 3;
                default: return false;
            }
        }

        // ---- rules ----

        public string LineText(in FranchiseWorldChatLine e)
        {
            // The template comes from LineKeys by tag and line, so Tag and Line must be in range
            // for the enum and TagCounts.
            string template = Lookup.Invoke(LineKeys[(int)e.Tag][e.Line]) ?? string.Empty;
            string result = template;
            if (TagHasCityArgument(e.Tag))
                result = string.Format(CultureInfo.CurrentCulture, template, CityName(e.City));
            else if (TagHasRivalArgument(e.Tag))
                result = string.Format(CultureInfo.CurrentCulture, template, Lookup.Invoke(FranchiseWorldCatalog.Chains[FranchiseWorldCatalog.Markets[e.Market].ChainIndex].NameKey));
            // Garbling runs after formatting, so the inserted city or chain name is garbled as
            // well.
            return e.IsMojibake ? Mojibake(result, e.MojibakeSeed, builder) : result;
        }

        public string CityName(int city)
        {
            if (city < 0) return string.Empty;
            // -1 from a market without cities gives an empty name.
            return Lookup.Invoke(CityKeys[city]) ?? string.Empty;
        }

        public static string NickOf(in FranchiseWorldChatLine e) { return Nickname(e.NickGroup, e.Nick); }
        // City takes a city name, Rival and Squeeze take the rival chain's name
        public static bool TagHasCityArgument(FranchiseWorldChatTag tag) { return tag == FranchiseWorldChatTag.City; }
        public static bool TagHasRivalArgument(FranchiseWorldChatTag tag)
        { return tag == FranchiseWorldChatTag.Rival || tag == FranchiseWorldChatTag.Squeeze; }
        /// <summary>
        /// Bad group or nick indices give an empty string.
        /// </summary>
        public static string Nickname(int group, int nick)
        {
            if (group < 0 || group >= Nicknames.Length)
                return string.Empty;
            string[] names = Nicknames[group];
            if (nick < 0 || nick >= names.Length)
                return string.Empty;
            return names[nick];
        }

        // Letters swapped for mojibake: a vowel for a vowel sequence, a
        // consonant for a consonant sequence, spaces and punctuation as
        // they are.
        public static string Mojibake(string text, int seed, StringBuilder sb)
        {
            // Null becomes an empty string and an empty string is returned as is, without touching
            // sb.
            if (string.IsNullOrEmpty(text))
                return text ?? string.Empty;

            sb.Length = 0;
            // unchecked: the multiply-add is meant to wrap
            uint state = unchecked((uint)seed);
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                // The state folds in every character, punctuation included; with seed 1 and the
                // character 'a' (97), the state becomes 31 + 97 = 128, and 128 % 6 = 2 selects the
                // third vowel entry.
                state = unchecked(state * 31u + ch);
                if (IsVowel(ch))
                    sb.Append(MojibakeVowels[state % MojibakeVowels.Length]);
                else if ((ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z'))
                    sb.Append(MojibakeConsonants[state % MojibakeConsonants.Length]);
                else
                    sb.Append(ch);
            }
            return sb.ToString();
        }

        /// <summary>
        /// ASCII vowels only, and the caller's letter test is ASCII only too, so accented and
        /// non-Latin letters pass through unchanged.
        /// </summary>
        private static bool IsVowel(char ch) { return ch == 'A' || ch == 'E' || ch == 'I' || ch == 'O' || ch == 'U' || ch == 'a' || ch == 'e' || ch == 'i' || ch == 'o' || ch == 'u'; }

        /// <summary>
        /// Collects the barriers the market has already fixed, in AfterOrder order, and picks one
        /// at random; it returns false when none are fixed.
        /// </summary>
        private bool TryPickAfter(FranchiseWorldSim sim, int i, out FranchiseWorldBarrier barrier)
        {
            int count = 0;
            for (int k = 0; k < AfterOrder.Length; k++)
            {
                if (IsFixed(sim, i, AfterOrder[k]))
                    pickBuffer[count++] = AfterOrder[k];
            }
            // The random number is drawn only when at least one barrier is fixed.
            barrier = count > 0 ? pickBuffer[Index(count)] : 0;
            return count > 0;
        }

        /// <summary>
        /// Any barrier other than the first three, meaning ImportDuty here, maps to DutyBefore.
        /// </summary>
        private static FranchiseWorldChatTag BeforeTag(FranchiseWorldBarrier barrier)
        {
            switch (barrier)
            {
                case FranchiseWorldBarrier.PhoneLines: return FranchiseWorldChatTag.PhoneBefore;
                case FranchiseWorldBarrier.PowerCuts: return FranchiseWorldChatTag.PowerBefore;
                case FranchiseWorldBarrier.Language: return FranchiseWorldChatTag.LanguageBefore;
                default: return FranchiseWorldChatTag.DutyBefore;
            }
        }

        /// <summary>
        /// Used in Pick to keep Before lines readable even on a garble turn.
        /// </summary>
        public static bool IsBeforeTag(FranchiseWorldChatTag tag)
        {
            return tag == FranchiseWorldChatTag.PhoneBefore || tag == FranchiseWorldChatTag.PowerBefore
                || tag == FranchiseWorldChatTag.LanguageBefore || tag == FranchiseWorldChatTag.DutyBefore;
        }

        /// <summary>
        /// As in BeforeTag, any other barrier maps to DutyAfter.
        /// </summary>
        private static FranchiseWorldChatTag AfterTag(FranchiseWorldBarrier barrier)
        {
            switch (barrier)
            {
                case FranchiseWorldBarrier.PhoneLines: return FranchiseWorldChatTag.PhoneAfter;
                case FranchiseWorldBarrier.PowerCuts: return FranchiseWorldChatTag.PowerAfter;
                case FranchiseWorldBarrier.Language: return FranchiseWorldChatTag.LanguageAfter;
                default: return FranchiseWorldChatTag.DutyAfter;
            }
        }

        // the line and its argument: together they are the recent key
        public static int RecentKey(FranchiseWorldChatTag tag, int line, int city, int chain)
        {
            // Only City lines carry a city and only Rival and Squeeze lines carry a chain; all
            // other tags get argument 0, so the same line in different cities counts as different
            // lines only for City.
            int argument = TagHasCityArgument(tag) ? city + 1 : TagHasRivalArgument(tag) ? chain + 1 : 0;
            return ((int)tag * 64 + line) * 256 + argument;
        }

        // every line of the tag once, from a random start
        private bool TryScan(int market, FranchiseWorldChatTag tag, int city, int chain, out int line)
        {
            // Starting at a random line spreads the scan results instead of always returning the
            // lowest free line.
            int count = TagCounts[(int)tag];
            int start = Index(count);
            for (int k = 0; k < count; k++)
            {
                line = (start + k) % count;
                if (!IsTaken(market, RecentKey(tag, line, city, chain)))
                    return true;
            }
            // line must be assigned on every path; 0 here means nothing, since the caller checks
            // the return value.
            line = 0;
            return false;
        }

        /// <summary>
        /// A linear check over the filled ring; the order of the entries does not matter here.
        /// </summary>
        private bool IsRecent(int key)
        {
            for (int k = 0; k < recentCount; k++)
            {
                if (recent[k] == key)
                    return true;
            }
            return false;
        }

        // a line the market window still holds counts as taken, however
        // old its pick is
        private bool IsTaken(int market, int key)
        {
            // A key counts as taken if it is in the global ring or in this market's window, whose
            // keys are rebuilt with this market's chain index.
            if (IsRecent(key))
                return true;
            int count = perMarketCount[market];
            int at = market * PerMarketLines;
            for (int k = 0; k < count; k++)
            {
                FranchiseWorldChatLine e = perMarket[at + k];
                if (RecentKey(e.Tag, e.Line, e.City, FranchiseWorldCatalog.Markets[market].ChainIndex) == key)
                    return true;
            }
            return false;
        }

        // the last pick and both ends of the market's window, never the whole map
        private bool IsNickNeighbour(int market, int group, int nick)
        {
            // Checks only the previous pick and the newest and oldest lines of the window, which
            // keeps the check to three comparisons.
            if (lastNick >= 0 && lastNickGroup == group && lastNick == nick)
                return true;
            int count = perMarketCount[market];
            if (count == 0)
                return false;
            FranchiseWorldChatLine b = perMarket[market * PerMarketLines + count - 1];
            FranchiseWorldChatLine c = perMarket[market * PerMarketLines];
            return (b.NickGroup == group && b.Nick == nick) || (c.NickGroup == group && c.Nick == nick);
        }

        /// <summary>
        /// Appends until the ring is full, then overwrites the oldest entry, which recentHead
        /// always points at after the ring has filled.
        /// </summary>
        private void PushRecent(int key)
        {
            if (recentCount < RecentWindow)
            {
                recent[recentCount++] = key;
                return;
            }
            recent[recentHead] = key;
            recentHead = (recentHead + 1) % RecentWindow;
        }

        /// <summary>
        /// At capacity it shifts every line one slot toward the front, dropping the oldest, and
        /// writes the new line last.
        /// </summary>
        private void Keep(FranchiseWorldChatLine e)
        {
            int at = e.Market * PerMarketLines;
            int count = perMarketCount[e.Market];
            if (count >= PerMarketLines)
            {
                for (int k = 1; k < PerMarketLines; k++)
                    perMarket[at + k - 1] = perMarket[at + k];
                count = PerMarketLines - 1;
            }
            perMarket[at + count] = e;
            perMarketCount[e.Market] = count + 1;
        }

        /// <summary>
        /// Counts of 0 or 1 give 0 without drawing a random number; otherwise the value is clamped
        /// to count - 1 so that an edge value of the generator cannot index past the end.
        /// </summary>
        private int Index(int count) { return count > 1 ? Math.Min(count - 1, (int)(random.Next() * count)) : 0; }

        // ==================================================================
        // Static tables, filled once: cities, nicknames, template keys.
        // The key tables are derived from the tables above in the static
        // constructor.
        // ==================================================================

        // flat city key array: one block per market, in CityTable order
        private static readonly string[] CityKeys;
        // the cities a market really has: their entries in CityKeys, by market
        private static readonly int[][] MarketCities;
        // nick groups, in Nicknames order
        private static readonly string[] NickGroupIds = { "en", "de", "fr", "es", "pt", "it", "tr", "pl", "ru", "ja", "ko", "zh", "in", "af", "ar", "sea" };
        /// <summary>
        /// Rows are in NickGroupIds order; group 0 is the default for markets that NickGroupMap
        /// does not list.
        /// </summary>
        private static readonly string[][] Nicknames = {
            new[] { "Drew_04", "Toby_99", "Mika_K", "jules77", "Lee_2", "Nadia_02", "Chris_88", "Avery_04", "Morgan_x", "Sam_1998", "Casey_K", "Pat_56k" },
            new[] { "Lukas_K", "jonas98", "Anna_B", "Felix_02", "Mia_007", "Tobi_HH" },
            new[] { "Julien_75", "Camille_2", "Theo_92", "Lea_K", "Max_13" },
            new[] { "Pablo_10", "Lucia_99", "Diego_7", "Sofi_22", "Mateo_K", "Vale_04" },
            new[] { "Joao_SP", "Bia_21", "Rafa_10", "Tiago_PT", "Ines_04" },
            new[] { "Marco_RM", "Giulia_9", "Luca_99", "Sara_MI" },
            new[] { "Emre_34", "Elif_06", "Can_99", "Deniz_K" },
            new[] { "Kuba_PL", "Ola_98", "Piotr_K" },
            new[] { "Ivan_88", "Dasha_K", "Sergei_2", "Olya_98", "Timur_K" },
            new[] { "kenji_98", "yuki_7", "hiro_jp", "aya_02" },
            new[] { "minsu_99", "jiwoo_K", "hyun_02" },
            new[] { "wei_88", "lily_sh", "chen_98", "ming_K" },
            new[] { "Ravi_92", "Priya_K", "Arjun_7", "Anil_98", "Sana_04" },
            new[] { "Tunde_9", "Ada_LG", "Sipho_K", "Wanjiru_2", "Kofi_98" },
            new[] { "Omar_77", "Layla_K", "Karim_98", "Yara_2", "Amine_04" },
            new[] { "Budi_99", "Ana_MNL", "Minh_HN", "Nong_BK", "Aziz_KL" },
        };
        // market -> nick group, as pairs of market key and nick group id;
        // markets not listed use the first group
        private static readonly string[] NickGroupMap =
        {
            "de", "de", "ce", "de", "fr", "fr", "mg", "ar", "it", "it",
            "es", "es", "mx", "es", "ar", "es", "co", "es", "an", "es",
            "cb", "es", "pt", "pt", "br", "pt", "tr", "tr", "pl", "pl",
            "ru", "ru", "ka", "ru", "jp", "ja", "kr", "ko", "cn", "zh",
            "hk", "zh", "in", "in", "pk", "in", "bd", "in", "ng", "af",
            "za", "af", "ea", "af", "eg", "ar", "gf", "ar", "lv", "ar",
            "id", "sea", "ph", "sea", "vn", "sea", "th", "sea", "my", "sea",
        };
        // mojibake swap tables: vowel for vowel, consonant for consonant
        private static readonly string[] MojibakeVowels = { "Ã¤", "Ã¶", "Ã¼", "Ã©", "Ã¥", "â€" };
        /// <summary>
        /// Mojibake indexes both tables with the rolling state modulo their length; entries can be
        /// several characters long, so garbled text may be longer than the original.
        /// </summary>
        private static readonly string[] MojibakeConsonants = { "Ð", "Ñ", "þ", "ð", "Â", "ÿ", "Œ", "ž", "‡", "¤", "ª", "¿", "½", "Ž", "ƒ", "Ã" };
        // order in which open (before) and fixed (after) barriers are collected
        private static readonly FranchiseWorldBarrier[] BeforeOrder = { FranchiseWorldBarrier.Language, FranchiseWorldBarrier.PhoneLines, FranchiseWorldBarrier.ImportDuty, FranchiseWorldBarrier.PowerCuts };
        /// <summary>
        /// Only the order of collection differs from BeforeOrder; the pick among the fixed barriers
        /// is uniform.
        /// </summary>
        private static readonly FranchiseWorldBarrier[] AfterOrder = { FranchiseWorldBarrier.PhoneLines, FranchiseWorldBarrier.PowerCuts, FranchiseWorldBarrier.Language, FranchiseWorldBarrier.ImportDuty };

        // tag -> template keys: franchiseworld.chat.<short id>.<01>
        private static readonly string[][] LineKeys;
        // nick group of every market, via NickGroupMap
        private static readonly int[] MarketNickGroup;

        /// <summary>
        /// Builds the template keys, the flat city keys, each market's city indices and each
        /// market's nickname group from the tables above and the catalog, which must already be
        /// loaded when this class is first used.
        /// </summary>
        static FranchiseWorldChat()
        {
            LineKeys = new string[TagIds.Length][];
            for (int t = 0; t < TagIds.Length; t++)
            {
                // Template numbers start at 1 and use two digits: the first City line becomes
                // franchiseworld.chat.c.01.
                LineKeys[t] = new string[TagCounts[t]];
                for (int l = 0; l < TagCounts[t]; l++)
                    LineKeys[t][l] = "franchiseworld.chat." + TagIds[t] + "." + (l + 1).ToString("00", CultureInfo.InvariantCulture);
            }

            int markets = FranchiseWorldCatalog.Markets.Count;
            MarketCities = new int[markets][];
            MarketNickGroup = new int[markets];
            int cities = 0;
            for (int c = 0; c < CityTable.Length; c++)
                cities += CityTable[c].Length - 1;
            CityKeys = new string[cities];
            int cityIndex = 0;
            for (int c = 0; c < CityTable.Length; c++)
            {
                // CityTable rows whose market key the catalog does not know are skipped and take
                // no CityKeys slots.
                int market = FranchiseWorldCatalog.GetMarketIndex(CityTable[c][0]);
                if (market < 0) continue;
                FranchiseWorldMarketDefinition definition = FranchiseWorldCatalog.Markets[market];
                MarketCities[market] = new int[CityTable[c].Length - 1];
                for (int k = 1; k < CityTable[c].Length; k++)
                {
                    string iso = CityTable[c][k];
                    // A flagship city keeps its legacy key in lower case, so its old localized
                    // name still applies; every other city gets a franchiseworld.city key.
                    CityKeys[cityIndex] = definition.HasFlagship && string.Equals(iso, definition.FlagshipCityId, StringComparison.Ordinal) && definition.LegacyCityKey.Length > 0
                        ? "franchise.city." + definition.LegacyCityKey.ToLowerInvariant()
                        : "franchiseworld.city." + iso;
                    MarketCities[market][k - 1] = cityIndex++;
                }
            }

            for (int market = 0; market < markets; market++)
            {
                // Markets without a CityTable row get an empty city list, which RandomCity and
                // Pick treat as having no city.
                if (MarketCities[market] == null)
                    MarketCities[market] = new int[0];
                string iso = FranchiseWorldCatalog.Markets[market].Key;
                for (int m = 0; m + 1 < NickGroupMap.Length; m += 2)
                {
                    if (!string.Equals(NickGroupMap[m], iso, StringComparison.Ordinal))
                        continue;
                    // The first matching pair wins; unlisted markets keep the default group 0.
                    MarketNickGroup[market] = Array.IndexOf(NickGroupIds, NickGroupMap[m + 1]);
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Tag values index TagIds, TagCounts and LineKeys, so this order must match those tables, and
    /// RecentKey multiplies the value by 64.
    /// </summary>
    public enum FranchiseWorldChatTag : byte
    {
        General, City, NewCafe, PhoneBefore, PhoneAfter, PowerBefore, PowerAfter,
        LanguageBefore, LanguageAfter, DutyBefore, DutyAfter, Rival, Squeeze,
        TrialCd, Evening, Full
    }
}
