/*
 * Checks the F10 debug dump and the cleanup done by the quit command. The dump tests read
 * debug_output.txt and its timestamped copies from the plugin folder. The quit tests inspect the
 * Harmony patch on EnvMan.SetEnv, the sun colour, the command buffers, the depth mode and the
 * firefly objects after quitting.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace ValheimVisualEnhanced.Tests
{
    public class DiagnosticsAndShutdownTests
    {
        [Fact]
        public void F10InAWorldWritesBothDumpsWithEverySectionAndKeepsTheNewestTwelve()
        {
            var game = Games.Start().Run("world", "frames 50");
            // Fourteen old copies stamped 20000110 to 20000123 are seeded. With the new copy that
            // makes 15, and keeping the newest twelve deletes the three oldest, so the first name
            // left is 20000113.
            for (int i = 10; i < 24; i++)
            {
                File.WriteAllText(Path.Combine(game.PluginDirectory, $"debug_output_200001{i}T000000Z.txt"), "old");
            }

            game.Run("key F10", "frames 1");

            string dump = File.ReadAllText(Path.Combine(game.PluginDirectory, "debug_output.txt"));
            foreach (string section in new[] { "A. General information", "B. Valheim Visual Enhanced runtime", "C. Cameras", "D. RenderSettings", "E. Lights", "F. Related objects", "G. Shaders", "H. Materials", "I. Renderers in active scene" })
            {
                Assert.Contains("--- " + section + " ---", dump);
            }

            Assert.Contains("World ready: True", dump);
            Assert.Contains("Cloud shadow generation buffer attached (AfterGBuffer): True", dump);
            string[] copies = Directory.GetFiles(game.PluginDirectory, "debug_output_*Z.txt").Select(Path.GetFileName).OrderBy(name => name).ToArray();
            Assert.Equal(12, copies.Length);
            Assert.Equal("debug_output_20000113T000000Z.txt", copies[0]);
            // The new copy sorts last by name and holds the same text as debug_output.txt.
            Assert.Equal(dump, File.ReadAllText(Path.Combine(game.PluginDirectory, copies[11])));
            Assert.Contains("debug dump written to: " + Path.Combine(game.PluginDirectory, "debug_output.txt"), game.Log);
            Assert.Contains("debug dump also written to: " + Path.Combine(game.PluginDirectory, copies[11]), game.Log);
        }

        [Fact]
        public void F10AtTheMainMenuStillWritesAndSaysTheWorldIsNotReady()
        {
            var game = Games.Start().Run("key F10", "frames 1");

            string dump = File.ReadAllText(Path.Combine(game.PluginDirectory, "debug_output.txt"));
            // No world exists at the main menu, yet the dump is still written and gives the reason
            // caustics are off.
            Assert.Contains("World ready: False", dump);
            Assert.Contains("Caustics state reason: world is not ready", dump);
        }

        [Fact]
        public void QuitRemovesThePatchTheBuffersTheDepthRequestAndTheFireflies()
        {
            var game = Games.Start().Run("world", "config Enhanced Environment.Enabled = true", "frames 50", "time 0.9", "frames 20");
            Assert.NotNull(game.Fireflies("Meadows"));
            // Fireflies appear at night and the sun goes back to midday before the quit, so the
            // checks below see the cleanup rather than a night-time state.
            game.Run("time 0.5", "frames 20", "quit", "frames 2");

            Patches patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(EnvMan), "SetEnv"));
            // GetPatchInfo can come back null when nothing patches the method, so both null and an
            // empty postfix list count as removed.
            Assert.True(patches == null || patches.Postfixes.Count == 0);
            // After quit the sun keeps the Clear environment's own noon colour, untinted by the
            // palette.
            Assert.Equal(new Color(1f, 0.95f, 0.85f), game.Sun.color);
            Assert.Equal(0, game.Camera.commandBufferCount);
            Assert.Equal(0, game.Sun.commandBufferCount);
            Assert.Equal(DepthTextureMode.None, game.Camera.depthTextureMode);
            Assert.Null(game.Fireflies("Meadows"));
        }

        [Fact]
        public void QuitLeavesTheDepthRequestWhenAskedForCompatibility()
        {
            // With this setting the depth mode requested for caustics stays on the camera after
            // quit, while all buffers are still removed.
            var game = Games.Start().Run("world", "config General.LeaveRequestedDepthModeForCompatibility = true", "frames 50", "quit");

            Assert.Equal(0, game.Camera.commandBufferCount);
            Assert.Equal(DepthTextureMode.Depth, game.Camera.depthTextureMode);
        }
    }
}
