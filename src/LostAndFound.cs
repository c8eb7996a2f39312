using InternetCafeIdle.Numbers;
using System;
using System.Collections.Generic;

namespace InternetCafeIdle
{
    /// <summary>
    /// One forgotten desk item: the slot it was left at, its kind and the departing customer's session snapshot, so the thanks line comes from the customer who left it.
    /// </summary>
    public readonly struct LostItem
    {
        public int SlotIndex { get; }
        public LostItemKind Kind { get; }
        public CafeLogActiveSessionSnapshot Owner { get; }

        public LostItem(int slotIndex, LostItemKind kind, CafeLogActiveSessionSnapshot owner)
        {
            SlotIndex = slotIndex;
            Kind = kind;
            Owner = owner;
        }
    }

    /// <summary>
    /// Holds at most three forgotten items, one per slot, rolled on departures. Items are claimed
    /// by a tap or the dog, and swept away when the slot is reseated.
    /// </summary>
    public sealed class LostAndFoundBox : IDisposable
    {
        public const string TipWalletSource = "Customer tip";
        private const int KindCount = 3;

        private readonly CustomerService customers;
        private readonly WalletService wallet;
        private readonly ResearchService research;
        private readonly CafeLogDirector cafeLog;
        private ICustomerRandomSource random;
        /// <summary>
        /// Parallel lists: the age at an index belongs to the item at the same index, so every add
        /// and remove must touch both.
        /// </summary>
        private readonly List<LostItem> items = new List<LostItem>();
        private readonly List<float> itemAges = new List<float>();
        private readonly List<IDisposable> subscriptions = new List<IDisposable>();
        public LostAndFoundBox(RuntimeEventDispatcher events, CustomerService customers, WalletService wallet, ResearchService research, CafeLogDirector cafeLog, ICustomerRandomSource random = null)
        {
            this.customers = customers;
            this.wallet = wallet;
            this.research = research;
            this.cafeLog = cafeLog;
            // Seeded from the tick count, so rolls differ between runs unless a source is passed
            // here or through SetRandomSource.
            this.random = random ?? new SystemCustomerRandomSource(Environment.TickCount ^ 0x10571F0D);
            if (events != null)
            {
                // The tokens are kept so Dispose can detach both handlers.
                subscriptions.Add(events.Subscribe<CustomerDeparting>(OnCustomerDeparting));
                subscriptions.Add(events.Subscribe<CustomerSeated>(OnCustomerSeated));
            }
        }

        public bool IsUnlocked => research != null && research.IsGameFeatureUnlocked("LostAndFound");
        public bool IsDogFetchUnlocked => research != null && research.IsGameFeatureUnlocked("DogFetch");
        public IReadOnlyList<LostItem> Items => items;
        public void SetRandomSource(ICustomerRandomSource randomSource)
        {
            // A null source is ignored and the current one stays.
            if (randomSource != null)
            {
                random = randomSource;
            }
        }

        /// <summary>
        /// Fires after every desk change: a departure's roll, a tap or dog claim, a reseat or a clear.
        /// </summary>
        public event Action Changed;
        public bool HasItemAt(int slotIndex)
        {
            return IndexOf(slotIndex) >= 0;
        }

        /// <summary>
        /// The tap: the item goes back to its owner for a tip worth 90 seconds of the slot's current income, under the thanks line. Refused while no item sits at the slot.
        /// </summary>
        public bool TryClaim(int slotIndex, out BigDouble tip)
        {
            return TryClaim(slotIndex, 90f, true, out tip);
        }

        /// <summary>
        /// The dog's retrieval: removes the item with a tip worth 45 seconds of the slot's income and no thanks line.
        /// </summary>
        public bool TryFetchByDog(int slotIndex, out BigDouble tip)
        {
            tip = BigDouble.Zero;
            return IsDogFetchUnlocked && TryClaim(slotIndex, 45f, false, out tip);
        }

        /// <summary>
        /// Ages the pile's items toward the dog's fetch threshold.
        /// </summary>
        public void Tick(float deltaTime)
        {
            // Putting deltaTime in the loop condition skips non-positive steps entirely.
            for (int index = 0; deltaTime > 0f && index < itemAges.Count; index++)
            {
                itemAges[index] += deltaTime;
            }
        }

