using InternetCafeIdle.Numbers;

namespace InternetCafeIdle
{
    /// <summary>The defrag session at a desk changed.</summary>
    public readonly struct DefragDeskChanged
    {
        public int SlotIndex { get; }
        public DefragDeskChanged(int slotIndex) { SlotIndex = slotIndex; }
    }

    /// <summary>A defrag upgrade was bought.</summary>
    public readonly struct DefragUpgradePurchased
    {
        public DefragUpgradeType Upgrade { get; }
        public int Level { get; }
        public DefragUpgradePurchased(DefragUpgradeType upgrade, int level) { Upgrade = upgrade; Level = level; }
    }

    /// <summary>The drive at a desk was cleaned.</summary>
    public readonly struct DefragDriveCleaned
    {
        public int SlotIndex { get; }
        public DefragDriveCleaned(int slotIndex) { SlotIndex = slotIndex; }
    }

    /// <summary>A found file was recovered together with its bonus megabytes.</summary>
    public readonly struct DefragFileRecovered
    {
        public string FileId { get; }
        public BigDouble BonusMegabytes { get; }
        /// <summary>
        /// A null id is stored as an empty string.
        /// </summary>
        public DefragFileRecovered(string fileId, BigDouble bonusMegabytes) { FileId = fileId ?? string.Empty; BonusMegabytes = bonusMegabytes; }
    }

    /// <summary>The automation state at a desk changed: a pass started, stopped or moved on.</summary>
    public readonly struct DefragAutomationChanged
    {
    }

    /// <summary>Defrag was unlocked through the debug path.</summary>
    public readonly struct DefragUnlockedForDebug
    {
    }

    /// <summary>
    /// The twenty-five found files. Ids run from file_01 to file_25.
    /// </summary>
    public static class DefragFoundFiles
    {
        public const int Count = 25;

        public static string GetId(int index)
        {
            // The index is clamped to 0..24 and shifted by one, then zero-padded. Example: 0 gives
            // file_01, and 24 or any higher index gives file_25.
            return "file_" + (System.Math.Max(0, System.Math.Min(Count - 1, index)) + 1).ToString("00", System.Globalization.CultureInfo.InvariantCulture);
        }

        public static bool IsKnownId(string fileId)
        {
            // Exact, case-sensitive match. Each call rebuilds all 25 ids.
            for (int i = 0; i < Count; i++) if (System.StringComparer.Ordinal.Equals(GetId(i), fileId)) return true;
            return false;
        }

        /// <summary>The localized name of the found file.</summary>
        public static string GetName(string fileId) { return Loc.Get("defrag.found." + fileId + ".name"); }

        /// <summary>The localized line of the found file.</summary>
        public static string GetLine(string fileId) { return Loc.Get("defrag.found." + fileId + ".line"); }
    }

    /// <summary>
    /// A file on the defrag map: its id and the cells it occupies.
    /// </summary>
    public sealed class DefragMapFile
    {
        public int Id { get; internal set; }
        public int[] Cells { get; internal set; }
        public bool IsMoving { get; internal set; }
        public bool IsDone { get; internal set; }
        /// <summary>
        /// A null Cells array counts as size 0.
        /// </summary>
        public int Size { get { return Cells == null ? 0 : Cells.Length; } }
        /// <summary>
        /// Returns 0 both for a file with no cells and for one that starts at cell 0. Check Size to
        /// tell them apart.
        /// </summary>
        public int FirstCell { get { return Cells == null || Cells.Length == 0 ? 0 : Cells[0]; } }
    }
}
