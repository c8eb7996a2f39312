/*
 * Defines the cafe's hour windows and tests an hour against them. Each window includes its start
 * hour and excludes its end hour. Research modifiers can extend the evening peak or add a lunch
 * rush, and a null modifiers object gives the base windows.
 */
namespace InternetCafeIdle
{
    public static class CafeHourWindows
    {
        public const int PeakStartHour = 15;
        public const int PeakEndHour = 21;
        public const int LateClosingEndHour = 23;
        public const int LunchStartHour = 12;
        public const int LunchEndHour = 14;
        public const int HappyHourStartHour = PeakStartHour;
        public const int HappyHourEndHour = PeakEndHour;
        public const int MorningStartHour = 6;
        public const int MorningEndHour = 12;

        /// <summary>
        /// With PeakHourLateClosing the evening peak ends at 23 instead of 21. With null modifiers
        /// it ends at 21.
        /// </summary>
        public static int GetEveningPeakEndHour(ResearchModifiers modifiers)
        {
            return modifiers != null && modifiers.PeakHourLateClosing ? LateClosingEndHour : PeakEndHour;
        }

        public static bool IsEveningPeakHour(int hour, ResearchModifiers modifiers)
        {
            // With late closing, hour 22 is a peak hour; without it, 22 is not. Hour 21 is a peak
            // hour only with late closing, because the end bound is exclusive.
            return hour >= PeakStartHour && hour < GetEveningPeakEndHour(modifiers);
        }

        public static bool IsLunchRushHour(int hour, ResearchModifiers modifiers)
        {
            // The lunch rush exists only when the PeakHourLateClosing-independent
            // PeakHourLunchRush flag is set, covering hours 12 and 13. Null modifiers give false.
            return modifiers != null && modifiers.PeakHourLunchRush && hour >= LunchStartHour && hour < LunchEndHour;
        }

        public static bool IsPeakHour(int hour, ResearchModifiers modifiers)
        {
            return IsEveningPeakHour(hour, modifiers) || IsLunchRushHour(hour, modifiers);
        }

        public static bool IsHappyHour(int hour)
        {
            // Happy hour always uses the base 15–21 window, so late closing never extends it.
            return hour >= HappyHourStartHour && hour < HappyHourEndHour;
        }

        public static bool IsMorningHour(int hour)
        {
            return hour >= MorningStartHour && hour < MorningEndHour;
        }
    }
}