        /// <summary>
        /// The slot the dog should walk to: the item that has lain longest, once it has lain at least 15s. -1 while nothing qualifies.
        /// </summary>
        public bool TryGetItemToFetch(out int slotIndex)
        {
            slotIndex = -1;
            if (!IsDogFetchUnlocked)
            {
                return false;
            }

            // Despite its name, this tracks the largest age, so the oldest eligible item wins. For
            // example, ages 10, 20 and 30 pick the slot aged 30. Items under 15 s never count.
            float newest = -1f;
            for (int index = 0; index < items.Count; index++)
            {
                if (itemAges[index] >= 15f && itemAges[index] > newest)
                {
                    newest = itemAges[index];
                    slotIndex = items[index].SlotIndex;
                }
            }

            return slotIndex >= 0;
        }

        private bool TryClaim(int slotIndex, float tipSeconds, bool postThanks, out BigDouble tip)
        {
            tip = BigDouble.Zero;
            int index = IndexOf(slotIndex);
            if (index < 0)
            {
                return false;
            }

            // The item leaves the pile before any payout. The claim still returns true when income
            // is zero or the wallet refuses the tip, and tip stays zero in those cases.
            LostItem item = items[index];
            items.RemoveAt(index);
            itemAges.RemoveAt(index);
            // For example, at 2 per second a tap pays 2 × 90 = 180 and a dog fetch pays 2 × 45 =
            // 90.
            BigDouble payout = customers != null ? customers.GetIncomePerSecond(slotIndex) * new BigDouble(tipSeconds) : BigDouble.Zero;
            if (payout > BigDouble.Zero && wallet != null)
            {
                if (!wallet.Earn(payout, TipWalletSource).Failed)
                {
                    tip = payout;
                }
            }

            if (postThanks)
            {
                // Spoken as the stored owner, whose snapshot is default when no active session was
                // found at departure.
                cafeLog?.PostCustomerLineAs(item.Owner, slotIndex, GetThanksDefinitionId(item.Kind), 0);
            }

            Changed?.Invoke();
            return true;
        }

        /// <summary>
        /// Drops the whole pile.
        /// </summary>
        public void Clear()
        {
            // An empty pile raises no Changed.
            if (items.Count == 0)
            {
                return;
            }

            items.Clear();
            itemAges.Clear();
            Changed?.Invoke();
        }

        public void Dispose()
        {
            for (int index = 0; index < subscriptions.Count; index++)
            {
                subscriptions[index]?.Dispose();
            }

            subscriptions.Clear();
            // Empties the pile without raising Changed.
            items.Clear();
            itemAges.Clear();
        }

        public static string GetThanksDefinitionId(LostItemKind kind)
        {
            switch (kind)
            {
                case LostItemKind.FloppyBox:
                    return "clv2.cafeworld.lost.floppybox";
                case LostItemKind.Pager:
                    return "clv2.cafeworld.lost.pager";
                // Walkman also serves as the fallback for any other kind.
                default:
                    return "clv2.cafeworld.lost.walkman";
            }
        }

        private void OnCustomerDeparting(CustomerDeparting departing)
        {
            // Skipped while locked, for negative slots, once three items lie out, or when the slot
            // already holds one.
            if (!IsUnlocked || departing.SlotIndex < 0 || items.Count >= 3 || HasItemAt(departing.SlotIndex))
            {
                return;
            }

            // About 8 in 100 eligible departures leave an item.
            if (random.Range(0f, 1f) >= 0.08f)
            {
                return;
            }

            int roll = random.Range(0, KindCount);
            CafeLogActiveSessionSnapshot owner = default;
            // The result is ignored. Owner stays default when the log has no active session for
            // the customer.
            cafeLog?.TryGetActiveSession(departing.CustomerId, out owner);
            // The clamp keeps the kind within 0..2 whatever the random source returns.
            items.Add(new LostItem(departing.SlotIndex, (LostItemKind)Math.Max(0, Math.Min(KindCount - 1, roll)), owner));
            itemAges.Add(0f);
            Changed?.Invoke();
        }

        private void OnCustomerSeated(CustomerSeated seated)
        {
            // A new customer at the slot sweeps the item away with no tip and no thanks line.
            int index = IndexOf(seated.SlotIndex);
            if (index < 0)
            {
                return;
            }

            items.RemoveAt(index);
            itemAges.RemoveAt(index);
            Changed?.Invoke();
        }

        private int IndexOf(int slotIndex)
        {
            for (int index = 0; index < items.Count; index++)
            {
                if (items[index].SlotIndex == slotIndex)
                {
                    return index;
                }
            }

            return -1;
        }
    }
}
