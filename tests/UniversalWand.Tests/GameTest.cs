/*
 * Base class for the game-level tests. Each test instance gets a fresh temporary config directory,
 * which Paths.ConfigPath points to, and captures Console output so tests can assert on it. Dispose
 * shuts the world down, restores the console and deletes the directory.
 */
using System;
using System.IO;
using BepInEx;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UniversalWand.Tests
{
    /// <summary>Boots the plugin in the stand-in world as the host does; the game's statics are shared, so one test at a time.</summary>
    public abstract class GameTest : IDisposable
    {
        private readonly TextWriter _console = Console.Out;
        private readonly StringWriter _output = new StringWriter();

        protected GameTest()
        {
            ConfigDirectory = Path.Combine(Path.GetTempPath(), "uw-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(ConfigDirectory);
            Paths.ConfigPath = ConfigDirectory;
            Console.SetOut(_output);
        }

        protected string ConfigDirectory { get; }
        protected string ConfigFile => Path.Combine(ConfigDirectory, UniversalWandPlugin.PluginGuid + ".cfg");
        protected string Output => _output.ToString();
        protected static Player Player => World.Player;

        /// <summary>
        /// Mods are installed before the plugin assembly loads, so they are present when the world
        /// starts; one frame then lets startup run.
        /// </summary>
        protected void Boot(params string[] mods)
        {
            foreach (string mod in mods) World.InstallMod(mod);
            World.LoadPlugins(typeof(UniversalWandPlugin).Assembly);
            World.Start();
            World.Frames(1);
        }

        /// <summary>
        /// Gives the materials the tests rely on for crafting a UniversalWand, then crafts it.
        /// </summary>
        protected static ItemDrop.ItemData CraftWand()
        {
            World.Give("RoundLog", 10);
            World.Give("FineWood", 5);
            World.Give("Silver", 2);
            World.Give("BlackCore", 1);
            return World.Craft("UniversalWand");
        }

        public void Dispose()
        {
            World.Shutdown();
            Console.SetOut(_console);
            Directory.Delete(ConfigDirectory, true);
        }
    }
}
