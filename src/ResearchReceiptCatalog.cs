/*
 * Builds the text payload for a research receipt. It takes a research definition, an optional A/B
 * choice id, and snapshots of game values taken before and after the research. BuildPayload
 * resolves which effects apply, then Resolve picks a localization key under "research.receipt."
 * and appends formatted tokens to a shared list. Both go to ResearchReceiptPayload.BuildReceipt.
 * Resolve first checks effect combinations anywhere in the list, in a fixed order, and only then
 * switches on the first effect's type. Each key always gets the same token sequence, built from
 * snapshot fields, effect values or live context modifiers.
 */
using System.Collections.Generic;

namespace InternetCafeIdle
{
    public static class ResearchReceiptCatalog
    {
        /// <summary>
        /// Every key that Resolve returns starts with this prefix, either through Key or through
        /// LinePlainKey.
        /// </summary>
        public const string KeyPrefix = "research.receipt.";
        public const string LineKey = KeyPrefix + "line";
        public const string LineChoiceKey = KeyPrefix + "line_choice";
        public const string LineSwitchKey = KeyPrefix + "line_switch";
        /// <summary>
        /// Fallback key for effects that have no receipt of their own. Every path that returns it
        /// adds no tokens.
        /// </summary>
        public const string LinePlainKey = KeyPrefix + "line_plain";
        /// <summary>
        /// GetHighestUnlockedResearcher casts the indices from one below this count down to 1 into
        /// ResearcherType, and HireCosts is indexed by the same cast value.
        /// </summary>
        public const int ResearcherTierCount = 5;
        /// <summary>
        /// ParseTrait rejects parsed traits outside 0 to TraitCount-1, because the snapshot trait
        /// arrays are indexed by the trait's integer value.
        /// </summary>
        public const int TraitCount = 5;
        /// <summary>
        /// 540 seconds. GetMeanStormHours divides this by the chance multiplier and then by 60, so
        /// a multiplier of 1.5 gives 540 / 1.5 / 60 = 6.
        /// </summary>
        const double MeanStormIntervalSeconds = 9d * 60d;
        /// <summary>
        /// Shown as the only token of the "lag_retrain" receipt, as 60 seconds.
        /// </summary>
        const float LineRetrainDelaySeconds = 60f;
        /// <summary>
        /// The peak window runs from hour 15 to hour 21. Both are emitted as clock-hour tokens
        /// after the peak arrival or pay values.
        /// </summary>
        const int PeakStartHour = 15;
        const int PeakEndHour = 21;
        /// <summary>
        /// The night window wraps past midnight, so its end hour (6) is lower than its start hour
        /// (22).
        /// </summary>
        const int NightStartHour = 22;
        const int NightEndHour = 6;

        /// <summary>
        /// Returns an empty string when definition is null. Otherwise the effects for choiceId are
        /// resolved and Resolve fills tokens and returns a full key, prefix included. Resolve reads
        /// fields of before and after with no null checks. isSwitch, the research id and the choice
        /// id go straight through to BuildReceipt.
        /// </summary>
        public static string BuildPayload(InternetCafeGameContext context, ResearchDefinition definition, string choiceId,
            bool isSwitch, ResearchReceiptSnapshot before, ResearchReceiptSnapshot after)
        {
            if (definition == null) return string.Empty;
            var effects = ResolveEffects(definition, choiceId);
            // Capacity 6 covers every branch. The largest is the ISP line case: one network name,
            // two open-PC counts and two pay values.
            var tokens = new List<string>(6);
            string keySuffix = Resolve(context, definition, effects, before, after, tokens);
            return ResearchReceiptPayload.BuildReceipt(isSwitch, definition.ResearchId, choiceId, keySuffix, tokens);
        }

        /// <summary>
        /// For ChoiceAorB research, returns the selected choice's effects, or an empty array when
        /// choiceId is null, empty or unknown. For any other mode, returns SingleChoiceEffects
        /// whatever choiceId holds. A null definition yields an empty array.
        /// </summary>
        public static IReadOnlyList<ResearchEffectDefinition> ResolveEffects(ResearchDefinition definition, string choiceId)
        {
            if (definition == null) return System.Array.Empty<ResearchEffectDefinition>();
            if (definition.ChoiceMode == ResearchChoiceMode.ChoiceAorB)
                return !string.IsNullOrEmpty(choiceId) && definition.TryGetChoice(choiceId, out var selected) ? selected.Effects : System.Array.Empty<ResearchEffectDefinition>();
            return definition.SingleChoiceEffects;
        }

        /// <summary>
        /// Maps a trait to the key fragment used by the trait_unlock, trait_value and trait_chance
        /// keys. Any trait not listed, Controls included, falls to "controls".
        /// </summary>
        public static string GetTraitKeySuffix(PcTraitType trait)
        {
            switch (trait)
            {
                case PcTraitType.FrameBurst: return "frame_burst";
                case PcTraitType.Stability: return "stability";
                case PcTraitType.BootBonus: return "boot_bonus";
                case PcTraitType.Immersion: return "immersion";
                default: return "controls";
            }
        }

