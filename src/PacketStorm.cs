/*
 * Runs the packet storm event and the ping graph shown for the cafe. Tick drives everything: it
 * syncs research modifiers into PacketStormState, ends or advances an active storm, counts down a
 * follow-up line retrain and the next storm, then emits visual ping samples at a fixed interval.
 * While a storm runs, customer code reports affected sessions and income. When the storm ends, a
 * lag invoice is computed from that income, possibly doubled, credited to State and reported
 * through PacketStormEnded. Research events reschedule or rescale the storm timer, and
 * PacketStormVisualChanged goes out after each sample and each storm transition.
 */
using System.Collections.Generic;
using InternetCafeIdle.Numbers;
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// Payload published when a storm or line retrain begins, copying the storm settings from
    /// PacketStormState at that moment.
    /// </summary>
    public readonly struct PacketStormStarted
    {
        public float DurationSeconds { get; }
        public double CustomerIncomeMultiplier { get; }
        public bool FreezeCustomerTimers { get; }
        public float AddSessionSecondsOnEndMultiplier { get; }
        public bool DoubleRemainingSessionOnce { get; }

        public PacketStormStarted(
            float durationSeconds,
            double customerIncomeMultiplier,
            bool freezeCustomerTimers,
            float addSessionSecondsOnEndMultiplier,
            bool doubleRemainingSessionOnce)
        {
            DurationSeconds = durationSeconds;
            CustomerIncomeMultiplier = customerIncomeMultiplier;
            FreezeCustomerTimers = freezeCustomerTimers;
            AddSessionSecondsOnEndMultiplier = addSessionSecondsOnEndMultiplier;
            DoubleRemainingSessionOnce = doubleRemainingSessionOnce;
        }
    }

    /// <summary>
    /// Payload published when a storm ends; EndGameplayStorm computes its totals.
    /// </summary>
    public readonly struct PacketStormEnded
    {
        public float DurationSeconds { get; }
        public float AddSessionSecondsOnEndMultiplier { get; }
        public bool FreezeCustomerTimers { get; }
        public BigDouble LagInvoiceTotal { get; }
        /// True when the lag invoice credit (and the extra session time) was doubled.
        public bool DoubleCredit { get; }
        // Surcharge income earned during the storm plus the lag invoice credit.
        public BigDouble EventIncomeTotal { get; }
        public int AffectedCustomerCount { get; }

        public PacketStormEnded(
            float durationSeconds,
            float addSessionSecondsOnEndMultiplier,
            bool freezeCustomerTimers,
            BigDouble lagInvoiceTotal,
            BigDouble eventIncomeTotal,
            int affectedCustomerCount,
            bool doubleCredit = false)
        {
            DurationSeconds = durationSeconds;
            AddSessionSecondsOnEndMultiplier = addSessionSecondsOnEndMultiplier;
            FreezeCustomerTimers = freezeCustomerTimers;
            LagInvoiceTotal = lagInvoiceTotal;
            EventIncomeTotal = eventIncomeTotal;
            AffectedCustomerCount = affectedCustomerCount;
            DoubleCredit = doubleCredit;
        }
    }

    /// <summary>
    /// Payload for the ping graph; SampleVersion grows with each publish, so listeners can tell
    /// samples apart.
    /// </summary>
    public readonly struct PacketStormVisualChanged
    {
        public float CurrentPingMs { get; }
        public bool IsBadPing { get; }
        public bool IsGameplayActive { get; }
        public int SampleVersion { get; }

        public PacketStormVisualChanged(float currentPingMs, bool isBadPing, bool isGameplayActive, int sampleVersion)
        {
            CurrentPingMs = currentPingMs;
            IsBadPing = isBadPing;
            IsGameplayActive = isGameplayActive;
            SampleVersion = sampleVersion;
        }
    }

    public sealed class PacketStormService
    {
        /// <summary>
        /// Visual samples are emitted every 0.45 s of game time, whatever the frame rate.
        /// </summary>
        private const float SampleIntervalSeconds = 0.45f;
        private const float JitterPercent = 0.045f;
        /// <summary>
        /// Per-sample lerp weights: the displayed ping moves 85% toward its target each sample,
        /// while the displayed median moves 12% toward the network median.
        /// </summary>
        private const float SampleFollowStrength = 0.85f;
        private const float MedianFollowStrength = 0.12f;
        /// <summary>
        /// The base gap between storms is drawn from 6 to 12 minutes, then divided by the research
        /// frequency multiplier.
        /// </summary>
        private const float MinStormIntervalSeconds = 360f;
        private const float MaxStormIntervalSeconds = 720f;
        /// <summary>
        /// Window before a storm or retrain during which the graph shows buildup.
        /// </summary>
        private const float TelegraphSeconds = 18f;
        private const float TelegraphMiniSpikeChancePerSample = 0.40f;
        private const float TelegraphJitterMultiplier = 3.5f;
        private const float SpikeDecaySeconds = 1.75f;
        /// <summary>
        /// The lag invoice pays five times the base income earned during the storm, scaled by the
        /// storm income multiplier.
        /// </summary>
        public const double LagInvoicePerStormMultiplier = 5d;
        private const float PingStepMs = 4f;
        private const int VisualHistorySampleCount = 48;
        /// <summary>
        /// Delay between an ordinary storm ending and its follow-up line retrain.
        /// </summary>
        public const float LineRetrainDelaySeconds = 60f;
        private const float LineRetrainDurationFactor = 0.5f;
        /// <summary>
        /// A retrain's length uses at most 12 s of the storm that ended, then halves it with the
        /// factor below.
        /// </summary>
        private const float MaxLagSurchargeSeconds = 12f;
        private const float FirstLagSurchargeMinSeconds = 30f;
        private const float FirstLagSurchargeMaxSeconds = 45f;

        private readonly GameRuntimeState gameState;
        private readonly RuntimeEventDispatcher events;
        /// <summary>
        /// Per-storm customer sets, all cleared when a storm begins.
        /// </summary>
        private readonly HashSet<int> affectedCustomerIds = new HashSet<int>();
        private readonly HashSet<int> doubledRemainingCustomerIds = new HashSet<int>();
        private readonly HashSet<int> extraGrantedCustomerIds = new HashSet<int>();
        /// <summary>
        /// Shift buffer holding the last 48 samples, with the oldest at index 0.
        /// </summary>
        private readonly float[] visualPingSamples = new float[VisualHistorySampleCount];
        private readonly bool[] visualBadSamples = new bool[VisualHistorySampleCount];

        private NetworkService network;
        private ResearchService research;
        private float sampleTimer;
        private float noiseCursor;
        private float noiseSeed;
        private float visualMedianPingMs = 180f;
        private float visualSpikeTimeRemaining;
        private float visualSpikeDuration;
        private float visualSpikeMagnitude;
        private bool isVisualBadPing;
        private int visualSampleVersion;
        private float currentVisualPingMs = 180f;
        /// <summary>
        /// -1 means no storm is scheduled; the next eligible tick rolls a new gap.
        /// </summary>
        private float secondsUntilNextStorm = -1f;
        /// <summary>
        /// Income gathered during the active storm. Base income feeds the invoice; surcharge income
        /// feeds only the reported event total.
        /// </summary>
        private BigDouble stormAccruedBaseIncome = BigDouble.Zero;
        private BigDouble stormSurchargeIncome = BigDouble.Zero;
        /// <summary>
        /// -1 means no line retrain is pending.
        /// </summary>
        private float lineRetrainSecondsRemaining = -1f;
        private float lineRetrainDurationSeconds;
        /// <summary>
        /// Used as the ended duration when a retrain finishes, where ordinary storms use
        /// State.DurationSeconds instead.
        /// </summary>
        private float activeLineRetrainDurationSeconds;
        // The research being bought and the storm frequency multiplier before its purchase,
        // so a pending storm timer can be rescaled once the new multiplier applies.
        private string frequencyBasisResearchId;
        private float frequencyMultiplierBeforePurchase = -1f;

        public PacketStormState State { get; } = new PacketStormState();
        public float CurrentVisualPingMs => currentVisualPingMs;
        public bool IsVisualBadPing => isVisualBadPing;
        public int VisualSampleVersion => visualSampleVersion;
        public IReadOnlyList<float> VisualPingSamples => visualPingSamples;
        public IReadOnlyList<bool> VisualBadSamples => visualBadSamples;
        public int AffectedCustomersThisEvent => affectedCustomerIds.Count;

        public PacketStormService(GameRuntimeState gameState, RuntimeEventDispatcher events)
        {
            this.gameState = gameState;
            this.events = events;
            // Random offset into the Perlin noise so that each run's ping graph differs.
            noiseSeed = Random.Range(0f, 1000f);
            events?.Subscribe<ResearchEffectsChanged>(_ => SyncResearchModifiers());
            events?.Subscribe<ResearchPurchaseStarting>(OnResearchPurchaseStarting);
            events?.Subscribe<ResearchCompleted>(OnResearchCompleted);
            events?.Subscribe<ResearchChoiceSelected>(OnResearchChoiceSelected);
        }

        private void OnResearchPurchaseStarting(ResearchPurchaseStarting value)
        {
            // Capture the storm frequency multiplier before the purchase changes it.
            frequencyMultiplierBeforePurchase = GetStormFrequencyMultiplier();
            frequencyBasisResearchId = value.ResearchId;
        }

        private void OnResearchCompleted(ResearchCompleted value)
        {
            // Only this research id triggers the early first storm.
            if (value.ResearchId != "PacketStormI") return;
            if (State.IsActive) return;   // not during an active storm
            // The first storm after unlocking arrives 30-45 seconds later.
            secondsUntilNextStorm = UnityEngine.Random.Range(FirstLagSurchargeMinSeconds, FirstLagSurchargeMaxSeconds);
            // Drops any rescale captured by OnResearchPurchaseStarting, since the timer was just
            // set fresh.
            frequencyMultiplierBeforePurchase = -1f;   // nothing pending
        }

        private void OnResearchChoiceSelected(ResearchChoiceSelected value)
        {
            // The captured multiplier applies only when the choice matches the research whose
            // purchase captured it.
            float oldMultiplier = value.ResearchId == frequencyBasisResearchId ? frequencyMultiplierBeforePurchase : -1f;
            frequencyMultiplierBeforePurchase = -1f;   // single-shot - consumed either way
            frequencyBasisResearchId = null;
            if (oldMultiplier <= 0f) return;           // id mismatch: nothing was pending

            if (State.IsActive) return;                // mid-storm: wait until the storm ends
            if (secondsUntilNextStorm < 0f) return;    // not scheduled yet - next roll uses the new value
            if (secondsUntilNextStorm <= TelegraphSeconds) return; // don't revise an imminent storm
            float newMultiplier = GetStormFrequencyMultiplier();
            if (newMultiplier <= 0f) return;           // halted value: leave timer alone
            if (Mathf.Approximately(oldMultiplier, newMultiplier)) return;  // no change
            // Scales the remaining wait by old/new: with 300 s left and the multiplier rising from
            // 1 to 2, 150 s remain.
            secondsUntilNextStorm *= oldMultiplier / newMultiplier;
        }

        public void SetNetworkService(NetworkService networkService)
        {
            network = networkService;
            // Rebuilds the whole ping history from the new network's median and line quality.
            InitializeVisualState();
        }

        public void SetResearchService(ResearchService researchService)
        {
            research = researchService;
            SyncResearchModifiers();
        }

        public void Tick(float deltaTime)
        {
            if (deltaTime <= 0f)
            {
                return;
            }

            // Modifiers sync first, so the end checks and scheduling below see current research. A
            // storm that ends in this tick lets scheduling roll the next gap in the same tick.
            SyncResearchModifiers();

            // End the gameplay downside immediately when gameplay effects can no longer run.
            if (State.IsActive && !CanRunGameplayEffects())
            {
                EndGameplayStorm();
            }

            if (State.IsActive)
            {
                State.Tick(deltaTime);
                if (State.RemainingSeconds <= 0f)
                {
                    EndGameplayStorm();
                }
            }

            TickLineRetrain(deltaTime);
            TickStormScheduling(deltaTime);

            sampleTimer += deltaTime;
            // Catches up on whole intervals: a 1.0 s frame emits two samples and carries 0.1 s
            // over to the next tick.
            while (sampleTimer >= SampleIntervalSeconds)
            {
                sampleTimer -= SampleIntervalSeconds;
                GenerateVisualSample(SampleIntervalSeconds);
            }
        }

        public double GetActiveCustomerIncomeMultiplier()
        {
            // Falls back to 1 outside a storm or when the state's multiplier is not positive.
            return State.IsActive && State.CustomerIncomeMultiplier > 0d
                ? State.CustomerIncomeMultiplier
                : 1d;
        }

        public bool ShouldFreezeCustomerSessionTimers()
        {
            return State.IsActive && State.FreezeCustomerSessionTimers;
        }

        public void RegisterAffectedCustomer(CustomerSessionRuntime session)
        {
            // Only sessions with time left during an active storm count toward the affected total.
            if (!State.IsActive || session == null || session.RemainingSeconds <= 0f)
            {
                return;
            }

            affectedCustomerIds.Add(session.CustomerId);
        }

        public bool TryMarkRemainingSessionDoubled(int customerId)
        {
            if (!State.IsActive || !State.DoubleRemainingSessionOnce || customerId <= 0)
            {
                return false;
            }

            // A doubled customer also counts as affected. The method returns true only the first
            // time per storm, so the doubling is applied once per customer.
            affectedCustomerIds.Add(customerId);
            return doubledRemainingCustomerIds.Add(customerId);
        }

        public bool WasAffectedThisEvent(int customerId)
        {
            return customerId > 0 && affectedCustomerIds.Contains(customerId);
        }

        public bool TryMarkExtraSessionGranted(int customerId)
        {
            // Not gated on an active storm. The set resets only when the next storm begins, so
            // each customer is granted at most once between storm starts.
            return customerId > 0 && extraGrantedCustomerIds.Add(customerId);
        }

        public void AddBonusIncome(BigDouble amount)
        {
            // Always forwarded to State; only positive amounts during a storm count toward the
            // storm's surcharge total.
            State.AddBonusIncome(amount);
            if (State.IsActive && amount > BigDouble.Zero)
            {
                stormSurchargeIncome += amount;
            }
        }

        public void AddInvoiceBaseIncome(BigDouble amount)
        {
            // Collected only during an active storm; EndGameplayStorm multiplies this total into
            // the lag invoice.
            if (State.IsActive && amount > BigDouble.Zero)
            {
                stormAccruedBaseIncome += amount;
            }
        }

        public void AddExtraSessionSeconds(float seconds)
        {
            State.AddExtraSessionSeconds(seconds);
        }

        private void SyncResearchModifiers()
        {
            // Runs every tick as well as on ResearchEffectsChanged, so State picks up modifier
            // changes before the storm checks.
            State.ApplyModifiers(research != null ? research.Modifiers : null);
        }

        private bool CanRunGameplayEffects()
        {
            // Storm gameplay needs an open cafe and State.GameplayEnabled; otherwise storm
            // scheduling and the retrain countdown pause.
            return gameState != null && gameState.CafeStatus == CafeStatus.Open && State.GameplayEnabled;
        }

        // The ping visual runs whenever the cafe is open, independent of whether
        // storm gameplay effects are enabled.
        private bool CanShowBadPingVisual()
        {
            return gameState != null && gameState.CafeStatus == CafeStatus.Open;
        }

        private void InitializeVisualState()
        {
            // The median is floored at 1 ms.
            float median = Mathf.Max(1f, GetMedianPingMs());
            visualMedianPingMs = median;
            currentVisualPingMs = median;
            PrewarmVisualHistory();
            PublishVisualChanged();
        }

        private void GenerateVisualSample(float deltaTime)
        {
            bool canShowBadPing = CanShowBadPingVisual();

            // Ease the displayed median towards the network's current median ping.
            float targetMedian = Mathf.Max(1f, GetMedianPingMs());
            // Example: with the display at 180 and a target of 120, one sample moves it to 172.8.
            visualMedianPingMs = Mathf.Lerp(visualMedianPingMs, targetMedian, MedianFollowStrength);

            if (!canShowBadPing)
            {
                // When the cafe is closed, any spike is dropped and the bad-ping flag is cleared.
                ClearVisualSpike();
            }

            // Stress ramps the baseline jitter and primes mini-spikes in a short warning before the
            // next storm - the "it's about to happen" tell.
            float buildup = canShowBadPing ? GetTelegraphBuildup01() : 0f;
            float stress = buildup;
            float qualityNormalized = GetLineQualityPercent() / 100f;
            // Poor lines jitter more: 0% quality scales jitter by 1.35 and 100% by 0.65. At a
            // median of 180 and 68% quality, the amplitude is about 7.1 ms.
            float qualityJitterMultiplier = Mathf.Lerp(1.35f, 0.65f, qualityNormalized);
            float jitterAmplitude = visualMedianPingMs
                * JitterPercent
                * qualityJitterMultiplier;
            // Full buildup multiplies the jitter by 3.5.
            jitterAmplitude *= Mathf.Lerp(1f, TelegraphJitterMultiplier, stress);
            // Low quality also makes the noise advance faster, so the graph flickers more.
            float noiseRate = Mathf.Lerp(1.85f, 0.55f, qualityNormalized);
            noiseCursor += deltaTime * noiseRate;

            // Two Perlin layers centred on zero. The fast one runs 2.7 times quicker, is read from
            // an offset position and counts 0.28 as much as the slow one.
            float slowNoise = (Mathf.PerlinNoise(noiseSeed, noiseCursor) - 0.5f) * 2f;
            float fastNoise = (Mathf.PerlinNoise(noiseSeed + 17.31f, noiseCursor * 2.7f) - 0.5f) * 2f;
            float nextTarget = visualMedianPingMs + slowNoise * jitterAmplitude + fastNoise * jitterAmplitude * 0.28f;

            // Telegraph mini-spikes: occasional jumps in the warning window so a
            // storm reads as a building problem rather than one flat blip.
            if (stress > 0f && UnityEngine.Random.value < stress * TelegraphMiniSpikeChancePerSample)
            {
                nextTarget += visualMedianPingMs * UnityEngine.Random.Range(0.10f, 0.30f) * stress;
            }

            // Snap to whole ping steps.
            nextTarget = Mathf.Round(nextTarget / PingStepMs) * PingStepMs;

            // The real spike only exists while the gameplay storm is active.
            if (canShowBadPing && State.IsActive)
            {
                // The spike keeps at least a quarter of its magnitude until the storm ends: with a
                // magnitude of 99 and the decay finished, 24.75 ms is still added.
                float decayRatio = visualSpikeDuration > 0f
                    ? Mathf.Clamp01(visualSpikeTimeRemaining / visualSpikeDuration)
                    : 0f;
                nextTarget += visualSpikeMagnitude * Mathf.Max(0.25f, decayRatio);
                // Spike time counts down per sample interval, not per frame.
                visualSpikeTimeRemaining = Mathf.Max(0f, visualSpikeTimeRemaining - deltaTime);
            }

            // Weighted 0.85 toward the target, so a 40 ms jump shows as 34 ms in the first sample.
            currentVisualPingMs = Mathf.Lerp(currentVisualPingMs, nextTarget, SampleFollowStrength);
            currentVisualPingMs = Mathf.Max(1f, currentVisualPingMs);
            // Bad-ping samples mark storm time only, not telegraph buildup.
            isVisualBadPing = canShowBadPing && State.IsActive;

            RecordVisualSample(currentVisualPingMs, isVisualBadPing);
            PublishVisualChanged();
        }

        private void PrewarmVisualHistory()
        {
            // The history starts calm, with no spike and no buildup jitter.
            ClearVisualSpike();

            bool canShowBadPing = CanShowBadPingVisual();
            for (int i = 0; i < visualPingSamples.Length; i++)
            {
                float qualityNormalized = GetLineQualityPercent() / 100f;
                float qualityJitterMultiplier = Mathf.Lerp(1.35f, 0.65f, qualityNormalized);
                float jitterAmplitude = visualMedianPingMs * JitterPercent * qualityJitterMultiplier;
                float noiseRate = Mathf.Lerp(1.85f, 0.55f, qualityNormalized);
                noiseCursor += SampleIntervalSeconds * noiseRate;

                float slowNoise = (Mathf.PerlinNoise(noiseSeed, noiseCursor) - 0.5f) * 2f;
                float fastNoise = (Mathf.PerlinNoise(noiseSeed + 17.31f, noiseCursor * 2.7f) - 0.5f) * 2f;
                float target = visualMedianPingMs + slowNoise * jitterAmplitude + fastNoise * jitterAmplitude * 0.28f;
                target = Mathf.Round(target / PingStepMs) * PingStepMs;
                // The first sample takes its target directly, so the history does not ease in from
                // a stale value.
                currentVisualPingMs = i == 0
                    ? target
                    : Mathf.Lerp(currentVisualPingMs, target, SampleFollowStrength);
                currentVisualPingMs = Mathf.Max(1f, currentVisualPingMs);

                visualPingSamples[i] = currentVisualPingMs;
                visualBadSamples[i] = canShowBadPing && State.IsActive;
            }

            isVisualBadPing = canShowBadPing && visualBadSamples[visualBadSamples.Length - 1];
        }

        private void RecordVisualSample(float pingMs, bool bad)
        {
            // Shifts every sample one slot toward index 0, dropping the oldest.
            for (int i = 1; i < visualPingSamples.Length; i++)
            {
                visualPingSamples[i - 1] = visualPingSamples[i];
                visualBadSamples[i - 1] = visualBadSamples[i];
            }

            int lastIndex = visualPingSamples.Length - 1;
            visualPingSamples[lastIndex] = Mathf.Max(1f, pingMs);
            visualBadSamples[lastIndex] = bad;
        }

        private void StartVisualSpike()
        {
            // The duration falls between 0.8 and 1.75 s and the magnitude between 30 and 75% of
            // the displayed median. BeginStormCore then stretches both to the storm's length.
            visualSpikeDuration = Random.Range(0.8f, Mathf.Max(0.8f, SpikeDecaySeconds));
            visualSpikeTimeRemaining = visualSpikeDuration;
            visualSpikeMagnitude = visualMedianPingMs * Random.Range(0.30f, 0.75f);
        }

        private void ClearVisualSpike()
        {
            visualSpikeTimeRemaining = 0f;
            visualSpikeDuration = 0f;
            visualSpikeMagnitude = 0f;
            isVisualBadPing = false;
        }

        private void TickStormScheduling(float deltaTime)
        {
            // The countdown pauses while a storm runs or while gameplay effects are off.
            if (State.IsActive || !CanRunGameplayEffects())
            {
                return;
            }

            float stormMultiplier = GetStormFrequencyMultiplier();
            // A non-positive multiplier halts storms without touching an already scheduled time.
            if (stormMultiplier <= 0f)
            {
                return;
            }

            if (secondsUntilNextStorm < 0f)
            {
                // A multiplier of 2 turns the 360–720 s draw into 180–360 s.
                secondsUntilNextStorm = Random.Range(MinStormIntervalSeconds, MaxStormIntervalSeconds) / stormMultiplier;
            }

            secondsUntilNextStorm -= deltaTime;
            if (secondsUntilNextStorm <= 0f)
            {
                secondsUntilNextStorm = -1f;
                StartVisualSpike();
                BeginGameplayStorm();
            }
        }

        // 0 when calm, rising to 1 as the next storm or pending line retrain
        // approaches within the telegraph window.
        private float GetTelegraphBuildup01()
        {
            float untilNext = secondsUntilNextStorm;
            // A pending line retrain counts as the next event when it comes first.
            if (lineRetrainSecondsRemaining >= 0f)
            {
                if (untilNext < 0f || lineRetrainSecondsRemaining < untilNext)
                {
                    untilNext = lineRetrainSecondsRemaining;
                }
            }

            if (State.IsActive || untilNext < 0f || untilNext > TelegraphSeconds)
            {
                return 0f;
            }

            // Example: 9 s left in the 18 s window gives 0.5. An active storm gives 0.
            return 1f - (untilNext / TelegraphSeconds);
        }

        private void TickLineRetrain(float deltaTime)
        {
            // The retrain countdown pauses, like storm scheduling, during storms or while gameplay
            // effects are off.
            if (lineRetrainSecondsRemaining < 0f || State.IsActive || !CanRunGameplayEffects())
            {
                return;
            }

            if (!IsLineRetrainEnabled())
            {
                // Losing the retrain research cancels a pending retrain.
                lineRetrainSecondsRemaining = -1f;
                return;
            }

            lineRetrainSecondsRemaining -= deltaTime;
            if (lineRetrainSecondsRemaining <= 0f)
            {
                lineRetrainSecondsRemaining = -1f;
                StartVisualSpike();
                BeginLineRetrainStorm(lineRetrainDurationSeconds);
            }
        }

        private void ScheduleLineRetrain(float endedDurationSeconds)
        {
            lineRetrainSecondsRemaining = -1f;
            if (!IsLineRetrainEnabled() || endedDurationSeconds <= 0f)
            {
                return;
            }

            // Example: a 20 s storm gives min(20, 12) × 0.5 = 6 s of retrain, starting 60 s later.
            lineRetrainDurationSeconds = Mathf.Min(endedDurationSeconds, MaxLagSurchargeSeconds) * LineRetrainDurationFactor;
            lineRetrainSecondsRemaining = LineRetrainDelaySeconds;
        }

        private bool IsLineRetrainEnabled()
        {
            return research != null
                && research.Modifiers != null
                && research.Modifiers.PacketStormLineRetrain;
        }

        private bool RollDoubleCredit()
        {
            float chance = research != null && research.Modifiers != null
                ? research.Modifiers.PacketStormDoubleCreditChance
                : 0f;
            // A chance of 1 or more always doubles; 0 or less never does.
            return chance > 0f && (chance >= 1f || UnityEngine.Random.value < chance);
        }

        private void BeginGameplayStorm()
        {
            BeginStormCore(lineRetrainSeconds: 0f);
        }

        private void BeginLineRetrainStorm(float lineRetrainSeconds)
        {
            // A negative length clamps to 0, which makes BeginStormCore start an ordinary storm.
            BeginStormCore(Mathf.Max(0f, lineRetrainSeconds));
        }

        private void BeginStormCore(float lineRetrainSeconds)
        {
            // A second start while a storm is running is ignored.
            if (State.IsActive)
            {
                return;
            }

            // Per-storm tracking resets here rather than at the end, so the sets stay readable
            // until the next storm.
            affectedCustomerIds.Clear();
            doubledRemainingCustomerIds.Clear();
            extraGrantedCustomerIds.Clear();
            stormAccruedBaseIncome = BigDouble.Zero;
            stormSurchargeIncome = BigDouble.Zero;
            if (lineRetrainSeconds > 0f)
            {
                State.BeginLineRetrain(lineRetrainSeconds);
            }
            else
            {
                State.Begin();
            }
            // For a retrain the passed length is the duration; otherwise State supplies it.
            float effectiveDuration = State.IsLineRetrain ? lineRetrainSeconds : State.DurationSeconds;
            activeLineRetrainDurationSeconds = State.IsLineRetrain ? lineRetrainSeconds : 0f;
            // The visual spike is stretched to last the whole storm and to reach at least 55% of
            // the median.
            visualSpikeDuration = Mathf.Max(visualSpikeDuration, effectiveDuration);
            visualSpikeTimeRemaining = Mathf.Max(visualSpikeTimeRemaining, effectiveDuration);
            visualSpikeMagnitude = Mathf.Max(visualSpikeMagnitude, visualMedianPingMs * 0.55f);
            isVisualBadPing = true;
            events?.Publish(new PacketStormStarted(
                effectiveDuration,
                State.CustomerIncomeMultiplier,
                State.FreezeCustomerSessionTimers,
                State.AddSessionSecondsOnEndMultiplier,
                State.DoubleRemainingSessionOnce));
            PublishVisualChanged();
        }

        private void EndGameplayStorm()
        {
            if (!State.IsActive)
            {
                return;
            }

            // These values are read before State.End(), so the event describes the storm that just
            // ran.
            bool endedLineRetrain = State.IsLineRetrain;
            float endedDurationSeconds = endedLineRetrain ? activeLineRetrainDurationSeconds : State.DurationSeconds;
            float addSessionSecondsOnEndMultiplier = State.AddSessionSecondsOnEndMultiplier;
            bool freezeCustomerTimers = State.FreezeCustomerSessionTimers;
            int affectedCustomerCount = affectedCustomerIds.Count;
            BigDouble lagInvoiceTotal = BigDouble.Zero;
            BigDouble eventIncomeTotal = BigDouble.Zero;
            if (stormAccruedBaseIncome > BigDouble.Zero && State.CustomerIncomeMultiplier > 0d)
            {
                // Example: 100 base income at a multiplier of 1.5 gives 100 × 5 × 1.5 = 750; a
                // double-credit roll makes it 1500.
                lagInvoiceTotal = stormAccruedBaseIncome * (LagInvoicePerStormMultiplier * State.CustomerIncomeMultiplier);
            }

            // A double-credit roll doubles the invoice and the extra session time before
            // the totals are reported and paid out.
            bool doubleCredit = RollDoubleCredit();
            if (doubleCredit)
            {
                lagInvoiceTotal *= 2d;
                addSessionSecondsOnEndMultiplier *= 2f;
            }
            // Event total is surcharge plus invoice, for example 40 + 750 = 790.
            eventIncomeTotal = stormSurchargeIncome + lagInvoiceTotal;
            stormAccruedBaseIncome = BigDouble.Zero;
            stormSurchargeIncome = BigDouble.Zero;
            activeLineRetrainDurationSeconds = 0f;
            // A retrain ending keeps the storm countdown, while an ordinary storm's end clears it
            // so a fresh gap is rolled.
            if (!endedLineRetrain)
            {
                secondsUntilNextStorm = -1f;
            }
            State.End();
            // The invoice is credited to State directly. It does not pass through AddBonusIncome,
            // so it is not counted into the surcharge, which was reset above.
            State.AddBonusIncome(lagInvoiceTotal);
            ClearVisualSpike();
            events?.Publish(new PacketStormEnded(
                endedDurationSeconds,
                addSessionSecondsOnEndMultiplier,
                freezeCustomerTimers,
                lagInvoiceTotal,
                eventIncomeTotal,
                affectedCustomerCount,
                doubleCredit));
            PublishVisualChanged();
            // Only ordinary storms schedule a retrain, so a retrain never chains another.
            if (!endedLineRetrain)
            {
                ScheduleLineRetrain(endedDurationSeconds);
            }
        }

        private int GetMedianPingMs()
        {
            // 180 ms here and 68% quality below are the defaults while no network service is
            // attached.
            return network == null ? 180 : network.GetMedianPingMs();
        }

        private int GetLineQualityPercent()
        {
            return network == null ? 68 : network.GetLineQualityPercent();
        }

        private float GetStormFrequencyMultiplier()
        {
            return research != null && research.Modifiers != null
                ? research.Modifiers.PacketStormChanceMultiplier
                : 1f;
        }

        private void PublishVisualChanged()
        {
            // The version rises before each publish, so every payload carries a new number.
            visualSampleVersion++;
            events?.Publish(new PacketStormVisualChanged(
                currentVisualPingMs,
                isVisualBadPing,
                State.IsActive,
                visualSampleVersion));
        }
    }
}
