/*
 * Holds the sprites, fonts, audio clips and store address used to draw the SyveTra window, as one
 * asset that Load finds under a Resources path. Single assets are exposed through read-only
 * properties. Indexed sets (bubbles, bubble icons, skill icons, pop frames, fish and guppy frames)
 * go through getters that share one bounds-checked array lookup, so an unassigned or out-of-range
 * slot reads as null instead of throwing. GetRandomPopClip keeps the only runtime state, the
 * previous pop index, so it can avoid an immediate repeat. HasRequiredAssets lets a caller check
 * the asset before building the window from it.
 */
using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// Sprite and clip bundle for the SyveTra game window.
    /// </summary>
    [CreateAssetMenu(fileName = "SyveTraTheme", menuName = "Internet Cafe Idle/SyveTra/Theme")]
    public sealed class SyveTraTheme : ScriptableObject
    {
        /// <summary>
        /// Path relative to a Resources folder, without file extension; Load finds the asset only
        /// if it sits there under this name.
        /// </summary>
        public const string ResourcePath = "InternetCafeIdle/SyveTraTheme";
        /// <summary>
        /// Fallback returned by StoreUrl when the serialized field is null, empty or whitespace.
        /// </summary>
        public const string DefaultStoreUrl = "https://store.steampowered.com/app/4224500/SyveTra/";

        [Header("Window Chrome")]
        [SerializeField] [Tooltip("Win98 window background with the blue title bar. Same sprite as the Bombduster window.")] private Sprite windowFrameSprite;
        [SerializeField] [Tooltip("Raised Win98 button used by the title bar close button.")] private Sprite windowButtonSprite;
        [SerializeField] [Tooltip("X glyph drawn on the title bar close button.")] private Sprite windowCloseIconSprite;
        [SerializeField] [Tooltip("Sunken Win98 frame around the game viewport.")] private Sprite innerFrameSprite;
        [SerializeField] [Tooltip("Font for the title bar and the Win98 status bar.")] private TMPro.TMP_FontAsset windowFont;
        [SerializeField] [Tooltip("Icon shown on the SyveTra entry of the Start menu.")] private Sprite startMenuIcon;

        [Header("Game Font")]
        [SerializeField] [Tooltip("Wide pixel font used inside the game, closest match to the SyveTra UI font.")] private TMPro.TMP_FontAsset gameFont;

        [Header("Tank")]
        [SerializeField] [Tooltip("400x225 underwater background drawn at 4 canvas units per pixel.")] private Sprite backgroundSprite;
        /// <summary>
        /// Indexed through GetBubbleSprite by the integer value of SyveTraBubbleType;
        /// HasRequiredAssets requires slots 0 to 5 to be filled.
        /// </summary>
        [SerializeField] [Tooltip("Tank bubbles, ordered like SyveTraBubbleType (Vellanex, Copper, Silver, Gold, Platinum, Emerald).")] private Sprite[] bubbleSprites = new Sprite[6];
        [SerializeField] [Tooltip("Small bubble icons for the shop rows, same order as the tank bubbles.")] private Sprite[] bubbleIconSprites = new Sprite[6];
        [SerializeField] [Tooltip("Tiny rising bubble used for ambience.")] private Sprite ambientBubbleSmallSprite;
        [SerializeField] [Tooltip("Slightly larger rising bubble used for ambience.")] private Sprite ambientBubbleMediumSprite;
        /// <summary>
        /// Read by index through GetPopFrameSprite; PopFrameCount reports the serialized length,
        /// which can differ from the initial 4 once edited in the Inspector.
        /// </summary>
        [SerializeField] [Tooltip("White pop animation frames, tinted with the bubble color at runtime.")] private Sprite[] popFrameSprites = new Sprite[4];
        [SerializeField] [Tooltip("Two swim frames for the distant background fish.")] private Sprite[] fishSprites = new Sprite[2];
        [SerializeField] [Tooltip("Two swim frames for the Guppy Fish helper, facing right.")] private Sprite[] guppySprites = new Sprite[2];
        [SerializeField] [Tooltip("Guppy Fish with closed eyes, shown while it naps between pops.")] private Sprite guppySleepSprite;
        [SerializeField] [Tooltip("Small z that floats up from a napping Guppy Fish.")] private Sprite guppyZSprite;
        [SerializeField] [Tooltip("Guppy Fish icon for its Shop row.")] private Sprite guppyIconSprite;

        [Header("Panels")]
        [SerializeField] private Sprite rowSprite;
        [SerializeField] private Sprite rowHoverSprite;
        [SerializeField] private Sprite buttonSprite;
        [SerializeField] private Sprite buttonHoverSprite;
        [SerializeField] private Sprite buttonSelectedSprite;
        [SerializeField] private Sprite tooltipSprite;
        [SerializeField] [Tooltip("1x1 white sprite used for tinted fills and dividers.")] private Sprite whiteSprite;

        [Header("Icons")]
        [SerializeField] private Sprite oxygenIconSprite;
        [SerializeField] private Sprite oxygenUnlockIconSprite;
        [SerializeField] private Sprite upgradeArrowSprite;
        /// <summary>
        /// Read through GetSkillIconSprite with the integer value of SyveTraSkillId; an id past the
        /// end of the array yields null.
        /// </summary>
        [SerializeField] [Tooltip("Node icons, ordered like SyveTraSkillId.")] private Sprite[] skillIconSprites = new Sprite[7];

        [Header("Skill Tree")]
        [SerializeField] private Sprite nodeRingSprite;
        [SerializeField] private Sprite chainDotSprite;
        [SerializeField] private Sprite chainDotFilledSprite;
        [SerializeField] private Sprite starSmallSprite;
        [SerializeField] private Sprite starBigSprite;
        [SerializeField] private Sprite closeButtonSprite;

        [Header("Audio")]
        [SerializeField] [Tooltip("Pop variations; one is picked at random for every pop, never the same one twice in a row.")] private AudioClip[] popClips = new AudioClip[0];
        [SerializeField] [Tooltip("Original pops, used only when the pop variations list is empty.")] private AudioClip[] fallbackPopClips = new AudioClip[0];
        [SerializeField] [Range(0f, 1f)] [Tooltip("Volume scale for pops. Many pops can stack while sweeping, so keep it below the UI click volume.")] private float popVolume = 0.45f;
        [SerializeField] [Tooltip("Played when a purchase succeeds.")] private AudioClip purchaseClip;
        [SerializeField] [Tooltip("Played when the player cannot afford a purchase.")] private AudioClip deniedClip;
        [SerializeField] [Tooltip("Played when the tank is full.")] private AudioClip completeClip;

        [Header("Store")]
        [SerializeField] [Tooltip("Store page opened by the Full Game buttons. Uses the SyveTra Steam page when empty.")] private string storeUrl = DefaultStoreUrl;

        /// <summary>
        /// Index of the previous pick in whichever pop pool was used; -1 means nothing has been
        /// picked yet. It is not serialized, so it is never written into the asset and starts at -1
        /// whenever the asset is freshly deserialized.
        /// </summary>
        [System.NonSerialized] private int lastPopIndex = -1;

        public Sprite WindowFrameSprite { get { return windowFrameSprite; } }
        public Sprite WindowButtonSprite { get { return windowButtonSprite; } }
        public Sprite WindowCloseIconSprite { get { return windowCloseIconSprite; } }
        public Sprite InnerFrameSprite { get { return innerFrameSprite; } }
        public TMPro.TMP_FontAsset WindowFont { get { return windowFont; } }
        public Sprite StartMenuIcon { get { return startMenuIcon; } }
        /// <summary>
        /// Falls back to the window font when no game font is assigned, so game text lacks a font
        /// only if both fields are unset.
        /// </summary>
        public TMPro.TMP_FontAsset GameFont { get { return gameFont != null ? gameFont : windowFont; } }
        public Sprite BackgroundSprite { get { return backgroundSprite; } }
        public Sprite AmbientBubbleSmallSprite { get { return ambientBubbleSmallSprite; } }
        public Sprite AmbientBubbleMediumSprite { get { return ambientBubbleMediumSprite; } }
        public Sprite RowSprite { get { return rowSprite; } }
        public Sprite RowHoverSprite { get { return rowHoverSprite; } }
        public Sprite ButtonSprite { get { return buttonSprite; } }
        public Sprite ButtonHoverSprite { get { return buttonHoverSprite; } }
        public Sprite ButtonSelectedSprite { get { return buttonSelectedSprite; } }
        public Sprite TooltipSprite { get { return tooltipSprite; } }
        public Sprite WhiteSprite { get { return whiteSprite; } }
        public Sprite OxygenIconSprite { get { return oxygenIconSprite; } }
        public Sprite OxygenUnlockIconSprite { get { return oxygenUnlockIconSprite; } }
        public Sprite UpgradeArrowSprite { get { return upgradeArrowSprite; } }
        public Sprite NodeRingSprite { get { return nodeRingSprite; } }
        public Sprite ChainDotSprite { get { return chainDotSprite; } }
        public Sprite ChainDotFilledSprite { get { return chainDotFilledSprite; } }
        public Sprite StarSmallSprite { get { return starSmallSprite; } }
        public Sprite StarBigSprite { get { return starBigSprite; } }
        public Sprite CloseButtonSprite { get { return closeButtonSprite; } }
        public float PopVolume { get { return popVolume; } }
        public AudioClip PurchaseClip { get { return purchaseClip; } }
        public AudioClip DeniedClip { get { return deniedClip; } }
        public AudioClip CompleteClip { get { return completeClip; } }

        /// <summary>
        /// Frame counts return 0 for a null array, so loops bounded by them simply do nothing.
        /// </summary>
        public int PopFrameCount { get { return popFrameSprites == null ? 0 : popFrameSprites.Length; } }
        public int FishFrameCount { get { return fishSprites == null ? 0 : fishSprites.Length; } }
        public int GuppyFrameCount { get { return guppySprites == null ? 0 : guppySprites.Length; } }
        public Sprite GuppySleepSprite { get { return guppySleepSprite; } }
        public Sprite GuppyZSprite { get { return guppyZSprite; } }
        public Sprite GuppyIconSprite { get { return guppyIconSprite; } }
        /// <summary>
        /// Blank or missing values fall back to DefaultStoreUrl; otherwise surrounding whitespace
        /// is trimmed.
        /// </summary>
        public string StoreUrl { get { return string.IsNullOrWhiteSpace(storeUrl) ? DefaultStoreUrl : storeUrl.Trim(); } }

        /// <summary>
        /// Returns null when no SyveTraTheme asset exists at ResourcePath, so callers must handle a
        /// missing theme.
        /// </summary>
        public static SyveTraTheme Load()
        {
            return Resources.Load<SyveTraTheme>(ResourcePath);
        }

        /// <summary>
        /// Casts the enum to its integer value; values outside the array give null.
        /// </summary>
        public Sprite GetBubbleSprite(SyveTraBubbleType type)
        {
            return GetFromArray(bubbleSprites, (int)type);
        }

        public Sprite GetBubbleIconSprite(SyveTraBubbleType type)
        {
            return GetFromArray(bubbleIconSprites, (int)type);
        }

        public Sprite GetSkillIconSprite(SyveTraSkillId id)
        {
            return GetFromArray(skillIconSprites, (int)id);
        }

        public Sprite GetPopFrameSprite(int index)
        {
            return GetFromArray(popFrameSprites, index);
        }

        public Sprite GetFishSprite(int index)
        {
            return GetFromArray(fishSprites, index);
        }

        public Sprite GetGuppySprite(int index)
        {
            return GetFromArray(guppySprites, index);
        }

        /// <summary>
        /// Uses popClips when it has any entries, otherwise fallbackPopClips. Returns null when
        /// both are null or empty, and the only clip when the pool has one entry.
        /// </summary>
        public AudioClip GetRandomPopClip()
        {
            AudioClip[] pool = popClips != null && popClips.Length > 0 ? popClips : fallbackPopClips;
            if (pool == null || pool.Length == 0)
            {
                return null;
            }

            if (pool.Length == 1)
            {
                return pool[0];
            }

            // Integer Random.Range excludes its upper bound, so this draws from Length - 1 slots;
            // a draw at or above the last pick then shifts up by one, which skips the last pick.
            // Example with 4 clips and lastPopIndex 2: a draw of 0 or 1 stays, a draw of 2 becomes
            // 3, so clip 2 cannot play twice in a row.
            int index = Random.Range(0, pool.Length - 1);
            if (index >= lastPopIndex && lastPopIndex >= 0)
            {
                index += 1;
            }

            lastPopIndex = index;
            return pool[index];
        }

        /// <summary>
        /// Checks the core window, panel and tank assets in a fixed order and reports only the
        /// first null one, by field name. Then bubble slots 0 to 5 are checked in turn and reported
        /// as bubbleSprites[i]. On success missing stays null.
        /// </summary>
        public bool HasRequiredAssets(out string missing)
        {
            missing = windowFrameSprite == null ? "windowFrameSprite" : windowButtonSprite == null ? "windowButtonSprite" : innerFrameSprite == null ? "innerFrameSprite" : windowFont == null ? "windowFont" : backgroundSprite == null ? "backgroundSprite" : rowSprite == null ? "rowSprite" : buttonSprite == null ? "buttonSprite" : tooltipSprite == null ? "tooltipSprite" : whiteSprite == null ? "whiteSprite" : nodeRingSprite == null ? "nodeRingSprite" : null;
            if (missing != null)
            {
                return false;
            }
            // Six bubble slots are checked. GetBubbleSprite also returns null for an array shorter
            // than six, so a shortened array fails here too.
            for (int i = 0; i < 6; i++)
            {
                if (GetBubbleSprite((SyveTraBubbleType)i) == null)
                {
                    missing = "bubbleSprites[" + i + "]";
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Shared lookup for every indexed getter: a null array, a negative index or an index past
        /// the end yields null instead of an exception. The Object constraint makes T a reference
        /// type, so null can be returned.
        /// </summary>
        private static T GetFromArray<T>(T[] values, int index) where T : Object
        {
            return values == null || index < 0 || index >= values.Length ? null : values[index];
        }
    }
}
