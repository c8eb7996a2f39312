/*
 * Builds the fallback starter PC as one definition for each of ten component types. Each
 * definition gets a fixed id, a localized starter name built from its category name, a fixed
 * quality score and a zero BigDouble value. Every call creates a new list and new definitions.
 */
using UnityEngine;

namespace InternetCafeIdle
{
    public static class RuntimeDefaultPcData
    {
        public static System.Collections.Generic.IReadOnlyList<PcComponentDefinition> CreateStarterComponents()
        {
            System.Collections.Generic.List<PcComponentDefinition> definitions =
                new System.Collections.Generic.List<PcComponentDefinition>();

            // Quality scores run from 10 to 16: processor and system board get 16, the display
            // adapter 14, the monitor 12 and the rest 10.
            definitions.Add(CreateStarterComponent("starter_processor", PcComponentType.Processor, 16d));
            definitions.Add(CreateStarterComponent("starter_system_board", PcComponentType.SystemBoard, 16d));
            definitions.Add(CreateStarterComponent("starter_display_adapter", PcComponentType.DisplayAdapter, 14d));
            definitions.Add(CreateStarterComponent("starter_memory", PcComponentType.Memory, 10d));
            definitions.Add(CreateStarterComponent("starter_disk_drive", PcComponentType.DiskDrive, 10d));
            definitions.Add(CreateStarterComponent("starter_computer_case", PcComponentType.ComputerCase, 10d));
            definitions.Add(CreateStarterComponent("starter_monitor", PcComponentType.Monitor, 12d));
            definitions.Add(CreateStarterComponent("starter_audio_device", PcComponentType.AudioDevice, 10d));
            definitions.Add(CreateStarterComponent("starter_keyboard", PcComponentType.Keyboard, 10d));
            definitions.Add(CreateStarterComponent("starter_mouse", PcComponentType.Mouse, 10d));

            return definitions;
        }

        private static PcComponentDefinition CreateStarterComponent(string id, PcComponentType componentType, double qualityScore)
        {
            return new PcComponentDefinition(
                id,
                Loc.Format("pcstore.component.starter_name", PcComponentCategoryGrouping.GetCategoryDisplayName(componentType)),
                componentType,
                qualityScore,
                Numbers.BigDouble.Zero);
        }
    }
}
