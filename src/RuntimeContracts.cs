/*
 * Shared runtime contracts: a success/failure result for actions, tuning constants for a fresh
 * café, a dispatcher keyed by event type, the payload structs it carries, and in-game date and
 * time values. Publish runs, synchronously and in subscription order, every handler registered for
 * the same TEvent type. Subscribe returns a disposable that removes its handler once. Game time
 * starts from the RuntimeDefaults start date at midnight and moves forward through
 * RuntimeGameTime.AddMinutes, which leaves calendar rollover to DateTime.
 */
using System;
using System.Collections.Generic;

namespace InternetCafeIdle
{
    /// <summary>
    /// Outcome of a runtime action. Failed is always the inverse of Succeeded, and Message is never
    /// null.
    /// </summary>
    public readonly struct RuntimeActionResult
    {
        public bool Succeeded { get; }
        public bool Failed => !Succeeded;
        public RuntimeFailureReason FailureReason { get; }
        public string Message { get; }

        private RuntimeActionResult(bool succeeded, RuntimeFailureReason failureReason, string message)
        {
            Succeeded = succeeded;
            FailureReason = failureReason;
            Message = message ?? string.Empty;
        }

        public static RuntimeActionResult Success()
        {
            return new RuntimeActionResult(true, RuntimeFailureReason.None, string.Empty);
        }

        public static RuntimeActionResult Failure(RuntimeFailureReason failureReason, string message = null)
        {
            // A failure is never reported with reason None; it becomes Unknown, so a failed result
            // always carries a real reason code.
            if (failureReason == RuntimeFailureReason.None)
            {
                failureReason = RuntimeFailureReason.Unknown;
            }

            return new RuntimeActionResult(false, failureReason, message);
        }
    }

    public static class RuntimeDefaults
    {
        public const int PhysicalPcSlotCount = 51;

        /// <summary>
        /// Supported hall-seat capacity at the beginning of a fresh café.
        /// Existing scene objects are NOT deleted — they simply become
        /// unavailable physical positions until capacity expands.
        /// </summary>
        public const int StartingHallSeatCapacity = 15;
        public const int MaxNetworkConnectionTier = 14;
        private const string StartingCafeNameKey = "newgame.suggested_name.05";
        private const string StartingCafeNameFallback = "Internet Cafe";
        /// <summary>
        /// Treats a lookup that returns the key itself as an untranslated entry and uses the
        /// English fallback name instead.
        /// </summary>
        public static string StartingCafeName
        {
            get
            {
                string localized = Loc.Get(StartingCafeNameKey);
                return localized == StartingCafeNameKey ? StartingCafeNameFallback : localized;
            }
        }
        public const int StartingNetworkCapacity = 1;
        public const int StartingMoneyUsd = 1000;
        public const int StarterPcPriceUsd = 1000;
        public const int StarterPcMinuteRevenueUsd = 1;
        public const int IntroFirstMoneyGoalAmountUsd = 20;
        public const int IntroFirstProcessorUpgradeMoneyUsd = 450;
        public const int IntroOpeningReadinessAmountUsd = 250;
        public const string IntroFirstTutorialPartId = "cpu_amx_k6x_266";
        /// <summary>
        /// 9f / 8f is evaluated at compile time to 1.125.
        /// </summary>
        public const float DefaultPcRevenueGainMultiplier = 9f / 8f;
        public const float DefaultPcPriceGainMultiplier = 1.15f;

        /// <summary>
        /// Scales customer income from the sampled session duration. Customer rows carry their
        /// own initial base income, so the controller must not also apply the session length as
        /// customer base income. Keeping this at 1 preserves that customer differentiation while
        /// still retaining a catalogue/debug seam for tuning the combined economy later.
        /// </summary>
        public const float DefaultCustomerBaseIncomeDivisor = 1f;

        /// <summary>
        /// Displayed manual-click price is amortized over the projected number at
        /// which that price should double. This is presentation only: the JSON
        /// catch-up formulas, hidden counters, purchases and saves remain unchanged.
        /// </summary>
        public const int ManualClickAmortizationClicks = 155;
        public const int ResearchRevealManualClickCount = 25;
        public const int ResearchRevealTotalEarnedUsd = 25;
        public const int ResearchRevealDelaySeconds = 60;
        /// <summary>
        /// Also written as the literals 25 and 300 in ResearcherUiSnapshot.FromResearch, which
        /// shows these costs when there is no service.
        /// </summary>
        public const int FirstResearcherCostUsd = 25;
        public const int FirstScriptKiddieCostUsd = 300;
        public const int FirstPhreakerCostUsd = 170000;
        public const int FirstHackerCostUsd = 25000000;
        public const int FirstEliteCostUsd = 1700000000;
        public const int OpenInternetCafeResearchCostUsd = 1000;
        public const int ResearchPointsPerResearcherPerSecond = 1;
        /// <summary>
        /// The null-service fallback in ResearcherUiSnapshot multiplies the script-kiddie count by
        /// a literal 8 that matches this rate.
        /// </summary>
        public const int ScriptKiddieResearchPointsPerSecond = 8;
        public const int PhreakerResearchPointsPerSecond = 40;
        public const int HackerResearchPointsPerSecond = 200;
        public const int EliteResearchPointsPerSecond = 1000;
        /// <summary>
        /// Matches the literal 15f used for the scan ratio in ResearchUiSnapshot and for
        /// SignalScanRequired in ResearcherUiSnapshot.
        /// </summary>
        public const int OpenInternetCafeRequiredSignalScanPoints = 15;
        /// <summary>
        /// StartDate and StartTime read the three start fields, so changing them moves both the
        /// first date and the first clock time.
        /// </summary>
        public const int GameStartYear = 1998;
        // Fresh cafés start on 1998-01-01.
        public const int GameStartMonth = 1;
        public const int GameStartDay = 1;
    }

