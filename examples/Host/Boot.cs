// The start of the plug-in, as the game and its mod loader do it: the world, the plug-in, the library's events.
// Shared by the host program and the tests.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimAviation.Host
{
    /// <summary>
    /// A booted game with the plug-in loaded. Start makes the stand-in world, loads the plug-in as the
    /// mod loader does (a GameObject with the plug-in component: its Awake runs) and raises the
    /// library's events in the game's order; Stop destroys the plug-in (its OnDestroy runs), then the
    /// world, and forgets the library's registrations, so that the next Start begins afresh.
    /// </summary>
    public sealed class Boot : IDisposable
    {
        private bool _pluginUnloaded;
        private bool _stopped;

        private Boot(string bepInExRoot, Player player, GameObject manager, ValheimAviationPlugin plugin)
        {
            BepInExRoot = bepInExRoot;
            Player = player;
            PluginObject = manager;
            Plugin = plugin;
        }

        /// <summary>The loader's root folder (config/ and plugins/ lie inside).</summary>
        public string BepInExRoot { get; }

        /// <summary>The local player of the world.</summary>
        public Player Player { get; }

        /// <summary>The loader's object that carries the plug-in.</summary>
        public GameObject PluginObject { get; }

        public ValheimAviationPlugin Plugin { get; }

        /// <summary>The plug-in's config file (the loader names it after the plug-in's id).</summary>
        public string ConfigFilePath => Path.Combine(Paths.ConfigPath, ValheimAviationPlugin.PluginGuid + ".cfg");

        /// <summary>Boots the game with the loader's root folder at <paramref name="bepInExRoot"/>.</summary>
        public static Boot Start(string bepInExRoot)
        {
            Paths.SetRoot(bepInExRoot);
            Player player = GameWorld.Create();
            // The loader keeps its plug-ins on one object that lives across scenes.
            GameObject manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            ValheimAviationPlugin plugin = manager.AddComponent<ValheimAviationPlugin>();
            // The library's events, in the order the game gives them: its own prefabs are there,
            // then the items and recipes went into the ObjectDB, then the pieces onto their tables.
            PrefabManager.RaiseVanillaPrefabsAvailable();
            ItemManager.RaiseItemsRegistered();
            PieceManager.RaisePiecesRegistered();
            return new Boot(Paths.BepInExRootPath, player, manager, plugin);
        }

        /// <summary>The methods the plug-in's Harmony instance has patched, as "Type.Method".</summary>
        public static List<string> PatchedMethods()
        {
            return Harmony.GetAllPatchedMethods()
                .Where(m => Harmony.GetPatchInfo(m)?.Owners.Contains(ValheimAviationPlugin.PluginGuid) == true)
                .Select(m => m.DeclaringType?.Name + "." + m.Name)
                .OrderBy(n => n, StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>The plug-in's console commands (every registered command named aviation_*).</summary>
        public static List<string> AviationCommands()
        {
            return Terminal.commands.Keys.Where(c => c.StartsWith("aviation_", StringComparison.Ordinal))
                .OrderBy(c => c, StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>Destroys the plug-in as the loader does at the game's end (its OnDestroy runs).</summary>
        public void UnloadPlugin()
        {
            if (_pluginUnloaded)
            {
                return;
            }
            _pluginUnloaded = true;
            UnityEngine.Object.DestroyImmediate(PluginObject);
        }

        /// <summary>Destroys the plug-in, then the world; the library and the engine start afresh.</summary>
        public void Stop()
        {
            if (_stopped)
            {
                return;
            }
            _stopped = true;
            UnloadPlugin();
            GameWorld.Destroy();
            Jotunn.Main.Reset();
            EngineLoop.Reset();
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
