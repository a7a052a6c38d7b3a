// The stand-in game's command line:
//   dotnet run --project stubs/ValheimHost [-- --game DIR] [--with Seasonality,Seasons] [FILE]
// Commands come one a line from FILE or standard input; see README.md for the list.
using System;
using System.Collections.Generic;
using System.IO;
using ValheimHost;

string gameDirectory = null;
var withMods = new List<string>();
string scriptPath = null;
for (int i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--game":
            gameDirectory = args[++i];
            break;
        case "--with":
            withMods.AddRange(args[++i].Split(',', StringSplitOptions.RemoveEmptyEntries));
            break;
        default:
            scriptPath = args[i];
            break;
    }
}

gameDirectory ??= Path.Combine(Path.GetTempPath(), "valheim-stand-in-" + Guid.NewGuid().ToString("N"));
Console.WriteLine("Stand-in game folder: " + gameDirectory);
var game = new StandInGame(gameDirectory, withMods, Console.Out);
TextReader input = scriptPath == null ? Console.In : new StringReader(File.ReadAllText(scriptPath));
for (string line = input.ReadLine(); line != null; line = input.ReadLine())
{
    if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#"))
    {
        continue;
    }

    Console.WriteLine("> " + line.Trim());
    try
    {
        game.Execute(line);
    }
    catch (Exception exception)
    {
        Console.WriteLine("  command failed: " + exception.Message);
    }
}
