/*
 * Builds the end-of-run screen: a full-screen dim overlay with a centred panel showing a title,
 * the elapsed time, the reward, a message and two buttons. A small audio helper forwards clicks
 * and hovers to the UI sound service and spaces out hover sounds. The panel is built hidden. Show
 * stores the result, activates the panel, brings it to the front and fills in the localized text.
 * Tick then runs a short scale-in, and RefreshLocalizedContent can be called again when the
 * language changes. The buttons only raise events, so the owner decides what each choice does.
 */
using System;
using InternetCafeIdle.Numbers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    internal static class SyveTraAudio
    {
        private const float HoverCooldownSeconds = 0.08f;

        /// <summary>
        /// This value is static, so a single cooldown is shared by every hover source. It uses
        /// unscaled time, so it keeps working while game time is paused or scaled.
        /// </summary>
        private static float nextHoverTime;

        /// <summary>
        /// A null clip plays nothing at all. PlayClick, by contrast, passes null on to the service.
        /// </summary>
        public static void Play(AudioClip clip, float volumeScale = 1f)
        {
            UiSfxService service = UiSfxService.Instance;
            if (clip == null || service == null)
            {
                return;
            }

            service.PlayButtonClick(clip, volumeScale);
        }

        public static void PlayClick()
        {
            UiSfxService service = UiSfxService.Instance;
            if (service != null)
            {
                service.PlayButtonClick(null);
            }
        }

        /// <summary>
        /// Example: a hover at 1.00 s plays and sets the next allowed time to 1.08 s. A hover at
        /// 1.05 s is dropped and does not extend the wait.
        /// </summary>
        public static void PlayHover()
        {
            UiSfxService service = UiSfxService.Instance;
            if (service == null || Time.unscaledTime < nextHoverTime)
            {
                return;
            }

            nextHoverTime = Time.unscaledTime + HoverCooldownSeconds;
            service.PlayButtonHover(null);
        }
    }

    internal sealed class SyveTraCompletionPanel
    {
        private const float Px = 4f;
        private const float PanelWidth = 920f;
        private const float PanelHeight = 600f;
        private const float LineSpacing = 22f;
        private const float ButtonWidth = 368f;
        private const float ButtonHeight = 56f;
        private const string TitleKey = "syvetra.complete.title";
        private const string TimeKey = "syvetra.complete.time";
        private const string RewardKey = "syvetra.complete.reward";
        private const string NoRewardKey = "syvetra.complete.no_reward";
        private const string MessageKey = "syvetra.complete.message";
        private const string FullGameKey = "syvetra.complete.full_game";
        private const string PlayAgainKey = "syvetra.complete.play_again";

        private readonly SyveTraTheme theme;
        private readonly RectTransform root;
        private readonly RectTransform panel;
        private readonly TextMeshProUGUI titleLabel;
        private readonly TextMeshProUGUI timeLabel;
        private readonly TextMeshProUGUI rewardLabel;
        private readonly TextMeshProUGUI messageLabel;
        private readonly TextMeshProUGUI fullGameLabel;
        private readonly TextMeshProUGUI playAgainLabel;
        /// <summary>
        /// Holds the completion passed to Show. RefreshLocalizedContent formats all of its text
        /// from this value.
        /// </summary>
        private SyveTraCompletionResult result;
        /// <summary>
        /// Reset by Show. Tick advances it to drive the 0.3 s scale-in.
        /// </summary>
        private float appearTimer;

        public SyveTraCompletionPanel(
            RectTransform parent,
            SyveTraTheme theme,
            Material outlinedMaterial)
        {
            this.theme = theme;
            Image dim = SyveTraUi.CreateImage(
                "Completion",
                parent,
                theme.WhiteSprite,
                new Color32(2, 8, 18, 170),
                true);
            // The stretched dim image is the root that Show and Hide toggle, so the overlay and
            // the panel appear and disappear together.
            root = SyveTraUi.Stretch(dim.rectTransform);

            Image backing = SyveTraUi.CreateSliced(
                "Panel",
                root,
                theme.TooltipSprite,
                1f,
                true);
            panel = backing.rectTransform;
            panel.anchorMin = new Vector2(0.5f, 0.5f);
            panel.anchorMax = new Vector2(0.5f, 0.5f);
            panel.pivot = new Vector2(0.5f, 0.5f);
            panel.anchoredPosition = Vector2.zero;
            // The panel has a fixed 920 by 600 size, anchored and pivoted at the centre. Every
            // placement below is measured from its top-left corner.
            panel.sizeDelta = new Vector2(PanelWidth, PanelHeight);

            TMP_FontAsset font = theme.GameFont;
            const float textInset = 48f;
            const float textWidth = PanelWidth - textInset * 2f;

            RectTransform bubbleLeft = SyveTraUi.CreateImage(
                "BubbleLeft",
                panel,
                theme.GetBubbleSprite(SyveTraBubbleType.Gold),
                Color.white,
                false).rectTransform;
            SyveTraUi.PlaceTopLeft(bubbleLeft, textInset, 28f, 96f, 96f);

            RectTransform bubbleRight = SyveTraUi.CreateImage(
                "BubbleRight",
                panel,
                theme.GetBubbleSprite(SyveTraBubbleType.Emerald),
                Color.white,
                false).rectTransform;
            // The right bubble sits at 920 - 48 - 96 = 776, which mirrors the left bubble's 48 px
            // inset.
            SyveTraUi.PlaceTopLeft(bubbleRight, PanelWidth - textInset - 96f, 28f, 96f, 96f);

            titleLabel = SyveTraUi.CreateText(
                "Title",
                panel,
                font,
                outlinedMaterial,
                64f,
                SyveTraUi.TextWhite,
                TextAlignmentOptions.Center);
            titleLabel.enableAutoSizing = true;
            titleLabel.fontSizeMin = 36f;
            titleLabel.fontSizeMax = 64f;
            // The title starts at x 160 and is 600 wide, so it clears both bubbles, whose outer
            // edges reach 48 + 96 = 144 from each side.
            SyveTraUi.PlaceTopLeft(
                titleLabel.rectTransform,
                160f,
                36f,
                PanelWidth - 320f,
                80f);

            timeLabel = SyveTraUi.CreateText(
                "Time",
                panel,
                font,
                outlinedMaterial,
                32f,
                SyveTraUi.TextSoft,
                TextAlignmentOptions.Center);
            SyveTraUi.PlaceTopLeft(timeLabel.rectTransform, textInset, 136f, textWidth, 40f);

            rewardLabel = SyveTraUi.CreateText(
                "Reward",
                panel,
                font,
                outlinedMaterial,
                38f,
                SyveTraUi.MoneyGreen,
                TextAlignmentOptions.Center);
            // Reward text wraps and shrinks from 38 down to 26 so that long formatted amounts fit
            // in two lines' worth of height.
            rewardLabel.textWrappingMode = TextWrappingModes.Normal;
            rewardLabel.lineSpacing = LineSpacing;
            rewardLabel.enableAutoSizing = true;
            rewardLabel.fontSizeMin = 26f;
            rewardLabel.fontSizeMax = 38f;
            SyveTraUi.PlaceTopLeft(
                rewardLabel.rectTransform,
                textInset,
                188f,
                textWidth,
                80f);

            messageLabel = SyveTraUi.CreateText(
                "Message",
                panel,
                font,
                null,
                28f,
                SyveTraUi.TextSoft,
                TextAlignmentOptions.Top);
            messageLabel.textWrappingMode = TextWrappingModes.Normal;
            messageLabel.lineSpacing = LineSpacing;
            messageLabel.enableAutoSizing = true;
            messageLabel.fontSizeMin = 20f;
            messageLabel.fontSizeMax = 28f;
            SyveTraUi.PlaceTopLeft(
                messageLabel.rectTransform,
                textInset + 16f,
                288f,
                textWidth - 32f,
                184f);

            float buttonY = 508f;
            float buttonGap = 32f;
            // The button pair is centred: (920 - 736 - 32) / 2 = 76. The second button starts at
            // 76 + 368 + 32 = 476 and ends at 844, which leaves 76 on each side. The row spans y
            // 508 to 564, inside the 600 height.
            float pairLeft = (PanelWidth - ButtonWidth * 2f - buttonGap) * 0.5f;
            fullGameLabel = CreateButton(
                "FullGameButton",
                pairLeft,
                buttonY,
                font,
                outlinedMaterial,
                SyveTraUi.AccentOrange,
                () => FullGameRequested?.Invoke());

            playAgainLabel = CreateButton(
                "PlayAgainButton",
                pairLeft + ButtonWidth + buttonGap,
                buttonY,
                font,
                outlinedMaterial,
                SyveTraUi.TextWhite,
                () => PlayAgainRequested?.Invoke());

            root.gameObject.SetActive(false);
        }

        public event Action FullGameRequested;
        public event Action PlayAgainRequested;

        /// <summary>
        /// Reads only the root's own active flag, so an inactive parent does not make this false.
        /// </summary>
        public bool IsVisible => root.gameObject.activeSelf;

        public void Show(SyveTraCompletionResult completion)
        {
            result = completion;
            appearTimer = 0f;
            root.gameObject.SetActive(true);
            // Moving the root to the last sibling draws the overlay above the other UI under the
            // same parent.
            root.SetAsLastSibling();
            RefreshLocalizedContent();
        }

        public void Hide()
        {
            if (root.gameObject.activeSelf)
            {
                root.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Uses an ease-out curve. Example: at 0.15 s, t = 0.5, eased = 0.75 and scale = 0.85 +
        /// 0.15 × 0.75 = 0.9625. From 0.3 s on, the scale stays at 1. The owner must call this
        /// every frame while the panel is visible.
        /// </summary>
        public void Tick(float deltaTime)
        {
            if (!IsVisible)
            {
                return;
            }

            appearTimer += deltaTime;
            float t = Mathf.Clamp01(appearTimer / 0.3f);
            float eased = 1f - (1f - t) * (1f - t);
            float scale = Mathf.Lerp(0.85f, 1f, eased);
            panel.localScale = new Vector3(scale, scale, 1f);
        }

        public void RefreshLocalizedContent()
        {
            SyveTraUi.SetText(titleLabel, Loc.Get(TitleKey));
            SyveTraUi.SetText(
                timeLabel,
                Loc.Format(TimeKey, SyveTraUi.FormatClock(result.ElapsedSeconds)));

            // A reward line is shown only for a total above zero. Otherwise the no-reward text is
            // used, and the color is set again each time because it can switch between refreshes.
            bool hasReward = result.RunTotal > BigDouble.Zero;
            SyveTraUi.SetText(
                rewardLabel,
                hasReward
                    ? Loc.Format(RewardKey, BigDoubleFormatter.FormatMoney(result.RunTotal))
                    : Loc.Get(NoRewardKey));
            SyveTraUi.SetColor(rewardLabel, hasReward ? SyveTraUi.MoneyGreen : SyveTraUi.TextSoft);
            SyveTraUi.SetText(messageLabel, Loc.Get(MessageKey));
            SyveTraUi.SetText(fullGameLabel, Loc.Get(FullGameKey));
            SyveTraUi.SetText(playAgainLabel, Loc.Get(PlayAgainKey));
        }

        /// <summary>
        /// Returns the label so the caller can set its text later. The sliced frame is the pointer
        /// target and carries the hover and click handlers.
        /// </summary>
        private TextMeshProUGUI CreateButton(
            string name,
            float x,
            float y,
            TMP_FontAsset font,
            Material material,
            Color color,
            Action onClick)
        {
            Image frame = SyveTraUi.CreateSliced(name, panel, theme.ButtonSprite, 1f, true);
            SyveTraUi.PlaceTopLeft(frame.rectTransform, x, y, ButtonWidth, ButtonHeight);
            TextMeshProUGUI label = SyveTraUi.CreateText(
                "Label",
                frame.rectTransform,
                font,
                material,
                36f,
                color,
                TextAlignmentOptions.Center);
            SyveTraUi.Stretch(label.rectTransform);
            label.rectTransform.offsetMin = new Vector2(12f, 0f);
            // Insets the label 12 px on each side so auto-sized text stays clear of the frame
            // border.
            label.rectTransform.offsetMax = new Vector2(-12f, 0f);
            label.enableAutoSizing = true;
            label.fontSizeMin = 22f;
            label.fontSizeMax = 36f;

            SyveTraPointerRelay relay = frame.gameObject.AddComponent<SyveTraPointerRelay>();
            relay.Entered += () =>
            {
                SyveTraAudio.PlayHover();
                SyveTraUi.SetSprite(
                    frame,
                    theme.ButtonHoverSprite != null ? theme.ButtonHoverSprite : theme.ButtonSprite);
            };
            relay.Exited += () => SyveTraUi.SetSprite(frame, theme.ButtonSprite);
            relay.Clicked += eventData =>
            {
                // Only the left mouse button plays the click sound and runs the action. Other
                // buttons are ignored.
                if (eventData.button == UnityEngine.EventSystems.PointerEventData.InputButton.Left)
                {
                    SyveTraAudio.PlayClick();
                    onClick();
                }
            };
            return label;
        }
    }
}
