/*
 * Listens to game-time, customer and research events and turns selected outcomes into cafe log
 * notes and customer lines. The constructor subscribes every handler. OnGameTimeAdvanced is the
 * only source of time: it moves an internal clock forward by game minutes, closes and then opens
 * the peak and overnight windows when their boundary hours are crossed, and posts coffee, Temp
 * Files and queued customer lines whose due time has passed. Between open and close, seating and
 * income events fill the window counters that the closing note reports. When the cafe log is
 * absent, notes are silently dropped.
 */
using System;
using System.Collections.Generic;
using Numbers = InternetCafeIdle.Numbers;

namespace InternetCafeIdle
{
    /// <summary>
    /// Turns research outcomes into notes in the cafe log: peak-hour and overnight windows,
    /// staff coffee points, Temp Files and customer lines. Coffee and Temp Files are merged
    /// over an interval so long ticks make one report.
    /// </summary>
    public sealed class ResearchNoteService
    {
        /// <summary>
        /// Boundary hours on the game clock. The overnight window runs from 22 to 6 across
        /// midnight. The peak window opens at 15 but closes at EveningPeakEndHour, which research
        /// modifiers can move.
        /// </summary>
        public const int PeakStartHour = 15;
        public const int PeakEndHour = 21;
        public const int NightStartHour = 22;
        public const int NightEndHour = 6;
        /// <summary>
        /// Throttles and merge windows. They are compared against clockSeconds, which grows by one
        /// for each advanced game minute.
        /// </summary>
        public const double CoffeeNoteIntervalSeconds = 300d;
        public const double TempFilesMergeSeconds = 90d;
        public const double ExtraSessionLineIntervalSeconds = 45d;
        public const double FriendGroupLineIntervalSeconds = 30d;

        private const int MinutesPerDay = 24 * 60;
        private const string PeakHourCalendarId = "PeakHourCalendar";
        /// <summary>
        /// A queued customer line expires this long after it was queued. A friend group only gets
        /// its line if it is seated within FriendGroupSeatWaitSeconds of arriving.
        /// </summary>
        private const double CustomerLineWaitSeconds = 5d;
        private const double FriendGroupSeatWaitSeconds = 60d;
        /// <summary>
        /// When eight lines are already waiting, the oldest one is dropped to make room for the new
        /// line.
        /// </summary>
        private const int MaxPendingLines = 8;

        private readonly InternetCafeGameContext context;

        /// <summary>
        /// Running total of advanced game minutes since construction. Every due time below is a
        /// value on this clock.
        /// </summary>
        private double clockSeconds;

        /// <summary>
        /// Peak window state. peakPays picks the income-bonus mode over the shorter-arrival mode,
        /// and the counters restart each time a window opens and each time the calendar choice
        /// changes.
        /// </summary>
        private bool peakOpen;
        private bool peakPays;
        private float peakMultiplier = 1f;
        private int peakCustomers;
        private Numbers.BigDouble peakExtraMoney = Numbers.BigDouble.Zero;

        /// <summary>
        /// Overnight window state: the number of customers seated and the extra seated time that
        /// the duration multiplier added.
        /// </summary>
        private bool nightOpen;
        private float nightMultiplier = 1f;
        private int nightCustomers;
        private double nightExtraSeconds;

        /// <summary>
        /// Staff points pile up here and are posted at most once per coffee interval. The first
        /// batch posts at once because the due time starts at zero.
        /// </summary>
        private double coffeeNextNoteAt;
        private double coffeePendingPoints;
        private double coffeePendingSeconds;

        /// <summary>
        /// Temp Files batch. The first junk event opens it, later events merge into it until
        /// tempFilesPostAt, and then the time handler posts it.
        /// </summary>
        private bool tempFilesOpen;
        private double tempFilesPostAt;
        private Numbers.BigDouble tempFilesMegabytes = Numbers.BigDouble.Zero;
        private int tempFilesDisks;

        /// <summary>
        /// Customer id from the last repeat event, or -1 for none. Only the next seating of that
        /// same customer consumes it.
        /// </summary>
        private int repeatCustomerId = -1;
        private double extraSessionNextLineAt;

