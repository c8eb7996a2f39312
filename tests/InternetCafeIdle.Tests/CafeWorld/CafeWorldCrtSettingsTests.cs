/*
 * Sets the CRT sliders through the settings service and compares the feature's active copy with
 * its configured copy. Intensity 50 halves the effect intensity, scanlines 0 gives a scanline
 * intensity of 0, and curvature 100 keeps the configured curvature. The configured copy must keep
 * its own intensity afterwards.
 */
using System.IO;
using InternetCafeIdle.Rendering;
using UnityEngine;
using Xunit;

namespace InternetCafeIdle.Tests
{
    /// <summary>
    /// The settings service scales the CRT feature's configured look by the player's sliders.
    /// </summary>
    [Collection("Engine")]
    public class CafeWorldCrtSettingsTests
    {
        public CafeWorldCrtSettingsTests()
        {
            // Each test instance gets a unique temporary path.
            StandInPlayer.Reset(Path.Combine(Path.GetTempPath(), "cafe-crt-" + Path.GetRandomFileName()));
        }

        [Fact]
        public void SlidersScaleTheConfiguredLook()
        {
            var feature = ScriptableObject.CreateInstance<CRTRendererFeature>();
            CRTSettings configured = feature.GetConfiguredSettingsCopy();
            GameSettingsService settings = new GameObject("Settings").AddComponent<GameSettingsService>();

            settings.SetCrtSettings(new CrtSettingsData { intensity = 50, scanlines = 0, curvature = 100, flicker = false });

            CRTSettings active = feature.GetActiveSettingsCopy();
            Assert.Equal(configured.effectIntensity * 0.5f, active.effectIntensity);
            Assert.Equal(0f, active.scanlineIntensity);
            Assert.Equal(configured.curvature, active.curvature);
            Assert.Equal(configured.effectIntensity, feature.GetConfiguredSettingsCopy().effectIntensity);
        }
    }
}
