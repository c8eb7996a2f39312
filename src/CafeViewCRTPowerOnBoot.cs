using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// Plays a CRT power-on effect once on a RawImage that covers the Cafe View. Call
    /// <see cref="PlayOnce"/> to run it; a runtime copy of the boot material is driven from 0 to 1
    /// and the image's default material is restored when the sequence ends.
    /// </summary>
    [RequireComponent(typeof(RawImage))]
    public sealed class CafeViewCRTPowerOnBoot : MonoBehaviour
    {
        /// <summary>
        /// The coroutine advances with Time.deltaTime, so a timeScale of 0 holds the effect on its
        /// current frame.
        /// </summary>
        [SerializeField, Min(0.2f), Tooltip("Total duration of the power-on sequence in seconds (unscaled game time).")]
        private float duration = 1.6f;

        [SerializeField, Tooltip("Easing applied to the raw 0..1 progress before being sent to the shader.")]
        private AnimationCurve progressCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);

        [SerializeField, Tooltip("Material using the internetcafe98/UI/CRT Power On shader. A runtime instance is created during play.")]
        private Material bootMaterial;

        // Cached so we do not allocate or look up the property each frame.
        private static readonly int ProgressId = Shader.PropertyToID("_PowerOnProgress");

        private RawImage targetImage;
        private Material runtimeMaterial;
        private Coroutine activeRoutine;
        private bool alreadyPlayed;

        /// <summary>True while the power-on sequence is currently running.</summary>
        public bool IsPlaying => activeRoutine != null;

        /// <summary>
        /// The RawImage is fetched here, so PlayOnce called before Awake returns without playing.
        /// </summary>
        private void Awake()
        {
            targetImage = GetComponent<RawImage>();
        }

        /// <summary>
        /// Stopping midway puts the default material back. alreadyPlayed stays set, so the effect
        /// will not replay after re-enabling.
        /// </summary>
        private void OnDisable()
        {
            if (activeRoutine != null)
            {
                StopCoroutine(activeRoutine);
                activeRoutine = null;
            }

            RestoreDefaultMaterial();
        }

        private void OnDestroy()
        {
            // The runtime copy exists only in play mode and is owned by this component, so it is
            // destroyed here with it.
            if (Application.isPlaying && runtimeMaterial != null)
            {
                Destroy(runtimeMaterial);
                runtimeMaterial = null;
            }
        }

        /// <summary>Plays the power-on sequence if it has not played yet in this session.</summary>
        public void PlayOnce()
        {
            // StartCoroutine needs an active and enabled behaviour, so the effect is skipped
            // rather than failing. The flag is left unset in that case.
            if (alreadyPlayed || bootMaterial == null || targetImage == null || !isActiveAndEnabled)
            {
                return;
            }

            alreadyPlayed = true;

            if (runtimeMaterial == null)
            {
                runtimeMaterial = Instantiate(bootMaterial);
                runtimeMaterial.name = bootMaterial.name + " (Runtime)";
                // Starts at 0 so the first rendered frame shows the power-off state.
                runtimeMaterial.SetFloat(ProgressId, 0f);
            }

            targetImage.material = runtimeMaterial;

            if (activeRoutine != null)
            {
                StopCoroutine(activeRoutine);
            }

            activeRoutine = StartCoroutine(RunPowerOn());
        }

        private System.Collections.IEnumerator RunPowerOn()
        {
            float elapsed = 0f;

            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                float normalized = Mathf.Clamp01(elapsed / duration);
                float eased = progressCurve != null && progressCurve.length > 0
                    ? progressCurve.Evaluate(normalized)
                    : normalized;

                if (runtimeMaterial != null)
                {
                    runtimeMaterial.SetFloat(ProgressId, eased);
                }

                yield return null;
            }

            // Forces the exact end value, because the curve may not reach 1 at t = 1.
            if (runtimeMaterial != null)
            {
                runtimeMaterial.SetFloat(ProgressId, 1f);
            }

            RestoreDefaultMaterial();
            activeRoutine = null;
        }

        private void RestoreDefaultMaterial()
        {
            if (targetImage != null)
            {
                // A null material makes the RawImage fall back to the default UI material.
                targetImage.material = null;
            }
        }
    }
}
