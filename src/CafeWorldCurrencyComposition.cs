using InternetCafeIdle.Numbers;
using UnityEngine;

namespace InternetCafeIdle
{
	internal readonly struct CafeWorldCurrencyGroup
	{
		public CafeWorldCurrencyKind Kind { get; }
		public int Count { get; }
		public bool IsValid => Count > 0;

		public CafeWorldCurrencyGroup(CafeWorldCurrencyKind kind, int count)
		{
			Kind = kind;
			// Negative counts are stored as zero, which makes the group invalid.
			Count = count > 0 ? count : 0;
		}
	}

	internal readonly struct CafeWorldCurrencyComposition
	{
		public CafeWorldCurrencyGroup Primary { get; }
		public CafeWorldCurrencyGroup Secondary { get; }
		public int GroupCount { get; }
		public int TotalPieceCount => Primary.Count + Secondary.Count;
		public bool IsValid => GroupCount > 0 && TotalPieceCount > 0;

		public CafeWorldCurrencyComposition(
			CafeWorldCurrencyGroup primary,
			CafeWorldCurrencyGroup secondary,
			int groupCount)
		{
			Primary = primary;
			Secondary = secondary;
			// Clamped to 0..2, the most groups a composition can hold.
			GroupCount = groupCount < 0 ? 0 : groupCount > 2 ? 2 : groupCount;
		}
	}

	// Converts a currency amount into at most two groups of symbolic pieces, largest
	// denomination first, each group capped at nine pieces. Amounts at or above the
	// visual ceiling show two full groups of the largest denomination.
	internal static class CafeWorldCurrencyComposer
	{
		/// <summary>
		/// Two groups of nine pieces.
		/// </summary>
		public const int MaximumPiecesPerBurst = 18;
		private const int MaximumPiecesPerGroup = 9;

		private static readonly BigDouble OneDollar = new BigDouble(1d);
		private static readonly BigDouble TenDollars = new BigDouble(10d);
		private static readonly BigDouble OneHundredDollars = new BigDouble(100d);
		private static readonly BigDouble OneThousandDollars = new BigDouble(1000d);
		private static readonly BigDouble TenThousandDollars = new BigDouble(10000d);
		private static readonly BigDouble OneHundredThousandDollars = new BigDouble(100000d);
		private static readonly BigDouble OneMillionDollars = new BigDouble(1000000d);
		private static readonly BigDouble TenMillionDollars = new BigDouble(10000000d);
		private static readonly BigDouble OneHundredMillionDollars = new BigDouble(100000000d);
		private static readonly BigDouble OneBillionDollars = new BigDouble(1000000000d);

		// A source event at or above this ceiling emits exactly two full Gold Bar 1B groups.
		private static readonly BigDouble VisualCeiling = new BigDouble(10000000000d);

		public static bool TryCompose(BigDouble amount, out CafeWorldCurrencyComposition composition)
		{
			composition = default;
			// Amounts below one dollar produce no burst.
			if (amount < OneDollar)
			{
				return false;
			}

			if (amount >= VisualCeiling)
			{
				composition = new CafeWorldCurrencyComposition(
					new CafeWorldCurrencyGroup(CafeWorldCurrencyKind.GoldBar1B, MaximumPiecesPerGroup),
					new CafeWorldCurrencyGroup(CafeWorldCurrencyKind.GoldBar1B, MaximumPiecesPerGroup),
					2);
				return true;
			}

			// $2,345 gives 2 DollarStack, then 3 DollarBill, and stops at two groups, leaving $45
			// unshown. Groups need not be neighbouring denominations: $1,050 gives 1 DollarStack
			// and 5 SilverCoin.
			var remaining = amount;
			var primary = default(CafeWorldCurrencyGroup);
			var secondary = default(CafeWorldCurrencyGroup);
			var groupCount = 0;

			if (!TryAddGroup(ref remaining, OneBillionDollars, CafeWorldCurrencyKind.GoldBar1B, ref primary, ref secondary, ref groupCount)
				&& !TryAddGroup(ref remaining, OneHundredMillionDollars, CafeWorldCurrencyKind.GoldBar100M, ref primary, ref secondary, ref groupCount)
				&& !TryAddGroup(ref remaining, TenMillionDollars, CafeWorldCurrencyKind.GoldBar10M, ref primary, ref secondary, ref groupCount)
				&& !TryAddGroup(ref remaining, OneMillionDollars, CafeWorldCurrencyKind.GoldBar, ref primary, ref secondary, ref groupCount)
				&& !TryAddGroup(ref remaining, OneHundredThousandDollars, CafeWorldCurrencyKind.VeryBigDollarStack, ref primary, ref secondary, ref groupCount)
				&& !TryAddGroup(ref remaining, TenThousandDollars, CafeWorldCurrencyKind.BigDollarStack, ref primary, ref secondary, ref groupCount)
				&& !TryAddGroup(ref remaining, OneThousandDollars, CafeWorldCurrencyKind.DollarStack, ref primary, ref secondary, ref groupCount)
				&& !TryAddGroup(ref remaining, OneHundredDollars, CafeWorldCurrencyKind.DollarBill, ref primary, ref secondary, ref groupCount)
				&& !TryAddGroup(ref remaining, TenDollars, CafeWorldCurrencyKind.SilverCoin, ref primary, ref secondary, ref groupCount))
			{
				// Last denomination, so its return value no longer matters.
				TryAddGroup(ref remaining, OneDollar, CafeWorldCurrencyKind.BronzeCoin, ref primary, ref secondary, ref groupCount);
			}

			if (groupCount <= 0)
			{
				return false;
			}

			composition = new CafeWorldCurrencyComposition(primary, secondary, groupCount);
			// False if the recorded groups hold no pieces.
			return composition.IsValid;
		}

		// Takes up to MaximumPiecesPerGroup pieces of one denomination and records them
		// as the primary group, or the secondary once a primary exists. Returns true
		// once two groups have been recorded, which stops the fall-through.
		private static bool TryAddGroup(
			ref BigDouble remaining,
			BigDouble denomination,
			CafeWorldCurrencyKind kind,
			ref CafeWorldCurrencyGroup primary,
			ref CafeWorldCurrencyGroup secondary,
			ref int groupCount)
		{
			int count = 0;
			// Stops at nine even if more would fit. $95 gives 9 SilverCoin, then 5 BronzeCoin.
			while (count < MaximumPiecesPerGroup && remaining >= denomination)
			{
				remaining -= denomination;
				count++;
			}

			if (count <= 0)
			{
				return false;
			}

			var group = new CafeWorldCurrencyGroup(kind, count);
			if (groupCount == 0)
			{
				primary = group;
			}
			else
			{
				secondary = group;
			}

			groupCount++;
			// The two-group cap means a second recorded group ends the scan.
			return groupCount >= 2;
		}
	}
}
