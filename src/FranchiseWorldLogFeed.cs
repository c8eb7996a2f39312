using UnityEngine;
using UnityEngine.EventSystems;

namespace InternetCafeIdle
{
    /// <summary>
    /// Shell state of one log row. The feed owns it and the attached CafeLogView shows
    /// it. A call row carries its CallId, market, city, state and reward. BlinkText is
    /// the alternate body shown during the blink phase, and Text is the plain body.
    /// </summary>
    public sealed class FranchiseWorldLogEntry
    {
        public FranchiseWorldLogKind Kind;
        public FranchiseWorldChatLine Chat;
        public FranchiseWorldHqLine Hq;
        public int A;
        public int B;
        public int C;
        public int CallId;
        public int CallMarket;
        public int CallCity;
        public FranchiseWorldCallLineState CallState;
        public FranchiseWorldCallReward Reward;
        public int Amount;
        public Numbers.BigDouble Cash;
        public string Text;
        public string BlinkText;
        public string TooltipTitle;
        public string TooltipBody;

        // Attached state, owned by the feed: the row view of the CURRENT holder, plus
        // whether the blink phase currently shows BlinkText instead of Text.
        internal CafeLogTextItemView Item;
        internal bool ShowingBlink;
    }

    /// <summary>
    /// Feeds Franchise World messages into the customer log (CafeLogView). It records
    /// every message. It shows messages at once unless the pointer is over the log;
    /// held-back messages keep their order and show when the pointer leaves. Calls
    /// always show. The feed keeps at most 14 visible rows and blinks ringing calls.
    /// </summary>
    public sealed class FranchiseWorldLogFeed
    {
        /// <summary>Visible rows at once (the customer log capacity).</summary>
        public const int MaxLines = 14;

        /// <summary>Recorded-but-unshown cap while held back (memory bound).</summary>
        private const int MaxPending = 32;

        private readonly System.Action<FranchiseWorldLogEntry> render;
        private readonly System.Action<FranchiseWorldLogEntry> clicked;

        private CafeLogView view;
        private RectTransform hoverRect;
        private Camera hoverCamera;
        private bool holding;
        private float blinkClock;
        private bool blinkPhase;

        // shown: oldest at index 0, at most MaxLines. pending: recorded messages the
        // feed held back, oldest first, flushed the moment it may show again.
        private readonly System.Collections.Generic.List<FranchiseWorldLogEntry> shown =
            new System.Collections.Generic.List<FranchiseWorldLogEntry>(MaxLines + 1);
        /// <summary>
        /// Full pending drops its oldest entry, so the capacity is never exceeded.
        /// </summary>
        private readonly System.Collections.Generic.List<FranchiseWorldLogEntry> pending =
            new System.Collections.Generic.List<FranchiseWorldLogEntry>(MaxPending);

        /// <summary>Blink interval in seconds.</summary>
        public float BlinkSeconds { get; set; } = 0.4f;

        public FranchiseWorldLogFeed(
            System.Action<FranchiseWorldLogEntry> render,
            System.Action<FranchiseWorldLogEntry> clicked)
        {
            this.render = render;
            this.clicked = clicked;
        }

        public bool IsAttached => view != null;
        public bool IsHolding => holding;

        /// <summary>Visible rows right now (shell test mirror).</summary>
        public int ShownCount => shown.Count;

        /// <summary>Held-back recorded messages (shell test mirror).</summary>
        public int PendingCount => pending.Count;

        /// <summary>Every message the feed has shown since construction (shell test mirror).</summary>
        public int LinesShown { get; private set; }

        public FranchiseWorldLogEntry GetShown(int k) => shown[k];

        /// <summary>
        /// Attaches the console log of the shop screen. It hides the customer lines and
        /// re-sends the visible messages without animation. Null detaches.
        /// </summary>
        public void Attach(CafeLogView target)
        {
            if (target == view)
            {
                return;
            }

            // Detaching first moves the held-back messages into the record and hands
            // the customer lines back to the old log.
            Detach();
            if (target == null)
            {
                return;
            }

            view = target;
            hoverRect = target.transform as RectTransform;
            Canvas canvas = target.GetComponentInParent<Canvas>();
            // RectangleContainsScreenPoint needs a null camera for overlay canvases and the canvas
            // camera otherwise.
            hoverCamera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
            view.SetCustomerLinesHidden(true);
            for (int k = 0; k < shown.Count; k++)
            {
                // CreateItem skips records that already have a view.
                CreateItem(shown[k], animate: false);
            }
        }