        private double friendGroupNextLineAt;
        /// <summary>
        /// Friend groups waiting to be seated, keyed by slot. A new arrival in a slot replaces the
        /// older group, and seating or departure removes it.
        /// </summary>
        private readonly Dictionary<int, PendingFriendGroup> friendGroupsBySlot =
            new Dictionary<int, PendingFriendGroup>();
        /// <summary>
        /// Customer lines that could not be posted yet because the session was not ready. They are
        /// retried on every time advance until they post or expire.
        /// </summary>
        private readonly List<PendingLine> pendingLines = new List<PendingLine>();

        /// <summary>
        /// A null context throws. Every handler is subscribed here, and all later work happens
        /// inside those handlers.
        /// </summary>
        public ResearchNoteService(InternetCafeGameContext context)
        {
            this.context = context ?? throw new System.ArgumentNullException(nameof(context));

            context.Events.Subscribe<GameTimeAdvanced>(OnGameTimeAdvanced);
            context.Events.Subscribe<CustomerSeated>(OnCustomerSeated);
            context.Events.Subscribe<CustomerIncomeEarned>(OnCustomerIncomeEarned);
            context.Events.Subscribe<CustomerSessionRepeated>(OnCustomerSessionRepeated);
            context.Events.Subscribe<CustomerFriendGroupArrived>(OnFriendGroupArrived);
            context.Events.Subscribe<ResearchStaffPointsPaid>(OnStaffPointsPaid);
            context.Events.Subscribe<DefragLagJunkAdded>(OnLagJunkAdded);
            context.Events.Subscribe<ResearchChoiceSelected>(OnResearchChoiceSelected);
            context.Events.Subscribe<CustomerDeparted>(OnCustomerDeparted);
            context.Events.Subscribe<ResearchCompleted>(OnResearchCompleted);
        }

        /// <summary>
        /// Null when research is absent; every window check treats that as having no bonus.
        /// </summary>
        private ResearchModifiers Modifiers => context.Research == null
            ? null
            : context.Research.Modifiers;

        /// <summary>
        /// Ignores advances of zero or less. Windows are closed before any are opened, so a jump
        /// that crosses both an end hour and a start hour posts the end note first. Then any due
        /// coffee and Temp Files notes are posted and queued lines are retried.
        /// </summary>
        private void OnGameTimeAdvanced(GameTimeAdvanced value)
        {
            int advanced = value.AdvancedGameMinutes;
            if (advanced <= 0)
            {
                return;
            }

            clockSeconds += advanced;
            // Minute of the day before the advance, from 0 to 1439.
            int previousMinute = value.PreviousTime.Hour * 60 + value.PreviousTime.Minute;

            if (Crossed(previousMinute, advanced, EveningPeakEndHour))
            {
                ClosePeak();
            }

            if (Crossed(previousMinute, advanced, NightEndHour))
            {
                CloseNight();
            }

            if (Crossed(previousMinute, advanced, PeakStartHour))
            {
                OpenPeak();
            }

            if (Crossed(previousMinute, advanced, NightStartHour))
            {
                OpenNight();
            }

            // Coffee is posted only when points are pending and the due time has come; points
            // granted in between keep accumulating.
            if (coffeePendingPoints > 0d && clockSeconds >= coffeeNextNoteAt)
            {
                PostCoffee();
            }

            if (tempFilesOpen && clockSeconds >= tempFilesPostAt)
            {
                PostTempFiles();
            }

            if (pendingLines.Count > 0)
            {
                FlushPendingLines();
            }
        }

        /// <summary>
        /// True when the advanced interval passes the start of the given hour.
        /// </summary>
        private static bool Crossed(int previousMinute, int advancedMinutes, int hour)
        {
            // Counts the minutes from the previous time forward to the hour, wrapping across
            // midnight. From 14:50 to 15:00 this is 10, so an advance of 10 or more crosses 15:00;
            // from 16:00 it is 1380. Starting exactly on the hour gives 0, which becomes a full
            // day, so that hour is not crossed again immediately.
            int forward = (hour * 60 - previousMinute + MinutesPerDay) % MinutesPerDay;
            if (forward == 0)
            {
                forward = MinutesPerDay;
            }

            return forward <= advancedMinutes;
        }

