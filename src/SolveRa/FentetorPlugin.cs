using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using UnityEngine;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;

namespace SolveRa
{
    /// <summary>
    /// Base class for a mod that contains several small sub-mods, each of which can be
    /// switched off from the same config file.
    ///
    /// A sub-mod is a FentetorModule that the host adds as a component when its feature is
    /// wanted and removes when it is not. No flag is checked: the component is either
    /// there or it isn't, so while it is off nothing of it exists at all.
    /// </summary>
    public abstract class FentetorPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// BepInEx writes sections in alphabetical order, so the "0 - " prefix puts the switches at
        /// the top of the file.
        /// </summary>
        public const string ModulesSection = "0 - Sub-mods";

        /// <summary>
        /// These are set only while StartModule runs AddComponent. Unity calls the module's Awake
        /// inside that call, before Host and Info are assigned.
        /// </summary>
        internal static FentetorPlugin StartingHost;
        internal static ModuleInfo StartingModule;

        /// <summary>
        /// Every plugin built on this class must use the same strings, or they keep separate lists
        /// and each may show its own popup.
        /// </summary>
        const string DuplicatesKey = "fentetor.valheim.duplicates";
        const string DuplicatesShownKey = "fentetor.valheim.duplicates.shown";

        readonly Dictionary<ModuleInfo, FentetorModule> _running = new Dictionary<ModuleInfo, FentetorModule>();
        readonly Dictionary<ModuleInfo, ConfigEntry<bool>> _switches = new Dictionary<ModuleInfo, ConfigEntry<bool>>();
        protected abstract ModuleInfo[] Modules { get; }

        /// <summary>
        /// True when every module is started without a switch, and module settings go
        /// without a "Title - " prefix on their sections.
        /// </summary>
        protected virtual bool Standalone { get; }
        internal bool IsStandalone { get { return Standalone; } }

        protected virtual void Awake()
        {
            // Every change is written at once, and the file is created before anything is bound.
            Config.SaveOnConfigSet = true;
            Config.Save();
            // One key per line. Blank lines and surrounding spaces are ignored.
            _migrated = File.Exists(MigratedFile)
                ? new HashSet<string>(File.ReadAllLines(MigratedFile).Select(l => l.Trim()).Where(l => l.Length > 0))
                : new HashSet<string>();
            // "#switches" is recorded after the first run that had switches. Before that, an old
            // per-mod config file means that sub-mod used to run.
            bool first = !_migrated.Contains("#switches");

            // Standalone hosts bind no switches and never call Apply. A module with missing
            // requirements is skipped, and all others start at once.
            if (Standalone)
            {
                foreach (var module in Modules)
                {
                    var missing = module.Requires.Where(r => !Chainloader.PluginInfos.ContainsKey(r)).ToList();
                    if (missing.Count > 0)
                    {
                        Logger.LogWarning(module.Title + ": not started, needs " +
                            string.Join(" and ", missing.Select(r => RequirementNames.TryGetValue(r, out string name) ? name : r)) + ".");
                        continue;
                    }
                    StartModule(module);
                }
                return;
            }

            foreach (var module in Modules)
            {
                var missing = module.Requires.Where(r => !Chainloader.PluginInfos.ContainsKey(r)).ToList();
                // Every requirement is listed, not only the missing ones, so the description stays
                // the same whatever is installed.
                string need = module.Requires.Length == 0 ? ""
                    : " Needs " + string.Join(" and ", module.Requires.Select(r =>
                        RequirementNames.TryGetValue(r, out string name) ? name : r)) + ".";
                var switchEntry = Config.Bind(ModulesSection, module.Title, module.DefaultOn, module.Description + need);
                if (first && !module.DefaultOn && File.Exists(OldConfigPath(module)))
                {
                    // Updating from before sub-mods could be switched off, and this one was
                    // running: keep it running.
                    switchEntry.Value = true;
                }
                // The old key is never bound again, so its value is read straight from the file.
                // This is done once per former title.
                if (module.FormerTitle != null && !_migrated.Contains("#renamed:" + module.FormerTitle))
                {
                    // Renamed later: the value under the old name is kept.
                    if (File.Exists(Config.ConfigFilePath) && ReadCfg(Config.ConfigFilePath).TryGetValue(ModulesSection + "\n" + module.FormerTitle, out string oldValue)
                        && bool.TryParse(oldValue, out bool wasOn))
                    {
                        switchEntry.Value = wasOn;
                    }
                    Remember("#renamed:" + module.FormerTitle);
                }
                // Forced off once per old GUID. After that, the player's choice holds.
                if (module.OffOnce && !_migrated.Contains("#off:" + module.OldGuid))
                {
                    // Switched off once, the first time this host sees it.
                    switchEntry.Value = false;
                    Remember("#off:" + module.OldGuid);
                }
                _switches[module] = switchEntry;
                var captured = module;
                // The values set above come before this handler exists, so none of them starts a
                // module. Apply runs once for each module below.
                switchEntry.SettingChanged += (_, __) => Apply(captured);
                if (missing.Count > 0)
                {
                    // This is only logged. The switch keeps its value, and Apply will not start
                    // the module while anything is missing.
                    Logger.LogInfo(module.Title + ": off, needs " + string.Join(", ", missing) + ".");
                }
            }

            // Recorded after the loop, so every module saw the same first-run state.
            if (first)
            {
                Remember("#switches");
            }
            foreach (var module in Modules)
            {
                Apply(module);
            }
        }

