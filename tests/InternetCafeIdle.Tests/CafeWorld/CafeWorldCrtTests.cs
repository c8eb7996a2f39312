/*
 * Applies a runtime copy with effect intensity 10, then changes that copy to 99 and sets the
 * master intensity to 60. The active intensity reads 60 and the configured intensity stays 35. The
 * active curvature matches the runtime copy.
 */
using System.IO;
using InternetCafeIdle.Rendering;
using UnityEngine;
using Xunit;

namespace InternetCafeIdle.Tests
{
    /// <summary>
    /// The Engine collection makes these tests run one after another with the other engine tests.
    /// </summary>
    [Collection("Engine")]
    public class CafeWorldCrtTests
    {
        public CafeWorldCrtTests()
        {
            StandInPlayer.Reset(Path.Combine(Path.GetTempPath(), "crt-" + Path.GetRandomFileName()));
        }

        [Fact]
        public void RuntimeSettingsReplaceTheActiveLookButNotTheConfiguredOne()
        {
            var feature = ScriptableObject.CreateInstance<CRTRendererFeature>();
            CRTSettings runtime = feature.GetConfiguredSettingsCopy();
            runtime.effectIntensity = 10f;
            feature.ApplyRuntimeSettings(runtime);
            runtime.effectIntensity = 99f;
            feature.SetMasterIntensity(60f);

            Assert.Equal(35f, feature.GetConfiguredSettingsCopy().effectIntensity);
            Assert.Equal(60f, feature.GetActiveSettingsCopy().effectIntensity);
            Assert.Equal(runtime.curvature, feature.GetActiveSettingsCopy().curvature);
        }
    }
}
