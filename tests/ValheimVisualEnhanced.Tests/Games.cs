/*
 * Creates each test's game in a new temporary folder named with a GUID, so tests share no config
 * or output files. Run sends a series of text commands to a game. StartWithConfig can write a .cfg
 * under BepInEx/config before the game is created, so the game finds that file when it starts.
 */
using System;
using System.IO;
using ValheimHost;

namespace ValheimVisualEnhanced.Tests
{
    // Starts the stand-in game in a fresh folder, optionally over a .cfg written before start.
    internal static class Games
    {
        internal static StandInGame Start(params string[] withMods) => StartWithConfig(null, withMods);

        internal static StandInGame StartWithConfig(string configText, params string[] withMods)
        {
            string directory = Path.Combine(Path.GetTempPath(), "vve-test-" + Guid.NewGuid().ToString("N"));
            string configDirectory = Path.Combine(directory, "BepInEx", "config");
            Directory.CreateDirectory(configDirectory);
            if (configText != null)
            {
                File.WriteAllText(Path.Combine(configDirectory, StandInGame.PluginGuid + ".cfg"), configText);
            }

            return new StandInGame(directory, withMods, TextWriter.Null);
        }

        internal static StandInGame Run(this StandInGame game, params string[] commands)
        {
            foreach (string command in commands)
            {
                game.Execute(command);
            }

            // Returning the same game lets calls chain, as in Games.Start().Run(...).
            return game;
        }
    }
}
