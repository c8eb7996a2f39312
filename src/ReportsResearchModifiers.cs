/*
 * Builds a list of report rows, one per active research bonus, that shows the bonus's current
 * value. Collect first gathers every effect granted by completed research into a set of integer
 * keys. For choice research, only the selected choice counts. It then runs a fixed sequence of
 * per-area builders, and each one adds a row only when the matching effect is owned and its live
 * value differs from neutral. Rows accumulate in a single reused list that is cleared on every
 * call, so Write, or any caller of Collect, must use the result before the next call.
 */
using System;
using System.Collections.Generic;

namespace InternetCafeIdle
{
    /// <summary>
    /// Rows for the effects of completed research that are currently active.
    /// </summary>
    public sealed class ReportsResearchModifiers
    {
        public const string KeyId = "Modifiers";
        /// <summary>
        /// Average gap between packet storms at the base chance. The lag frequency row divides it
        /// by the storm chance multiplier and converts it to minutes.
        /// </summary>
        private const double MeanStormIntervalSeconds = 540d;
        /// <summary>
        /// Night window bounds, used only as the hour labels on the night visits row.
        /// </summary>
        private const int NightStartHour = 22;
        private const int NightEndHour = 6;
        /// <summary>
        /// Tolerance for float comparisons, so a multiplier of exactly 1, or one that only drifts
        /// from 1 by rounding, produces no row.
        /// </summary>
        private const float Epsilon = 0.0001f;
        private const string MultiplierKey = "reports.format.multiplier";
        private const string SecondsKey = "reports.format.seconds";
        /// <summary>
        /// Format key for rows that only state a feature is on; such rows carry an empty argument
        /// array.
        /// </summary>
        private const string OnKey = "reports.format.modifiers.on";

        private readonly InternetCafeGameContext context;
        /// <summary>
        /// Keys of every effect granted by completed research, built by CollectOwnedEffects and
        /// read by the Owns and OwnsTrait checks. It is rebuilt from scratch on each Collect.
        /// </summary>
        private readonly HashSet<int> ownedEffects = new HashSet<int>();
        /// <summary>
        /// Reused output buffer returned by Collect; each Collect clears and refills it.
        /// </summary>
        private readonly List<ReportsModifierRow> rows = new List<ReportsModifierRow>();

        public ReportsResearchModifiers(InternetCafeGameContext context)
        {
            this.context = context;
        }

        /// <summary>
        /// Pushes each collected row to the writer under its value id, with the row's own formatted
        /// text. The order follows the builder sequence in Collect.
        /// </summary>
        public void Write(ReportsKeyWriter values)
        {
            IReadOnlyList<ReportsModifierRow> collected = Collect();
            for (int index = 0; index < collected.Count; index++)
            {
                values.Text(collected[index].ValueId, collected[index].FormatData());
            }
        }

        /// <summary>
        /// Returns a cached list. Its contents stay valid until the next call.
        /// </summary>
        public IReadOnlyList<ReportsModifierRow> Collect()
        {
            rows.Clear();

            // A null context or research service leaves modifiers null and returns an empty list.
            // The builders below can then read context members without null checks.
            ResearchService research = context?.Research;
            ResearchModifiers modifiers = research?.Modifiers;
            // The list also stays empty when no research has been completed or none of it carries
            // effects.
            if (modifiers == null || !CollectOwnedEffects(research))
            {
                return rows;
            }

            // Order here fixes the row order in the report: customers, clicks, research, traits,
            // lag, shop, defrag, canteen, builder, licences, franchise, features.
            AddCustomerRows(modifiers);
            AddClickRows(modifiers);
            AddResearchRows(modifiers);
            AddTraitRows(modifiers);
            AddLagRows(modifiers);
            AddShopRows(modifiers);
            AddDefragRows(modifiers);
            AddCanteenRows(modifiers);
            AddAutoBuilderRows(modifiers);
            AddLicenceRows(modifiers);
            AddFranchiseRows(modifiers);
            AddFeatureRows(modifiers);
            return rows;
        }

        public static string FormatMultiplier(double value)
        {
            // Values within 0.005 of a whole number print without decimals: 2.003 prints as "2",
            // while 1.25 is printed with two fixed decimals.
            double nearestWhole = Math.Round(value);
            return Math.Abs(value - nearestWhole) < 0.005
                ? RegionalFormat.FormatNumber(nearestWhole, "0")
                : RegionalFormat.FormatFixed(value, 2, false);
        }

        public static string FormatSeconds(double seconds)
        {
            return RegionalFormat.FormatNumber(seconds, "0.#");
        }

        public static string FormatShare(double ratio)
        {
            // Takes a fraction rather than a percent number, so 0.25 stands for a quarter.
            return RegionalFormat.FormatRatioAsPercent(ratio, 0, 1);
        }

