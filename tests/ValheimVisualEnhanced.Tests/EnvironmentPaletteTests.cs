/*
 * Checks how the Enhanced Environment preset tints the sun and fog after SetEnv. Expected colours
 * are built from the Clear environment's noon colours with Rgb and Lerp. They are compared to
 * three decimals per channel, ignoring alpha.
 */
using UnityEngine;
using Xunit;

namespace ValheimVisualEnhanced.Tests
{
    public class EnvironmentPaletteTests
    {
        // The stand-in world's Clear environment at noon.
        private static readonly Color ClearDaySun = new Color(1f, 0.95f, 0.85f);
        private static readonly Color ClearDayFog = new Color(0.6f, 0.7f, 0.8f);

        [Fact]
        public void ThePresetIsBlendedIntoTheSunAndFogAfterEverySetEnv()
        {
            var game = Games.Start().Run(
                "world",
                "config Enhanced Environment.Enabled = true",
                "config Enhanced Environment.Preset = Frostbound",
                "frames 1");

            // Strength is left at its default, which blends 0.65 of the way to the preset. For
            // example, sun red goes from 1 toward 188/255 ≈ 0.737, giving 1 + (0.737 - 1) × 0.65 ≈
            // 0.829.
            AssertColor(Lerp(ClearDaySun, Rgb(188, 217, 255), 0.65f), game.Sun.color);
            AssertColor(Lerp(ClearDayFog, Rgb(100, 137, 174), 0.65f), RenderSettings.fogColor);
            // The global _SunColor must equal the tinted sun colour times its intensity, so it is
            // refreshed after the tint.
            AssertColor(game.Sun.color * game.Sun.intensity, Shader.GetGlobalColor("_SunColor"));
        }

        [Theory]
        [InlineData("0.5", "DaySun")]
        [InlineData("0", "NightSun")]
        public void CustomUsesTheRgbSettingsOfTheTimeOfDay(string dayFraction, string color)
        {
            var game = Games.Start().Run(
                "world",
                "time " + dayFraction,
                "config Enhanced Environment.Enabled = true",
                "config Enhanced Environment.Preset = Custom",
                "config Enhanced Environment.Strength = 1",
                $"config Enhanced Environment.{color}Red = 10",
                $"config Enhanced Environment.{color}Green = 20",
                $"config Enhanced Environment.{color}Blue = 30",
                "frames 1");

            // At strength 1 the custom colour fully replaces the sun colour for that time of day:
            // 10, 20 and 30 out of 255.
            AssertColor(Rgb(10, 20, 30), game.Sun.color);
        }

        [Theory]
        [InlineData("Strength = 0")]
        [InlineData("Enabled = false")]
        public void ZeroStrengthOrDisabledLeavesTheEnvironmentsOwnColours(string setting)
        {
            // The tint is applied for one frame first, then zero strength or disabling must
            // restore the environment's own colours rather than leave the tint behind.
            var game = Games.Start().Run(
                "world",
                "config Enhanced Environment.Enabled = true",
                "frames 1",
                "config Enhanced Environment." + setting,
                "frames 1");

            AssertColor(ClearDaySun, game.Sun.color);
            AssertColor(ClearDayFog, RenderSettings.fogColor);
        }

        [Fact]
        public void TheSunAngleIsOverriddenOnlyWhileSetEnvRuns()
        {
            var game = Games.Start().Run(
                "world",
                "config Enhanced Environment.Enabled = true",
                "config Enhanced Environment.Strength = 1",
                "config Enhanced Environment.OverrideSunAngle = true",
                "config Enhanced Environment.SunAngle = 20",
                "frames 1");

            // Minus the sun's forward y is the sine of its elevation, so 20 degrees gives about
            // 0.342. The environment's stored angle still reads 60, so the override is undone once
            // SetEnv returns.
            Assert.Equal(Mathf.Sin(20f * Mathf.Deg2Rad), -game.Sun.transform.forward.y, 3);
            Assert.Equal(60f, EnvMan.instance.GetCurrentEnvironment().m_sunAngle);
        }

        /// <summary>
        /// Converts 0–255 channels to Unity's 0–1 range, with alpha left at 1.
        /// </summary>
        private static Color Rgb(int red, int green, int blue) => new Color(red / 255f, green / 255f, blue / 255f);

        /// <summary>
        /// Blends only RGB; alpha takes the constructor's default of 1.
        /// </summary>
        private static Color Lerp(Color from, Color to, float t) =>
            new Color(from.r + (to.r - from.r) * t, from.g + (to.g - from.g) * t, from.b + (to.b - from.b) * t);

        private static void AssertColor(Color expected, Color actual)
        {
            Assert.Equal(expected.r, actual.r, 3);
            Assert.Equal(expected.g, actual.g, 3);
            Assert.Equal(expected.b, actual.b, 3);
        }
    }
}
