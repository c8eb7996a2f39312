/*
 * Reuses a fixed set of notes in turn: Show takes the next slot round-robin, so once every slot is
 * busy, the note placed longest ago is overwritten and starts again. Each note's components, age
 * and origin live in parallel arrays. EnsureCache builds these arrays, and they are indexed like
 * notes. Show switches the component on, and Update switches it off once no note is live, so idle
 * frames cost nothing. HideAll hides every note and stops updates at once.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    // Pooled rising labels for the franchise world panel: each note floats up over its life and vanishes on its own.
    // They do not take clicks, so buttons and links underneath stay usable while a note is on screen.
    // The pixel style steps the rise and fade instead of gliding them, and the positions are computed from
    // the age, never accumulated: nothing drifts, however old the note is.
    public sealed class FranchiseWorldFloatingTextLayer : MonoBehaviour
    {
        [SerializeField, Tooltip("Pooled notes: each is a RectTransform with an optional background Image and a TMP label child.")]
        private RectTransform[] notes = System.Array.Empty<RectTransform>();

        [SerializeField, Tooltip("Size the note's background to its text (sticky notes).")]
        private bool fitBackground;

        [SerializeField, Min(0.1f), Tooltip("Seconds a note lives (unscaled time).")]
        private float lifeSeconds = 1.1f;

        [SerializeField, Min(1), Tooltip("Animation steps over the life (the mockup moves in steps, not smoothly).")]
        private int steps = 11;

        [SerializeField, Tooltip("How far a note rises over its life, in canvas units.")]
        private float riseDistance = 84f;

        [SerializeField, Range(0f, 1f), Tooltip("Share of the life before the note starts to fade.")]
        private float fadeFrom = 0.7f;

        [SerializeField, Tooltip("Horizontal padding of a fitted background, per side.")]
        private float backgroundPadding = 16f;

        /// <summary>
        /// These arrays run parallel to notes; a null note leaves null or default entries at its
        /// index.
        /// </summary>
        private TMP_Text[] labels;
        private Image[] backgrounds;
        private CanvasGroup[] groups;
        private float[] ages;
        private Vector2[] origins;
        /// <summary>
        /// Slot that the next Show will use, wrapping at notes.Length.
        /// </summary>
        private int next;
        /// <summary>
        /// Count of live notes found in the last Update; when it reaches zero, Update disables the
        /// component.
        /// </summary>
        private int active;

        private void Awake()
        {
            // Builds the cache early, so every note has a non-blocking CanvasGroup before it is
            // first shown.
            EnsureCache();
            // Start with every note hidden and the layer idle.
            for (int index = 0; index < notes.Length; index++)
            {
                if (notes[index] != null)
                {
                    notes[index].gameObject.SetActive(false);
                }
            }
            enabled = false;
        }

        public RectTransform RectTransform => transform as RectTransform;

        // The note's text is fitted to the pixel face; the background takes the border colour
        // and the note's inner box (the first child) takes the fill.
        public void Show(Vector2 localPosition, string text, Color textColor, Color backgroundColor, Color borderColor)
        {
            Show(localPosition, text, textColor, backgroundColor, borderColor, false);
        }

        // As Show, but the note's right edge stays at the position, kept inside the layer.
        public void ShowRightAligned(Vector2 localPosition, string text, Color textColor, Color backgroundColor, Color borderColor)
        {
            Show(localPosition, text, textColor, backgroundColor, borderColor, true);
        }

        private void Show(Vector2 localPosition, string text, Color textColor, Color backgroundColor, Color borderColor, bool rightAligned)
        {
            // Show can run before Awake, for example on a layer that has never been active, so the
            // cache is built here too.
            EnsureCache();
            if (notes.Length == 0)
            {
                return;
            }

            int index = next;
            // The slot advances even when the note is null, so a missing entry is skipped rather
            // than blocking the pool.
            next = (next + 1) % notes.Length;
            RectTransform note = notes[index];
            if (note == null)
            {
                return;
            }

            TMP_Text label = labels[index];
            if (label != null)
            {
                // The font is fitted to the same string before it is assigned.
                FranchiseWorldText.FitDosFont(label, text);
                label.text = text;
                label.color = textColor;
            }
            Image border = backgrounds[index];
            if (border != null)
            {
                border.color = borderColor;
                Image fill;
                // The fill is the background's first child; a background with no children only
                // gets the border colour.
                if (border.transform.childCount > 0 && border.transform.GetChild(0).TryGetComponent(out fill))
                {
                    fill.color = backgroundColor;
                }
            }

            if (fitBackground && label != null)
            {
                float width = label.GetPreferredValues(text).x + backgroundPadding * 2f;
                // The width is rounded up to an even number. For example, a preferred width of 101
                // plus 32 of padding gives 133, and ceil(66.5) × 2 = 134.
                note.sizeDelta = new Vector2(Mathf.Ceil(width / 2f) * 2f, note.sizeDelta.y);
            }
            if (rightAligned)
            {
                Rect area = RectTransform.rect;
                // The note is shifted left by its own width and then clamped inside the layer.
                // Vertically, riseDistance is also reserved so the whole rise stays inside. In a
                // layer 600 wide, a note 134 wide at x 700 goes to 566 and is clamped to 466.
                localPosition.x = Mathf.Clamp(localPosition.x - note.sizeDelta.x, 0f, Mathf.Max(0f, area.width - note.sizeDelta.x));
                localPosition.y = Mathf.Clamp(localPosition.y, 0f, Mathf.Max(0f, area.height - note.sizeDelta.y - riseDistance));
            }
            // The origin is stored because Update computes each position from it rather than from
            // the moving anchoredPosition.
            origins[index] = localPosition;
            note.anchoredPosition = localPosition;
            ages[index] = 0f;
            // Alpha is reset because a reused slot may still hold a half-faded note.
            groups[index].alpha = 1f;
            // Last sibling draws the newest note above the older ones.
            note.SetAsLastSibling();
            note.gameObject.SetActive(true);
            // Enables Update, which switches itself off again once no note is left.
            enabled = true;
        }

        public void HideAll()
        {
            EnsureCache();
            for (int index = 0; index < notes.Length; index++)
            {
                if (notes[index] != null)
                {
                    notes[index].gameObject.SetActive(false);
                }
            }
            // Ages are left as they are; Show resets a note's age when it reuses it.
            enabled = false;
        }

        private void Update()
        {
            active = 0;
            float deltaTime = Time.unscaledDeltaTime;
            for (int index = 0; index < notes.Length; index++)
            {
                RectTransform note = notes[index];
                if (note == null || !note.gameObject.activeSelf)
                {
                    continue;
                }
                ages[index] += deltaTime;
                float progress = ages[index] / lifeSeconds;
                // An expired note is hidden and not counted as active.
                if (progress >= 1f)
                {
                    note.gameObject.SetActive(false);
                    continue;
                }
                active += 1;

                // Everything moves in steps: the age is floored to the nearest step of the life.
                float stepped = Mathf.Floor(progress * steps) / steps;
                // With 11 steps and a 1.1 s life, an age of 0.55 gives progress 0.5. That is
                // floored to 5/11 ≈ 0.455, so with riseDistance 84 the note sits about 38.2 units
                // above its origin.
                Vector2 anchored = origins[index] + new Vector2(0f, riseDistance * stepped);
                if (note.anchoredPosition != anchored)
                {
                    note.anchoredPosition = anchored;
                }
                // Alpha holds at 1 up to fadeFrom and then falls linearly to 0 at the end of the
                // life. With fadeFrom 0.7, stepped 9/11 ≈ 0.818 gives 1 − 0.118 / 0.3 ≈ 0.61.
                float alpha = stepped <= fadeFrom ? 1f : 1f - (stepped - fadeFrom) / (1f - fadeFrom);
                if (!Mathf.Approximately(groups[index].alpha, alpha))
                {
                    groups[index].alpha = alpha;
                }
            }

            if (active == 0)
            {
                enabled = false;
            }
        }

        private void EnsureCache()
        {
            // The cache is kept as long as its length matches notes; otherwise every array is
            // rebuilt and all ages and origins start from zero.
            if (labels != null && labels.Length == notes.Length)
            {
                return;
            }
            labels = new TMP_Text[notes.Length];
            backgrounds = new Image[notes.Length];
            groups = new CanvasGroup[notes.Length];
            ages = new float[notes.Length];
            origins = new Vector2[notes.Length];
            for (int index = 0; index < notes.Length; index++)
            {
                if (notes[index] == null)
                {
                    continue;
                }
                labels[index] = notes[index].GetComponentInChildren<TMP_Text>(true);
                backgrounds[index] = notes[index].GetComponent<Image>();
                // A note without a CanvasGroup gets one added, so Show and Update can use groups
                // for every non-null note.
                if (!notes[index].TryGetComponent(out groups[index]))
                {
                    groups[index] = notes[index].gameObject.AddComponent<CanvasGroup>();
                }
                // Notes are purely visual: they never block clicks.
                groups[index].blocksRaycasts = false;
                groups[index].interactable = false;
            }
        }
    }
}
