using System;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace SolveRa
{
    /// <summary>
    /// One sub-mod of a combined mod: added to the host only while its switch is on, removed when it is switched off.
    /// </summary>
    public abstract class FentetorModule : MonoBehaviour
    {
        /// <summary>
        /// Host and Info are null while the module's Awake runs. Members below fall back to the
        /// starting host and module.
        /// </summary>
        internal FentetorPlugin Host;
        internal ModuleInfo Info;
        ModuleConfig _config;
        ManualLogSource _logger;
        Harmony _harmony;

        /// <summary>Adds a mod this module replaces to the host's warning about mods installed twice.</summary>
        protected void ReportReplacedMod(string what)
        {
            var host = Host ?? FentetorPlugin.StartingHost;
            if (host == null)
            {
                return;
            }
            host.ReportReplaced(what);
        }

        internal ModuleConfig ConfigOrNull { get { return _config; } }

        /// <summary>True the first time something is asked under this key, after which it is remembered by the host.</summary>
        protected bool FirstTime(string key)
        {
            var host = Host ?? FentetorPlugin.StartingHost;
            // The key becomes "#once:<Title>:<key>", so two modules can use the same key. Without
            // a host, this returns false.
            return host != null && host.FirstTime("#once:" + (Info ?? FentetorPlugin.StartingModule)?.Title + ":" + key);
        }

        /// <summary>This sub-mod's own settings: in the host's config file, under the sub-mod's title unless the host is standalone.</summary>
        protected ModuleConfig Config
        {
            get
            {
                // The view is cached on first use. That use must come during Awake or after start,
                // when a host can be resolved.
                return _config ?? (_config = new ModuleConfig(
                    (Host ?? FentetorPlugin.StartingHost).Config,
                    (Host ?? FentetorPlugin.StartingHost).IsStandalone ? null : (Info ?? FentetorPlugin.StartingModule).Title));
            }
        }

        protected ManualLogSource Logger
        {
            get { return _logger ?? (_logger = BepInEx.Logging.Logger.CreateLogSource("Fentetor's " + (Info ?? FentetorPlugin.StartingModule)?.Title)); }
        }

        /// <summary>
        /// A Harmony instance of its own for this sub-mod, unpatched together with it.
        /// </summary>
        protected Harmony ModuleHarmony
        {
            // A fresh id for every start means UnpatchSelf removes only this instance's patches,
            // even after switching off and on.
            get { return _harmony ?? (_harmony = new Harmony(GetType().Namespace?.ToLowerInvariant() + "." + Guid.NewGuid().ToString("N"))); }
        }

        protected Harmony PatchModule(Type type)
        {
            ModuleHarmony.PatchAll(type);
            return ModuleHarmony;
        }

        /// <summary>
        /// Patches every class of this sub-mod's own namespace, for a sub-mod whose
        /// code is split over several classes.
        /// </summary>
        protected Harmony PatchModuleNamespace()
        {
            string prefix = GetType().Namespace;
            foreach (Type type in AccessTools.GetTypesFromAssembly(GetType().Assembly))
            {
                // This matches the module's namespace and its sub-namespaces. Classes without
                // Harmony attributes patch nothing.
                if (type.Namespace == prefix || (type.Namespace != null && prefix != null && type.Namespace.StartsWith(prefix + ".")))
                {
                    ModuleHarmony.CreateClassProcessor(type).Patch();
                }
            }
            return ModuleHarmony;
        }

        internal void Teardown()
        {
            try
            {
                // _harmony is null if the module never patched. A failed unpatch is logged, and
                // the component is still destroyed.
                _harmony?.UnpatchSelf();
            }
            catch (Exception exc)
            {
                Logger.LogWarning("Unpatch: " + exc.Message);
            }
            Destroy(this);
        }
    }
}
