/*
 * Turns Unity EventSystem pointer callbacks on a card object into C# events, forwarding
 * left-button clicks and the three drag phases with the view itself and the raw pointer data as
 * arguments. Card and Slot are plain settable state that listeners can read from the sender;
 * nothing in this class reads them.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace InternetCafeIdle
{
    // The input handling for clicking and dragging a card. Left-button clicks and drags are
    // passed on through events to whoever listens to them.
    [DisallowMultipleComponent]
    public sealed class SolitaireCardView :
        MonoBehaviour,
        IPointerClickHandler,
        IInitializePotentialDragHandler,
        IBeginDragHandler,
        IDragHandler,
        IEndDragHandler
    {
        /// <summary>
        /// Starts at -1 until a caller assigns a card.
        /// </summary>
        public int Card { get; set; } = -1;
        public SolitairePile Slot { get; set; }

        public event Action<SolitaireCardView, PointerEventData> Clicked;
        public event Action<SolitaireCardView, PointerEventData> DragStarted;
        public event Action<SolitaireCardView, PointerEventData> Dragged;
        public event Action<SolitaireCardView, PointerEventData> DragEnded;

        public void OnPointerClick(PointerEventData eventData)
        {
            // Other buttons raise nothing, and an event with no subscribers is skipped by the
            // null-conditional call.
            if (eventData.button == PointerEventData.InputButton.Left)
            {
                Clicked?.Invoke(this, eventData);
            }
        }

        public void OnInitializePotentialDrag(PointerEventData eventData)
        {
            // Forcing the drag threshold on means a small pointer movement stays a click instead
            // of starting a drag.
            eventData.useDragThreshold = true;
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left)
            {
                DragStarted?.Invoke(this, eventData);
            }
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left)
            {
                Dragged?.Invoke(this, eventData);
            }
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left)
            {
                DragEnded?.Invoke(this, eventData);
            }
        }
    }
}
