/*
 * Drives the shader material of a UI Image on the same GameObject to draw a flat CRT overlay,
 * using the inspector values plus an optional player override. Every lifecycle hook and public
 * setter ends in Apply, which finds the Image, picks a material and writes each shader property by
 * its cached ID. Outside play mode it writes straight into the assigned material asset. In play
 * mode it makes one clone, writes into that, and destroys it in OnDestroy. After
 * ApplyUserAdjustableSettings, that override supplies strength, scanline intensity, curvature and
 * flicker for every later Apply, and its ReduceMotion flag turns off the moving and distorting
 * terms.
 */
using UnityEngine;
using UnityEngine.UI;

namespace internetcafe98
{
    /// <summary>
    /// ExecuteAlways lets Awake, OnEnable and OnValidate run in the editor, so inspector changes
    /// show on the overlay without entering play mode.
    /// </summary>
    [ExecuteAlways]
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Image))]
    public sealed class FlatCrtOverlayController : MonoBehaviour
    {
        /// <summary>
        /// Lower bound for scanline density. It matches the Range attribute and is enforced both in
        /// OnValidate and again in Apply, so a value set by other means still cannot reach the
        /// shader below 0.05.
        /// </summary>
        private const float MinScanlineDensity = 0.05f;

        /// <summary>
        /// These IDs are resolved once for the type. Each string must match the shader's property
        /// name exactly, or the value written under that ID has no effect on rendering.
        /// </summary>
        private static readonly int EffectEnabledId = Shader.PropertyToID("_EffectEnabled");
        private static readonly int OverallStrengthId = Shader.PropertyToID("_OverallStrength");
        private static readonly int ScanlineIntensityId = Shader.PropertyToID("_ScanlineIntensity");
        private static readonly int ScanlineDensityId = Shader.PropertyToID("_ScanlineDensity");
        private static readonly int AnimateScanlinesId = Shader.PropertyToID("_AnimateScanlines");
        private static readonly int ScanlineMoveSpeedId = Shader.PropertyToID("_ScanlineMoveSpeed");
        private static readonly int ScanlineDistortionId = Shader.PropertyToID("_ScanlineDistortion");
        private static readonly int MaskIntensityId = Shader.PropertyToID("_MaskIntensity");
        private static readonly int MaskScaleId = Shader.PropertyToID("_MaskScale");
        private static readonly int SoftnessId = Shader.PropertyToID("_Softness");
        private static readonly int NoiseIntensityId = Shader.PropertyToID("_NoiseIntensity");
        private static readonly int FlickerIntensityId = Shader.PropertyToID("_FlickerIntensity");
        private static readonly int VignetteIntensityId = Shader.PropertyToID("_VignetteIntensity");
        private static readonly int ChromaticOffsetId = Shader.PropertyToID("_ChromaticOffset");
        private static readonly int DistortionStrengthId = Shader.PropertyToID("_DistortionStrength");
        private static readonly int CurvatureId = Shader.PropertyToID("_Curvature");
        private static readonly int HorizontalWobbleId = Shader.PropertyToID("_HorizontalWobble");
        private static readonly int LineJitterId = Shader.PropertyToID("_LineJitter");
        private static readonly int LocalizedWarpIntensityId = Shader.PropertyToID("_LocalizedWarpIntensity");
        private static readonly int LocalizedWarpScaleId = Shader.PropertyToID("_LocalizedWarpScale");
        private static readonly int RollingBarIntensityId = Shader.PropertyToID("_RollingBarIntensity");

        [SerializeField]
        [Tooltip("Turns the flat CRT overlay effect on or off instantly.")]
        private bool effectEnabled = true;

        [Header("CRT Look")]
        [SerializeField]
        [Range(0f, 1f)]
        [Tooltip("Global multiplier for the whole CRT overlay.")]
        private float overallStrength = 0.72f;

        [SerializeField]
        [Range(0f, 1f)]
        [Tooltip("Darkness of horizontal scanlines.")]
        private float scanlineIntensity = 0.22f;

        [SerializeField]
        [Range(0.05f, 1f)]
        [Tooltip("Screen-space scanline frequency.")]
        private float scanlineDensity = 1f;

        [SerializeField]
        [Range(0f, 4f)]
        [Tooltip("Top-to-bottom scanline movement speed.")]
        private float scanlineMoveSpeed = 0.35f;

        [SerializeField]
        [Range(0f, 1f)]
        [Tooltip("Strength of the subtle RGB phosphor mask.")]
        private float maskIntensity = 0.12f;

        [SerializeField]
        [Range(1f, 8f)]
        [Tooltip("Width of the RGB mask cells in screen pixels.")]
        private float maskScale = 2f;

        [SerializeField]
        [Range(0f, 1f)]
        [Tooltip("Softens the scanline pattern without blurring UI text.")]
        private float softness = 0.18f;

        [SerializeField]
        [Range(0f, 1f)]
        [Tooltip("Tiny animated screen noise amount.")]
        private float noiseIntensity = 0.012f;

        [SerializeField]
        [Range(0f, 1f)]
        [Tooltip("Low edge darkening amount.")]
        private float vignetteIntensity = 0.1f;

        [SerializeField]
        [Range(0f, 1f)]
        [Tooltip("Very small mask phase offset. Keep near zero for readable UI.")]
        private float chromaticOffset = 0.02f;

        [Header("Pattern Distortion")]
        [SerializeField]
        [Range(0f, 1f)]
        [Tooltip("Master strength for CRT pattern distortion. This does not move UI geometry or hitboxes.")]
        private float distortionStrength = 0.22f;

        [SerializeField]
        [Range(0f, 1f)]
        [Tooltip("Very subtle edge-biased bend applied only to the overlay pattern.")]
        private float curvature = 0.035f;

        [SerializeField]
        [Range(0f, 1f)]
        [Tooltip("Very subtle horizontal wobble applied only to scanline and mask patterns.")]
        private float horizontalWobble = 0.02f;

        [SerializeField]
        [Range(0f, 1f)]
        [Tooltip("Small row-based pattern jitter. Keep low to preserve text readability.")]
        private float lineJitter = 0.014f;

        [SerializeField]
        [Range(0f, 1f)]
        [Tooltip("Rare localized overlay disturbance amount.")]
        private float localizedWarpIntensity = 0.006f;

        [SerializeField]
        [Range(1f, 24f)]
        [Tooltip("Cell scale for rare localized overlay disturbances.")]
        private float localizedWarpScale = 9f;

        [SerializeField]
        [Range(0f, 1f)]
        [Tooltip("Slow rolling brightness bar strength.")]
        private float rollingBarIntensity = 0.025f;

        /// <summary>
        /// Has no initializer, so it starts at zero unless set in the inspector or by the override.
        /// </summary>
        [SerializeField]
        [Range(0f, 1f)]
        [Tooltip("Reserved for optional brightness flicker. Keep at zero for stable scanlines.")]
        private float flickerIntensity;

        [SerializeField]
        [Tooltip("Base material that uses the internetcafe98/UI/Flat Win98 CRT Overlay shader.")]
        private Material? overlayMaterial;

        [SerializeField]
        [Tooltip("Moves scanlines from top to bottom when enabled.")]
        private bool animateScanlines;

        /// <summary>
        /// Has no initializer, so it starts at zero. Apply also forces it to zero while
        /// ReduceMotion is on.
        /// </summary>
        [SerializeField]
        [Range(0f, 1f)]
        [Tooltip("Extra distortion applied only to scanline positions.")]
        private float scanlineDistortion;

        /// <summary>
        /// Fetched lazily by TryResolveImage and cached after the first successful lookup.
        /// </summary>
        private Image? overlayImage;
        /// <summary>
        /// A play-mode clone of overlayMaterial owned by this component. It stays null outside play
        /// mode.
        /// </summary>
        private Material? runtimeMaterial;
        private UserAdjustableSettings userAdjustableOverride;
        /// <summary>
        /// This flag is needed because a default UserAdjustableSettings is all zeros. Without the
        /// flag, Apply could not tell an unset override from a real request to blank the effect.
        /// </summary>
        private bool hasUserAdjustableOverride;

        /// <summary>
        /// The subset of the look a player may change, plus a reduce-motion switch. It is used both
        /// to capture the inspector defaults and to carry an override.
        /// </summary>
        public readonly struct UserAdjustableSettings
        {
            public UserAdjustableSettings(float overallStrength, float scanlineIntensity, float curvature, float flickerIntensity, bool reduceMotion)
            {
                OverallStrength = overallStrength;
                ScanlineIntensity = scanlineIntensity;
                Curvature = curvature;
                FlickerIntensity = flickerIntensity;
                ReduceMotion = reduceMotion;
            }

            public float OverallStrength { get; }
            public float ScanlineIntensity { get; }
            public float Curvature { get; }
            public float FlickerIntensity { get; }
            public bool ReduceMotion { get; }
        }

        private void Awake()
        {
            Apply();
        }

        private void OnEnable()
        {
            Apply();
        }

        /// <summary>
        /// Runs in the editor when a serialized value changes. It clamps density first so the
        /// stored field itself never stays below the minimum.
        /// </summary>
        private void OnValidate()
        {
            scanlineDensity = Mathf.Max(MinScanlineDensity, scanlineDensity);
            Apply();
        }

        private void OnDestroy()
        {
            // Outside play mode no clone is ever made, so runtimeMaterial is only non-null here in
            // play mode.
            if (Application.isPlaying && runtimeMaterial != null)
            {
                Destroy(runtimeMaterial);
            }
        }

        /// <summary>
        /// Only the shader's enabled value changes, to 0 or 1. The Image keeps its material either
        /// way.
        /// </summary>
        public void SetEffectEnabled(bool isEnabled)
        {
            effectEnabled = isEnabled;
            Apply();
        }

        public UserAdjustableSettings CaptureUserAdjustableSettings()
        {
            // Always returns the serialized inspector values with ReduceMotion false, even after
            // an override was applied, so callers get the designer defaults.
            return new UserAdjustableSettings(overallStrength, scanlineIntensity, curvature, flickerIntensity, false);
        }

        public void ApplyUserAdjustableSettings(UserAdjustableSettings settings)
        {
            // Each value is clamped to 0..1, for example 1.4 becomes 1 and -0.2 becomes 0,
            // matching the inspector ranges for these four fields.
            userAdjustableOverride = new UserAdjustableSettings(
                Mathf.Clamp01(settings.OverallStrength),
                Mathf.Clamp01(settings.ScanlineIntensity),
                Mathf.Clamp01(settings.Curvature),
                Mathf.Clamp01(settings.FlickerIntensity),
                settings.ReduceMotion);
            // Once set, this override is used by every later Apply, and no member here clears it.
            hasUserAdjustableOverride = true;
            Apply();
        }

        private void Apply()
        {
            // Without an Image nothing is written. A stored override still takes effect on the
            // next Apply that finds one.
            if (!TryResolveImage())
            {
                return;
            }

            // Turning off raycast hits keeps the full-screen overlay from swallowing clicks meant
            // for the UI beneath it. It is reset on every Apply.
            overlayImage!.raycastTarget = false;

            Material? activeMaterial = ResolveMaterial();
            // With no material assigned, the Image keeps whatever material it already had.
            if (activeMaterial == null)
            {
                return;
            }

            overlayImage.material = activeMaterial;

            UserAdjustableSettings settings = hasUserAdjustableOverride ? userAdjustableOverride : CaptureUserAdjustableSettings();
            // When the override is off, this comes from Capture and is always false.
            bool reduceMotion = settings.ReduceMotion;
            activeMaterial.SetFloat(EffectEnabledId, effectEnabled ? 1f : 0f);
            activeMaterial.SetFloat(OverallStrengthId, settings.OverallStrength);
            activeMaterial.SetFloat(ScanlineIntensityId, settings.ScanlineIntensity);
            activeMaterial.SetFloat(ScanlineDensityId, Mathf.Max(MinScanlineDensity, scanlineDensity));
            // Scanline animation needs both the inspector toggle on and ReduceMotion off.
            activeMaterial.SetFloat(AnimateScanlinesId, animateScanlines && !reduceMotion ? 1f : 0f);
            activeMaterial.SetFloat(ScanlineMoveSpeedId, scanlineMoveSpeed);
            activeMaterial.SetFloat(ScanlineDistortionId, reduceMotion ? 0f : scanlineDistortion);
            activeMaterial.SetFloat(MaskIntensityId, maskIntensity);
            activeMaterial.SetFloat(MaskScaleId, maskScale);
            activeMaterial.SetFloat(SoftnessId, softness);
            activeMaterial.SetFloat(NoiseIntensityId, noiseIntensity);
            activeMaterial.SetFloat(FlickerIntensityId, settings.FlickerIntensity);
            activeMaterial.SetFloat(VignetteIntensityId, vignetteIntensity);
            activeMaterial.SetFloat(ChromaticOffsetId, chromaticOffset);
            activeMaterial.SetFloat(DistortionStrengthId, distortionStrength);
            activeMaterial.SetFloat(CurvatureId, settings.Curvature);
            // ReduceMotion zeroes wobble, line jitter, localized warp, the rolling bar and
            // scanline distortion. Curvature, noise, mask and vignette are still written as usual.
            activeMaterial.SetFloat(HorizontalWobbleId, reduceMotion ? 0f : horizontalWobble);
            activeMaterial.SetFloat(LineJitterId, reduceMotion ? 0f : lineJitter);
            activeMaterial.SetFloat(LocalizedWarpIntensityId, reduceMotion ? 0f : localizedWarpIntensity);
            activeMaterial.SetFloat(LocalizedWarpScaleId, localizedWarpScale);
            activeMaterial.SetFloat(RollingBarIntensityId, reduceMotion ? 0f : rollingBarIntensity);
        }

        private bool TryResolveImage()
        {
            // The cached reference is reused, so GetComponent runs only until an Image is found.
            if (overlayImage != null)
            {
                return true;
            }

            overlayImage = GetComponent<Image>();
            return overlayImage != null;
        }

        private Material? ResolveMaterial()
        {
            if (overlayMaterial == null)
            {
                return null;
            }

            if (!Application.isPlaying)
            {
                // In edit mode the shared asset is returned, so the SetFloat calls in Apply change
                // the material asset itself.
                return overlayMaterial;
            }

            // The clone is created only on the first play-mode call and reused afterward. Later
            // Apply calls keep writing to that same instance.
            if (runtimeMaterial == null)
            {
                runtimeMaterial = Instantiate(overlayMaterial);
                // The suffix marks the clone apart from the asset when inspecting materials at
                // runtime.
                runtimeMaterial.name = overlayMaterial.name + " (Runtime)";
            }

            return runtimeMaterial;
        }
    }
}
