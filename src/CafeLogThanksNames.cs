using System;

namespace InternetCafeIdle
{
    /// <summary>
    /// Bounded, deterministic identities for the Thanks log.
    /// Names are selected only by roster slot. Slots without a name return <c>null</c>.
    /// </summary>
    public static class CafeLogThanksNames
    {
        public const int MaxNameLength = 16;

        /// <summary>Credit display names in deterministic order.</summary>
        private static readonly string[] Names = Array.Empty<string>();

        /// <summary>
        /// Stride for slot→index derivation. Combined with a fixed offset, this spreads consecutive names
        /// across the roster — see <see cref="BuildBySlot"/>.
        /// </summary>
        private const int SlotStride = 5;

        private const int SlotOffset = 2;

        private static string[] namesBySlot;

        /// <summary>
        /// Returns the deterministic name text for a roster slot, or <c>null</c> for empty slots.
        /// Pure function of the roster index — never reads a random source or mutates runtime state.
        /// </summary>
        public static string GetForRosterIndex(int rosterIndex)
        {
            // With no names configured, every slot is empty and the slot table is never built.
            if (Names.Length == 0) return null;
            // Built on first use and cached; later calls reuse the same array.
            string[] bySlot = namesBySlot ?? (namesBySlot = BuildBySlot());
            if (rosterIndex < 0 || rosterIndex >= bySlot.Length) return null;
            return bySlot[rosterIndex];
        }

        /// <summary>
        /// Builds a rosterIndex→name array indexed exactly by slot, so the lookup is a single array read with no
        /// per-call key formatting. At most half the roster capacity is named; each name gets a distinct slot.
        /// </summary>
        private static string[] BuildBySlot()
        {
            // Stride 5 shares no factor with 64, so (slot * 5 + 2) % 64 is distinct for every
            // slot. For example, slots 0, 1 and 2 land on 2, 7 and 12, and slot 13 wraps to 3. At
            // most 32 names are placed.
            int capacity = 64;
            string[] bySlot = new string[capacity];
            for (int nameIndex = 0, slot = 0; nameIndex < Names.Length && slot < capacity / 2; nameIndex++)
            {
                // Null or blank names are skipped without using up a slot, so the next real name
                // takes that slot.
                string name = Names[nameIndex] == null ? string.Empty : Names[nameIndex].Trim();
                if (name.Length == 0) continue;

                // Names longer than 16 characters are cut rather than rejected.
                if (name.Length > MaxNameLength) name = name.Substring(0, MaxNameLength);
                bySlot[(slot * SlotStride + SlotOffset) % capacity] = name;
                slot++;
            }
            return bySlot;
        }
    }
}
