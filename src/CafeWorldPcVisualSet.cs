using System;
using System.Collections.Generic;
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// Designer-owned PC body art for CafeWorld slots plus reusable screen and mouse frame collections.
    /// Screens are grouped by size (Small, Medium and Large), each with a normal and a rare
    /// naughty category.
    /// </summary>
    [CreateAssetMenu(fileName = "SO_CafeWorldPcVisualSet", menuName = "Internet Cafe Idle/Cafe World/PC Visual Set", order = 102)]
    public sealed class CafeWorldPcVisualSet : ScriptableObject
    {
        [SerializeField]
        [Tooltip("Fallback prefab spawned when a CafeWorld slot has a PC and no class-specific prefab is configured.")]
        private GameObject defaultPcPrefab;

        [SerializeField]
        [Tooltip("When no class-specific sprite is assigned, apply the Dashboard PC class sprite to the spawned prefab's SpriteRenderer.")]
        private bool applyDashboardSpriteWhenNoOverride = true;

        [SerializeField]
        [Tooltip("Optional class-specific prefabs/sprites for CafeWorld PCs.")]
        private List<CafeWorldPcClassVisual> classVisuals = new List<CafeWorldPcClassVisual>();

        [Header("Mouse Playback")]
        [SerializeField]
        [Min(0.1f)]
        [Tooltip("Playback speed for the separate CafeWorld mouse animation (four frames, six for level 15).")]
        private float mouseFramesPerSecond = 6f;

        [SerializeField]
        [Tooltip("Random duration range, in seconds, for each mouse movement burst while a customer is seated.")]
        private Vector2 mouseMovingDurationSeconds = new Vector2(2f, 5f);

        [SerializeField]
        [Tooltip("Random duration range, in seconds, for the resting first mouse frame between movement bursts.")]
        private Vector2 mouseRestDurationSeconds = new Vector2(0.5f, 2f);

        [Header("Normal Screen Defaults")]
        [SerializeField]
        [Tooltip("Normal-size screens selected for CafeWorld PCs in the common category.")]
        private List<CafeWorldPcScreenDefinition> normalScreens = new List<CafeWorldPcScreenDefinition>();

        [SerializeField]
        [Tooltip("Rare normal-size screens selected after the naughty category roll succeeds.")]
        private List<CafeWorldPcScreenDefinition> naughtyScreens = new List<CafeWorldPcScreenDefinition>();

        /// <summary>
        /// Read only for the Small size. Medium and Large use the sprite of their own screen set.
        /// </summary>
        [SerializeField]
        [Tooltip("Opaque normal-size screen sprite tinted fully black while a CafeWorld PC is waiting or its customer is departing.")]
        private Sprite blackScreenSprite;

        [Header("Big Screen Defaults")]
        [SerializeField]
        [Tooltip("Frame collections used only when the selected CafeWorld PC renderer is the big screen.")]
        private CafeWorldPcScreenSet bigScreens = new CafeWorldPcScreenSet();

        [Header("Large Screen Defaults")]
        [SerializeField]
        [Tooltip("13x8 px frame collections used by PC levels 11-15 (DualCpu and above). While it has no valid screen, those PCs use the big screen collections.")]
        private CafeWorldPcScreenSet largeScreens = new CafeWorldPcScreenSet();

        /// <summary>
        /// The getter floors this at 1, so conversions never divide by zero. At 24, a 12-pixel
        /// offset becomes 0.5 local units.
        /// </summary>
        [SerializeField]
        [Min(1f)]
        [Tooltip("Pixels per unit of the CafeWorld PC body art. Converts each class's screen offset and glass size from body pixels to local units.")]
        private float screenPixelsPerUnit = 24f;

        /// <summary>
        /// Range and Min only constrain Inspector edits. The getters clamp again so values set from
        /// script or older assets stay within 0..100 or above their floor.
        /// </summary>
        [Header("Screen Playback")]
        [SerializeField]
        [Range(0f, 100f)]
        [Tooltip("Percent chance that a seated customer receives an animated screen. A failed roll leaves the Screen object inactive so the monitor's blue display remains visible.")]
        private float animatedScreenChancePercent = 50f;

        [SerializeField]
        [Range(0f, 100f)]
        [Tooltip("Percent chance that a seated animated screen selects the naughty category.")]
        private float naughtyScreenChancePercent = 1f;

        [SerializeField]
        [Range(0f, 100f)]
        [Tooltip("Percent chance that a seated animated screen plays a Licence-tagged screen when at least one tagged screen in the rolled category is owned and supported by that PC. Otherwise a generic (untagged) screen is picked. A category whose only eligible screens are Licence-tagged ignores this chance and always plays one of them.")]
        private float licenceScreenChancePercent = 60f;

        [SerializeField]
        [Min(0.1f)]
        [Tooltip("Shared playback speed for CafeWorld screens that contain more than one valid frame.")]
        private float screenFramesPerSecond = 4f;

        /// <summary>
        /// Prefab used when a CafeWorld slot needs a PC visual but no matching class is available.
        /// </summary>
        public GameObject DefaultPcPrefab => defaultPcPrefab;

        /// <summary>
        /// True when matching Dashboard sprites should be applied to prefab SpriteRenderers.
        /// </summary>
        public bool ApplyDashboardSpriteWhenNoOverride => applyDashboardSpriteWhenNoOverride;

        /// <summary>
        /// Per-class visual entries.
        /// </summary>
        public IReadOnlyList<CafeWorldPcClassVisual> ClassVisuals => classVisuals;

        /// <summary>
        /// Returns the screen frame collection family for a PC class.
        /// </summary>
        public static CafeWorldPcScreenSize GetScreenSizeForClass(PcComponentClass classId)
        {
            // This compares enum ordinals, so it depends on declaration order. DualCpu and every
            // later class is Large, Premium up to DualCpu is Medium, and anything before Premium is Small.
            if ((int)classId >= (int)PcComponentClass.DualCpu)
            {
                return CafeWorldPcScreenSize.Large;
            }

            return (int)classId >= (int)PcComponentClass.Premium
                ? CafeWorldPcScreenSize.Medium
                : CafeWorldPcScreenSize.Small;
        }

        /// <summary>
        /// Native resolution of each frame family's whole forward screen in source sprite pixels.
        /// </summary>
        public static Vector2Int GetScreenFramePixelSize(CafeWorldPcScreenSize size)
        {
            // Small and any value not listed map to 10x5.
            return size switch
            {
                CafeWorldPcScreenSize.Medium => new Vector2Int(10, 7),
                CafeWorldPcScreenSize.Large => new Vector2Int(13, 8),
                _ => new Vector2Int(10, 5)
            };
        }

        /// <summary>
        /// Returns the screen size used for a PC class. Large classes fall back to the Medium
        /// collections while the large collections contain no valid screen.
        /// </summary>
        public CafeWorldPcScreenSize ResolveScreenSize(PcComponentClass classId)
        {
            CafeWorldPcScreenSize requestedSize = GetScreenSizeForClass(classId);
            // Large falls back only when both large pools lack a valid screen. One valid naughty
            // screen keeps Large even with an empty normal pool.
            if (requestedSize == CafeWorldPcScreenSize.Large
                && !ContainsValidScreen(GetNormalScreenPool(requestedSize))
                && !ContainsValidScreen(GetNaughtyScreenPool(requestedSize)))
            {
                // Medium reads bigScreens, so these PCs use the big collections.
                return CafeWorldPcScreenSize.Medium;
            }

            return requestedSize;
        }

        /// <summary>
        /// Finds the first visual entry configured for a PC class.
        /// </summary>
        public bool TryGetVisual(PcComponentClass classId, out CafeWorldPcClassVisual visual)
        {
            visual = null;
            // The first entry matching the class wins, and later duplicates are ignored. Null
            // entries are skipped.
            if (classVisuals == null)
            {
                return false;
            }

            for (int i = 0; i < classVisuals.Count; i++)
            {
                CafeWorldPcClassVisual candidate = classVisuals[i];
                if (candidate != null && candidate.ClassId == classId)
                {
                    visual = candidate;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the Front or Back mouse frame set for a PC class. The first valid sprite
        /// is the resting image.
        /// </summary>
        public bool TryGetMouseFrames(PcComponentClass classId, bool useBackLayout, out CafeWorldMouseFrameSet frameSet)
        {
            frameSet = null;
            if (!TryGetVisual(classId, out CafeWorldPcClassVisual visual) || visual == null)
            {
                return false;
            }

            frameSet = visual.GetMouseFrames(useBackLayout);
            // An existing set with no non-null frame still returns false, so callers never animate
            // an empty mouse.
            return frameSet != null && frameSet.ValidFrameCount > 0;
        }

        /// <summary>
        /// Playback speed for mouse frames.
        /// </summary>
        public float MouseFramesPerSecond => Mathf.Max(0.1f, mouseFramesPerSecond);

        /// <summary>
        /// Random duration range, in seconds, for an active mouse movement burst.
        /// </summary>
        public Vector2 MouseMovingDurationSeconds => NormalizePositiveRange(mouseMovingDurationSeconds, 0.01f);

        /// <summary>
        /// Random duration range, in seconds, for the resting frame between movement bursts.
        /// </summary>
        public Vector2 MouseRestDurationSeconds => NormalizePositiveRange(mouseRestDurationSeconds, 0.01f);

        /// <summary>
        /// Normal-category screens used by small PC body styles.
        /// </summary>
        public IReadOnlyList<CafeWorldPcScreenDefinition> NormalScreens => normalScreens;

        /// <summary>
        /// Naughty-category screens used by small PC body styles.
        /// </summary>
        public IReadOnlyList<CafeWorldPcScreenDefinition> NaughtyScreens => naughtyScreens;

        /// <summary>
        /// Opaque normal-size screen-shaped sprite, tinted fully black before fade on stay/depart.
        /// </summary>
        public Sprite BlackScreenSprite => blackScreenSprite;

        /// <summary>
        /// Larger 10x7 frame collections used when the selected CafeWorld PC renderer is big.
        /// </summary>
        public CafeWorldPcScreenSet BigScreens => bigScreens;

        /// <summary>
        /// 13x8 frame collections used by every large PC body style (PC levels 11-15).
        /// </summary>
        public CafeWorldPcScreenSet LargeScreens => largeScreens;

        /// <summary>
        /// Pixels per unit used to convert screen pixel offsets and glass sizes to local units.
        /// </summary>
        public float ScreenPixelsPerUnit => Mathf.Max(1f, screenPixelsPerUnit);

        /// <summary>
        /// Percent chance that a seated PC selects an animated screen instead of its
        /// blue inactive monitor state.
        /// </summary>
        public float AnimatedScreenChancePercent => Mathf.Clamp(animatedScreenChancePercent, 0f, 100f);

        /// <summary>
        /// Percent chance that a successful seated-screen selection uses the naughty category.
        /// </summary>
        public float NaughtyScreenChancePercent => Mathf.Clamp(naughtyScreenChancePercent, 0f, 100f);

        /// <summary>
        /// Percent chance that a successful selection uses a Licence-tagged screen when such
        /// a screen in the rolled category is owned and supported by the seated PC.
        /// </summary>
        public float LicenceScreenChancePercent => Mathf.Clamp(licenceScreenChancePercent, 0f, 100f);


        /// <summary>
        /// Playback speed for screens that contain more than one valid frame; a single-frame
        /// screen remains still and never uses this timing.
        /// </summary>
        public float ScreenFramesPerSecond => Mathf.Max(0.1f, screenFramesPerSecond);

        /// <summary>
        /// True when any frame type has at least one valid sprite.
        /// </summary>
        public bool HasAnyValidScreen =>
            HasAnyValidScreenFor(false)
            || HasAnyValidScreenFor(true)
            || HasAnyValidScreenFor(CafeWorldPcScreenSize.Large);

        /// <summary>
        /// Randomly selects a normal-size seated screen. Each roll is independent, so a customer
        /// can later switch between no screen and a static or animated frame collection.
        /// </summary>
        /// <returns>True when a screen should remain active; false keeps the existing Screen
        /// object disabled so the blue monitor display appears.</returns>
        public bool TryPickRandomAnimatedScreen(out CafeWorldPcScreenDefinition screen)
        {
            return TryPickRandomAnimatedScreen(false, out screen);
        }

        /// <summary>
        /// Big-screen aware variant of <see cref="TryPickRandomAnimatedScreen(out CafeWorldPcScreenDefinition)"/>.
        /// </summary>
        public bool TryPickRandomAnimatedScreen(bool useBigScreens, out CafeWorldPcScreenDefinition screen)
        {
            // A null Licence delegate excludes every tagged screen.
            return TryPickRandomAnimatedScreen(useBigScreens, null, out screen);
        }

        /// <summary>
        /// Big-screen aware variant of <see cref="TryPickRandomAnimatedScreen(CafeWorldPcScreenSize, Func{string, bool}, Func{CafeWorldPcScreenDefinition, bool}, out CafeWorldPcScreenDefinition)"/>
        /// without occupancy preference. <paramref name="canPlayLicenceKey"/> null disables the Licence chance.
        /// </summary>
        public bool TryPickRandomAnimatedScreen(bool useBigScreens, Func<string, bool> canPlayLicenceKey,
            out CafeWorldPcScreenDefinition screen)
        {
            // No usage delegate is passed, so already shown screens are not avoided on this path.
            return TryPickRandomAnimatedScreen(ToScreenSize(useBigScreens), canPlayLicenceKey, null, out screen);
        }

        /// <summary>
        /// Randomly selects a seated screen for one managed size group. <paramref name="canPlayLicenceKey"/>
        /// may be null, in which case Licence-tagged screens are excluded. The rolled category is
        /// tried first and the other category is the fallback. Within a category the Licence chance
        /// picks between tagged and untagged screens when both are eligible. When
        /// <paramref name="isScreenInUse"/> is supplied and only some eligible screens are in use,
        /// the pick is limited to the free ones; otherwise all eligible screens are candidates.
        /// </summary>
        public bool TryPickRandomAnimatedScreen(CafeWorldPcScreenSize size, Func<string, bool> canPlayLicenceKey,
            Func<CafeWorldPcScreenDefinition, bool> isScreenInUse, out CafeWorldPcScreenDefinition screen)
        {
            screen = null;
            // The animated roll comes first. A failure returns false with screen null before any
            // pool is read, so the blue display stays.
            if (!RollPercent(AnimatedScreenChancePercent))
            {
                return false;
            }

            // The naughty roll happens even when one pool is empty or null. The fallback below
            // still picks from the other category.
            bool useNaughtyCategory = RollPercent(NaughtyScreenChancePercent);
            IReadOnlyList<CafeWorldPcScreenDefinition> normalPool = GetNormalScreenPool(size);
            IReadOnlyList<CafeWorldPcScreenDefinition> naughtyPool = GetNaughtyScreenPool(size);
            IReadOnlyList<CafeWorldPcScreenDefinition> preferredPool = useNaughtyCategory ? naughtyPool : normalPool;
            IReadOnlyList<CafeWorldPcScreenDefinition> fallbackPool = useNaughtyCategory ? normalPool : naughtyPool;
            // The fallback category runs its own eligibility and Licence roll. If the rolled
            // naughty pool has nothing eligible, a normal screen is picked instead, and the
            // reverse also holds.
            return TryPickRandomEligibleScreen(preferredPool, canPlayLicenceKey, isScreenInUse, out screen)
                || TryPickRandomEligibleScreen(fallbackPool, canPlayLicenceKey, isScreenInUse, out screen);
        }

        /// <summary>
        /// Returns whether either frame pool has a valid screen for the small or big renderer.
        /// </summary>
        public bool HasAnyValidScreenFor(bool useBigScreens)
        {
            return HasAnyValidScreenFor(ToScreenSize(useBigScreens));
        }

        /// <summary>
        /// Returns whether either pool in a managed screen size has a valid screen.
        /// </summary>
        public bool HasAnyValidScreenFor(CafeWorldPcScreenSize size)
        {
            return CountValidScreens(GetNormalScreenPool(size)) > 0
                || CountValidScreens(GetNaughtyScreenPool(size)) > 0;
        }

        /// <summary>
        /// Opaque screen sprite tinted fully black on Stay and Depart for the small or big renderer.
        /// </summary>
        public Sprite GetBlackScreenSprite(bool useBigScreens)
        {
            return GetBlackScreenSprite(ToScreenSize(useBigScreens));
        }

        /// <summary>
        /// Black screen sprite for a managed size. Small uses the normal-size sprite; Medium and
        /// Large use the sprite of their own screen set, which may be null.
        /// </summary>
        public Sprite GetBlackScreenSprite(CafeWorldPcScreenSize size)
        {
            // Small uses the top-level sprite. Large returns its own set's sprite and does not
            // fall back to the big set's, even when its screens do.
            if (size == CafeWorldPcScreenSize.Small)
            {
                return blackScreenSprite;
            }

            CafeWorldPcScreenSet screenSet = GetScreenSet(size);
            return screenSet == null ? null : screenSet.BlackScreenSprite;
        }

        private static Vector2 NormalizePositiveRange(Vector2 range, float minimum)
        {
            // Reversed bounds are reordered and the low end is floored. For example, (5, 2)
            // becomes (2, 5) and (-1, 0) becomes (0.01, 0.01).
            float min = Mathf.Max(minimum, Mathf.Min(range.x, range.y));
            float max = Mathf.Max(min, Mathf.Max(range.x, range.y));
            return new Vector2(min, max);
        }

        private static bool RollPercent(float chancePercent)
        {
            float clamped = Mathf.Clamp(chancePercent, 0f, 100f);
            // At 100 the roll succeeds without reading Random.value, which can return exactly 1
            // and would fail the strict comparison. At 0 it never succeeds. In between, 1%
            // succeeds when value < 0.01.
            return clamped >= 100f || (clamped > 0f && UnityEngine.Random.value < clamped / 100f);
        }

        private bool TryPickRandomEligibleScreen(IReadOnlyList<CafeWorldPcScreenDefinition> screens,
            Func<string, bool> canPlayLicenceKey, Func<CafeWorldPcScreenDefinition, bool> isScreenInUse,
            out CafeWorldPcScreenDefinition screen)
        {
            screen = null;
            // A null pool counts zero and returns false below, so screens.Count is only touched
            // for a non-null list.
            int eligibleCount = CountEligibleScreens(screens, canPlayLicenceKey, false);
            int licenceEligibleCount = canPlayLicenceKey != null
                ? CountEligibleScreens(screens, canPlayLicenceKey, true)
                : 0;
            if (eligibleCount <= 0 && licenceEligibleCount <= 0)
            {
                return false;
            }

            // A Licence-tagged screen is forced when the category has no untagged eligible screen,
            // and no roll is spent. Otherwise the Licence chance decides, so with 60% and both
            // kinds present, about six picks in ten come from the tagged screens.
            bool pickLicenceScreen = licenceEligibleCount > 0
                && (eligibleCount <= 0 || RollPercent(LicenceScreenChancePercent));
            int candidateCount = pickLicenceScreen ? licenceEligibleCount : eligibleCount;
            // Without a usage delegate every candidate counts as free. preferFree then stays false
            // and the pick spans all candidates.
            int freeCount = isScreenInUse != null
                ? CountFreeScreens(screens, canPlayLicenceKey, pickLicenceScreen, isScreenInUse)
                : candidateCount;
            // Prefer screens not currently shown when only some candidates are in use.
            bool preferFree = freeCount > 0 && freeCount < candidateCount;
            // With 5 candidates of which 2 are shown, freeCount is 3 and targetIndex falls in
            // 0..2. When all 5 are shown, freeCount is 0 and the pick spans all 5, so a screen is
            // still chosen rather than none.
            int targetIndex = UnityEngine.Random.Range(0, preferFree ? freeCount : candidateCount);
            // This walk must apply the same eligibility and in-use filters as the counts above, in
            // list order. Otherwise targetIndex can point past the last matching entry.
            for (int i = 0; i < screens.Count; i++)
            {
                CafeWorldPcScreenDefinition candidate = screens[i];
                if (!IsEligibleScreen(candidate, canPlayLicenceKey, pickLicenceScreen))
                {
                    continue;
                }

                if (preferFree && isScreenInUse(candidate))
                {
                    continue;
                }

                if (targetIndex == 0)
                {
                    screen = candidate;
                    return true;
                }

                targetIndex--;
            }

            // Reached only if the walk finds fewer matching entries than were counted.
            return false;
        }

        private static int CountEligibleScreens(IReadOnlyList<CafeWorldPcScreenDefinition> screens,
            Func<string, bool> canPlayLicenceKey, bool licencePool)
        {
            if (screens == null)
            {
                return 0;
            }

            int count = 0;
            for (int i = 0; i < screens.Count; i++)
            {
                if (IsEligibleScreen(screens[i], canPlayLicenceKey, licencePool))
                {
                    count++;
                }
            }

            return count;
        }

        private static int CountFreeScreens(IReadOnlyList<CafeWorldPcScreenDefinition> screens,
            Func<string, bool> canPlayLicenceKey, bool licencePool, Func<CafeWorldPcScreenDefinition, bool> isScreenInUse)
        {
            // Only reached after a nonzero eligible count, so screens is non-null here.
            int count = 0;
            for (int i = 0; i < screens.Count; i++)
            {
                CafeWorldPcScreenDefinition candidate = screens[i];
                if (IsEligibleScreen(candidate, canPlayLicenceKey, licencePool) && !isScreenInUse(candidate))
                {
                    count++;
                }
            }

            return count;
        }

        private static bool IsEligibleScreen(CafeWorldPcScreenDefinition screen, Func<string, bool> canPlayLicenceKey,
            bool licencePool)
        {
            // A null entry or one with no non-null frame is never eligible in either pool.
            if (screen == null || screen.ValidFrameCount <= 0)
            {
                return false;
            }

            if (!screen.HasLicenceKey)
            {
                // Untagged screens belong to the generic pool only; tagged screens need a PC
                // that can currently play their title.
                return !licencePool;
            }

            // A tagged screen is eligible only in the Licence pool, and only when the delegate
            // accepts its trimmed key. With a null delegate tagged screens are never picked.
            return licencePool && canPlayLicenceKey != null && canPlayLicenceKey(screen.LicenceKey);
        }

        private IReadOnlyList<CafeWorldPcScreenDefinition> GetNormalScreens(bool useBigScreens)
        {
            return GetNormalScreenPool(ToScreenSize(useBigScreens));
        }

        private IReadOnlyList<CafeWorldPcScreenDefinition> GetNaughtyScreens(bool useBigScreens)
        {
            return GetNaughtyScreenPool(ToScreenSize(useBigScreens));
        }

        private IReadOnlyList<CafeWorldPcScreenDefinition> GetNormalScreenPool(CafeWorldPcScreenSize size)
        {
            if (size == CafeWorldPcScreenSize.Small)
            {
                return normalScreens;
            }

            CafeWorldPcScreenSet screenSet = GetScreenSet(size);
            return screenSet?.NormalScreens;
        }

        private IReadOnlyList<CafeWorldPcScreenDefinition> GetNaughtyScreenPool(CafeWorldPcScreenSize size)
        {
            if (size == CafeWorldPcScreenSize.Small)
            {
                return naughtyScreens;
            }

            CafeWorldPcScreenSet screenSet = GetScreenSet(size);
            return screenSet?.NaughtyScreens;
        }

        private CafeWorldPcScreenSet GetScreenSet(CafeWorldPcScreenSize size)
        {
            // Every size but Large maps to bigScreens. Small never reaches here because callers
            // return the top-level lists first.
            return size == CafeWorldPcScreenSize.Large ? largeScreens : bigScreens;
        }

        /// <summary>
        /// The bool overloads can only reach Small or Medium, never Large.
        /// </summary>
        private static CafeWorldPcScreenSize ToScreenSize(bool useBigScreens)
        {
            return useBigScreens ? CafeWorldPcScreenSize.Medium : CafeWorldPcScreenSize.Small;
        }

        private static bool ContainsValidScreen(IReadOnlyList<CafeWorldPcScreenDefinition> screens)
        {
            if (screens == null)
            {
                return false;
            }

            for (int i = 0; i < screens.Count; i++)
            {
                if (screens[i] != null && screens[i].ValidFrameCount > 0)
                {
                    return true;
                }
            }

            return false;
        }

        private static int CountValidScreens(IReadOnlyList<CafeWorldPcScreenDefinition> screens)
        {
            if (screens == null)
            {
                return 0;
            }

            int count = 0;
            for (int i = 0; i < screens.Count; i++)
            {
                CafeWorldPcScreenDefinition screen = screens[i];
                if (screen != null && screen.ValidFrameCount > 0)
                {
                    count++;
                }
            }

            return count;
        }
    }

    /// <summary>
    /// Counts how many currently shown PCs use each screen name, so seated-screen selection
    /// can prefer screens that are not already shown. Keys are compared ordinally.
    /// </summary>
    public sealed class CafeWorldPcScreenUsage
    {
        /// <summary>
        /// Ordinal keys are case-sensitive, so "Screen" and "screen" are tracked apart.
        /// </summary>
        private readonly Dictionary<string, int> shownCountByName = new Dictionary<string, int>(StringComparer.Ordinal);

        private Func<CafeWorldPcScreenDefinition, bool> isInUse;

        /// <summary>The cached delegate passed to TryPickRandomAnimatedScreen(Size, gate, isInUse, out).</summary>
        public Func<CafeWorldPcScreenDefinition, bool> IsInUse
        {
            // The method-group delegate is created once and reused, so repeated picks do not
            // allocate a new delegate per call.
            get { return isInUse ?? (isInUse = IsShown); }
        }

        /// <returns>True when any currently shown PC uses the screen's DisplayName.</returns>
        public bool IsShown(CafeWorldPcScreenDefinition screen)
        {
            // Usage is keyed by DisplayName, not by the entry. Screens sharing a name, including
            // every unnamed one shown as "Screen", count as the same screen.
            return screen != null && shownCountByName.TryGetValue(screen.DisplayName, out int count) && count > 0;
        }

        /// <summary>
        /// Records one more PC using the screen's DisplayName.
        /// </summary>
        /// <returns>The acquired key the caller must pass back to <see cref="Release"/>; null when
        /// nothing was acquired (null screen), so Release stays a safe no-op.</returns>
        public string Acquire(CafeWorldPcScreenDefinition screen)
        {
            if (screen == null)
            {
                return null;
            }

            // The name is returned to the caller so Release decrements the same key that was
            // incremented.
            string key = screen.DisplayName;
            shownCountByName.TryGetValue(key, out int count);
            shownCountByName[key] = count + 1;
            return key;
        }

        /// <summary>
        /// Releases one acquired use. Unknown and null names are ignored.
        /// </summary>
        public void Release(string acquiredName)
        {
            // A null or never-acquired name leaves the counts untouched, so releasing twice cannot
            // drive a count below zero.
            if (acquiredName == null || !shownCountByName.TryGetValue(acquiredName, out int count))
            {
                return;
            }

            // A name is removed when its last use is released. ShownNameCount therefore counts
            // only names still shown.
            if (count <= 1)
            {
                shownCountByName.Remove(acquiredName);
            }
            else
            {
                shownCountByName[acquiredName] = count - 1;
            }
        }

        /// <summary>Current number of shown screen names.</summary>
        public int ShownNameCount
        {
            get { return shownCountByName.Count; }
        }
    }

    /// <summary>
    /// A frame collection family for CafeWorld PC screens. Missing frames are ignored, while the
    /// authored order is preserved for any valid entries that remain.
    /// </summary>
    [Serializable]
    public sealed class CafeWorldPcScreenSet
    {
        [SerializeField]
        [Tooltip("Screens selected from this size group in the common category.")]
        private List<CafeWorldPcScreenDefinition> normalScreens = new List<CafeWorldPcScreenDefinition>();

        [SerializeField]
        [Tooltip("Rare screens selected from this size group after the naughty category roll succeeds.")]
        private List<CafeWorldPcScreenDefinition> naughtyScreens = new List<CafeWorldPcScreenDefinition>();

        [SerializeField]
        [Tooltip("Opaque screen-shaped sprite for this size group, tinted fully black while a PC is waiting or its customer is departing.")]
        private Sprite blackScreenSprite;

        /// <summary>
        /// Screens selected from this size group in the common category.
        /// </summary>
        public IReadOnlyList<CafeWorldPcScreenDefinition> NormalScreens => normalScreens;

        /// <summary>
        /// Screens selected from this size group after the rare naughty roll succeeds.
        /// </summary>
        public IReadOnlyList<CafeWorldPcScreenDefinition> NaughtyScreens => naughtyScreens;

        /// <summary>
        /// Optional opaque black sprite for this collection.
        /// </summary>
        public Sprite BlackScreenSprite => blackScreenSprite;
    }

    /// <summary>
    /// One frame collection. Entries can be empty, one slide, or multiple animation frames.
    /// </summary>
    [Serializable]
    public sealed class CafeWorldPcScreenDefinition
    {
        /// <summary>
        /// A blank or whitespace-only name reads as "Screen", so all unnamed entries share one
        /// usage count.
        /// </summary>
        [SerializeField]
        [Tooltip("Designer-facing name used to identify this screen entry in the Inspector.")]
        private string displayName;

        [SerializeField]
        [Tooltip("Screen frames in playback order. One valid frame is static; multiple valid frames loop automatically.")]
        private Sprite[] frames;

        /// <summary>
        /// A whitespace-only key counts as untagged. A set key is trimmed before the Licence
        /// delegate sees it.
        /// </summary>
        [SerializeField]
        [Tooltip("Optional Licence title key (for example FRAGLINE). Empty = generic screen for any PC. When set, the screen is shown only on PCs that support that title while it is owned.")]
        private string licenceKey;

        /// <summary>
        /// Display name with a stable fallback for unnamed placeholders.
        /// </summary>
        public string DisplayName => string.IsNullOrWhiteSpace(displayName) ? "Screen" : displayName;

        /// <summary>
        /// True when this screen is tagged with a Licence title.
        /// </summary>
        public bool HasLicenceKey => !string.IsNullOrWhiteSpace(licenceKey);

        /// <summary>
        /// Trimmed Licence title key. Empty means this screen is generic.
        /// </summary>
        public string LicenceKey => HasLicenceKey
            ? licenceKey.Trim() : string.Empty;

        /// <summary>
        /// Number of non-null frames assigned to this screen.
        /// </summary>
        public int ValidFrameCount
        {
            get
            {
                if (frames == null)
                {
                    return 0;
                }

                int count = 0;
                for (int i = 0; i < frames.Length; i++)
                {
                    if (frames[i] != null)
                    {
                        count++;
                    }
                }

                return count;
            }
        }

        /// <summary>
        /// Returns the valid frame at a zero-based non-null index, preserving authored order.
        /// </summary>
        public Sprite GetValidFrame(int validFrameIndex)
        {
            int validFrameCount = ValidFrameCount;
            if (validFrameCount <= 0)
            {
                return null;
            }

            // The index wraps over the non-null frames, and a negative index uses its magnitude.
            // With 3 valid frames, index 5 gives the third frame and -1 gives the second.
            int targetIndex = Mathf.Abs(validFrameIndex) % validFrameCount;
            for (int i = 0; i < frames.Length; i++)
            {
                Sprite frame = frames[i];
                if (frame == null)
                {
                    continue;
                }

                if (targetIndex == 0)
                {
                    return frame;
                }

                targetIndex--;
            }

            // Reached only if the frame walk finds fewer non-null frames than were counted.
            return null;
        }
    }

    /// <summary>
    /// One class-to-PC visual binding.
    /// </summary>
    [Serializable]
    public sealed class CafeWorldPcClassVisual
    {
        [SerializeField]
        [Tooltip("Dashboard/quality class this CafeWorld visual represents.")]
        private PcComponentClass classId;

        [SerializeField]
        [Tooltip("Prefab spawned for this PC class. Leave empty to use the default prefab or scene PC template.")]
        private GameObject prefab;

        [SerializeField]
        [Tooltip("Optional sprite applied to the spawned prefab's first SpriteRenderer.")]
        private Sprite spriteOverride;

        [SerializeField]
        [Tooltip("Optional sprite used instead of the slot template's sprite while the Back table layout is active. Empty keeps the template sprite.")]
        private Sprite backSpriteOverride;

        [SerializeField]
        [Tooltip("Front layout only: screen shift in body pixels (+x right, +y up) from where the slot prefab places the screen renderer of this class's size. Zero keeps the prefab position.")]
        private Vector2 screenOffsetPixels;

        [SerializeField]
        [Tooltip("Front layout only: width and height in body pixels of this class's blue monitor glass. Zero keeps every strip at its own size; otherwise strips of another size are stretched to cover exactly this area.")]
        private Vector2Int screenGlassPixels;

        /// <summary>
        /// Frame counts are not enforced here. Playback uses however many non-null sprites are
        /// assigned.
        /// </summary>
        [SerializeField]
        [Tooltip("Mouse frames (four, six for level 15) used by this PC class while the Front table layout is active. Frame zero is the resting sprite.")]
        private CafeWorldMouseFrameSet frontMouseFrames = new CafeWorldMouseFrameSet();

        [SerializeField]
        [Tooltip("Mouse frames (four, six for level 15) used by this PC class while the Back table layout is active. Frame zero is the resting sprite.")]
        private CafeWorldMouseFrameSet backMouseFrames = new CafeWorldMouseFrameSet();

        /// <summary>
        /// Class handled by this visual entry.
        /// </summary>
        public PcComponentClass ClassId => classId;

        /// <summary>
        /// Prefab for this class.
        /// </summary>
        public GameObject Prefab => prefab;

        /// <summary>
        /// Optional sprite override for this class.
        /// </summary>
        public Sprite SpriteOverride => spriteOverride;

        /// <summary>
        /// Optional sprite override for this class while the Back table layout is active.
        /// </summary>
        public Sprite BackSpriteOverride => backSpriteOverride;

        /// <summary>
        /// Screen shift of this class in the Front layout, in body pixels.
        /// </summary>
        public Vector2 ScreenOffsetPixels => screenOffsetPixels;

        /// <summary>
        /// Blue monitor glass footprint of this class in the Front layout, in body pixels. Zero disables.
        /// </summary>
        public Vector2Int ScreenGlassPixels => screenGlassPixels;

        /// <summary>
        /// Mouse frame collection for the Front or Back table layout.
        /// </summary>
        public CafeWorldMouseFrameSet GetMouseFrames(bool useBackLayout)
        {
            return useBackLayout ? backMouseFrames : frontMouseFrames;
        }
    }

    /// <summary>
    /// Mouse-frame collection with four slots by default. The first valid frame is the resting state.
    /// </summary>
    [Serializable]
    public sealed class CafeWorldMouseFrameSet
    {
        /// <summary>
        /// A fresh set has four empty slots. Null slots are skipped, so the first non-null sprite
        /// acts as frame zero.
        /// </summary>
        [SerializeField]
        [Tooltip("Mouse sprites in playback order. Frame zero is also used while the mouse is resting.")]
        private Sprite[] frames = new Sprite[4];

        /// <summary>
        /// Number of non-null mouse frames in this set.
        /// </summary>
        public int ValidFrameCount
        {
            get
            {
                if (frames == null)
                {
                    return 0;
                }

                int count = 0;
                for (int i = 0; i < frames.Length; i++)
                {
                    if (frames[i] != null)
                    {
                        count++;
                    }
                }

                return count;
            }
        }

        /// <summary>
        /// Returns the valid sprite at a zero-based frame order; invalid slots are skipped.
        /// </summary>
        public Sprite GetValidFrame(int validFrameIndex)
        {
            int validFrameCount = ValidFrameCount;
            if (validFrameCount <= 0)
            {
                return null;
            }

            // This uses the same wrap as screen frames. With frames {A, null, B, C}, index 3 wraps
            // to 0 and returns A, the resting sprite.
            int targetIndex = Mathf.Abs(validFrameIndex) % validFrameCount;
            for (int i = 0; i < frames.Length; i++)
            {
                Sprite frame = frames[i];
                if (frame == null)
                {
                    continue;
                }

                if (targetIndex == 0)
                {
                    return frame;
                }

                targetIndex--;
            }

            return null;
        }
    }
}
