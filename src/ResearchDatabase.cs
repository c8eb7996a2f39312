/*
 * Holds the game's research definitions and hands them out as runtime ResearchDefinition objects.
 * When research assets are assigned, GetAll converts each one with the database's default images
 * and caches the results, rebuilding only when the list of referenced assets changes. Otherwise it
 * returns the inline definitions. OnValidate clears the cache and logs warnings for null entries,
 * blank ids and duplicate ids, without changing the data.
 */
#pragma warning disable CS0618
using System;
using System.Collections.Generic;
using UnityEngine;

namespace InternetCafeIdle
{
    [CreateAssetMenu(fileName = "SO_ResearchDatabase", menuName = "Internet Cafe Idle/Research/Research Database", order = 130)]
    public class ResearchDatabase : ScriptableObject
    {
        [SerializeField]
        [Tooltip("Research assets available to the ResearchService.")]
        List<ResearchDefinitionSO> researches = new List<ResearchDefinitionSO>();

        [SerializeField]
        [HideInInspector]
        [Tooltip("Legacy inline research definitions. Used only when no research assets are assigned.")]
        List<ResearchDefinition> researchDefinitions = new List<ResearchDefinition>();

        [SerializeField]
        [Tooltip("Default image shown for research items while no research-specific decoding image is assigned.")]
        Sprite defaultDecodingImage;

        [SerializeField]
        [Tooltip("Default image shown for decoded/completed research items when no research-specific completed image is assigned.")]
        Sprite defaultCompletedImage;

        /// <summary>
        /// These two lists form the cache. cachedResearchAssets mirrors the researches list,
        /// including null entries, so the cache can be compared index by index, while
        /// runtimeDefinitions holds only the converted non-null assets.
        /// </summary>
        readonly List<ResearchDefinition> runtimeDefinitions = new List<ResearchDefinition>();
        readonly List<ResearchDefinitionSO> cachedResearchAssets = new List<ResearchDefinitionSO>();

        public Sprite DefaultDecodingImage => defaultDecodingImage;
        public Sprite DefaultCompletedImage => defaultCompletedImage;

        public IReadOnlyList<ResearchDefinition> GetAll()
        {
            if (researches != null && researches.Count > 0)
            {
                RebuildRuntimeDefinitionsIfNeeded();
                return runtimeDefinitions;
            }

            // Reached only when no assets are assigned. A null inline list becomes an empty array.
            return (IReadOnlyList<ResearchDefinition>)researchDefinitions ?? Array.Empty<ResearchDefinition>();
        }

        public bool TryGetById(string researchId, out ResearchDefinition definition)
        {
            definition = null;
            IReadOnlyList<ResearchDefinition> all = GetAll();
            if (string.IsNullOrWhiteSpace(researchId) || all == null)
            {
                return false;
            }

            // Linear scan with exact string equality. The first match wins if ids are duplicated.
            for (int i = 0; i < all.Count; i++)
            {
                ResearchDefinition candidate = all[i];
                if (candidate != null && candidate.ResearchId == researchId)
                {
                    definition = candidate;
                    return true;
                }
            }

            return false;
        }

        void RebuildRuntimeDefinitionsIfNeeded()
        {
            if (!IsRuntimeDefinitionCacheDirty())
            {
                return;
            }

            runtimeDefinitions.Clear();
            cachedResearchAssets.Clear();
            for (int i = 0; researches != null && i < researches.Count; i++)
            {
                ResearchDefinitionSO asset = researches[i];
                // Null assets are still recorded so that the count and order match researches for
                // the dirty check, but they produce no runtime definition.
                cachedResearchAssets.Add(asset);
                if (asset != null)
                {
                    runtimeDefinitions.Add(asset.ToRuntimeDefinition(defaultDecodingImage, defaultCompletedImage));
                }
            }
        }

        /// <summary>
        /// Dirtiness is judged only by the count, identity and order of the referenced assets, not
        /// by edits to fields inside them. OnValidate clears the cache, so the next GetAll
        /// rebuilds.
        /// </summary>
        bool IsRuntimeDefinitionCacheDirty()
        {
            if (researches == null)
            {
                return runtimeDefinitions.Count > 0 || cachedResearchAssets.Count > 0;
            }

            if (cachedResearchAssets.Count != researches.Count)
            {
                return true;
            }

            for (int i = 0; i < researches.Count; i++)
            {
                if (cachedResearchAssets[i] != researches[i])
                {
                    return true;
                }
            }

            return false;
        }

        void OnValidate()
        {
            runtimeDefinitions.Clear();
            cachedResearchAssets.Clear();
            ValidateResearchIds();
        }

        void ValidateResearchIds()
        {
            // Checks the same source that GetAll would use: converted assets if any are assigned,
            // otherwise the inline list.
            IReadOnlyList<ResearchDefinition> definitions = researches != null && researches.Count > 0
                ? BuildValidationDefinitions()
                : researchDefinitions;

            if (definitions == null)
            {
                return;
            }

            var knownIds = new HashSet<string>();
            for (int i = 0; i < definitions.Count; i++)
            {
                ResearchDefinition definition = definitions[i];
                if (definition == null)
                {
                    Debug.LogWarning($"ResearchDatabase contains a null research entry at index {i}.", this);
                    continue;
                }

                if (string.IsNullOrWhiteSpace(definition.ResearchId))
                {
                    Debug.LogWarning($"ResearchDatabase contains a research with no stable id: {definition.DisplayName}.", this);
                    continue;
                }

                // Duplicates are only logged and stay in the list. Asset conversion passes
                // ResearchId, which falls back to research_unknown, so several blank-id assets can
                // appear here as duplicate ids.
                if (!knownIds.Add(definition.ResearchId))
                {
                    Debug.LogWarning($"ResearchDatabase contains duplicate research id: {definition.ResearchId}.", this);
                }
            }
        }

        IReadOnlyList<ResearchDefinition> BuildValidationDefinitions()
        {
            var definitions = new List<ResearchDefinition>();
            for (int i = 0; researches != null && i < researches.Count; i++)
            {
                if (researches[i] != null)
                {
                    // Builds a fresh, uncached list so that validation does not touch the runtime
                    // cache.
                    definitions.Add(researches[i].ToRuntimeDefinition(defaultDecodingImage, defaultCompletedImage));
                }
            }

            return definitions;
        }
    }
}
