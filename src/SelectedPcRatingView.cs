using TMPro;
using UnityEngine;
using UnityEngine.Serialization;

namespace InternetCafeIdle
{
    /// <summary>
    /// Presents the read-only PC rating on the dashboard: overall quality score
    /// and pure PC class. Four TMP slots — two titles and two values (the score
    /// string and the pure class name).
    ///
    /// The <see cref="Win98ProgressBar"/> reflects the score as a 0..1 normalized
    /// fill and is tinted to the PC class color. When the bar's current fill
    /// material exposes fill and stripe color properties, a runtime copy of it is
    /// created and tinted as well, with stripes lightened from the class color.
    ///
    /// The progress bar falls back to the first Win98ProgressBar found under
    /// this GameObject when unassigned.
    /// </summary>
    public sealed class SelectedPcRatingView : MonoBehaviour
    {
        /// <summary>
        /// Stripes are the class colour moved 25% toward white, keeping alpha. A fill of (0.4, 0.2,
        /// 0.8) gives stripes of (0.55, 0.4, 0.85).
        /// </summary>
        private const float QualityStripeLightenAmount = 0.25f;
        private const float QualityStripeStrength = 1f;

        /// <summary>
        /// Both _FillColor and _StripeColor must exist on the bar's fill material before a runtime
        /// copy is made. _StripeStrength is set only when present.
        /// </summary>
        private static readonly int QualityFillColorId = Shader.PropertyToID("_FillColor");
        private static readonly int QualityStripeColorId = Shader.PropertyToID("_StripeColor");
        private static readonly int QualityStripeStrengthId = Shader.PropertyToID("_StripeStrength");

        /// <summary>TMP title label for the PC quality score label.</summary>
        [FormerlySerializedAs("PcScoreTitle")]
        [SerializeField, Tooltip("TextMeshPro title label for selected PC overall quality.")]
        private TMP_Text PcQualityTitle;

        /// <summary>Win98 progress bar for selected PC overall quality. Use Win98SolidProgressBar for palette coloring.</summary>
        [FormerlySerializedAs("ScoreProgressBar")]
        [SerializeField, Tooltip("Win98 progress bar for selected PC overall quality. Use Win98SolidProgressBar for palette coloring.")]
        private Win98ProgressBar QualityProgressBar;

        /// <summary>TMP title label for the PC class label.</summary>
        [SerializeField, Tooltip("TextMeshPro title label for selected PC class.")]
        private TMP_Text PcClassTitle;

        /// <summary>TMP value label for the pure-class value.</summary>
        [SerializeField, Tooltip("TextMeshPro value label for the selected PC's pure class name.")]
        private TMP_Text PcClassValue;

        /// <summary>TMP value label for the formatted quality score string.</summary>
        [FormerlySerializedAs("PcScoreValueTXT")]
        [SerializeField, Tooltip("Optional TextMeshPro value label for selected PC overall quality.")]
        private TMP_Text PcQualityValueTXT;

        private PcVisualDefaultsProvider visualDefaultsProvider;
        /// <summary>
        /// This is a copy owned by this view. It is handed to the bar and released in OnDestroy.
        /// </summary>
        private Material runtimeQualityProgressMaterial;

        private void Awake()
        {
            ResolveReferences();
        }

        /// <summary>
        /// Also runs in the editor, so an unassigned bar is picked up while editing.
        /// </summary>
        private void OnValidate()
        {
            ResolveReferences();
        }

        private void OnDestroy()
        {
            ReleaseQualityProgressMaterial();
        }

        /// <summary>Renders empty score/class labels and an empty quality progress bar when no complete PC is selected.</summary>
        public void RenderNoPc()
        {
            // Tinting is skipped here, so the bar keeps the last class colour and only its fill
            // drops to zero. Basic is a placeholder that is never used.
            RenderValues("-", "-", 0f, PcComponentClass.Basic, false);
        }

        /// <summary>Renders title/value labels and quality progress from the selected-PC dashboard snapshot.</summary>
        public void Render(DashboardSelectedPcSnapshot snapshot)
        {
            if (snapshot == null || !snapshot.HasPc)
            {
                RenderNoPc();
                return;
            }

            RenderValues(
                snapshot.ScoreText,
                snapshot.OverallClassText,
                snapshot.ScoreProgress01,
                snapshot.VisualClass,
                true);
        }

        /// <summary>Renders the same score/class UI from the generic PC store slot snapshot.</summary>
        public void Render(PCStoreTargetSlotSnapshot snapshot)
        {
            if (snapshot == null || !snapshot.HasPc)
            {
                RenderNoPc();
                return;
            }

            RenderValues(
                snapshot.QualityText,
                snapshot.ClassText,
                snapshot.Quality01,
                snapshot.VisualClass,
                true);
        }

