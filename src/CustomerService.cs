/*
 * Drives the customer cycle on each Tick. A spawn timer sends a customer walking toward a free,
 * active PC slot, and the walk-in becomes a seated session when its timer runs out. The session
 * pays the wallet in one-second income ticks, and at its end the customer either repeats the
 * session or walks out on a departure timer. Tick advances departures, sessions and arrivals
 * first, then runs the waiting list and spawn timer only while the cafe is open. Optional services
 * are attached by setters after construction and null-checked on each use. Every step shares
 * CustomerRuntimeState and is announced through the event dispatcher.
 */
using System.Collections.Generic;
using UnityEngine;
using InternetCafeIdle.Numbers;

namespace InternetCafeIdle
{
    /// <summary>
    /// Owns customer scheduling, session lifetime, and income ticks.
    /// </summary>
    public sealed class CustomerService
    {
        /// <summary>
        /// Fallback timings in seconds, used only when no BalanceConfig is set: the first spawn
        /// after opening waits 5–10 s, later spawns 30–45 s, sessions last 60–90 s, walk-ins
        /// 10.5–16.5 s and walk-outs 8–12 s.
        /// </summary>
        private const float FirstSpawnMinSeconds = 5f;
        private const float FirstSpawnMaxSeconds = 10f;
        private const float RepeatSpawnMinSeconds = 30f;
        private const float RepeatSpawnMaxSeconds = 45f;
        private const float MinSessionSeconds = 60f;
        private const float MaxSessionSeconds = 90f;
        private const float MinArrivalSeconds = 10.5f;
        private const float MaxArrivalSeconds = 16.5f;
        private const float MinDepartureSeconds = 8f;
        private const float MaxDepartureSeconds = 12f;
        /// <summary>
        /// Fallback walk speed in units per second and its ± fractional spread; with these defaults
        /// per-customer speeds run from 2.6 × 0.92 ≈ 2.39 to 2.6 × 1.08 ≈ 2.81.
        /// </summary>
        private const float DefaultWalkSpeed = 2.6f;
        private const float DefaultWalkSpeedVariation = 0.08f;
        /// <summary>
        /// Lower bound for a modified arrival interval before the open-seat factor is applied; with
        /// 30 open seats the bound becomes 10 × 15/30 = 5 s.
        /// </summary>
        private const float MinCustomerIntervalSeconds = 10f;
        /// <summary>Open-seat count above which the arrival interval shrinks in proportion to the open seats.</summary>
        private const int ArrivalReferenceOpenSeats = 15;
        /// <summary>
        /// The waiting list holds at most three sign-ups, and each is dropped once 120 s of Tick
        /// clock time pass without a seat freeing up.
        /// </summary>
        public const int WaitingListCapacity = 3;
        public const float WaitingListExpireSeconds = 120f;
        /// <summary>
        /// Income multiplier for the first customer seated on a slot after its hardware was
        /// installed or replaced while BurnInTest was unlocked.
        /// </summary>
        public const float BurnInIncomeMultiplier = 1.25f;
        /// <summary>
        /// Slots 0–2 form table 0, slots 3–5 table 1, and so on; friend groups and the LAN
        /// tablemate bonus both rely on this grouping.
        /// </summary>
        public const int PcSlotsPerTable = 3;
        private readonly GameRuntimeState gameState;
        private readonly WalletService wallet;
        private readonly PcService pcs;
        private readonly RuntimeEventDispatcher events;
        /// <summary>
        /// Clock times at which blocked customers signed the waiting list, oldest first; only the
        /// count and the age of the first entry are ever read.
        /// </summary>
        private readonly List<float> waitingListSignedAt = new List<float>();
        /// <summary>
        /// Slots marked by an install or replace event; the next customer seated there consumes the
        /// mark, which moves the bonus into burnInCustomerIds.
        /// </summary>
        private readonly HashSet<int> burnInSlots = new HashSet<int>();
        /// <summary>
        /// Customers currently earning the burn-in multiplier; an id leaves this set when its
        /// session ends, and ids without a live session are pruned whenever a new one is added.
        /// </summary>
        private readonly HashSet<int> burnInCustomerIds = new HashSet<int>();
        /// <summary>
        /// Not readonly because SetRandomSeed swaps in a seeded source.
        /// </summary>
        private ICustomerRandomSource random;
        private ResearchService research;
        private BalanceConfig balanceConfig;
        private NetworkService network;
        private PacketStormService packetStorm;
        private ComponentTraitService componentTraits;
        private DefragService defrag;
        private LicenceService licences;
        private CanteenService canteen;
        private ICustomerWalkDistanceSource walkDistanceSource;
        /// <summary>
        /// Ids start at 1 and only increase; Restore raises this value past every restored id, so a
        /// new customer never reuses one.
        /// </summary>
        private int nextCustomerId = 1;

        // Pizza stunt: 2-minute income boost after a research completes.
        public const float PizzaBoostSeconds = 120f;
        /// <summary>
        /// Counted down in Tick; while it is above zero, the research completion multiplier joins
        /// the income product in ApplyCustomerIncomeModifier.
        /// </summary>
        public float PizzaBoostRemainingSeconds { get; private set; }

        /// <summary>
        /// Sum of all positive Tick deltas, independent of the in-game hour; it is used only to age
        /// waiting-list entries.
        /// </summary>
        private float clockSeconds;

        public CustomerRuntimeState State { get; }
        public int WaitingListCount => waitingListSignedAt.Count;
        public int NextCustomerId => nextCustomerId;

        /// <summary>
        /// These convenience constructors forward nulls: a null random falls back to
        /// SystemCustomerRandomSource, and a null network leaves network multipliers at 1 until
        /// SetNetworkService is called.
        /// </summary>
        public CustomerService(
            GameRuntimeState gameState,
            WalletService wallet,
            PcService pcs,
            RuntimeEventDispatcher events)
            : this(gameState, wallet, pcs, events, null, null)
        {
        }

        public CustomerService(
            GameRuntimeState gameState,
            WalletService wallet,
            PcService pcs,
            RuntimeEventDispatcher events,
            ICustomerRandomSource random)
            : this(gameState, wallet, pcs, events, random, null)
        {
        }

        public CustomerService(
            GameRuntimeState gameState,
            WalletService wallet,
            PcService pcs,
            RuntimeEventDispatcher events,
            ICustomerRandomSource random,
            NetworkService network)
        {
            this.gameState = gameState;
            this.wallet = wallet;
            this.pcs = pcs;
            this.events = events;
            this.random = random ?? new SystemCustomerRandomSource();
            this.network = network;
            State = new CustomerRuntimeState();
            // Subscriptions are made once and are not removed in this class; with a null
            // dispatcher nothing is received and every Publish below is skipped.
            events?.Subscribe<CafeStatusChanged>(OnCafeStatusChanged);
            events?.Subscribe<PacketStormEnded>(OnPacketStormEnded);
            events?.Subscribe<ResearchCompleted>(OnResearchCompleted);
            // Every install or replace event, whether for a component, a built PC or a ready PC,
            // marks the slot for burn-in, but only if BurnInTest is already unlocked when the
            // event arrives.
            events?.Subscribe<PcComponentInstalled>(value => MarkBurnIn(value.SlotIndex));
            events?.Subscribe<PcComponentReplaced>(value => MarkBurnIn(value.SlotIndex));
            events?.Subscribe<BuildPcInstalled>(value => MarkBurnIn(value.SlotIndex));
            events?.Subscribe<BuildPcReplaced>(value => MarkBurnIn(value.SlotIndex));
            events?.Subscribe<ReadyPcInstalled>(value => MarkBurnIn(value.SlotIndex));
            events?.Subscribe<ReadyPcReplaced>(value => MarkBurnIn(value.SlotIndex));

            // A service created while the cafe is already open schedules its first spawn at once,
            // because no CafeStatusChanged event will arrive for that opening.
            if (gameState.CafeStatus == CafeStatus.Open)
            {
                ScheduleFirstCustomerAfterOpen();
            }
        }

        /// <summary>
        /// These setters may be called at any time; each service is read afresh on every use, so
        /// setting null simply removes its effect from later calculations.
        /// </summary>
        public void SetResearchService(ResearchService researchService)
        {
            research = researchService;
        }

        public void SetBalanceConfig(BalanceConfig config)
        {
            balanceConfig = config;
        }

        public void SetNetworkService(NetworkService networkService)
        {
            network = networkService;
        }

        public void SetPacketStormService(PacketStormService packetStormService)
        {
            packetStorm = packetStormService;
        }

        public void SetComponentTraitService(ComponentTraitService traitService)
        {
            componentTraits = traitService;
        }

        public void SetDefragService(DefragService defragService)
        {
            defrag = defragService;
        }

        public void SetLicenceService(LicenceService licenceService)
        {
            licences = licenceService;
        }

