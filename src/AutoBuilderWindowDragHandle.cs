using UnityEngine;
using UnityEngine.EventSystems;

namespace InternetCafeIdle
{
    // The title bar owns the drag, wired to the window's BeginWindowDrag and
    // DragWindow, as on the Cafe Operations caption bar.
    public sealed class AutoBuilderWindowDragHandle : MonoBehaviour, IBeginDragHandler, IDragHandler
    {
        [SerializeField]
        [Tooltip("Window moved by this title bar.")]
        private AutoBuilderWindowView view;

        /// <summary>
        /// Both handlers forward unchanged to the window. With no view assigned, dragging the title
        /// bar does nothing.
        /// </summary>
        public void OnBeginDrag(PointerEventData eventData)
        {
            if (view != null)
            {
                view.BeginWindowDrag(eventData);
            }
        }

        /// <summary>
        /// Unity only sends begin-drag to objects that also handle drag, so both interfaces stay on
        /// this one component.
        /// </summary>
        public void OnDrag(PointerEventData eventData)
        {
            if (view != null)
            {
                view.DragWindow(eventData);
            }
        }
    }
}
