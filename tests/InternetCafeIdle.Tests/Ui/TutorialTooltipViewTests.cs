/*
 * Builds a tutorial tooltip by hand (a panel with a TextMeshPro message and an action button) and
 * adds the view last. It then drives the tooltip with StandInPlayer frames to check the typewriter
 * reveal and the runtime skip button.
 */
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace InternetCafeIdle.Tests
{
    [Collection("Engine")]
    public class TutorialTooltipViewTests
    {
        private readonly TutorialTooltipView tooltip;
        private readonly TMP_Text message;

        public TutorialTooltipViewTests()
        {
            StandInPlayer.Reset(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
            // The prefab's bubble: a message label and an action button.
            var panel = new GameObject("Tooltip", typeof(RectTransform));
            var text = new GameObject("Message", typeof(RectTransform));
            text.transform.SetParent(panel.transform, false);
            message = text.AddComponent<TextMeshProUGUI>();
            var action = new GameObject("Action", typeof(RectTransform), typeof(Image), typeof(Button));
            action.transform.SetParent(panel.transform, false);
            tooltip = panel.AddComponent<TutorialTooltipView>();
        }

        [Fact]
        public void MessageTypesOutOverFramesThenReportsCompletion()
        {
            int completed = 0;
            tooltip.TypewriterCompleted += _ => completed++;

            tooltip.Show("Buy the starter PC");
            // After one 1/60 s frame the 18-character message must be partly shown: at least one
            // character and at most 17.
            StandInPlayer.Frame(1f / 60f);

            Assert.True(tooltip.IsTypewriterRunning);
            Assert.InRange(message.maxVisibleCharacters, 1, 17);

            // 120 more frames make two seconds for the reveal to finish; completion resets
            // maxVisibleCharacters to int.MaxValue and fires the event exactly once.
            StandInPlayer.Frames(120, 1f / 60f);

            Assert.False(tooltip.IsTypewriterRunning);
            Assert.Equal("Buy the starter PC", message.text);
            Assert.Equal(int.MaxValue, message.maxVisibleCharacters);
            Assert.Equal(1, completed);
        }

        [Fact]
        public void SkipButtonIsBuiltOnDemandAndRunsTheLatestCallback()
        {
            int skipped = 0;
            tooltip.Show("Welcome", false);

            Assert.True(tooltip.TryShowSkipButton(() => skipped += 10));
            // The second callback replaces the first, so one click adds 1, not 10 or 11.
            Assert.True(tooltip.TryShowSkipButton(() => skipped++));
            Button skip = tooltip.transform.Find("SkipButton (Runtime)").GetComponent<Button>();
            skip.OnPointerClick(new PointerEventData(null) { button = PointerEventData.InputButton.Left });

            Assert.Equal(1, skipped);
            Assert.NotNull(skip.GetComponent<ButtonClickSfx>());

            tooltip.HideSkipButton();
            // onClick.Invoke runs whatever listeners remain, so skipped staying 1 shows that
            // hiding detaches the callback.
            skip.onClick.Invoke();

            Assert.Equal(1, skipped);
        }
    }
}