        public void SetCanteenService(CanteenService canteenService)
        {
            canteen = canteenService;
        }

        /// <summary>
        /// Only one distance source is kept, and a later call replaces the earlier one.
        /// </summary>
        public void SetWalkDistanceSource(ICustomerWalkDistanceSource source)
        {
            walkDistanceSource = source;
        }

        /// <summary>
        /// Clears the source only if the caller is still the installed one, so an outgoing source
        /// cannot remove a newer source installed after it.
        /// </summary>
        public void ClearWalkDistanceSource(ICustomerWalkDistanceSource source)
        {
            if (ReferenceEquals(walkDistanceSource, source))
            {
                walkDistanceSource = null;
            }
        }

        /// <summary>
        /// When a BalanceConfig is set, its speed values replace the defaults.
        /// </summary>
        public float WalkSpeed => balanceConfig != null ? balanceConfig.CustomerWalkSpeed : DefaultWalkSpeed;

        public float WalkSpeedVariation => balanceConfig != null ? balanceConfig.CustomerWalkSpeedVariation : DefaultWalkSpeedVariation;

        /// <summary>
        /// Upper bound of GetCustomerWalkSpeed over all ids, for example 2.6 × 1.08 = 2.808 with
        /// the defaults.
        /// </summary>
        public float MaxWalkSpeed => WalkSpeed * (1f + WalkSpeedVariation);

        /// <summary>
        /// Base walk speed scaled by a stable per-customer factor in
        /// [1 − variation, 1 + variation], so each customer has a personal pace.
        /// </summary>
        public float GetCustomerWalkSpeed(int customerId)
        {
            // The same id always yields the same speed, so the outward and return legs of a trip
            // share one pace.
            return WalkSpeed * GetWalkSpeedFactor(customerId, WalkSpeedVariation);
        }

        /// <summary>
        /// Deterministic per-customer speed factor in [1 − variation, 1 + variation],
        /// derived from <paramref name="customerId"/> by an integer hash so consecutive
        /// ids do not walk at similar speeds.
        /// </summary>
        public static float GetWalkSpeedFactor(int customerId, float variation)
        {
            // Logical shifts fold the high bits into the low bits that select the speed.
            int hashed = (customerId * unchecked((int)2654435761u)) ^ unchecked((int)((uint)(customerId * unchecked((int)2654435761u)) >> 15));
            // A second multiply-and-shift round mixes the bits further before the low 16 bits are
            // taken.
            hashed *= unchecked((int)0x85ebca77u);
            hashed ^= unchecked((int)((uint)hashed >> 13));
            // The low 16 bits map onto [0, 1]; for example 0x8000 gives 32768/65535 ≈ 0.5, which
            // yields a factor close to 1.
            float normalized = ((uint)hashed & 0xFFFFu) / 65535f;
            // Maps [0, 1] onto [1 − variation, 1 + variation]; with variation 0.08, normalized 1
            // gives 1.08 and normalized 0 gives 0.92.
            return 1f + variation * (normalized * 2f - 1f);
        }

        /// <summary>Seconds to travel <paramref name="distance"/> units at <paramref name="speed"/> units/sec.</summary>
        public static float GetWalkSeconds(float distance, float speed)
        {
            // The negated comparisons return 0 for zero, negative or NaN inputs; for example, 13
            // units at 2.6 units per second take 5 s.
            return !(speed > 0f) || !(distance > 0f) ? 0f : distance / speed;
        }

        /// <summary>
        /// Computes the per-customer timing for a trip to a machine. Returns false (and leaves
        /// <paramref name="outSeconds"/> / <paramref name="backSeconds"/> at zero) when no source is
        /// installed or the distance is unavailable.
        /// </summary>
        public bool TryGetTripWalkSeconds(int customerId, int slotIndex, string machineKey, out float outSeconds, out float backSeconds)
        {
            // Both outputs are zeroed first, so every false return leaves them at zero.
            outSeconds = 0f;
            backSeconds = 0f;
            if (walkDistanceSource == null
                || !walkDistanceSource.TryGetTripDistances(customerId, slotIndex, machineKey, out float outDistance, out float backDistance)
                || outDistance <= 0f || backDistance <= 0f)
            {
                return false;
            }

            // Both legs use the single per-customer speed.
            float speed = GetCustomerWalkSpeed(customerId);
            outSeconds = GetWalkSeconds(outDistance, speed);
            backSeconds = GetWalkSeconds(backDistance, speed);
            return true;
        }

        public void SetRandomSeed(int seed)
        {
            // Replaces the random source with a seeded one, so spawn times, slot picks and chance
            // rolls repeat for the same seed and the same order of calls.
            random = new SystemCustomerRandomSource(seed);
        }

        /// <summary>
        /// Logical seat slots are grouped into tables of three. Used by the LAN licence
        /// tablemate income bonus.
        /// </summary>
        public static bool AreSlotsAtSameTable(int slotIndexA, int slotIndexB)
        {
            // Negative indices are rejected before dividing; integer division puts slots 4 and 5
            // at table 1, while slots 5 and 6 fall at tables 1 and 2.
            return slotIndexA >= 0 && slotIndexB >= 0 && slotIndexA / PcSlotsPerTable == slotIndexB / PcSlotsPerTable;
        }

        public bool TryGetSessionByCustomerId(int customerId, out CustomerSessionRuntime session)
        {
            // A linear scan over active sessions only, so customers still walking in or out are
            // not found here.
            for (int i = 0; i < State.ActiveSessions.Count; i++)
            {
                session = State.ActiveSessions[i];
                if (session != null && session.CustomerId == customerId)
                {
                    return true;
                }
            }

            session = null;
            return false;
        }

        /// <summary>
        /// Adds time to a live customer's remaining stay. Guards positive seconds and a live session.
        /// </summary>
        internal bool ExtendSession(int customerId, float seconds)
        {
            CustomerSessionRuntime session;
            // A session whose remaining time is already zero or less counts as ended, even though
            // it stays in the list until TickSessions removes it.
            if (seconds <= 0f || !TryGetSessionByCustomerId(customerId, out session) || session.RemainingSeconds <= 0f)
            {
                return false;
            }

            session.AddRemainingSeconds(seconds);
            return true;
        }

        // Spawns one extra arrival through the normal spawn gates (cafe open + eligible
        // seat). Returns false when blocked.
        internal bool TrySpawnExtraCustomer()
        {
            // Checking for an eligible slot first means TrySpawnCustomer will find a seat, so
            // neither the blocked-attempt counter nor the waiting list is touched; the regular
            // spawn timer is also left unchanged.
            if (gameState.CafeStatus != CafeStatus.Open || GetEligibleSlots().Count == 0) { return false; }
            TrySpawnCustomer();
            return true;
        }

        // Pays out the pending income ticks of the session seated in a slot.
        public void SettlePendingIncomeForSlot(int slotIndex)
        {
            CustomerSessionRuntime session;
            // Does nothing for a negative index or a slot with no seated session.
            if (slotIndex < 0 || State == null || !State.TryGetSessionInSlot(slotIndex, out session) || session == null)
            {
                return;
            }

            // Takes the session's pending tick time and pays it at once through the same
            // settlement path that regular ticks use.
            float pending = session.ConsumePendingIncomeTickTime();
            SettleSessionIncome(session, pending, recordPacketStormBonus: true);
        }

        public void Tick(float deltaTime)
        {
            // Zero or negative deltas do nothing, so the pizza timer, the clock and every walk and
            // session timer only move forward.
            if (deltaTime <= 0f)
            {
                return;
            }

            if (PizzaBoostRemainingSeconds > 0f)
            {
                PizzaBoostRemainingSeconds = Mathf.Max(0f, PizzaBoostRemainingSeconds - deltaTime);
            }

            clockSeconds += deltaTime;

            // Departures, sessions and arrivals advance even while the cafe is closed, so
            // customers already inside finish their visit. Sessions tick before arrivals, so a
            // customer seated in this frame starts earning on the next Tick.
            TickDepartures(deltaTime);
            TickSessions(deltaTime);
            TickArrivals(deltaTime);

            // Closing empties the waiting list and stops spawning; the spawn timer keeps its value
            // until the next opening replaces it.
            if (gameState.CafeStatus != CafeStatus.Open)
            {
                waitingListSignedAt.Clear();
                return;
            }

            // A fallback for an unset flag while the cafe is open; the freshly drawn 5–10 s timer
            // is then reduced by this same delta below.
            if (!State.HasScheduledFirstCustomerAfterOpen)
            {
                ScheduleFirstCustomerAfterOpen();
            }

            // Waiting-list customers are handled before the timed spawn, so any freed seat goes to
            // them first.
            TickWaitingList();

            // When the timer runs out, one spawn is attempted, whether it succeeds or is blocked,
            // and a fresh interval replaces the timer; any overshoot below zero is discarded, not
            // carried over.
            State.NextSpawnTimerSeconds -= deltaTime;
            if (State.NextSpawnTimerSeconds <= 0f)
            {
                TrySpawnCustomer();
                ScheduleNextCustomerAttempt();
            }
        }

