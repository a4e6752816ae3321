// Stand-in for KSP's GameDatabase and UrlDir (Assembly-CSharp): cfg files and textures under GameData; not the real game.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public class UrlDir
{
    public class UrlConfig
    {
        public string type, url;
        public ConfigNode config;
    }
}

public class GameDatabase
{
    public static GameDatabase Instance { get; } = new GameDatabase();
    readonly List<UrlDir.UrlConfig> configs = new List<UrlDir.UrlConfig>();
    readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();

    static string GameData => Path.Combine(KSPUtil.ApplicationRootPath, "GameData");
    static string Url(string path) => path.Substring(GameData.Length).Replace('\\', '/').Trim('/');

    public void Load()
    {
        configs.Clear(); textures.Clear();
        if (!Directory.Exists(GameData)) return;
        foreach (var path in Directory.GetFiles(GameData, "*.cfg", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
        {
            var url = Url(path);
            if (url.Split('/').Any(d => d.Equals("PluginData", StringComparison.OrdinalIgnoreCase))) continue;
            var root = ConfigNode.Load(path);
            if (root == null) { Debug.LogError("Cannot parse config " + url); continue; }
            foreach (var node in root.nodes)
                configs.Add(new UrlDir.UrlConfig { type = node.name, url = url.Substring(0, url.Length - 4) + "/" + node.name, config = node });
        }
    }

    public UrlDir.UrlConfig[] GetConfigs(string typeName) => configs.Where(c => c.type == typeName).ToArray();

    /// <summary>
    /// Only a PNG's width and height are read here and no pixels are loaded, so every texture is
    /// blank and other formats give 1x1. KSP's GameDatabase holds textures with their image data.
    /// </summary>
    public Texture2D GetTexture(string url, bool asNormalMap)
    {
        if (textures.TryGetValue(url, out var cached) && cached) return cached;
        var path = new[] { ".png", ".jpg", ".tga", ".dds", ".mbm" }.Select(e => Path.Combine(GameData, url + e)).FirstOrDefault(File.Exists);
        if (path == null) return null;
        int w = 1, h = 1;
        var bytes = File.ReadAllBytes(path);
        if (path.EndsWith(".png") && bytes.Length >= 24) { w = BigEndian(bytes, 16); h = BigEndian(bytes, 20); }
        var texture = new Texture2D(w, h) { name = url };
        return textures[url] = texture;
    }

    static int BigEndian(byte[] b, int i) => b[i] << 24 | b[i + 1] << 16 | b[i + 2] << 8 | b[i + 3];
}