        private void AddCustomerRows(ResearchModifiers modifiers)
        {
            CustomerService customers = context.Customers;
            NetworkService network = context.Network;

            if (Owns(ResearchEffectType.CustomerIncomePercent,
                    ResearchEffectType.CustomerIncomeMultiplier,
                    ResearchEffectType.AdvanceCafeRatePlanTier))
            {
                // The shown pay multiplier combines research with the network line multiplier,
                // using 1 when there is no network service. For example, 1.2 from research times
                // 1.5 from the network gives 1.8, shown as "1.80" under the two-decimal format.
                float incomeMultiplier = modifiers.CustomerIncomeMultiplier *
                    (network != null ? network.GetCustomerIncomeMultiplier() : 1f);
                if (incomeMultiplier > Epsilon + 1f)
                {
                    AddMultiplier("customer_pay", incomeMultiplier);
                }
            }

            if (Owns(ResearchEffectType.PcOutputMultiplier, ResearchEffectType.AdvanceNetworkLineTier) &&
                modifiers.PcOutputMultiplier > Epsilon + 1f)
            {
                AddMultiplier("pc_income", modifiers.PcOutputMultiplier);
            }

            // Interval and visit length rows show the resulting mean seconds whenever an effect is
            // owned, with no check against a neutral value, unlike the multiplier rows.
            if (customers != null && Owns(ResearchEffectType.CustomerIntervalPercent,
                    ResearchEffectType.CustomerIntervalMultiplier,
                    ResearchEffectType.AdvanceCafeRatePlanTier))
            {
                rows.Add(new ReportsModifierRow("arrival_interval", SecondsKey, new[]
                {
                    FormatSeconds(customers.GetMeanArrivalIntervalSeconds(false))
                }));
            }

            if (customers != null && Owns(ResearchEffectType.CustomerSessionDurationPercent,
                    ResearchEffectType.SessionDurationMultiplier,
                    ResearchEffectType.AdvanceCafeRatePlanTier))
            {
                rows.Add(new ReportsModifierRow("visit_length", SecondsKey, new[]
                {
                    FormatSeconds(customers.GetMeanSessionSeconds(false))
                }));
            }

            // Both peak effects share one "peak_hours" row. The pay bonus wins when it is above 1,
            // and the rush row is used only otherwise, and only while the interval multiplier is
            // below 1.
            bool hasPeakHourBonus = Owns(ResearchEffectType.PeakHourCustomerIncomeMultiplier);
            bool hasPeakHourRush = Owns(ResearchEffectType.PeakHourCustomerIntervalMultiplier);
            if (hasPeakHourBonus || hasPeakHourRush)
            {
                // With the lunch rush owned, the start label lists the 12 to 14 window before the
                // 15:00 evening start; the end hour comes from CafeHourWindows.
                string peakStart = FormatPeakStart(modifiers);
                string peakEnd = FormatHour(CafeHourWindows.GetEveningPeakEndHour(modifiers));

                if (modifiers.PeakHourCustomerIncomeMultiplier > Epsilon + 1f)
                {
                    rows.Add(new ReportsModifierRow("peak_hours", "reports.format.modifiers.peak_pay", new[]
                    {
                        FormatMultiplier(modifiers.PeakHourCustomerIncomeMultiplier),
                        peakStart,
                        peakEnd
                    }));
                }
                else if (customers != null && modifiers.PeakHourCustomerIntervalMultiplier < 1f - Epsilon)
                {
                    rows.Add(new ReportsModifierRow("peak_hours", "reports.format.modifiers.peak_rush", new[]
                    {
                        FormatSeconds(customers.GetMeanArrivalIntervalSeconds(true)),
                        peakStart,
                        peakEnd
                    }));
                }
            }

            if (Owns(ResearchEffectType.NightSessionDurationMultiplier) &&
                modifiers.NightSessionDurationMultiplier > Epsilon + 1f)
            {
                rows.Add(new ReportsModifierRow("night_visits", "reports.format.modifiers.night", new[]
                {
                    FormatMultiplier(modifiers.NightSessionDurationMultiplier),
                    FormatHour(NightStartHour),
                    FormatHour(NightEndHour)
                }));
            }

            // Chance values are stored as fractions and shown as shares, so 0.1 is a tenth of
            // visits.
            if (Owns(ResearchEffectType.CustomerFriendGroupChance) &&
                modifiers.CustomerFriendGroupChance > 0f)
            {
                AddShare("friend_groups", modifiers.CustomerFriendGroupChance);
            }

            if (Owns(ResearchEffectType.CustomerSessionRepeatChance) &&
                modifiers.CustomerSessionRepeatChance > 0f)
            {
                AddShare("extra_session", modifiers.CustomerSessionRepeatChance);
            }
        }