    /// <summary>
    /// Keeps one multicast delegate per event type. Handlers for one type never run for another.
    /// </summary>
    public sealed class RuntimeEventDispatcher
    {
        private readonly Dictionary<Type, Delegate> handlersByEventType = new Dictionary<Type, Delegate>();

        /// <summary>
        /// A null handler throws. Subscribing the same delegate twice adds it twice, so it runs
        /// twice per Publish until it is removed twice.
        /// </summary>
        public IDisposable Subscribe<TEvent>(Action<TEvent> handler)
        {
            if (handler == null)
            {
                throw new ArgumentNullException(nameof(handler));
            }

            Type eventType = typeof(TEvent);
            if (handlersByEventType.TryGetValue(eventType, out Delegate existing))
            {
                handlersByEventType[eventType] = Delegate.Combine(existing, handler);
            }
            else
            {
                handlersByEventType.Add(eventType, handler);
            }

            // The disposable holds this exact delegate instance. Delegate.Remove takes out its
            // last occurrence, so with duplicates each Dispose removes one copy.
            return new Subscription(() => Unsubscribe(handler));
        }

        /// <summary>
        /// A null handler, an unknown event type or a handler that is not in the list changes
        /// nothing. Removing the last handler drops the key entirely, so Publish then finds no
        /// entry.
        /// </summary>
        public void Unsubscribe<TEvent>(Action<TEvent> handler)
        {
            if (handler == null)
            {
                return;
            }

            Type eventType = typeof(TEvent);
            if (!handlersByEventType.TryGetValue(eventType, out Delegate existing))
            {
                return;
            }

            Delegate remaining = Delegate.Remove(existing, handler);
            if (remaining == null)
            {
                handlersByEventType.Remove(eventType);
            }
            else
            {
                handlersByEventType[eventType] = remaining;
            }
        }

        /// <summary>
        /// Does nothing when no one has subscribed. The cast holds because only
        /// Action&lt;TEvent&gt; values are stored under typeof(TEvent). An exception from one
        /// handler stops the remaining handlers in the list.
        /// </summary>
        public void Publish<TEvent>(TEvent eventData)
        {
            if (handlersByEventType.TryGetValue(typeof(TEvent), out Delegate handlers))
            {
                ((Action<TEvent>)handlers)(eventData);
            }
        }

        /// <summary>
        /// Drops every handler. Subscriptions already handed out still call Unsubscribe when
        /// disposed, which then finds no entry and returns.
        /// </summary>
        public void Clear()
        {
            handlersByEventType.Clear();
        }

        /// <summary>
        /// Dispose clears the stored action before invoking it, so a second Dispose returns at once
        /// and never unsubscribes twice.
        /// </summary>
        private sealed class Subscription : IDisposable
        {
            private Action unsubscribe;

            public Subscription(Action unsubscribe)
            {
                this.unsubscribe = unsubscribe;
            }

            public void Dispose()
            {
                Action current = unsubscribe;
                if (current == null)
                {
                    return;
                }

                unsubscribe = null;
                current();
            }
        }
    }

    public readonly struct GameStarted
    {
        public string CafeName { get; }
        public CafeStatus CafeStatus { get; }
        public int PhysicalPcSlotCount { get; }
        public int NetworkCapacity { get; }
        public RuntimeGameDate CurrentDate { get; }
        public RuntimeGameTime CurrentTime { get; }

        /// <summary>
        /// This overload sets CurrentTime to the RuntimeDefaults start at midnight, whatever
        /// currentDate was passed.
        /// </summary>
        public GameStarted(string cafeName, CafeStatus cafeStatus, int physicalPcSlotCount, int networkCapacity, RuntimeGameDate currentDate)
            : this(cafeName, cafeStatus, physicalPcSlotCount, networkCapacity, currentDate, RuntimeGameTime.StartTime())
        {
        }

        public GameStarted(string cafeName, CafeStatus cafeStatus, int physicalPcSlotCount, int networkCapacity, RuntimeGameDate currentDate, RuntimeGameTime currentTime)
        {
            CafeName = cafeName;
            CafeStatus = cafeStatus;
            PhysicalPcSlotCount = physicalPcSlotCount;
            NetworkCapacity = networkCapacity;
            CurrentDate = currentDate;
            CurrentTime = currentTime;
        }
    }

