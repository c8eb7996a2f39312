/*
 * Keeps lifetime income totals per source and a count of served sessions, fed by MoneyEarned,
 * CustomerLeft and CustomerSessionRepeated events, and shows them as a tree of report keys under a
 * root hive key. Each key carries a refresh callback, and Refresh runs these callbacks through one
 * shared writer, bracketed by Begin and End, then increments Revision. Wallet source strings map
 * to a fixed set of source keys, and any unmapped source is counted as "other". Totals are saved
 * with CaptureState and restored with Restore, while RestoreLegacy splits older aggregate totals
 * into legacy customer and unsorted buckets. Customer income per second is computed at most once
 * per refresh pass.
 */
using System;
using System.Collections.Generic;
using InternetCafeIdle.Numbers;
using UnityEngine;

namespace InternetCafeIdle
{
    public sealed class ReportsService
    {
        public const string TaskbarPanelId = "Reports";
        public const string HiveName = "HKEY_INTERNET_CAFE";
        public const string IncomeKeyId = "Income";
        public const string CustomersKeyId = "Customers";
        public const string PcsKeyId = "PCs";
        public const string NetworkKeyId = "Network";
        public const string ResearchKeyId = "Research";
        public const string LicencesKeyId = "Licences";

        private readonly InternetCafeGameContext context;
        /// <summary>
        /// Keyed by the id passed to RegisterKey, compared ordinally and case-sensitively; the root
        /// is stored under HiveName.
        /// </summary>
        private readonly Dictionary<string, ReportsKey> keysById;
        /// <summary>
        /// Maps MoneyEarned.Source strings to income source keys, and a later RegisterIncomeSource
        /// call overwrites an existing mapping.
        /// </summary>
        private readonly Dictionary<string, string> sourceKeyByWalletSource;
        /// <summary>
        /// Holds only positive totals, because OnMoneyEarned drops amounts at or below zero and
        /// Restore skips them.
        /// </summary>
        private readonly Dictionary<string, BigDouble> lifetimeIncome;
        /// <summary>
        /// These two lists stay parallel: incomeSourceValueIds[i] is "income_" plus
        /// incomeSourceOrder[i], and RefreshIncome writes lines in this registration order.
        /// </summary>
        private readonly List<string> incomeSourceOrder;
        private readonly List<string> incomeSourceValueIds;
        /// <summary>
        /// Optional per-source callbacks; a source without an entry is always listed.
        /// </summary>
        private readonly Dictionary<string, Func<bool>> incomeSourceVisibility;
        private readonly ReportsKeyWriter writer;
        private readonly ReportsResearchModifiers researchModifiers;
        /// <summary>
        /// Cache for GetCustomerIncomePerSecond, cleared at the start of each Refresh so that the
        /// Income and Licences keys share one computation within a pass.
        /// </summary>
        private bool customerRateValid;
        private BigDouble customerRate;
        private BigDouble customerRateLicenceShare;
        public ReportsKey Root { get; }
        public long SessionsServed { get; private set; }
        /// <summary>
        /// Increments once per Refresh call, whether that call refreshes all keys or only one.
        /// </summary>
        public int Revision { get; private set; }
        public ReportsService(InternetCafeGameContext context)
        {
            keysById = new Dictionary<string, ReportsKey>(StringComparer.Ordinal);
            sourceKeyByWalletSource = new Dictionary<string, string>(StringComparer.Ordinal);
            lifetimeIncome = new Dictionary<string, BigDouble>(StringComparer.Ordinal);
            incomeSourceOrder = new List<string>();
            incomeSourceValueIds = new List<string>();
            incomeSourceVisibility = new Dictionary<string, Func<bool>>(StringComparer.Ordinal);
            writer = new ReportsKeyWriter();
            this.context = context;
            // The root is created and stored first, so RegisterKey can fall back to it as the
            // parent.
            Root = new ReportsKey(HiveName, "root", null, RefreshRoot);
            keysById[HiveName] = Root;
            // Built-in sources are added in this order, which is the order RefreshIncome lists
            // them.
            AddIncomeSource("customer_sessions");
            AddIncomeSource("customer_tips");
            AddIncomeSource("pc_traits");
            AddIncomeSource("customer_legacy");
            AddIncomeSource("lag_invoices");
            AddIncomeSource("manual_clicks");
            AddIncomeSource("mini_games");
            AddIncomeSource("other");
            AddIncomeSource("unsorted");
            sourceKeyByWalletSource["Customer session"] = "customer_sessions";
            sourceKeyByWalletSource["Customer tip"] = "customer_tips";
            sourceKeyByWalletSource["Lag surcharge invoice"] = "lag_invoices";
            sourceKeyByWalletSource["Manual PC click"] = "manual_clicks";
            sourceKeyByWalletSource["Bombduster"] = "mini_games";
            sourceKeyByWalletSource["SyveTra"] = "mini_games";
            sourceKeyByWalletSource["Solitaire"] = "mini_games";
            sourceKeyByWalletSource["Caldara"] = "mini_games";
            sourceKeyByWalletSource["Glxy"] = "mini_games";
            sourceKeyByWalletSource["FatalFight"] = "mini_games";
            sourceKeyByWalletSource["FatalFightLadder"] = "mini_games";
            sourceKeyByWalletSource["Core"] = "mini_games";
            sourceKeyByWalletSource["Flaw"] = "mini_games";
            sourceKeyByWalletSource["Hell"] = "mini_games";
            sourceKeyByWalletSource["PartWay"] = "mini_games";
            sourceKeyByWalletSource["Rpm"] = "mini_games";
            sourceKeyByWalletSource["Kings"] = "mini_games";
            sourceKeyByWalletSource["LIGA98"] = "mini_games";
            // Every PcTraitType name maps to pc_traits, so earnings reported under a trait name
            // are totalled together.
            foreach (string traitName in Enum.GetNames(typeof(PcTraitType)))
                sourceKeyByWalletSource[traitName] = "pc_traits";
            RegisterKey(IncomeKeyId, RefreshIncome);
            RegisterKey(CustomersKeyId, RefreshCustomers);
            RegisterKey(PcsKeyId, RefreshPcs);
            RegisterKey(NetworkKeyId, RefreshNetwork);
            RegisterKey(ResearchKeyId, RefreshResearch);
            researchModifiers = new ReportsResearchModifiers(context);
            // Registered after Research so the parent lookup finds it; if Research were not yet
            // registered, the key would attach to the root.
            RegisterKey("Modifiers", researchModifiers.Write, ResearchKeyId);
            RegisterKey(LicencesKeyId, RefreshLicences,
                isVisible: () => IsLicencesPanelUnlocked);
            // The null-conditional calls skip subscription when there is no context or event bus.
            context?.Events?.Subscribe<MoneyEarned>(OnMoneyEarned);
            // Each ended or repeated session adds one to the count, and nothing ever subtracts
            // from it.
            context?.Events?.Subscribe<CustomerLeft>(_ => SessionsServed++);
            context?.Events?.Subscribe<CustomerSessionRepeated>(_ => SessionsServed++);
        }
        public bool IsPanelUnlocked
        {
            get
            {
                return context?.Research?.Modifiers != null &&
                       context.Research.Modifiers.IsTaskbarPanelUnlocked(TaskbarPanelId);
            }
        }
        private bool IsLicencesPanelUnlocked
        {
            get
            {
                return context?.Research?.Modifiers != null &&
                       context.Research.Modifiers.IsTaskbarPanelUnlocked(LicencesKeyId);
            }
        }
        /// <summary>
        /// Returns null for a blank id, and for a duplicate id returns the existing key, ignoring
        /// the new refresh, parent and visibility. An empty or unknown parentId attaches the key to
        /// Root. The second constructor argument is the id lowercased with the invariant culture.
        /// </summary>
        public ReportsKey RegisterKey(string id, Action<ReportsKeyWriter> refresh, string parentId = null,
            Func<bool> isVisible = null)
        {
            if (string.IsNullOrWhiteSpace(id))
                return null;
            if (keysById.TryGetValue(id, out ReportsKey existing))
                return existing;
            ReportsKey parent = Root;
            // A failed TryGetValue sets parent to null, so it has to be reset to Root here.
            if (!string.IsNullOrEmpty(parentId) && !keysById.TryGetValue(parentId, out parent))
                parent = Root;
            var key = new ReportsKey(id, id.ToLowerInvariant(), parent, refresh, isVisible);
            keysById[id] = key;
            return key;
        }
        public bool TryGetKey(string id, out ReportsKey key)
        {
            key = null;
            // A null id returns false before the lookup, because Dictionary throws on a null key.
            return id != null && keysById.TryGetValue(id, out key);
        }
        /// <summary>
        /// Blank arguments are ignored. A new sourceKey is appended to the display order. Several
        /// wallet sources may share one key, and their earnings then add into one total.
        /// </summary>
        public void RegisterIncomeSource(string walletSource, string sourceKey, Func<bool> isVisible = null)
        {
            if (string.IsNullOrEmpty(walletSource) || string.IsNullOrWhiteSpace(sourceKey))
            {
                return;
            }
            sourceKeyByWalletSource[walletSource] = sourceKey;
            AddIncomeSource(sourceKey);
            if (isVisible != null)
                incomeSourceVisibility[sourceKey] = isVisible;
        }
        public bool HasLegacyCustomerHistory
        {
            // True only when RestoreLegacy or a restored save recorded a positive customer_legacy
            // total.
            get { return GetLifetimeIncome("customer_legacy") > BigDouble.Zero; }
        }
        public BigDouble GetLifetimeIncome(string sourceKey)
        {
            // A null or unknown key reads as zero, so callers can add to the result without
            // checking first.
            return sourceKey != null && lifetimeIncome.TryGetValue(sourceKey, out BigDouble income) ? income : BigDouble.Zero;
        }
        public void Refresh()
        {
            // The rate cache is invalidated before any callback runs, so customer income is
            // recomputed once for this pass.
            customerRateValid = false;
            foreach (KeyValuePair<string, ReportsKey> pair in keysById)
            {
                RefreshValues(pair.Value);
            }
            Revision++;
        }
        /// <summary>
        /// Refreshes only this key's own values; its children are left as they were.
        /// </summary>
        public void Refresh(ReportsKey key)
        {
            customerRateValid = false;
            RefreshValues(key);
            Revision++;
        }
        public ReportsSaveData CaptureState()
        {
            // One row per source that has a positive total; sources with no income are not
            // written.
            var state = new ReportsSaveData { sessionsServed = SessionsServed };
            foreach (KeyValuePair<string, BigDouble> pair in lifetimeIncome)
            {
                state.incomeBySource.Add(new ReportsIncomeSaveData
                {
                    key = pair.Key,
                    amount = BigDoubleSaveData.FromBigDouble(pair.Value)
                });
            }
            return state;
        }
        public void Restore(ReportsSaveData data)
        {
            // Clearing first makes Restore replace the totals rather than merge with them.
            lifetimeIncome.Clear();
            // Null data resets the count to 0, and a negative saved count is clamped to 0.
            SessionsServed = Math.Max(0L, data != null ? data.sessionsServed : 0L);
            if (data?.incomeBySource == null)
            {
                return;
            }
            for (int i = 0; i < data.incomeBySource.Count; i++)
            {
                ReportsIncomeSaveData row = data.incomeBySource[i];
                BigDouble amount = row?.amount != null
                    ? row.amount.ToBigDouble()
                    : BigDouble.Zero;
                // Rows that are null, have a blank key or hold a non-positive amount are skipped.
                // Duplicate keys are summed: rows "other" 5 and "other" 3 restore "other" as 8.
                if (row == null || string.IsNullOrWhiteSpace(row.key) || amount <= BigDouble.Zero)
                {
                    continue;
                }
                lifetimeIncome[row.key] = GetLifetimeIncome(row.key) + amount;
            }
        }
        /// <summary>
        /// Example: totalEarned 100 and totalCustomerIncome 70 give customer_legacy 70 and unsorted
        /// 30. With customer income 120, unsorted is Max(0, -20) = 0, so only customer_legacy 120
        /// is stored.
        /// </summary>
        public void RestoreLegacy(BigDouble totalEarned, BigDouble totalCustomerIncome)
        {
            // Restore(null) clears all totals and resets SessionsServed to 0 before the legacy
            // split is applied.
            Restore(null);
            BigDouble customerIncome = BigDouble.Max(BigDouble.Zero, totalCustomerIncome);
            BigDouble unsorted = BigDouble.Max(BigDouble.Zero, totalEarned - customerIncome);
            if (customerIncome > BigDouble.Zero)
            {
                lifetimeIncome["customer_legacy"] = customerIncome;
            }
            if (unsorted > BigDouble.Zero)
            {
                lifetimeIncome["unsorted"] = unsorted;
            }
        }
        private void OnMoneyEarned(MoneyEarned earned)
        {
            // Zero and negative amounts never reach the totals.
            if (earned.Amount <= BigDouble.Zero)
            {
                return;
            }
            string sourceKey;
            // A null source or an unmapped source string is counted as "other".
            sourceKey = earned.Source != null &&
                sourceKeyByWalletSource.TryGetValue(earned.Source, out string mapped)
                ? mapped : "other";
            lifetimeIncome[sourceKey] = GetLifetimeIncome(sourceKey) + earned.Amount;
        }
        private void AddIncomeSource(string sourceKey)
        {
            // Duplicates are rejected here so the two parallel lists stay the same length and keep
            // the same order.
            if (incomeSourceOrder.Contains(sourceKey))
                return;
            incomeSourceOrder.Add(sourceKey);
            incomeSourceValueIds.Add("income_" + sourceKey);
        }
        private void RefreshValues(ReportsKey key)
        {
            if (key?.Refresher == null)
                return;
            // One writer is shared by all keys, so each refresh must run between Begin and End for
            // its key.
            writer.Begin(key);
            key.Refresher(writer);
            writer.End();
        }
        private void RefreshRoot(ReportsKeyWriter values)
        {
            values.Text("cafe_name", context.State.CafeName);
            values.Text("game_date", RegionalFormat.FormatGameDateTime(context.State.CurrentTime));
            values.Text("playtime", PlaytimeService.FormatDuration(
                context.Playtime != null ? context.Playtime.TotalSeconds : 0.0));
        }
        private void RefreshIncome(ReportsKeyWriter values)
        {
            values.MoneyPerSecond("customer_income_per_second",
                GetCustomerIncomePerSecond(out BigDouble licenceShare));
            values.Money("lifetime_earned", context.Wallet.TotalEarned);
            values.Money("lifetime_spent", context.Wallet.TotalSpent);
            values.Money("cash_on_hand", context.Wallet.CurrentMoney);
            for (int i = 0; i < incomeSourceOrder.Count; i++)
            {
                string sourceKey = incomeSourceOrder[i];
                // These two buckets come only from older saves, so they are listed only when they
                // hold a positive total.
                if ((sourceKey == "unsorted" || sourceKey == "customer_legacy") &&
                    GetLifetimeIncome(sourceKey) <= BigDouble.Zero)
                    continue;
                // A hidden source still appears once it has earned something, so recorded income
                // never disappears from the list.
                if (incomeSourceVisibility.TryGetValue(sourceKey, out Func<bool> visible) &&
                    !visible() && GetLifetimeIncome(sourceKey) <= BigDouble.Zero)
                    continue;
                values.Money(incomeSourceValueIds[i], GetLifetimeIncome(sourceKey));
            }
        }
        private void RefreshCustomers(ReportsKeyWriter values)
        {
            CustomerRuntimeState runtime = context.Customers.State;
            // After a legacy import the session count only covers sessions since that import, so
            // the value is written under a different id.
            values.Count(HasLegacyCustomerHistory ? "sessions_since_update" : "sessions_served",
                SessionsServed);
            values.Count("sessions_in_progress", runtime.ActiveSessions.Count);
            values.Count("turned_away", runtime.BlockedCustomerAttempts);
            values.Money("lifetime_customer_income", runtime.TotalCustomerIncome);
        }
        private void RefreshPcs(ReportsKeyWriter values)
        {
            int installed = 0;
            int active = 0;
            PcRuntime best = null;
            BigDouble bestRevenue = BigDouble.Zero;
            var slots = context.Pcs.Slots;
            // A null slot list counts as empty, and slots with no PC are skipped.
            for (int i = 0; slots != null && i < slots.Count; i++)
            {
                PcSlotRuntime slot = slots[i];
                if (slot?.Pc == null)
                    continue;
                installed++;
                if (slot.IsActive)
                    active++;
                BigDouble revenue = slot.Pc.TotalCustomerRevenue + slot.Pc.TotalManualRevenue;
                // The strict comparison keeps the earliest PC on a tie. With no PCs installed,
                // best stays null, the "none" text is shown and the revenue is zero.
                if (best == null || revenue > bestRevenue)
                {
                    best = slot.Pc;
                    bestRevenue = revenue;
                }
            }
            values.Count("installed_pcs", installed);
            values.Count("active_pcs", active);
            values.Count("desk_slots", context.State.PhysicalPcSlotCount);
            values.Count("manual_clicks", context.State.TotalSuccessfulManualClicks);
            values.Text("best_pc", best != null ? best.PcName : Loc.Get("reports.data.none"));
            values.Money("best_pc_lifetime_revenue", bestRevenue);
        }
        private void RefreshNetwork(ReportsKeyWriter values)
        {
            NetworkService network = context.Network;
            values.Text("connection", network?.CurrentNetwork != null
                ? network.CurrentNetwork.DisplayName : Loc.Get("reports.data.none"));
            values.Count("capacity", network != null ? network.GetNetworkCapacity() : 0);
            values.Count("median_ping_ms", network != null ? network.GetMedianPingMs() : 0);
            values.Count("line_quality_percent", network != null ? network.GetLineQualityPercent() : 0);
            values.Money("lag_surcharge_income", GetLifetimeIncome("lag_invoices"));
        }
        private void RefreshResearch(ReportsKeyWriter values)
        {
            ResearchService research = context.Research;
            int total = 0;
            int completed = 0;
            var definitions = research.GetResearchDefinitions();
            // Repeatable research is left out of both the completed and total counts, and null
            // entries are skipped.
            for (int i = 0; definitions != null && i < definitions.Count; i++)
            {
                ResearchDefinition definition = definitions[i];
                if (definition == null || definition.Repeatable)
                    continue;
                total++;
                if (research.IsResearchCompleted(definition.ResearchId))
                    completed++;
            }
            values.Count("completed", completed);
            values.Count("total", total);
            values.Count("researchers", research.State.TotalResearcherCount);
            values.Text("points_per_second", Loc.Format("reports.format.research_per_second",
                RegionalFormat.FormatNumber(research.GetTotalResearchOutputPerSecond(), "0.##")));
        }
        private void RefreshLicences(ReportsKeyWriter values)
        {
            LicenceService licences = context.Licences;
            int maxed = 0;
            var catalog = licences.Catalog;
            for (int i = 0; catalog != null && i < catalog.Count; i++)
            {
                if (licences.IsMaxed(catalog[i].Key))
                    maxed++;
            }
            // Only the licence share is used here; the returned total rate is discarded.
            GetCustomerIncomePerSecond(out BigDouble total);
            values.Count("owned_titles", licences.OwnedLicenceCount);
            values.Count("catalog_titles", catalog != null ? catalog.Count : 0);
            values.Count("gold_editions", maxed);
            values.MoneyPerSecond("licence_income_per_second", total);
        }
        /// <summary>
        /// Returns the cached rate and licence share, computing both only on the first call after a
        /// Refresh.
        /// </summary>
        private BigDouble GetCustomerIncomePerSecond(out BigDouble licenceShare)
        {
            if (!customerRateValid)
            {
                customerRate = ComputeCustomerIncomePerSecond(out customerRateLicenceShare);
                customerRateValid = true;
            }
            licenceShare = customerRateLicenceShare;
            return customerRate;
        }
        private BigDouble ComputeCustomerIncomePerSecond(out BigDouble licenceShare)
        {
            BigDouble total = BigDouble.Zero;
            BigDouble withoutLicences = BigDouble.Zero;
            var slots = context.Pcs.Slots;
            for (int i = 0; slots != null && i < slots.Count; i++)
            {
                PcSlotRuntime slot = slots[i];
                // Only active slots add to the rate.
                if (slot == null || !slot.IsActive)
                    continue;
                BigDouble perSecond = context.Customers.GetIncomePerSecond(slot.SlotIndex);
                // Without a licence service the multiplier is 1, so the slot contributes no
                // licence share.
                float multiplier = context.Licences != null
                    ? context.Licences.GetCustomerIncomeMultiplier(slot.Pc) : 1f;
                total += perSecond;
                // A multiplier above 1 is taken out to find the base rate: 30 per second at 1.5
                // gives a base of 20, so the licence share gains 10. A multiplier of 1 or less
                // counts the full rate as base.
                withoutLicences += multiplier > 1f
                    ? BigDouble.Divide(perSecond, new BigDouble(multiplier)) : perSecond;
            }
            // Clamped so the licence share is never reported below zero.
            licenceShare = BigDouble.Max(BigDouble.Zero, total - withoutLicences);
            return total;
        }
    }
}
