/*
 * Bundles six TextMeshPro text references for a statistics display into one immutable value, set
 * only through the constructor and copied wherever it is passed.
 */
using TMPro;

namespace InternetCafeIdle
{
    public readonly struct StatisticsHudReferences
    {
        /// <summary>
        /// Stores each argument unchanged without null checks; a default instance leaves all six
        /// fields null.
        /// </summary>
        public StatisticsHudReferences(
            TMP_Text statusValueText,
            TMP_Text moneyValueText,
            TMP_Text rateValueText,
            TMP_Text activePcsValueText,
            TMP_Text inUseValueText,
            TMP_Text marketRefreshValueText)
        {
            StatusValueText = statusValueText;
            MoneyValueText = moneyValueText;
            RateValueText = rateValueText;
            ActivePcsValueText = activePcsValueText;
            InUseValueText = inUseValueText;
            MarketRefreshValueText = marketRefreshValueText;
        }

        /// <summary>
        /// Readonly fixes which text object is held, but that object's text can still change.
        /// </summary>
        public readonly TMP_Text StatusValueText;
        public readonly TMP_Text MoneyValueText;
        public readonly TMP_Text RateValueText;
        public readonly TMP_Text ActivePcsValueText;
        public readonly TMP_Text InUseValueText;
        public readonly TMP_Text MarketRefreshValueText;
    }
}
