/*
 * Holds the canteen's static data and the value formulas built on it. Product and machine
 * definitions are immutable records. CanteenBalance builds the four-machine catalogue, flattens it
 * into one product list, and offers ordinal lookups by key plus the chance and sale-amount
 * formulas. The readonly structs at the end are plain payloads describing purchases, slot changes,
 * trips, sales and effects. Initialization order matters: Machines must be assigned before
 * AllProducts is flattened from it.
 */
using InternetCafeIdle.Numbers;
using System;
using System.Collections.Generic;

namespace InternetCafeIdle
{
    /// <summary>
    /// One snack product: its machine, price, base chance, sale margin and the effect it triggers.
    /// </summary>
    public sealed class CanteenProductDefinition
    {
        public string Key { get; }
        public string MachineKey { get; }
        public BigDouble Price { get; }
        /// <summary>
        /// This is the base purchase chance. GetEffectiveChance scales it by AppealScale and a
        /// caller's multiplier before use.
        /// </summary>
        public float Chance { get; }
        /// <summary>
        /// Already multiplied by ValueScale when built through Product. GetSaleAmount multiplies it
        /// by the session bill.
        /// </summary>
        public double Margin { get; }
        public CanteenEffectKind EffectKind { get; }
        /// <summary>
        /// What the value means depends on EffectKind. It is multiplied by ValueScale when built
        /// through Product.
        /// </summary>
        public double EffectValue { get; }
        /// <summary>
        /// This is 0 unless the catalogue passes a duration; EnergyDrink and Gum pass 60.
        /// </summary>
        public float EffectSeconds { get; }

        /// <summary>
        /// Chance that the product's effect applies once used (ChocolateBar 0.3, every other product 1).
        /// </summary>
        public float EffectChance { get; }

        /// <summary>
        /// The key is lowercased with invariant culture, so "EnergyDrink" becomes
        /// "canteen.item.energydrink". A null Key would throw here.
        /// </summary>
        public string NameKey => "canteen.item." + Key.ToLowerInvariant();
        /// <summary>
        /// The remaining keys extend NameKey, for example "canteen.item.cola.tooltip",
        /// "canteen.item.cola.effect" and "canteen.item.cola.effect_text".
        /// </summary>
        public string TooltipKey => NameKey + ".tooltip";
        public string EffectNameKey => NameKey + ".effect";
        public string EffectTextKey => NameKey + ".effect_text";

        /// <summary>
        /// Stores every argument as given, without validation. The optional parameters default to
        /// no value, no duration and a certain effect (1).
        /// </summary>
        public CanteenProductDefinition(string key, string machineKey, BigDouble price, float chance, double margin, CanteenEffectKind effectKind, double effectValue = 0d, float effectSeconds = 0f, float effectChance = 1f)
        {
            Key = key;
            MachineKey = machineKey;
            Price = price;
            Chance = chance;
            Margin = margin;
            EffectKind = effectKind;
            EffectValue = effectValue;
            EffectSeconds = effectSeconds;
            EffectChance = effectChance;
        }
    }

    /// <summary>
    /// One canteen machine with its four products and its purchase price.
    /// </summary>
    public sealed class CanteenMachineDefinition
    {
        /// <summary>
        /// Matches one of the CanteenBalance key constants. All lookups compare keys ordinally, so
        /// case matters.
        /// </summary>
        public string Key { get; }
        public BigDouble Price { get; }

        /// <summary>
        /// The research id tied to the machine, or null.
        /// </summary>
        public string RequiredResearchId { get; }
        /// <summary>
        /// Four products for every machine in the catalogue.
        /// </summary>
        public IReadOnlyList<CanteenProductDefinition> Products { get; }
        /// <summary>
        /// For example, "HotFood" becomes "canteen.machine.hotfood".
        /// </summary>
        public string NameKey => "canteen.machine." + Key.ToLowerInvariant();

