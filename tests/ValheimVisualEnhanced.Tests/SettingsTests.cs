/*
 * Checks config migration and hotkeys. A legacy Fantasy Environment section and its hotkey are
 * renamed to Enhanced Environment under schema 4, and a one-shot flag inverts cloud coverage and
 * then resets itself. Out-of-range sizes are clamped, and bound hotkeys toggle their feature with
 * a HUD message. Each test supplies a config, starts the game and reads back the rewritten file.
 */
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace ValheimVisualEnhanced.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// Old-layout config, where {0} is filled with the schema version under test.
        /// </summary>
        private const string LegacyConfig = @"[General]
ConfigSchemaVersion = {0}

[Hotkeys]
ToggleFantasyEnvironment = F8 + LeftControl

[Fantasy Environment]
Enabled = true
Strength = 0.4
Preset = AuroraVeil
OverrideSunAngle = true
SunAngle = 40
NightFogBlue = 12
";

        /// <summary>
        /// After migration, schema 3 keeps Enabled = true, while schema 2 comes out as false.
        /// </summary>
        [Theory]
        [InlineData(3, "true")]
        [InlineData(2, "false")]
        public void TheLegacyFantasyEnvironmentSectionMovesIntoEnhancedEnvironment(int schema, string enabled)
        {
            var game = Games.StartWithConfig(string.Format(LegacyConfig, schema));

            string config = File.ReadAllText(game.ConfigPath);
            Assert.DoesNotContain("[Fantasy Environment]", config);
            Assert.DoesNotContain("ToggleFantasyEnvironment", config);
            Assert.Contains("ToggleEnhancedEnvironment = F8 + LeftControl", config);
            Assert.Contains("ConfigSchemaVersion = 4", config);
            // Later checks only look past the new section header, and IndexOf returning -1 would
            // make Substring throw if the header is missing.
            string enhanced = config.Substring(config.IndexOf("[Enhanced Environment]"));
            foreach (string setting in new[] { "Enabled = " + enabled, "Strength = 0.4", "Preset = AuroraVeil", "OverrideSunAngle = true", "SunAngle = 40", "NightFogBlue = 12" })
            {
                // The surrounding newlines force whole-line matches, so SunAngle = 40 would not
                // pass on SunAngle = 400, and they assume \n line endings.
                Assert.Contains("\n" + setting + "\n", enhanced);
            }
        }

        [Fact]
        public void CoverageIsInvertedOnceOnRequestAndOutOfRangeValuesAreClamped()
        {
            var game = Games.StartWithConfig("[Cloud Shadows]\nCloudCoverage = 0.2\nMigrateLegacyCloudCoverageOnce = true\nCloudSizeMeters = 5000\n");

            string config = File.ReadAllText(game.ConfigPath);
            // Legacy 0.2 is inverted to 1 - 0.2 = 0.8, the flag resets to false, and 5000 is
            // clamped to 300.
            Assert.Contains("CloudCoverage = 0.8", config);
            Assert.Contains("MigrateLegacyCloudCoverageOnce = false", config);
            Assert.Contains("CloudSizeMeters = 300", config);

            // Raising the flag again at runtime inverts once more, turning 0.8 back into about
            // 0.2, hence the five-decimal float compare.
            game.Run("config Cloud Shadows.MigrateLegacyCloudCoverageOnce = true");
            config = File.ReadAllText(game.ConfigPath);
            Assert.Equal(0.2f, float.Parse(Regex.Match(config, @"\nCloudCoverage = (\S+)").Groups[1].Value, CultureInfo.InvariantCulture), 5);
            Assert.Contains("MigrateLegacyCloudCoverageOnce = false", config);
        }

        [Theory]
        [InlineData("ToggleEnabled", "Cloud shadows disabled")]
        [InlineData("ToggleEnhancedEnvironment", "Enhanced Environment enabled")]
        public void ABoundHotkeyTogglesItsFeatureAndShowsAHudMessage(string setting, string message)
        {
            var game = Games.Start();
            // Each hotkey starts with an empty binding.
            Assert.Contains($"\n{setting} = \n", File.ReadAllText(game.ConfigPath));

            game.Run("world", "frames 2", $"config Hotkeys.{setting} = F6 + LeftControl", "key LeftControl F6", "frames 2");
            // Exactly one message shows that one key press caused exactly one toggle.
            Assert.Equal(new[] { message }, game.HudMessages);
        }
    }
}
