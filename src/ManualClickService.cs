/*
 * Works out and pays the income for a manual click on a PC slot, and publishes the events that
 * describe each click. ClickPc checks the slot, computes the per-click income through
 * GetIncomePerClick, may scale it by a rolled Controls trait, credits the wallet, and then records
 * the revenue on the PC and the global click count. Per-click income is the PC's minute revenue
 * scaled by research output, the balance adjustment, click-power and income multipliers, and, when
 * research enables it, the licence bonus. Hover clicks can trigger a table sweep, which calls
 * ClickPc again for the neighbouring slots. The optional services are injected through setters
 * after construction and may stay null.
 */
using InternetCafeIdle.Numbers;
using UnityEngine;

namespace InternetCafeIdle
{
    public sealed class ManualClickService
    {
        /// <summary>
        /// pcs and wallet are dereferenced without null checks, so they must be supplied; state and
        /// events are checked for null before each use.
        /// </summary>
        readonly GameRuntimeState state;
        readonly PcService pcs;
        readonly WalletService wallet;
        readonly RuntimeEventDispatcher events;
        /// <summary>
        /// Each optional collaborator is null-checked where it is used. A missing one means a
        /// neutral multiplier of 1, no balance adjustment, no trait roll or no licence bonus.
        /// </summary>
        ResearchService research;
        BalanceConfig balanceConfig;
        ComponentTraitService componentTraits;
        LicenceService licences;
        /// <summary>
        /// This is set only while TrySweepTable runs. The hover clicks it issues re-enter ClickPc
        /// with the Hover source, and this flag stops each of them from starting another sweep.
        /// </summary>
        bool isTableSweeping;

        public ManualClickService(GameRuntimeState state, PcService pcs, WalletService wallet, RuntimeEventDispatcher events)
        {
            this.state = state;
            this.pcs = pcs;
            this.wallet = wallet;
            this.events = events;
        }

        public void SetResearchService(ResearchService researchService)
        {
            research = researchService;
        }

        public void SetBalanceConfig(BalanceConfig config)
        {
            balanceConfig = config;
        }

        public void SetComponentTraitService(ComponentTraitService traitService)
        {
            componentTraits = traitService;
        }

        public void SetLicenceService(LicenceService licenceService)
        {
            licences = licenceService;
        }

        /// <summary>
        /// An empty, inactive or invalid slot yields zero. Example: minute revenue 10 and
        /// PcOutputMultiplier 1.5 give a base of 15. With no balance config, click power 2 and
        /// income multiplier 1 give 30, and a licence multiplier of 1.2 then gives 36.
        /// </summary>
        public BigDouble GetIncomePerClick(int slotIndex)
        {
            if (!pcs.TryGetSlot(slotIndex, out PcSlotRuntime slot) || slot == null || !slot.IsActive)
            {
                return BigDouble.Zero;
            }

            BigDouble income = GetIncomePerClickForPcRevenue(slot.Pc.PcMinuteRevenue);
            if (licences != null &&
                research != null &&
                research.Modifiers != null &&
                research.Modifiers.ManualClicksUseLicenceBonus)
            {
                float multiplier = licences.GetCustomerIncomeMultiplier(slotIndex);
                // The licence multiplier can only raise income. Values of 1 or less, including
                // zero, are ignored rather than applied.
                if (multiplier > 1f)
                {
                    income *= multiplier;
                }
            }

            return income;
        }

        public BigDouble GetIncomePerClickForPcRevenue(BigDouble pcMinuteRevenue)
        {
            return ApplyManualIncomeModifier(GetManualClickBaseIncome(pcMinuteRevenue));
        }

        /// <summary>
        /// Returns only the research-scaled base. It skips the balance adjustment, the manual
        /// multipliers and the licence bonus that GetIncomePerClick adds.
        /// </summary>
        public BigDouble GetPcOutputPerSecond(int slotIndex)
        {
            if (!pcs.TryGetSlot(slotIndex, out PcSlotRuntime slot) || slot == null || !slot.IsActive)
            {
                return BigDouble.Zero;
            }

            return GetManualClickBaseIncome(slot.Pc.PcMinuteRevenue);
        }

        public RuntimeActionResult ClickPc(int slotIndex)
        {
            return ClickPc(slotIndex, ManualClickSource.Direct);
        }