        /// <summary>
        /// Start runs after every plugin's Awake. This catches separate mods loaded after this
        /// host, which Apply in Awake could not see.
        /// </summary>
        void Start()
        {
            // A module whose separate mod is installed too is stopped: that mod runs instead.
            foreach (var entry in _running.ToList())
            {
                // A destroyed component compares equal to null. A module whose old GUID is the
                // host's own is the host itself.
                if (entry.Value == null || entry.Key.OldGuid == Info.Metadata.GUID || !Chainloader.PluginInfos.ContainsKey(entry.Key.OldGuid))
                {
                    continue;
                }
                entry.Value.Teardown();
                _running.Remove(entry.Key);
                // Forgetting the old GUID makes settings migrate again, from that mod's current
                // file, once it is removed and the module starts.
                Forget(entry.Key.OldGuid);
                ReportDuplicate(entry.Key);
            }
            SettingOrder.Apply(Config);

            // The warning about mods installed twice waits for the main menu.
            if (!Application.isBatchMode)
            {
                StartCoroutine(ShowDuplicates());
            }
        }

        static List<string> Duplicates
        {
            get
            {
                // Shared between our mods: they run in the same Unity app domain, and what found the copy is not the one that shows the message.
                var stored = AppDomain.CurrentDomain.GetData(DuplicatesKey) as List<string>;
                if (stored == null)
                {
                    AppDomain.CurrentDomain.SetData(DuplicatesKey, stored = new List<string>());
                }
                return stored;
            }
        }

        void ReportDuplicate(ModuleInfo module)
        {
            // A separate mod built on this same base class is one of our own: only logged.
            if (IsOurSingle(module.OldGuid))
            {
                Logger.LogInfo(module.Title + ": runs as its own mod (" + module.OldGuid + "), so the copy in " + Info.Metadata.Name + " stays off.");
                return;
            }
            Logger.LogWarning(module.Title + ": not started, because the separate mod (" + module.OldGuid + ") is installed too. Remove that one.");
            // Entries look like "Host|Title". ShowDuplicates splits on '|', so a title must not
            // contain one.
            string entry = Info.Metadata.Name.Replace("Fentetor's ", "") + "|" + module.Title;
            if (!Duplicates.Contains(entry))
            {
                Duplicates.Add(entry);
            }
        }

        static bool IsOurSingle(string guid)
        {
            PluginInfo info;
            // Instance is null when that plugin was never instantiated.
            if (!Chainloader.PluginInfos.TryGetValue(guid, out info) || info.Instance == null)
            {
                return false;
            }
            for (Type type = info.Instance.GetType(); type != null; type = type.BaseType)
            {
                if (type.FullName == "SolveRa.FentetorPlugin")
                {
                    return true;
                }
            }
            return false;
        }

        internal void ReportReplaced(string what)
        {
            string entry = Info.Metadata.Name.Replace("Fentetor's ", "") + "|" + what;
            if (!Duplicates.Contains(entry))
            {
                Duplicates.Add(entry);
            }
        }

