using System;
using System.Text;
using TMPro;
using UnityEngine;

namespace InternetCafeIdle
{
    // ==================================================================
    // Franchise world chat view.
    // Recent lines of one market in a label, oldest first, newest last.
    // The view only keeps a simple list per market. It owns the label's
    // rich text and drops the oldest lines when the text overflows.
    // ==================================================================
    public sealed class FranchiseWorldChatView : MonoBehaviour
    {
        [SerializeField] [Tooltip("Label that shows the lines (rich text, top aligned).")]
        private TMP_Text linesText;
        [SerializeField] [Min(1)] [Tooltip("Most lines kept before the oldest is dropped (lines that do not fit are dropped earlier).")]
        private int maxLines = 12;
        [SerializeField] [Min(0)] [Tooltip("Extra space between two lines, in em (TMP paragraph spacing).")]
        private float lineGap = 9;

        /// <summary>
        /// Hard cap of 32 lines, whatever maxLines says.
        /// </summary>
        private readonly string[] lines = new string[32];
        private readonly StringBuilder builder = new StringBuilder(512);
        private int count;
        private int ownerMarket = -1;

        /// <summary>
        /// lineGap is applied only here, so later changes to it do not reach the label.
        /// </summary>
        private void Awake()
        {
            if (linesText != null)
                linesText.paragraphSpacing = lineGap;
        }

        public int LineCount { get { return count; } }
        public int OwnerMarket { get { return ownerMarket; } }
        public event Action<int> MarketChanged;

        public void SetMarket(int market)
        {
            // Setting the same market is a no-op: the lines stay and no event fires.
            if (market == ownerMarket)
                return;
            ownerMarket = market;
            Clear();
            MarketChanged?.Invoke(market);
        }

        public void Clear()
        {
            count = 0;
            Apply();
        }

        // Most lines the view can hold: the configured max, never more than
        // the array; FitToField trims down further.
        public int Capacity { get { return Mathf.Min(maxLines, lines.Length); } }
        public event Action<int> RefillRequested;

        // Shrinking drops the oldest lines. Growing cannot invent lines, so
        // it asks for the current market to be refilled.
        public void SetMaxLines(int value)
        {
            value = Mathf.Max(1, value);
            int previous = maxLines;
            maxLines = value;
            int capacity = Capacity;
            // The newest lines are kept. With 12 lines and a new maximum of 8, the oldest 4 are
            // dropped.
            if (count > capacity)
            {
                int drop = count - capacity;
                for (int i = drop; i < count; i++)
                    lines[i - drop] = lines[i];
                count = capacity;
                Apply();
            }
            FitToField();
            // A refill is requested only when the limit grew and a market is shown.
            if (value > previous && ownerMarket >= 0)
                RefillRequested?.Invoke(ownerMarket);
        }

        // A wrapped line can make the text overflow the label:
        // drop from the oldest until the whole text is visible again
        private void FitToField()
        {
            if (linesText == null)
                return;
            // ForceMeshUpdate makes isTextOverflowing reflect the text just set. The loop keeps at
            // least one line even if that line still overflows.
            linesText.ForceMeshUpdate();
            while (count > 1 && linesText.isTextOverflowing)
            {
                for (int i = 1; i < count; i++)
                    lines[i - 1] = lines[i];
                count--;
                Apply();
                linesText.ForceMeshUpdate();
            }
        }

        public void AddLine(string richText)
        {
            if (string.IsNullOrEmpty(richText))
                return;
            // capped by the array size as well as the configured max
            int capacity = Mathf.Min(maxLines, lines.Length);
            // At capacity the oldest line is shifted out before the new one is appended.
            if (count >= capacity)
            {
                for (int i = 1; i < count; i++)
                    lines[i - 1] = lines[i];
                count--; // drop the oldest, the newest goes last
            }
            lines[count++] = richText;
            Apply();
            FitToField();
        }

        private void Apply()
        {
            if (linesText == null)
                return;
            builder.Length = 0;
            for (int i = 0; i < count; i++)
            {
                if (i > 0)
                    builder.Append('\n');
                builder.Append(lines[i]);
            }
            linesText.SetText(builder);
        }
    }
}