        public RuntimeActionResult ClickPc(int slotIndex, ManualClickSource source)
        {
            // A failed check publishes PcClickFailed with the validator's reason and returns
            // without earning anything.
            RuntimeActionResult validation = ValidateClickablePc(slotIndex, out PcSlotRuntime slot, out PcRuntime pc);
            if (validation.Failed)
            {
                events?.Publish(new PcClickFailed(slotIndex, validation.FailureReason, validation.Message));
                return validation;
            }

            // This is published before the wallet is credited, so it also fires for clicks whose
            // Earn call later fails.
            events?.Publish(new PcManualClicked(slot.SlotIndex, pc.PcId, pc.PcName));

            BigDouble baseIncome = GetIncomePerClick(slotIndex);
            BigDouble finalIncome = baseIncome;
            PcTraitSnapshot trait = default;
            // Only Direct clicks roll the Controls trait, unless research extends it to hold and
            // hover clicks. Because of short-circuiting, Roll is not called at all for clicks that
            // are not eligible.
            bool traitRolled = (source == ManualClickSource.Direct ||
                                (research != null &&
                                 research.Modifiers != null &&
                                 research.Modifiers.ControlsOnHoldAndHoverClicks))
                && componentTraits != null &&
                componentTraits.Roll(pc, PcTraitType.Controls, out trait);
            if (traitRolled && trait.Magnitude > 1f)
            {
                finalIncome *= trait.Magnitude;
            }

            // This source string is the one PrizeIncomeBasis excludes from cafe income, so manual
            // clicks never enter its rolling mean.
            RuntimeActionResult earnResult = wallet.Earn(finalIncome, "Manual PC click");
            if (earnResult.Failed)
            {
                events?.Publish(new PcClickFailed(slotIndex, earnResult.FailureReason, earnResult.Message));
                return earnResult;
            }

            // The PC's manual revenue and the earned event are updated only after the wallet has
            // accepted the amount.
            pc.AddManualRevenue(finalIncome);
            events?.Publish(new PcManualIncomeEarned(slot.SlotIndex, pc.PcId, finalIncome, pc.TotalManualRevenue, baseIncome, source, traitRolled));
            if (traitRolled)
            {
                // Reports only the trait's extra income. It is zero when the rolled magnitude is 1
                // or less but still counted as a roll.
                componentTraits.PublishTriggered(slot.SlotIndex, PcTraitType.Controls,
                    finalIncome - baseIncome, trait.Magnitude, source);
            }

            // Zero-income clicks succeed but leave the successful-click counter unchanged. With no
            // state the published count is 0.
            if (finalIncome > BigDouble.Zero)
            {
                int count = state != null ? state.IncrementTotalSuccessfulManualClicks() : 0;
                events?.Publish(new ManualClickCountChanged(count));
            }

            if (source == ManualClickSource.Hover)
            {
                TrySweepTable(slot.SlotIndex);
            }

            return RuntimeActionResult.Success();
        }

        void TrySweepTable(int slotIndex)
        {
            if (isTableSweeping || research == null || research.Modifiers == null || !research.Modifiers.HoverClickTableSweep)
            {
                return;
            }

            isTableSweeping = true;
            try
            {
                // Slots are grouped in threes per table. Slot 7 gives tableStart 6, so slots 6 and
                // 8 are clicked and slot 7 is skipped.
                int tableStart = (slotIndex / 3) * 3;
                for (int otherSlot = tableStart; otherSlot < tableStart + 3; otherSlot++)
                {
                    if (otherSlot == slotIndex ||
                        !pcs.TryGetSlot(otherSlot, out PcSlotRuntime slot) ||
                        slot == null || !slot.IsActive)
                    {
                        continue;
                    }

                    // Each neighbour click runs the full ClickPc path, including events, the
                    // wallet and a possible trait roll. The guard flag stops the nested sweep.
                    ClickPc(otherSlot, ManualClickSource.Hover);
                }
            }
            finally
            {
                // The flag is cleared even if a nested click throws, so later hover clicks can
                // sweep again.
                isTableSweeping = false;
            }
        }

        BigDouble GetManualClickBaseIncome(BigDouble pcMinuteRevenue)
        {
            if (pcMinuteRevenue <= BigDouble.Zero)
            {
                return BigDouble.Zero;
            }

            float pcOutputMultiplier = research != null && research.Modifiers != null ? research.Modifiers.PcOutputMultiplier : 1f;
            // Written as a negated greater-than so that a NaN multiplier also returns zero.
            if (!(pcOutputMultiplier > 0f))
            {
                return BigDouble.Zero;
            }

            return pcMinuteRevenue * pcOutputMultiplier;
        }

        BigDouble ApplyManualIncomeModifier(BigDouble baseIncome)
        {
            BigDouble adjustedBaseIncome = balanceConfig != null
                ? balanceConfig.GetAdjustedManualIncome(baseIncome)
                : baseIncome;
            float incomeMultiplier = research != null && research.Modifiers != null ? research.Modifiers.ManualIncomeMultiplier : 1f;
            float clickPowerMultiplier = research != null && research.Modifiers != null ? research.Modifiers.ManualClickPowerMultiplier : 1f;
            // If any factor is zero or negative, the result is zero instead of a negative or
            // flipped income.
            if (adjustedBaseIncome <= BigDouble.Zero || incomeMultiplier <= 0f || clickPowerMultiplier <= 0f)
            {
                return BigDouble.Zero;
            }

            return adjustedBaseIncome * clickPowerMultiplier * incomeMultiplier;
        }

        /// <summary>
        /// The checks run in a fixed order: invalid index, capacity lock, empty slot, incomplete
        /// PC. Only the first failure is reported, and pc is set only once the slot is known to
        /// hold one.
        /// </summary>
        RuntimeActionResult ValidateClickablePc(int slotIndex, out PcSlotRuntime slot, out PcRuntime pc)
        {
            slot = null;
            pc = null;

            if (!pcs.TryGetSlot(slotIndex, out slot))
            {
                return RuntimeActionResult.Failure(RuntimeFailureReason.InvalidPcSlot, "PC slot index is invalid.");
            }

            if (slot.IsLockedByCapacity)
            {
                return RuntimeActionResult.Failure(RuntimeFailureReason.PcSlotLockedByCapacity, "PC slot is locked by network capacity.");
            }

            if (slot.IsEmpty)
            {
                return RuntimeActionResult.Failure(RuntimeFailureReason.PcSlotEmpty, "PC slot is empty.");
            }

            pc = slot.Pc;

            if (!pc.IsComplete)
            {
                return RuntimeActionResult.Failure(RuntimeFailureReason.PcIncomplete, "PC is incomplete.");
            }

            return RuntimeActionResult.Success();
        }
    }
}