        /// <summary>
        /// Rebuilds state from saved values: counters are clamped to valid ranges, runtime-only
        /// burn-in marks and the waiting list are dropped, and each saved customer is kept only if
        /// it has time left and its slot is not already taken.
        /// </summary>
        internal void Restore(
            int blockedCustomerAttempts,
            BigDouble totalCustomerIncome,
            float nextSpawnTimerSeconds,
            bool hasScheduledFirstCustomerAfterOpen,
            int restoredNextCustomerId,
            IReadOnlyList<CustomerSessionRuntime> activeSessions,
            IReadOnlyList<CustomerArrivalRuntime> arrivingCustomers,
            IReadOnlyList<CustomerDepartureRuntime> departingCustomers)
        {
            State.ClearSessions();
            waitingListSignedAt.Clear();
            burnInSlots.Clear();
            burnInCustomerIds.Clear();
            // Negative saved counts and timers clamp to 0, and a timer of 0 triggers a spawn
            // attempt on the first open Tick.
            State.BlockedCustomerAttempts = blockedCustomerAttempts < 0 ? 0 : blockedCustomerAttempts;
            State.TotalCustomerIncome = totalCustomerIncome;
            State.NextSpawnTimerSeconds = nextSpawnTimerSeconds < 0f ? 0f : nextSpawnTimerSeconds;
            State.HasScheduledFirstCustomerAfterOpen = hasScheduledFirstCustomerAfterOpen;
            // An id of 0 or less restarts at 1; the loops below then push it past every restored
            // id.
            nextCustomerId = restoredNextCustomerId > 0 ? restoredNextCustomerId : 1;

            if (activeSessions != null)
            {
                for (int i = 0; i < activeSessions.Count; i++)
                {
                    CustomerSessionRuntime restored = activeSessions[i];
                    // Entries are added in the order sessions, arrivals, departures; a later entry
                    // whose slot HasCustomerInSlot already reports as taken is skipped, and so are
                    // null or finished entries.
                    if (restored != null && restored.RemainingSeconds > 0f && !State.HasCustomerInSlot(restored.SlotIndex))
                    {
                        State.AddSession(restored);
                        // For example, a restored id of 42 while nextCustomerId is 10 raises
                        // nextCustomerId to 43.
                        if (restored.CustomerId >= nextCustomerId)
                        {
                            nextCustomerId = restored.CustomerId + 1;
                        }
                    }
                }
            }

            if (arrivingCustomers != null)
            {
                for (int i = 0; i < arrivingCustomers.Count; i++)
                {
                    CustomerArrivalRuntime restored = arrivingCustomers[i];
                    if (restored != null && restored.RemainingSeconds > 0f && !State.HasCustomerInSlot(restored.SlotIndex))
                    {
                        State.AddArrival(restored);
                        if (restored.CustomerId >= nextCustomerId)
                        {
                            nextCustomerId = restored.CustomerId + 1;
                        }
                    }
                }
            }

            if (departingCustomers != null)
            {
                for (int i = 0; i < departingCustomers.Count; i++)
                {
                    CustomerDepartureRuntime restored = departingCustomers[i];
                    if (restored != null && restored.RemainingSeconds > 0f && !State.HasCustomerInSlot(restored.SlotIndex))
                    {
                        State.AddDeparture(restored);
                        if (restored.CustomerId >= nextCustomerId)
                        {
                            nextCustomerId = restored.CustomerId + 1;
                        }
                    }
                }
            }

            // Schedules the first spawn when the saved state was open but had not yet scheduled
            // one.
            if (gameState.CafeStatus == CafeStatus.Open && !State.HasScheduledFirstCustomerAfterOpen)
            {
                ScheduleFirstCustomerAfterOpen();
            }
        }

        private void OnCafeStatusChanged(CafeStatusChanged statusChanged)
        {
            // Every change to Open reschedules the first spawn and replaces any pending timer;
            // other statuses are ignored here and handled in Tick.
            if (statusChanged.NewStatus == CafeStatus.Open)
            {
                ScheduleFirstCustomerAfterOpen();
            }
        }

        private void ScheduleFirstCustomerAfterOpen()
        {
            // The flag tells Tick that this opening's first spawn is already set, so Tick does not
            // schedule it again.
            State.HasScheduledFirstCustomerAfterOpen = true;
            // The first spawn uses the fixed 5–10 s window with no modifiers, unlike the later
            // intervals.
            State.NextSpawnTimerSeconds = random.Range(FirstSpawnMinSeconds, FirstSpawnMaxSeconds);
            // true marks this as the first spawn of an opening.
            events?.Publish(new CustomerSpawnScheduled(State.NextSpawnTimerSeconds, true));
        }

        private void ScheduleNextCustomerAttempt()
        {
            Vector2 range = GetCustomerIntervalRange();
            // A raw draw from the interval range, followed by every modifier and the minimum; for
            // example, a 37.5 s draw with all multipliers at 1 and 30 open seats becomes 37.5 ×
            // 0.5 = 18.75 s.
            State.NextSpawnTimerSeconds = ApplyCustomerIntervalModifier(random.Range(range.x, range.y));
            events?.Publish(new CustomerSpawnScheduled(State.NextSpawnTimerSeconds, false));
        }

        private void TrySpawnCustomer()
        {
            List<PcSlotRuntime> eligibleSlots = GetEligibleSlots();
            if (eligibleSlots.Count == 0)
            {
                // A blocked attempt is counted and published even when the waiting list is locked
                // or full.
                State.BlockedCustomerAttempts++;
                events?.Publish(new CustomerBlockedNoPc(State.BlockedCustomerAttempts));
                // Only the sign-up time is stored; TickWaitingList spawns the customer later, once
                // a seat frees.
                if (IsFeatureUnlocked("WaitingList") && waitingListSignedAt.Count < WaitingListCapacity)
                {
                    waitingListSignedAt.Add(clockSeconds);
                }
                return;
            }

            // Friends are tried after the first arrival is added, so that slot is already taken
            // when its table is scanned.
            PcSlotRuntime slot = PickArrivalSlot(eligibleSlots);
            AddArrivalAt(slot);
            TryBringClanFriends(slot.SlotIndex);
        }

        private bool IsFeatureUnlocked(string featureId)
        {
            return research != null && research.IsGameFeatureUnlocked(featureId);
        }

        private PcSlotRuntime PickArrivalSlot(List<PcSlotRuntime> eligibleSlots)
        {
            // The drawn value indexes the list directly, so this relies on Range(int, int)
            // excluding its upper bound.
            int firstIndex = random.Range(0, eligibleSlots.Count);
            PcSlotRuntime first = eligibleSlots[firstIndex];
            if (eligibleSlots.Count < 2 || !IsFeatureUnlocked("SpecCards"))
            {
                return first;
            }

            // Two open seats: sample a second distinct candidate and seat the stronger one.
            int offset = random.Range(0, eligibleSlots.Count - 1);
            int secondIndex = offset >= firstIndex ? offset + 1 : offset;
            PcSlotRuntime second = eligibleSlots[secondIndex];
            // On a tie the first pick is kept.
            return GetSeatValue(second) > GetSeatValue(first) ? second : first;
        }

        private BigDouble GetSeatValue(PcSlotRuntime slot)
        {
            if (slot == null || slot.Pc == null)
            {
                return BigDouble.Zero;
            }

            // Seat value is per-minute revenue times the desk boost, so defrag, licence and
            // tablemate bonuses all count toward the choice.
            return slot.Pc.PcMinuteRevenue * GetDeskBoost(slot.SlotIndex);
        }

        private void TickWaitingList()
        {
            // Entries expire strictly after 120 s; one signed at clock 10 is dropped once the
            // clock passes 130.
            while (waitingListSignedAt.Count > 0 && clockSeconds - waitingListSignedAt[0] > WaitingListExpireSeconds)
            {
                waitingListSignedAt.RemoveAt(0);
            }

            // HasEligibleSlot applies the same test as GetEligibleSlots, so each TrySpawnCustomer
            // here finds a seat and never re-adds the customer to the list; the loop stops when
            // either seats or entries run out.
            while (waitingListSignedAt.Count > 0 && HasEligibleSlot())
            {
                waitingListSignedAt.RemoveAt(0);
                TrySpawnCustomer();
            }
        }

        private bool HasEligibleSlot()
        {
            IReadOnlyList<PcSlotRuntime> slots = pcs.Slots;
            for (int i = 0; i < slots.Count; i++)
            {
                PcSlotRuntime slot = slots[i];
                if (slot != null && slot.IsActive && !State.HasCustomerInSlot(slot.SlotIndex))
                {
                    return true;
                }
            }

            return false;
        }

