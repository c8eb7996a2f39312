using UnityEngine;
using UnityEngine.Rendering.Universal;
namespace InternetCafeIdle.Rendering
{
    /// <summary>
    /// Renderer feature that draws the CRT pass with a runtime material. Its configured look is a
    /// built-in preset, or the settings below when the preset is Custom; the settings service and
    /// the boot screen replace the active copy at runtime without touching the configured one.
    /// </summary>
    public sealed class CRTRendererFeature : ScriptableRendererFeature
    {
        [SerializeField] Shader shader;
        [SerializeField] CRTPreset preset = CRTPreset.Custom;
        [SerializeField] CRTSettings settings = new CRTSettings();
        /// <summary>
        /// Null until something applies runtime settings, so the configured look is active.
        /// </summary>
        CRTSettings activeSettings;
        Material runtimeMaterial;

        /// <summary>
        /// Each call returns a new copy, so callers can scale it as a baseline.
        /// </summary>
        public CRTSettings GetConfiguredSettingsCopy()
        {
            if (preset != CRTPreset.Custom) return CRTPresetLibrary.Get(preset);
            return settings != null ? settings.Clone() : new CRTSettings();
        }

        public CRTSettings GetActiveSettingsCopy() => activeSettings != null ? activeSettings.Clone() : GetConfiguredSettingsCopy();

        /// <summary>
        /// The settings are copied, so later edits by the caller do not reach the material. Null
        /// returns to the configured look.
        /// </summary>
        public void ApplyRuntimeSettings(CRTSettings runtimeSettings)
        {
            activeSettings = runtimeSettings?.Clone();
            CRTPresetLibrary.Apply(GetRuntimeMaterial(), GetActiveSettingsCopy());
        }

        /// <summary>
        /// Changes only the effect intensity of the active look, keeping every other value.
        /// </summary>
        public void SetMasterIntensity(float intensity)
        {
            CRTSettings active = GetActiveSettingsCopy();
            active.effectIntensity = intensity;
            activeSettings = active;
            CRTPresetLibrary.Apply(GetRuntimeMaterial(), active);
        }

        /// <summary>
        /// Null while no shader is assigned. The material is made on first use and carries the
        /// active look from then on.
        /// </summary>
        public Material GetRuntimeMaterial()
        {
            if (runtimeMaterial == null && shader != null)
            {
                runtimeMaterial = new Material(shader) { name = "CRT Runtime" };
                CRTPresetLibrary.Apply(runtimeMaterial, GetActiveSettingsCopy());
            }
            return runtimeMaterial;
        }
    }
}
