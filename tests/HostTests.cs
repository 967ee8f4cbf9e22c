/*
 * Checks the host plugin that bundles the sub-mods. It writes one config file whose first section
 * holds an on/off switch per sub-mod, and it keeps a sub-mod off when a mod it needs is absent. It
 * stops and restarts sub-mods live, removing and reapplying their Harmony patches. Settings from
 * each sub-mod's former config file are copied once and recorded in a migrated list, and the host
 * yields to a copy of a sub-mod that is installed separately. The two small plugin classes declare
 * the same ids as built-in sub-mods so these last cases can be loaded next to the host.
 */
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Example;
using SolveRa;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Has the plugin id of the built-in Staff Aim sub-mod and no code of its own. Its presence
    /// alone makes the host step aside.
    /// </summary>
    [BepInPlugin("fentetor.valheim.staffaim", "Fentetor's Staff Aim", "1.0.0")]
    public class SeparateStaffAim : BaseUnityPlugin
    {
    }

    /// <summary>
    /// A host subclass that runs Keep Loaded as its own module under that sub-mod's id, so the
    /// bundled host sees Keep Loaded as installed separately.
    /// </summary>
    [BepInPlugin("fentetor.valheim.keeploaded", "Fentetor's Keep Loaded", "1.0.0")]
    public class OwnKeepLoaded : FentetorPlugin
    {
        protected override ModuleInfo[] Modules { get; } = { new ModuleInfo(typeof(KeepLoaded.Plugin), "Keep Loaded", "fentetor.valheim.keeploaded", "Its own sub-mod.") };
    }

    public class HostTests : Run
    {
        [Fact]
        public void StartWritesSwitchesAndStartsWhatIsInstalled()
        {
            Start();
            string cfg = File.ReadAllText(CfgPath);
            // The switches are everything before the second section header. Searching from index 1
            // skips the opening bracket of the first header.
            string switches = cfg.Substring(0, cfg.IndexOf("[", 1));
            Assert.StartsWith("[0 - Sub-mods]", cfg);
            // All 17 switch lines default to true, including those of sub-mods held off for a
            // missing mod.
            Assert.Equal(17, switches.Split('\n').Count(l => l.EndsWith(" = true")));
            Assert.Contains("## Every boss you beat allows more stars on creatures, with more trophies from starred ones. Needs Star Level System.", switches);
            Assert.Contains("[Instant Loot - 1 - Loot]", cfg);
            // A sub-mod whose mod is missing gets a switch but no settings sections.
            Assert.DoesNotContain("[Quiver Toggle - ", cfg);
            // Each held-off sub-mod logs the mod it needs, and only the sub-mods that can start
            // are running.
            Assert.Contains("Boss Stars After Defeat: off, needs MidnightsFX.StarLevelSystem.", Log);
            Assert.Contains("Quiver Toggle: off, needs ishid4.mods.betterarchery.", Log);
            Assert.Contains("Charm Scaling: off, needs ValheimLegends.", Log);
            Assert.True(Host.IsRunning(typeof(InstantLoot.Plugin)));
            Assert.False(Host.IsRunning(typeof(CharmScaling.Plugin)));
            // The migrated list records the switches and each sub-mod that started. It leaves out
            // sub-mods that never started.
            var migrated = File.ReadAllLines(Path.Combine(Dir, "fentetor.valheim.combat.migrated.txt"));
            Assert.Contains("#switches", migrated);
            Assert.Contains("fentetor.valheim.instantloot", migrated);
            Assert.DoesNotContain("fentetor.valheim.quivertoggle", migrated);
        }

        [Fact]
        public void WithEveryModInstalledAllSeventeenStart()
        {
            // Each argument makes one more optional mod present. With all four, every sub-mod runs
            // as a component on the host.
            Start("legends", "starlevels", "betterarchery", "epicloot");
            Assert.Equal(17, Host.GetComponents<FentetorModule>().Length);
            Assert.DoesNotContain(": off, needs", Log);
        }

        [Fact]
        public void SwitchingOffStopsAndOnStartsAgain()
        {
            Start();
            var keepLoaded = Switch("Keep Loaded");
            keepLoaded.Value = false;
            // Stopping is immediate, but removing the component waits a frame. Afterwards no
            // Harmony owner is left on Player.UpdateWeaponLoading, and the false is written back
            // to the file.
            Assert.False(Host.IsRunning(typeof(KeepLoaded.Plugin)));
            Assert.Contains("Keep Loaded: switched off.", Log);
            Frames(1);
            Assert.Null(Host.GetComponent<KeepLoaded.Plugin>());
            var loading = HarmonyLib.AccessTools.Method(typeof(Player), "UpdateWeaponLoading");
            Assert.Empty(HarmonyLib.Harmony.GetPatchInfo(loading).Owners);
            Assert.Contains("= false", File.ReadAllLines(CfgPath).First(l => l.StartsWith("Keep Loaded = ")));

            // Switching on again patches that method once, not twice.
            keepLoaded.Value = true;
            Assert.True(Host.IsRunning(typeof(KeepLoaded.Plugin)));
            Assert.Single(HarmonyLib.Harmony.GetPatchInfo(loading).Owners);
        }

        [Fact]
        public void SwitchOffInTheFileKeepsASubModOffAndMissingModsKeepItOff()
        {
            // A config file that already holds false for a switch keeps that sub-mod from
            // starting.
            File.WriteAllText(CfgPath, "[0 - Sub-mods]\nFloating Loot = false\n");
            Start();
            Assert.False(Host.IsRunning(typeof(FloatingLoot.Plugin)));
            // Switching on a sub-mod whose mod is missing changes nothing.
            Switch("Quiver Toggle").Value = false;
            Switch("Quiver Toggle").Value = true;
            Assert.False(Host.IsRunning(typeof(QuiverToggle.Plugin)));
        }

        [Fact]
        public void OldSettingsAreCopiedOnce()
        {
            string old = Path.Combine(Dir, "fentetor.valheim.instantloot.cfg");
            // Only keys in the matching section are copied. The value 120 loads, the non-numeric
            // drop delay is reported and skipped, and the corpse time under [Other] is ignored.
            File.WriteAllText(old, "[1 - Loot]\nCorpse time (s) = 120\nDrop delay (s) = soon\n\n[Other]\nCorpse time (s) = 5\n");
            Start();
            Host.Config.TryGetEntry("Instant Loot - 1 - Loot", "Corpse time (s)", out ConfigEntry<float> corpse);
            Assert.Equal(120f, corpse.Value);
            Assert.Contains("Instant Loot: could not copy 'Drop delay (s)'", Log);
            Assert.Contains("Instant Loot: copied 1 setting(s) from fentetor.valheim.instantloot.cfg.", Log);
            Loader.Stop();

            // After a restart with a changed old file the value stays 120: the copy is made only
            // once.
            File.WriteAllText(old, "[1 - Loot]\nCorpse time (s) = 300\n");
            Host = Loader.Start(Dir, new string[0]);
            Host.Config.TryGetEntry("Instant Loot - 1 - Loot", "Corpse time (s)", out corpse);
            Assert.Equal(120f, corpse.Value);
        }

        [Fact]
        public void ASeparateCopyKeepsTheBuiltInOneOffAndIsShownAtTheMainMenu()
        {
            // Loader.Start takes extra plugin types to load next to the host: here a separate
            // Staff Aim and a host that runs Keep Loaded itself.
            Host = Loader.Start(Dir, new string[0], typeof(SeparateStaffAim), typeof(OwnKeepLoaded));
            Frames(1);
            Assert.False(Host.IsRunning(typeof(StaffAim.Plugin)));
            Assert.Contains("Staff Aim: not started, because the separate mod (fentetor.valheim.staffaim) is installed too.", Log);
            Assert.False(Host.IsRunning(typeof(KeepLoaded.Plugin)));
            Assert.Contains("Keep Loaded: runs as its own mod (fentetor.valheim.keeploaded)", Log);
            Assert.True(((OwnKeepLoaded)Chainloader.PluginInfos["fentetor.valheim.keeploaded"].Instance).IsRunning(typeof(KeepLoaded.Plugin)));

            // After the main menu and 100 frames, one popup lists the doubled sub-mods under their
            // group heading.
            Loader.MainMenu();
            Frames(100);
            var popup = Assert.Single(UnifiedPopup.instance.m_shown);
            Assert.Equal("Mods installed twice", popup.Header);
            Assert.Contains("\n<b>Combat and Loot:</b> Staff Aim\n", popup.Text);
        }

        [Fact]
        public void ASeparateCopyLoadedLaterStopsTheBuiltInOneAtStart()
        {
            Host = Loader.Start(Dir, new string[0]);
            Assert.True(Host.IsRunning(typeof(StaffAim.Plugin)));
            // A separate copy loaded after the host stops the bundled sub-mod within a frame, and
            // its id is not added to the migrated list.
            Loader.Load(typeof(SeparateStaffAim));
            Frames(1);
            Assert.False(Host.IsRunning(typeof(StaffAim.Plugin)));
            Assert.DoesNotContain("fentetor.valheim.staffaim", File.ReadAllLines(Path.Combine(Dir, "fentetor.valheim.combat.migrated.txt")));
        }

        [Fact]
        public void SettingOrderNumbersEachSectionInBindOrder()
        {
            Start("legends");
            int Order(string section, string key)
            {
                var entry = Host.Config[new ConfigDefinition(section, key)];
                return entry.Description.Tags.OfType<ConfigurationManagerAttributes>().Single().Order.Value;
            }
            // The Order values fall from Enabled through Drop delay to Corpse time, and the
            // Instant Loot switch is numbered above the Tame Teleport switch.
            Assert.True(Order("Instant Loot - 1 - Loot", "Enabled") > Order("Instant Loot - 1 - Loot", "Drop delay (s)"));
            Assert.True(Order("Instant Loot - 1 - Loot", "Drop delay (s)") > Order("Instant Loot - 1 - Loot", "Corpse time (s)"));
            Assert.True(Order("0 - Sub-mods", "Instant Loot") > Order("0 - Sub-mods", "Tame Teleport"));
            var attributes = Host.Config[new ConfigDefinition("Legends Toggle - Valheim Legends", "Enabled")].Description.Tags.OfType<ConfigurationManagerAttributes>().Single();
            Assert.True(attributes.IsAdminOnly);
            Assert.NotNull(attributes.Order);
        }

        [Fact]
        public void ChestFlagsBlockOnlyAFlaggedChestWithAValidZdo()
        {
            Start();
            var chest = new GameObject("chest").AddComponent<Container>();
            // A ZDO manager is created first, so the ZNetView added later has a ZDO for the last
            // two checks.
            new ZDOMan(1L);
            // A container with no ZNetView, a null container, and a view whose ZDO lacks the flag
            // are all unblocked. Only setting NoStore blocks the container.
            Assert.False(ChestFlags.StoreBlocked(chest));
            Assert.False(ChestFlags.StoreBlocked(null));
            var view = chest.gameObject.AddComponent<ZNetView>();
            Assert.False(ChestFlags.StoreBlocked(chest));
            view.GetZDO().Set(ChestFlags.NoStore, true);
            Assert.True(ChestFlags.StoreBlocked(chest));
        }
    }
}