        public CanteenMachineDefinition(string key, BigDouble price, string requiredResearchId, IReadOnlyList<CanteenProductDefinition> products)
        {
            Key = key;
            Price = price;
            RequiredResearchId = requiredResearchId;
            Products = products;
        }
    }

    /// <summary>
    /// The canteen's tunables and its machine catalogue.
    /// </summary>
    public static class CanteenBalance
    {
        /// <summary>
        /// The catalogue passes these constants as each product's MachineKey, so a product's
        /// MachineKey always equals its machine's Key.
        /// </summary>
        public const string Drinks = "Drinks";
        public const string Snacks = "Snacks";
        public const string Coffee = "Coffee";
        public const string HotFood = "HotFood";
        public const int StartingSlotCount = 2;
        public const int MaxSlotCount = 4;

        public const int CanSackSales = 12;

        /// <summary>
        /// The decision window as fractions of the session.
        /// </summary>
        public const float DecisionWindowStart = 0.15f;
        /// <summary>
        /// For example, in a 600-second session the window runs from 90 s (0.15) to 330 s (0.55).
        /// </summary>
        public const float DecisionWindowEnd = 0.55f;
        public const float DecisionRetrySeconds = 5f;
        public const int DecisionMaxRetries = 3;

        /// <summary>
        /// Each walk leg (out, back) rolls inside these bounds.
        /// </summary>
        public const float TripLegMinSeconds = 6f;
        /// <summary>
        /// With out and back each rolled between 6 and 9 s, plus the 2.5 s wait, a whole trip lasts
        /// 14.5 to 20.5 s.
        /// </summary>
        public const float TripLegMaxSeconds = 9f;

        /// <summary>
        /// The dispenser wait at the machine, between the two walk legs.
        /// </summary>
        public const float TripWaitSeconds = 2.5f;

        public const float TripMinPlaySeconds = 20f;

        public const float ThirstyDelaySeconds = 5f;

        public const float SecondVisitWindowEnd = 0.85f;

        /// <summary>
        /// Multiplies margin and effect value inside Product. At 1 it leaves the catalogue numbers
        /// unchanged.
        /// </summary>
        public const double ValueScale = 1d;

        /// <summary>
        /// Scales the base chances before the appeal multiplier is applied.
        /// </summary>
        public const float AppealScale = 0.14f;

        /// <summary>
        /// A second multiplier on margin, applied per sale in GetSaleAmount. It compounds with
        /// ValueScale.
        /// </summary>
        public const double SaleMarginScale = 1d;

        /// <summary>
        /// Products come out in machine order, then slot order: Drinks' four first, HotFood's last.
        /// </summary>
        public static IReadOnlyList<CanteenProductDefinition> Products => AllProducts;
        /// <summary>
        /// A linear, case-sensitive scan. A null key skips the loop and returns false with a null
        /// machine, and so does "drinks".
        /// </summary>
        public static bool TryGetMachine(string key, out CanteenMachineDefinition machine)
        {
            for (int index = 0; key != null && index < Machines.Count; index++)
            {
                if (string.Equals(Machines[index].Key, key, StringComparison.Ordinal))
                {
                    machine = Machines[index];
                    return true;
                }
            }

            machine = null;
            return false;
        }

        /// <summary>
        /// Returns the position in Machines, so "Coffee" gives 2. A null or unknown key gives -1.
        /// </summary>
        public static int GetMachineIndex(string key)
        {
            for (int index = 0; key != null && index < Machines.Count; index++)
            {
                if (string.Equals(Machines[index].Key, key, StringComparison.Ordinal))
                {
                    return index;
                }
            }

            return -1;
        }

        /// <summary>
        /// Scans the flattened list of all sixteen products and returns the first ordinal match.
        /// </summary>
        public static bool TryGetProduct(string key, out CanteenProductDefinition product)
        {
            for (int index = 0; key != null && index < AllProducts.Count; index++)
            {
                if (string.Equals(AllProducts[index].Key, key, StringComparison.Ordinal))
                {
                    product = AllProducts[index];
                    return true;
                }
            }

            product = null;
            return false;
        }