        private bool IsCafeOpen =>
            context.State != null && context.State.CafeStatus == CafeStatus.Open;

        /// <summary>
        /// Returns -1 when there is no state. That value fails both window hour checks, so no
        /// customers are counted.
        /// </summary>
        private int CurrentHour => context.State == null
            ? -1
            : context.State.CurrentTime.Hour;

        private int EveningPeakEndHour => CafeHourWindows.GetEveningPeakEndHour(Modifiers);

        /// <summary>
        /// The window is cleared first, so a closed cafe or a missing bonus leaves it shut. The
        /// note's percent is the income bonus above 1 or the interval cut below 1: an income
        /// multiplier of 1.25 passes 0.25, and an interval multiplier of 0.8 passes 0.2. The
        /// closing hour comes from EveningPeakEndHour.
        /// </summary>
        private void OpenPeak()
        {
            peakOpen = false;

            ResearchModifiers modifiers = Modifiers;
            if (modifiers == null || !IsCafeOpen)
            {
                return;
            }

            if (!ReadPeakMode(modifiers))
            {
                return;
            }

            Post(
                peakPays ? "research.note.peak_start_pay" : "research.note.peak_start_rush",
                ResearchReceiptPayload.Percent(peakPays ? peakMultiplier - 1f : 1f - peakMultiplier),
                ResearchReceiptPayload.ClockHour(EveningPeakEndHour));
            peakOpen = true;
            peakCustomers = 0;
            peakExtraMoney = Numbers.BigDouble.Zero;
        }

