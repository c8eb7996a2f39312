using System;
using System.Collections.Generic;
using System.Text;
using InternetCafeIdle.Numbers;
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>One recorded guestbook note — speaker and the message as it reads
    /// once its structured arguments are filled in.</summary>
    public readonly struct WebHomepageGuestbookEntry
    {
        public readonly string Name;
        public readonly string Text;

        public WebHomepageGuestbookEntry(string name, string text)
        {
            Name = name;
            Text = text;
        }
    }

    /// <summary>Pure data and rendering for the browser's own startup page.
    /// Everything is read from the context and services passed in.</summary>
    public static class WebHomepagePage
    {
        /// <summary>Key of the in-game browser's title.</summary>
        public const string BrowserTitleKey = "NETVOYAGER4";

        private const string AddressPrefix = "http://home.netvoyager.net/~";
        private const string AddressFallbackName = "cafe";
        private const int AddressNameMaxLength = 16;

        /// <summary>The web-homepage address for a cafe name, lowercased and
        /// stripped down to letters and digits.</summary>
        public static string BuildAddress(string cafeName)
        {
            StringBuilder slug = new StringBuilder(AddressNameMaxLength);
            string source = cafeName ?? string.Empty;
            for (int i = 0; i < source.Length && slug.Length < AddressNameMaxLength; i++)
            {
                char lower = char.ToLowerInvariant(source[i]);
                if ((lower >= 'a' && lower <= 'z') || (lower >= '0' && lower <= '9'))
                    slug.Append(lower);
            }
            return AddressPrefix
                + (slug.Length > 0 ? slug.ToString() : AddressFallbackName)
                + "/";
        }

        /// <summary>The cafe's served-customer tally, never negative.</summary>
        public static long GetCustomersServed(InternetCafeGameContext context)
        {
            if (context == null || context.Reports == null) return 0L;
            // Clamps a negative report value to zero.
            return Math.Max(0L, context.Reports.SessionsServed);
        }

        /// <summary>How many PCs are switched on right now — not how many exist.</summary>
        public static int GetOpenPcCount(InternetCafeGameContext context)
        {
            int open = 0;
            IReadOnlyList<PcSlotRuntime> slots = context == null || context.Pcs == null
                ? null : context.Pcs.Slots;
            for (int i = 0; slots != null && i < slots.Count; i++)
            {
                if (slots[i] != null && slots[i].IsActive) open++;
            }
            return open;
        }

        /// <summary>Physical PC desks, distinct from open PCs.</summary>
        public static int GetDeskCount(InternetCafeGameContext context)
        {
            if (context == null || context.State == null) return 0;
            return context.State.PhysicalPcSlotCount;
        }

        /// <summary>The best quality any installed PC reaches; 0 while empty.</summary>
        public static int GetBestPcQuality(InternetCafeGameContext context)
        {
            int best = 0;
            IReadOnlyList<PcSlotRuntime> slots = context == null || context.Pcs == null
                ? null : context.Pcs.Slots;
            for (int i = 0; slots != null && i < slots.Count; i++)
            {
                if (slots[i] != null && slots[i].Pc != null)
                    best = Math.Max(best, LicenceService.GetPcQuality(slots[i].Pc));
            }
            return best;
        }

        /// <summary>The installed network's display name, or null when none
        /// is fitted.</summary>
        public static string GetLineName(InternetCafeGameContext context)
        {
            return context != null && context.Network != null && context.Network.CurrentNetwork != null
                ? context.Network.CurrentNetwork.DisplayName
                : null;
        }

        /// <summary>Copies the owned game titles, in catalogue order, into <paramref name="into"/>.
        /// Takes a caller-owned buffer instead of returning a list, so a repeated
        /// refresh allocates nothing.</summary>
        public static void CopyOwnedGames(InternetCafeGameContext context, List<LicenceTitleDefinition> into)
        {
            // Cleared before the null checks, so the caller's buffer is empty when there is no
            // licence service. into itself must not be null.
            into.Clear();
            if (context == null || context.Licences == null) return;
            IReadOnlyList<LicenceTitleDefinition> catalog = context.Licences.Catalog;
            for (int i = 0; i < catalog.Count; i++)
            {
                // Any owned edition above zero counts as owned.
                if (catalog[i] != null && catalog[i].IsGame
                    && context.Licences.GetOwnedEdition(catalog[i].Key) > 0)
                    into.Add(catalog[i]);
            }
        }

        /// <summary>True once the franchise panel is unlocked.</summary>
        public static bool IsFranchiseOpen(InternetCafeGameContext context)
        {
            return context != null && context.FranchiseWorld != null
                && context.FranchiseWorld.IsPanelUnlocked;
        }

        /// <summary>Cafes in this playthrough; 0 without a franchise simulation.</summary>
        public static int GetFranchiseCafeCount(InternetCafeGameContext context)
        {
            return context == null || context.FranchiseWorld == null
                || context.FranchiseWorld.Sim == null
                ? 0 : context.FranchiseWorld.Sim.Total();
        }

        /// <summary>Copies the most recent customer-dialogue notes, up to <paramref name="maximum"/>,
        /// into <paramref name="into"/>, oldest-first.</summary>
        public static void CopyGuestbook(
            CafeLogDirector cafeLog,
            string languageCode,
            int maximum,
            List<WebHomepageGuestbookEntry> into)
        {
            into.Clear();
            CafeLogWorldMemory memory = cafeLog == null ? null : cafeLog.Memory;
            // A non-positive maximum or an empty memory leaves the list empty.
            if (memory == null || maximum <= 0 || memory.RecentMessageCount <= 0) return;
            CafeLogMessageMemoryEntry[] recent =
                new CafeLogMessageMemoryEntry[memory.RecentMessageCount];
            // Uses the returned count, which may be smaller than the array.
            int count = memory.CopyRecentMessages(recent);
            // Walking backwards keeps the last maximum qualifying entries. For example, 10 entries
            // and maximum 3 pick 9, 8, 7, and the Reverse turns them into 7, 8, 9. Skipped or
            // unrenderable entries don't count toward maximum.
            for (int i = count - 1; i >= 0 && into.Count < maximum; i--)
            {
                CafeLogMessageMemoryEntry entry = recent[i];
                if (entry == null || entry.Channel != CafeLogChannel.CustomerDialogue
                    || string.IsNullOrWhiteSpace(entry.SpeakerName)
                    || string.IsNullOrEmpty(entry.DefinitionId))
                    continue;
                string text = Render(entry, languageCode);
                if (!string.IsNullOrWhiteSpace(text))
                    into.Add(new WebHomepageGuestbookEntry(entry.SpeakerName, text));
            }
            into.Reverse();
        }

        private static string Render(CafeLogMessageMemoryEntry entry, string languageCode)
        {
            IReadOnlyList<CafeLogArgumentValue> arguments = entry.Arguments;
            CafeLogArgumentValue[] copy =
                new CafeLogArgumentValue[arguments == null ? 0 : arguments.Count];
            // The descriptor gets its own array, separate from the stored entry's arguments.
            for (int i = 0; i < copy.Length; i++) copy[i] = arguments[i];
            var descriptor = new CafeLogMessageDescriptor(
                entry.MessageId,
                entry.DefinitionId,
                entry.VariantId,
                entry.SpeakerId,
                entry.SpeakerName,
                entry.ProfileId,
                entry.Channel,
                entry.SlotIndex,
                entry.PcQuality,
                entry.RuntimeSeconds,
                entry.ThreadId,
                entry.ReplyTargetMessageId,
                entry.Priority,
                copy,
                true);
            CafeLogRealizationResult result = CafeLogRealizer.Realize(
                descriptor, CafeLogMessageCatalog.All, languageCode);
            // A failed realization returns null, and the caller skips that note.
            if (result == null || !result.Success) return null;
            return CafeLogStyleRealizer.Apply(
                result.Text, CafeLogSpeakerProfiles.GetById(entry.ProfileId), languageCode);
        }
    }

    /// <summary>Owns the homepage's one side effect: paying the banner cheque
    /// when the cafe's served counter lands on one of the round customer
    /// milestones. The cheque is a fixed window of the current earning rate,
    /// not real elapsed time.</summary>
    public sealed class WebHomepageService
    {
        /// <summary>The round customer-count milestones, ascending.</summary>
        public static IReadOnlyList<long> Milestones => MilestoneValues;

        /// <summary>
        /// 300 seconds is the five-minute cheque window.
        /// </summary>
        public const int BannerChequeSeconds = 300;
        public const string EarnSource = "Banner sponsor";
        public const string ChequeLogKey = "webhomepage.log.banner_cheque";

        /// <summary>
        /// Paid only on an exact match, so they must be the exact counts at which a cheque is due.
        /// </summary>
        private static readonly long[] MilestoneValues =
            { 10000L, 25000L, 50000L, 100000L, 250000L, 500000L, 1000000L };

        private readonly WalletService wallet;
        private readonly Func<long> counter;
        private readonly Func<bool> isUnlocked;
        private readonly Func<BigDouble> basisPerSecond;
        private readonly Action<string> postLogNote;
        /// <summary>
        /// Starts at 0 and lives only in memory, like ChequesPaidThisSession.
        /// </summary>
        private long lastPaidMilestone;

        public WebHomepageService(
            WalletService wallet,
            RuntimeEventDispatcher events,
            Func<long> counter,
            Func<bool> isUnlocked,
            Func<BigDouble> basisPerSecond,
            Action<string> postLogNote)
        {
            this.wallet = wallet ?? throw new ArgumentNullException(nameof(wallet));
            this.counter = counter ?? throw new ArgumentNullException(nameof(counter));
            this.isUnlocked = isUnlocked ?? throw new ArgumentNullException(nameof(isUnlocked));
            this.basisPerSecond = basisPerSecond ?? throw new ArgumentNullException(nameof(basisPerSecond));
            this.postLogNote = postLogNote;
            if (events != null)
            {
                // Both events just trigger a fresh read of counter; their payloads are ignored.
                events.Subscribe<CustomerLeft>(_ => OnCounterAdvanced());
                events.Subscribe<CustomerSessionRepeated>(_ => OnCounterAdvanced());
            }
        }

        /// <summary>Cheques paid during this runtime; never saved.</summary>
        public int ChequesPaidThisSession { get; private set; }

        /// <summary>How many milestones <paramref name="customers"/> has already
        /// passed.</summary>
        public static int CountPassedMilestones(long customers)
        {
            // For example, 60000 customers have passed 3 milestones (10k, 25k and 50k).
            int passed = 0;
            for (int i = 0; i < MilestoneValues.Length; i++)
                if (customers >= MilestoneValues[i]) passed++;
            return passed;
        }

        /// <summary>Cheque for the current rate: five minutes' worth at the fixed
        /// <see cref="BannerChequeSeconds"/> window, zero when the cafe earns
        /// nothing right now.</summary>
        public BigDouble PreviewCheque()
        {
            BigDouble basis = basisPerSecond();
            // A zero or negative rate yields zero, never a negative cheque. For example, 2.5 per
            // second gives 750.
            return basis > BigDouble.Zero ? basis * new BigDouble(BannerChequeSeconds) : BigDouble.Zero;
        }

        private void OnCounterAdvanced()
        {
            long customers = counter();
            // Each milestone pays at most once per runtime. A jump over a milestone, such as 9999
            // to 10001, pays nothing for it.
            if (customers <= lastPaidMilestone) return;
            if (Array.IndexOf(MilestoneValues, customers) < 0) return;
            // A locked check doesn't record the milestone, so a later event at the same exact
            // count can still pay.
            if (!isUnlocked()) return;
            // The milestone is recorded before paying, so a zero cheque or a failed Earn still
            // uses it up.
            lastPaidMilestone = customers;
            BigDouble cheque = PreviewCheque();
            if (cheque <= BigDouble.Zero) return;
            if (!wallet.Earn(cheque, EarnSource).Succeeded) return;
            ChequesPaidThisSession++;
            postLogNote?.Invoke(ResearchReceiptPayload.BuildNote(
                ChequeLogKey, new[] { ResearchReceiptPayload.Money(cheque) }));
        }
    }
}
