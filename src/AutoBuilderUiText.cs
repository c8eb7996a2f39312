using System.Collections.Generic;
using InternetCafeIdle.Numbers;
using UnityEngine;

namespace InternetCafeIdle
{
    // Player-facing text for the 011/012 auto-builder, plus its dim/gear
    // presentation rules. Kept out of the window widget so the behaviour is
    // unit-testable without building a UI.
    public static class AutoBuilderUiText
    {
        // The disabled-button tint from the FP2 drawing (recessed, reads as
        // "unavailable"), kept in code the same way Cafe Operations does.
        public static readonly Color DimmedTint = new Color(0.784f, 0.784f, 0.784f, 0.502f);

        private const string HintColor = "#707070";
        private const string EmptyDesksResearchId = "AutoBuilderEmptyDesks";

        // 45 degrees per working step, in unscaled steps so the turn rate stays
        // constant whatever the game speed is.
        private const float GearStepSeconds = 0.125f;
        private const float GearStepDegrees = 45f;
        private const float EllipsisStepSeconds = 0.4f;

        // Dimmed while paused with nothing left to finish, or with nothing to
        // do. Jobs still running out while paused keep the builder live.
        public static bool IsDimmed(AutoBuilderService service)
        {
            // && binds tighter than ||, so this reads as (Paused and not finishing) or
            // NothingToDo. A null service is never dimmed.
            return service != null
                && (service.Status == AutoBuilderStatus.Paused && !IsFinishingWhilePaused(service)
                    || service.Status == AutoBuilderStatus.NothingToDo);
        }

        public static bool IsWorking(AutoBuilderService service)
        {
            return service != null
                && (service.Status == AutoBuilderStatus.Installing
                    || IsFinishingWhilePaused(service));
        }

        // The builder is paused by the player while installs it already grabbed
        // are still running out. Nothing NEW starts, but the parts being
        // installed are still shown as such.
        public static bool IsFinishingWhilePaused(AutoBuilderService service)
        {
            return service != null
                && service.Status == AutoBuilderStatus.Paused
                && service.ActiveJobs.Count > 0;
        }

        // Frame-locked steps of the gear graphic; does not advance while frozen.
        public static float GearAngle()
        {
            // Example: unscaledTime 0.3 gives floor(2.4) = 2, so the angle is -90 degrees. The & 7
            // wraps the step count to 0..7, one full turn per second.
            return -GearStepDegrees * (Mathf.FloorToInt(Time.unscaledTime / GearStepSeconds) & 7);
        }

        // 0..3 dots for the "Saving..." / "Installing..." headline.
        public static int EllipsisDots()
        {
            // Example: unscaledTime 1.0 gives floor(2.5) = 2 dots. The & 3 cycles 0..3, one cycle
            // every 1.6 seconds.
            return Mathf.FloorToInt(Time.unscaledTime / EllipsisStepSeconds) & 3;
        }

        public static string Headline(AutoBuilderService service)
        {
            // The service must not be null. Installing with no active job and SavingUp with no
            // next job fall through to the idle headline.
            switch (service.Status)
            {
                case AutoBuilderStatus.Paused:
                    // Installs still running out read as installs, not as a bare pause.
                    if (IsFinishingWhilePaused(service))
                    {
                        return InstallingHeadline(service);
                    }

                    return Loc.Get("autobuilder.status.paused");
                case AutoBuilderStatus.Installing:
                    if (service.ActiveJobs.Count > 0)
                    {
                        return InstallingHeadline(service);
                    }

                    break;
                case AutoBuilderStatus.SavingUp:
                    AutoBuilderJobInfo queued;
                    if (service.TryGetNextJob(out queued))
                    {
                        return JobHeadline(queued, false);
                    }

                    break;
            }

            return Loc.Get("autobuilder.status.idle");
        }

        // The small gear line next to the headline while the builder runs:
        // "<whatever the headline says> (In Progress)".
        public static string WorkingHeadline(string headline)
        {
            return Loc.Format("autobuilder.status.working", headline);
        }

        public static string Detail(AutoBuilderService service)
        {
            // The same fall-through rules as Headline apply, so the detail always matches the
            // headline shown above it.
            switch (service.Status)
            {
                case AutoBuilderStatus.Paused:
                    return Loc.Get(IsFinishingWhilePaused(service)
                        ? "autobuilder.status.paused_finishing"
                        : "autobuilder.status.paused_detail");
                case AutoBuilderStatus.Installing:
                    if (service.ActiveJobs.Count > 0)
                    {
                        return JobDetail(service.ActiveJobs[0]);
                    }

                    break;
                case AutoBuilderStatus.SavingUp:
                    AutoBuilderJobInfo queued;
                    if (service.TryGetNextJob(out queued))
                    {
                        return JobDetail(queued);
                    }

                    break;
            }

            // The "done" wording needs either upgrade-parts on, or empty desks both unlocked and
            // enabled. Otherwise the idle detail uses the "off" wording.
            bool doneEverything = service.UpgradePartsEnabled || (service.EmptyDesksUnlocked && service.EmptyDesksEnabled);
            return Loc.Get(doneEverything ? "autobuilder.status.idle_detail_done" : "autobuilder.status.idle_detail_off");
        }

