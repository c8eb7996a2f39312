/*
 * Editor-authored list of network connections in which a connection's tier is its position in the
 * list, plus an optional starting network. Lookups by id scan linearly and return the first match,
 * while lookups by tier index straight into the list. OnValidate only logs warnings about null
 * entries, missing or duplicate ids, and a starting network outside the list; it never changes
 * data.
 */
using System.Collections.Generic;
using UnityEngine;

namespace InternetCafeIdle
{
    [CreateAssetMenu(fileName = "SO_NetworkConnectionCatalog", menuName = "Internet Cafe Idle/Networks/Connection Catalog", order = 121)]
    public sealed class NetworkConnectionCatalog : ScriptableObject
    {
        [SerializeField,
         Tooltip("Optional starting network for new games. Leave empty to use the existing fallback capacity.")]
        private NetworkConnectionDefinition startingNetwork;

        [SerializeField,
         Tooltip("Network connections available to runtime systems and future network UI.")]
        private List<NetworkConnectionDefinition> connections = new List<NetworkConnectionDefinition>();

        /// <summary>
        /// Exposes the serialized list itself as an IReadOnlyList, null entries included.
        /// </summary>
        public IReadOnlyList<NetworkConnectionDefinition> GetAll() => connections;

        public NetworkConnectionDefinition GetStartingNetwork() => startingNetwork;

        /// <summary>
        /// Blank ids are rejected before scanning. With duplicate ids the earliest entry wins, and
        /// ValidateCatalog warns about the later ones.
        /// </summary>
        public bool TryGetById(string id, out NetworkConnectionDefinition definition)
        {
            definition = null;
            if (string.IsNullOrWhiteSpace(id) || connections == null)
            {
                return false;
            }

            for (int i = 0; i < connections.Count; i++)
            {
                NetworkConnectionDefinition candidate = connections[i];
                if (candidate != null && candidate.Id == id)
                {
                    definition = candidate;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Tier is the list index, so reordering the asset changes every tier. An out-of-range tier
        /// and a null slot both return false.
        /// </summary>
        public bool TryGetByTier(int tier, out NetworkConnectionDefinition definition)
        {
            definition = null;
            if (connections == null || tier < 0 || tier >= connections.Count)
            {
                return false;
            }

            definition = connections[tier];
            return definition != null;
        }

        /// <summary>
        /// Inverse of TryGetByTier for the first entry with this id. tier stays -1 when nothing
        /// matches.
        /// </summary>
        public bool TryGetTierById(string id, out int tier)
        {
            tier = -1;
            if (string.IsNullOrWhiteSpace(id) || connections == null)
            {
                return false;
            }

            for (int i = 0; i < connections.Count; i++)
            {
                if (connections[i] != null && connections[i].Id == id)
                {
                    tier = i;
                    return true;
                }
            }

            return false;
        }

        private void OnValidate()
        {
            ValidateCatalog();
        }

        private void ValidateCatalog()
        {
            if (connections == null)
            {
                return;
            }

            var seenIds = new HashSet<string>();
            for (int i = 0; i < connections.Count; i++)
            {
                NetworkConnectionDefinition definition = connections[i];
                if (definition == null)
                {
                    Debug.LogWarning($"NetworkConnectionCatalog contains a null connection entry at index {i}.", this);
                    continue;
                }

                if (string.IsNullOrWhiteSpace(definition.Id))
                {
                    Debug.LogWarning($"NetworkConnectionCatalog contains a connection with no stable id: {definition.name}", definition);
                    continue;
                }

                if (!seenIds.Add(definition.Id))
                {
                    Debug.LogWarning($"NetworkConnectionCatalog contains duplicate network id: {definition.Id}", this);
                }
            }

            // A starting network missing from the list has no tier, so TryGetTierById would fail
            // for it.
            if (startingNetwork != null && !connections.Contains(startingNetwork))
            {
                Debug.LogWarning($"NetworkConnectionCatalog starting network is not included in the connections list: {startingNetwork.name}", this);
            }
        }
    }
}
