/*
 * Relays pointer input on one board cell to its window: after Bind, pointer down and click report
 * the cell index and mouse button, while pointer up reports only the button.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// One Bombduster board cell. Forwards pointer down, pointer up and click
    /// events, with the pressed mouse button, to the owning
    /// <see cref="BombdusterWindowView"/>, and exposes the image that shows the
    /// cell's state sprite.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class BombdusterCellView : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerClickHandler
    {
        [SerializeField, Tooltip("Image that shows this cell's state sprite. Uses the Image on this GameObject when empty.")]
        private Image cellImage;

        private BombdusterWindowView owner;
        /// <summary>
        /// -1 until Bind assigns an index; down and click events are dropped while it stays
        /// negative.
        /// </summary>
        private int cellIndex = -1;

        public Image CellImage
        {
            get
            {
                // Falls back to the Image on this GameObject on first access and caches it.
                if (cellImage == null)
                {
                    cellImage = GetComponent<Image>();
                }

                return cellImage;
            }
        }

        public void Bind(BombdusterWindowView window, int index)
        {
            owner = window;
            cellIndex = index;
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            if (owner != null && cellIndex >= 0)
            {
                owner.HandleCellPointerDown(cellIndex, eventData.button);
            }
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            // Skips the index check, so a release reaches the window as soon as an owner is set.
            if (owner != null)
            {
                owner.HandleCellPointerUp(eventData.button);
            }
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (owner != null && cellIndex >= 0)
            {
                owner.HandleCellClicked(cellIndex, eventData.button);
            }
        }

        private void OnValidate()
        {
            // Fills the reference in the editor, so the serialized component carries it.
            if (cellImage == null)
            {
                cellImage = GetComponent<Image>();
            }
        }
    }
}