        private void AddClickRows(ResearchModifiers modifiers)
        {
            // Click power and manual income both scale a click, so the row shows their product.
            // For example, 1.5 times 2 gives 3, printed as "3".
            float clickMultiplier = modifiers.ManualClickPowerMultiplier * modifiers.ManualIncomeMultiplier;
            if (Owns(ResearchEffectType.ManualIncomeMultiplier) &&
                clickMultiplier > Epsilon + 1f)
            {
                AddMultiplier("click_power", clickMultiplier);
            }

            // Any of the three hold effects shows the row, but only once hold clicking is actually
            // unlocked; the value shown is the current repeat interval.
            if (Owns(ResearchEffectType.UnlockManualHold,
                    ResearchEffectType.SetManualHoldInterval,
                    ResearchEffectType.ManualHoldIntervalCap) &&
                modifiers.IsManualHoldUnlocked)
            {
                rows.Add(new ReportsModifierRow("hold_click", SecondsKey, new[]
                {
                    FormatSeconds(modifiers.ManualHoldIntervalSeconds)
                }));
            }

            if (Owns(ResearchEffectType.UnlockHoverClick,
                    ResearchEffectType.SetHoverClickInterval,
                    ResearchEffectType.HoverClickTableSweep) &&
                modifiers.IsHoverClickUnlocked)
            {
                // Table sweep switches the format key while keeping the same single seconds
                // argument.
                rows.Add(new ReportsModifierRow("hover_click", modifiers.HoverClickTableSweep
                    ? "reports.format.modifiers.hover_table"
                    : SecondsKey, new[]
                    {
                        FormatSeconds(modifiers.HoverClickIntervalSeconds)
                    }));
            }

            if (Owns(ResearchEffectType.ManualClickLicenceBonus) && modifiers.ManualClicksUseLicenceBonus)
            {
                rows.Add(new ReportsModifierRow("click_licence", OnKey, Array.Empty<string>()));
            }
        }

        private void AddResearchRows(ResearchModifiers modifiers)
        {
            if (Owns(ResearchEffectType.ResearchSpeedPercent, ResearchEffectType.ResearchSpeedMultiplier) &&
                modifiers.ResearchSpeedMultiplier > Epsilon + 1f)
            {
                AddMultiplier("research_speed", modifiers.ResearchSpeedMultiplier);
            }

            if (Owns(ResearchEffectType.ResearchStaffOutputMultiplier) &&
                modifiers.ResearchStaffOutputMultiplier > Epsilon + 1f)
            {
                AddMultiplier("staff_output", modifiers.ResearchStaffOutputMultiplier);
            }

            // A requirement multiplier below 1 means fewer points are needed. It is clamped at 0
            // and shown as the remaining share, so 0.8 shows as 80 percent.
            if (Owns(ResearchEffectType.ResearchPointRequirementMultiplier) &&
                modifiers.ResearchPointRequirementMultiplier < 1f - Epsilon)
            {
                AddShare("points_needed", Math.Max(0f, modifiers.ResearchPointRequirementMultiplier));
            }

            if (Owns(ResearchEffectType.ResearchCostReduction, ResearchEffectType.ResearchCostMultiplier))
            {
                // Multiplier and flat reduction stack. With a multiplier of 0.9 and a reduction of
                // 0.2, the ratio is 0.9 × (1 − 0.2) = 0.72, and negative inputs are clamped to 0
                // before multiplying.
                float researchCostRatio = Math.Max(0f, modifiers.ResearchCostMultiplier) *
                    Math.Max(0f, 1f - Math.Max(0f, modifiers.ResearchCostReduction));
                if (researchCostRatio < 1f - Epsilon)
                {
                    AddShare("research_price", researchCostRatio);
                }
            }

            // The row needs the chance above 0; owning only the output effect with zero chance
            // shows nothing. The output multiplier is printed as a share next to the chance.
            if (Owns(ResearchEffectType.DualResearchPackageChance,
                    ResearchEffectType.DualResearchOutputMultiplier) &&
                modifiers.DualResearchPackageChance > 0f)
            {
                rows.Add(new ReportsModifierRow("dual_decode", "reports.format.modifiers.dual", new[]
                {
                    FormatShare(modifiers.DualResearchPackageChance),
                    FormatShare(modifiers.DualResearchOutputMultiplier)
                }));
            }

            if (Owns(ResearchEffectType.TripleResearchPackageChance,
                    ResearchEffectType.TripleResearchOutputMultiplier) &&
                modifiers.TripleResearchPackageChance > 0f)
            {
                rows.Add(new ReportsModifierRow("triple_decode", "reports.format.modifiers.dual", new[]
                {
                    FormatShare(modifiers.TripleResearchPackageChance),
                    FormatShare(modifiers.TripleResearchOutputMultiplier)
                }));
            }

            if (Owns(ResearchEffectType.ResearcherHireCostReduction) &&
                modifiers.ResearcherHireCostReduction > Epsilon)
            {
                // Stored as a reduction but shown as the price that remains: a reduction of 0.3
                // shows as 70 percent.
                AddShare("hire_price", Math.Max(0f, 1f - modifiers.ResearcherHireCostReduction));
            }

            if (Owns(ResearchEffectType.ManualResearchChargeFloor) &&
                modifiers.ManualResearchChargeFloor > 0f)
            {
                AddShare("charge_floor", modifiers.ManualResearchChargeFloor);
            }
        }

