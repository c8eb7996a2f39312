/*
 * Grants bonus research staff seconds when the game clock crosses midnight, when a defrag drive is
 * cleaned, and when a customer session ends on a PC whose components are all tier 10 or higher.
 * The constructor subscribes all handlers. Each handler reads the current research modifiers when
 * its event fires and grants nothing if modifiers are absent or the configured amount is not
 * positive. Session-end bonuses also depend on a random roll against a chance.
 */
using System;
using UnityEngine;

namespace InternetCafeIdle
{
    public sealed class ResearchStaffBonusService
    {
        public const int FullTierPcTier = 10;

        private readonly InternetCafeGameContext context;
        private readonly System.Random random = new System.Random();
        /// <summary>
        /// When set, this replaces the internal random generator for session-end rolls, so the
        /// outcome can be fixed.
        /// </summary>
        internal Func<double> Roll { get; set; }

        private ResearchModifiers Modifiers => context.Research?.Modifiers;

        public ResearchStaffBonusService(InternetCafeGameContext context)
        {
            if (context == null) throw new ArgumentNullException(nameof(context));
            this.context = context;
            context.Events.Subscribe<GameTimeAdvanced>(OnGameTimeAdvanced);
            context.Events.Subscribe<DefragDriveCleaned>(_ => OnDriveCleaned());
            context.Events.Subscribe<CustomerLeft>(left => OnSessionEnded(left.SlotIndex));
            context.Events.Subscribe<CustomerSessionRepeated>(repeated => OnSessionEnded(repeated.SlotIndex));
        }

        public static bool IsFullTier10Pc(PcRuntime pc)
        {
            // A PC with no components is rejected rather than counted as fully tiered.
            if (pc == null || !pc.IsComplete || pc.Components == null || pc.Components.Count == 0) return false;
            for (int i = 0; i < pc.Components.Count; i++)
                if (pc.Components[i] == null || pc.Components[i].Tier < FullTierPcTier) return false;
            return true;
        }

        private void OnGameTimeAdvanced(GameTimeAdvanced value)
        {
            int delta = value.AdvancedGameMinutes;
            int previousMinute = value.PreviousTime.Hour * 60 + value.PreviousTime.Minute;
            // 1440 minus the previous minute-of-day is the minutes left until midnight. From 23:50
            // (1430) that is 10, so an advance of 10 or more grants and 9 does not. The grant
            // happens at most once per event.
            if (delta <= 0 || 1440 - previousMinute > delta) return;
            float seconds = Modifiers?.MidnightStaffResearchSeconds ?? 0f;
            if (seconds > 0f) context.Research.GrantBonusResearchStaffSeconds(seconds);
        }

        private void OnDriveCleaned()
        {
            float seconds = Modifiers?.DefragCleanStaffResearchSeconds ?? 0f;
            if (seconds > 0f) context.Research.GrantBonusResearchStaffSeconds(seconds);
        }

        private void OnSessionEnded(int slotIndex)
        {
            var modifiers = Modifiers;
            if (modifiers == null || modifiers.FullTier10BugReportChance <= 0f || modifiers.FullTier10BugReportSeconds <= 0f) return;
            if (context.Pcs == null || !context.Pcs.TryGetSlot(slotIndex, out var slot) || slot == null || !slot.HasPc || !IsFullTier10Pc(slot.Pc)) return;
            double roll = Roll?.Invoke() ?? random.NextDouble();
            // With a chance of 0.25, only rolls below 0.25 grant the bonus.
            if (roll < modifiers.FullTier10BugReportChance) context.Research.GrantBonusResearchStaffSeconds(modifiers.FullTier10BugReportSeconds);
        }
    }
}
