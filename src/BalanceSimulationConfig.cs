/*
 * Holds the settings for one offline balance simulation run as a ScriptableObject asset. These
 * cover run length, tick size, random seed, player profile, which income and purchase systems to
 * simulate, where CSV reports go, and optional balance, catalog, research and market assets.
 * Read-only properties expose the serialized fields. Several properties substitute defaults for
 * out-of-range stored values, so callers get usable numbers even before OnValidate has corrected
 * the asset.
 */
using UnityEngine;

namespace InternetCafeIdle
{
    [CreateAssetMenu(
        fileName = "SO_BalanceSimulationConfig",
        menuName = "Internet Cafe Idle/Balance/Balance Simulation Config",
        order = 142)]
    public sealed class BalanceSimulationConfig : ScriptableObject
    {
        [SerializeField]
        [Min(1)]
        [Tooltip("Total simulated duration in real minutes.")]
        private int durationMinutes = 30;

        [SerializeField]
        [Min(0.1f)]
        [Tooltip("Simulation tick size in seconds.")]
        private float tickSeconds = 1f;

        [SerializeField]
        [Tooltip("Deterministic random seed used for customer timing and heuristic choices.")]
        private int randomSeed = 1998;

        [SerializeField]
        [Tooltip("Prototype player behavior profile.")]
        private BalanceSimulationPlayerProfile playerProfile = BalanceSimulationPlayerProfile.Normal;

        [SerializeField]
        [Tooltip("Project-relative folder where CSV reports are written.")]
        private string csvOutputFolder = "Assets/InternetCafeIdle/BalanceReports";

        [SerializeField]
        [Tooltip("When enabled, the simulator generates manual click income.")]
        private bool simulateManualClicks = true;

        [SerializeField]
        [Tooltip("When enabled, the simulator opens the cafe and generates simplified customer income.")]
        private bool simulateCustomers = true;

        [SerializeField]
        [Tooltip("When enabled, the simulator progresses and completes available research definitions.")]
        private bool simulateResearch = true;

        [SerializeField]
        [Tooltip("When enabled, the simulator buys starter/Ready PC style upgrades using simplified heuristics.")]
        private bool simulatePcStorePurchases = true;

        /// <summary>
        /// The four asset references from here on may be left empty; their properties return them
        /// as stored, including null, so any consumer has to handle a missing asset itself.
        /// </summary>
        [SerializeField]
        [Tooltip("Optional balance config. If empty, runtime prototype defaults are used.")]
        private BalanceConfig balanceConfig;

        [SerializeField]
        [Tooltip("Optional component catalog used to estimate PCStore purchases.")]
        private PcComponentCatalog componentCatalog;

        [SerializeField]
        [Tooltip("Optional research database used for research timing and effects.")]
        private ResearchDatabase researchDatabase;

        [SerializeField]
        [Tooltip("Optional market config used for refresh-count simulation.")]
        private MarketGenerationConfig marketGenerationConfig;

        /// <summary>
        /// Falls back to 30 rather than clamping to 1, so a zero or negative value stored before
        /// OnValidate runs gives the default run length, not a one-minute run.
        /// </summary>
        public int DurationMinutes => durationMinutes < 1 ? 30 : durationMinutes;
        /// <summary>
        /// Only zero or negative values fall back to 1 second; the 0.1 lower bound is applied by
        /// OnValidate, not by this property.
        /// </summary>
        public float TickSeconds => tickSeconds <= 0f ? 1f : tickSeconds;
        public int RandomSeed => randomSeed;
        public BalanceSimulationPlayerProfile PlayerProfile => playerProfile;
        /// <summary>
        /// A null, empty or whitespace-only folder resolves to the default path; any other value
        /// has surrounding spaces trimmed, so " Reports " becomes "Reports".
        /// </summary>
        public string CsvOutputFolder => string.IsNullOrWhiteSpace(csvOutputFolder)
            ? "Assets/InternetCafeIdle/BalanceReports"
            : csvOutputFolder.Trim();
        public bool SimulateManualClicks => simulateManualClicks;
        public bool SimulateCustomers => simulateCustomers;
        public bool SimulateResearch => simulateResearch;
        public bool SimulatePcStorePurchases => simulatePcStorePurchases;
        public BalanceConfig BalanceConfig => balanceConfig;
        public PcComponentCatalog ComponentCatalog => componentCatalog;
        public ResearchDatabase ResearchDatabase => researchDatabase;
        public MarketGenerationConfig MarketGenerationConfig => marketGenerationConfig;

        /// <summary>
        /// Runs when the asset is edited and writes corrected values back into the serialized
        /// fields. Duration is clamped to at least 1, whereas the property resets it to 30. Tick
        /// size is raised to at least 0.1 seconds, and a blank folder is replaced with the default
        /// path.
        /// </summary>
        private void OnValidate()
        {
            durationMinutes = Mathf.Max(1, durationMinutes);
            tickSeconds = Mathf.Max(0.1f, tickSeconds);

            if (string.IsNullOrWhiteSpace(csvOutputFolder))
            {
                csvOutputFolder = "Assets/InternetCafeIdle/BalanceReports";
            }
        }
    }
}
