using System.IO;
using System.Linq;
using ValheimHost;
using Xunit;

namespace ValheimVisualEnhanced.Tests
{
    public class StandInGameTests
    {
        [Fact]
        public void ExampleTourAttachesEveryBufferByDayAndLeavesNoneAfterQuit()
        {
            var output = new StringWriter();
            string directory = Path.Combine(Path.GetTempPath(), "vve-example-" + System.Guid.NewGuid().ToString("N"));
            var game = new StandInGame(directory, new string[0], output);
            string tour = Path.Combine(System.AppContext.BaseDirectory, "..", "..", "..", "..", "..", "stubs", "ValheimHost", "example.txt");
            string[] lines = File.ReadAllLines(tour);
            int quit = System.Array.IndexOf(lines, "quit");
            foreach (string line in lines.Take(quit))
            {
                game.Execute(line);
            }

            string shown = output.ToString();
            Assert.Contains("AfterGBuffer: CloudShadows Mask Generation", shown);
            Assert.Contains("AfterScreenspaceMask: CloudShadows Screen-Space Shadow Mask", shown);
            Assert.Contains("BeforeForwardAlpha: CloudShadows Opaque Surface Lighting", shown);
            Assert.Contains("render initialization deferred until a world is loaded", game.Log);

            game.Execute("quit");
            Assert.Equal(0, game.Camera.commandBufferCount);
            Assert.Equal(0, game.Sun.commandBufferCount);
            Assert.Equal(UnityEngine.DepthTextureMode.None, game.Camera.depthTextureMode);
        }
    }
}
