/*
 * Checks that winter from the Seasonality or Seasons mod dims the cloud shadows and fades the
 * fireflies, and that no mod or a non-winter season leaves the shadows at full. Tests drive a game
 * through Run commands and frame steps, then inspect material values, firefly objects and the
 * debug_output.txt file read after pressing F10.
 */
using System.IO;
using UnityEngine;
using ValheimHost;
using Xunit;

namespace ValheimVisualEnhanced.Tests
{
    public class SeasonTests
    {
        [Theory]
        [InlineData("Seasonality", "Seasonality winter global key: True")]
        [InlineData("Seasons", "Seasons current season: Winter")]
        public void EitherModsWinterDimsTheShadowsAndFadesTheFirefliesUntilSpring(string mod, string dumpLine)
        {
            var game = Games.Start(mod).Run("world", "frames 100", $"season {mod} Winter", "frames 100");
            // Winter brings the cloud fade to 0.3 after 100 frames, compared to two decimal
            // places.
            Assert.Equal(0.3f, game.CloudMaskMaterial.GetFloat("_CloudEffectFade"), 2);

            game.Run($"season {mod} Spring", "time 0.9", "frames 20");
            ParticleSystem meadows = game.Fireflies("Meadows");
            Assert.True(meadows.gameObject.activeSelf);

            // Forty frames of winter must be enough to finish the fade and deactivate the Meadows
            // fireflies.
            game.Run($"season {mod} Winter", "frames 40", "key F10", "frames 1");
            Assert.False(meadows.gameObject.activeSelf);
            string dump = Dump(game);
            Assert.Contains(mod + " loaded: True", dump);
            Assert.Contains(dumpLine, dump);
            Assert.Contains($"Meadows fireflies state reason: fading out during {mod} winter", dump);

            game.Run($"season {mod} Spring", "frames 20");
            Assert.True(meadows.gameObject.activeSelf);
        }

        [Fact]
        public void NoModOrAModOutsideWinterIsNotWinter()
        {
            var alone = Games.Start().Run("world", "frames 20", "key F10", "frames 1");
            Assert.Contains("Seasonality loaded: False", Dump(alone));
            Assert.Contains("Seasons loaded: False", Dump(alone));

            // Both mods are loaded with Seasons in Fall, and the fade must be exactly 1, with no
            // tolerance.
            var both = Games.Start("Seasonality", "Seasons").Run("world", "season seasons Fall", "frames 120", "key F10", "frames 1");
            Assert.Equal(1f, both.CloudMaskMaterial.GetFloat("_CloudEffectFade"));
            Assert.Contains("Seasons current season: Fall", Dump(both));
            Assert.Contains("Winter season: False", Dump(both));
        }

        /// <summary>
        /// Reads the file anew on each call, so it reflects the most recent F10 dump.
        /// </summary>
        private static string Dump(StandInGame game) => File.ReadAllText(Path.Combine(game.PluginDirectory, "debug_output.txt"));
    }
}