        IEnumerator ShowDuplicates()
        {
            // Polls twice a second until the start screen and the popup system exist, then waits
            // one more second.
            while (FejdStartup.instance == null || !UnifiedPopup.IsAvailable())
            {
                yield return new WaitForSeconds(0.5f);
            }
            yield return new WaitForSeconds(1f);
            // The first host to get here marks the popup as shown. It lists every host's entries,
            // so the popup appears once per run.
            if (Duplicates.Count == 0 || AppDomain.CurrentDomain.GetData(DuplicatesShownKey) != null)
            {
                yield break;
            }
            AppDomain.CurrentDomain.SetData(DuplicatesShownKey, true);
            // For example, "Combat and Loot|Staff Aim" and "Combat and Loot|Keep Loaded" become
            // "<b>Combat and Loot:</b> Staff Aim, Keep Loaded".
            var lines = Duplicates.Select(d => d.Split('|')).GroupBy(d => d[0])
                .Select(g => "<b>" + g.Key + ":</b> " + string.Join(", ", g.Select(d => d[1])));
            UnifiedPopup.Push(new WarningPopup(
                "Mods installed twice",
                "These mods are installed twice: on their own and inside one of our combined mods.\n\n"
                    + string.Join("\n", lines) + "\n\n"
                    + "The copy in the combined mod stays off until you remove the separate ones in your mod manager (or make a new profile with Fentetor Modpack). Your settings are copied over.",
                () => UnifiedPopup.Pop(),
                false));
        }
        // A sub-mod's settings, before this plugin became what it is now.
        static string OldConfigPath(ModuleInfo module)
        {
            return Path.Combine(Paths.ConfigPath, module.OldGuid + ".cfg");
        }

        // Keys already handled, kept in a file per host.
        HashSet<string> _migrated;

        /// <summary>
        /// True the first time a key is asked for; the key is then remembered.
        /// </summary>
        internal bool FirstTime(string key)
        {
            // This returns false before Awake has loaded the file, and then nothing is recorded.
            if (_migrated == null || _migrated.Contains(key))
            {
                return false;
            }
            Remember(key);
            return true;
        }

        void Remember(string key)
        {
            // A key already known is not written twice. A failed write only logs, and the key is
            // kept in memory for this run.
            if (!_migrated.Add(key))
            {
                return;
            }
            try
            {
                File.AppendAllText(MigratedFile, key + Environment.NewLine);
            }
            catch (Exception exc)
            {
                Logger.LogWarning("Could not write " + MigratedFile + ": " + exc.Message);
            }
        }

        string MigratedFile
        {
            get { return Path.Combine(Paths.ConfigPath, Info.Metadata.GUID + ".migrated.txt"); }
        }

        void Forget(string key)
        {
            if (!_migrated.Remove(key))
            {
                return;
            }
            try
            {
                // Removing a key rewrites the whole file.
                File.WriteAllLines(MigratedFile, _migrated.ToArray());
            }
            catch (Exception exc)
            {
                Logger.LogWarning("Could not write " + MigratedFile + ": " + exc.Message);
            }
        }

        void Apply(ModuleInfo module)
        {
            bool want = _switches[module].Value;
            _running.TryGetValue(module, out FentetorModule running);
            if (want && running == null)
            {
                // Missing requirements leave the module off without changing its switch.
                if (module.Requires.Any(r => !Chainloader.PluginInfos.ContainsKey(r)))
                {
                    return;
                }
                // The separate mod is installed: it runs instead. A module whose old GUID is the
                // host's own is the host itself.
                if (module.OldGuid != Info.Metadata.GUID && Chainloader.PluginInfos.ContainsKey(module.OldGuid))
                {
                    ReportDuplicate(module);
                    return;
                }
                StartModule(module);
            }
            else if (!want && running != null)
            {
                running.Teardown();
                _running.Remove(module);
                Logger.LogInfo(module.Title + ": switched off.");
            }
        }

