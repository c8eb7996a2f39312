/*
 * Shows one or two trait icons that rise and fade over 1.35 seconds, driven by the caller's Tick
 * rather than by Update. Activate builds the two child renderers on first use, resets the timer
 * and places the icons, Tick moves and fades them, and the popup deactivates its own GameObject
 * when time runs out. IsActive tells a caller whether the popup is still running.
 */
using UnityEngine;

namespace InternetCafeIdle
{
    public sealed class CafeWorldTraitPopup : MonoBehaviour
    {
        private SpriteRenderer firstIcon;
        private SpriteRenderer secondIcon;
        private float remainingSeconds;
        private float durationSeconds;
        private Vector3 origin;

        public bool IsActive { get; private set; }

        public void Activate(Vector3 worldPosition, Sprite first, Sprite second, int sortingOrder)
        {
            EnsureVisuals();
            origin = worldPosition;
            transform.position = origin;
            durationSeconds = 1.35f;
            remainingSeconds = durationSeconds;
            IsActive = true;
            gameObject.SetActive(true);
            bool hasSecond = second != null;
            // With a second sprite the icons sit 0.18 units left and right of the origin; with
            // only one, the first is centred and ConfigureIcon disables the second.
            Vector3 firstOffset = hasSecond ? new Vector3(-0.18f, 0f, 0f) : Vector3.zero;
            Vector3 secondOffset = hasSecond ? new Vector3(0.18f, 0f, 0f) : Vector3.zero;
            ConfigureIcon(firstIcon, first, firstOffset, sortingOrder);
            ConfigureIcon(secondIcon, second, secondOffset, sortingOrder);
        }

        public void Tick(float deltaTime)
        {
            if (!IsActive) return;
            // Negative deltas are clamped to zero so the popup never runs backwards.
            remainingSeconds -= Mathf.Max(0f, deltaTime);
            // Progress runs from 0 to 1 over the duration; with 0.675 of 1.35 seconds left,
            // progress is 0.5 and the icons are lifted 0.225 units.
            float progress = 1f - Mathf.Clamp01(remainingSeconds / durationSeconds);
            transform.position = origin + Vector3.up * Mathf.Lerp(0f, 0.45f, progress);
            // Alpha stays 1 until progress reaches 0.65, then falls linearly to 0 at 1; at
            // progress 0.825 alpha is 0.5.
            float alpha = 1f - Mathf.InverseLerp(0.65f, 1f, progress);
            SetAlpha(firstIcon, alpha);
            SetAlpha(secondIcon, alpha);
            if (remainingSeconds <= 0f) Deactivate();
        }

        public void Deactivate()
        {
            IsActive = false;
            remainingSeconds = 0f;
            gameObject.SetActive(false);
        }

        private void EnsureVisuals()
        {
            // Both icons are created together on the first Activate, so checking one is enough;
            // later activations reuse them.
            if (firstIcon != null) return;
            firstIcon = CreateIcon("TraitIconA");
            secondIcon = CreateIcon("TraitIconB");
        }

        private SpriteRenderer CreateIcon(string objectName)
        {
            var child = new GameObject(objectName);
            child.transform.SetParent(transform, false);
            return child.AddComponent<SpriteRenderer>();
        }

        private static void ConfigureIcon(SpriteRenderer renderer, Sprite sprite, Vector3 localPosition, int sortingOrder)
        {
            renderer.sprite = sprite;
            renderer.enabled = sprite != null;
            renderer.sortingOrder = sortingOrder;
            renderer.transform.localPosition = localPosition;
            renderer.transform.localScale = Vector3.one * 0.32f;
            // Resetting the colour to opaque white undoes the fade left over from the previous
            // run.
            renderer.color = Color.white;
        }

        private static void SetAlpha(SpriteRenderer renderer, float alpha)
        {
            Color color = renderer.color;
            color.a = alpha;
            renderer.color = color;
        }
    }
}
