/*
 * Keeps a UGUI Image stretched over its parent, with room around it for the pulse, and gives that
 * Image its own material copy whose shader properties carry the border settings. OnEnable resolves
 * references, resets the Image tint and raycast flag, refits the rect, builds the runtime material
 * if none exists, and pushes every setting along with a restart time. OnDisable and OnDestroy give
 * the Image back the material it had before and destroy the copy, so each enable builds a fresh
 * copy and restarts the pulse. Settings only reach the shader when OnEnable runs, so inspector
 * edits made while enabled take effect on the next enable.
 */
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    /// <summary>
    /// Fits a UGUI Image border around its parent and drives a GameObject-scoped shader pulse.
    /// It intentionally owns only its runtime material; it never edits project or shared materials.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Image))]
    public sealed class TutorialPulseBorderView : MonoBehaviour
    {
        private const string ShaderName = "InternetCafeIdle/UI/Tutorial Pulse Border";

        /// <summary>
        /// Property IDs are computed once per type, so each Set call below uses an int key instead
        /// of a string lookup.
        /// </summary>
        private static readonly int BorderColorId = Shader.PropertyToID("_BorderColor");
        private static readonly int BorderThicknessPixelsId = Shader.PropertyToID("_BorderThicknessPixels");
        private static readonly int GlowSizePixelsId = Shader.PropertyToID("_GlowSizePixels");
        private static readonly int GlowStrengthId = Shader.PropertyToID("_GlowStrength");
        private static readonly int ExpansionPixelsId = Shader.PropertyToID("_ExpansionPixels");
        private static readonly int CycleSecondsId = Shader.PropertyToID("_CycleSeconds");
        private static readonly int FadePowerId = Shader.PropertyToID("_FadePower");
        private static readonly int PulseStartTimeId = Shader.PropertyToID("_PulseStartTime");

        [Header("References")]
        [SerializeField]
        [Tooltip("UGUI Image that renders the animated border. Defaults to the Image on this GameObject.")]
        private Image borderImage;

        [SerializeField]
        [Tooltip("Optional source material. Use TutorialPulseBorder.mat so the shader is retained in player builds.")]
        private Material sourceMaterial;

        [Header("Appearance")]
        [SerializeField]
        [Tooltip("Color and maximum opacity of the border and its glow.")]
        private Color borderColor = new Color(1f, 0.08f, 0.08f, 1f);

        [SerializeField]
        [Min(0.5f)]
        [Tooltip("Border thickness in canvas pixels.")]
        private float borderThicknessPixels = 2f;

        [SerializeField]
        [Min(0f)]
        [Tooltip("Soft glow distance on both sides of the border, in canvas pixels.")]
        private float glowSizePixels = 6f;

        [SerializeField]
        [Range(0f, 1f)]
        [Tooltip("Opacity contribution of the soft glow around the solid border.")]
        private float glowStrength = 0.65f;

        [Header("Pulse")]
        [SerializeField]
        [Min(0f)]
        [Tooltip("How far the border expands outward during one pulse, in canvas pixels.")]
        private float expansionPixels = 8f;

        [SerializeField]
        [Min(0.05f)]
        [Tooltip("Seconds from the fully visible border to the next loop restart.")]
        private float cycleSeconds = 1.15f;

        [SerializeField]
        [Min(0.05f)]
        [Tooltip("Controls the fade curve. Higher values make the border disappear earlier.")]
        private float fadePower = 1.35f;

        [Header("Layout")]
        [SerializeField]
        [Tooltip("Stretch this indicator around its parent RectTransform and reserve room for expansion and glow.")]
        private bool fitToParent = true;

        [SerializeField]
        [Min(0f)]
        [Tooltip("Extra gap between the target edge and the border at the start of each pulse.")]
        private float initialGapPixels = 1f;

        /// <summary>
        /// Stays null when the object has no RectTransform, which turns FitAroundParent into a
        /// no-op.
        /// </summary>
        private RectTransform rectTransform;
        private Material originalMaterial;
        private Material runtimeMaterial;
        /// <summary>
        /// EnsureRuntimeMaterial runs on every enable, so this flag limits the missing-shader
        /// warning to once per component instance.
        /// </summary>
        private bool warnedMissingShader;

        private void Reset()
        {
            // Reset runs in the editor when the component is added or reset, so the rect is fitted
            // before entering play mode.
            ResolveReferences();
            ApplyImageDefaults();
            FitAroundParent();
        }

        private void Awake()
        {
            ResolveReferences();
            ApplyImageDefaults();
        }

        private void OnEnable()
        {
            ResolveReferences();
            ApplyImageDefaults();
            FitAroundParent();
            EnsureRuntimeMaterial();
            ApplyMaterialProperties(true);
        }

        private void OnDisable()
        {
            ReleaseRuntimeMaterial();
        }

        private void OnDestroy()
        {
            ReleaseRuntimeMaterial();
        }

        private void ResolveReferences()
        {
            if (borderImage == null) borderImage = GetComponent<Image>();
            if (rectTransform == null) rectTransform = transform as RectTransform;
        }

        private void ApplyImageDefaults()
        {
            if (borderImage == null) return;
            // Not a raycast target, so the border never intercepts pointer events meant for the UI
            // it surrounds.
            borderImage.raycastTarget = false;
            // Neutral white tint, so the Image colour does not scale the colour supplied through
            // the material.
            borderImage.color = Color.white;
        }

        private void FitAroundParent()
        {
            if (!fitToParent || rectTransform == null || !(rectTransform.parent is RectTransform)) return;

            // With the defaults, 1 + 8 + 6 + 2 × 0.5 = 16 pixels per side, so sizeDelta becomes
            // (32, 32).
            float overscan = initialGapPixels + expansionPixels + glowSizePixels + borderThicknessPixels * 0.5f;
            rectTransform.anchorMin = Vector2.zero;
            rectTransform.anchorMax = Vector2.one;
            // Stretch anchors with a centred pivot and zero offset make a positive sizeDelta grow
            // the rect equally past every edge of the parent.
            rectTransform.pivot = new Vector2(0.5f, 0.5f);
            rectTransform.anchoredPosition = Vector2.zero;
            rectTransform.localScale = Vector3.one;
            rectTransform.sizeDelta = Vector2.one * overscan * 2f;
        }

        private void EnsureRuntimeMaterial()
        {
            // An existing copy is kept, so repeated calls within one enable cycle never allocate a
            // second material.
            if (borderImage == null || runtimeMaterial != null) return;

            Material templateMaterial = sourceMaterial;
            // The Image's current material is only used as a template if it already exposes
            // _BorderColor, meaning it is compatible with this shader.
            if (templateMaterial == null && borderImage.material != null && borderImage.material.HasProperty(BorderColorId))
            {
                templateMaterial = borderImage.material;
            }
            // Captured before the Image is reassigned, so ReleaseRuntimeMaterial can put back
            // whatever was there.
            originalMaterial = borderImage.material;

            if (templateMaterial != null && templateMaterial.HasProperty(BorderColorId))
            {
                runtimeMaterial = new Material(templateMaterial)
                {
                    name = templateMaterial.name + " (Tutorial Pulse Runtime)"
                };
            }
            else
            {
                // Shader.Find only succeeds in a player build if the shader is included in it,
                // which is why the source material is preferred.
                Shader shader = Shader.Find(ShaderName);
                if (shader != null)
                    runtimeMaterial = new Material(shader) { name = "Tutorial Pulse Border (Runtime)" };
                else if (!warnedMissingShader)
                {
                    warnedMissingShader = true;
                    Debug.LogWarning($"{nameof(TutorialPulseBorderView)} could not find shader: {ShaderName}.", this);
                }
            }

            // If neither a template nor the shader was found, the Image keeps its material and
            // ApplyMaterialProperties later does nothing.
            if (runtimeMaterial != null) borderImage.material = runtimeMaterial;
        }

        private void ApplyMaterialProperties(bool restartPulse)
        {
            if (runtimeMaterial == null) return;

            runtimeMaterial.SetColor(BorderColorId, borderColor);
            runtimeMaterial.SetFloat(BorderThicknessPixelsId, borderThicknessPixels);
            runtimeMaterial.SetFloat(GlowSizePixelsId, glowSizePixels);
            runtimeMaterial.SetFloat(GlowStrengthId, glowStrength);
            runtimeMaterial.SetFloat(ExpansionPixelsId, expansionPixels);
            runtimeMaterial.SetFloat(CycleSecondsId, cycleSeconds);
            runtimeMaterial.SetFloat(FadePowerId, fadePower);
            // Stamping the current level time gives the shader the moment the pulse phase starts
            // from, so it begins afresh on each enable.
            if (restartPulse) runtimeMaterial.SetFloat(PulseStartTimeId, Time.timeSinceLevelLoad);
        }

        private void ReleaseRuntimeMaterial()
        {
            if (runtimeMaterial == null) return;

            // The Image is only restored if it still holds this copy, so a material assigned by
            // other code in the meantime is left alone.
            if (borderImage != null && borderImage.material == runtimeMaterial)
                borderImage.material = originalMaterial;

            // Destroy is deferred and only valid in play mode, while edit-mode teardown needs
            // DestroyImmediate.
            if (Application.isPlaying) Destroy(runtimeMaterial);
            else DestroyImmediate(runtimeMaterial);
            // Clearing both references lets the next EnsureRuntimeMaterial build a new copy and
            // capture the material current at that time.
            runtimeMaterial = null;
            originalMaterial = null;
        }
    }
}
