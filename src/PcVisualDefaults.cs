/*
 * Asset of fallback and per-class sprites for PC slots, the class colour palette, and the animated
 * sprite strips. PcOverallVisualLevelClassifier turns overall PC quality into a visual class. That
 * class then picks a palette colour or a Dashboard icon pair, and each icon getter falls back step
 * by step to the default PC icon. Each time the asset is enabled, it passes its strips and
 * playback rate to SpriteStripAnimator.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace InternetCafeIdle
{
    [CreateAssetMenu(fileName = "PcVisualDefaults", menuName = "Internet Cafe Idle/PC Visual Defaults")]
    public sealed class PcVisualDefaults : ScriptableObject
    {
        [SerializeField]
        [Tooltip("Icon used for an available slot with no PC installed.")]
        private Sprite emptySlotIcon;

        [SerializeField]
        [Tooltip("Fallback icon used when a PC has no class-specific icon assigned.")]
        private Sprite defaultPcIcon;

        [SerializeField]
        [Tooltip("Optional fallback icon for network cards.")]
        private Sprite defaultNetworkIcon;

        [SerializeField]
        [Tooltip("Optional class color palette used to tint PC parts class triangles by component quality.")]
        private PcComponentClassPalette classPalette;

        [SerializeField]
        [Tooltip("Class-based Dashboard PC grid icons. Default is idle/no customer; occupied is shown while a customer uses the PC.")]
        private List<PcClassIconEntry> pcClassIcons = new List<PcClassIconEntry>();

        [SerializeField]
        [Tooltip("Sprite strips that animate wherever their first frame is shown (part icons, Dashboard PC icons, CafeWorld PC bodies). Filled by Tools/Internet Cafe Idle/Content/Wire Level 11-15 Art.")]
        private List<SpriteStrip> animatedSpriteStrips = new List<SpriteStrip>();

        [SerializeField]
        [Min(0.1f)]
        [Tooltip("Playback speed of every animated sprite strip. 4 reads as a slow shimmer (one six-frame loop every 1.5 s) and matches the CafeWorld screen playback. All strips share one clock, so every level 15 sprite shimmers in step.")]
        private float spriteStripFramesPerSecond = 4f;

        public Sprite EmptySlotIcon
        {
            get { return emptySlotIcon; }
        }

        public Sprite DefaultPcIcon
        {
            get { return defaultPcIcon; }
        }

        public Sprite DefaultNetworkIcon
        {
            get { return defaultNetworkIcon; }
        }

        public PcComponentClassPalette ClassPalette
        {
            get { return classPalette; }
        }

        public IReadOnlyList<PcClassIconEntry> PcClassIcons
        {
            get { return pcClassIcons; }
        }

        public IReadOnlyList<SpriteStrip> AnimatedSpriteStrips
        {
            get { return animatedSpriteStrips; }
        }

        private void OnEnable()
        {
            // Passes the rate exactly as stored; the getters in this class don't clamp it.
            SpriteStripAnimator.RegisterStrips(animatedSpriteStrips, spriteStripFramesPerSecond);
        }

        /// <summary>
        /// The quality-based overloads below all resolve their class through here.
        /// </summary>
        public PcComponentClass ResolvePcVisualClass(int overallQuality)
        {
            return PcOverallVisualLevelClassifier.ResolveClass(overallQuality);
        }

        public bool TryGetPcVisualColor(int overallQuality, out Color color)
        {
            return TryGetPcClassColor(ResolvePcVisualClass(overallQuality), out color);
        }

        /// <summary>
        /// Returns white and false when there is no palette or the palette has no entry for the
        /// class.
        /// </summary>
        public bool TryGetPcClassColor(PcComponentClass classId, out Color color)
        {
            if (classPalette != null && classPalette.TryGetColor(classId, out color))
            {
                return true;
            }

            color = Color.white;
            return false;
        }

        /// <summary>
        /// An empty slot shows emptySlotIcon. An installed PC uses the caller's runtime icon if one
        /// is given, otherwise the default PC icon.
        /// </summary>
        public Sprite GetPcSlotIcon(bool hasPc, bool isComplete, Sprite runtimeIcon = null)
        {
            if (!hasPc)
            {
                return emptySlotIcon;
            }

            return runtimeIcon != null ? runtimeIcon : defaultPcIcon;
        }

        public Sprite GetDashboardPcSlotIcon(bool hasPc, int overallQuality, bool hasActiveCustomer)
        {
            return GetDashboardPcSlotIconForClass(hasPc, ResolvePcVisualClass(overallQuality), hasActiveCustomer);
        }

        /// <summary>
        /// Fallback order: no PC gives the empty-slot icon, and a class with no entry gives the
        /// default PC icon. Otherwise the idle icon is the class icon or the global default, and an
        /// active customer sees the occupied icon if it is set, else that idle icon. E.g. a class
        /// that has only an occupied icon, shown with no customer, displays the global default.
        /// </summary>
        public Sprite GetDashboardPcSlotIconForClass(bool hasPc, PcComponentClass visualClass, bool hasActiveCustomer)
        {
            if (!hasPc)
            {
                return emptySlotIcon;
            }

            PcClassIconEntry entry = FindClassIconEntry(visualClass);
            if (entry == null)
            {
                return defaultPcIcon;
            }

            Sprite idleIcon = entry.DefaultPcIcon != null ? entry.DefaultPcIcon : defaultPcIcon;
            if (!hasActiveCustomer)
            {
                return idleIcon;
            }

            return entry.OccupiedPcIcon != null ? entry.OccupiedPcIcon : idleIcon;
        }

        public Sprite GetClassDefaultPcIcon(int overallQuality, Sprite fallbackIcon = null)
        {
            return GetClassDefaultPcIconForClass(ResolvePcVisualClass(overallQuality), fallbackIcon);
        }

        /// <summary>
        /// This path has no occupied variant. When the class has no default icon, the caller's
        /// fallback takes precedence over the global default.
        /// </summary>
        public Sprite GetClassDefaultPcIconForClass(PcComponentClass visualClass, Sprite fallbackIcon = null)
        {
            PcClassIconEntry entry = FindClassIconEntry(visualClass);
            if (entry != null && entry.DefaultPcIcon != null)
            {
                return entry.DefaultPcIcon;
            }

            return fallbackIcon != null ? fallbackIcon : defaultPcIcon;
        }

        /// <summary>
        /// Linear scan that returns the first entry with the class id; later duplicates are
        /// ignored.
        /// </summary>
        private PcClassIconEntry FindClassIconEntry(PcComponentClass classId)
        {
            if (pcClassIcons == null)
            {
                return null;
            }

            for (int i = 0; i < pcClassIcons.Count; i++)
            {
                PcClassIconEntry entry = pcClassIcons[i];
                if (entry != null && entry.ClassId == classId)
                {
                    return entry;
                }
            }

            return null;
        }
    }

    [Serializable]
    public sealed class PcClassIconEntry
    {
        [SerializeField]
        [Tooltip("PC class represented by this Dashboard grid icon pair.")]
        private PcComponentClass classId;

        [SerializeField]
        [Tooltip("Icon shown for this class when the PC has no active customer.")]
        private Sprite defaultPcIcon;

        [SerializeField]
        [Tooltip("Icon shown for this class while a customer is using the PC.")]
        private Sprite occupiedPcIcon;

        public PcClassIconEntry()
        {
        }

        /// <summary>
        /// The icons stay null until they are set in the inspector, so until then the getters above
        /// fall back to the global default.
        /// </summary>
        public PcClassIconEntry(PcComponentClass classId)
        {
            this.classId = classId;
        }

        public PcComponentClass ClassId
        {
            get { return classId; }
        }

        public Sprite DefaultPcIcon
        {
            get { return defaultPcIcon; }
        }

        public Sprite OccupiedPcIcon
        {
            get { return occupiedPcIcon; }
        }
    }

    /// <summary>
    /// Class wrapper holding one frame array, because Unity can't serialize a list of arrays
    /// directly.
    /// </summary>
    [Serializable]
    public sealed class SpriteStrip
    {
        [SerializeField]
        [Tooltip("Frames in playback order. Frame zero is the sprite assigned to icons and visual sets; the others are only shown by the strip animator.")]
        private Sprite[] frames = new Sprite[0];

        public IReadOnlyList<Sprite> Frames
        {
            // Returns the backing array as a read-only view, so callers share it rather than
            // getting a copy.
            get { return frames; }
        }
    }
}