        /// <summary>
        /// A null product has no chance.
        /// </summary>
        public static float GetEffectiveChance(CanteenProductDefinition product, float chanceMultiplier)
        {
            if (product == null)
            {
                return 0f;
            }

            // A NaN or negative multiplier falls back to 1 instead of producing a NaN or negative
            // chance.
            float multiplier = float.IsNaN(chanceMultiplier) || chanceMultiplier < 0f ? 1f : chanceMultiplier;
            // For example, Cola gives 0.30 × 0.14 = 0.042, which becomes 0.084 with multiplier 2.
            // The result is capped at 1, which Cola reaches only once the multiplier passes about
            // 23.8. A positive-infinity multiplier also caps at 1.
            return Math.Min(1f, product.Chance * AppealScale * multiplier);
        }

        /// <summary>
        /// The sale amount: the session bill times the product's margin.
        /// </summary>
        public static BigDouble GetSaleAmount(CanteenProductDefinition product, BigDouble sessionBill)
        {
            // A zero or negative bill, or a missing product, yields zero rather than a negative
            // sale.
            if (product == null || sessionBill <= BigDouble.Zero)
            {
                return BigDouble.Zero;
            }

            // For example, a 1,000,000 bill with HotCocoa's margin of 1.303 gives 1,303,000.
            // Margins above 1 earn more than the bill itself.
            return sessionBill * new BigDouble(product.Margin * SaleMarginScale);
        }

        /// <summary>
        /// Wraps the price in a BigDouble and applies ValueScale to margin and effect value. Chance
        /// and seconds pass through unscaled.
        /// </summary>
        private static CanteenProductDefinition Product(string key, string machineKey, double price, float chance, double margin, CanteenEffectKind kind, double value = 0d, float seconds = 0f, float effectChance = 1f)
        {
            return new CanteenProductDefinition(key, machineKey, new BigDouble(price), chance, margin * ValueScale, kind, value * ValueScale, seconds, effectChance);
        }

        /// <summary>
        /// Reads Machines, so it must not run before that field is assigned.
        /// </summary>
        private static List<CanteenProductDefinition> BuildAllProducts()
        {
            List<CanteenProductDefinition> products = new List<CanteenProductDefinition>();
            for (int machineIndex = 0; machineIndex < Machines.Count; machineIndex++)
            {
                for (int productIndex = 0; productIndex < Machines[machineIndex].Products.Count; productIndex++)
                {
                    products.Add(Machines[machineIndex].Products[productIndex]);
                }
            }

            return products;
        }

