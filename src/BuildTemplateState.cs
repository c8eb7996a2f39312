/*
 * Holds a PC build template as at most one chosen component id per required component type. Each
 * real change is announced through the event dispatcher. SetPart and ClearPart edit the map and
 * publish BuildTemplateChanged only when something changed. Restore replaces the whole map without
 * publishing. GetSelectedParts reads the map back in the order of
 * PcComponentRules.RequiredComponentTypes.
 */
using System;
using System.Collections.Generic;

namespace InternetCafeIdle
{
    public readonly struct BuildTemplatePartSelection
    {
        public PcComponentType ComponentType { get; }
        public string ComponentId { get; }

        public BuildTemplatePartSelection(PcComponentType componentType, string componentId)
        {
            ComponentType = componentType;
            // A null id is stored as empty. A default-constructed struct skips this constructor
            // and keeps a null id, which Restore then ignores.
            ComponentId = componentId ?? string.Empty;
        }
    }

    public sealed class BuildTemplateState
    {
        /// <summary>
        /// Keyed by type, so setting a type again overwrites its earlier id instead of adding a
        /// second entry.
        /// </summary>
        private readonly Dictionary<PcComponentType, string> componentIdsByType = new();
        private readonly RuntimeEventDispatcher events;

        public int Count => componentIdsByType.Count;

        public BuildTemplateState(RuntimeEventDispatcher events)
        {
            this.events = events ?? throw new ArgumentNullException(nameof(events));
        }

        public bool TryGetComponentId(PcComponentType componentType, out string componentId)
        {
            return componentIdsByType.TryGetValue(componentType, out componentId);
        }

        /// <summary>
        /// Builds a new list on each call. Types with no selection are left out, so the count can
        /// be below the number of required types.
        /// </summary>
        public IReadOnlyList<BuildTemplatePartSelection> GetSelectedParts()
        {
            List<BuildTemplatePartSelection> parts = new();
            var requiredTypes = PcComponentRules.RequiredComponentTypes;
            for (int i = 0; i < requiredTypes.Count; i++)
            {
                PcComponentType componentType = requiredTypes[i];
                if (componentIdsByType.TryGetValue(componentType, out string componentId))
                    parts.Add(new BuildTemplatePartSelection(componentType, componentId));
            }

            return parts;
        }

        public bool SetPart(PcComponentType componentType, string componentId)
        {
            if (!PcComponentRules.IsRequiredComponentType(componentType)
                || string.IsNullOrWhiteSpace(componentId))
                return false;

            // Choosing the id already stored (ordinal, case-sensitive match) is a no-op: it
            // returns false and publishes nothing.
            if (componentIdsByType.TryGetValue(componentType, out string existing)
                && string.Equals(existing, componentId, StringComparison.Ordinal))
                return false;

            componentIdsByType[componentType] = componentId;
            events.Publish(new BuildTemplateChanged());
            return true;
        }

        public bool ClearPart(PcComponentType componentType)
        {
            if (!componentIdsByType.Remove(componentType))
                return false;

            events.Publish(new BuildTemplateChanged());
            return true;
        }

        /// <summary>
        /// Clears first, so null input leaves an empty template. Entries with a non-required type
        /// or a blank id are dropped, a later entry for the same type wins, and, unlike SetPart, no
        /// change event is published.
        /// </summary>
        public void Restore(IReadOnlyList<BuildTemplatePartSelection> parts)
        {
            componentIdsByType.Clear();
            if (parts == null)
                return;

            for (int i = 0; i < parts.Count; i++)
            {
                BuildTemplatePartSelection part = parts[i];
                if (PcComponentRules.IsRequiredComponentType(part.ComponentType)
                    && !string.IsNullOrWhiteSpace(part.ComponentId))
                {
                    componentIdsByType[part.ComponentType] = part.ComponentId;
                }
            }
        }
    }
}