        private void MarkBurnIn(int slotIndex)
        {
            // A mark made while BurnInTest is locked is not kept, and repeated marks on one slot
            // collapse into a single entry in the set.
            if (slotIndex >= 0 && IsFeatureUnlocked("BurnInTest"))
            {
                burnInSlots.Add(slotIndex);
            }
        }

        private void TryBringClanFriends(int slotIndex)
        {
            float chance = research != null && research.Modifiers != null ? research.Modifiers.CustomerFriendGroupChance : 0f;
            if (chance <= 0f)
            {
                return;
            }

            var companions = new List<PcSlotRuntime>();
            // The table start rounds down to a multiple of three; for example, slot 7 scans slots
            // 6, 7 and 8 and skips 7.
            int tableStart = (slotIndex / PcSlotsPerTable) * PcSlotsPerTable;
            for (int otherSlot = tableStart; otherSlot < tableStart + PcSlotsPerTable; otherSlot++)
            {
                if (otherSlot == slotIndex
                    || !pcs.TryGetSlot(otherSlot, out PcSlotRuntime companionSlot)
                    || companionSlot == null
                    || !companionSlot.IsActive
                    || State.HasCustomerInSlot(otherSlot))
                {
                    continue;
                }

                companions.Add(companionSlot);
            }

            // The roll is made only when at least one companion seat exists and the chance is
            // below 1; a chance of 1 or more always brings the whole group.
            if (companions.Count == 0 || (chance < 1f && random.Range(0f, 1f) >= chance))
            {
                return;
            }

            for (int i = 0; i < companions.Count; i++)
            {
                // Each free, active seat at the table gets its own arrival, with a new id and its
                // own walk time.
                AddArrivalAt(companions[i]);
            }

            // The published group size includes the original customer, so two companions publish
            // 3.
            events?.Publish(new CustomerFriendGroupArrived(slotIndex, companions.Count + 1));
        }

        private void AddArrivalAt(PcSlotRuntime slot)
        {
            // Session length is fixed at spawn time and carried on the arrival; the night and
            // morning multipliers are applied only at seating.
            float duration = CalculateSessionDuration(slot.Pc);
            if (componentTraits != null)
            {
                // The Stability trigger is announced here at spawn, while the matching duration
                // gain is applied inside CalculateSessionDuration.
                PcTraitSnapshot stability = componentTraits.GetSnapshot(slot.Pc, PcTraitType.Stability);
                if (stability.IsUnlocked && stability.EffectiveRate > 0f)
                {
                    componentTraits.PublishTriggered(slot.SlotIndex, PcTraitType.Stability, BigDouble.Zero, 1f + stability.EffectiveRate, ManualClickSource.Direct);
                }
            }

            // The id is taken before the walk time is drawn, because both the distance source and
            // the walk speed depend on it.
            int customerId = nextCustomerId++;
            float arrivalDuration = CalculateArrivalDuration(customerId, slot.SlotIndex);
            var arrival = new CustomerArrivalRuntime(customerId, slot.SlotIndex, duration, arrivalDuration);
            State.AddArrival(arrival);
            events?.Publish(new CustomerArriving(arrival.CustomerId, slot.SlotIndex, arrivalDuration));
        }

        private List<PcSlotRuntime> GetEligibleSlots()
        {
            // A new list is built on each call, and an empty list means the spawn is blocked.
            var eligible = new List<PcSlotRuntime>();
            IReadOnlyList<PcSlotRuntime> slots = pcs.Slots;

            for (int i = 0; i < slots.Count; i++)
            {
                PcSlotRuntime slot = slots[i];
                if (slot != null && slot.IsActive && !State.HasCustomerInSlot(slot.SlotIndex))
                {
                    eligible.Add(slot);
                }
            }

            return eligible;
        }

        private float CalculateSessionDuration(PcRuntime pc)
        {
            // The PC score is clamped to [0, 1]; NaN fails the > 0 test and becomes 0.
            float normalizedScore = pc != null && pc.WeightedScore > 0d ? (float)pc.WeightedScore : 0f;
            if (normalizedScore < 0f)
            {
                normalizedScore = 0f;
            }
            else if (normalizedScore > 1f)
            {
                normalizedScore = 1f;
            }

            Vector2 range = GetCustomerSessionDurationRange();
            float randomBase = random.Range(range.x, range.y);
            float scoreTarget = range.x + (range.y - range.x) * normalizedScore;
            // Averaging a random draw with a score target makes better PCs keep customers longer;
            // for example, range 60–90 and score 0.5 give a target of 75, and a draw of 65 then
            // yields 70 s before modifiers.
            float mean = (randomBase + scoreTarget) * 0.5f;
            mean = mean < range.x ? range.x : mean > range.y ? range.y : mean;
            mean = ApplySessionDurationModifier(mean);
            return ApplyStabilityDuration(pc, mean);
        }

        /// <summary>
        /// Bounds that CalculateSessionDuration can return for this PC, taken from the two ends of
        /// the random draw; the night and morning multipliers are not included.
        /// </summary>
        public Vector2 GetPlannedSessionDurationRange(PcRuntime pc)
        {
            Vector2 range = GetCustomerSessionDurationRange();
            float normalizedScore = pc != null ? Mathf.Clamp01((float)pc.WeightedScore) : 0f;
            float scoreTarget = Mathf.Lerp(range.x, range.y, normalizedScore);
            // For example, range 60–90 and score 1 give a target of 90, so the bounds before
            // modifiers and Stability are 75 and 90.
            float lowerMean = ApplySessionDurationModifier((range.x + scoreTarget) * 0.5f);
            float upperMean = ApplySessionDurationModifier((range.y + scoreTarget) * 0.5f);

            return new Vector2(
                ApplyStabilityDuration(pc, lowerMean),
                ApplyStabilityDuration(pc, upperMean));
        }

        /// <summary>Mean arrival interval after all modifiers; <paramref name="forcePeak"/> applies the peak-hour multiplier.</summary>
        public float GetMeanArrivalIntervalSeconds(bool forcePeak = false)
        {
            Vector2 range = GetCustomerIntervalRange();
            // Uses the midpoint of the interval range; forcePeak lets a caller see the peak-hour
            // rate outside peak hours.
            return ApplyCustomerIntervalModifier((range.x + range.y) * 0.5f, forcePeak);
        }

        public float GetMeanSessionSeconds(bool night = false)
        {
            Vector2 range = GetCustomerSessionDurationRange();
            float sessionMean = ApplySessionDurationModifier((range.x + range.y) * 0.5f);
            float nightMultiplier = research != null && research.Modifiers != null
                ? research.Modifiers.NightSessionDurationMultiplier
                : 1f;
            // The night multiplier is applied only when requested and above 1; neither the morning
            // multiplier nor Stability is included.
            return night && nightMultiplier > 1f
                ? sessionMean * nightMultiplier
                : sessionMean;
        }

        private float ApplyStabilityDuration(PcRuntime pc, float duration)
        {
            if (componentTraits == null)
            {
                return duration;
            }

            PcTraitSnapshot stability = componentTraits.GetSnapshot(pc, PcTraitType.Stability);
            if (!stability.IsUnlocked || stability.EffectiveRate <= 0f)
            {
                return duration;
            }

            // For example, an effective rate of 0.2 turns 80 s into 96 s.
            return duration * (1f + stability.EffectiveRate);
        }

        private Vector2 GetCustomerIntervalRange()
        {
            return balanceConfig != null ? balanceConfig.CustomerIntervalRange : new Vector2(RepeatSpawnMinSeconds, RepeatSpawnMaxSeconds);
        }

        private Vector2 GetCustomerSessionDurationRange()
        {
            return balanceConfig != null ? balanceConfig.CustomerSessionDurationRange : new Vector2(MinSessionSeconds, MaxSessionSeconds);
        }

        private Vector2 GetCustomerArrivalDurationRange()
        {
            return balanceConfig != null ? balanceConfig.CustomerArrivalDurationRange : new Vector2(MinArrivalSeconds, MaxArrivalSeconds);
        }

        private Vector2 GetCustomerDepartureDurationRange()
        {
            return balanceConfig != null ? balanceConfig.CustomerDepartureDurationRange : new Vector2(MinDepartureSeconds, MaxDepartureSeconds);
        }

        /// <summary>
        /// A walk's seconds = its real path length over a per-customer walk speed. Falls back to
        /// the pure-random duration when no distance source is wired.
        /// </summary>
        private float CalculateArrivalDuration(int customerId, int slotIndex)
        {
            Vector2 range = GetCustomerArrivalDurationRange();
            // The random draw is made even when a distance is used, so each spawn consumes one
            // random value either way and seeded sequences stay aligned.
            float randomSeconds = random.Range(range.x, range.y);
            if (walkDistanceSource == null
                || !walkDistanceSource.TryGetArrivalDistance(customerId, slotIndex, out float distance)
                || distance <= 0f)
            {
                return randomSeconds;
            }

            // For example, 26 units at 2.6 units per second take 10 s.
            return GetWalkSeconds(distance, GetCustomerWalkSpeed(customerId));
        }