        /// <summary>
        /// This order fixes GetMachineIndex results and the order of Products. Only HotFood names a
        /// research id ("CanteenMicrowave"); the other three pass null. ChocolateBar is the only
        /// product with an effect chance below 1 (0.3).
        /// </summary>
        public static readonly IReadOnlyList<CanteenMachineDefinition> Machines = new[]
        {
            new CanteenMachineDefinition("Drinks", new BigDouble(7000000d), null, new[]
            {
                Product("Cola", Drinks, 13000000d, 0.30f, 0.695d, CanteenEffectKind.IncomeBoost, 0.25d),
                Product("Lemonade", Drinks, 12500000d, 0.28f, 0.702d, CanteenEffectKind.ExtendSession, 0.2d),
                Product("EnergyDrink", Drinks, 12000000d, 0.20f, 0.762d, CanteenEffectKind.IncomeBoost, 1d, 60f),
                Product("IcedTea", Drinks, 12000000d, 0.25f, 0.86d, CanteenEffectKind.LeaveTip, 0.1d),
            }),
            new CanteenMachineDefinition("Snacks", new BigDouble(8000000d), null, new[]
            {
                Product("Crisps", Snacks, 12000000d, 0.30f, 0.669d, CanteenEffectKind.NeighbourBoost, 0.1d),
                Product("ChocolateBar", Snacks, 11000000d, 0.28f, 0.536d, CanteenEffectKind.PlayAgain, 1d, 0f, 0.3f),
                Product("Peanuts", Snacks, 13000000d, 0.22f, 0.537d, CanteenEffectKind.Thirsty),
                Product("Gum", Snacks, 13000000d, 0.40f, 0.357d, CanteenEffectKind.Habit, 0d, 60f),
            }),
            new CanteenMachineDefinition("Coffee", new BigDouble(10000000d), null, new[]
            {
                Product("Tea", Coffee, 10500000d, 0.40f, 0.519d, CanteenEffectKind.ExtendSession, 0.3d),
                Product("InstantCoffee", Coffee, 13000000d, 0.35f, 0.53d, CanteenEffectKind.IncomeBoost, 0.4d),
                Product("HotCocoa", Coffee, 11000000d, 0.18f, 1.303d, CanteenEffectKind.SeatRefill),
                Product("Cappuccino", Coffee, 13500000d, 0.20f, 1.08d, CanteenEffectKind.LeaveTip, 0.25d),
            }),
            new CanteenMachineDefinition("HotFood", new BigDouble(30000000d), "CanteenMicrowave", new[]
            {
                Product("Toastie", HotFood, 22000000d, 0.20f, 1.179d, CanteenEffectKind.ExtendSession, 0.5d),
                Product("InstantNoodles", HotFood, 22000000d, 0.15f, 1.053d, CanteenEffectKind.ExtendSession, 1d),
                Product("PizzaSlice", HotFood, 20000000d, 0.12f, 2.673d, CanteenEffectKind.BringFriend),
                Product("HotDog", HotFood, 21000000d, 0.14f, 1.34d, CanteenEffectKind.InstantCash, 3d),
            }),
        };

        /// <summary>
        /// Static field initializers run in textual order, so Machines is already set when this
        /// runs. Moving this field above Machines would make BuildAllProducts read null and fail
        /// type initialization.
        /// </summary>
        private static readonly List<CanteenProductDefinition> AllProducts = BuildAllProducts();
    }

    /// <summary>
    /// A canteen machine was bought.
    /// </summary>
    public readonly struct CanteenMachinePurchased
    {
        public string MachineKey { get; }

        public CanteenMachinePurchased(string machineKey)
        {
            MachineKey = machineKey;
        }
    }

    /// <summary>
    /// Carries only the paid amount.
    /// </summary>
    public readonly struct CanteenCanSackPaid
    {
        public BigDouble Amount { get; }

        public CanteenCanSackPaid(BigDouble amount)
        {
            Amount = amount;
        }
    }

    public readonly struct CanteenProductPurchased
    {
        public string ProductKey { get; }
        public string MachineKey { get; }

        public CanteenProductPurchased(string productKey, string machineKey)
        {
            ProductKey = productKey;
            MachineKey = machineKey;
        }
    }

    /// <summary>
    /// Identifies one product slot of one machine and the product key now in it.
    /// </summary>
    public readonly struct CanteenSlotChanged
    {
        public string MachineKey { get; }
        public int SlotIndex { get; }
        public string ProductKey { get; }

        public CanteenSlotChanged(string machineKey, int slotIndex, string productKey)
        {
            MachineKey = machineKey;
            SlotIndex = slotIndex;
            ProductKey = productKey;
        }
    }

    /// <summary>
    /// A customer left the seat for a machine: OutSeconds covers the walk to the machine, WaitSeconds the dispenser wait at it, BackSeconds the walk home.
    /// </summary>
    public readonly struct CanteenTripStarted
    {
        /// <summary>
        /// The three leg durations are stored as given. Their sum is the whole trip, as
        /// CanteenTripInfo.TotalSeconds computes.
        /// </summary>
        public int CustomerId { get; }
        public int SlotIndex { get; }
        public string MachineKey { get; }
        public string ProductKey { get; }
        public float OutSeconds { get; }
        public float WaitSeconds { get; }
        public float BackSeconds { get; }

        public CanteenTripStarted(int customerId, int slotIndex, string machineKey, string productKey, float outSeconds, float waitSeconds, float backSeconds)
        {
            CustomerId = customerId;
            SlotIndex = slotIndex;
            MachineKey = machineKey;
            ProductKey = productKey;
            OutSeconds = outSeconds;
            WaitSeconds = waitSeconds;
            BackSeconds = backSeconds;
        }
    }

