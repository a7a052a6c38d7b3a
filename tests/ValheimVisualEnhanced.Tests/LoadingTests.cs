/*
 * Checks the state right after load, before any world exists. The config file must hold every
 * section and the full CloudSizeMeters entry, and the version must be logged. The SetEnv patch
 * must be installed, and render setup must wait for a world, so the bundle is not loaded yet.
 */
using System.IO;
using HarmonyLib;
using Xunit;

namespace ValheimVisualEnhanced.Tests
{
    public class LoadingTests
    {
        [Fact]
        public void LoadBindsEverySettingLogsInstallsThePatchAndWaitsForAWorld()
        {
            var game = Games.Start().Run("frames 5");

            string config = File.ReadAllText(game.ConfigPath);
            foreach (string section in new[] { "General", "Hotkeys", "Cloud Shadows", "Water Caustic Lighting", "Enhanced Environment", "Meadows Fireflies", "Plains Fireflies", "Automation" })
            {
                Assert.Contains("[" + section + "]", config);
            }

            // The expected text covers the description, type, default of 75 and range of 20 to
            // 300, joined with \n line endings.
            Assert.Contains("## Controls the approximate size of one cloud shadow patch in meters.\n# Setting type: Single\n# Default value: 75\n# Acceptable value range: From 20 to 300\nCloudSizeMeters = 75", config);
            Assert.Contains("Valheim Visual Enhanced 0.5.26 loaded", game.Log);
            Assert.NotNull(Harmony.GetPatchInfo(AccessTools.Method(typeof(EnvMan), "SetEnv")));
            Assert.Contains("render initialization deferred until a world is loaded", game.Log);
            Assert.DoesNotContain("bundle loaded", game.Log);
        }
    }
}
