// Stand-in for the Unity engine's AssetBundle. The real bundle is built by the Unity editor; the
// stand-in reads a small text file in this engine's own format, one asset a block:
//   <kind> <asset path>        kind: shader, material or texture2d
//     <key> <values...>        shader: name, passes, properties; material: name, shader (a path);
//                              texture2d: name, size, format, mipmaps, filter, wrap, aniso, readable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        private readonly Dictionary<string, Object> _assets = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);

        private AssetBundle()
        {
        }

        /// <summary>Returns null, as Unity does, when the file is missing or not a bundle.</summary>
        public static AssetBundle LoadFromFile(string path)
        {
            try
            {
                var blocks = new List<(string Kind, string Path, Dictionary<string, string[]> Keys)>();
                foreach (string line in File.ReadAllLines(path))
                {
                    if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#"))
                    {
                        continue;
                    }

                    string[] words = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (!char.IsWhiteSpace(line[0]))
                    {
                        blocks.Add((words[0], words[1], new Dictionary<string, string[]>()));
                    }
                    else
                    {
                        blocks[blocks.Count - 1].Keys[words[0]] = words.Skip(1).ToArray();
                    }
                }

                var bundle = new AssetBundle { name = Path.GetFileName(path) };
                foreach (var block in blocks.OrderBy(block => block.Kind == "material"))
                {
                    bundle._assets.Add(block.Path, bundle.Create(block.Kind, block.Keys));
                }

                return bundle;
            }
            catch (Exception exception) when (exception is IOException || exception is FormatException ||
                exception is KeyNotFoundException || exception is IndexOutOfRangeException || exception is ArgumentException)
            {
                Console.Error.WriteLine("Unable to read data from the asset bundle '" + path + "': " + exception.Message);
                return null;
            }
        }

        /// <summary>
        /// Each path keeps the letter case it has in the bundle file, whereas Unity's
        /// GetAllAssetNames gives the paths in lowercase.
        /// </summary>
        public string[] GetAllAssetNames() => _assets.Keys.ToArray();
        public T[] LoadAllAssets<T>() where T : Object => _assets.Values.OfType<T>().ToArray();
        public T LoadAsset<T>(string name) where T : Object => _assets.TryGetValue(name, out Object asset) ? asset as T : null;

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects)
            {
                foreach (Object asset in _assets.Values)
                {
                    Destroy(asset);
                }
            }

            _assets.Clear();
            Destroy(this);
        }

        private Object Create(string kind, Dictionary<string, string[]> keys)
        {
            string assetName = string.Join(" ", keys["name"]);
            switch (kind)
            {
                case "shader":
                    return new Shader(assetName, keys["passes"], keys["properties"]);
                case "material":
                    return new Material((Shader)_assets[keys["shader"][0]]) { name = assetName };
                case "texture2d":
                    var texture = new Texture2D(
                        int.Parse(keys["size"][0]),
                        int.Parse(keys["size"][1]),
                        (TextureFormat)Enum.Parse(typeof(TextureFormat), keys["format"][0]),
                        bool.Parse(keys["mipmaps"][0])) { name = assetName };
                    texture.filterMode = (FilterMode)Enum.Parse(typeof(FilterMode), keys["filter"][0]);
                    texture.wrapMode = (TextureWrapMode)Enum.Parse(typeof(TextureWrapMode), keys["wrap"][0]);
                    texture.anisoLevel = int.Parse(keys["aniso"][0]);
                    if (!bool.Parse(keys["readable"][0]))
                    {
                        texture.MakeNonReadable();
                    }

                    return texture;
                default:
                    throw new FormatException("unknown asset kind: " + kind);
            }
        }
    }
}
