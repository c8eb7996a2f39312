/*
 * Base for progress bar components that choose a material for their filled visuals. The choice is
 * the serialized material, or a runtime override that can itself be null so that materials get
 * removed. Setting or clearing the override calls the subclass's ApplyProgressFillMaterial, which
 * can pass each fill Image to ApplyConfiguredFillMaterial.
 */
using UnityEngine;
using UnityEngine.UI;

namespace InternetCafeIdle
{
    public abstract class Win98ProgressBar : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("Optional material applied only to this progress bar's filled progress visuals.")]
        private Material progressFillMaterial;
        /// <summary>
        /// This flag tells "no override" apart from "override set to null", which the material
        /// field alone cannot show.
        /// </summary>
        private bool hasRuntimeProgressFillMaterialOverride;
        private Material runtimeProgressFillMaterial;

        public abstract void SetValue(float newValue);
        public abstract void SetNormalizedValue(float normalized01);
        public abstract void SetFillColor(Color color);
        public abstract void ApplyProgressFillMaterial();
        public abstract void ForceUpdate();

        protected Material ProgressFillMaterial =>
            hasRuntimeProgressFillMaterialOverride ? runtimeProgressFillMaterial : progressFillMaterial;
        public Material CurrentProgressFillMaterial => ProgressFillMaterial;

        /// <summary>
        /// True only when an override was set to null, so fill images drop their material instead
        /// of falling back to the serialized one.
        /// </summary>
        protected bool ShouldClearProgressFillMaterial =>
            hasRuntimeProgressFillMaterialOverride && runtimeProgressFillMaterial == null;

        public void SetRuntimeProgressFillMaterial(Material material)
        {
            // Skips reapplying an override that is already active. A first call with null still
            // sets the flag.
            if (hasRuntimeProgressFillMaterialOverride &&
                runtimeProgressFillMaterial == material)
            {
                return;
            }

            hasRuntimeProgressFillMaterialOverride = true;
            runtimeProgressFillMaterial = material;
            ApplyProgressFillMaterial();
        }

        public void ClearRuntimeProgressFillMaterial()
        {
            if (!hasRuntimeProgressFillMaterialOverride)
            {
                return;
            }

            hasRuntimeProgressFillMaterialOverride = false;
            runtimeProgressFillMaterial = null;
            ApplyProgressFillMaterial();
        }

        protected void ApplyConfiguredFillMaterial(Image image)
        {
            if (image == null)
            {
                return;
            }

            Material material = ProgressFillMaterial;
            if (material != null)
            {
                image.material = material;
                // Resets any tint so the material's colors show unmodified.
                image.color = Color.white;
                return;
            }

            // With no override and no serialized material, the image keeps whatever material it
            // already has.
            if (ShouldClearProgressFillMaterial)
            {
                image.material = null;
            }
        }
    }
}