        private void AddTraitRows(ResearchModifiers modifiers)
        {
            // Trait rows need two things: the trait must be owned through one of the three trait
            // effect types, and the trait must be unlocked in the modifiers.
            if (OwnsTrait(PcTraitType.Immersion) && modifiers.IsPcTraitUnlocked(PcTraitType.Immersion))
            {
                float income = modifiers.GetPcTraitMagnitude(PcTraitType.Immersion);
                if (income > 0f)
                {
                    rows.Add(new ReportsModifierRow("immersion", "reports.format.modifiers.immersion", new[]
                    {
                        FormatShare(income)
                    }));
                }
            }

            // Controls can also be reached through the hold-and-hover effect alone. That effect
            // only changes which format key is used, and the row still needs a magnitude above 1.
            if (OwnsTrait(PcTraitType.Controls) || Owns(ResearchEffectType.ControlsOnHoldAndHoverClicks))
            {
                if (modifiers.IsPcTraitUnlocked(PcTraitType.Controls))
                {
                    float control = modifiers.GetPcTraitMagnitude(PcTraitType.Controls);
                    if (control > 1f)
                    {
                        rows.Add(new ReportsModifierRow("controls", modifiers.ControlsOnHoldAndHoverClicks
                            ? "reports.format.modifiers.controls_hold"
                            : MultiplierKey, new[]
                            {
                                FormatMultiplier(control)
                            }));
                    }
                }
            }

            if (OwnsTrait(PcTraitType.FrameBurst) || Owns(ResearchEffectType.FrameBurstSecondTrigger))
            {
                if (modifiers.IsPcTraitUnlocked(PcTraitType.FrameBurst))
                {
                    float magnitude = modifiers.GetPcTraitMagnitude(PcTraitType.FrameBurst);
                    float rate = modifiers.GetPcTraitRateMultiplier(PcTraitType.FrameBurst);
                    // When both the strength and the rate exceed neutral, the row carries two
                    // arguments; with only the strength above 1, it falls back to a one-argument
                    // format.
                    if (magnitude > 1f && rate > 1f + Epsilon)
                    {
                        rows.Add(new ReportsModifierRow("frame_burst",
                            modifiers.FrameBurstCanTriggerTwice
                                ? "reports.format.modifiers.frame_burst_twice"
                                : "reports.format.modifiers.frame_burst",
                            new[]
                            {
                                FormatMultiplier(magnitude),
                                FormatMultiplier(rate)
                            }));
                    }
                    else if (magnitude > 1f)
                    {
                        rows.Add(new ReportsModifierRow("frame_burst",
                            modifiers.FrameBurstCanTriggerTwice
                                ? "reports.format.modifiers.frame_burst_repeat"
                                : MultiplierKey,
                            new[]
                            {
                                FormatMultiplier(magnitude)
                            }));
                    }
                }
            }

            // Stability is shown by its rate multiplier alone; its magnitude is not read.
            if (OwnsTrait(PcTraitType.Stability) &&
                modifiers.IsPcTraitUnlocked(PcTraitType.Stability) &&
                modifiers.GetPcTraitRateMultiplier(PcTraitType.Stability) > 1f + Epsilon)
            {
                AddMultiplier("stability", modifiers.GetPcTraitRateMultiplier(PcTraitType.Stability));
            }

            if (OwnsTrait(PcTraitType.BootBonus) || Owns(ResearchEffectType.BootBonusOnCanteenReturn))
            {
                if (modifiers.IsPcTraitUnlocked(PcTraitType.BootBonus))
                {
                    // The boot bonus magnitude is read as seconds, and the canteen-return effect
                    // picks the format that mentions it.
                    float seconds = modifiers.GetPcTraitMagnitude(PcTraitType.BootBonus);
                    if (seconds > 0f)
                    {
                        rows.Add(new ReportsModifierRow("boot_bonus",
                            modifiers.BootBonusOnCanteenReturn
                                ? "reports.format.modifiers.boot_bonus_return"
                                : SecondsKey,
                            new[]
                            {
                                FormatSeconds(seconds)
                            }));
                    }
                }
            }
        }

