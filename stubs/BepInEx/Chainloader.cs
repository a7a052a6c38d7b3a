// Stand-in for BepInEx's Chainloader: loads each DLL under BepInEx/plugins, fills PluginInfos and
// adds each [BepInPlugin] type as a component of the manager object, so its Awake runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        // A process loads each plugin assembly once, as the game does; a game started again in the
        // same process (as the tests do) reuses it.
        private static readonly Dictionary<string, Assembly> LoadedAssemblies = new Dictionary<string, Assembly>();

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        public static void Initialize(string gameRootPath)
        {
            Paths.SetGameRoot(gameRootPath);
            PluginInfos.Clear();
            Directory.CreateDirectory(Paths.ConfigPath);
            Directory.CreateDirectory(Paths.PluginPath);
            Logging.Logger.LogFilePath = Path.Combine(Paths.BepInExRootPath, "LogOutput.log");
            File.WriteAllText(Logging.Logger.LogFilePath, string.Empty);
        }

        public static void Start()
        {
            var log = Logging.Logger.CreateLogSource("BepInEx");
            ManagerObject = new GameObject("BepInEx_Manager");
            foreach (string path in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(path => path))
            {
                string assemblyName = AssemblyName.GetAssemblyName(path).FullName;
                if (!LoadedAssemblies.TryGetValue(assemblyName, out Assembly assembly))
                {
                    LoadedAssemblies[assemblyName] = assembly = Assembly.LoadFile(path);
                }

                foreach (Type type in assembly.GetTypes())
                {
                    BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                    if (metadata == null || type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type))
                    {
                        continue;
                    }

                    log.LogInfo($"Loading [{metadata.Name} {metadata.Version}]");
                    var info = new PluginInfo { Metadata = metadata, Location = path };
                    PluginInfos[metadata.GUID] = info;
                    info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(type);
                }
            }

            log.LogMessage("Chainloader startup complete");
        }
    }
}
