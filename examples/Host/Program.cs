// The start: does the game's part for the Universal Wand plugin. It builds the stand-in world, loads the plugin
// as BepInEx would (config under ./BepInEx), runs frames and reads a player's actions from standard input.
using System;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using UniversalWand.Custom;

internal static class Program
{
    private static int Main(string[] args)
    {
        // A trailing --mod with no value after it is ignored, and ++i skips each value so it is
        // never read as an option.
        for (int i = 0; i + 1 < args.Length; i++)
            if (args[i] == "--mod") World.InstallMod(args[++i]);
        World.LoadPlugins(typeof(UniversalWand.UniversalWandPlugin).Assembly);
        World.Start();
        World.Frames(1);
        Console.WriteLine("Ready. Commands: give, craft, equip, drop, pickup, press, hold, release, attack, secondary, aim, place, run, set, save, oldsave, connect, observe, show, quit.");
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            // Blank and #-prefixed lines are dropped before the echo, so a command script can hold
            // its own comments.
            if (line.Length == 0 || line.StartsWith("#")) continue;
            Console.WriteLine("> " + line);
            // quit must be the whole trimmed line; "quit now" reaches Run and is reported as an
            // unknown command.
            if (line == "quit") break;
            try
            {
                Run(line.Split(' ', StringSplitOptions.RemoveEmptyEntries), line);
            }
            catch (Exception error)
            {
                // A failing command, such as one missing a word or given a bad number, is printed
                // after ! and reading goes on with the next line.
                Console.WriteLine("! " + error.Message);
            }
        }
        World.Shutdown();
        return 0;
    }

    private static void Run(string[] word, string line)
    {
        switch (word[0])
        {
            // Missing numbers default to 1: "give X 5" calls Give("X", 5, 1).
            case "give": World.Give(word[1], Number(word, 2, 1), Number(word, 3, 1)); break;
            case "craft": World.Craft(word[1]); break;
            case "equip": if (!World.Equip(word[1])) Console.WriteLine("! Nothing to equip: " + word[1]); break;
            case "drop": if (World.Drop(word[1]) == null) Console.WriteLine("! Nothing to drop: " + word[1]); break;
            case "pickup": if (!World.PickUp()) Console.WriteLine("! Nothing in reach."); break;
            case "press": World.Press(Enum.Parse<KeyCode>(word[1], true)); break;
            case "hold": World.Hold(word[1]); World.Frames(1); break;
            case "release": World.Release(word[1]); World.Frames(1); break;
            case "attack": World.Click("Attack"); break;
            case "secondary": World.Click("SecondaryAttack"); break;
            case "aim": World.Aim(new Vector3(Float(word[1]), Float(word[2]), Float(word[3]))); World.Frames(1); break;
            case "place": World.Place(word[1], word.Length > 2 ? Float(word[2]) : 6f); break;
            case "run": World.Frames(Number(word, 1, 1)); break;
            case "set":
                // Substring(4) drops "set " and splitting at the first = keeps later ones in the
                // value, so "set A/B = x=y" sets key B of section A to x=y; "set" alone or a line
                // without / or = throws.
                string[] setting = line.Substring(4).Split('=', 2);
                string[] name = setting[0].Split('/', 2);
                World.SetConfig(name[0].Trim(), name[1].Trim(), setting[1].Trim());
                World.Frames(1);
                break;
            case "save": World.SaveAndReload(); break;
            // Only a third word of "mine" passes LocalPlayerId; otherwise 0 is passed.
            case "oldsave": World.LoadOldSave(word[1], word.Length > 2 && word[2] == "mine" ? World.LocalPlayerId : 0L); World.Frames(1); break;
            case "connect": Connect(word.Length > 1 && word[1] == "modded"); break;
            case "observe":
                GameObject shown = World.Observe();
                Console.WriteLine("Others see in the hand: " + (shown == null ? "nothing" : string.Join(", ", shown.GetComponentsInChildren<Transform>().Select(t => t.name))));
                break;
            case "show": Console.Write(World.State()); break;
            default: Console.WriteLine("! Unknown command: " + word[0]); break;
        }
    }

    // This world becomes a client of a server; a modded server runs the plugin's custom-spell network with the setting On.
    private static void Connect(bool modded)
    {
        ZNet server = World.AddPeer(2);
        World.Connect(ZNet.instance, server, World.Player, modded ? new[] { UniversalWand.UniversalWandPlugin.PluginGuid } : new string[0]);
        // An unmodded server gets no custom-spell network.
        if (!modded) return;
        // The server reads its own ConfigPath/server/<GUID>.cfg, apart from the plugin's
        // ConfigPath/<GUID>.cfg, and a value already saved there replaces the default On when
        // bound.
        var config = new ConfigFile(System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "server", UniversalWand.UniversalWandPlugin.PluginGuid + ".cfg"), true);
        ConfigEntry<CustomSpellToggle> setting = config.Bind("Custom Spells", "Custom Added Spells", CustomSpellToggle.On);
        // The network is built, ticked once now and again after every frame, each time inside
        // RunIn for the server.
        CustomSpellNetwork network = World.RunIn(server, () => new CustomSpellNetwork(setting, message => Console.WriteLine("[Server] " + message)));
        World.RunIn(server, network.Tick);
        EngineLoop.FrameEnded += () => World.RunIn(server, network.Tick);
    }

    /// <summary>
    /// An absent word gives the fallback and a non-numeric one throws: "run" is 1 frame, "run 30"
    /// is 30.
    /// </summary>
    private static int Number(string[] word, int index, int fallback)
        => word.Length > index ? int.Parse(word[index], CultureInfo.InvariantCulture) : fallback;

    /// <summary>
    /// Invariant culture makes 1.5 parse the same under any system locale.
    /// </summary>
    private static float Float(string text) => float.Parse(text, CultureInfo.InvariantCulture);
}