        /// <summary>Drops every visible row and every held-back message.</summary>
        public void Clear()
        {
            for (int k = 0; k < shown.Count; k++)
            {
                // Without a view, the records only lose their views.
                if (shown[k].Item != null && view != null)
                {
                    view.RemoveExternalLine(shown[k].Item);
                }

                shown[k].Item = null;
            }

            shown.Clear();
            pending.Clear();
        }

        /// <summary>Moves the held-back messages into the record. Then removes every shell row and gives the log back to the customer simulation.</summary>
        public void Detach()
        {
            if (view == null)
            {
                return;
            }

            // Held messages go into the record without views, in arrival order. They are trimmed
            // to MaxLines and count in LinesShown.
            Flush(show: false);
            for (int k = 0; k < shown.Count; k++)
            {
                if (shown[k].Item != null)
                {
                    view.RemoveExternalLine(shown[k].Item);
                    shown[k].Item = null;
                }
            }

            view.SetCustomerLinesHidden(false);
            view = null;
            hoverRect = null;
            // The next attach starts without a hold, and pending is already empty.
            holding = false;
        }

        /// <summary>Records a message. It shows now, or is held back while the log is hovered; calls always show.</summary>
        public void Push(FranchiseWorldLogEntry entry)
        {
            if (entry == null)
            {
                return;
            }

            // Calls skip the hold, so a call can appear before messages that arrived earlier but
            // were held back.
            if (holding && entry.Kind != FranchiseWorldLogKind.Call)
            {
                if (pending.Count >= MaxPending)
                {
                    // When the hold is full, the oldest held message is dropped for good and never
                    // counted.
                    pending.RemoveAt(0);
                }

                pending.Add(entry);
                return;
            }

            Show(entry, showsNow: true);
        }

        /// <summary>
        /// Updates the hover hold from the pointer position and advances the call
        /// blink clock.
        /// </summary>
        public void Tick(Vector2 pointer, float deltaTime)
        {
            // Holding is possible only while attached, the log is active and the pointer is inside
            // it.
            bool now = view != null && hoverRect != null && view.isActiveAndEnabled
                && RectTransformUtility.RectangleContainsScreenPoint(hoverRect, pointer, hoverCamera);
            if (now != holding)
            {
                holding = now;
                if (!now)
                {
                    Flush(show: true);
                }
            }

            blinkClock += deltaTime;
            if (blinkClock < BlinkSeconds)
            {
                return;
            }

            // Reset to zero rather than reduced, so a tick longer than BlinkSeconds still toggles
            // only once. With 0.4 s, ringing rows swap bodies about every 0.4 s.
            blinkClock = 0f;
            blinkPhase = !blinkPhase;
            for (int k = 0; k < shown.Count; k++)
            {
                FranchiseWorldLogEntry entry = shown[k];
                // A row whose blink no longer applies, such as a call that stopped ringing, falls
                // back to Text on the next toggle.
                bool wantBlink = blinkPhase && entry.Kind == FranchiseWorldLogKind.Call
                    && entry.CallState == FranchiseWorldCallLineState.Ringing && entry.BlinkText != null;
                if (entry.Item != null && wantBlink != entry.ShowingBlink)
                {
                    entry.ShowingBlink = wantBlink;
                    entry.Item.SetBodyText(wantBlink ? entry.BlinkText : entry.Text, false, 36f);
                }
            }
        }

        /// <summary>Rebuilds one shown row's text and tooltip from its record (the caller filled the record first).</summary>
        public void Refresh(FranchiseWorldLogEntry entry)
        {
            // Apply resets the blink, so the row shows Text again until the next blink toggle.
            render(entry);
            Apply(entry);
        }

