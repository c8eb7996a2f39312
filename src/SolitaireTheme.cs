/*
 * Holds the sprites, font, felt color, audio clips and card face sprites the Solitaire window
 * draws with, as a ScriptableObject asset exposed through read-only getters. Load fetches the
 * asset from ResourcePath. HasRequiredAssets names the first missing required asset. GetCardFace
 * maps a card index to its face sprite and returns null outside the array.
 */
using UnityEngine;

namespace InternetCafeIdle
{
    // Everything the Solitaire game needs from the imported assets: the window chrome, the card
    // table, the sounds, and the cards themselves.
    [CreateAssetMenu(fileName = "SolitaireTheme", menuName = "Internet Cafe Idle/Solitaire/Theme")]
    public sealed class SolitaireTheme : ScriptableObject
    {
        /// <summary>
        /// A path under a Resources folder, without extension; Load returns null when no theme
        /// asset exists there.
        /// </summary>
        public const string ResourcePath = "InternetCafeIdle/SolitaireTheme";

        [Header("Window Chrome")]
        [SerializeField]
        [Tooltip("Win98 window background with the blue title bar. Same sprite as the Bombduster window.")]
        private Sprite windowFrameSprite;

        [SerializeField]
        [Tooltip("Raised Win98 button used by the title bar close button.")]
        private Sprite windowButtonSprite;

        [SerializeField]
        [Tooltip("X glyph drawn on the title bar close button.")]
        private Sprite windowCloseIconSprite;

        [SerializeField]
        [Tooltip("Sunken Win98 frame around the card table.")]
        private Sprite innerFrameSprite;

        [SerializeField]
        [Tooltip("Raised Win98 push button for the toolbar and the win dialog.")]
        private Sprite pushButtonSprite;

        [SerializeField]
        [Tooltip("Pressed state of the Win98 push button.")]
        private Sprite pushButtonPressedSprite;

        [SerializeField]
        [Tooltip("Font for the title bar, toolbar, status bar and dialog.")]
        private TMPro.TMP_FontAsset windowFont;

        [SerializeField]
        [Tooltip("Icon shown on the Solitaire entry of the Start menu.")]
        private Sprite startMenuIcon;

        [SerializeField]
        [Tooltip("Felt color of the card table.")]
        private Color feltColor = new Color32(0, 128, 0, 255);

        [Header("Table")]
        [SerializeField]
        [Tooltip("1x1 white sprite tinted for the green felt.")]
        private Sprite whiteSprite;

        [SerializeField]
        [Tooltip("Outline of an empty tableau or waste pile.")]
        private Sprite slotSprite;

        [SerializeField]
        [Tooltip("Empty stock: click it to turn the waste over.")]
        private Sprite recycleSlotSprite;

        [SerializeField]
        [Tooltip("Outline of an empty foundation.")]
        private Sprite foundationSlotSprite;

        [SerializeField]
        [Tooltip("Card back.")]
        private Sprite cardBackSprite;

        [Header("Cards")]
        [SerializeField]
        [Tooltip("Card faces ordered like SolitaireCard: clubs, diamonds, hearts, spades; ace to king within a suit.")]
        private Sprite[] cardFaceSprites = new Sprite[52];

        [Header("Audio")]
        [SerializeField]
        [Tooltip("Played when a card lands on a pile.")]
        private AudioClip cardPlaceClip;

        [SerializeField]
        [Tooltip("Played when a deal is won.")]
        private AudioClip winClip;

        [SerializeField]
        [Range(0f, 1f)]
        [Tooltip("Volume scale for card sounds.")]
        private float cardVolume = 0.6f;

        public Sprite WindowFrameSprite => windowFrameSprite;
        public Sprite WindowButtonSprite => windowButtonSprite;
        public Sprite WindowCloseIconSprite => windowCloseIconSprite;
        public Sprite InnerFrameSprite => innerFrameSprite;
        public Sprite PushButtonSprite => pushButtonSprite;
        public Sprite PushButtonPressedSprite => pushButtonPressedSprite;
        public TMPro.TMP_FontAsset WindowFont => windowFont;
        public Sprite StartMenuIcon => startMenuIcon;
        public Sprite WhiteSprite => whiteSprite;
        public Color FeltColor => feltColor;
        public Sprite SlotSprite => slotSprite;
        /// <summary>
        /// If unset, the recycle and foundation sprites fall back to slotSprite, which may itself
        /// be null in an incomplete theme.
        /// </summary>
        public Sprite RecycleSlotSprite => recycleSlotSprite != null ? recycleSlotSprite : slotSprite;
        public Sprite FoundationSlotSprite => foundationSlotSprite != null ? foundationSlotSprite : slotSprite;
        public Sprite CardBackSprite => cardBackSprite;
        public AudioClip CardPlaceClip => cardPlaceClip;
        public float CardVolume => cardVolume;
        public AudioClip WinClip => winClip;

        public static SolitaireTheme Load()
        {
            return Resources.Load<SolitaireTheme>(ResourcePath);
        }

        /// <summary>
        /// Indexes the face array directly. With the ordering given on the field, card 14 gives the
        /// two of diamonds, while -1, 52 or a null array give null rather than throwing.
        /// </summary>
        public Sprite GetCardFace(int card)
        {
            if (cardFaceSprites == null || card < 0 || card >= cardFaceSprites.Length)
            {
                return null;
            }

            return cardFaceSprites[card];
        }

        public bool HasRequiredAssets(out string missing)
        {
            // The chain stops at the first null in this fixed order and reports that field's name.
            // The close icon, pressed button, start menu icon, recycle and foundation slots and
            // both audio clips are not checked, so they may be empty. When all checks pass,
            // missing ends as null, and it stays null if the loop below also passes.
            missing = windowFrameSprite == null ? nameof(windowFrameSprite)
                : windowButtonSprite == null ? nameof(windowButtonSprite)
                : innerFrameSprite == null ? nameof(innerFrameSprite)
                : pushButtonSprite == null ? nameof(pushButtonSprite)
                : windowFont == null ? nameof(windowFont)
                : whiteSprite == null ? nameof(whiteSprite)
                : slotSprite == null ? nameof(slotSprite)
                : cardBackSprite == null ? nameof(cardBackSprite)
                : null;
            if (missing != null)
            {
                return false;
            }

            // Always checks 52 indices regardless of array length, so an array resized to 40 fails
            // with cardFaceSprites[40].
            for (int card = 0; card < 52; card++)
            {
                if (GetCardFace(card) == null)
                {
                    missing = $"{nameof(cardFaceSprites)}[{card}]";
                    return false;
                }
            }

            return true;
        }
    }
}
