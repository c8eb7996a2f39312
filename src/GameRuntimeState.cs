/*
 * Holds the session-wide state of the cafe: its name, open status, PC slot count, network capacity
 * and selection, emergency credit and bankruptcy flags, click total, demo carryover flags, and the
 * in-game date and time. Constructors and RestoreSession apply the same rules: a blank name
 * becomes RuntimeDefaults.StartingCafeName, slot counts below 51 are raised to 51, and a negative
 * network capacity becomes 1. Date and time are always set together, with CurrentDate taken from
 * CurrentTime, so the two cannot drift apart. Changes after construction go through internal
 * setters.
 */
namespace InternetCafeIdle
{
    public sealed class GameRuntimeState
    {
        public string CafeName { get; private set; }
        public CafeStatus CafeStatus { get; private set; }
        public int PhysicalPcSlotCount { get; private set; }
        public int NetworkCapacity { get; private set; }
        public string CurrentNetworkId { get; private set; }
        public bool EmergencyCreditUsed { get; private set; }
        public bool IsBankrupt { get; private set; }
        public int TotalSuccessfulManualClicks { get; private set; }
        public bool DemoCarryoverApplied { get; private set; }
        public bool DemoCarryoverConvertedOnRestore { get; private set; }
        public RuntimeGameDate CurrentDate { get; private set; }
        public RuntimeGameTime CurrentTime { get; private set; }

        /// <summary>
        /// Fresh session with the default name, a closed cafe, 51 slots, capacity 1, no flags set
        /// and RuntimeGameTime.StartTime.
        /// </summary>
        public GameRuntimeState()
            : this(
                RuntimeDefaults.StartingCafeName,
                CafeStatus.Closed,
                51,
                1,
                false,
                false,
                RuntimeGameTime.StartTime())
        {
        }

        /// <summary>
        /// Starts the clock at 00:00 on the given date.
        /// </summary>
        public GameRuntimeState(
            string cafeName,
            CafeStatus cafeStatus,
            int physicalPcSlotCount,
            int networkCapacity,
            bool emergencyCreditUsed,
            bool isBankrupt,
            RuntimeGameDate currentDate)
            : this(
                cafeName,
                cafeStatus,
                physicalPcSlotCount,
                networkCapacity,
                emergencyCreditUsed,
                isBankrupt,
                new RuntimeGameTime(currentDate.Year, currentDate.Month, currentDate.Day, 0, 0))
        {
        }

        public GameRuntimeState(
            string cafeName,
            CafeStatus cafeStatus,
            int physicalPcSlotCount,
            int networkCapacity,
            bool emergencyCreditUsed,
            bool isBankrupt,
            RuntimeGameTime currentTime)
        {
            CafeName = string.IsNullOrWhiteSpace(cafeName) ? RuntimeDefaults.StartingCafeName : cafeName;
            CafeStatus = cafeStatus;
            // Anything at or below 51 becomes 51, for example 10 gives 51 and 60 stays 60.
            PhysicalPcSlotCount = physicalPcSlotCount > 51
                ? physicalPcSlotCount
                : 51;
            // Zero is allowed, while a value such as -3 becomes 1.
            NetworkCapacity = networkCapacity >= 0 ? networkCapacity : 1;
            CurrentNetworkId = string.Empty;
            EmergencyCreditUsed = emergencyCreditUsed;
            IsBankrupt = isBankrupt;
            // New sessions start with no clicks, no network selected and both demo carryover flags
            // false.
            TotalSuccessfulManualClicks = 0;
            CurrentTime = currentTime;
            CurrentDate = currentTime.Date;
        }

        public static GameRuntimeState CreateNewSession()
        {
            return new GameRuntimeState();
        }

        public static GameRuntimeState CreateNewSession(string cafeName)
        {
            return new GameRuntimeState(
                cafeName,
                CafeStatus.Closed,
                51,
                1,
                false,
                false,
                RuntimeGameTime.StartTime());
        }

        internal void SetCafeStatus(CafeStatus cafeStatus)
        {
            CafeStatus = cafeStatus;
        }

        internal void SetCurrentDate(RuntimeGameDate currentDate)
        {
            CurrentDate = currentDate;
            // Setting only a date moves the clock to midnight of that date, dropping any earlier
            // hour and minute.
            CurrentTime = new RuntimeGameTime(currentDate.Year, currentDate.Month, currentDate.Day, 0, 0);
        }

        internal void SetCurrentTime(RuntimeGameTime currentTime)
        {
            CurrentTime = currentTime;
            CurrentDate = currentTime.Date;
        }

        internal void SetEmergencyCreditUsed(bool emergencyCreditUsed)
        {
            EmergencyCreditUsed = emergencyCreditUsed;
        }

        internal void SetBankruptcyFlag(bool isBankrupt)
        {
            IsBankrupt = isBankrupt;
        }

        internal void SetCurrentNetworkId(string currentNetworkId)
        {
            CurrentNetworkId = currentNetworkId ?? string.Empty;
        }

        /// <summary>
        /// Returns the new total, so the first call on a new session returns 1.
        /// </summary>
        internal int IncrementTotalSuccessfulManualClicks()
        {
            TotalSuccessfulManualClicks += 1;
            return TotalSuccessfulManualClicks;
        }

        internal void RestoreTotalSuccessfulManualClicks(int totalSuccessfulManualClicks)
        {
            // Negative saved totals are clamped to 0.
            TotalSuccessfulManualClicks = totalSuccessfulManualClicks < 0 ? 0 : totalSuccessfulManualClicks;
        }

        internal void RestoreDemoCarryover(bool applied, bool convertedOnRestore)
        {
            DemoCarryoverApplied = applied;
            DemoCarryoverConvertedOnRestore = convertedOnRestore;
        }

        /// <summary>
        /// Unlike the constructors, this leaves TotalSuccessfulManualClicks and the demo carryover
        /// flags untouched; those come from RestoreTotalSuccessfulManualClicks and
        /// RestoreDemoCarryover.
        /// </summary>
        internal void RestoreSession(
            string cafeName,
            CafeStatus cafeStatus,
            int physicalPcSlotCount,
            int networkCapacity,
            string currentNetworkId,
            bool emergencyCreditUsed,
            bool isBankrupt,
            RuntimeGameTime currentTime)
        {
            CafeName = string.IsNullOrWhiteSpace(cafeName) ? RuntimeDefaults.StartingCafeName : cafeName;
            CafeStatus = cafeStatus;
            PhysicalPcSlotCount = physicalPcSlotCount > 51
                ? physicalPcSlotCount
                : 51;
            NetworkCapacity = networkCapacity >= 0 ? networkCapacity : 1;
            CurrentNetworkId = currentNetworkId ?? string.Empty;
            EmergencyCreditUsed = emergencyCreditUsed;
            IsBankrupt = isBankrupt;
            CurrentTime = currentTime;
            CurrentDate = currentTime.Date;
        }
    }
}
