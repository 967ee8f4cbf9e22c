// The mod loader's and the game's part of starting the plugin, as BepInEx does it: each plugin is
// registered under its GUID and added to the plugin GameObject, dependencies first.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Example
{
    public static class Loader
    {
        // The mods that can be installed beside the plugin, by the word the start takes.
        public static readonly Dictionary<string, string> Mods = new Dictionary<string, string>
        {
            { "legends", "ValheimLegends" },
            { "starlevels", "MidnightsFX.StarLevelSystem" },
            { "betterarchery", "ishid4.mods.betterarchery" },
            { "epicloot", "randyknapp.mods.epicloot" },
        };

        const string Jotunn = "com.jotunn.jotunn";
        static GameObject _manager;

        // Loads Jotunn, the named mods, any other plugins given, then the plugin, and returns the plugin.
        public static PelneDex.Plugin Start(string configDir, IEnumerable<string> mods, params Type[] others)
        {
            Directory.CreateDirectory(configDir);
            Paths.ConfigPath = Path.GetFullPath(configDir);
            _manager = new GameObject("BepInEx_Manager");
            Load(PluginType(Jotunn));
            foreach (string mod in mods)
            {
                if (!Mods.TryGetValue(mod, out string guid))
                {
                    throw new ArgumentException("Unknown mod '" + mod + "': one of " + string.Join(", ", Mods.Keys));
                }
                Load(PluginType(guid));
            }
            foreach (Type other in others)
            {
                Load(other);
            }
            return (PelneDex.Plugin)Load(typeof(PelneDex.Plugin));
        }

        // Registers one plugin in the loaded-plugin table and adds it; its Awake runs here.
        public static BaseUnityPlugin Load(Type pluginType)
        {
            Chainloader.PluginInfos[pluginType.GetCustomAttribute<BepInPlugin>().GUID] = new PluginInfo();
            return (BaseUnityPlugin)_manager.AddComponent(pluginType);
        }

        static Type PluginType(string guid)
        {
            return typeof(ValheimLegends.ValheimLegends).Assembly.GetTypes()
                .First(t => t.GetCustomAttribute<BepInPlugin>()?.GUID == guid);
        }

        // Brings up the title screen and its popup system.
        public static void MainMenu()
        {
            new GameObject("FejdStartup").AddComponent<FejdStartup>();
            new GameObject("UnifiedPopup").AddComponent<UnifiedPopup>();
        }

        // Ends the game: every object goes (the plugin stops its sub-mods), every patch is removed.
        public static void Stop()
        {
            FrameLoop.Reset();
            new Harmony("example.loader").UnpatchAll();
            Chainloader.PluginInfos.Clear();
            AppDomain.CurrentDomain.SetData("fentetor.valheim.duplicates", null);
            AppDomain.CurrentDomain.SetData("fentetor.valheim.duplicates.shown", null);
            _manager = null;
        }
    }
}