        /// <summary>Departure walk time; falls back to a random duration when no distance is available.</summary>
        private float CalculateDepartureDuration(int customerId, int slotIndex)
        {
            Vector2 range = GetCustomerDepartureDurationRange();
            float randomSeconds = random.Range(range.x, range.y);
            if (walkDistanceSource == null
                || !walkDistanceSource.TryGetDepartureDistance(customerId, slotIndex, out float distance)
                || distance <= 0f)
            {
                return randomSeconds;
            }

            return GetWalkSeconds(distance, GetCustomerWalkSpeed(customerId));
        }

        private void TickArrivals(float deltaTime)
        {
            // Iterating backward lets RemoveArrivalAt and SeatArrivalAt remove index i without
            // skipping entries.
            for (int i = State.ArrivingCustomers.Count - 1; i >= 0; i--)
            {
                CustomerArrivalRuntime arrival = State.ArrivingCustomers[i];
                if (arrival == null)
                {
                    State.RemoveArrivalAt(i);
                    continue;
                }

                arrival.Advance(deltaTime);
                if (arrival.RemainingSeconds <= 0f)
                {
                    SeatArrivalAt(i, arrival);
                }
            }
        }

        private void SeatArrivalAt(int index, CustomerArrivalRuntime arrival)
        {
            State.RemoveArrivalAt(index);
            // If the slot was removed or deactivated, or its PC became incomplete during the walk,
            // the customer is dropped with CustomerDeparted and gets no session, walk-out or
            // income.
            if (!pcs.TryGetSlot(arrival.SlotIndex, out PcSlotRuntime slot) || slot == null || !slot.IsActive || slot.Pc == null || !slot.Pc.IsComplete)
            {
                events?.Publish(new CustomerDeparted(arrival.CustomerId, arrival.SlotIndex));
                return;
            }

            // The night or morning length bonus depends on the in-game hour at seating, not at
            // spawning.
            float sessionSeconds = ApplyNightSessionDuration(arrival.PlannedSessionDurationSeconds);
            var session = new CustomerSessionRuntime(arrival.CustomerId, arrival.SlotIndex, sessionSeconds);
            if (componentTraits != null)
            {
                // The Immersion base rate is captured at seating; TryAwardImmersionTip rolls
                // against this snapshot at session end, even if the PC has changed since.
                session.SetImmersionBaseRateSnapshot(componentTraits.GetBaseRate(slot.Pc, PcTraitType.Immersion));
            }
            State.AddSession(session);
            // Only the first customer seated after an install takes the burn-in mark; the bonus
            // set is first pruned of customers who are no longer in a session.
            if (burnInSlots.Remove(session.SlotIndex))
            {
                burnInCustomerIds.RemoveWhere(id => !TryGetSessionByCustomerId(id, out _));
                burnInCustomerIds.Add(session.CustomerId);
            }
            // A customer seated during an active packet storm is registered at once, just as
            // TickSessions registers every session each frame.
            ApplyPacketStormSessionStartEffects(session);
            TryAwardBootBonus(session, slot.Pc);
            events?.Publish(new CustomerSeated(session.CustomerId, session.SlotIndex, session.DurationSeconds));
        }

        private void TickDepartures(float deltaTime)
        {
            // Iterating backward lets finished departures be removed in place.
            for (int i = State.DepartingCustomers.Count - 1; i >= 0; i--)
            {
                CustomerDepartureRuntime departure = State.DepartingCustomers[i];
                if (departure == null)
                {
                    State.RemoveDepartureAt(i);
                    continue;
                }

                departure.Advance(deltaTime);
                if (departure.RemainingSeconds <= 0f)
                {
                    // The departure is removed before publishing, so listeners see State without
                    // this customer.
                    State.RemoveDepartureAt(i);
                    events?.Publish(new CustomerDeparted(departure.CustomerId, departure.SlotIndex));
                }
            }
        }

        private void TickSessions(float deltaTime)
        {
            for (int i = State.ActiveSessions.Count - 1; i >= 0; i--)
            {
                CustomerSessionRuntime session = State.ActiveSessions[i];
                // Called for every session on every frame, so sessions already seated when a storm
                // starts are registered too; how often doubling applies is left to
                // TryMarkRemainingSessionDoubled.
                ApplyPacketStormSessionStartEffects(session);
                // A session that is already at zero ends without a further income tick.
                if (session.RemainingSeconds <= 0f)
                {
                    EndSessionAt(i, session);
                    continue;
                }

                bool packetStormFreezesTimer = packetStorm != null && packetStorm.ShouldFreezeCustomerSessionTimers();
                // While the storm freezes timers, the full delta earns income without shortening
                // the stay; otherwise income time is capped at the remaining seconds, so with 0.5
                // s left a 0.8 s frame earns 0.5 s.
                float tickTimeToApply = packetStormFreezesTimer
                    ? deltaTime
                    : (deltaTime < session.RemainingSeconds ? deltaTime : session.RemainingSeconds);
                if (tickTimeToApply > 0f)
                {
                    session.AddIncomeTickTime(tickTimeToApply);
                    // Whole seconds are paid as they accumulate, and the leftover fraction waits
                    // for later frames or for the settlement at session end.
                    ProcessIncomeTicks(session);
                }

                if (!packetStormFreezesTimer)
                {
                    session.Advance(deltaTime);
                }

                // The end check below runs after the canteen tick, so any time the canteen adds or
                // removes takes effect in this same frame.
                TickCanteenSession(session, deltaTime);

                if (session.RemainingSeconds <= 0f)
                {
                    EndSessionAt(i, session);
                }
            }
        }

        private void EndSessionAt(int index, CustomerSessionRuntime session)
        {
            // The order matters here: the leftover fraction is paid first, so the immersion tip
            // sees the full qualifying income, and the burn-in id is removed only after that
            // payment, so the last fragment still earns 1.25×.
            SettleSessionIncome(session, session.ConsumePendingIncomeTickTime(), recordPacketStormBonus: true);
            burnInCustomerIds.Remove(session.CustomerId);
            TryAwardImmersionTip(session);
            TryAwardCustomerTip(session);
            // A canteen failure is logged and does not stop the removal and departure below.
            try
            {
                canteen?.ProcessSessionEnd(session);
            }
            catch (System.Exception exception)
            {
                Debug.LogException(exception);
            }

            // The session is removed before the repeat check, so HasCustomerInSlot no longer
            // reports the slot as occupied.
            State.RemoveSessionAt(index);

            // A repeat keeps the same customer id at the same seat, with no walk-out or walk-in.
            if (TryStartRepeatSession(session))
            {
                return;
            }

            float departureDuration = CalculateDepartureDuration(session.CustomerId, session.SlotIndex);
            State.AddDeparture(new CustomerDepartureRuntime(session.CustomerId, session.SlotIndex, departureDuration));
            // CustomerDeparting and CustomerLeft both fire now; CustomerDeparted follows when the
            // walk-out timer ends.
            events?.Publish(new CustomerDeparting(session.CustomerId, session.SlotIndex, departureDuration));
            events?.Publish(new CustomerLeft(session.CustomerId, session.SlotIndex));
        }

        private bool TryStartRepeatSession(CustomerSessionRuntime ended)
        {
            float chance = research != null && research.Modifiers != null
                ? research.Modifiers.CustomerSessionRepeatChance
                : 0f;
            // The random roll comes last, so it is drawn only when every other check passes; a
            // chance of 1 or more repeats without any roll.
            if (chance <= 0f
                || gameState.CafeStatus != CafeStatus.Open
                || !pcs.TryGetSlot(ended.SlotIndex, out PcSlotRuntime slot)
                || slot == null
                || !slot.IsActive
                || State.HasCustomerInSlot(ended.SlotIndex)
                || (chance < 1f && random.Range(0f, 1f) >= chance))
            {
                return false;
            }

            // A fresh duration is drawn from the current PC, with the bonus for the current hour.
            // No Stability trigger is published for a repeat, and no burn-in carries over, because
            // the id has already left the bonus set.
            float sessionSeconds = ApplyNightSessionDuration(CalculateSessionDuration(slot.Pc));

            var repeated = new CustomerSessionRuntime(ended.CustomerId, ended.SlotIndex, sessionSeconds);
            if (componentTraits != null)
            {
                repeated.SetImmersionBaseRateSnapshot(componentTraits.GetBaseRate(slot.Pc, PcTraitType.Immersion));
            }
            State.AddSession(repeated);
            ApplyPacketStormSessionStartEffects(repeated);
            events?.Publish(new CustomerSessionRepeated(ended.CustomerId, ended.SlotIndex));
            events?.Publish(new CustomerSeated(repeated.CustomerId, repeated.SlotIndex, repeated.DurationSeconds));
            return true;
        }

