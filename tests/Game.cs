using System.IO;
using Xunit;

namespace UniversalIVAEditor.Tests
{
    [CollectionDefinition("Game", DisableParallelization = true)]
    public sealed class GameCollection { }

    /// <summary>
    /// The game loaded in this test process, for tests that call the plug-in's own code directly:
    /// a fresh game root with a copy of GameData, loaded and compiled once by the stand-in game.
    /// Tests using it go in the "Game" collection.
    /// </summary>
    public static class Game
    {
        static string root;

        public static string Root
        {
            get
            {
                if (root != null) return root;
                root = new HostSession().Root;
                KSPUtil.ApplicationRootPath = root + Path.DirectorySeparatorChar;
                AssemblyLoader.loadedAssemblies.Add(new AssemblyLoader.LoadedAssembly(typeof(Bootstrap).Assembly));
                GameDatabase.Instance.Load();
                PartLoader.Instance.Compile();
                return root;
            }
        }

        /// <summary>The first node of a cfg text.</summary>
        public static ConfigNode Node(string text) => ConfigNode.Parse(text).nodes[0];

        /// <summary>An editor part of that name, with no user presets on disk.</summary>
        public static Part Part(string name)
        {
            _ = Root;
            string presets = Path.Combine(root, "GameData/UniversalIVAEditor/UserPresets");
            if (Directory.Exists(presets)) Directory.Delete(presets, true);
            PresetStore.Invalidate();
            HighLogic.LoadedScene = GameScenes.EDITOR;
            EditorLogic.Begin(name);
            return EditorLogic.fetch.ship.parts[0];
        }
    }
}