        private void AddLagRows(ResearchModifiers modifiers)
        {
            PacketStormService storms = context.PacketStorm;
            // Nothing about storms is listed unless the storm service exists, storm gameplay is
            // enabled and the enabling effect is owned.
            if (storms == null || !modifiers.PacketStormGameplayEnabled ||
                !Owns(ResearchEffectType.EnablePacketStormGameplay))
            {
                return;
            }

            PacketStormState state = storms.State;
            // The surcharge row depends on the player's pick in this specific research. An empty
            // name, whether from an unknown research id or no selected choice, skips that row.
            string selectedChoice = GetSelectedChoiceName("PacketStormI");
            if (!string.IsNullOrEmpty(selectedChoice))
            {
                double baseSeconds = state.DurationSeconds;
                double baseMultiplier = state.CustomerIncomeMultiplier;
                // The shown multiplier is the state's income multiplier plus five times itself, so
                // a base of 1.5 shows as 9.
                string multiplier = FormatMultiplier(
                    baseMultiplier + 5d * baseMultiplier);
                // When an end-of-storm time bonus exists, it is shown as seconds scaled from the
                // storm duration. For example, 0.5 of a 30 second storm adds 15 seconds.
                if (state.AddSessionSecondsOnEndMultiplier > 0f)
                {
                    rows.Add(new ReportsModifierRow("lag_surcharge",
                        "reports.format.modifiers.lag_time", new[]
                        {
                            selectedChoice,
                            FormatSeconds(baseSeconds),
                            FormatSeconds(state.AddSessionSecondsOnEndMultiplier * baseSeconds),
                            multiplier
                        }));
                }
                else
                {
                    rows.Add(new ReportsModifierRow("lag_surcharge",
                        "reports.format.modifiers.lag_bill", new[]
                        {
                            selectedChoice,
                            FormatSeconds(baseSeconds),
                            multiplier
                        }));
                }
            }

            // A chance multiplier of zero or below is treated as 1, so the division below never
            // divides by zero.
            float chanceMultiplier = modifiers.PacketStormChanceMultiplier > 0f
                ? modifiers.PacketStormChanceMultiplier
                : 1f;
            // Mean minutes between storms. With a chance multiplier of 1.5, 540 / 1.5 / 60 = 6
            // minutes, and without a boost it is 9 minutes.
            rows.Add(new ReportsModifierRow("lag_frequency", "reports.format.modifiers.lag_frequency",
                new[]
                {
                    RegionalFormat.FormatNumber(MeanStormIntervalSeconds / chanceMultiplier / 60.0, "0.#")
                }));

            if (Owns(ResearchEffectType.PacketStormLineRetrain,
                    ResearchEffectType.PacketStormDoubleCreditChance))
            {
                // Both extras share the "lag_extras" row. Retraining takes precedence, and its 60
                // seconds is a fixed value, not read from the modifiers.
                if (modifiers.PacketStormLineRetrain)
                {
                    rows.Add(new ReportsModifierRow("lag_extras", "reports.format.modifiers.lag_retrain", new[]
                    {
                        FormatSeconds(60d)
                    }));
                }
                else if (modifiers.PacketStormDoubleCreditChance > 0f)
                {
                    rows.Add(new ReportsModifierRow("lag_extras", "reports.format.modifiers.lag_double", new[]
                    {
                        FormatShare(modifiers.PacketStormDoubleCreditChance)
                    }));
                }
            }
        }

        private void AddShopRows(ResearchModifiers modifiers)
        {
            if (Owns(ResearchEffectType.PcStorePricePercent) &&
                modifiers.PcStorePriceReduction > Epsilon)
            {
                // As with the hire price, the store reduction is shown as the share of the price
                // still paid.
                AddShare("store_prices", Math.Max(0f, 1f - modifiers.PcStorePriceReduction));
            }

            if (Owns(ResearchEffectType.BuildCostReduction, ResearchEffectType.BuildCostMultiplier))
            {
                // Same stacking as the research price: the multiplier times one minus the
                // reduction, each clamped at 0.
                float buildRatio = Math.Max(0f, modifiers.BuildCostMultiplier) *
                    Math.Max(0f, 1f - Math.Max(0f, modifiers.BuildCostReduction));
                if (buildRatio < 1f - Epsilon)
                {
                    AddShare("build_prices", buildRatio);
                }
            }

            if (Owns(ResearchEffectType.RefundValueBonus) &&
                modifiers.RefundValueBonus > Epsilon)
            {
                AddShare("swap_meet", modifiers.RefundValueBonus);
            }

            // The markup reduction is shown directly as a share, not as the remaining price.
            if (Owns(ResearchEffectType.ReadyPcPricePercent, ResearchEffectType.ReadyPcMarkupReduction) &&
                modifiers.ReadyPcMarkupReduction > 0f)
            {
                rows.Add(new ReportsModifierRow("ready_pc_markup", "reports.format.modifiers.markup", new[]
                {
                    FormatShare(modifiers.ReadyPcMarkupReduction)
                }));
            }

            if (Owns(ResearchEffectType.ReadyPcQualityMultiplier) &&
                modifiers.ReadyPcQualityMultiplier > Epsilon + 1f)
            {
                AddMultiplier("ready_pc_quality", modifiers.ReadyPcQualityMultiplier);
            }

            if (Owns(ResearchEffectType.BuildQualityMultiplier) &&
                modifiers.BuildQualityMultiplier > Epsilon + 1f)
            {
                AddMultiplier("build_quality", modifiers.BuildQualityMultiplier);
            }
        }