        private float ApplyNightSessionDuration(float seconds)
        {
            // The morning bonus takes precedence: when it applies, the night multiplier is not
            // checked.
            float morningMultiplier = research != null && research.Modifiers != null
                ? research.Modifiers.MorningSessionDurationMultiplier
                : 1f;
            if (morningMultiplier > 1f && IsMorningHour())
            {
                return seconds * morningMultiplier;
            }

            float multiplier = research != null && research.Modifiers != null
                ? research.Modifiers.NightSessionDurationMultiplier
                : 1f;
            if (multiplier <= 1f)
            {
                return seconds;
            }

            int hour = gameState != null ? gameState.CurrentTime.Hour : -1;
            // Night runs from 22:00 through 05:59; the hour −1 used for a missing game state never
            // counts as night.
            return hour >= 22 || (hour >= 0 && hour < 6)
                ? seconds * multiplier
                : seconds;
        }

        /// <summary>
        /// Re-checks the Boot Bonus when a customer returns from a canteen trip, if research
        /// enables it. Only a still-active session is rewarded.
        /// </summary>
        internal void OnCanteenTripReturned(CustomerSessionRuntime session)
        {
            // Each qualifying return runs the full Boot Bonus again, so a customer can collect it
            // once at seating and again after every canteen trip.
            if (session == null
                || research == null
                || research.Modifiers == null
                || !research.Modifiers.BootBonusOnCanteenReturn
                || session.RemainingSeconds <= 0f
                || !pcs.TryGetSlot(session.SlotIndex, out PcSlotRuntime slot)
                || slot == null
                || slot.Pc == null)
            {
                return;
            }

            TryAwardBootBonus(session, slot.Pc);
        }

        private void TickCanteenSession(CustomerSessionRuntime session, float deltaTime)
        {
            if (canteen == null)
            {
                return;
            }

            // One throwing snack/coffee must not abort the session loop.
            try
            {
                canteen.TickSession(session, deltaTime);
            }
            catch (System.Exception exception)
            {
                Debug.LogException(exception);
            }
        }

        private void ProcessIncomeTicks(CustomerSessionRuntime session)
        {
            // Each whole second in the accumulator pays one tick, so a 3.4 s frame pays three
            // ticks and leaves 0.4 s.
            while (session.IncomeTickAccumulatorSeconds >= 1f)
            {
                session.ConsumeIncomeTick();
                SettleSessionIncome(session, 1f, recordPacketStormBonus: true);
            }
        }

        private void SettleSessionIncome(CustomerSessionRuntime session, float seconds, bool recordPacketStormBonus)
        {
            if (session == null || seconds <= 0f)
            {
                return;
            }

            // With no PC in the slot, nothing is paid.
            if (!pcs.TryGetSlot(session.SlotIndex, out PcSlotRuntime slot) || slot.Pc == null)
            {
                return;
            }

            float burnInMultiplier = burnInCustomerIds.Contains(session.CustomerId)
                ? BurnInIncomeMultiplier
                : 1f;
            // Base income for these seconds, with the desk boost and the burn-in multiplier
            // combined into a single boost factor.
            BigDouble income = GetIncomeForSecondsForPcRevenue(
                slot.Pc.PcMinuteRevenue,
                seconds,
                GetDeskBoost(session.SlotIndex) * burnInMultiplier,
                recordPacketStormBonus);
            BigDouble baseIncome = income;
            PcTraitSnapshot frameBurst = default(PcTraitSnapshot);
            // FrameBurst is rolled on every payment, and a hit with magnitude above 1 multiplies
            // the income; research can allow a second roll that multiplies again, so 2× followed
            // by 1.5× gives 3×.
            bool overclockedFrame = componentTraits != null && componentTraits.Roll(slot.Pc, PcTraitType.FrameBurst, out frameBurst);
            float overclockMultiplier = frameBurst.Magnitude;
            if (overclockedFrame && frameBurst.Magnitude > 1f)
            {
                income *= frameBurst.Magnitude;
                if (research != null
                    && research.Modifiers != null
                    && research.Modifiers.FrameBurstCanTriggerTwice
                    && componentTraits.Roll(slot.Pc, PcTraitType.FrameBurst, out PcTraitSnapshot frameBurstRepeat)
                    && frameBurstRepeat.Magnitude > 1f)
                {
                    income *= frameBurstRepeat.Magnitude;
                    overclockMultiplier *= frameBurstRepeat.Magnitude;
                }
            }
            // If the wallet refuses, none of the revenue, session or total counters change and no
            // event is published.
            RuntimeActionResult walletResult = wallet.Earn(income, "Customer session");
            if (walletResult.Failed)
            {
                return;
            }

            slot.Pc.AddCustomerRevenue(income);
            session.AddEarnedIncome(income);
            // Only this path adds qualifying recurring income, so boot bonuses and tips are
            // excluded from the base of the immersion tip.
            session.AddQualifyingRecurringIncome(income);
            State.TotalCustomerIncome += income;
            events?.Publish(new CustomerIncomeEarned(
                session.CustomerId,
                session.SlotIndex,
                income,
                State.TotalCustomerIncome,
                slot.Pc.TotalCustomerRevenue));

            // The trigger reports only the extra that FrameBurst added, which is the income minus
            // the pre-burst amount.
            if (overclockedFrame)
            {
                componentTraits.PublishTriggered(session.SlotIndex, PcTraitType.FrameBurst, income - baseIncome, overclockMultiplier, ManualClickSource.Direct);
            }
        }

        public BigDouble GetIncomePerSecond(int slotIndex)
        {
            // A preview: it records no packet storm bonus or invoice income and includes neither
            // burn-in nor FrameBurst.
            return GetIncomeForSeconds(slotIndex, 1f, recordPacketStormBonus: false);
        }

        public BigDouble GetSteadyIncomePerSecond(int slotIndex)
        {
            BigDouble income = GetIncomeForSeconds(slotIndex, 1f, recordPacketStormBonus: false);
            // Divides out the active packet storm multiplier to show the rate without it; for
            // example, 30 under a 1.5× storm shows as 20.
            double multiplier = packetStorm != null ? packetStorm.GetActiveCustomerIncomeMultiplier() : 1d;
            return multiplier > 0d && multiplier != 1d
                ? income / multiplier
                : income;
        }

        private BigDouble GetIncomeForSeconds(int slotIndex, float seconds, bool recordPacketStormBonus)
        {
            if (seconds <= 0f
                || !pcs.TryGetSlot(slotIndex, out PcSlotRuntime slot)
                || slot == null
                || !slot.IsActive)
            {
                return BigDouble.Zero;
            }

            return GetIncomeForSecondsForPcRevenue(slot.Pc.PcMinuteRevenue, seconds, GetDeskBoost(slotIndex), recordPacketStormBonus);
        }

        public BigDouble GetIncomePerSecondForPcRevenue(BigDouble pcMinuteRevenue)
        {
            // Uses a desk boost of 1, so the result has no defrag, licence or tablemate bonus,
            // only the plain per-PC rate.
            return GetIncomeForSecondsForPcRevenue(pcMinuteRevenue, 1f, 1f, recordPacketStormBonus: false);
        }

        /// <summary>
        /// Uses the licence multiplier for a given quality instead of the slot's current licence,
        /// and leaves out the LAN tablemate bonus.
        /// </summary>
        public BigDouble GetIncomePerSecondForPcRevenue(BigDouble pcMinuteRevenue, int slotIndex, int quality)
        {
            return GetIncomeForSecondsForPcRevenue(
                pcMinuteRevenue,
                1f,
                GetDeskBoostForQuality(slotIndex, quality),
                recordPacketStormBonus: false);
        }

        /// <summary>Combined defrag, licence and LAN-tablemate income boost for a seat; a missing service counts as 1.</summary>
        public float GetDeskBoost(int slotIndex)
        {
            float defragBoost = defrag != null ? defrag.GetDeskBoost(slotIndex) : 1f;
            float licenceBoost = licences != null ? licences.GetCustomerIncomeMultiplier(slotIndex) : 1f;
            // For example, defrag 1.1, licence 1.2 and one linked tablemate at 0.1 give 1.1 × 1.2
            // × 1.1 = 1.452.
            return defragBoost * licenceBoost * GetLanTablemateMultiplier(slotIndex);
        }

