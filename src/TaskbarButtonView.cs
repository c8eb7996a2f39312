using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Serialization;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// Runs two independent effects. A reveal flash borrows the selected visual; persistent
    /// attention swaps the icon sprite and waves the label. Attention uses unscaled time, and the
    /// flash uses scaled time.
    /// </summary>
    public sealed class TaskbarButtonView : MonoBehaviour
    {
        [SerializeField, Tooltip("UGUI button controlled by this taskbar button view.")]
        private Button button;

        [SerializeField, Tooltip("Visual root enabled when this taskbar button is selected.")]
        private GameObject selectedVisual;

        [SerializeField, Tooltip("Optional icon image for this taskbar button.")]
        private Image icon;

        [SerializeField, Tooltip("Optional TextMeshPro label for this taskbar button.")]
        private TMPro.TMP_Text label;

        [SerializeField, Tooltip("Sprite shown on the Icon image while this button has no pending attention. If empty, the Icon's startup sprite is used.")]
        private Sprite normalIconSprite;

        [SerializeField, Tooltip("Sprite shown on the Icon image during the attention blink.")]
        private Sprite attentionIconSprite;

        [SerializeField, Tooltip("Seconds between each normal/attention icon swap while attention is active.")]
        private float attentionBlinkIntervalSeconds = 0.5f;

        [SerializeField, Tooltip("Seconds spent blinking the icon before showing the normal icon while attention is active.")]
        private float attentionBurstDurationSeconds = 1.2f;

        [SerializeField, Tooltip("Seconds spent showing the normal icon between attention icon bursts.")]
        private float attentionRestDurationSeconds = 0.75f;

        [SerializeField, Tooltip("Vertical TextMeshPro per-letter wave amplitude while attention is active, in UI pixels.")]
        private float attentionTextWaveAmplitudePixels = 2f;

        [SerializeField, Tooltip("Seconds for one full per-letter text wave while attention is active.")]
        private float attentionTextWaveCycleSeconds = 0.8f;

        [SerializeField, Tooltip("Wave phase offset between adjacent label characters, in radians.")]
        private float attentionTextWaveCharacterPhaseRadians = 0.65f;

        [SerializeField, FormerlySerializedAs("attentionBlinkCycles"),
         Tooltip("How many selected/unselected flashes play when this taskbar button first appears.")]
        private int revealBlinkCycles = 4;

        [SerializeField, Tooltip("Seconds between each selected/unselected flash while this taskbar button first appears.")]
        private float selectedVisualBlinkIntervalSeconds = 0.22f;

        private readonly List<UnityAction> managedClickListeners = new List<UnityAction>();
        private Coroutine revealBlinkRoutine;
        private Sprite startupIconSprite;
        private bool isSelected;
        private bool persistentAttentionActive;
        private float attentionCycleStartTime;
        private bool labelWaveApplied;
        private bool warnedMissingButton;
        /// <summary>
        /// A width of -1 means the authored sizes have not been captured yet.
        /// </summary>
        private float authoredWidth = -1f, authoredLabelWidth;

        public Button Button
        {
            get
            {
                if (!ResolveButton())
                {
                    return null;
                }

                return button;
            }
        }

        public float RevealEffectDurationSeconds
        {
            get
            {
                if (selectedVisual == null || revealBlinkCycles <= 0 || selectedVisualBlinkIntervalSeconds <= 0f)
                {
                    return 0f;
                }

                // Example: 4 cycles × 2 toggles × 0.22 s gives 1.76 s.
                return Mathf.Max(1, revealBlinkCycles) * 2f * selectedVisualBlinkIntervalSeconds;
            }
        }

        /// <summary>
        /// Resolves the target Button on this GameObject or its children.
        /// </summary>
        private void Awake()
        {
            // The startup sprite is captured before the attention refresh, so the normal-sprite
            // fallback exists when the icon is first reset.
            ResolveButton();
            CaptureStartupIconSprite();
            UpdateHoverSfxSuppression();
            RefreshPersistentAttentionVisuals();
        }

        /// <summary>
        /// Restores any persistent unread-attention visuals when the taskbar returns.
        /// </summary>
        private void OnEnable()
        {
            RefreshPersistentAttentionVisuals();
        }

        /// <summary>
        /// Stops unread-attention visuals while the taskbar is hidden.
        /// </summary>
        private void OnDisable()
        {
            // Only the visuals are reset; the attention flag and start time stay. OnEnable
            // therefore resumes the blink, with its phase still counted from the original start.
            // The one-shot reveal flash ends here, and the stable selected visual is restored.
            StopRevealBlinkEffect();
            ResetPersistentAttentionVisuals();
        }

        /// <summary>
        /// Advances the persistent unread-attention animation when needed.
        /// </summary>
        private void Update()
        {
            if (!persistentAttentionActive)
            {
                return;
            }

            RefreshPersistentAttentionVisuals();
        }

        /// <summary>
        /// Applies the selected visual state without interrupting other persistent indicators.
        /// </summary>
        public void SetSelected(bool selected)
        {
            isSelected = selected;
            UpdateHoverSfxSuppression();
            // While the reveal flash runs, the new selection is only stored. The routine applies
            // it when it finishes.
            if (revealBlinkRoutine == null)
            {
                ApplySelectedVisual(isSelected);
            }
        }

        /// <summary>
        /// Adapts the shared selected-visual object into a brief visibility reveal indicator.
        /// </summary>
        public void PlayAttentionEffect()
        {
            StopRevealBlinkEffect();

            // A coroutine cannot start on an inactive object. In that case, or with nothing to
            // flash, the stable selected state is shown instead.
            if (!isActiveAndEnabled || selectedVisual == null || revealBlinkCycles <= 0 || selectedVisualBlinkIntervalSeconds <= 0f)
            {
                ApplySelectedVisual(isSelected);
                return;
            }

            revealBlinkRoutine = StartCoroutine(PlayRevealBlinkRoutine());
        }

        /// <summary>
        /// Repeats the generic icon attention burst while a window has unread queued-window
        /// attention, or returns the icon to its normal sprite. This does not change text or color.
        /// </summary>
        public void SetAttention(bool active)
        {
            // A repeated true does not restart the cycle or reset its phase. A repeated false
            // still restores the normal visuals.
            if (persistentAttentionActive == active)
            {
                if (!active)
                {
                    ResetPersistentAttentionVisuals();
                }

                return;
            }

            persistentAttentionActive = active;

            if (persistentAttentionActive)
            {
                attentionCycleStartTime = Time.unscaledTime;
            }

            RefreshPersistentAttentionVisuals();
        }

        /// <summary>
        /// Shows or hides the taskbar button GameObject without changing its open/close state.
        /// </summary>
        public void SetVisible(bool visible)
        {
            // Stops the flash and attention before deactivating. Attention therefore stays off
            // after the button is shown again until SetAttention(true) is called.
            if (!visible)
            {
                StopRevealBlinkEffect();
                SetAttention(false);
            }

            gameObject.SetActive(visible);
        }

        public void SetLayoutWidth(float width)
        {
            if (!(transform is RectTransform rectTransform)) return;
            // The first call captures the authored button and label widths, and these act as
            // ceilings from then on.
            if (authoredWidth < 0f)
            {
                authoredWidth = rectTransform.sizeDelta.x;
                authoredLabelWidth = label != null ? label.rectTransform.sizeDelta.x : 0f;
            }
            width = Mathf.Clamp(width, 0f, authoredWidth);
            // When the width is unchanged, the label is left as it is.
            if (Mathf.Approximately(width, rectTransform.sizeDelta.x)) return;
            rectTransform.sizeDelta = new Vector2(width, rectTransform.sizeDelta.y);
            if (label != null)
            {
                RectTransform labelRect = label.rectTransform;
                // The label loses the same amount as the button, never going below 0. Example:
                // authored 160, label 120, width 100 gives a label of 60.
                labelRect.sizeDelta = new Vector2(Mathf.Max(0f, authoredLabelWidth - (authoredWidth - width)), labelRect.sizeDelta.y);
            }
        }

        /// <summary>
        /// Before the first SetLayoutWidth call this reports the current width.
        /// </summary>
        public float AuthoredWidth => authoredWidth >= 0f ? authoredWidth : ((RectTransform)transform).sizeDelta.x;

        /// <summary>
        /// Enables or disables user interaction on the target Button.
        /// </summary>
        public void SetInteractable(bool interactable)
        {
            if (!ResolveButton())
            {
                return;
            }

            button.interactable = interactable;
        }

        /// <summary>
        /// Adds a managed click listener so it can be cleared later.
        /// </summary>
        public void AddClickListener(UnityAction action)
        {
            if (action == null || !ResolveButton())
            {
                return;
            }

            // Adding the same delegate again moves it to the end instead of registering it twice,
            // so one click fires it once.
            if (managedClickListeners.Contains(action))
            {
                button.onClick.RemoveListener(action);
                managedClickListeners.Remove(action);
            }

            button.onClick.AddListener(action);
            managedClickListeners.Add(action);
        }

        /// <summary>
        /// Removes all listeners added through AddClickListener.
        /// </summary>
        public void RemoveAllManagedListeners()
        {
            // Only listeners added through AddClickListener are removed; others on onClick remain.
            // The list is cleared even if no button is found.
            if (button != null)
            {
                for (int i = 0; i < managedClickListeners.Count; i++)
                {
                    button.onClick.RemoveListener(managedClickListeners[i]);
                }
            }

            managedClickListeners.Clear();
        }

        /// <summary>
        /// Alternates the selected visual briefly while preserving the final selected state.
        /// </summary>
        private IEnumerator PlayRevealBlinkRoutine()
        {
            // Uses an even number of toggles, starting on the current selection, so the last shown
            // frame is the opposite state before the final apply.
            int toggles = Mathf.Max(1, revealBlinkCycles) * 2;
            WaitForSeconds wait = new WaitForSeconds(selectedVisualBlinkIntervalSeconds);

            for (int i = 0; i < toggles; i++)
            {
                ApplySelectedVisual(i % 2 == 0 ? isSelected : !isSelected);
                yield return wait;
            }

            // The handle is cleared before the final apply, so SetSelected calls made from now on
            // apply directly.
            revealBlinkRoutine = null;
            ApplySelectedVisual(isSelected);
        }

        /// <summary>
        /// Stops an in-progress reveal flash and restores the stable selected visual.
        /// </summary>
        private void StopRevealBlinkEffect()
        {
            if (revealBlinkRoutine != null)
            {
                StopCoroutine(revealBlinkRoutine);
                revealBlinkRoutine = null;
            }

            ApplySelectedVisual(isSelected);
        }

        /// <summary>
        /// Applies a selected visual value to the optional visual root.
        /// </summary>
        private void ApplySelectedVisual(bool selected)
        {
            if (selectedVisual != null)
            {
                selectedVisual.SetActive(selected);
            }
        }

        private void UpdateHoverSfxSuppression()
        {
            if (ResolveButton())
            {
                // The hover sound is suppressed while the button is selected.
                ButtonClickSfx.SetHoverSfxSuppressed(button, isSelected);
            }
        }

        /// <summary>
        /// Captures the scene/prefab Icon sprite used when no Normal Icon Sprite override is assigned.
        /// </summary>
        private void CaptureStartupIconSprite()
        {
            // Captured only once, so later attention sprite swaps are never mistaken for the
            // normal sprite.
            if (icon != null && startupIconSprite == null)
            {
                startupIconSprite = icon.sprite;
            }
        }

        /// <summary>
        /// Refreshes icon and label visuals for the persistent unread-attention state.
        /// </summary>
        private void RefreshPersistentAttentionVisuals()
        {
            if (!persistentAttentionActive)
            {
                ResetPersistentAttentionVisuals();
                return;
            }

            // With defaults (burst 1.2 s, rest 0.75 s, blink 0.5 s) the period is 1.95 s. At t =
            // 2.5 the cycle time is 0.55, inside the burst, frame 1, so the normal sprite shows.
            // At t = 1.5 the cycle is resting.
            float elapsedSeconds = Time.unscaledTime - attentionCycleStartTime;
            float burstElapsedSeconds = GetAttentionBurstElapsedSeconds(elapsedSeconds);
            bool attentionBurstActive = IsAttentionBurstActive(burstElapsedSeconds);
            ApplyAttentionIcon(attentionBurstActive && IsAttentionIconFrame(burstElapsedSeconds));
            ApplyAttentionLabelWave(elapsedSeconds);
        }

        /// <summary>
        /// Restores normal icon and label visuals when unread attention is clear.
        /// </summary>
        private void ResetPersistentAttentionVisuals()
        {
            ApplyAttentionIcon(false);
            ResetAttentionLabelWave();
        }

        /// <summary>
        /// Shows either the normal image or the configured attention icon image.
        /// </summary>
        private void ApplyAttentionIcon(bool attentionFrame)
        {
            if (icon == null)
            {
                return;
            }

            Sprite nextSprite = attentionFrame ? GetAttentionIconSprite() : GetNormalIconSprite();
            // A null sprite leaves the current sprite in place.
            if (nextSprite != null)
            {
                icon.sprite = nextSprite;
            }
        }

        /// <summary>
        /// Calculates the current icon swap cadence for the active attention burst.
        /// </summary>
        private bool IsAttentionIconFrame(float burstElapsedSeconds)
        {
            // The 0.01 floor keeps the division away from zero.
            float intervalSeconds = Mathf.Max(0.01f, attentionBlinkIntervalSeconds);
            int frameIndex = Mathf.FloorToInt(burstElapsedSeconds / intervalSeconds);
            return frameIndex % 2 == 0;
        }

        /// <summary>
        /// Converts continuous attention time into the active burst portion of the blink cycle.
        /// </summary>
        private float GetAttentionBurstElapsedSeconds(float elapsedSeconds)
        {
            float burstSeconds = Mathf.Max(0.01f, attentionBurstDurationSeconds);
            float restSeconds = Mathf.Max(0f, attentionRestDurationSeconds);
            // With no rest the period is just the burst, so the icon blinks continuously.
            if (restSeconds <= 0f)
            {
                return Mathf.Repeat(Mathf.Max(0f, elapsedSeconds), burstSeconds);
            }

            return Mathf.Repeat(Mathf.Max(0f, elapsedSeconds), burstSeconds + restSeconds);
        }

        /// <summary>
        /// Reports whether the cycle is currently inside the blinking burst.
        /// </summary>
        private bool IsAttentionBurstActive(float burstElapsedSeconds)
        {
            return burstElapsedSeconds < Mathf.Max(0.01f, attentionBurstDurationSeconds);
        }

        /// <summary>
        /// Applies a localized vertical wave to visible label characters during the attention cycle.
        /// </summary>
        private void ApplyAttentionLabelWave(float attentionElapsedSeconds)
        {
            if (label == null || attentionTextWaveAmplitudePixels <= 0f)
            {
                ResetAttentionLabelWave();
                return;
            }

            // Rebuilds the mesh from the text each frame, so offsets are added to fresh vertices
            // and never accumulate.
            label.ForceMeshUpdate(false, false);
            TMPro.TMP_TextInfo textInfo = label.textInfo;
            if (textInfo == null || textInfo.characterCount <= 0)
            {
                labelWaveApplied = false;
                return;
            }

            float cycleSeconds = Mathf.Max(0.01f, attentionTextWaveCycleSeconds);
            // Each character i is shifted by i × 0.65 rad, with the defaults. Invisible characters
            // still count toward i, so spaces leave a phase gap.
            float phase = (attentionElapsedSeconds / cycleSeconds) * Mathf.PI * 2f;

            for (int i = 0; i < textInfo.characterCount; i++)
            {
                TMPro.TMP_CharacterInfo characterInfo = textInfo.characterInfo[i];
                if (!characterInfo.isVisible)
                {
                    continue;
                }

                int materialIndex = characterInfo.materialReferenceIndex;
                int vertexIndex = characterInfo.vertexIndex;
                if (materialIndex < 0 || materialIndex >= textInfo.meshInfo.Length)
                {
                    continue;
                }

                Vector3[] vertices = textInfo.meshInfo[materialIndex].vertices;
                // A character quad takes four vertices starting at vertexIndex. Characters whose
                // quad would run past the array are skipped.
                if (vertices == null || vertexIndex < 0 || vertexIndex + 3 >= vertices.Length)
                {
                    continue;
                }

                float yOffset = Mathf.Sin(phase + i * attentionTextWaveCharacterPhaseRadians) * attentionTextWaveAmplitudePixels;
                Vector3 offset = new Vector3(0f, yOffset, 0f);
                vertices[vertexIndex] += offset;
                vertices[vertexIndex + 1] += offset;
                vertices[vertexIndex + 2] += offset;
                vertices[vertexIndex + 3] += offset;
            }

            int materialCount = Mathf.Min(textInfo.materialCount, textInfo.meshInfo.Length);
            for (int i = 0; i < materialCount; i++)
            {
                TMPro.TMP_MeshInfo meshInfo = textInfo.meshInfo[i];
                if (meshInfo.mesh == null)
                {
                    continue;
                }

                // The edited vertices are pushed to every submesh, so characters using fallback
                // materials move too.
                meshInfo.mesh.vertices = meshInfo.vertices;
                label.UpdateGeometry(meshInfo.mesh, i);
            }

            labelWaveApplied = true;
        }

        /// <summary>
        /// Restores label geometry after the attention wave has been applied.
        /// </summary>
        private void ResetAttentionLabelWave()
        {
            if (label == null)
            {
                labelWaveApplied = false;
                return;
            }

            // Skipped when no wave was applied, avoiding a mesh rebuild on every reset.
            if (!labelWaveApplied)
            {
                return;
            }

            // A forced rebuild restores the unshifted vertex positions.
            label.ForceMeshUpdate(true, false);
            label.UpdateVertexData(TMPro.TMP_VertexDataUpdateFlags.Vertices);
            labelWaveApplied = false;
        }

        /// <summary>
        /// Returns the normal icon sprite, using the original Icon sprite when no override is set.
        /// </summary>
        private Sprite GetNormalIconSprite()
        {
            return normalIconSprite != null ? normalIconSprite : startupIconSprite;
        }

        /// <summary>
        /// Returns the attention icon sprite, using the normal sprite when no attention sprite is set.
        /// </summary>
        private Sprite GetAttentionIconSprite()
        {
            return attentionIconSprite != null ? attentionIconSprite : GetNormalIconSprite();
        }

        /// <summary>
        /// Finds the Button component without requiring it to be assigned in the Inspector.
        /// </summary>
        private bool ResolveButton()
        {
            // Searches this object first, then its children including inactive ones. The warning
            // is logged at most once per instance.
            if (button == null)
            {
                button = GetComponent<Button>();
            }

            if (button == null)
            {
                button = GetComponentInChildren<Button>(true);
            }

            if (button == null && !warnedMissingButton)
            {
                warnedMissingButton = true;
                Debug.LogWarning("TaskbarButtonView could not find a Button on this GameObject or its children.", this);
            }

            return button != null;
        }
    }
}