        public static string TooltipBody(AutoBuilderService service, bool windowOpen)
        {
            // An empty body for a missing or locked builder.
            if (service == null || !service.IsUnlocked)
            {
                return string.Empty;
            }

            string hint = "<color=" + HintColor + "><i>" + Loc.Get(windowOpen ? "autobuilder.tooltip.hint_close" : "autobuilder.tooltip.hint_open") + "</i></color>";

            // The cash line shows how much stands ready for future PCs, only
            // while the builder is not dimmed.
            if (!IsDimmed(service))
            {
                return Loc.Format("autobuilder.tooltip.body_cash", hint, Headline(service), Detail(service),
                    BigDoubleFormatter.FormatMoneyBalance(service.Cash));
            }

            return Loc.Format("autobuilder.tooltip.body", hint, Headline(service), Detail(service));
        }

        public static string SpeedTooltip(AutoBuilderService service)
        {
            int level = service.SpeedLevel;
            // At or past the max level the "max" text replaces the step. Otherwise the current
            // seconds per job are shown next to the next level's.
            string next = level >= service.MaxSpeedLevel
                ? Loc.Get("autobuilder.upgrades.tooltip.max")
                : Loc.Format("autobuilder.upgrades.tooltip.speed_step", Seconds(service.SecondsPerJob), Seconds(service.GetSecondsPerJob(level + 1)));
            return Loc.Format("autobuilder.upgrades.tooltip.body", Loc.Get("autobuilder.upgrades.tooltip.speed_effect"), next);
        }

        public static string HandsTooltip(AutoBuilderService service)
        {
            int level = service.HandsLevel;
            int hands = service.JobsAtOnce;
            // The next step is always shown as one more job at once than now.
            string next = level >= service.MaxHandsLevel
                ? Loc.Get("autobuilder.upgrades.tooltip.max")
                : Loc.Format("autobuilder.upgrades.tooltip.hands_step", RegionalFormat.FormatInteger(hands, true, null), RegionalFormat.FormatInteger(hands + 1, true, null));
            return Loc.Format("autobuilder.upgrades.tooltip.body", Loc.Get("autobuilder.upgrades.tooltip.hands_effect"), next);
        }

        // The explainer row under the upgrade rows, only while the smarts
        // research is not done yet - it names the requirement directly instead
        // of leaving the greyed rows true-but-vague. Empty string once
        // unavailable, which hides the row.
        public static string EmptyDesksLocked()
        {
            ResearchService research = InternetCafeGameRoot.HasInstance && InternetCafeGameRoot.Instance.HasContext
                ? InternetCafeGameRoot.Instance.Context.Research
                : null;
            ResearchDefinition definition;
            // With no running context, or an unknown research id, the empty string hides the row.
            if (research == null || !research.TryGetResearchDefinition(EmptyDesksResearchId, out definition))
            {
                return string.Empty;
            }

            return Loc.Format("autobuilder.rules.empty_desks_locked", definition.DisplayName);
        }

        // One line per component the builder replaced, for the history list.
        public static string RecentWork(AutoBuilderRecentEntry entry)
        {
            if (entry.Kind == AutoBuilderJobKind.ReadyPc)
            {
                return Loc.Format("autobuilder.recent.ready_pc", entry.ToName);
            }

            string category = PcComponentCategoryGrouping.GetCategoryDisplayName(entry.ComponentType);
            // An empty FromName picks the "new part" wording instead of a from-to line.
            return string.IsNullOrEmpty(entry.FromName)
                ? Loc.Format("autobuilder.recent.part_new", category, entry.ToName)
                : Loc.Format("autobuilder.recent.part", category, entry.FromName, entry.ToName);
        }

        // m:ss, one leading zero on the seconds and no hours bucket.
        public static string Timer(int wholeSeconds)
        {
            // Negative input clamps to 0. Example: 125 gives "2" and "05". With no hours bucket,
            // 3725 reads as 62:05.
            int seconds = Mathf.Max(0, wholeSeconds);
            return Loc.Format("autobuilder.status.timer", RegionalFormat.FormatInteger(seconds / 60, false, null), RegionalFormat.FormatNumber(seconds % 60, "00", null));
        }

        public static string Seconds(float seconds)
        {
            // At most one decimal: 2.0 shows as "2", 1.5 as "1.5".
            return RegionalFormat.FormatNumber(seconds, "0.#", null);
        }

        private static string InstallingHeadline(AutoBuilderService service)
        {
            IReadOnlyList<AutoBuilderJobInfo> active = service.ActiveJobs;
            // The caller must ensure at least one active job. Example: three jobs show the first
            // one plus "2 more".
            string first = JobHeadline(active[0], true);
            int more = active.Count - 1;
            return more <= 0 ? first : Loc.Format("autobuilder.status.headline_more", first, RegionalFormat.FormatInteger(more, true, null));
        }

        private static string JobHeadline(AutoBuilderJobInfo job, bool installing)
        {
            if (job.Kind == AutoBuilderJobKind.ReadyPc)
            {
                return Loc.Get(installing ? "autobuilder.status.installing_pc" : "autobuilder.status.saving_pc");
            }

            string category = PcComponentCategoryGrouping.GetCategoryDisplayName(job.ComponentType);
            return Loc.Format(installing ? "autobuilder.status.installing" : "autobuilder.status.saving", category);
        }

        /// <summary>
        /// The desk is named from the job's slot index. An empty FromName uses the "new" detail
        /// instead of from-to.
        /// </summary>
        private static string JobDetail(AutoBuilderJobInfo job)
        {
            string desk = PCStoreTargetDisplayFormatter.FormatDeskName(job.SlotIndex);
            return string.IsNullOrEmpty(job.FromName)
                ? Loc.Format("autobuilder.status.detail_new", desk, job.ToName)
                : Loc.Format("autobuilder.status.detail_part", desk, job.FromName, job.ToName);
        }
    }
}
