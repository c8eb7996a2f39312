/*
 * Turns named CRT presets into CRTSettings objects and copies a settings object onto a shader
 * material. Get picks a preset. Most presets go through Create, which takes the headline values as
 * arguments, derives a few bleed and glitch values from them and leaves every other field at its
 * CRTSettings default. The InternetCafeCRT preset is instead written out field by field. Apply
 * pushes each value through Set, which skips properties the material's shader lacks and clamps
 * values to 0–100, and then toggles the lite shader keyword to match liteMode.
 */
using UnityEngine;
namespace InternetCafeIdle.Rendering
{
    public static class CRTPresetLibrary
    {
        /// <summary>
        /// Apply enables or disables this keyword at its very end to follow liteMode; the _LiteMode
        /// float is set as well, so both carry the same flag.
        /// </summary>
        const string LiteKeyword = "_CRT_LITE";
        /// <summary>
        /// Each call builds a new settings object, so a caller can edit the result without
        /// affecting later calls.
        /// </summary>
        public static CRTSettings Get(CRTPreset preset)
        {
            switch (preset)
            {
                // The positional arguments follow Create's order: intensity, curvature, overscan,
                // blur, bleed, smidge, glow, scanlines, scanline speed, aperture, interference,
                // glitch frequency, noise, vignette, chromatic, lite. CleanCRT passes a glitch
                // frequency of 0, so its flicker, glitch noise and glitch strength all come out as
                // 0.
                case CRTPreset.CleanCRT: return Create(45,10,3,0,5,2,4,18,0,   9,1,0,3,10,4,false);
                // This is the only preset that passes the optional seventeenth argument, giving a
                // pixel grid scale of 20; the others keep 0.
                case CRTPreset.PixelArtCRT: return Create(55,8,3,0,7,1,5,26,0,   16,1,0,2,10,3,false,20);
                // Bleed 32 is above 15, so bleed radius becomes 45. Glitch frequency 14 gives
                // flicker 9.8, glitch noise 9.1 and strength Max(20, 14) = 20.
                case CRTPreset.HeavyVHSCRT: return Create(78,22,9,24,32,22,30,35,12,  12,18,14,18,35,18,false);
                case CRTPreset.BrokenMonitor: return Create(90,28,12,16,38,35,32,42,25,  20,28,38,30,55,26,false);
                // This is the only Create call with lite set to true, so Apply enables the lite
                // keyword for this preset alone.
                case CRTPreset.LiteMobileCRT: return Create(35,5,2,0,0,0,0,16,0,  5,0,0,1,8,2,true);
                case CRTPreset.InternetCafeCRT: return CreateInternetCafeCRT();
                // Custom, and any value without a case above, lands here and gets a mild fallback
                // look instead of an error.
                default: return Create(32,5,2,0,3,0,3,14,0,  5,0,0,1,8,2,false);
            }
        }