        private float GetLanTablemateMultiplier(int slotIndex)
        {
            float bonusPerMate = research != null && research.Modifiers != null
                ? research.Modifiers.LicenceLanTablemateIncomeBonus
                : 0f;
            if (bonusPerMate <= 0f || licences == null || State == null)
            {
                return 1f;
            }

            if (!pcs.TryGetSlot(slotIndex, out PcSlotRuntime slot)
                || slot == null
                || !licences.RunsLanGame(slot.Pc))
            {
                return 1f;
            }

            int linkedMates = 0;
            int tableStart = (slotIndex / PcSlotsPerTable) * PcSlotsPerTable;
            for (int otherSlot = tableStart; otherSlot < tableStart + PcSlotsPerTable; otherSlot++)
            {
                // A tablemate counts only if they are seated in a session rather than walking,
                // their slot is active, and their PC also runs a LAN game.
                if (otherSlot == slotIndex
                    || !AreSlotsAtSameTable(slotIndex, otherSlot)
                    || !State.HasSessionInSlot(otherSlot)
                    || !pcs.TryGetSlot(otherSlot, out PcSlotRuntime otherSlotRuntime)
                    || otherSlotRuntime == null
                    || !otherSlotRuntime.IsActive
                    || !licences.RunsLanGame(otherSlotRuntime.Pc))
                {
                    continue;
                }

                linkedMates++;
            }

            // For example, a bonus of 0.1 with both tablemates linked gives 1.2.
            return 1f + bonusPerMate * linkedMates;
        }

        public float GetDeskBoostForQuality(int slotIndex, int quality)
        {
            float defragBoost = defrag != null && slotIndex >= 0 ? defrag.GetDeskBoost(slotIndex) : 1f;
            float licenceBoost = licences != null ? licences.GetMultiplierForQuality(quality) : 1f;
            return defragBoost * licenceBoost;
        }

        private BigDouble GetIncomeForSecondsForPcRevenue(BigDouble pcMinuteRevenue, float seconds, float deskBoost, bool recordPacketStormBonus)
        {
            // Revenue is first divided by the balance divisor, then scaled by the seconds, and
            // then every multiplier is applied.
            return seconds <= 0f
                ? BigDouble.Zero
                : ApplyCustomerIncomeModifier(GetCustomerTickBaseIncome(pcMinuteRevenue) * seconds, deskBoost, recordPacketStormBonus);
        }

        private float ApplyCustomerIntervalModifier(float seconds)
        {
            return ApplyCustomerIntervalModifier(seconds, false);
        }

        /// <summary>
        /// Scales an arrival interval by the balance, research, network and peak-hour multipliers
        /// and by the open-seat factor, with a minimum interval scaled by the same open-seat factor.
        /// </summary>
        private float ApplyCustomerIntervalModifier(float seconds, bool forcePeak)
        {
            float balanceMultiplier = balanceConfig != null ? balanceConfig.CustomerIntervalMultiplier : 1f;
            float researchMultiplier = research != null && research.Modifiers != null ? research.Modifiers.CustomerIntervalMultiplier : 1f;
            float networkMultiplier = network != null ? network.GetCustomerIntervalMultiplier() : 1f;
            float peakMultiplier = (forcePeak || IsPeakHour()) && research != null && research.Modifiers != null
                ? research.Modifiers.PeakHourCustomerIntervalMultiplier
                : 1f;
            // The open-seat factor shrinks both the interval and its minimum; with 20 seats
            // available by network capacity, the factor is 15/20 = 0.75.
            float arrivalOccupancyFactor = GetOpenSeatArrivalFactor(CountOpenSeats());
            // For example, 40 s with research 0.8, peak 0.5 and factor 0.75 gives 40 × 0.8 × 0.5 ×
            // 0.75 = 12 s, which is above the 7.5 s minimum.
            float adjusted = seconds * balanceMultiplier * researchMultiplier * networkMultiplier * peakMultiplier * arrivalOccupancyFactor;

            float floorSeconds = MinCustomerIntervalSeconds * arrivalOccupancyFactor;
            return adjusted < floorSeconds ? floorSeconds : adjusted;
        }

        public static float GetOpenSeatArrivalFactor(int openSeats)
        {
            // Fifteen or fewer open seats give 1, and 30 give 0.5, so beyond 15 seats the arrival
            // rate grows in step with the seat count.
            return openSeats > ArrivalReferenceOpenSeats
                ? ArrivalReferenceOpenSeats / (float)openSeats
                : 1f;
        }

        /// <summary>
        /// Counts slots by IsAvailableByNetworkCapacity, which is a different test from the
        /// active-and-free check used for spawning.
        /// </summary>
        private int CountOpenSeats()
        {
            int openSeats = 0;
            IReadOnlyList<PcSlotRuntime> slots = pcs != null ? pcs.Slots : null;
            for (int i = 0; slots != null && i < slots.Count; i++)
            {
                if (slots[i] != null && slots[i].IsAvailableByNetworkCapacity)
                {
                    openSeats++;
                }
            }

            return openSeats;
        }

        private float ApplySessionDurationModifier(float seconds)
        {
            float balanceMultiplier = balanceConfig != null ? balanceConfig.CustomerSessionDurationMultiplier : 1f;
            float researchMultiplier = research != null && research.Modifiers != null ? research.Modifiers.SessionDurationMultiplier : 1f;
            float networkMultiplier = network != null ? network.GetCustomerSessionDurationMultiplier() : 1f;
            float adjusted = seconds * balanceMultiplier * researchMultiplier * networkMultiplier;

            // Session length never drops below 0.1 s, however small the multipliers get.
            const float floorSeconds = 0.1f;
            return adjusted < floorSeconds ? floorSeconds : adjusted;
        }

        private BigDouble GetCustomerTickBaseIncome(BigDouble pcMinuteRevenue)
        {
            if (pcMinuteRevenue <= BigDouble.Zero)
            {
                return BigDouble.Zero;
            }

            // For example, revenue of 120 per minute with a divisor of 60 gives 2 per tick-second;
            // with no config the divisor is 1.
            float divisor = balanceConfig != null ? balanceConfig.CustomerBaseIncomeDivisor : 1f;
            return BigDouble.Divide(pcMinuteRevenue, new BigDouble(divisor));
        }

        private BigDouble ApplyCustomerIncomeModifier(BigDouble baseIncome, float deskBoost, bool recordPacketStormBonus)
        {
            BigDouble skinAdjusted = balanceConfig != null ? balanceConfig.GetAdjustedCustomerIncome(baseIncome) : baseIncome;
            float incomeMultiplier = research != null && research.Modifiers != null ? research.Modifiers.CustomerIncomeMultiplier : 1f;
            float researchMultiplier = research != null && research.Modifiers != null ? research.Modifiers.PcOutputMultiplier : 1f;
            float networkMultiplier = network != null ? network.GetCustomerIncomeMultiplier() : 1f;
            // Peak, morning and pizza multipliers share one factor;
            // GetPermanentCustomerIncomePerSecond leaves all three out.
            float peakMultiplier = IsPeakHour() && research != null && research.Modifiers != null ? research.Modifiers.PeakHourCustomerIncomeMultiplier : 1f;
            if (IsMorningHour() && research != null && research.Modifiers != null)
            {
                peakMultiplier *= research.Modifiers.MorningCustomerIncomeMultiplier;
            }

            // Pizza stunt: transient boost after a research completes.
            if (PizzaBoostRemainingSeconds > 0f
                && research != null && research.Modifiers != null)
            {
                peakMultiplier *= research.Modifiers.ResearchCompletionCustomerIncomeMultiplier;
            }

            double packetStormMultiplier = packetStorm != null
                ? packetStorm.GetActiveCustomerIncomeMultiplier()
                : 1d;

            // Any non-positive factor makes the result zero instead of a negative or sign-flipped
            // value.
            if (skinAdjusted <= BigDouble.Zero
                || incomeMultiplier <= 0f
                || researchMultiplier <= 0f
                || networkMultiplier <= 0f
                || peakMultiplier <= 0f
                || deskBoost <= 0f
                || packetStormMultiplier <= 0d)
            {
                return BigDouble.Zero;
            }

            BigDouble beforePacketStorm = skinAdjusted
                * incomeMultiplier
                * researchMultiplier
                * networkMultiplier
                * peakMultiplier
                * deskBoost;
            BigDouble adjusted = beforePacketStorm * packetStormMultiplier;
            // Storm bookkeeping runs only for real payouts: while a storm is active, the pre-storm
            // amount is recorded as invoice base, and the amount above 1× is recorded as bonus.
            if (recordPacketStormBonus && packetStorm != null && packetStorm.State.IsActive)
            {
                packetStorm.AddInvoiceBaseIncome(beforePacketStorm);
            }

            // For example, a base of 10 under a 1.5× storm pays 15 and records 5 as bonus.
            if (recordPacketStormBonus && packetStorm != null && packetStormMultiplier > 1d)
            {
                packetStorm.AddBonusIncome(adjusted - beforePacketStorm);
            }

            return adjusted;
        }

