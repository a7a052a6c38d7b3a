/*
 * Drives a fresh game through text commands and checks the cloud shadow mask and the caustics post
 * effect. It reads shader properties on their materials and the command buffers attached to the
 * main camera and the sun. Each test starts its own game with Games.Start, runs commands such as
 * world, time, env, biome, roof and frames, then asserts. Later Run calls on the same game build
 * on the state left by earlier ones. A value strictly between 0 and 1 shows a fade in progress,
 * while an exact 1 or a null material shows it has finished, so frame counts decide how far a fade
 * has gone.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace ValheimVisualEnhanced.Tests
{
    public class CloudShadowsTests
    {
        [Fact]
        public void ByDayTheMaskAttachesFadesInDriftsWithTheWindAndTakesLiveSettings()
        {
            // Five frames into the world the fade must still be partial, which shows the mask
            // fades in over several frames rather than appearing at full strength.
            var game = Games.Start().Run("world", "wind 0 1 0.6", "frames 5");
            Assert.InRange(game.CloudMaskMaterial.GetFloat("_CloudEffectFade"), 0.01f, 0.99f);

            game.Run("frames 115");
            Assert.Single(game.Camera.GetCommandBuffers(CameraEvent.AfterGBuffer));
            Assert.Single(game.Sun.GetCommandBuffers(LightEvent.AfterScreenspaceMask));
            Material mask = game.CloudMaskMaterial;
            Assert.Equal(1f, mask.GetFloat("_CloudEffectFade"));
            Vector4 offset = mask.GetVector("_CloudOffset");
            // With the wind given as 0 1, the offset after 120 frames must have grown past 10 on y
            // and stay under 1 on x, which shows the drift follows the wind direction.
            Assert.True(offset.y > 10f && System.Math.Abs(offset.x) < 1f, offset.ToString());

            game.Run(
                "config Cloud Shadows.CloudSizeMeters = 150",
                "config Cloud Shadows.CloudCoverage = 0.7",
                "config Cloud Shadows.EdgeSoftness = 0.2",
                "config Cloud Shadows.ShadowStrength = 1",
                "frames 1");
            // The same material reference picks up the new settings after one frame. The scale is
            // the reciprocal of the size, so 150 m gives 1/150, about 0.00667, compared to five
            // decimals.
            Assert.Equal(1f / 150f, mask.GetFloat("_CloudScale"), 5);
            Assert.Equal(0.7f, mask.GetFloat("_CloudCoverage"));
            Assert.Equal(0.2f, mask.GetFloat("_CloudSoftness"));
            Assert.Equal(1f, mask.GetFloat("_ShadowStrength"));
        }

        [Fact]
        public void ALowSunFadesTheMaskOnlyWhileAutoFadeAtLowSunIsOn()
        {
            var game = Games.Start().Run("world", "time 0.27", "frames 30");
            float fade = game.CloudMaskMaterial.GetFloat("_CookieHorizonFade");
            // At day fraction 0.27 the sun is low, so the horizon fade must sit strictly between 0
            // and 1.
            Assert.InRange(fade, 0.001f, 0.999f);

            game.Run("config Automation.AutoFadeAtLowSun = false", "frames 1");
            Assert.Equal(1f, game.CloudMaskMaterial.GetFloat("_CookieHorizonFade"));
        }

        [Theory]
        [InlineData("time 0.9", "AutoDisableAtNight")]
        [InlineData("env Rain", "AutoDisableInRain")]
        [InlineData("env Snow", "AutoDisableInSnow")]
        [InlineData("biome Mistlands", "AutoDisableInMistlandsAndAshlands")]
        [InlineData("biome AshLands", "AutoDisableInMistlandsAndAshlands")]
        [InlineData("roof on", "AutoDisableUnderRoof")]
        public void EachAutomationFadesTheShadowsOutUnlessItsSettingIsOff(string condition, string setting)
        {
            // 100 frames let the effect settle before the condition applies, and 120 frames
            // afterwards let the fade finish. At that point the mask material is gone and no sun
            // buffer remains.
            var game = Games.Start().Run("world", "frames 100", condition, "frames 120");
            Assert.Null(game.CloudMaskMaterial);
            Assert.Empty(game.Sun.GetCommandBuffers(LightEvent.AfterScreenspaceMask));

            // At night the sun is under the horizon too; that fade has its own setting.
            game.Run("config Automation." + setting + " = false", "config Automation.AutoFadeAtLowSun = false", "frames 120");
            // With both the specific setting and the low-sun fade off, the mask returns fully
            // within 120 frames. There must be exactly one sun buffer, so coming back does not
            // stack a second buffer.
            Assert.Equal(1f, game.CloudMaskMaterial.GetFloat("_CloudEffectFade"));
            Assert.Single(game.Sun.GetCommandBuffers(LightEvent.AfterScreenspaceMask));
        }

        [Fact]
        public void CausticsRequestDepthAndScaleWithIntensityFadeAndWetWeather()
        {
            var game = Games.Start().Run("world", "frames 150");
            Assert.Single(game.Camera.GetCommandBuffers(CameraEvent.BeforeForwardAlpha));
            // Caustics need scene depth, so the camera's depth texture mode is Depth while they
            // are active.
            Assert.Equal(DepthTextureMode.Depth, game.Camera.depthTextureMode);
            Assert.Equal(1.8f, game.PostMaterial.GetFloat("_CausticsStrength"), 3);

            // Default settings give a strength of 1.8. With Intensity 1 and rain, the finished
            // fade leaves 0.5, so wet weather halves the intensity.
            game.Run("config Water Caustic Lighting.Intensity = 1", "env Rain", "frames 150");
            Assert.Equal(0.5f, game.PostMaterial.GetFloat("_CausticsStrength"), 3);
        }

        [Theory]
        [InlineData("time 0.9")]
        [InlineData("roof on")]
        public void CausticsFadeOutAtNightAndUnderARoofAndTheDepthModeIsRestored(string condition)
        {
            var game = Games.Start().Run("world", "frames 100", condition, "frames 150");
            Assert.Null(game.PostMaterial);
            Assert.Equal(0, game.Camera.commandBufferCount);
            // Once caustics have faded out, no camera buffer is left and the depth mode returns to
            // None.
            Assert.Equal(DepthTextureMode.None, game.Camera.depthTextureMode);
        }

        [Fact]
        public void CausticsLeaveWhenTheWaterPlaneIsOutOfReachAndReturnWithIt()
        {
            // Moving the camera to 300 0 puts the water plane out of reach, so caustics leave
            // while cloud shadows stay. Moving back to 34 10 brings caustics back within 20
            // frames.
            var game = Games.Start().Run("world", "frames 50", "camera 300 0", "frames 40");
            Assert.Null(game.PostMaterial);
            Assert.NotNull(game.CloudMaskMaterial);

            game.Run("camera 34 10", "frames 20");
            Assert.NotNull(game.PostMaterial);
        }

        [Fact]
        public void DebugMaskViewShowsTheRawMaskFromTheSettingAndTheHotkey()
        {
            var game = Games.Start().Run("world", "frames 50", "config General.DebugMaskView = true", "frames 2");
            Material post = game.PostMaterial;
            Assert.Equal(1f, post.GetFloat("_DebugMask"));
            Assert.Equal(1f, post.GetFloat("_CloudCookieAvailable"));
            Assert.Equal(1f, post.GetFloat("_CloudEffectFade"));
            // The debug view forces the post material's fade and cookie flag to 1, while the mask
            // material's own fade reads 0.
            Assert.Equal(0f, game.CloudMaskMaterial.GetFloat("_CloudEffectFade"));

            // After binding the hotkey to F7, a press toggles the setting off and logs the new
            // value.
            game.Run("config Hotkeys.ToggleDebugMaskView = F7", "key F7", "frames 2");
            Assert.Equal(0f, game.PostMaterial.GetFloat("_DebugMask"));
            Assert.Contains("shortcut: DebugMaskView=False", game.Log);
        }

        [Fact]
        public void AMissingBundleIsLoggedOnceAndNothingAttaches()
        {
            var game = Games.Start();
            File.Delete(Path.Combine(game.PluginDirectory, "assets", "valheimvisualenhanced"));
            game.Run("world", "frames 120");

            // Exactly one match over 120 frames shows the failure is logged once, not every frame.
            Assert.Single(Regex.Matches(game.Log, "CloudShadows resource initialization failed: .*valheimvisualenhanced: file not found"));
            Assert.Equal(0, game.Camera.commandBufferCount);
            Assert.Equal(0, game.Sun.commandBufferCount);
        }

        [Fact]
        public void WhenTheMainCameraChangesTheBuffersMoveToTheNewOne()
        {
            var game = Games.Start().Run("world", "frames 50");
            Camera first = game.Camera;
            // Disabling the first camera and adding a deferred camera tagged MainCamera makes the
            // new one the main camera. Within 20 frames both buffers and the depth request must
            // leave the old camera and both buffers must attach to the new one.
            first.enabled = false;
            var second = new GameObject("Second Camera") { tag = "MainCamera" }.AddComponent<Camera>();
            second.renderingPath = RenderingPath.DeferredShading;
            game.Run("frames 20");

            Assert.Equal(0, first.commandBufferCount);
            Assert.Equal(DepthTextureMode.None, first.depthTextureMode);
            Assert.Single(second.GetCommandBuffers(CameraEvent.AfterGBuffer));
            Assert.Single(second.GetCommandBuffers(CameraEvent.BeforeForwardAlpha));
        }
    }
}
