using System;
using System.Collections.Generic;

namespace InternetCafeIdle
{
    /// <summary>
    /// Storage drives the defrag minigame can run on. The defrag numbers come from the drive
    /// installed in the player's PC.
    /// </summary>
    public static class DefragDiskCatalog
    {
        public const int DefaultCapacityGb = 2;

        /// <summary>
        /// Ids match exactly, ordinal and case-sensitive. Values are in GB.
        /// </summary>
        private static readonly Dictionary<string, int> CapacityGbById = new Dictionary<string, int>(StringComparer.Ordinal)
        {
            { "storage_spinor_2gb", 2 },
            { "storage_maxdor_4gb", 4 },
            { "storage_westron_6gb", 6 },
            { "storage_quantix_8gb", 8 },
            { "storage_spinor_10gb", 10 },
            { "storage_maxdor_13gb", 13 },
            { "storage_westron_20gb", 20 },
            { "storage_quantix_30gb", 30 },
            { "storage_spinor_40gb", 40 },
            { "storage_maxdor_60gb", 60 },
            { "storage_westron_75gb", 75 },
            { "storage_quantix_100gb", 100 },
            { "storage_spinor_120gb", 120 },
            { "storage_maxdor_160gb", 160 },
            { "storage_westron_200gb_es", 200 },
        };

        /// <summary>Advertised capacity of a DiskDrive component; 2 GB for anything unknown.</summary>
        public static int GetCapacityGb(string diskComponentId)
        {
            // Null, empty and unknown ids all give DefaultCapacityGb.
            return !string.IsNullOrEmpty(diskComponentId) && CapacityGbById.TryGetValue(diskComponentId, out int capacityGb)
                ? capacityGb
                : DefaultCapacityGb;
        }

        /// <summary>Capacity of the storage drive the given PC runs on.</summary>
        public static int GetCapacityGb(PcRuntime pc)
        {
            // The first DiskDrive component wins. A null PC, or one without a disk drive, gets
            // DefaultCapacityGb.
            IReadOnlyList<PcComponentDefinition> components = pc != null ? pc.Components : null;
            for (int i = 0; components != null && i < components.Count; i++)
            {
                PcComponentDefinition component = components[i];
                if (component != null && component.ComponentType == PcComponentType.DiskDrive)
                {
                    return GetCapacityGb(component.Id);
                }
            }
            return DefaultCapacityGb;
        }
    }
}
