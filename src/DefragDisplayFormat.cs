/*
 * Turns a size in megabytes into a localized string. The value is converted to kilobytes and
 * divided by 1024 until it is below 1024 or reaches exabytes, and the final step count selects the
 * unit key. Disk capacities and boost multipliers have their own simpler formatters.
 */
using System;
using InternetCafeIdle.Numbers;

namespace InternetCafeIdle
{
    /// <summary>
    /// File and drive sizes for the defrag interface. The simulation keeps megabytes (its tuning unit);
    /// the screen shows the units a player recognises: a 2GB drive holds thousands of megabytes.
    /// </summary>
    public static class DefragDisplayFormat
    {
        private const double UnitStep = 1024.0;
        /// <summary>
        /// The array index is the unitIndex: 0 is KB and each following key is 1024 times larger.
        /// </summary>
        private static readonly string[] DataSizeKeys =
        {
            "common.data_size.kb",
            "common.data_size.mb",
            "common.data_size.gb",
            "common.data_size.tb",
            "common.data_size.pb",
            "common.data_size.eb"
        };

        public static string FormatDataSize(BigDouble megabytes)
        {
            string value = FormatDataSizeNumber(megabytes, out int unitIndex);
            return Loc.Format(DataSizeKeys[unitIndex], value);
        }

        public static string FormatDataSizeNumber(BigDouble megabytes, out int unitIndex)
        {
            // Non-positive input becomes 0 KB. For example, 0.5 MB gives 512 KB at index 0, while
            // 2048 MB gives 2,097,152 KB, which is divided twice to reach 2 at index 2 (GB).
            double kilobytes = megabytes > BigDouble.Zero ? megabytes.ToDouble() * UnitStep : 0.0;
            if (kilobytes == 0.0)
            {
                unitIndex = 0;
                return RegionalFormat.FormatInteger(0);
            }
            // NaN and infinity become double.MaxValue, so the formatter never receives them and
            // the loop ends at exabytes.
            if (double.IsNaN(kilobytes) || double.IsInfinity(kilobytes)) kilobytes = double.MaxValue;

            int index = 0;
            while (index < DataSizeKeys.Length - 1 && kilobytes >= UnitStep)
            {
                kilobytes /= UnitStep;
                index++;
            }

            unitIndex = index;
            // Values below 10 show one decimal, such as "2.0"; larger ones show as grouped
            // integers.
            return RegionalFormat.FormatNumber(kilobytes, kilobytes < 10.0 ? "0.0" : "#,0");
        }

        public static string FormatDiskCapacity(int capacityGb)
        {
            return Loc.Format("common.data_size.gb", RegionalFormat.FormatInteger(Math.Max(0, capacityGb)));
        }

        public static string FormatBoost(double boost)
        {
            // The boost is floored to hundredths, not rounded, and anything below 1 shows as 1.00.
            // The 1e-6 keeps a value like 2.9999999 from dropping to 2.99; 2.347 shows as 2.34.
            double shown = Math.Floor(Math.Max(1.0, boost) * 100.0 + 1e-6) / 100.0;
            return Loc.Format("defrag.boost.value", RegionalFormat.FormatFixed(shown, 2));
        }
    }
}