    /// <summary>
    /// CustomerId and MachineKey are optional context; TotalRevenue travels alongside the single
    /// sale's Amount.
    /// </summary>
    public readonly struct CanteenSale
    {
        public string ItemKey { get; }
        public int SlotIndex { get; }
        public BigDouble Amount { get; }
        public BigDouble TotalRevenue { get; }
        public int CustomerId { get; }
        public string MachineKey { get; }

        /// <summary>
        /// The short form leaves CustomerId at 0 and MachineKey null.
        /// </summary>
        public CanteenSale(string itemKey, int slotIndex, BigDouble amount, BigDouble totalRevenue)
            : this(itemKey, slotIndex, amount, totalRevenue, 0, null)
        {
        }

        public CanteenSale(string itemKey, int slotIndex, BigDouble amount, BigDouble totalRevenue, int customerId, string machineKey)
        {
            ItemKey = itemKey;
            SlotIndex = slotIndex;
            Amount = amount;
            TotalRevenue = totalRevenue;
            CustomerId = customerId;
            MachineKey = machineKey;
        }
    }

    /// <summary>
    /// A consumed product's effect began for this customer.
    /// </summary>
    public readonly struct CanteenEffectStarted
    {
        /// <summary>
        /// DurationSeconds is stored as passed; nothing here ties it to the product's
        /// EffectSeconds.
        /// </summary>
        public int CustomerId { get; }
        public int SlotIndex { get; }
        public string ProductKey { get; }
        public CanteenEffectKind EffectKind { get; }
        public float DurationSeconds { get; }

        public CanteenEffectStarted(int customerId, int slotIndex, string productKey, CanteenEffectKind effectKind, float durationSeconds)
        {
            CustomerId = customerId;
            SlotIndex = slotIndex;
            ProductKey = productKey;
            EffectKind = effectKind;
            DurationSeconds = durationSeconds;
        }
    }

    /// <summary>
    /// A product's effect ended for this customer.
    /// </summary>
    public readonly struct CanteenEffectEnded
    {
        public int CustomerId { get; }
        public int SlotIndex { get; }
        public string ProductKey { get; }

        public CanteenEffectEnded(int customerId, int slotIndex, string productKey)
        {
            CustomerId = customerId;
            SlotIndex = slotIndex;
            ProductKey = productKey;
        }
    }

    /// <summary>
    /// A trip's three legs and the seconds elapsed on it.
    /// </summary>
    public readonly struct CanteenTripInfo
    {
        public int CustomerId { get; }
        public int SlotIndex { get; }
        public string MachineKey { get; }
        public string ProductKey { get; }
        public float OutSeconds { get; }
        public float WaitSeconds { get; }
        public float BackSeconds { get; }
        public float ElapsedSeconds { get; }
        /// <summary>
        /// For example, legs of 7, 2.5 and 8 s give 17.5 s. ElapsedSeconds is not clamped against
        /// this total.
        /// </summary>
        public float TotalSeconds => OutSeconds + WaitSeconds + BackSeconds;

        public CanteenTripInfo(int customerId, int slotIndex, string machineKey, string productKey, float outSeconds, float waitSeconds, float backSeconds, float elapsedSeconds)
        {
            CustomerId = customerId;
            SlotIndex = slotIndex;
            MachineKey = machineKey;
            ProductKey = productKey;
            OutSeconds = outSeconds;
            WaitSeconds = waitSeconds;
            BackSeconds = backSeconds;
            ElapsedSeconds = elapsedSeconds;
        }
    }
}