        /// <summary>
        /// A steady rate without time-of-day, pizza or packet storm multipliers, so the Boot Bonus
        /// amount does not vary with the hour or with a storm.
        /// </summary>
        private BigDouble GetPermanentCustomerIncomePerSecond(BigDouble pcMinuteRevenue, float deskBoost)
        {
            BigDouble skinAdjusted = balanceConfig != null
                ? balanceConfig.GetAdjustedCustomerIncome(GetCustomerTickBaseIncome(pcMinuteRevenue))
                : GetCustomerTickBaseIncome(pcMinuteRevenue);
            float incomeMultiplier = research != null && research.Modifiers != null ? research.Modifiers.CustomerIncomeMultiplier : 1f;
            float researchMultiplier = research != null && research.Modifiers != null ? research.Modifiers.PcOutputMultiplier : 1f;
            float networkMultiplier = network != null ? network.GetCustomerIncomeMultiplier() : 1f;

            return skinAdjusted <= BigDouble.Zero
                || incomeMultiplier <= 0f
                || researchMultiplier <= 0f
                || networkMultiplier <= 0f
                || deskBoost <= 0f
                ? BigDouble.Zero
                : skinAdjusted
                    * incomeMultiplier
                    * researchMultiplier
                    * networkMultiplier
                    * deskBoost;
        }

        private void TryAwardBootBonus(CustomerSessionRuntime session, PcRuntime pc)
        {
            if (session == null || pc == null || componentTraits == null)
            {
                return;
            }

            PcTraitSnapshot bootBonus = componentTraits.GetSnapshot(pc, PcTraitType.BootBonus);
            if (!bootBonus.IsUnlocked || bootBonus.EffectiveRate <= 0f || bootBonus.Magnitude <= 0f)
            {
                return;
            }

            // For example, a permanent rate of 2 per second with magnitude 10 and effective rate
            // 0.5 pays 10 at once.
            BigDouble amount = GetPermanentCustomerIncomePerSecond(pc.PcMinuteRevenue, GetDeskBoost(session.SlotIndex))
                * bootBonus.Magnitude
                * bootBonus.EffectiveRate;
            AwardTraitIncome(session, pc, amount, PcTraitType.BootBonus, bootBonus.Magnitude, publishAsTip: false);
        }

        private void TryAwardImmersionTip(CustomerSessionRuntime session)
        {
            if (session == null || componentTraits == null || session.QualifyingRecurringIncome <= BigDouble.Zero
                || !pcs.TryGetSlot(session.SlotIndex, out PcSlotRuntime slot) || slot == null || slot.Pc == null)
            {
                return;
            }

            // Rolls against the rate captured at seating; for example, 200 of qualifying income
            // and magnitude 0.1 give a tip of 20.
            if (!componentTraits.Roll(PcTraitType.Immersion, session.ImmersionBaseRateSnapshot, out PcTraitSnapshot immersion)
                || immersion.Magnitude <= 0f)
            {
                return;
            }

            BigDouble tip = session.QualifyingRecurringIncome * immersion.Magnitude;
            AwardTraitIncome(session, slot.Pc, tip, PcTraitType.Immersion, immersion.Magnitude, publishAsTip: true);
        }

        private void AwardTraitIncome(
            CustomerSessionRuntime session,
            PcRuntime pc,
            BigDouble amount,
            PcTraitType traitType,
            float multiplier,
            bool publishAsTip)
        {
            if (amount <= BigDouble.Zero)
            {
                return;
            }

            // The trait name serves as the wallet reason.
            RuntimeActionResult walletResult = wallet.Earn(amount, traitType.ToString());
            if (walletResult.Failed)
            {
                return;
            }

            // Trait income adds to earned income but not to qualifying income.
            pc.AddCustomerRevenue(amount);
            session.AddEarnedIncome(amount);
            State.TotalCustomerIncome += amount;
            // Immersion tips go out as CustomerTipEarned and Boot Bonus as CustomerIncomeEarned;
            // both then publish a trait trigger.
            if (publishAsTip)
            {
                events?.Publish(new CustomerTipEarned(
                    session.CustomerId,
                    session.SlotIndex,
                    amount,
                    State.TotalCustomerIncome,
                    pc.TotalCustomerRevenue));
            }
            else
            {
                events?.Publish(new CustomerIncomeEarned(
                    session.CustomerId,
                    session.SlotIndex,
                    amount,
                    State.TotalCustomerIncome,
                    pc.TotalCustomerRevenue));
            }
            componentTraits.PublishTriggered(session.SlotIndex, traitType, amount, multiplier, ManualClickSource.Direct);
        }

        private void TryAwardCustomerTip(CustomerSessionRuntime session)
        {
            if (session == null
                || research == null
                || research.Modifiers == null
                || research.Modifiers.CustomerTipChance <= 0f
                || research.Modifiers.CustomerTipIncomeMultiplier <= 0f
                || !pcs.TryGetSlot(session.SlotIndex, out PcSlotRuntime slot)
                || slot == null
                || slot.Pc == null
                || slot.Pc.PcMinuteRevenue <= BigDouble.Zero)
            {
                return;
            }

            // The roll succeeds when the draw is at or below the chance.
            if (random.Range(0f, 1f) > research.Modifiers.CustomerTipChance)
            {
                return;
            }

            // The tip depends on per-minute revenue alone, with no desk boost or other
            // multipliers; for example, 120 × 0.5 = 60.
            BigDouble tip = slot.Pc.PcMinuteRevenue * research.Modifiers.CustomerTipIncomeMultiplier;
            if (tip <= BigDouble.Zero)
            {
                return;
            }

            RuntimeActionResult walletResult = wallet.Earn(tip, "Customer tip");
            if (walletResult.Failed)
            {
                return;
            }

            slot.Pc.AddCustomerRevenue(tip);
            session.AddEarnedIncome(tip);
            State.TotalCustomerIncome += tip;
            events?.Publish(new CustomerTipEarned(
                session.CustomerId,
                session.SlotIndex,
                tip,
                State.TotalCustomerIncome,
                slot.Pc.TotalCustomerRevenue));
        }

        /// <summary>
        /// The hour −1 is passed when there is no game state.
        /// </summary>
        private bool IsPeakHour()
        {
            // The peak window is shared through CafeHourWindows and tuned by the research modifiers.
            return CafeHourWindows.IsPeakHour(gameState != null ? gameState.CurrentTime.Hour : -1, research != null ? research.Modifiers : null);
        }

        private bool IsMorningHour()
        {
            return gameState != null && CafeHourWindows.IsMorningHour(gameState.CurrentTime.Hour);
        }

        private void OnResearchCompleted(ResearchCompleted completed)
        {
            // Pizza stunt: a research completion while open starts the brief income boost when
            // research grants a completion income multiplier.
            if (gameState != null
                && gameState.CafeStatus == CafeStatus.Open
                && research != null
                && research.Modifiers != null
                && research.Modifiers.ResearchCompletionCustomerIncomeMultiplier > 1f)
            {
                // A new completion restarts the full 120 s rather than adding to the remaining
                // time; the multiplier itself is read at payout, so later research changes apply
                // at once.
                PizzaBoostRemainingSeconds = PizzaBoostSeconds;
            }
        }

        private void ApplyPacketStormSessionStartEffects(CustomerSessionRuntime session)
        {
            if (packetStorm == null || session == null || !packetStorm.State.IsActive)
            {
                return;
            }

            packetStorm.RegisterAffectedCustomer(session);
            if (packetStorm.TryMarkRemainingSessionDoubled(session.CustomerId))
            {
                // For example, 40 s remaining becomes 80 s.
                session.MultiplyRemainingSeconds(2f);
            }
        }

        private void OnPacketStormEnded(PacketStormEnded packetStormEnded)
        {
            if (packetStormEnded.LagInvoiceTotal > BigDouble.Zero)
            {
                // The lag invoice is paid whenever its total is positive, before and regardless of
                // the freeze checks below.
                wallet.Earn(packetStormEnded.LagInvoiceTotal, "Lag surcharge invoice");
            }

            if (packetStorm == null || !packetStormEnded.FreezeCustomerTimers || packetStormEnded.AddSessionSecondsOnEndMultiplier <= 0f)
            {
                return;
            }

            // For example, a 30 s storm with multiplier 0.5 adds 15 s to each affected session.
            float extraSeconds = packetStormEnded.DurationSeconds * packetStormEnded.AddSessionSecondsOnEndMultiplier;
            if (extraSeconds <= 0f)
            {
                return;
            }

            for (int i = 0; i < State.ActiveSessions.Count; i++)
            {
                CustomerSessionRuntime session = State.ActiveSessions[i];
                // Only sessions registered during this storm that have not yet been granted the
                // extra receive it, once each.
                if (session == null
                    || session.RemainingSeconds <= 0f
                    || !packetStorm.WasAffectedThisEvent(session.CustomerId)
                    || !packetStorm.TryMarkExtraSessionGranted(session.CustomerId))
                {
                    continue;
                }

                session.AddRemainingSeconds(extraSeconds);
                packetStorm.AddExtraSessionSeconds(extraSeconds);
            }
        }
    }
}
