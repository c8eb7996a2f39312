/*
 * Designer-edited description of one network connection: a stable id, localized name and gateway
 * text, an icon, capacity, ping, line quality and three hidden multipliers. The text properties
 * build a localization key from the id and pass the serialized text as the fallback. OnValidate
 * clamps numeric fields back into range and warns about id and name problems.
 */
using UnityEngine;

namespace InternetCafeIdle
{
    [CreateAssetMenu(fileName = "SO_NetworkConnectionDefinition", menuName = "Internet Cafe Idle/Networks/Connection Definition", order = 120)]
    public sealed class NetworkConnectionDefinition : ScriptableObject
    {
        [SerializeField,
         Tooltip("Stable network id used by catalogs and future save/runtime lookups. Do not rename after release.")]
        private string id;

        [SerializeField,
         Tooltip("Player-facing connection name.")]
        private string displayName;

        [SerializeField,
         Tooltip("Player-facing gateway or device subtitle.")]
        private string gatewayName;

        [SerializeField,
         Tooltip("Optional icon shown by network UI.")]
        private Sprite icon;

        [SerializeField, Min(1),
         Tooltip("Maximum number of PC slots this connection can support.")]
        private int networkCapacity = 1;

        [SerializeField, Min(1),
         Tooltip("Median ping in milliseconds.")]
        private int medianPingMs = 180;

        [SerializeField, Range(0, 100),
         Tooltip("Line quality percentage from 0 to 100.")]
        private int lineQualityPercent = 68;

        /// <summary>
        /// Hidden in the inspector but still serialized, so values stored on existing assets
        /// persist and are exposed through the multiplier properties. OnValidate keeps them
        /// non-negative.
        /// </summary>
        [SerializeField, HideInInspector]
        private float customerIntervalMultiplier = 1f;

        [SerializeField, HideInInspector]
        private float sessionDurationMultiplier = 1f;

        [SerializeField, HideInInspector]
        private float customerIncomeMultiplier = 1f;

        public string Id => id;
        public string DisplayName => GetLocalizedContent("name", displayName);
        public string GatewayName => GetLocalizedContent("gateway", gatewayName);
        public Sprite Icon => icon;
        public int NetworkCapacity => networkCapacity;
        public int MedianPingMs => medianPingMs;
        public int LineQualityPercent => lineQualityPercent;
        public float CustomerIntervalMultiplier => customerIntervalMultiplier;
        public float SessionDurationMultiplier => sessionDurationMultiplier;
        public float CustomerIncomeMultiplier => customerIncomeMultiplier;

        /// <summary>
        /// With id "fiber" and field "name", the key is so.network.fiber.name. A blank id skips the
        /// lookup and returns the serialized text directly.
        /// </summary>
        private string GetLocalizedContent(string fieldName, string fallback)
        {
            if (string.IsNullOrWhiteSpace(id))
            {
                return fallback;
            }

            return Loc.GetContent($"so.network.{id}.{fieldName}", fallback);
        }

        private void OnValidate()
        {
            // These clamps mirror the Min and Range attributes, which only constrain inspector
            // edits, so values set by other means are pulled back into range here too.
            networkCapacity = Mathf.Max(1, networkCapacity);
            medianPingMs = Mathf.Max(1, medianPingMs);
            lineQualityPercent = Mathf.Clamp(lineQualityPercent, 0, 100);
            customerIntervalMultiplier = Mathf.Max(0f, customerIntervalMultiplier);
            sessionDurationMultiplier = Mathf.Max(0f, sessionDurationMultiplier);
            customerIncomeMultiplier = Mathf.Max(0f, customerIncomeMultiplier);

            // Ids feed localization keys and catalog lookups, so blank ids, surrounding whitespace
            // and inner spaces are flagged. The check only warns and never rewrites the id.
            if (string.IsNullOrWhiteSpace(id))
            {
                Debug.LogWarning("NetworkConnectionDefinition has no stable id.", this);
            }
            else if (id.Trim() != id || id.IndexOf(' ') >= 0)
            {
                Debug.LogWarning($"NetworkConnectionDefinition id should be stable, trimmed, and contain no spaces: {id}", this);
            }

            if (string.IsNullOrWhiteSpace(displayName))
            {
                Debug.LogWarning($"NetworkConnectionDefinition has no display name: {name}", this);
            }
        }
    }
}
