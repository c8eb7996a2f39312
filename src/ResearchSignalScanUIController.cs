/*
 * Drives three stacked UI Image layers for a research scan display: a scan field, a signal point
 * and decode chevrons. Each layer gets its own runtime Material, copied from an optional source
 * material or built from a shader found by name. Every frame, Update advances animation time,
 * eases the shown signal strength and decode progress toward their targets, advances a one-shot
 * completion pulse, and pushes all values to the materials. Callers move through states with
 * SetScanning, SetSignalFound, SetDecodeProgress, PlayCompletionWave and ResetSignal, which mainly
 * set targets and visibility flags that the next property push applies.
 */
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// Owns the three runtime materials it creates and frees them in OnDestroy. Property pushes
    /// skip any layer whose image or material is missing, so a partly wired setup still runs.
    /// </summary>
    public sealed class ResearchSignalScanUIController : MonoBehaviour
    {
        [Header("Layers")]
        [SerializeField]
        [Tooltip("Bottom UI Image using InternetCafeIdle/UI/CRT Scan Field.")]
        private Image scanFieldImage;

        [SerializeField]
        [Tooltip("Top UI Image using InternetCafeIdle/UI/Signal Point.")]
        private Image signalPointImage;

        [SerializeField]
        [Tooltip("Middle UI Image using InternetCafeIdle/UI/Decode Triangles.")]
        private Image decodeTrianglesImage;

        [Header("Materials")]
        [SerializeField]
        [Tooltip("Optional source material for the CRT scan field layer. A runtime instance is created from it.")]
        private Material scanFieldMaterial;

        [SerializeField]
        [Tooltip("Optional source material for the signal point layer. A runtime instance is created from it.")]
        private Material signalPointMaterial;

        [SerializeField]
        [Tooltip("Optional source material for the decode triangle layer. A runtime instance is created from it.")]
        private Material decodeTrianglesMaterial;

        [Header("State")]
        [SerializeField]
        [Tooltip("Signal UV position inside the square panel.")]
        private Vector2 signalPosition = new Vector2(0.62f, 0.46f);

        [SerializeField]
        [Range(0f, 1f)]
        [Tooltip("Current signal intensity target.")]
        private float signalStrength;

        [SerializeField]
        [Range(0f, 1f)]
        [Tooltip("Current decode progress target.")]
        private float decodeProgress;

        [SerializeField]
        [Tooltip("Multiplier for shader animation time.")]
        private float timeScale = 1f;

        [SerializeField]
        [Tooltip("Seconds^-1 used to smooth signal strength and decode progress values.")]
        private float valueSmoothingSpeed = 4f;

        [SerializeField]
        [Tooltip("Seconds for the one-shot completion wave to expand and fade.")]
        private float completionPulseDuration = 1.15f;

        [Header("Scan Field Tuning")]
        [SerializeField]
        [Tooltip("Background color for the scan field shader.")]
        private Color scanBackgroundColor = new Color(0.003f, 0.014f, 0.008f, 1f);

        [SerializeField]
        [Tooltip("Primary vertical scan line color.")]
        private Color scanLineColor = new Color(0.055f, 0.42f, 0.14f, 1f);

        [SerializeField]
        [Tooltip("Bright accent color for the scan band.")]
        private Color scanAccentColor = new Color(0.28f, 0.95f, 0.34f, 1f);

        [SerializeField]
        [Min(0f)]
        [Tooltip("Speed of the scan field sweep.")]
        private float scanSpeed = 0.18f;

        [SerializeField]
        [Min(1f)]
        [Tooltip("How many scan columns are drawn.")]
        private float scanColumnDensity = 34f;

        [SerializeField]
        [Range(0.005f, 0.45f)]
        [Tooltip("Width of each scan column.")]
        private float scanColumnWidth = 0.065f;

        [SerializeField]
        [Range(0.002f, 0.08f)]
        [Tooltip("Width of the moving scan band.")]
        private float scanBandWidth = 0.004f;

        [SerializeField]
        [Range(0f, 1f)]
        [Tooltip("After-trail strength behind scan motion.")]
        private float scanTrailStrength;

        [SerializeField]
        [Range(1f, 16f)]
        [Tooltip("Number of gate bands in the scan field.")]
        private float scanGateCount = 8f;

        [SerializeField]
        [Range(0.01f, 0.45f)]
        [Tooltip("Softness of the scan gates.")]
        private float scanGateSoftness = 0.18f;

        [SerializeField]
        [Range(0f, 3f)]
        [Tooltip("Overall scan line brightness.")]
        private float scanLineIntensity = 0.72f;

        [SerializeField]
        [Range(0f, 1f)]
        [Tooltip("CRT scanline overlay strength.")]
        private float scanlineStrength = 0.1f;

        [SerializeField]
        [Range(0f, 1f)]
        [Tooltip("Noise strength in the scan field.")]
        private float scanNoiseStrength;

        [SerializeField]
        [Range(0f, 0.04f)]
        [Tooltip("UV distortion strength in the scan field.")]
        private float scanDistortionStrength;

        [SerializeField]
        [Range(0f, 1f)]
        [Tooltip("Dark edge vignette strength in the scan field.")]
        private float scanVignetteStrength = 0.24f;

        [Header("Signal Point Tuning")]
        [SerializeField]
        [Tooltip("Main signal point and frame color.")]
        private Color signalColor = new Color(0.35f, 1f, 0.4f, 1f);

        [SerializeField]
        [Tooltip("Soft signal afterglow color.")]
        private Color signalAfterglowColor = new Color(0.02f, 0.18f, 0.06f, 1f);

        [SerializeField]
        [Range(0.02f, 0.12f)]
        [Tooltip("Half-size of the square reticle drawn around the signal position.")]
        private float signalReticleSize = 0.052f;

        [SerializeField]
        [Range(0.002f, 0.02f)]
        [Tooltip("Half-size of the bright square core at the signal position.")]
        private float signalCoreSize = 0.0075f;

        [Header("Decode Chevron Tuning")]
        [SerializeField]
        [Tooltip("Main decode chevron and burst color.")]
        private Color decodeChevronColor = new Color(0.34f, 1f, 0.42f, 1f);

        [SerializeField]
        [Tooltip("Soft decode chevron and burst afterglow color.")]
        private Color decodeAfterglowColor = new Color(0.025f, 0.2f, 0.07f, 1f);

        [SerializeField]
        [Range(0.02f, 0.2f)]
        [Tooltip("Size of each > chevron during decode.")]
        private float decodeChevronSize = 0.062f;

        [SerializeField]
        [Range(0.04f, 0.35f)]
        [Tooltip("Starting distance of chevrons from the signal square before they approach.")]
        private float decodeChevronDistance = 0.105f;

        [SerializeField]
        [Range(0.001f, 0.03f)]
        [Tooltip("Line thickness of each > chevron.")]
        private float decodeChevronThickness = 0.0034f;

        [SerializeField]
        [Min(0f)]
        [Tooltip("Orbit speed of chevrons around the signal square.")]
        private float decodeChevronOrbitSpeed = 0.42f;

        /// <summary>
        /// Fallback shader names for Shader.Find, used only when the matching source material field
        /// is null.
        /// </summary>
        private const string ScanFieldShaderName = "InternetCafeIdle/UI/CRT Scan Field";
        private const string SignalPointShaderName = "InternetCafeIdle/UI/Signal Point";
        private const string DecodeTrianglesShaderName = "InternetCafeIdle/UI/Decode Triangles";

        /// <summary>
        /// Per-instance copies assigned to the Images. Setting properties on them never touches the
        /// source assets. DestroyRuntimeMaterial releases them.
        /// </summary>
        private Material runtimeScanFieldMaterial;
        private Material runtimeSignalPointMaterial;
        private Material runtimeDecodeTrianglesMaterial;

        /// <summary>
        /// Accumulates unscaled time multiplied by timeScale. It is sent as _AnimationTime to all
        /// three shaders so their motion stays in step.
        /// </summary>
        private float animationTime;
        private float currentSignalStrength;
        private float currentDecodeProgress;
        /// <summary>
        /// Pulse progress from 0 to 1 while completionPulseActive is true. It is 0 when idle or
        /// finished.
        /// </summary>
        private float completionPulse;
        private bool completionPulseActive;
        /// <summary>
        /// Chooses the scan field's _Alpha: 1 when true, 0 when false.
        /// </summary>
        private bool scanFieldVisible;
        private bool signalPointHiddenAfterCompletion;
        /// <summary>
        /// One flag per layer, so a missing shader is logged once instead of on every frame's
        /// EnsureRuntimeMaterials call.
        /// </summary>
        private bool warnedMissingScanFieldShader;
        private bool warnedMissingSignalPointShader;
        private bool warnedMissingDecodeTrianglesShader;

        public Vector2 SignalPosition
        {
            get => signalPosition;
            set
            {
                // Unlike SignalStrength, this setter pushes to the materials at once, but only
                // when the clamped value actually differs from the stored one.
                Vector2 normalized = ClampUv(value);
                if (signalPosition == normalized)
                {
                    return;
                }

                signalPosition = normalized;
                ApplyMaterialProperties();
            }
        }

        public float SignalStrength
        {
            get => signalStrength;
            // Stores the clamped target only. The visible change eases in through Update.
            set => signalStrength = Mathf.Clamp01(value);
        }

        public float DecodeProgress
        {
            get => decodeProgress;
            set => SetDecodeProgress(value);
        }

        private void Awake()
        {
            // Creates and assigns materials as early as possible so the first rendered frame
            // already has the shader properties.
            EnsureRuntimeMaterials();
            ApplyMaterialProperties();
        }

        private void OnEnable()
        {
            // Re-runs setup when the component is re-enabled. Materials that still exist are
            // reused, because EnsureRuntimeMaterial only creates a material when its slot is null.
            EnsureRuntimeMaterials();
            ApplyMaterialProperties();
        }

        private void Update()
        {
            // Unscaled delta time keeps the UI animating and easing even when Time.timeScale is 0.
            float deltaTime = Time.unscaledDeltaTime;
            animationTime += deltaTime * Mathf.Max(0f, timeScale);
            // Step per frame is deltaTime × speed. For example, at 60 fps with speed 4 the step is
            // about 0.067, so a change from 0 to 1 takes roughly 15 frames and never overshoots.
            currentSignalStrength = Mathf.MoveTowards(currentSignalStrength, signalStrength, deltaTime * Mathf.Max(0.01f, valueSmoothingSpeed));
            currentDecodeProgress = Mathf.MoveTowards(currentDecodeProgress, decodeProgress, deltaTime * Mathf.Max(0.01f, valueSmoothingSpeed));
            // The pulse advances before the push so the materials receive this frame's pulse
            // value.
            TickCompletionPulse(deltaTime);
            ApplyMaterialProperties();
        }

        private void OnValidate()
        {
            // Applies the same limits the setters and Update enforce, so values typed in the
            // Inspector match what runtime code would accept.
            signalPosition = ClampUv(signalPosition);
            signalStrength = Mathf.Clamp01(signalStrength);
            decodeProgress = Mathf.Clamp01(decodeProgress);
            timeScale = Mathf.Max(0f, timeScale);
            valueSmoothingSpeed = Mathf.Max(0.01f, valueSmoothingSpeed);
            completionPulseDuration = Mathf.Max(0.05f, completionPulseDuration);
            scanSpeed = Mathf.Max(0f, scanSpeed);
            scanColumnDensity = Mathf.Max(1f, scanColumnDensity);
            decodeChevronOrbitSpeed = Mathf.Max(0f, decodeChevronOrbitSpeed);
            signalReticleSize = Mathf.Clamp(signalReticleSize, 0.02f, 0.12f);
            signalCoreSize = Mathf.Clamp(signalCoreSize, 0.002f, 0.02f);

            // Also runs in edit mode, where this call can create runtime materials. That is why
            // DestroyRuntimeMaterial has an edit-mode branch.
            ApplyMaterialProperties();
        }

        private void OnDestroy()
        {
            // Releases the material copies this component created. The source materials are not
            // destroyed.
            DestroyRuntimeMaterial(ref runtimeScanFieldMaterial);
            DestroyRuntimeMaterial(ref runtimeSignalPointMaterial);
            DestroyRuntimeMaterial(ref runtimeDecodeTrianglesMaterial);
        }

        public void SetLayerImages(Image scanField, Image signalPoint, Image decodeTriangles)
        {
            // Returns early when all three references are unchanged, so the image defaults are not
            // reapplied and the properties are not pushed again.
            if (scanFieldImage == scanField &&
                signalPointImage == signalPoint &&
                decodeTrianglesImage == decodeTriangles)
            {
                return;
            }

            scanFieldImage = scanField;
            signalPointImage = signalPoint;
            decodeTrianglesImage = decodeTriangles;

            // Resets tint and raycast on each new image. EnsureRuntimeMaterials then assigns the
            // existing runtime materials to these images, or creates them if none exist yet.
            ApplyImageDefaults(scanFieldImage);
            ApplyImageDefaults(signalPointImage);
            ApplyImageDefaults(decodeTrianglesImage);
            EnsureRuntimeMaterials();
            ApplyMaterialProperties();
        }

        public void SetLayerMaterials(Material scanField, Material signalPoint, Material decodeTriangles)
        {
            if (scanFieldMaterial == scanField &&
                signalPointMaterial == signalPoint &&
                decodeTrianglesMaterial == decodeTriangles)
            {
                return;
            }

            scanFieldMaterial = scanField;
            signalPointMaterial = signalPoint;
            decodeTrianglesMaterial = decodeTriangles;

            // Destroying the current copies is required. EnsureRuntimeMaterial only builds a
            // material when its slot is null, so without this step the copies of the old source
            // materials would stay in use.
            DestroyRuntimeMaterial(ref runtimeScanFieldMaterial);
            DestroyRuntimeMaterial(ref runtimeSignalPointMaterial);
            DestroyRuntimeMaterial(ref runtimeDecodeTrianglesMaterial);
            EnsureRuntimeMaterials();
            ApplyMaterialProperties();
        }

        public void SetScanning()
        {
            // Only sets flags and targets, without pushing. The scan field appears on the next
            // Update, and the displayed strength and progress ease down instead of jumping to 0.
            scanFieldVisible = true;
            signalPointHiddenAfterCompletion = false;
            signalStrength = 0f;
            decodeProgress = 0f;
        }

        public void SetSignalFound(Vector2 uv)
        {
            // Goes through the SignalPosition setter, so the UV is clamped and pushed at once.
            // Strength is then aimed at full, while the scan field is hidden.
            SignalPosition = uv;
            scanFieldVisible = false;
            signalStrength = 1f;
        }

        public void SetDecodeProgress(float value)
        {
            // Clamps to 0..1 and sets the target only. Update eases currentDecodeProgress toward
            // it.
            decodeProgress = Mathf.Clamp01(value);
        }

        public void PlayCompletionWave()
        {
            // Starts the pulse just above 0, so the immediate push already sends a value different
            // from the 0 that the idle and finished states hold.
            completionPulse = 0.001f;
            completionPulseActive = true;
            // The signal point stays hidden after the wave until SetScanning or ResetSignal clears
            // this flag.
            signalPointHiddenAfterCompletion = true;
            ApplyMaterialProperties();
        }

        public void ResetSignal()
        {
            // Zeros both the targets and the displayed values, so the reset is instant with no
            // easing. Both the scan field and any active pulse are turned off too.
            signalStrength = 0f;
            decodeProgress = 0f;
            currentSignalStrength = 0f;
            currentDecodeProgress = 0f;
            completionPulse = 0f;
            completionPulseActive = false;
            scanFieldVisible = false;
            signalPointHiddenAfterCompletion = false;
            ApplyMaterialProperties();
        }

        private void TickCompletionPulse(float deltaTime)
        {
            if (!completionPulseActive)
            {
                return;
            }

            // Advances by the fraction of the duration that has elapsed. For example, with 1.15
            // seconds and a frame of 0.023 seconds the step is 0.02, so the wave lasts about 50
            // frames. On reaching 1 it snaps back to 0 and stops.
            completionPulse += deltaTime / Mathf.Max(0.05f, completionPulseDuration);
            if (completionPulse >= 1f)
            {
                completionPulse = 0f;
                completionPulseActive = false;
            }
        }

        private bool EnsureRuntimeMaterials()
        {
            // Uses the non-short-circuit |= so every layer is processed even after an earlier one
            // reports true. The result is true if any layer ends up with a material.
            bool changed = false;
            changed |= EnsureRuntimeMaterial(scanFieldImage, scanFieldMaterial, ScanFieldShaderName, ref runtimeScanFieldMaterial, ref warnedMissingScanFieldShader);
            changed |= EnsureRuntimeMaterial(signalPointImage, signalPointMaterial, SignalPointShaderName, ref runtimeSignalPointMaterial, ref warnedMissingSignalPointShader);
            changed |= EnsureRuntimeMaterial(decodeTrianglesImage, decodeTrianglesMaterial, DecodeTrianglesShaderName, ref runtimeDecodeTrianglesMaterial, ref warnedMissingDecodeTrianglesShader);
            return changed;
        }

        private bool EnsureRuntimeMaterial(Image image, Material sourceMaterial, string shaderName, ref Material runtimeMaterial, ref bool warnedMissingShader)
        {
            // Without an image there is nothing to assign to, so no material is created for this
            // layer.
            if (image == null)
            {
                return false;
            }

            // Builds a material only when the slot is empty. The order is: copy the source
            // material if one is set, else build from the named shader, else warn once and leave
            // the slot empty.
            if (runtimeMaterial == null)
            {
                ApplyImageDefaults(image);
                if (sourceMaterial != null)
                {
                    // Copies the source material so per-frame SetFloat and SetColor calls change
                    // only this instance, never the shared asset.
                    runtimeMaterial = new Material(sourceMaterial)
                    {
                        name = sourceMaterial.name + " (Runtime)"
                    };
                }
                else
                {
                    Shader shader = Shader.Find(shaderName);
                    if (shader != null)
                    {
                        runtimeMaterial = new Material(shader)
                        {
                            name = shaderName + " (Runtime)"
                        };
                    }
                    else if (!warnedMissingShader)
                    {
                        warnedMissingShader = true;
                        Debug.LogWarning("ResearchSignalScanUIController could not find shader: " + shaderName, this);
                    }
                }
            }

            // Still null when the shader lookup failed. The image keeps whatever material it
            // already had.
            if (runtimeMaterial == null)
            {
                return false;
            }

            // Assigns only when the material differs, so the defaults are not reapplied and the
            // material is not reassigned on every frame's call.
            if (image.material != runtimeMaterial)
            {
                ApplyImageDefaults(image);
                image.material = runtimeMaterial;
            }

            return true;
        }

        private void ApplyMaterialProperties()
        {
            // Ensures the materials first, so layers that became available since the last call are
            // picked up. For example, this covers an image assigned in the Inspector and caught by
            // OnValidate.
            EnsureRuntimeMaterials();
            // Built once and shared by the two layers that need the signal position.
            Vector4 signal = new Vector4(signalPosition.x, signalPosition.y, 0f, 0f);

            ApplyScanFieldProperties(runtimeScanFieldMaterial);
            ApplySignalPointProperties(runtimeSignalPointMaterial, signal);
            ApplyDecodeTriangleProperties(runtimeDecodeTrianglesMaterial, signal);
        }

        private void ApplyScanFieldProperties(Material material)
        {
            if (material == null)
            {
                return;
            }

            material.SetFloat(AnimationTimeId, animationTime);
            material.SetColor(BackgroundColorId, scanBackgroundColor);
            material.SetColor(LineColorId, scanLineColor);
            material.SetColor(AccentColorId, scanAccentColor);
            material.SetFloat(ScanSpeedId, scanSpeed);
            material.SetFloat(ColumnDensityId, scanColumnDensity);
            material.SetFloat(ColumnWidthId, scanColumnWidth);
            material.SetFloat(ScanBandWidthId, scanBandWidth);
            material.SetFloat(TrailStrengthId, scanTrailStrength);
            material.SetFloat(GateCountId, scanGateCount);
            material.SetFloat(GateSoftnessId, scanGateSoftness);
            material.SetFloat(LineIntensityId, scanLineIntensity);
            material.SetFloat(ScanlineStrengthId, scanlineStrength);
            material.SetFloat(NoiseStrengthId, scanNoiseStrength);
            material.SetFloat(DistortionStrengthId, scanDistortionStrength);
            material.SetFloat(VignetteStrengthId, scanVignetteStrength);
            // Scan field visibility is all-or-nothing and follows scanFieldVisible.
            material.SetFloat(AlphaId, scanFieldVisible ? 1f : 0f);
        }

        private void ApplySignalPointProperties(Material material, Vector4 signal)
        {
            if (material == null)
            {
                return;
            }

            material.SetFloat(AnimationTimeId, animationTime);
            material.SetColor(SignalColorId, signalColor);
            material.SetColor(AfterglowColorId, signalAfterglowColor);
            material.SetVector(SignalPositionId, signal);
            material.SetFloat(SignalStrengthId, currentSignalStrength);
            material.SetFloat(DecodeProgressId, currentDecodeProgress);
            material.SetFloat(ReticleSizeId, signalReticleSize);
            material.SetFloat(CoreSizeId, signalCoreSize);
            // Hidden after the completion wave and shown in every other state.
            material.SetFloat(AlphaId, signalPointHiddenAfterCompletion ? 0f : 1f);
        }

        private void ApplyDecodeTriangleProperties(Material material, Vector4 signal)
        {
            if (material == null)
            {
                return;
            }

            material.SetFloat(AnimationTimeId, animationTime);
            material.SetColor(TriangleColorId, decodeChevronColor);
            material.SetColor(AfterglowColorId, decodeAfterglowColor);
            material.SetVector(SignalPositionId, signal);
            material.SetFloat(DecodeProgressId, currentDecodeProgress);
            material.SetFloat(CompletionPulseId, completionPulse);
            material.SetFloat(TriangleSizeId, decodeChevronSize);
            material.SetFloat(TriangleDistanceId, decodeChevronDistance);
            material.SetFloat(TriangleThicknessId, decodeChevronThickness);
            material.SetFloat(OrbitSpeedId, decodeChevronOrbitSpeed);
            // The chevron layer is always fully visible. Its look is driven by the decode progress
            // and pulse values instead of an alpha flag.
            material.SetFloat(AlphaId, 1f);
        }

        private static void ApplyImageDefaults(Image image)
        {
            if (image == null)
            {
                return;
            }

            // Resets the tint to white and turns off raycasting, so these decorative layers never
            // capture pointer input meant for UI beneath them.
            image.color = Color.white;
            image.raycastTarget = false;
        }

        private static Vector2 ClampUv(Vector2 value)
        {
            // Clamps each axis on its own. For example, (1.3, -0.2) becomes (1, 0).
            return new Vector2(Mathf.Clamp01(value.x), Mathf.Clamp01(value.y));
        }

        private static void DestroyRuntimeMaterial(ref Material material)
        {
            if (material == null)
            {
                return;
            }

            // Object.Destroy cannot be used outside play mode, so edit-mode cleanup, such as
            // materials created from OnValidate, uses DestroyImmediate.
            if (Application.isPlaying)
            {
                Destroy(material);
            }
            else
            {
                DestroyImmediate(material);
            }

            // Clears the caller's slot so EnsureRuntimeMaterial will rebuild the material later.
            material = null;
        }

        /// <summary>
        /// Property IDs are looked up once per class, not per call. Each string must match the
        /// property name declared in the corresponding shader, or that SetFloat, SetColor or
        /// SetVector has no visible effect.
        /// </summary>
        private static readonly int AnimationTimeId = Shader.PropertyToID("_AnimationTime");
        private static readonly int SignalPositionId = Shader.PropertyToID("_SignalPosition");
        private static readonly int SignalStrengthId = Shader.PropertyToID("_SignalStrength");
        private static readonly int DecodeProgressId = Shader.PropertyToID("_DecodeProgress");
        private static readonly int CompletionPulseId = Shader.PropertyToID("_CompletionPulse");
        private static readonly int AlphaId = Shader.PropertyToID("_Alpha");
        private static readonly int BackgroundColorId = Shader.PropertyToID("_BackgroundColor");
        private static readonly int LineColorId = Shader.PropertyToID("_LineColor");
        private static readonly int AccentColorId = Shader.PropertyToID("_AccentColor");
        private static readonly int ScanSpeedId = Shader.PropertyToID("_ScanSpeed");
        private static readonly int ColumnDensityId = Shader.PropertyToID("_ColumnDensity");
        private static readonly int ColumnWidthId = Shader.PropertyToID("_ColumnWidth");
        private static readonly int ScanBandWidthId = Shader.PropertyToID("_ScanBandWidth");
        private static readonly int TrailStrengthId = Shader.PropertyToID("_TrailStrength");
        private static readonly int GateCountId = Shader.PropertyToID("_GateCount");
        private static readonly int GateSoftnessId = Shader.PropertyToID("_GateSoftness");
        private static readonly int LineIntensityId = Shader.PropertyToID("_LineIntensity");
        private static readonly int ScanlineStrengthId = Shader.PropertyToID("_ScanlineStrength");
        private static readonly int NoiseStrengthId = Shader.PropertyToID("_NoiseStrength");
        private static readonly int DistortionStrengthId = Shader.PropertyToID("_DistortionStrength");
        private static readonly int VignetteStrengthId = Shader.PropertyToID("_VignetteStrength");
        private static readonly int SignalColorId = Shader.PropertyToID("_SignalColor");
        private static readonly int AfterglowColorId = Shader.PropertyToID("_AfterglowColor");
        private static readonly int ReticleSizeId = Shader.PropertyToID("_ReticleSize");
        private static readonly int CoreSizeId = Shader.PropertyToID("_CoreSize");
        private static readonly int TriangleColorId = Shader.PropertyToID("_TriangleColor");
        private static readonly int TriangleSizeId = Shader.PropertyToID("_TriangleSize");
        private static readonly int TriangleDistanceId = Shader.PropertyToID("_TriangleDistance");
        private static readonly int TriangleThicknessId = Shader.PropertyToID("_TriangleThickness");
        private static readonly int OrbitSpeedId = Shader.PropertyToID("_OrbitSpeed");
    }
}