        private void AddDefragRows(ResearchModifiers modifiers)
        {
            DefragService defrag = context.Defrag;

            if (Owns(ResearchEffectType.DefragJunkCapMultiplier) &&
                modifiers.DefragJunkCapMultiplier > Epsilon + 1f)
            {
                AddMultiplier("defrag_junk_cap", modifiers.DefragJunkCapMultiplier);
            }

            // Parallel drives and upgrade levels are read from the live defrag service, not the
            // modifiers, so the service must exist for those rows.
            if (defrag != null && Owns(ResearchEffectType.DefragParallelDrives) &&
                defrag.ParallelDrives > 1)
            {
                AddInteger("defrag_parallel", defrag.ParallelDrives);
            }

            if (Owns(ResearchEffectType.DefragReclaimedMultiplier) &&
                modifiers.DefragReclaimedMultiplier > Epsilon + 1f)
            {
                AddMultiplier("defrag_reclaimed", modifiers.DefragReclaimedMultiplier);
            }

            // The bonus in the modifiers only gates the row; the value shown is the service's
            // resulting maximum level.
            if (defrag != null && Owns(ResearchEffectType.DefragUpgradeLevelBonus) &&
                modifiers.DefragUpgradeLevelBonus > 0)
            {
                AddInteger("defrag_levels", defrag.MaxUpgradeLevel);
            }

            if (Owns(ResearchEffectType.DefragLagSurchargeJunkShare) &&
                modifiers.DefragLagSurchargeJunkShare > 0f)
            {
                AddShare("defrag_lag_junk", modifiers.DefragLagSurchargeJunkShare);
            }

            // The hand-move row appears only above 1.5 rather than above 1.
            if (defrag != null && Owns(ResearchEffectType.DefragHandMoveRewardMultiplier) &&
                defrag.HandMoveRewardMultiplier > 1.5f + Epsilon)
            {
                AddMultiplier("defrag_hand", defrag.HandMoveRewardMultiplier);
            }

            if (defrag != null && Owns(ResearchEffectType.DefragAutomationRewardMultiplier) &&
                defrag.AutomationRewardMultiplier > Epsilon + 1f)
            {
                AddMultiplier("defrag_auto", defrag.AutomationRewardMultiplier);
            }
        }

        private void AddCanteenRows(ResearchModifiers modifiers)
        {
            CanteenService canteen = context.Canteen;
            // The slot row appears only above two slots, and the canteen-based rows show live
            // canteen values, so they need the service to be present.
            if (canteen != null && Owns(ResearchEffectType.CanteenSlotBonus) && canteen.SlotCount > 2)
            {
                AddInteger("canteen_slots", canteen.SlotCount);
            }

            if (canteen != null && Owns(ResearchEffectType.CanteenBuyChanceMultiplier) &&
                canteen.BuyChanceMultiplier > Epsilon + 1f)
            {
                AddMultiplier("canteen_buy_chance", canteen.BuyChanceMultiplier);
            }

            if (Owns(ResearchEffectType.CanteenSecondVisit) && modifiers.CanteenSecondVisit)
            {
                rows.Add(new ReportsModifierRow("canteen_second_trip", OnKey, Array.Empty<string>()));
            }

            if (Owns(ResearchEffectType.CanteenCoffeeStaffResearchSeconds) &&
                modifiers.CanteenCoffeeStaffResearchSeconds > 0f)
            {
                rows.Add(new ReportsModifierRow("coffee_tab", "reports.format.modifiers.coffee", new[]
                {
                    FormatSeconds(modifiers.CanteenCoffeeStaffResearchSeconds)
                }));
            }

            // Either the sale multiplier or the price raise effect shows the row, which displays
            // the canteen's combined money multiplier.
            if (canteen != null && Owns(ResearchEffectType.CanteenSaleMultiplier,
                    ResearchEffectType.CanteenPriceRaisePercent) &&
                canteen.MoneyMultiplier > Epsilon + 1f)
            {
                AddMultiplier("canteen_sales", canteen.MoneyMultiplier);
            }

            if (canteen != null && Owns(ResearchEffectType.CanteenProductEffectStrength) &&
                canteen.ProductEffectStrength > Epsilon + 1f)
            {
                AddMultiplier("canteen_effects", canteen.ProductEffectStrength);
            }
        }

        private void AddAutoBuilderRows(ResearchModifiers modifiers)
        {
            AutoBuilderService builder = context.AutoBuilder;
            // The row needs the service, the unlock flag and one of the two builder effects, and
            // it shows the builder's current tier limit.
            if (builder != null && modifiers.AutoBuilderUnlocked &&
                Owns(ResearchEffectType.UnlockAutoBuilder, ResearchEffectType.AutoBuilderTierLimit))
            {
                rows.Add(new ReportsModifierRow("auto_builder_tier",
                    "reports.format.modifiers.tier", new[]
                    {
                        RegionalFormat.FormatInteger(builder.TierLimit, true)
                    }));
            }
        }