        private void RenderValues(string qualityText, string classText, float quality01, PcComponentClass visualClass, bool applyQualityColor)
        {
            // References are resolved again in case rendering happens before Awake has run.
            ResolveReferences();
            // Titles are rewritten on every render, so they follow the current localisation.
            SetText(PcQualityTitle, Loc.Get("dashboard.selected_pc.rating.quality_label"));
            SetText(PcClassTitle, Loc.Get("dashboard.selected_pc.rating.pc_class_label"));
            SetText(PcQualityValueTXT, qualityText);
            SetText(PcClassValue, classText);
            SetProgress(quality01);
            if (applyQualityColor)
                ApplyQualityColor(visualClass);
        }

        private void SetProgress(float progress01)
        {
            if (QualityProgressBar != null)
            {
                QualityProgressBar.SetNormalizedValue(progress01);
            }
        }

        /// <summary>
        /// Sets the fill color of the quality progress bar from the PC class color
        /// and tints the runtime fill material's fill and stripe colors.
        /// </summary>
        private void ApplyQualityColor(PcComponentClass visualClass)
        {
            // The provider is cached through the ref, so later calls reuse it.
            PcVisualDefaults defaults = PcIconVisualResolver.ResolveVisualDefaults(this, ref visualDefaultsProvider);
            // With no defaults, no colour for this class, or no bar, the current tint is left as
            // it is.
            if (defaults == null
                || !defaults.TryGetPcClassColor(visualClass, out Color classColor)
                || QualityProgressBar == null)
            {
                return;
            }

            QualityProgressBar.SetFillColor(classColor);
            ApplyQualityProgressMaterialColors(classColor);
        }

        private void ApplyQualityProgressMaterialColors(Color fillColor)
        {
            // This is null when the bar's material lacks the colour properties. Then only
            // SetFillColor above takes effect.
            Material material = GetOrCreateQualityProgressMaterial();
            if (material == null)
            {
                return;
            }

            Color stripeColor = new Color(
                Mathf.Lerp(fillColor.r, 1f, QualityStripeLightenAmount),
                Mathf.Lerp(fillColor.g, 1f, QualityStripeLightenAmount),
                Mathf.Lerp(fillColor.b, 1f, QualityStripeLightenAmount),
                fillColor.a);
            material.SetColor(QualityFillColorId, fillColor);
            material.SetColor(QualityStripeColorId, stripeColor);
            if (material.HasProperty(QualityStripeStrengthId))
            {
                material.SetFloat(QualityStripeStrengthId, QualityStripeStrength);
            }
        }

        private Material GetOrCreateQualityProgressMaterial()
        {
            // The copy is made once and reused, even if the bar's material is changed later.
            if (runtimeQualityProgressMaterial != null)
            {
                return runtimeQualityProgressMaterial;
            }

            Material source = QualityProgressBar != null ? QualityProgressBar.CurrentProgressFillMaterial : null;
            if (source == null
                || !source.HasProperty(QualityFillColorId)
                || !source.HasProperty(QualityStripeColorId))
            {
                return null;
            }

            // Tinting a copy leaves the shared material asset, and any other bar using it,
            // untouched.
            runtimeQualityProgressMaterial = new Material(source)
            {
                name = source.name + " (Runtime)"
            };
            // The bar must be given the copy, or the tint would not show.
            QualityProgressBar.SetRuntimeProgressFillMaterial(runtimeQualityProgressMaterial);
            return runtimeQualityProgressMaterial;
        }

        private void ReleaseQualityProgressMaterial()
        {
            if (runtimeQualityProgressMaterial == null)
            {
                return;
            }

            // The bar's reference is cleared before the material is destroyed, so the bar never
            // keeps a destroyed material.
            if (QualityProgressBar != null)
            {
                QualityProgressBar.ClearRuntimeProgressFillMaterial();
            }

            // Destroy is not allowed outside play mode, so edit-time cleanup uses
            // DestroyImmediate.
            if (Application.isPlaying)
            {
                Destroy(runtimeQualityProgressMaterial);
            }
            else
            {
                DestroyImmediate(runtimeQualityProgressMaterial);
            }

            runtimeQualityProgressMaterial = null;
        }

        private void ResolveReferences()
        {
            // An inspector assignment always wins. The search includes inactive children.
            if (QualityProgressBar == null)
            {
                QualityProgressBar = GetComponentInChildren<Win98ProgressBar>(true);
            }
        }

        private static void SetText(TMP_Text text, string value)
        {
            // A null value shows as an empty label rather than leaving the old text.
            if (text != null)
                text.text = value ?? string.Empty;
        }
    }
}
