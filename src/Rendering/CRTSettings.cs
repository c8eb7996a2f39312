/*
 * Holds the tunable CRT effect values as one serializable object whose fields appear in the Unity
 * inspector as grouped sliders, plus the enums that name debug views and presets. CRTPresetLibrary
 * fills these objects and copies their fields onto a material, clamping every value to 0–100, the
 * same range most sliders here allow.
 */
using UnityEngine;
namespace InternetCafeIdle.Rendering
{
    /// <summary>
    /// Apply sends a member's position as a float, and Unity serializes enums by number. Inserting
    /// or reordering members therefore changes which view a stored value selects.
    /// </summary>
    public enum CRTDebugMode
    {
        Final, OriginalScreen, DistortedUV, OutsideScreenMask,
        BleedOnly, SmidgeOnly, GlowOnly, ScanlinesOnly,
        ApertureOnly, InterferenceOnly, GlitchOnly, NoiseOnly,
        RGBSplitOnly, CancelPass, ColorGradingOnly, CRTCompositeWithoutPixelArt
    }
    /// <summary>
    /// Custom has no case in CRTPresetLibrary.Get, so it falls through to that method's default
    /// settings.
    /// </summary>
    public enum CRTPreset { Custom, CleanCRT, PixelArtCRT, HeavyVHSCRT, BrokenMonitor, LiteMobileCRT, InternetCafeCRT }
    [System.Serializable]
    public sealed class CRTSettings
    {
        /// <summary>
        /// These field initializers also act as the base for CRTPresetLibrary.Create, which relies
        /// on them for every field it does not set.
        /// </summary>
        [Header("Master")]
        [Range(0f,100f)] public float effectIntensity = 35f;
        public bool bypass; public bool liteMode; public CRTDebugMode debugMode = CRTDebugMode.Final;
        [Header("Geometry")]
        [Range(0f,100f)] public float curvature = 12f; [Range(0f,100f)] public float overscan = 4f;
        [Range(0f,100f)] public float edgeFeather = 20f; [Range(0f,100f)] public float pixelGridScale = 0f;
        [Header("Blur / Phosphor")]
        [Range(0f,100f)] public float blur; [Range(0f,100f)] public float bleed = 8f;
        [Range(0f,100f)] public float bleedRadius = 20f; [Range(0f,100f)] public float smidge = 3f;
        [Range(0f,100f)] public float smidgeThreshold = 70f;
        [Range(0f,100f)] public float glow = 8f;
        [Header("Lines")]
        [Range(0f,100f)] public float scanlineIntensity = 22f; [Range(0f,100f)] public float scanlineCountOrScale = 45f;
        [Range(0f,100f)] public float scanlineThickness = 45f; [Range(0f,100f)] public float scanlineSpeed;
        [Range(0f,100f)] public float apertureIntensity = 10f; [Range(0f,100f)] public float apertureScale = 25f;
        /// <summary>
        /// This is an integer slider limited to 0 or 1, as is interferenceDirection; Apply forwards
        /// both as floats through the same 0–100 clamp.
        /// </summary>
        [Range(0f,1f)] public int apertureMode = 0;
        [Header("Interference")]
        [Range(0f,100f)] public float interferenceIntensity = 2f; [Range(0f,100f)] public float interferenceSpeed = 20f;
        [Range(0f,100f)] public float interferenceScale = 30f; [Range(0f,100f)] public float interferenceThickness = 35f;
        [Range(0f,1f)] public int interferenceDirection = 0;
        [Header("Noise")]
        [Range(0f,100f)] public float noiseIntensity = 2f; [Range(0f,100f)] public float noiseScale = 35f; [Range(0f,100f)] public float noiseSpeed = 35f;
        [Header("Glitch")]
        [Range(0f,100f)] public float glitchFrequency; [Range(0f,100f)] public float glitchBands = 25f; [Range(0f,100f)] public float glitchPosition = 50f;
        [Range(0f,100f)] public float glitchFlicker;
        [Range(0f,100f)] public float glitchSpeed = 30f; [Range(0f,100f)] public float glitchStrength = 0f;
        [Range(0f,100f)] public float glitchNoise; [Range(0f,100f)] public float glitchNoiseSpeed = 35f;
        [Header("Color (50 Is Neutral)")]
        [Range(0f,100f)] public float vignette = 12f; [Range(0f,100f)] public float vignetteSize = 55f; [Range(0f,100f)] public float vignetteSoftness = 55f;
        [Range(0f,100f)] public float chromaticAberration = 5f; [Range(0f,100f)] public float chromaticAberrationEdgeBoost = 65f; [Range(0f,100f)] public float chromaticAxis = 0f;
        [Range(0f,100f)] public float chromaticRedOffset = 75f; [Range(0f,100f)] public float chromaticGreenOffset = 50f; [Range(0f,100f)] public float chromaticBlueOffset = 25f;
        [Range(0f,100f)] public float brightness = 50f; [Range(0f,100f)] public float contrast = 50f; [Range(0f,100f)] public float gamma = 50f;
        [Range(0f,100f)] public float red = 50f; [Range(0f,100f)] public float green = 50f; [Range(0f,100f)] public float blue = 50f; [Range(0f,100f)] public float saturation = 50f;
        /// <summary>
        /// Makes a shallow copy. Every field is a float, int, bool or enum, so the copy is fully
        /// independent of the original.
        /// </summary>
        public CRTSettings Clone() => (CRTSettings)MemberwiseClone();
    }
}
