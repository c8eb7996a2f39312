/*
 * Sorts gameplay component types into four Buy PC tabs and supplies their localized category
 * labels. GetCategories and GetGroup are inverse views of the same grouping and must be edited
 * together. Both fall back to the core parts group for anything they don't match, so a new
 * component type lands there until it is added explicitly.
 */
using System.Collections.Generic;

namespace InternetCafeIdle
{
    /// <summary>
    /// Groups gameplay PC component categories for the Buy PC UI tabs.
    /// </summary>
    public static class PcComponentCategoryGrouping
    {
        /// <summary>
        /// The order within each array is the order GetCategories returns for that tab.
        /// </summary>
        private static readonly PcComponentType[] CorePartTypes =
        {
            PcComponentType.Processor,
            PcComponentType.SystemBoard,
            PcComponentType.Memory,
            PcComponentType.DiskDrive
        };

        private static readonly PcComponentType[] GraphicTypes =
        {
            PcComponentType.DisplayAdapter,
            PcComponentType.Monitor
        };

        private static readonly PcComponentType[] PeripheralTypes =
        {
            PcComponentType.Keyboard,
            PcComponentType.Mouse,
            PcComponentType.AudioDevice
        };

        private static readonly PcComponentType[] ChassisTypes =
        {
            PcComponentType.ComputerCase
        };

        /// <summary>
        /// Returns the shared static arrays, not copies. Any group value other than Graphics,
        /// Peripherals or Chassis, including CoreParts, yields the core part types.
        /// </summary>
        public static IReadOnlyList<PcComponentType> GetCategories(PcComponentCategoryGroup group)
        {
            switch (group)
            {
                case PcComponentCategoryGroup.Graphics:
                    return GraphicTypes;
                case PcComponentCategoryGroup.Peripherals:
                    return PeripheralTypes;
                case PcComponentCategoryGroup.Chassis:
                    return ChassisTypes;
                default:
                    return CorePartTypes;
            }
        }

        /// <summary>
        /// Processor, SystemBoard, Memory and DiskDrive reach CoreParts through the default branch,
        /// as does any type not listed.
        /// </summary>
        public static PcComponentCategoryGroup GetGroup(PcComponentType componentType)
        {
            switch (componentType)
            {
                case PcComponentType.DisplayAdapter:
                case PcComponentType.Monitor:
                    return PcComponentCategoryGroup.Graphics;
                case PcComponentType.AudioDevice:
                case PcComponentType.Keyboard:
                case PcComponentType.Mouse:
                    return PcComponentCategoryGroup.Peripherals;
                case PcComponentType.ComputerCase:
                    return PcComponentCategoryGroup.Chassis;
                default:
                    return PcComponentCategoryGroup.CoreParts;
            }
        }

        /// <summary>
        /// Each type maps to its own localization key; unknown types get the generic not-available
        /// text.
        /// </summary>
        public static string GetCategoryDisplayName(PcComponentType componentType)
        {
            switch (componentType)
            {
                case PcComponentType.Processor:
                    return Loc.Get("pcstore.category.processor");
                case PcComponentType.SystemBoard:
                    return Loc.Get("pcstore.category.system_board");
                case PcComponentType.DisplayAdapter:
                    return Loc.Get("pcstore.category.display_adapter");
                case PcComponentType.Memory:
                    return Loc.Get("pcstore.category.memory");
                case PcComponentType.DiskDrive:
                    return Loc.Get("pcstore.category.disk_drive");
                case PcComponentType.ComputerCase:
                    return Loc.Get("pcstore.category.computer_case");
                case PcComponentType.Monitor:
                    return Loc.Get("pcstore.category.monitor");
                case PcComponentType.AudioDevice:
                    return Loc.Get("pcstore.category.audio_device");
                case PcComponentType.Keyboard:
                    return Loc.Get("pcstore.category.keyboard");
                case PcComponentType.Mouse:
                    return Loc.Get("pcstore.category.mouse");
                default:
                    return Loc.Get("common.na");
            }
        }
    }
}