        /// <summary>
        /// Returns a full localization key, not a suffix. Intern maps to the "newbie" key, and any
        /// type not listed falls to "elite".
        /// </summary>
        public static string GetResearcherTierKey(ResearcherType type)
        {
            switch (type)
            {
                case ResearcherType.Intern: return "research.researcher.tier.newbie";
                case ResearcherType.ScriptKiddie: return "research.researcher.tier.script_kiddie";
                case ResearcherType.Phreaker: return "research.researcher.tier.phreaker";
                case ResearcherType.Hacker: return "research.researcher.tier.hacker";
                default: return "research.researcher.tier.elite";
            }
        }

        /// <summary>
        /// Exact, case-sensitive match on the feature id. An unknown id returns an empty string,
        /// which Resolve turns into LinePlainKey.
        /// </summary>
        public static string GetGameFeatureKeySuffix(string featureId)
        {
            switch (featureId)
            {
                case "CheatBooklet": return "cheat_booklet";
                case "WebHomepage": return "web_homepage";
                case "FreeCell": return "freecell";
                case "SolitaireVegas": return "solitaire_vegas";
                case "DogBiscuits": return "dog_biscuits";
                case "LostAndFound": return "lost_and_found";
                case "Postcards": return "postcards";
                case "PacketSniffer": return "packet_sniffer";
                case "Overclock": return "overclock";
                case "CdPlayer": return "cd_player";
                case "WaterCooler": return "water_cooler";
                case "BombdusterCustom": return "bombduster_custom";
                case "TournamentSheet": return "tournament_sheet";
                case "DogFetch": return "dog_fetch";
                case "LicenceBestseller": return "bestseller";
                case "WaitingList": return "waiting_list";
                case "BurnInTest": return "burn_in";
                case "SpecCards": return "spec_cards";
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Returns a full key, not just a suffix. The combination checks come before the switch
        /// because they inspect every effect, not only the first. A definition with both
        /// packet-storm gameplay and a network line tier gets the lag keys, since that check runs
        /// first. Any effects after the first are ignored once the switch is reached.
        /// </summary>
        static string Resolve(InternetCafeGameContext context, ResearchDefinition definition,
            IReadOnlyList<ResearchEffectDefinition> effects, ResearchReceiptSnapshot before,
            ResearchReceiptSnapshot after, List<string> tokens)
        {
            // An empty list or a null first effect adds no tokens. Only LastKnownGoodConfig gets
            // the "gold_master" key, and everything else gets the plain line.
            if (effects == null || effects.Count == 0 || effects[0] == null)
                return definition.ResearchId == "LastKnownGoodConfig" ? Key("gold_master") : LinePlainKey;
            // The first token is always the storm length. The second depends on whether storms pay
            // extra: with LagIncomeMultiplier 1.2 the bill factor is 1.2 + 5 × 1.2 = 7.2, and
            // otherwise the added time is LagAddMultiplier × LagSeconds, e.g. 0.5 × 30 = 15 s.
            if (Has(effects, ResearchEffectType.EnablePacketStormGameplay))
            {
                tokens.Add(ResearchReceiptPayload.Seconds(after.LagSeconds));
                if (after.LagIncomeMultiplier > 1d) { tokens.Add(ResearchReceiptPayload.Multiplier(GetLagBillFactor(after))); return Key("lag_on_bill"); }
                tokens.Add(ResearchReceiptPayload.Seconds(GetLagAddedSeconds(after)));
                return Key("lag_on_time");
            }
            // Network name and open-PC pair come first. Then either a money-per-second pair or a
            // pay-multiplier pair follows, and the returned key tells which one.
            if (Has(effects, ResearchEffectType.AdvanceNetworkLineTier))
            {
                AddNetwork(context, before, after, tokens);
                return AddCustomerPay(before, after, tokens) ? Key("isp_line") : Key("isp_line_ratio");
            }
            // Same three network tokens as the line tier, followed by the customer arrival
            // interval before and after.
            if (Has(effects, ResearchEffectType.AdvanceCafeRatePlanTier))
            {
                AddNetwork(context, before, after, tokens);
                tokens.Add(ResearchReceiptPayload.Seconds(before.ArrivalSeconds));
                tokens.Add(ResearchReceiptPayload.Seconds(after.ArrivalSeconds));
                return Key("isp_customers");
            }
            // Only matches when both effect types are present. Pay tokens come first, then the
            // visit length pair, and the "_ratio" key marks the multiplier form.
            if (Has(effects, ResearchEffectType.CustomerIncomeMultiplier) && Has(effects, ResearchEffectType.SessionDurationMultiplier))
            {
                bool moneyRate = AddCustomerPay(before, after, tokens);
                tokens.Add(ResearchReceiptPayload.Seconds(before.VisitSeconds));
                tokens.Add(ResearchReceiptPayload.Seconds(after.VisitSeconds));
                return moneyRate ? Key("customer_pay_stay") : Key("customer_pay_stay_ratio");
            }
            if (Has(effects, ResearchEffectType.ResearchPointRequirementMultiplier) && Has(effects, ResearchEffectType.ResearchCostReduction))
            {
                AddPercentPair(before.PointShare, after.PointShare, tokens);
                AddPercentPair(before.PriceShare, after.PriceShare, tokens);
                return Key("points_price");
            }
            // Slot counts come first. When the old buy factor is at or below 1 there was no bonus,
            // so only the new bonus above 1 is shown: 1.0 to 1.25 gives a single token, 0.25, as a
            // percent. 1.25 to 1.5 gives the pair 0.25 and 0.5.
            if (Has(effects, ResearchEffectType.CanteenSlotBonus) && Has(effects, ResearchEffectType.CanteenBuyChanceMultiplier))
            {
                AddIntegerPair(before.CanteenSlots, after.CanteenSlots, tokens);
                if (before.CanteenBuy <= 1f) { tokens.Add(ResearchReceiptPayload.Percent(after.CanteenBuy - 1f)); return Key("canteen_slots_chance_first"); }
                AddPercentPair(before.CanteenBuy - 1f, after.CanteenBuy - 1f, tokens);
                return Key("canteen_slots_chance");
            }
            // From here on only the first effect decides the key and tokens.
            var first = effects[0];
            switch (first.EffectType)
            {
                case ResearchEffectType.ManualIncomeMultiplier:
                    AddMoneyPair(before.BestClick, after.BestClick, tokens); return Key("click_pay");
                case ResearchEffectType.ManualClickLicenceBonus:
                    // A licence bonus that leaves the best click value unchanged gets a receipt
                    // with no tokens.
                    if (after.BestClick != before.BestClick) { AddMoneyPair(before.BestClick, after.BestClick, tokens); return Key("click_pay"); }
                    return Key("licence_click_none");
                case ResearchEffectType.CustomerIncomeMultiplier:
                // Either multiplier on its own uses the customer pay tokens. The "_ratio" key is
                // chosen when the after snapshot has no positive money-per-second figure.
                case ResearchEffectType.SessionDurationMultiplier:
                    return AddCustomerPay(before, after, tokens) ? Key("customer_pay") : Key("customer_pay_ratio");
                case ResearchEffectType.CustomerIntervalMultiplier:
                    AddSecondsPair(before.ArrivalSeconds, after.ArrivalSeconds, tokens); return Key("arrivals");
                case ResearchEffectType.PeakHourCustomerIntervalMultiplier:
                    AddSecondsPair(before.PeakArrivalSeconds, after.PeakArrivalSeconds, tokens);
                    tokens.Add(ResearchReceiptPayload.ClockHour(PeakStartHour)); tokens.Add(ResearchReceiptPayload.ClockHour(PeakEndHour)); return Key("peak_arrivals");
                case ResearchEffectType.PeakHourCustomerIncomeMultiplier:
                    // This value comes from the effect's own PercentValue, not from the snapshots,
                    // unlike the peak arrival case above.
                    tokens.Add(ResearchReceiptPayload.Percent(first.PercentValue));
                    tokens.Add(ResearchReceiptPayload.ClockHour(PeakStartHour)); tokens.Add(ResearchReceiptPayload.ClockHour(PeakEndHour)); return Key("peak_pay");
                case ResearchEffectType.CustomerFriendGroupChance:
                    tokens.Add(ResearchReceiptPayload.Percent(first.FlatValue)); return Key("friend_groups");
                case ResearchEffectType.CustomerSessionRepeatChance:
                    tokens.Add(ResearchReceiptPayload.Percent(first.FlatValue)); return Key("extra_session");
                case ResearchEffectType.NightSessionDurationMultiplier:
                    AddSecondsPair(before.NightVisitSeconds, after.NightVisitSeconds, tokens);
                    tokens.Add(ResearchReceiptPayload.ClockHour(NightStartHour)); tokens.Add(ResearchReceiptPayload.ClockHour(NightEndHour)); return Key("night_visits");
                case ResearchEffectType.AdvanceNetworkConnectionTier:
                    AddNetwork(context, before, after, tokens); return Key("network");
                case ResearchEffectType.SetHallSeatCapacity:
                    AddIntegerPair(before.HallSeats, after.HallSeats, tokens); tokens.Add(ResearchReceiptPayload.Integer(after.OpenPcs)); return Key("hall");
                case ResearchEffectType.NetworkCapacityBonus:
                    AddIntegerPair(before.OpenPcs, after.OpenPcs, tokens); return Key("network_bonus");
                case ResearchEffectType.UnlockManualHold:
                    // A first unlock shows only the new hold interval. If hold was already
                    // unlocked, the receipt shows the interval change under the same key as
                    // ManualHoldIntervalCap.
                    if (!before.HoldUnlocked) { tokens.Add(ResearchReceiptPayload.Seconds(after.HoldInterval)); return Key("hold_unlock"); }
                    AddSecondsPair(before.HoldInterval, after.HoldInterval, tokens); return Key("hold_interval");
                case ResearchEffectType.ManualHoldIntervalCap:
                    AddSecondsPair(before.HoldInterval, after.HoldInterval, tokens); return Key("hold_interval");
                case ResearchEffectType.UnlockHoverClick:
                    tokens.Add(ResearchReceiptPayload.Seconds(after.HoverInterval)); return Key("hover_unlock");
                case ResearchEffectType.SetHoverClickInterval:
                    AddSecondsPair(before.HoverInterval, after.HoverInterval, tokens); return Key("hover_interval");
                case ResearchEffectType.HoverClickTableSweep:
                    // The table sweep receipt always carries the fixed count 3.
                    tokens.Add(ResearchReceiptPayload.Integer(3L)); return Key("table_sweep");
                case ResearchEffectType.ControlsOnHoldAndHoverClicks:
                    // The token is the Controls trait magnitude from the after snapshot, shown as
                    // a multiplier.
                    tokens.Add(ResearchReceiptPayload.Multiplier(after.TraitMagnitudes[(int)PcTraitType.Controls])); return Key("macro");
                case ResearchEffectType.ResearchSpeedMultiplier:
                case ResearchEffectType.ResearchStaffOutputMultiplier:
                    AddNumberPair(before.ResearchPerSecond, after.ResearchPerSecond, tokens); return Key("rp_rate");
                case ResearchEffectType.ResearchPointRequirementMultiplier:
                    AddPercentPair(before.PointShare, after.PointShare, tokens); return Key("points");
                case ResearchEffectType.ResearchCostReduction:
                    AddPercentPair(before.PriceShare, after.PriceShare, tokens); return Key("price");
                case ResearchEffectType.DualResearchPackageChance:
                    // With a dual chance already above zero, four tokens show how chance and speed
                    // changed. A first unlock shows only the new chance and speed.
                    if (before.DualChance > 0f) { AddPercentPair(before.DualChance, after.DualChance, tokens); AddPercentPair(before.DualSpeed, after.DualSpeed, tokens); return Key("dual_change"); }
                    tokens.Add(ResearchReceiptPayload.Percent(after.DualChance)); tokens.Add(ResearchReceiptPayload.Percent(after.DualSpeed)); return Key("dual");
                case ResearchEffectType.TripleResearchPackageChance:
                    tokens.Add(ResearchReceiptPayload.Percent(after.TripleChance)); tokens.Add(ResearchReceiptPayload.Percent(after.TripleSpeed)); return Key("triple");
                case ResearchEffectType.UnlockNewbie: return AddHireUnlock(context, ResearcherType.Intern, tokens);
                case ResearchEffectType.UnlockScriptKiddie: return AddHireUnlock(context, ResearcherType.ScriptKiddie, tokens);
                case ResearchEffectType.UnlockPhreaker: return AddHireUnlock(context, ResearcherType.Phreaker, tokens);
                case ResearchEffectType.UnlockHacker: return AddHireUnlock(context, ResearcherType.Hacker, tokens);
                case ResearchEffectType.UnlockElite: return AddHireUnlock(context, ResearcherType.Elite, tokens);
                case ResearchEffectType.ResearcherHireCostReduction:
                    // The tier is the highest researcher type unlocked in the live context, and
                    // its hire cost is read from both snapshots at that tier's index.
                    ResearcherType type = GetHighestUnlockedResearcher(context);
                    tokens.Add(ResearchReceiptPayload.Key(GetResearcherTierKey(type))); AddMoneyPair(before.HireCosts[(int)type], after.HireCosts[(int)type], tokens); return Key("hire_price");
                case ResearchEffectType.UnlockManualResearchAdvancedOutput:
                    AddNumberPair(before.ManualFullCharge, after.ManualFullCharge, tokens); return Key("manual_research");
                case ResearchEffectType.ManualResearchChargeFloor:
                    // GetChargeFloor prefers the live modifier when it is positive and otherwise
                    // falls back to the effect's FlatValue. The two helpers below follow the same
                    // rule.
                    tokens.Add(ResearchReceiptPayload.Percent(GetChargeFloor(context, first))); return Key("charge_floor");
                case ResearchEffectType.ManualClickResearchStaffSeconds:
                    tokens.Add(ResearchReceiptPayload.Multiplier(GetManualClickStage(context, first))); return Key("manual_click_staff_seconds");
                case ResearchEffectType.UnlockResearchChoiceSwitch:
                    return Key("choice_switch");
                case ResearchEffectType.UnlockPcTrait:
                    return AddTraitUnlock(first, after, tokens);
                case ResearchEffectType.PcTraitMagnitude:
                    // An unparsable TargetId falls back to Stability. Before and after magnitudes
                    // are each formatted by the trait's own unit.
                    PcTraitType magnitudeTrait = ParseTrait(first);
                    AddTraitValue(magnitudeTrait, before.TraitMagnitudes[(int)magnitudeTrait], tokens);
                    AddTraitValue(magnitudeTrait, after.TraitMagnitudes[(int)magnitudeTrait], tokens);
                    return Key("trait_value." + GetTraitKeySuffix(magnitudeTrait));
                case ResearchEffectType.PcTraitRateMultiplier:
                    PcTraitType rateTrait = ParseTrait(first);
                    // When neither snapshot has a positive best rate there is no chance to show.
                    // The receipt then gives the rate multiplier alone under a "_ratio" key.
                    if (before.TraitBestRates[(int)rateTrait] <= 0f && after.TraitBestRates[(int)rateTrait] <= 0f)
                    {
                        tokens.Add(ResearchReceiptPayload.Multiplier(after.TraitRateMultipliers[(int)rateTrait]));
                        return Key("trait_chance." + GetTraitKeySuffix(rateTrait) + "_ratio");
                    }
                    AddPercentPair(before.TraitBestRates[(int)rateTrait], after.TraitBestRates[(int)rateTrait], tokens);
                    return Key("trait_chance." + GetTraitKeySuffix(rateTrait));
                case ResearchEffectType.FrameBurstSecondTrigger: return Key("frame_burst_twice");
                case ResearchEffectType.BootBonusOnCanteenReturn: return Key("boot_on_return");
                case ResearchEffectType.PacketStormDurationSeconds: AddSecondsPair(before.LagSeconds, after.LagSeconds, tokens); return Key("lag_length");
                case ResearchEffectType.PacketStormChanceMultiplier:
                case ResearchEffectType.PacketStormFrequencyMultiplier:
                    // Both tokens are the mean storm interval from GetMeanStormHours, one for the
                    // before chance multiplier and one for the after.
                    tokens.Add(ResearchReceiptPayload.Hours(GetMeanStormHours(before))); tokens.Add(ResearchReceiptPayload.Hours(GetMeanStormHours(after))); return Key("lag_frequency");
                case ResearchEffectType.UpgradePacketStormPrimaryRoute:
                    // Only the after snapshot decides between the bill and time forms. Both forms
                    // then show the before and after value side by side.
                    if (after.LagIncomeMultiplier > 1d) { tokens.Add(ResearchReceiptPayload.Multiplier(GetLagBillFactor(before))); tokens.Add(ResearchReceiptPayload.Multiplier(GetLagBillFactor(after))); return Key("lag_bill"); }
                    AddSecondsPair(GetLagAddedSeconds(before), GetLagAddedSeconds(after), tokens); return Key("lag_time");
                case ResearchEffectType.PacketStormLineRetrain: tokens.Add(ResearchReceiptPayload.Seconds((double)LineRetrainDelaySeconds)); return Key("lag_retrain");
                case ResearchEffectType.PacketStormDoubleCreditChance: tokens.Add(ResearchReceiptPayload.Percent(first.FlatValue)); return Key("lag_double");
                case ResearchEffectType.UnlockHardwareTier: tokens.Add(ResearchReceiptPayload.Integer(first.Tier)); return Key("parts_tier");
                case ResearchEffectType.UnlockBuildPanel: return Key("build_tab");
                // AddPanel reads the whole effect list because a franchise panel also names the
                // region unlocked alongside it.
                case ResearchEffectType.UnlockTaskbarPanel: return AddPanel(effects, first, tokens);
                case ResearchEffectType.UnlockFranchiseRegion: tokens.Add(ResearchReceiptPayload.Key(GetRegionKey(first))); return Key("region");
                case ResearchEffectType.PcStorePricePercent:
                    AddPercentPair(before.StoreShare, after.StoreShare, tokens); return Key("store_price");
                case ResearchEffectType.BuildCostReduction:
                    AddPercentPair(before.BuildShare, after.BuildShare, tokens); return Key("build_price");
                case ResearchEffectType.ReadyPcMarkupReduction:
                    tokens.Add(ResearchReceiptPayload.Percent(GetReadyPcMarkupCut(context, first))); return Key("ready_pc_markup");
                case ResearchEffectType.ReadyPcQualityMultiplier:
                    AddMultiplierPair(before.ReadyQuality, after.ReadyQuality, tokens); return Key("ready_pc_quality");
                case ResearchEffectType.BuildQualityMultiplier:
                    AddMultiplierPair(before.BuildQuality, after.BuildQuality, tokens); return Key("build_quality");
                case ResearchEffectType.UnlockAutoBuilder:
                    tokens.Add(ResearchReceiptPayload.Integer(after.AutoBuilderTier)); return Key("auto_builder");
                case ResearchEffectType.UnlockAutoBuilderEmptyDesks: return Key("auto_builder_desks");
                case ResearchEffectType.AutoBuilderTierLimit:
                    AddIntegerPair(before.AutoBuilderTier, after.AutoBuilderTier, tokens); return Key("auto_builder_tier");
                case ResearchEffectType.UnlockDefragAllHardDrives: return Key("defrag_all");
                case ResearchEffectType.UnlockDefragMaintenanceWizard: return Key("defrag_wizard");
                case ResearchEffectType.DefragJunkCapMultiplier:
                    tokens.Add(ResearchReceiptPayload.DataSize(before.JunkCap)); tokens.Add(ResearchReceiptPayload.DataSize(after.JunkCap)); return Key("defrag_junk");
                case ResearchEffectType.DefragParallelDrives:
                    AddIntegerPair(before.DefragParallel, after.DefragParallel, tokens); return Key("defrag_parallel");
                case ResearchEffectType.DefragReclaimedMultiplier:
                    AddMultiplierPair(before.DefragReclaimed, after.DefragReclaimed, tokens); return Key("defrag_reclaimed");
                case ResearchEffectType.DefragUpgradeLevelBonus:
                    AddIntegerPair(before.DefragMaxLevel, after.DefragMaxLevel, tokens); return Key("defrag_levels");
                case ResearchEffectType.DefragLagSurchargeJunkShare:
                    tokens.Add(ResearchReceiptPayload.Percent(first.PercentValue)); return Key("defrag_lag_junk");
                case ResearchEffectType.DefragHandMoveRewardMultiplier:
                    AddMultiplierPair(before.DefragHand, after.DefragHand, tokens); return Key("defrag_hand");
                case ResearchEffectType.DefragAutomationRewardMultiplier:
                    AddMultiplierPair(before.DefragAuto, after.DefragAuto, tokens); return Key("defrag_auto");
                case ResearchEffectType.CanteenSlotBonus:
                    AddIntegerPair(before.CanteenSlots, after.CanteenSlots, tokens); return Key("canteen_slots");
                case ResearchEffectType.UnlockCanteenMachine:
                    // TargetId must be non-null here, since ToLowerInvariant is called on it
                    // directly.
                    tokens.Add(ResearchReceiptPayload.Key("canteen.machine." + first.TargetId.ToLowerInvariant())); return Key("canteen_machine");
                case ResearchEffectType.CanteenSecondVisit: return Key("canteen_second_trip");
                case ResearchEffectType.CanteenCoffeeStaffResearchSeconds:
                    tokens.Add(ResearchReceiptPayload.Seconds(first.FlatValue));
                    // The second token is the research gained: FlatValue seconds of staff output
                    // at the after rate, e.g. 30 s × 2 RP/s = 60.
                    tokens.Add(ResearchReceiptPayload.Number(first.FlatValue * after.ResearchPerSecond)); return Key("canteen_coffee");
                case ResearchEffectType.DefragCleanStaffResearchSeconds:
                case ResearchEffectType.MidnightStaffResearchSeconds:
                    tokens.Add(ResearchReceiptPayload.Seconds(first.FlatValue));
                    tokens.Add(ResearchReceiptPayload.Number(first.FlatValue * after.ResearchPerSecond));
                    // Both effect types share the same two tokens, and only the key differs by
                    // effect type.
                    return Key(first.EffectType == ResearchEffectType.DefragCleanStaffResearchSeconds ? "smartdrv" : "y2k");
                case ResearchEffectType.FullTier10SessionStaffResearch:
                    tokens.Add(ResearchReceiptPayload.Percent(first.PercentValue));
                    tokens.Add(ResearchReceiptPayload.Seconds(first.FlatValue));
                    tokens.Add(ResearchReceiptPayload.Number(first.FlatValue * after.ResearchPerSecond)); return Key("bug_reports");
                case ResearchEffectType.CanteenSaleMultiplier:
                    AddMultiplierPair(before.CanteenMoney, after.CanteenMoney, tokens); return Key("canteen_sales");
                case ResearchEffectType.CanteenPriceRaisePercent:
                    // Reads the same CanteenMoney snapshot field as the sales multiplier case,
                    // under its own key.
                    AddMultiplierPair(before.CanteenMoney, after.CanteenMoney, tokens); return Key("canteen_price_raise");
                case ResearchEffectType.CanteenProductEffectStrength:
                    AddMultiplierPair(before.CanteenStrength, after.CanteenStrength, tokens); return Key("canteen_strength");
                case ResearchEffectType.LicenceGameQualityMargin:
                    tokens.Add(ResearchReceiptPayload.Integer(after.LicenceQualityMargin));
                    // The quality margin from the after snapshot, followed by a fixed 0.5 shown as
                    // a percent.
                    tokens.Add(ResearchReceiptPayload.Percent(0.5d)); return Key("software_rendering");
                case ResearchEffectType.LicenceLanTablemateIncome:
                    tokens.Add(ResearchReceiptPayload.Percent(after.LanTablemateBonus));
                    // The tablemate bonus followed by twice that bonus.
                    tokens.Add(ResearchReceiptPayload.Percent(after.LanTablemateBonus * 2f)); return Key("lan_party");
                case ResearchEffectType.LicenceGameBonusShare:
                    tokens.Add(ResearchReceiptPayload.Percent(first.PercentValue)); return Key("bundle_games");
                case ResearchEffectType.LicenceSoftwareBonusShare:
                    tokens.Add(ResearchReceiptPayload.Percent(first.PercentValue)); return Key("bundle_software");
                case ResearchEffectType.FranchiseMissedCallRewardShare:
                    // Four tokens: the cafe count from FranchiseWorldSim for the share, 60 × share
                    // seconds (a share of 0.5 gives 30 s), then the fixed values 2 and 60 s.
                    tokens.Add(ResearchReceiptPayload.Integer(FranchiseWorldSim.GetMissedCallCafes(after.FranchiseMissedCallShare)));
                    tokens.Add(ResearchReceiptPayload.Seconds(60d * after.FranchiseMissedCallShare));
                    tokens.Add(ResearchReceiptPayload.Integer(2L)); tokens.Add(ResearchReceiptPayload.Seconds(60d)); return Key("franchise_missed_calls");
                case ResearchEffectType.FranchiseCallIntervalMultiplier:
                    // The 25 to 50 multiples of the call interval, after range first and then
                    // before range. An interval of 0.8 gives 20 s and 40 s.
                    AddSecondsPair(25d * after.FranchiseCallInterval, 50d * after.FranchiseCallInterval, tokens);
                    AddSecondsPair(25d * before.FranchiseCallInterval, 50d * before.FranchiseCallInterval, tokens);
                    return Key("franchise_call_interval");
                case ResearchEffectType.FranchiseAnsweredCallTrialCd: return Key("franchise_bulk_mail");
                case ResearchEffectType.UnlockGameFeature:
                    // Known features get a "feature." key. An unknown id gets the plain line with
                    // no tokens.
                    string feature = GetGameFeatureKeySuffix(first.TargetId);
                    return string.IsNullOrEmpty(feature) ? LinePlainKey : Key("feature." + feature);
            }
            // Reached only for an effect type that has no case above. Every case returns, so no
            // tokens have been added.
            return LinePlainKey;
        }

        static string Key(string suffix) { return KeyPrefix + suffix; }

        /// <summary>
        /// A null list or null entries are skipped rather than throwing, and the first match ends
        /// the scan.
        /// </summary>
        static bool Has(IReadOnlyList<ResearchEffectDefinition> effects, ResearchEffectType type)
        {
            for (int index = 0; effects != null && index < effects.Count; index++)
                if (effects[index] != null && effects[index].EffectType == type) return true;
            return false;
        }

        /// <summary>
        /// Adds exactly two tokens either way. It returns true for the money-per-second form, used
        /// when the after rate is above zero, and false for the pay-multiplier pair. Callers use
        /// that result to pick the key with or without "_ratio".
        /// </summary>
        static bool AddCustomerPay(ResearchReceiptSnapshot before, ResearchReceiptSnapshot after, List<string> tokens)
        {
            if (after.CustomerPerSecond > InternetCafeIdle.Numbers.BigDouble.Zero)
            {
                tokens.Add(ResearchReceiptPayload.MoneyPerSecond(before.CustomerPerSecond));
                tokens.Add(ResearchReceiptPayload.MoneyPerSecond(after.CustomerPerSecond));
                return true;
            }
            AddMultiplierPair(before.CustomerPayMultiplier, after.CustomerPayMultiplier, tokens);
            return false;
        }

        /// <summary>
        /// The network name comes from the live context, not from the snapshots. Without a current
        /// network or id, an empty key token still fills the slot, so three tokens are always
        /// added.
        /// </summary>
        static void AddNetwork(InternetCafeGameContext context, ResearchReceiptSnapshot before, ResearchReceiptSnapshot after, List<string> tokens)
        {
            var line = context != null && context.Network != null ? context.Network.CurrentNetwork : null;
            tokens.Add(line != null && !string.IsNullOrEmpty(line.Id) ? ResearchReceiptPayload.Key("so.network." + line.Id + ".name") : ResearchReceiptPayload.Key(string.Empty));
            AddIntegerPair(before.OpenPcs, after.OpenPcs, tokens);
        }

        /// <summary>
        /// The second token is the tier's live output per second, or 0 when the context or its
        /// research system is null.
        /// </summary>
        static string AddHireUnlock(InternetCafeGameContext context, ResearcherType type, List<string> tokens)
        {
            tokens.Add(ResearchReceiptPayload.Key(GetResearcherTierKey(type)));
            tokens.Add(ResearchReceiptPayload.Number(context != null && context.Research != null ? context.Research.GetResearcherOutputPerSecond(type) : 0f));
            return Key("hire_unlock");
        }

        /// <summary>
        /// Scans from the top tier down and stops at the first one unlocked. Index 0 is never
        /// tested, and a null context or no unlocked tier returns Intern.
        /// </summary>
        static ResearcherType GetHighestUnlockedResearcher(InternetCafeGameContext context)
        {
            for (int index = ResearcherTierCount - 1; index > 0; index--)
                if (context != null && context.Research != null && context.Research.IsResearcherTypeUnlocked((ResearcherType)index)) return (ResearcherType)index;
            return ResearcherType.Intern;
        }

        /// <summary>
        /// A Stability unlock adds no value token. Because ParseTrait falls back to Stability, a
        /// bad TargetId also yields the stability unlock key with no tokens.
        /// </summary>
        static string AddTraitUnlock(ResearchEffectDefinition first, ResearchReceiptSnapshot after, List<string> tokens)
        {
            PcTraitType trait = ParseTrait(first);
            if (trait != PcTraitType.Stability) AddTraitValue(trait, after.TraitMagnitudes[(int)trait], tokens);
            return Key("trait_unlock." + GetTraitKeySuffix(trait));
        }

        /// <summary>
        /// BootBonus values are formatted as seconds, Immersion as a percent, and every other trait
        /// as a multiplier.
        /// </summary>
        static void AddTraitValue(PcTraitType trait, float magnitude, List<string> tokens)
        {
            if (trait == PcTraitType.BootBonus) tokens.Add(ResearchReceiptPayload.Seconds(magnitude));
            else if (trait == PcTraitType.Immersion) tokens.Add(ResearchReceiptPayload.Percent(magnitude));
            else tokens.Add(ResearchReceiptPayload.Multiplier(magnitude));
        }

        /// <summary>
        /// Parsing ignores case. The range check also rejects numeric strings that parse to values
        /// outside the trait arrays, and every failure maps to Stability.
        /// </summary>
        static PcTraitType ParseTrait(ResearchEffectDefinition effect)
        {
            if (effect == null || !System.Enum.TryParse<PcTraitType>(effect.TargetId, true, out var trait) ||
                (int)trait < 0 || (int)trait >= TraitCount) return PcTraitType.Stability;
            return trait;
        }

        /// <summary>
        /// The target is lowercased for the key. Only the franchise panel adds a token: the first
        /// UnlockFranchiseRegion key in the same list, or an empty key when there is none. Other
        /// panels add nothing.
        /// </summary>
        static string AddPanel(IReadOnlyList<ResearchEffectDefinition> effects, ResearchEffectDefinition first, List<string> tokens)
        {
            string target = first.TargetId.ToLowerInvariant();
            if (target == "franchise")
            {
                ResearchEffectDefinition region = null;
                for (int index = 0; effects != null && index < effects.Count; index++)
                    if (effects[index] != null && effects[index].EffectType == ResearchEffectType.UnlockFranchiseRegion) { region = effects[index]; break; }
                tokens.Add(ResearchReceiptPayload.Key(region != null ? GetRegionKey(region) : string.Empty));
            }
            return Key("panel." + target);
        }

        /// <summary>
        /// TargetId must be non-null. The key is built from its lowercased value.
        /// </summary>
        static string GetRegionKey(ResearchEffectDefinition effect) { return "franchise.region." + effect.TargetId.ToLowerInvariant(); }

        /// <summary>
        /// A live floor above zero wins over the effect's FlatValue, so the receipt can show the
        /// value already in force.
        /// </summary>
        static float GetChargeFloor(InternetCafeGameContext context, ResearchEffectDefinition effect)
        {
            var modifiers = context != null && context.Research != null ? context.Research.Modifiers : null;
            return modifiers != null && modifiers.ManualResearchChargeFloor > 0f ? modifiers.ManualResearchChargeFloor : effect.FlatValue;
        }

        static float GetManualClickStage(InternetCafeGameContext context, ResearchEffectDefinition effect)
        {
            var modifiers = context != null && context.Research != null ? context.Research.Modifiers : null;
            return modifiers != null && modifiers.ManualClickResearchStaffSeconds > 0f ? modifiers.ManualClickResearchStaffSeconds : effect.FlatValue;
        }

        static float GetReadyPcMarkupCut(InternetCafeGameContext context, ResearchEffectDefinition effect)
        {
            var modifiers = context != null && context.Research != null ? context.Research.Modifiers : null;
            return modifiers != null && modifiers.ReadyPcMarkupReduction > 0f ? modifiers.ReadyPcMarkupReduction : effect.PercentValue;
        }

        /// <summary>
        /// Works out to six times the multiplier, so 1.5 gives 9.
        /// </summary>
        static double GetLagBillFactor(ResearchReceiptSnapshot value)
        {
            double multiplier = value.LagIncomeMultiplier;
            return multiplier + 5d * multiplier;
        }

        /// <summary>
        /// Storm length scaled by the added-time multiplier, e.g. 30 s × 0.5 = 15 s.
        /// </summary>
        static double GetLagAddedSeconds(ResearchReceiptSnapshot value) { return value.LagAddMultiplier * value.LagSeconds; }

        static double GetMeanStormHours(ResearchReceiptSnapshot value)
        {
            // A chance multiplier of zero or below is treated as 1, which also prevents a division
            // by zero.
            double chance = value.LagChanceMultiplier > 0f ? value.LagChanceMultiplier : 1d;
            return MeanStormIntervalSeconds / chance / 60d;
        }

        /// <summary>
        /// Each pair helper appends the before value and then the after value, so it always adds
        /// two tokens in that order.
        /// </summary>
        static void AddMoneyPair(InternetCafeIdle.Numbers.BigDouble before, InternetCafeIdle.Numbers.BigDouble after, List<string> tokens) { tokens.Add(ResearchReceiptPayload.Money(before)); tokens.Add(ResearchReceiptPayload.Money(after)); }
        static void AddSecondsPair(double before, double after, List<string> tokens) { tokens.Add(ResearchReceiptPayload.Seconds(before)); tokens.Add(ResearchReceiptPayload.Seconds(after)); }
        static void AddPercentPair(double before, double after, List<string> tokens) { tokens.Add(ResearchReceiptPayload.Percent(before)); tokens.Add(ResearchReceiptPayload.Percent(after)); }
        static void AddMultiplierPair(double before, double after, List<string> tokens) { tokens.Add(ResearchReceiptPayload.Multiplier(before)); tokens.Add(ResearchReceiptPayload.Multiplier(after)); }
        static void AddNumberPair(double before, double after, List<string> tokens) { tokens.Add(ResearchReceiptPayload.Number(before)); tokens.Add(ResearchReceiptPayload.Number(after)); }
        static void AddIntegerPair(long before, long after, List<string> tokens) { tokens.Add(ResearchReceiptPayload.Integer(before)); tokens.Add(ResearchReceiptPayload.Integer(after)); }
    }
}