        void StartModule(ModuleInfo module)
        {
            StartingHost = this;
            StartingModule = module;
            try
            {
                // The module's Awake runs inside this call and binds its settings there, so
                // migration below finds them in Entries.
                var component = (FentetorModule)gameObject.AddComponent(module.Type);
                component.Host = this;
                component.Info = module;
                // The module is registered before settings are copied, so a failure while copying
                // still leaves it to be torn down with the others.
                _running[module] = component;
                MigrateOldSettings(module, component);
            }
            catch (Exception exc)
            {
                Logger.LogError(string.Format("{0} could not start: {1}", module.Title, exc));
            }
            finally
            {
                // Cleared so that code running later cannot resolve to this host or module by
                // accident.
                StartingHost = null;
                StartingModule = null;
            }
            SettingOrder.Apply(Config);
        }

        /// <summary>
        /// A sub-mod that used to be its own mod kept its settings in its own config file.
        /// When that file is still there, its settings are copied over once, matched by
        /// section and name.
        /// </summary>
        void MigrateOldSettings(ModuleInfo module, FentetorModule component)
        {
            // Migration happens once per old GUID. It is recorded even when no old file exists, so
            // a file that appears later is not copied.
            if (_migrated.Contains(module.OldGuid) || module.OldGuid == Info.Metadata.GUID)
            {
                return;
            }
            string path = OldConfigPath(module);
            if (File.Exists(path) && component.ConfigOrNull != null)
            {
                var old = ReadCfg(path);
                int copied = 0;
                foreach (var entry in component.ConfigOrNull.Entries)
                {
                    // Entries keep their section without the title prefix, which matches the
                    // unprefixed sections of the old file.
                    if (old.TryGetValue(entry.Section + "\n" + entry.Key, out string value))
                    {
                        try
                        {
                            entry.Entry.SetSerializedValue(value);
                            copied++;
                        }
                        catch (Exception exc)
                        {
                            Logger.LogWarning(module.Title + ": could not copy '" + entry.Key + "': " + exc.Message);
                        }
                    }
                }
                Logger.LogInfo(string.Format("{0}: copied {1} setting(s) from {2}.", module.Title, copied, Path.GetFileName(path)));
            }
            Remember(module.OldGuid);
        }

        /// <summary>
        /// This is a minimal cfg reader. "[Aim]" followed by "Weapons = StaffThunderBlood" gives
        /// the key "Aim\nWeapons" and the value "StaffThunderBlood". The first " = " splits a line,
        /// '#' lines are skipped, and a later duplicate overwrites an earlier one.
        /// </summary>
        static Dictionary<string, string> ReadCfg(string path)
        {
            var result = new Dictionary<string, string>();
            string section = "";
            foreach (string line in File.ReadAllLines(path))
            {
                string l = line.Trim();
                if (l.Length == 0 || l.StartsWith("#"))
                {
                    continue;
                }
                if (l.StartsWith("[") && l.EndsWith("]"))
                {
                    section = l.Substring(1, l.Length - 2);
                    continue;
                }
                int equals = l.IndexOf(" = ", StringComparison.Ordinal);
                if (equals > 0)
                {
                    result[section + "\n" + l.Substring(0, equals).Trim()] = l.Substring(equals + 3);
                }
            }
            return result;
        }

        protected virtual void OnDestroy()
        {
            foreach (var module in _running.Values.ToList())
            {
                module?.Teardown();
            }
            _running.Clear();
        }

        /// <summary>Whether the module of this type is running right now.</summary>
        public bool IsRunning(Type moduleType)
        {
            // A destroyed component compares equal to null, so it does not count as running.
            return _running.Any(p => p.Key.Type == moduleType && p.Value != null);
        }

        /// <summary>
        /// Readable names of the mods a sub-mod may need, for the log and the switch descriptions.
        /// </summary>
        static readonly Dictionary<string, string> RequirementNames = new Dictionary<string, string>
        {
            { "randyknapp.mods.epicloot", "Epic Loot" },
            { "com.jotunn.jotunn", "Jotunn" },
            { "ValheimLegends", "Valheim Legends" },
            { "vapok.mods.adventurebackpacks", "Adventure Backpacks" },
            { "MidnightsFX.StarLevelSystem", "Star Level System" },
            { "sosal.nordicrugs", "Nordic Rugs" },
            { "LuminairPrime.valheim.localcraftfromstorageprime", "Local Craft From Storage Prime" },
        };
    }
}