        public static void Apply(Material material, CRTSettings settings)
        {
            // A null material or a null settings object leaves the material untouched.
            if (material == null || settings == null) return;
            Set(material, "_EffectIntensity", settings.effectIntensity); Set(material, "_Bypass", settings.bypass ? 1f : 0f);
            // The debug mode is sent as its enum ordinal, so the order of the CRTDebugMode members
            // decides the number the shader receives.
            Set(material, "_LiteMode", settings.liteMode ? 1f : 0f); Set(material, "_DebugMode", (int)settings.debugMode);
            Set(material, "_Curvature", settings.curvature); Set(material, "_Overscan", settings.overscan); Set(material, "_EdgeFeather", settings.edgeFeather); Set(material, "_PixelGridScale", settings.pixelGridScale);
            Set(material, "_Blur", settings.blur); Set(material, "_Bleed", settings.bleed); Set(material, "_BleedRadius", settings.bleedRadius); Set(material, "_Smidge", settings.smidge); Set(material, "_SmidgeThreshold", settings.smidgeThreshold); Set(material, "_Glow", settings.glow);
            Set(material, "_ScanlineIntensity", settings.scanlineIntensity); Set(material, "_ScanlineCountOrScale", settings.scanlineCountOrScale); Set(material, "_ScanlineThickness", settings.scanlineThickness); Set(material, "_ScanlineSpeed", settings.scanlineSpeed);
            Set(material, "_ApertureIntensity", settings.apertureIntensity); Set(material, "_ApertureScale", settings.apertureScale); Set(material, "_ApertureMode", settings.apertureMode);
            Set(material, "_InterferenceIntensity", settings.interferenceIntensity); Set(material, "_InterferenceSpeed", settings.interferenceSpeed); Set(material, "_InterferenceScale", settings.interferenceScale); Set(material, "_InterferenceThickness", settings.interferenceThickness); Set(material, "_InterferenceDirection", settings.interferenceDirection);
            Set(material, "_NoiseIntensity", settings.noiseIntensity); Set(material, "_NoiseScale", settings.noiseScale); Set(material, "_NoiseSpeed", settings.noiseSpeed);
            Set(material, "_GlitchFrequency", settings.glitchFrequency); Set(material, "_GlitchBands", settings.glitchBands); Set(material, "_GlitchPosition", settings.glitchPosition); Set(material, "_GlitchFlicker", settings.glitchFlicker);
            Set(material, "_GlitchSpeed", settings.glitchSpeed); Set(material, "_GlitchStrength", settings.glitchStrength);
            Set(material, "_GlitchNoise", settings.glitchNoise); Set(material, "_GlitchNoiseSpeed", settings.glitchNoiseSpeed);
            Set(material, "_Vignette", settings.vignette); Set(material, "_VignetteSize", settings.vignetteSize); Set(material, "_VignetteSoftness", settings.vignetteSoftness);
            Set(material, "_ChromaticAberration", settings.chromaticAberration); Set(material, "_ChromaticAberrationEdgeBoost", settings.chromaticAberrationEdgeBoost);
            Set(material, "_ChromaticAxis", settings.chromaticAxis);
            Set(material, "_ChromaticRedOffset", settings.chromaticRedOffset); Set(material, "_ChromaticGreenOffset", settings.chromaticGreenOffset); Set(material, "_ChromaticBlueOffset", settings.chromaticBlueOffset);
            Set(material, "_Brightness", settings.brightness); Set(material, "_Contrast", settings.contrast); Set(material, "_Gamma", settings.gamma);
            Set(material, "_Red", settings.red); Set(material, "_Green", settings.green); Set(material, "_Blue", settings.blue); Set(material, "_Saturation", settings.saturation);
            if (settings.liteMode) material.EnableKeyword(LiteKeyword); else material.DisableKeyword(LiteKeyword);
        }
        /// <summary>
        /// Builds a preset from the values that differ between presets. Any field not named in the
        /// initializer keeps its CRTSettings default, for example edgeFeather 20 and the chromatic
        /// offsets 75, 50 and 25.
        /// </summary>
        static CRTSettings Create(float intensity, float curvature, float overscan, float blur, float bleed, float smidge, float glow,
            float scanlines, float scanlineSpeed, float aperture, float interference, float glitchFrequency, float noise, float vignette,
            float chromatic, bool lite, float pixelGrid = 0f)
        {
            // Bleed radius jumps from 20 to 45 once bleed passes 15. Glitch flicker and glitch
            // noise scale with frequency by 0.7 and 0.65. Strength is at least 20 whenever
            // frequency is above zero and exactly 0 otherwise, so a frequency of 5 still glitches
            // at strength 20.
            return new CRTSettings { effectIntensity = intensity, curvature = curvature, overscan = overscan, blur = blur, bleed = bleed,
                bleedRadius = bleed > 15f ? 45f : 20f, smidge = smidge, smidgeThreshold = 68f, glow = glow,
                scanlineIntensity = scanlines, scanlineCountOrScale = 45f, scanlineThickness = 45f, scanlineSpeed = scanlineSpeed,
                apertureIntensity = aperture, apertureScale = 25f, interferenceIntensity = interference, interferenceSpeed = 35f, interferenceScale = 30f, interferenceThickness = 32f,
                noiseIntensity = noise, noiseScale = 40f, noiseSpeed = 38f, glitchFrequency = glitchFrequency, glitchBands = 35f, glitchPosition = 50f,
                glitchFlicker = glitchFrequency * 0.7f, glitchSpeed = 42f, glitchStrength = glitchFrequency > 0f ? Mathf.Max(20f, glitchFrequency) : 0f,
                glitchNoise = glitchFrequency * 0.65f, glitchNoiseSpeed = 45f, vignette = vignette, vignetteSize = 55f, vignetteSoftness = 55f,
                chromaticAberration = chromatic, chromaticAberrationEdgeBoost = 65f, brightness = 50f, contrast = 50f, gamma = 50f,
                red = 50f, green = 50f, blue = 50f, saturation = 50f, liteMode = lite, pixelGridScale = pixelGrid };
        }

        /// <summary>
        /// Written out field by field rather than through Create, so none of Create's derived
        /// values apply: bleed radius, glitch strength and the rest are the literal numbers below.
        /// </summary>
        static CRTSettings CreateInternetCafeCRT()
        {
            return new CRTSettings
            {
                effectIntensity = 50f, bypass = false, liteMode = false, debugMode = CRTDebugMode.Final,
                curvature = 10f, overscan = 0f, edgeFeather = 10f, pixelGridScale = 10f,
                blur = 50f, bleed = 50f, bleedRadius = 50f, smidge = 50f, smidgeThreshold = 50f, glow = 50f,
                scanlineIntensity = 50f, scanlineCountOrScale = 0f, scanlineThickness = 50f, scanlineSpeed = 5f,
                apertureIntensity = 10f, apertureScale = 25f, apertureMode = 0,
                interferenceIntensity = 10f, interferenceSpeed = 20f, interferenceScale = 30f, interferenceThickness = 35f, interferenceDirection = 0,
                noiseIntensity = 2.5f, noiseScale = 35f, noiseSpeed = 10f,
                glitchFrequency = 10f, glitchBands = 25f, glitchPosition = 50f, glitchFlicker = 5f, glitchSpeed = 30f, glitchStrength = 5f,
                glitchNoise = 0f, glitchNoiseSpeed = 35f,
                vignette = 12f, vignetteSize = 55f, vignetteSoftness = 55f,
                chromaticAberration = 33f, chromaticAberrationEdgeBoost = 65f, chromaticAxis = 0f,
                chromaticRedOffset = 75f, chromaticGreenOffset = 50f, chromaticBlueOffset = 25f,
                brightness = 50f, contrast = 50f, gamma = 50f, red = 50f, green = 50f, blue = 50f, saturation = 50f
            };
        }

        /// <summary>
        /// Looks up the property ID by name on every call and writes only when the shader declares
        /// that property, so one settings object can drive shaders that expose just some of these
        /// names. For example, 120 is written as 100 and -5 as 0; int fields such as apertureMode
        /// arrive converted to float.
        /// </summary>
        static void Set(Material material, string propertyName, float value)
        {
            int id = Shader.PropertyToID(propertyName);
            if (material.HasProperty(id)) material.SetFloat(id, Mathf.Clamp(value, 0f, 100f));
        }
    }
}