        private void AddLicenceRows(ResearchModifiers modifiers)
        {
            if (Owns(ResearchEffectType.LicenceGameQualityMargin) &&
                modifiers.LicenceGameQualityMargin > 0)
            {
                // The quality margin is paired with a fixed 50 percent share in the same row.
                rows.Add(new ReportsModifierRow("software_rendering",
                    "reports.format.modifiers.software_rendering", new[]
                    {
                        RegionalFormat.FormatInteger(modifiers.LicenceGameQualityMargin, true),
                        FormatShare(0.5)
                    }));
            }

            if (Owns(ResearchEffectType.LicenceLanTablemateIncome) &&
                modifiers.LicenceLanTablemateIncomeBonus > 0f)
            {
                float lanBonus = modifiers.LicenceLanTablemateIncomeBonus;
                // The second argument is twice the tablemate bonus, so 0.1 shows as 10 and 20
                // percent.
                rows.Add(new ReportsModifierRow("lan_party", "reports.format.modifiers.lan_party", new[]
                {
                    FormatShare(lanBonus),
                    FormatShare(lanBonus * 2f)
                }));
            }

            if (Owns(ResearchEffectType.LicenceGameBonusShare) &&
                modifiers.LicenceGameBonusShare > 0f)
            {
                // Both bundle rows below use the same "bundle_order" value id with different
                // format keys, and each is added on its own condition.
                rows.Add(new ReportsModifierRow("bundle_order", "reports.format.modifiers.bundle_games", new[]
                {
                    FormatShare(modifiers.LicenceGameBonusShare)
                }));
            }

            if (Owns(ResearchEffectType.LicenceSoftwareBonusShare) &&
                modifiers.LicenceSoftwareBonusShare > 0f)
            {
                rows.Add(new ReportsModifierRow("bundle_order", "reports.format.modifiers.bundle_software", new[]
                {
                    FormatShare(modifiers.LicenceSoftwareBonusShare)
                }));
            }
        }

        private void AddFranchiseRows(ResearchModifiers modifiers)
        {
            if (Owns(ResearchEffectType.FranchiseMissedCallRewardShare,
                    ResearchEffectType.FranchiseCallIntervalMultiplier))
            {
                // The missed-call reward takes precedence. The interval row is used only
                // otherwise, and only while the interval multiplier is below 1.
                if (modifiers.FranchiseMissedCallRewardShare > 0f)
                {
                    rows.Add(new ReportsModifierRow("franchise_calls",
                        "reports.format.modifiers.missed_calls", new[]
                        {
                            FormatShare(modifiers.FranchiseMissedCallRewardShare)
                        }));
                }
                else if (modifiers.FranchiseCallIntervalMultiplier < 1f - Epsilon)
                {
                    // The 25 and 50 second call bounds are scaled by the multiplier: 0.8 gives 20
                    // and 40 seconds.
                    rows.Add(new ReportsModifierRow("franchise_calls",
                        "reports.format.modifiers.call_interval", new[]
                        {
                            FormatSeconds(25d * modifiers.FranchiseCallIntervalMultiplier),
                            FormatSeconds(50d * modifiers.FranchiseCallIntervalMultiplier)
                        }));
                }
            }

            if (Owns(ResearchEffectType.FranchiseAnsweredCallTrialCd) &&
                modifiers.FranchiseAnsweredCallSendsTrialCd)
            {
                rows.Add(new ReportsModifierRow("bulk_mail", OnKey, Array.Empty<string>()));
            }
        }

        private void AddFeatureRows(ResearchModifiers modifiers)
        {
            // A single owned unlock effect lets every unlocked feature in the id list show as an
            // "on" row.
            if (!Owns(ResearchEffectType.UnlockGameFeature))
            {
                return;
            }

            for (int index = 0; index < ResearchGameFeatureIds.All.Length; index++)
            {
                string feature = ResearchGameFeatureIds.All[index];
                string label = ResearchReceiptCatalog.GetGameFeatureKeySuffix(feature);
                // Features without a receipt key suffix get no row; the suffix itself is used as
                // the row's value id.
                if (!string.IsNullOrEmpty(label) && modifiers.IsGameFeatureUnlocked(feature))
                {
                    rows.Add(new ReportsModifierRow(label, OnKey, Array.Empty<string>()));
                }
            }
        }

        private bool CollectOwnedEffects(ResearchService research)
        {
            // Cleared first so effects from an earlier call cannot leak into this one.
            ownedEffects.Clear();

            IReadOnlyList<ResearchDefinition> definitions = research.GetResearchDefinitions();
            for (int definitionIndex = 0; definitions != null && definitionIndex < definitions.Count;
                 definitionIndex++)
            {
                ResearchDefinition definition = definitions[definitionIndex];
                // Null entries and research not yet completed contribute nothing.
                if (definition == null || !research.IsResearchCompleted(definition.ResearchId))
                {
                    continue;
                }

                // For A-or-B research, only the selected choice's effects count. If the selected
                // id does not resolve to a choice, the research adds nothing.
                if (definition.ChoiceMode == ResearchChoiceMode.ChoiceAorB)
                {
                    ResearchChoiceDefinition choice;
                    if (definition.TryGetChoice(research.GetSelectedChoiceId(definition.ResearchId), out choice))
                    {
                        AddOwnedEffects(choice.Effects);
                    }
                }
                else
                {
                    AddOwnedEffects(definition.SingleChoiceEffects);
                }
            }

            // False means no effect is owned, which makes Collect return the empty list.
            return ownedEffects.Count > 0;
        }

