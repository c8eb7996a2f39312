/*
 * Turns component trait snapshots from the context's ComponentTraits service into localized text
 * for store tooltips, purchase comparisons and a compact per-PC summary. The three public
 * formatters first resolve the game context through TryGetContext. They return an empty string
 * when the context, its trait service or the input is missing, or when the relevant trait is
 * locked. Tooltip, comparison and compact lines each switch on the trait type to pick a
 * localization key and its arguments, and GetName supplies the trait's display name. Numbers go
 * through shared percent, number and minute:second helpers, so the variants format rates and
 * magnitudes the same way.
 */
using System;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// Localized runtime/tooltip text for component traits. Textual presentation only: runtime values
    /// come from ComponentTraitService.
    /// </summary>
    public static class ComponentTraitUiFormatter
    {
        /// <summary>
        /// Builds the tooltip line for a single component, labelled with the localized "this part"
        /// owner text; a null component or a locked trait yields an empty string.
        /// </summary>
        public static string FormatComponent(PcComponentDefinition component)
        {
            if (!TryGetContext(out var context) || component == null)
                return string.Empty;

            var snapshot = context.ComponentTraits.GetComponentSnapshot(component);
            if (!snapshot.IsUnlocked)
                return string.Empty;

            return FormatTooltipTraitLine(
                snapshot,
                Loc.Get("pcstore.trait.owner.this_part"));
        }

        /// <summary>
        /// Describes how replacing oldComponent with newComponent changes the trait rate. Only the
        /// new component's trait must be unlocked; the old component's snapshot rate is read
        /// without an unlock check. A null old component counts as rate 0, so a new rate of 0.25 is
        /// shown as a raise from 0 to 0.25.
        /// </summary>
        public static string FormatComponentDelta(
            PcComponentDefinition oldComponent,
            PcComponentDefinition newComponent)
        {
            if (!TryGetContext(out var context) || newComponent == null)
                return string.Empty;

            var nextSnapshot = context.ComponentTraits.GetComponentSnapshot(newComponent);
            if (!nextSnapshot.IsUnlocked)
                return string.Empty;

            float previousRate = oldComponent != null
                ? context.ComponentTraits
                    .GetComponentSnapshot(oldComponent)
                    .EffectiveRate
                : 0f;

            // Rates closer than 0.0001 count as unchanged and produce no line, so the comparison
            // below is never asked to render an equal pair.
            if (Math.Abs(nextSnapshot.EffectiveRate - previousRate) < 0.0001f)
                return string.Empty;

            return FormatTooltipComparisonLine(nextSnapshot, previousRate);
        }

        /// <summary>
        /// Joins every unlocked trait of the PC into one line. The " | " separator is added only
        /// once something has been written, so locked traits leave no empty gaps.
        /// </summary>
        public static string FormatPc(
            PcRuntime pc,
            CustomerService customers = null)
        {
            if (!TryGetContext(out var context) || pc == null)
                return string.Empty;

            var text = new StringBuilder();
            int traitCount = 5;
            // Trait types are visited by casting indices 0 through 4 to PcTraitType, so the output
            // order follows the enum's numeric values.
            for (int i = 0; i < traitCount; i++)
            {
                var snapshot = context.ComponentTraits.GetSnapshot(
                    pc,
                    (PcTraitType)i);

                if (!snapshot.IsUnlocked)
                    continue;

                if (text.Length > 0)
                    text.Append(" | ");

                // When a CustomerService is passed, Stability also shows the planned session
                // duration range, with x written before y; for example, (90, 305) seconds renders
                // as 1:30 and 5:05.
                if (snapshot.TraitType == PcTraitType.Stability
                    && customers != null)
                {
                    Vector2 duration =
                        customers.GetPlannedSessionDurationRange(pc);
                    text.Append(Loc.Format(
                        "pcstore.trait.compact.stability_with_range",
                        FormatPercent(snapshot.EffectiveRate),
                        FormatDuration(duration.x),
                        FormatDuration(duration.y)));
                    // Skips the generic compact line below, which would otherwise append a second
                    // Stability entry.
                    continue;
                }

                text.Append(FormatCompactTraitLine(snapshot));
            }
            return text.ToString();
        }

        /// <summary>
        /// Maps a trait type to its localized display name; any value outside the five handled
        /// cases falls back to the shared not-available text.
        /// </summary>
        public static string GetName(PcTraitType traitType)
        {
            switch (traitType)
            {
                case PcTraitType.FrameBurst:
                    return Loc.Get("pcstore.trait.name.frame_burst");
                case PcTraitType.Stability:
                    return Loc.Get("pcstore.trait.name.stability");
                case PcTraitType.BootBonus:
                    return Loc.Get("pcstore.trait.name.boot_bonus");
                case PcTraitType.Immersion:
                    return Loc.Get("pcstore.trait.name.immersion");
                case PcTraitType.Controls:
                    return Loc.Get("pcstore.trait.name.controls");
                default:
                    return Loc.Get("common.na");
            }
        }

        /// <summary>
        /// Full tooltip sentence for one trait. FrameBurst and Stability show only the rate.
        /// BootBonus shows rate times magnitude as a plain number (0.5 × 20 = 10). Immersion adds
        /// the magnitude as a percent, and Controls adds it as a number.
        /// </summary>
        private static string FormatTooltipTraitLine(
            PcTraitSnapshot trait,
            string owner)
        {
            string percent = FormatPercent(trait.EffectiveRate);
            string name = GetName(trait.TraitType);
            switch (trait.TraitType)
            {
                case PcTraitType.FrameBurst:
                    return Loc.Format("pcstore.trait.tooltip.frame_burst", owner, name, percent);
                case PcTraitType.Stability:
                    return Loc.Format("pcstore.trait.tooltip.stability", owner, name, percent);
                case PcTraitType.BootBonus:
                    return Loc.Format("pcstore.trait.tooltip.boot_bonus", owner, name, FormatNumber(trait.EffectiveRate * trait.Magnitude));
                case PcTraitType.Immersion:
                    return Loc.Format("pcstore.trait.tooltip.immersion", owner, name, percent, FormatPercent(trait.Magnitude));
                case PcTraitType.Controls:
                    return Loc.Format("pcstore.trait.tooltip.controls", owner, name, percent, FormatNumber(trait.Magnitude));
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Picks the raises or lowers key by comparing the new rate with previousRate. The
        /// magnitude always comes from the new snapshot, so BootBonus before and after values are
        /// previousRate and the new rate, each multiplied by that same magnitude.
        /// </summary>
        private static string FormatTooltipComparisonLine(
            PcTraitSnapshot trait,
            float previousRate)
        {
            bool increased = trait.EffectiveRate > previousRate;
            string name = GetName(trait.TraitType);
            string oldPercent = FormatPercent(previousRate);
            string newPercent = FormatPercent(trait.EffectiveRate);
            switch (trait.TraitType)
            {
                case PcTraitType.FrameBurst:
                    return Loc.Format(increased ? "pcstore.trait.comparison.frame_burst.raises" : "pcstore.trait.comparison.frame_burst.lowers", name, FormatNumber(trait.Magnitude), oldPercent, newPercent);
                case PcTraitType.Stability:
                    return Loc.Format(increased ? "pcstore.trait.comparison.stability.raises" : "pcstore.trait.comparison.stability.lowers", name, oldPercent, newPercent);
                case PcTraitType.BootBonus:
                    return Loc.Format(increased ? "pcstore.trait.comparison.boot_bonus.raises" : "pcstore.trait.comparison.boot_bonus.lowers", name, FormatNumber(previousRate * trait.Magnitude), FormatNumber(trait.EffectiveRate * trait.Magnitude));
                case PcTraitType.Immersion:
                    return Loc.Format(increased ? "pcstore.trait.comparison.immersion.raises" : "pcstore.trait.comparison.immersion.lowers", name, FormatPercent(trait.Magnitude), oldPercent, newPercent);
                case PcTraitType.Controls:
                    return Loc.Format(increased ? "pcstore.trait.comparison.controls.raises" : "pcstore.trait.comparison.controls.lowers", name, FormatNumber(trait.Magnitude), oldPercent, newPercent);
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Shortest form, used inside FormatPc; BootBonus again shows rate times magnitude instead
        /// of a percent.
        /// </summary>
        private static string FormatCompactTraitLine(PcTraitSnapshot trait)
        {
            string percent = FormatPercent(trait.EffectiveRate);
            switch (trait.TraitType)
            {
                case PcTraitType.FrameBurst:
                    return Loc.Format("pcstore.trait.compact.frame_burst", percent, FormatNumber(trait.Magnitude));
                case PcTraitType.Stability:
                    return Loc.Format("pcstore.trait.compact.stability", percent);
                case PcTraitType.BootBonus:
                    return Loc.Format("pcstore.trait.compact.boot_bonus", FormatNumber(trait.EffectiveRate * trait.Magnitude));
                case PcTraitType.Immersion:
                    return Loc.Format("pcstore.trait.compact.immersion", percent, FormatPercent(trait.Magnitude));
                case PcTraitType.Controls:
                    return Loc.Format("pcstore.trait.compact.controls", percent, FormatNumber(trait.Magnitude));
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Succeeds only when the game root yields a non-null context whose ComponentTraits service
        /// exists, which lets the formatters call context.ComponentTraits without further checks.
        /// </summary>
        private static bool TryGetContext(out InternetCafeGameContext context)
        {
            return InternetCafeGameRoot.TryGetContext(out context)
                && context != null
                && context.ComponentTraits != null;
        }

        private static string FormatPercent(float value)
        {
            return RegionalFormat.FormatRatioAsPercent(value, 0, 1, null);
        }

        private static string FormatNumber(float value)
        {
            return RegionalFormat.FormatNumber(value, "0.##", null);
        }

        private static string FormatDuration(float seconds)
        {
            // Negative inputs clamp to 0, and seconds round to the nearest whole second before
            // splitting. For example, 125.4 becomes 125 and renders as 2:05. Minutes are not
            // wrapped into hours, so 3725 renders as 62:05, and invariant culture keeps the digits
            // fixed.
            int total = Mathf.Max(0, Mathf.RoundToInt(seconds));
            return (total / 60).ToString(CultureInfo.InvariantCulture)
                + ":"
                + (total % 60).ToString("00", CultureInfo.InvariantCulture);
        }
    }
}