    public readonly struct CafeStatusChanged
    {
        public CafeStatus PreviousStatus { get; }
        public CafeStatus NewStatus { get; }

        public CafeStatusChanged(CafeStatus previousStatus, CafeStatus newStatus)
        {
            PreviousStatus = previousStatus;
            NewStatus = newStatus;
        }
    }

    public readonly struct GameTimeAdvanced
    {
        public RuntimeGameDate PreviousDate { get; }
        public RuntimeGameDate NewDate { get; }
        public RuntimeGameTime PreviousTime { get; }
        public RuntimeGameTime NewTime { get; }
        public int AdvancedGameMinutes { get; }

        /// <summary>
        /// Date-only overload: both times are set to midnight of their dates, and the elapsed
        /// minutes are recorded as 0.
        /// </summary>
        public GameTimeAdvanced(RuntimeGameDate previousDate, RuntimeGameDate newDate)
            : this(previousDate, newDate, new RuntimeGameTime(previousDate.Year, previousDate.Month, previousDate.Day, 0, 0), new RuntimeGameTime(newDate.Year, newDate.Month, newDate.Day, 0, 0), 0)
        {
        }

        /// <summary>
        /// Time overload: PreviousDate and NewDate are taken from the two times, so dates and times
        /// always agree.
        /// </summary>
        public GameTimeAdvanced(RuntimeGameTime previousTime, RuntimeGameTime newTime, int advancedGameMinutes)
            : this(previousTime.Date, newTime.Date, previousTime, newTime, advancedGameMinutes)
        {
        }

        private GameTimeAdvanced(RuntimeGameDate previousDate, RuntimeGameDate newDate, RuntimeGameTime previousTime, RuntimeGameTime newTime, int advancedGameMinutes)
        {
            PreviousDate = previousDate;
            NewDate = newDate;
            PreviousTime = previousTime;
            NewTime = newTime;
            AdvancedGameMinutes = advancedGameMinutes;
        }
    }

    public readonly struct RuntimeWarning
    {
        public RuntimeFailureReason Reason { get; }
        public string Message { get; }

        public RuntimeWarning(RuntimeFailureReason reason, string message)
        {
            Reason = reason;
            Message = message ?? string.Empty;
        }
    }

    public readonly struct LanguageChanged
    {
        public string LanguageCode { get; }

        public LanguageChanged(string languageCode)
        {
            LanguageCode = languageCode ?? string.Empty;
        }
    }

    public readonly struct RuntimeGameDate
    {
        public int Year { get; }
        public int Month { get; }
        public int Day { get; }

        public RuntimeGameDate(int year, int month, int day)
        {
            Year = year;
            Month = month;
            Day = day;
        }

        public static RuntimeGameDate StartDate()
        {
            return new RuntimeGameDate(RuntimeDefaults.GameStartYear, RuntimeDefaults.GameStartMonth, RuntimeDefaults.GameStartDay);
        }
    }

    public readonly struct RuntimeGameTime : IEquatable<RuntimeGameTime>
    {
        public int Year { get; }
        public int Month { get; }
        public int Day { get; }
        public int Hour { get; }
        public int Minute { get; }

        public RuntimeGameTime(int year, int month, int day, int hour, int minute)
        {
            Year = year;
            Month = month;
            Day = day;
            Hour = hour;
            Minute = minute;
        }

        public RuntimeGameDate Date => new RuntimeGameDate(Year, Month, Day);

        public static RuntimeGameTime StartTime()
        {
            return new RuntimeGameTime(RuntimeDefaults.GameStartYear, RuntimeDefaults.GameStartMonth, RuntimeDefaults.GameStartDay, 0, 0);
        }

        /// <summary>
        /// Uses DateTime for rollover across hours, days, months and leap years. For example, 23:50
        /// plus 20 minutes becomes 00:10 on the next day. A negative count moves backward. Fields
        /// DateTime rejects, such as month 0, make its constructor throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        public RuntimeGameTime AddMinutes(int minutes)
        {
            DateTime current = new DateTime(Year, Month, Day, Hour, Minute, 0);
            DateTime advanced = current.AddMinutes(minutes);
            return new RuntimeGameTime(advanced.Year, advanced.Month, advanced.Day, advanced.Hour, advanced.Minute);
        }

        public bool Equals(RuntimeGameTime other)
        {
            return Year == other.Year
                && Month == other.Month
                && Day == other.Day
                && Hour == other.Hour
                && Minute == other.Minute;
        }

        public override bool Equals(object obj)
        {
            return obj is RuntimeGameTime other && Equals(other);
        }

        /// <summary>
        /// Multiplies by 397 and XORs in each field. unchecked lets the multiply wrap on overflow
        /// instead of throwing in a checked build.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int hash = Year;
                hash = (hash * 397) ^ Month;
                hash = (hash * 397) ^ Day;
                hash = (hash * 397) ^ Hour;
                hash = (hash * 397) ^ Minute;
                return hash;
            }
        }

        public static bool operator ==(RuntimeGameTime left, RuntimeGameTime right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(RuntimeGameTime left, RuntimeGameTime right)
        {
            return !left.Equals(right);
        }
    }
}