        private void AddOwnedEffects(IReadOnlyList<ResearchEffectDefinition> effects)
        {
            for (int index = 0; effects != null && index < effects.Count; index++)
            {
                ResearchEffectDefinition effect = effects[index];
                if (effect == null)
                {
                    continue;
                }

                PcTraitType trait;
                // Trait effects are keyed per trait so OwnsTrait can tell traits apart. A trait
                // effect whose target id does not parse as a trait, case-insensitively, is stored
                // under the plain effect key instead.
                if ((effect.EffectType == ResearchEffectType.UnlockPcTrait ||
                     effect.EffectType == ResearchEffectType.PcTraitRateMultiplier ||
                     effect.EffectType == ResearchEffectType.PcTraitMagnitude) &&
                    Enum.TryParse(effect.TargetId, true, out trait))
                {
                    // The set ignores duplicates, so several research items granting the same
                    // effect still yield one key.
                    ownedEffects.Add(TraitKey(effect.EffectType, trait));
                }
                else
                {
                    ownedEffects.Add(EffectKey(effect.EffectType));
                }
            }
        }

        private static int EffectKey(ResearchEffectType type)
        {
            // The low three bits of a plain effect key are always zero, which leaves room for the
            // trait code added by TraitKey.
            return ((int)type << 3);
        }

        private static int TraitKey(ResearchEffectType type, PcTraitType trait)
        {
            // Adding one to the trait value keeps a trait key distinct from the plain key of the
            // same effect type. With type 5, the plain key is 40 and trait 0 gives 41.
            return (((int)type) << 3) | ((int)trait + 1);
        }

        private bool Owns(ResearchEffectType type)
        {
            return ownedEffects.Contains(EffectKey(type));
        }

        /// <summary>
        /// True when either effect is owned; the overloads let one row be shown by any of several
        /// related effects.
        /// </summary>
        private bool Owns(ResearchEffectType first, ResearchEffectType second)
        {
            return Owns(first) || Owns(second);
        }

        private bool Owns(ResearchEffectType first, ResearchEffectType second, ResearchEffectType third)
        {
            return Owns(first) || Owns(second) || Owns(third);
        }

        private bool OwnsTrait(PcTraitType trait)
        {
            // A trait counts as owned if any of the three trait effect types targets it.
            return ownedEffects.Contains(TraitKey(ResearchEffectType.UnlockPcTrait, trait)) ||
                   ownedEffects.Contains(TraitKey(ResearchEffectType.PcTraitRateMultiplier, trait)) ||
                   ownedEffects.Contains(TraitKey(ResearchEffectType.PcTraitMagnitude, trait));
        }

        private string GetSelectedChoiceName(string researchId)
        {
            // Research is non-null here because Collect returns early without it, and this method
            // is only called from within Collect.
            ResearchService research = context.Research;
            ResearchDefinition definition;
            ResearchChoiceDefinition choice;
            if (!research.TryGetResearchDefinition(researchId, out definition) ||
                !definition.TryGetChoice(research.GetSelectedChoiceId(researchId), out choice))
            {
                return string.Empty;
            }

            return choice.DisplayName;
        }

        /// <summary>
        /// Multiplier rows share the generic multiplier format key, while share and integer rows
        /// carry no format key.
        /// </summary>
        private void AddMultiplier(string valueId, double value)
        {
            rows.Add(new ReportsModifierRow(valueId, MultiplierKey, new[]
            {
                FormatMultiplier(value)
            }));
        }

        private void AddShare(string valueId, double ratio)
        {
            rows.Add(new ReportsModifierRow(valueId, null, new[]
            {
                FormatShare(ratio)
            }));
        }

        private void AddInteger(string valueId, int value)
        {
            rows.Add(new ReportsModifierRow(valueId, null, new[]
            {
                RegionalFormat.FormatInteger(value, true)
            }));
        }

        private static string FormatHour(int hour)
        {
            // Builds a time on a fixed calendar date with the given hour and zero minutes, so only
            // the hour varies between calls.
            return RegionalFormat.FormatGameTime(new RuntimeGameTime(2000, 1, 1, hour, 0));
        }

        private static string FormatPeakStart(ResearchModifiers modifiers)
        {
            // The evening peak always starts at 15:00. The lunch rush effect adds a 12 to 14
            // window before it, separated by a comma.
            string eveningStart = FormatHour(15);
            return modifiers != null && modifiers.PeakHourLunchRush
                ? FormatHour(12) + "-" +
                  FormatHour(14) + ", " + eveningStart
                : eveningStart;
        }
    }
}
