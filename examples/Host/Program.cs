// The host: boots the game with the plug-in, then reads console commands and player actions from standard input
// until it ends, and unloads the plug-in and the world.
using System;
using System.Collections.Generic;
using System.IO;

namespace ValheimAviation.Host
{
    internal static class Program
    {
        /// <summary>
        /// Usage: <c>dotnet run --project examples/Host [-- BEPINEX_ROOT]</c>. The loader's root folder
        /// (config/ inside it) defaults to BepInEx/ under the current directory.
        /// </summary>
        private static int Main(string[] args)
        {
            string root = args.Length > 0 ? args[0] : Path.Combine(Environment.CurrentDirectory, "BepInEx");
            Boot boot = Boot.Start(root);
            Say("BepInEx root " + boot.BepInExRoot + "; config file " + boot.ConfigFilePath
                + (File.Exists(boot.ConfigFilePath) ? " (written)" : " (NOT written)"));
            List<string> patched = Boot.PatchedMethods();
            Say(patched.Count + " methods patched by " + ValheimAviationPlugin.PluginGuid + ": " + string.Join(", ", patched));
            List<string> commands = Boot.AviationCommands();
            Say(commands.Count + " console commands of the plug-in: " + string.Join(", ", commands));
            Say("ready: console commands and player actions (wait, key, interact, use, give, craft, build, wheel, repair, remove, equip, "
                + "move, look, save, inventory, tooltip, hover, settings) from standard input");

            Actions actions = new Actions();
            string line;
            while ((line = System.Console.In.ReadLine()) != null)
            {
                actions.Run(line);
            }

            Say("input ended: unloading the plug-in");
            boot.UnloadPlugin();
            Say("plug-in unloaded; methods still patched by " + ValheimAviationPlugin.PluginGuid + ": " + Boot.PatchedMethods().Count);
            boot.Stop();
            Say("world destroyed");
            return 0;
        }

        internal static void Say(string text)
        {
            System.Console.WriteLine("HOST: " + text);
        }
    }
}
