/*
 * Defines the ten component types a PC must have, and the rule that Cooling is not a gameplay
 * component type. RequiredComponentCount and RequiredComponentTypes expose the same array, which
 * BuildPcQuote and the visual classifier read.
 */
using System.Collections.Generic;

namespace InternetCafeIdle
{
    public static class PcComponentRules
    {
        private const int RemovedCoolingComponentValue = 6;

        private static readonly PcComponentType[] RequiredTypes =
        {
            PcComponentType.Processor,
            PcComponentType.SystemBoard,
            PcComponentType.DisplayAdapter,
            PcComponentType.Memory,
            PcComponentType.DiskDrive,
            PcComponentType.ComputerCase,
            PcComponentType.Monitor,
            PcComponentType.AudioDevice,
            PcComponentType.Keyboard,
            PcComponentType.Mouse
        };

        public static int RequiredComponentCount => RequiredTypes.Length;
        public static IReadOnlyList<PcComponentType> RequiredComponentTypes => RequiredTypes;

        public static bool IsGameplayComponentType(PcComponentType componentType)
        {
            return componentType != PcComponentType.Cooling;
        }

        /// <summary>
        /// Linear scan of the ten required types; Cooling is not among them, so the result for
        /// Cooling is false.
        /// </summary>
        public static bool IsRequiredComponentType(PcComponentType componentType)
        {
            for (int i = 0; i < RequiredTypes.Length; i++)
            {
                if (RequiredTypes[i] == componentType)
                    return true;
            }

            return false;
        }
    }
}
