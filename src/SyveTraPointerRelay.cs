/*
 * Forwards the uGUI pointer enter, exit and click callbacks on its GameObject as C# events and
 * tracks a hover flag, so plain classes can react to pointer input without being components.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace InternetCafeIdle
{
    [DisallowMultipleComponent]
    public sealed class SyveTraPointerRelay : MonoBehaviour,
        IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
    {
        public event Action Entered;
        public event Action Exited;
        public event Action<PointerEventData> Clicked;

        public bool IsHovered { get; private set; }

        public void OnPointerEnter(PointerEventData eventData)
        {
            IsHovered = true;
            Entered?.Invoke();
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            // Exit is raised only after an enter, so a single hover never fires Exited twice.
            if (!IsHovered)
                return;

            IsHovered = false;
            Exited?.Invoke();
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            Clicked?.Invoke(eventData);
        }

        /// <summary>
        /// Disabling while hovered clears the flag and raises Exited, so a hidden object does not
        /// stay marked as hovered and listeners can undo hover effects.
        /// </summary>
        private void OnDisable()
        {
            if (IsHovered)
            {
                IsHovered = false;
                Exited?.Invoke();
            }
        }
    }
}