        /// <summary>
        /// Income mode wins when both bonuses are present. An interval multiplier counts only when
        /// it is strictly between 0 and 1. The mode fields are written only when a mode is found.
        /// </summary>
        private bool ReadPeakMode(ResearchModifiers modifiers)
        {
            float incomeMultiplier = modifiers.PeakHourCustomerIncomeMultiplier;
            float intervalMultiplier = modifiers.PeakHourCustomerIntervalMultiplier;
            if (incomeMultiplier > 1f)
            {
                peakPays = true;
                peakMultiplier = incomeMultiplier;
                return true;
            }

            if (intervalMultiplier > 0f && intervalMultiplier < 1f)
            {
                peakPays = false;
                peakMultiplier = intervalMultiplier;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only the peak-hour calendar research matters, and only while a window is open. Switching
        /// its choice rereads the mode, which closes the window if neither bonus remains.
        /// </summary>
        private void OnResearchChoiceSelected(ResearchChoiceSelected value)
        {
            if (!peakOpen
                || !string.Equals(value.ResearchId, PeakHourCalendarId, StringComparison.Ordinal))
            {
                return;
            }

            ResearchModifiers modifiers = Modifiers;
            // Moving between a paid and a busy choice restarts this window's math.
            peakOpen = modifiers != null && ReadPeakMode(modifiers);
            peakCustomers = 0;
            peakExtraMoney = Numbers.BigDouble.Zero;
        }

        /// <summary>
        /// Posts nothing if no one was seated. In income mode, the extra money is posted only when
        /// some was earned. In rush mode, the note estimates how many customers would not have come
        /// at normal spacing.
        /// </summary>
        private void ClosePeak()
        {
            if (!peakOpen)
            {
                return;
            }

            peakOpen = false;
            if (peakCustomers <= 0)
            {
                return;
            }

            if (peakPays)
            {
                if (peakExtraMoney > Numbers.BigDouble.Zero)
                {
                    Post(
                        peakCustomers == 1 ? "research.note.peak_end_pay_one" : "research.note.peak_end_pay",
                        peakCustomers == 1
                            ? new[] { ResearchReceiptPayload.Money(peakExtraMoney) }
                            : new[]
                            {
                                ResearchReceiptPayload.Integer(peakCustomers),
                                ResearchReceiptPayload.Money(peakExtraMoney),
                            });
                }

                return;
            }

            // For example, 10 customers with an interval multiplier of 0.8 gives round(10 × 0.2) =
            // 2 missed, with halves rounded away from zero.
            int missed = (int)Math.Round(peakCustomers * (1d - peakMultiplier), MidpointRounding.AwayFromZero);
            if (missed > 0)
            {
                Post(
                    "research.note.peak_end_rush",
                    ResearchReceiptPayload.Integer(peakCustomers),
                    ResearchReceiptPayload.Integer(missed));
            }
        }

        /// <summary>
        /// Posts only when the cafe is open and the research-completion income bonus is above 1.
        /// The percent passed is the part of that bonus above 1.
        /// </summary>
        private void OnResearchCompleted(ResearchCompleted value)
        {
            ResearchModifiers modifiers = Modifiers;
            if (modifiers != null
                && IsCafeOpen
                && modifiers.ResearchCompletionCustomerIncomeMultiplier > 1f)
            {
                Post(
                    "research.note.pizza",
                    ResearchReceiptPayload.Percent(
                        modifiers.ResearchCompletionCustomerIncomeMultiplier - 1f));
            }
        }

        /// <summary>
        /// Opens only when the cafe is open and the night duration multiplier is above 1. It then
        /// resets the counters and posts the multiplier and the 22 and 6 boundary hours.
        /// </summary>
        private void OpenNight()
        {
            nightOpen = false;

            ResearchModifiers modifiers = Modifiers;
            if (modifiers == null || !IsCafeOpen || modifiers.NightSessionDurationMultiplier <= 1f)
            {
                return;
            }

            nightOpen = true;
            nightMultiplier = modifiers.NightSessionDurationMultiplier;
            nightCustomers = 0;
            nightExtraSeconds = 0d;
            Post(
                "research.note.overnight_start",
                ResearchReceiptPayload.Multiplier(nightMultiplier),
                ResearchReceiptPayload.ClockHour(NightStartHour),
                ResearchReceiptPayload.ClockHour(NightEndHour));
        }

        /// <summary>
        /// Posts nothing without customers or without extra time. The accumulated extra time is
        /// divided by 60 before it is formatted.
        /// </summary>
        private void CloseNight()
        {
            if (!nightOpen)
            {
                return;
            }

            nightOpen = false;
            if (nightCustomers <= 0 || nightExtraSeconds <= 0d)
            {
                return;
            }

            string hours = ResearchReceiptPayload.Hours(nightExtraSeconds / 60d);
            Post(
                nightCustomers == 1 ? "research.note.overnight_end_one" : "research.note.overnight_end",
                nightCustomers == 1
                    ? new[] { hours }
                    : new[] { ResearchReceiptPayload.Integer(nightCustomers), hours });
        }

        private void OnCustomerSeated(CustomerSeated value)
        {
            int hour = CurrentHour;

            // Peak customers are counted only when the current hour is inside the window. Someone
            // seated after the end hour but before the close event is not counted.
            if (peakOpen && hour >= PeakStartHour && hour < EveningPeakEndHour)
            {
                peakCustomers++;
            }

            // Night hours are 22 and 23, or 0 to 5.
            if (nightOpen && (hour >= NightStartHour || (hour >= 0 && hour < NightEndHour)))
            {
                if (nightMultiplier > 1f)
                {
                    // For example, a multiplier of 1.5 and a seated duration of 90 adds 90 × (1 −
                    // 1/1.5) = 30, the part above the normal 60.
                    nightCustomers++;
                    // durationSeconds already includes nightMultiplier: normal × multiplier.
                    nightExtraSeconds += value.DurationSeconds
                                         * (1d - 1d / nightMultiplier);
                }
            }

            // The repeat id is consumed at the next seating of that customer, even when the
            // throttle blocks the line.
            if (value.CustomerId == repeatCustomerId)
            {
                repeatCustomerId = -1;
                if (clockSeconds >= extraSessionNextLineAt)
                {
                    extraSessionNextLineAt = clockSeconds + ExtraSessionLineIntervalSeconds;
                    QueueLine(
                        value.SlotIndex,
                        value.CustomerId,
                        "clv2.research.extra_session",
                        0);
                }
            }

            // A pending group in the seated slot is consumed here. It gets a line only if it was
            // seated within 60 clock units of arriving and the group throttle allows one.
            if (friendGroupsBySlot.TryGetValue(value.SlotIndex, out PendingFriendGroup group))
            {
                friendGroupsBySlot.Remove(value.SlotIndex);
                if (clockSeconds - group.ArrivedAt <= FriendGroupSeatWaitSeconds
                    && clockSeconds >= friendGroupNextLineAt)
                {
                    friendGroupNextLineAt = clockSeconds + FriendGroupLineIntervalSeconds;
                    QueueLine(
                        value.SlotIndex,
                        value.CustomerId,
                        "clv2.research.friend_group",
                        group.Size);
                }
            }
        }

        /// <summary>
        /// The income already includes the peak bonus, so the extra part is amount × (m − 1) / m.
        /// For example, 100 earned at 1.25 adds 20. It is counted only in income mode and only
        /// inside the window hours.
        /// </summary>
        private void OnCustomerIncomeEarned(CustomerIncomeEarned value)
        {
            if (!peakOpen || !peakPays || peakMultiplier <= 1f
                || value.Amount <= Numbers.BigDouble.Zero)
            {
                return;
            }

            int hour = CurrentHour;
            if (hour < PeakStartHour || hour >= EveningPeakEndHour)
            {
                return;
            }

            peakExtraMoney += value.Amount * new Numbers.BigDouble(
                (peakMultiplier - 1d) / peakMultiplier);
        }

        /// <summary>
        /// Ignores points that are zero or less, NaN or infinite, and treats negative seconds as
        /// zero. Posts at once when the note is due; otherwise the time handler posts it later.
        /// </summary>
        private void OnStaffPointsPaid(ResearchStaffPointsPaid value)
        {
            if (value.Points <= 0f || float.IsNaN(value.Points) || float.IsInfinity(value.Points))
            {
                return;
            }

            coffeePendingPoints += value.Points;
            coffeePendingSeconds += Math.Max(0f, value.Seconds);
            if (clockSeconds >= coffeeNextNoteAt)
            {
                PostCoffee();
            }
        }

        /// <summary>
        /// The count passed as days is the pending seconds divided by the canteen coffee staff
        /// seconds, rounded half away from zero and at least 1. For example, 650 over 300 gives 2.
        /// Without the modifier the count is 1. The batch is then reset and the next note is
        /// scheduled one interval later.
        /// </summary>
        private void PostCoffee()
        {
            ResearchModifiers modifiers = Modifiers;
            float seconds = modifiers != null
                ? modifiers.CanteenCoffeeStaffResearchSeconds
                : 0f;
            long days = seconds > 0f
                ? Math.Max(
                    1L,
                    (long)Math.Round(coffeePendingSeconds / seconds, MidpointRounding.AwayFromZero))
                : 1L;
            string points = ResearchReceiptPayload.Number(coffeePendingPoints);

            Post(
                days == 1L ? "research.note.coffee_one" : "research.note.coffee",
                days == 1L
                    ? new[] { points }
                    : new[] { points, ResearchReceiptPayload.Integer(days) });

            coffeePendingPoints = 0d;
            coffeePendingSeconds = 0d;
            coffeeNextNoteAt = clockSeconds + CoffeeNoteIntervalSeconds;
        }

        /// <summary>
        /// The first valid event opens a batch that lasts 90 units. Later events add their
        /// megabytes and keep the largest disk count, so the note reports the most disks touched by
        /// any single event rather than a sum.
        /// </summary>
        private void OnLagJunkAdded(DefragLagJunkAdded value)
        {
            if (value.Megabytes <= Numbers.BigDouble.Zero || value.DiskCount <= 0)
            {
                return;
            }

            if (!tempFilesOpen)
            {
                tempFilesOpen = true;
                tempFilesPostAt = clockSeconds + TempFilesMergeSeconds;
                tempFilesMegabytes = Numbers.BigDouble.Zero;
                tempFilesDisks = 0;
            }

            tempFilesMegabytes += value.Megabytes;
            // A maximum, not a sum: two events on 3 disks each report 3 disks.
            tempFilesDisks = Math.Max(tempFilesDisks, value.DiskCount);
        }

        /// <summary>
        /// The batch is closed before posting, so the next junk event opens a fresh one.
        /// </summary>
        private void PostTempFiles()
        {
            tempFilesOpen = false;
            string size = ResearchReceiptPayload.DataSize(tempFilesMegabytes);

            Post(
                tempFilesDisks == 1 ? "research.note.temp_files_one" : "research.note.temp_files",
                tempFilesDisks == 1
                    ? new[] { size }
                    : new[] { size, ResearchReceiptPayload.Integer(tempFilesDisks) });
        }

        private void OnCustomerSessionRepeated(CustomerSessionRepeated value)
        {
            repeatCustomerId = value.CustomerId;
        }

        /// <summary>
        /// Groups of one are not tracked.
        /// </summary>
        private void OnFriendGroupArrived(CustomerFriendGroupArrived value)
        {
            if (value.GroupSize > 1)
            {
                friendGroupsBySlot[value.SlotIndex] =
                    new PendingFriendGroup(value.GroupSize, clockSeconds);
            }
        }

        private void OnCustomerDeparted(CustomerDeparted value)
        {
            friendGroupsBySlot.Remove(value.SlotIndex);
        }

        /// <summary>
        /// Posts at once when that customer is already seated in the slot. Otherwise the line is
        /// queued with a 5-unit expiry, and the oldest queued line is evicted when eight are
        /// already waiting.
        /// </summary>
        private void QueueLine(int slotIndex, int customerId, string definitionId, int number)
        {
            PendingLine line = new PendingLine(
                slotIndex,
                customerId,
                definitionId,
                number,
                clockSeconds + CustomerLineWaitSeconds);
            if (TryPostLine(line))
            {
                return;
            }

            if (pendingLines.Count >= MaxPendingLines)
            {
                pendingLines.RemoveAt(0);
            }

            pendingLines.Add(line);
        }

        /// <summary>
        /// Walks backwards so that removals do not skip entries. A line leaves the queue once it is
        /// posted or once it has expired.
        /// </summary>
        private void FlushPendingLines()
        {
            for (int index = pendingLines.Count - 1; index >= 0; index--)
            {
                PendingLine line = pendingLines[index];
                if (TryPostLine(line) || clockSeconds >= line.ExpiresAt)
                {
                    pendingLines.RemoveAt(index);
                }
            }
        }

        /// <summary>
        /// Posting needs a cafe log, an active session in the slot, that session seated, the same
        /// customer, and a successful post. A new customer in the slot never receives the previous
        /// customer's line.
        /// </summary>
        private bool TryPostLine(PendingLine line)
        {
            CafeLogDirector director = context.CafeLog;
            return director != null
                   && director.TryGetActiveSessionInSlot(line.SlotIndex, out CafeLogActiveSessionSnapshot session)
                   && session.IsSeated
                   && session.CustomerId == line.CustomerId
                   && director.PostCustomerLine(line.SlotIndex, line.DefinitionId, line.Number);
        }

        /// <summary>
        /// Notes are dropped when no cafe log exists.
        /// </summary>
        private void Post(string templateKey, params string[] tokens)
        {
            CafeLogDirector director = context.CafeLog;
            director?.RecordResearchNote(
                ResearchReceiptPayload.BuildNote(templateKey, tokens));
        }

        /// <summary>
        /// A queued line: the slot and customer to match, the template id, the number shown in the
        /// line, and the expiry time on the service clock.
        /// </summary>
        private readonly struct PendingLine
        {
            public readonly int SlotIndex;
            public readonly int CustomerId;
            public readonly string DefinitionId;
            public readonly int Number;
            public readonly double ExpiresAt;

            public PendingLine(int slotIndex, int customerId, string definitionId, int number, double expiresAt)
            {
                SlotIndex = slotIndex;
                CustomerId = customerId;
                DefinitionId = definitionId;
                Number = number;
                ExpiresAt = expiresAt;
            }
        }

        /// <summary>
        /// A pending friend group: its size and the clock time when it arrived.
        /// </summary>
        private readonly struct PendingFriendGroup
        {
            public readonly int Size;
            public readonly double ArrivedAt;

            public PendingFriendGroup(int size, double arrivedAt)
            {
                Size = size;
                ArrivedAt = arrivedAt;
            }
        }
    }
}