        /// <summary>Re-renders every record (shown and held back) from its arrival context under the now applied language.</summary>
        public void RefreshAll()
        {
            for (int k = 0; k < shown.Count; k++)
            {
                Refresh(shown[k]);
            }

            for (int k = 0; k < pending.Count; k++)
            {
                // Held records have no view yet, so they are only re-rendered.
                render(pending[k]);
            }
        }

        /// <summary>The newest shown call row with this id, or null.</summary>
        public FranchiseWorldLogEntry FindCall(int callId)
        {
            // Searches from the end because the newest row is last.
            for (int k = shown.Count - 1; k >= 0; k--)
            {
                if (shown[k].Kind == FranchiseWorldLogKind.Call && shown[k].CallId == callId)
                {
                    return shown[k];
                }
            }

            return null;
        }

        internal void HandleClick(FranchiseWorldLogEntry entry)
        {
            clicked?.Invoke(entry);
        }

        private void Flush(bool show)
        {
            for (int k = 0; k < pending.Count; k++)
            {
                Show(pending[k], show);
            }

            pending.Clear();
        }

        private void Show(FranchiseWorldLogEntry entry, bool showsNow)
        {
            // Rendered before the view is created, so the new row gets the current Text.
            render(entry);
            shown.Add(entry);
            LinesShown++;

            // Rows beyond the cap drop off the top. When the new row gets a view, the
            // first dropped row's view is reused for it.
            CafeLogTextItemView reuse = null;
            // Only the first dropped view is reused, and only when the new row gets a view. Every
            // other dropped view is removed.
            while (shown.Count > MaxLines)
            {
                FranchiseWorldLogEntry info = shown[0];
                shown.RemoveAt(0);
                if (info.Item != null && view != null)
                {
                    if (reuse == null && showsNow)
                    {
                        reuse = info.Item;
                    }
                    else
                    {
                        view.RemoveExternalLine(info.Item);
                    }
                }

                // The dropped record must lose its view, because the reused view now belongs to
                // the new record. Otherwise Refresh or blinking on the dropped record would
                // rewrite the new row.
                info.Item = null;
            }

            if (showsNow)
            {
                CreateItem(entry, animate: true, reuse: reuse);
            }
        }

        private void CreateItem(FranchiseWorldLogEntry entry, bool animate, CafeLogTextItemView reuse = null)
        {
            if (view == null || entry.Item != null)
            {
                return;
            }

            // Only chat rows animate in.
            entry.Item = view.AddExternalLine(entry.Text, entry.TooltipTitle, entry.TooltipBody, animate: animate && entry.Kind == FranchiseWorldLogKind.Chat, reuse: reuse);
            // The log may return a different view than the one offered.
            if (reuse != null && entry.Item != reuse)
            {
                // The log did not reuse the view; remove it so it does not stay
                // behind as an unowned row.
                view.RemoveExternalLine(reuse);
            }

            // A new row always starts on its plain Text.
            entry.ShowingBlink = false;
            if (entry.Item == null)
            {
                return;
            }

            // A reused view already carries a link. Rebinding it points its clicks at the new
            // record.
            if (!entry.Item.TryGetComponent(out FranchiseWorldLogLink link))
            {
                link = entry.Item.gameObject.AddComponent<FranchiseWorldLogLink>();
            }

            link.Bind(this, entry);
        }

        private void Apply(FranchiseWorldLogEntry entry)
        {
            if (entry.Item == null)
            {
                return;
            }

            entry.ShowingBlink = false;
            entry.Item.SetBodyText(entry.Text, false, 36f);
            entry.Item.SetTooltipContent(entry.TooltipTitle, entry.TooltipBody);
        }
    }

    /// <summary>
    /// Row hit target: a left click hands the entry to the feed's click handler.
    /// </summary>
    public sealed class FranchiseWorldLogLink : MonoBehaviour, IPointerClickHandler
    {
        private FranchiseWorldLogFeed feed;
        private FranchiseWorldLogEntry entry;

        public FranchiseWorldLogEntry Entry => entry;

        internal void Bind(FranchiseWorldLogFeed owner, FranchiseWorldLogEntry line)
        {
            feed = owner;
            entry = line;
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            // Only the left button hands the record on.
            if (feed != null && entry != null && eventData.button == PointerEventData.InputButton.Left)
            {
                feed.HandleClick(entry);
            }
        }
    }
}
