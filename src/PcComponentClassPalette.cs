/*
 * Asset mapping component quality to a quality class and its colour, together with the entry type
 * for each class. Lookup by quality scans every entry and keeps the highest threshold reached, so
 * entries need not be sorted. Lookup by class id takes the first entry with that id. Colour
 * lookups return white and false when nothing matches.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace InternetCafeIdle
{
    [CreateAssetMenu(fileName = "SO_PcComponentClassPalette", menuName = "Internet Cafe Idle/PC Components/Class Palette", order = 101)]
    public sealed class PcComponentClassPalette : ScriptableObject
    {
        [SerializeField]
        [Tooltip("Quality class entries. A component's class is the highest entry whose Min Quality threshold its quality reaches.")]
        private List<PcComponentClassEntry> classes = new List<PcComponentClassEntry>();

        public IReadOnlyList<PcComponentClassEntry> Classes
        {
            get { return classes; }
        }

        public bool TryGetEntry(int quality, out PcComponentClassEntry result)
        {
            result = null;
            // Negative quality is treated as zero, so only entries with a threshold of 0 can match
            // it.
            int normalizedQuality = Mathf.Max(0, quality);
            for (int i = 0; i < classes.Count; i++)
            {
                PcComponentClassEntry entry = classes[i];
                // Entries whose threshold is above the quality are skipped. E.g. with thresholds
                // 0, 40 and 80 and quality 55, the 0 and 40 entries qualify and 40 wins.
                if (entry == null || normalizedQuality < entry.MinQuality)
                {
                    continue;
                }

                // Because of >=, when thresholds are equal the later entry in the list wins.
                if (result == null || entry.MinQuality >= result.MinQuality)
                {
                    result = entry;
                }
            }

            return result != null;
        }

        public bool TryGetColor(int quality, out Color color)
        {
            PcComponentClassEntry entry;
            if (TryGetEntry(quality, out entry))
            {
                color = entry.Color;
                return true;
            }

            color = Color.white;
            return false;
        }

        public bool TryGetClassEntry(PcComponentClass classId, out PcComponentClassEntry result)
        {
            // Unlike the quality lookup, this takes the first entry with the class id, so
            // duplicates resolve to the earliest one.
            for (int i = 0; classes != null && i < classes.Count; i++)
            {
                if (classes[i] != null && classes[i].ClassId == classId)
                {
                    result = classes[i];
                    return true;
                }
            }

            result = null;
            return false;
        }

        /// <summary>
        /// Uses the same first-match rule as TryGetClassEntry.
        /// </summary>
        public bool TryGetColor(PcComponentClass classId, out Color color)
        {
            if (classes != null)
            {
                for (int i = 0; i < classes.Count; i++)
                {
                    PcComponentClassEntry entry = classes[i];
                    if (entry != null && entry.ClassId == classId)
                    {
                        color = entry.Color;
                        return true;
                    }
                }
            }

            color = Color.white;
            return false;
        }
    }

    [Serializable]
    public sealed class PcComponentClassEntry
    {
        [SerializeField]
        [Tooltip("Quality class tier this entry represents.")]
        private PcComponentClass classId;

        [SerializeField]
        [Min(0)]
        [Tooltip("Minimum component quality (inclusive) for this class. The highest qualifying entry wins. Levels 11-15 go above 100.")]
        private int minQuality;

        [SerializeField]
        [Tooltip("Class triangle color shown on PC parts cards for components in this class.")]
        private Color color = Color.white;

        [SerializeField]
        [Tooltip("Optional stepped colour cycle for the class triangle: one colour per frame of the level 15 shimmer, at the same rate and frame. Empty = the static Color above.")]
        private Color[] cycleColors = Array.Empty<Color>();

        public PcComponentClassEntry()
        {
        }

        public PcComponentClassEntry(PcComponentClass classId, int minQuality, Color color)
        {
            this.classId = classId;
            this.minQuality = minQuality;
            this.color = color;
        }

        public PcComponentClass ClassId
        {
            get { return classId; }
        }

        public int MinQuality
        {
            // Negative thresholds read as zero, which matches how TryGetEntry clamps quality.
            get { return Mathf.Max(0, minQuality); }
        }

        public Color Color
        {
            get { return color; }
        }

        public IReadOnlyList<Color> CycleColors
        {
            // A null array reads as empty.
            get { return cycleColors ?? Array.Empty<Color>(); }
        }
    }
}
