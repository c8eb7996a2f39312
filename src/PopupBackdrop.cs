using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    // Dims the layer behind a popup and blocks clicks through it. The backdrop is either an
    // existing "Blocker" Image child of the layer or a new full-size child; clicking it closes
    // the popup.
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Image))]
    public sealed class PopupBackdrop : MonoBehaviour, IPointerClickHandler
    {
        // Translucent black so the layer darkens instead of bleaching.
        public static readonly Color DimColor = new Color(0f, 0f, 0f, 0.101960786f);

        public const string ObjectName = "PopupBackdrop";
        private const string AdoptedChildName = "Blocker";

        private Image image;
        private Action close;
        private Func<bool> isOpen;
        private Func<bool> canClose;

        // Find-or-adopt so every popup owner shares one component per layer. Callbacks are
        // replaced on every call.
        public static PopupBackdrop Attach(Transform layer, Action close, Func<bool> isOpen = null, Func<bool> canClose = null)
        {
            if (layer == null)
            {
                return null;
            }

            // Only direct children of the layer are searched.
            PopupBackdrop backdrop = FindChildBackdrop(layer);
            if (backdrop == null)
            {
                Transform blocker = layer.Find(AdoptedChildName);
                Image blockerImage = blocker != null ? blocker.GetComponent<Image>() : null;
                // A "Blocker" child is adopted only if it has an Image. Otherwise a new full-size
                // child is created beside it.
                GameObject host = blockerImage != null ? blockerImage.gameObject : CreateBackdropObject(layer);
                backdrop = host.AddComponent<PopupBackdrop>();
            }

            backdrop.close = close;
            backdrop.isOpen = isOpen;
            backdrop.canClose = canClose;
            // As first sibling it draws under the popup content, so only clicks outside the popup
            // reach the backdrop.
            backdrop.transform.SetAsFirstSibling();
            backdrop.Sync();
            return backdrop;
        }

        private static PopupBackdrop FindChildBackdrop(Transform layer)
        {
            for (int index = 0; index < layer.childCount; index++)
            {
                PopupBackdrop child = layer.GetChild(index).GetComponent<PopupBackdrop>();
                if (child != null)
                {
                    return child;
                }
            }

            return null;
        }

        private static GameObject CreateBackdropObject(Transform layer)
        {
            GameObject host = new GameObject(ObjectName, typeof(RectTransform), typeof(Image));
            RectTransform rect = (RectTransform)host.transform;
            rect.SetParent(layer, false);
            // Stretch anchors with zero offsets make the backdrop fill the layer.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            return host;
        }

        private void Awake()
        {
            EnsureImage();
        }

        private void OnEnable()
        {
            Sync();
        }

        // The owning panel can close itself without going through this component; poll the
        // visibility check instead of demanding a callback.
        private void Update()
        {
            // Without an isOpen check, the image stays enabled and nothing needs polling.
            if (isOpen != null)
            {
                Sync();
            }
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || close == null)
            {
                return;
            }

            // Covers a click that arrives before the next Sync has hidden the backdrop of a popup
            // that is already closed.
            if (isOpen != null && !isOpen.Invoke())
            {
                return;
            }

            // Without canClose the backdrop always closes the popup. When canClose returns false,
            // the popup stays open and the click is still swallowed.
            if (canClose == null || canClose.Invoke())
            {
                close();
            }
        }

        private void Sync()
        {
            EnsureImage();
            // A closed popup disables the image, which stops both the dimming and the click
            // blocking.
            image.enabled = isOpen == null || isOpen.Invoke();
        }

        private void EnsureImage()
        {
            if (image != null)
            {
                return;
            }

            image = GetComponent<Image>();
            // Runs once per component, so an adopted Blocker's own color is replaced with the dim
            // color.
            image.color = DimColor;
            image.raycastTarget = true;
        }
    }
}
