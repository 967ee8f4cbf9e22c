using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Utils;
using SolveRa;
using System;
using System.Linq;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.UI;
using ValheimLegends;

namespace PelneDex
{
    /// <summary>
    /// The soft dependencies make BepInEx load these mods before this one when they are installed.
    /// Without them, a module's Requires check in the host's Awake would not find them in
    /// Chainloader.PluginInfos. NetworkCompatibility makes Jotunn compare this plugin's version
    /// between client and server, strict down to the minor part.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("com.jotunn.jotunn")]
    [BepInDependency("MidnightsFX.StarLevelSystem", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Searica.Valheim.TerrainTools", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("ValheimLegends", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("cdev.equipmentslots", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.alan.bettersmelter", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("ishid4.mods.betterarchery", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("randyknapp.mods.epicloot", BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(CompatibilityLevel.VersionCheckOnly, VersionStrictness.Minor)]
    public class Plugin : FentetorPlugin
    {
        /// <summary>
        /// This is the host's key in Chainloader.PluginInfos. Its config file and its migrated-keys
        /// file are named after it. Start skips the duplicate check for a module whose old GUID
        /// equals it.
        /// </summary>
        public const string Guid = "fentetor.valheim.combat";
        /// <summary>
        /// ReportDuplicate strips "Fentetor's " from this name, so the warning popup groups this host's
        /// entries under "Combat and Loot".
        /// </summary>
        public const string Name = "Fentetor's Combat and Loot";
        /// <summary>
        /// With Minor strictness, a client and server that differ in the first two parts do not
        /// match. A change only in the last part, say 1.0.15 to 1.0.16, is accepted.
        /// </summary>
        public const string Version = "1.0.15";

        /// <summary>
        /// Modules are bound and started in this order. Each title names its switch in "0 -
        /// Sub-mods" and prefixes its settings sections, so renaming one needs a former title to
        /// keep its value. The trailing arrays are plugin GUIDs that must be loaded, or the module
        /// stays off.
        /// </summary>
        protected override ModuleInfo[] Modules { get; } =
        {
            new ModuleInfo(typeof(InstantLoot.Plugin),          "Instant Loot",
                "fentetor.valheim.instantloot",
                "Monsters drop their loot the moment they die, shown in a stacked pickup list."),
            new ModuleInfo(typeof(BossStarsAfterDefeat.Plugin),  "Boss Stars After Defeat",
                "fentetor.valheim.bossstarsafterdefeat",
                "Every boss you beat allows more stars on creatures, with more trophies from starred ones.",
                new[] { "MidnightsFX.StarLevelSystem" }),
            new ModuleInfo(typeof(QuiverToggle.Plugin),         "Quiver Toggle",
                "fentetor.valheim.quivertoggle",
                "Better Archery: hide the quiver on your back (and/or on other players).",
                new[] { "ishid4.mods.betterarchery" }),
            new ModuleInfo(typeof(KeepLoaded.Plugin),           "Keep Loaded",
                "fentetor.valheim.keeploaded",
                "Crossbows and the grappling hook stay loaded when you switch weapons."),
            new ModuleInfo(typeof(GrappleAim.Plugin),           "Grapple Aim",
                "fentetor.valheim.grappleaim",
                "The crosshair turns red when the grappling hook would not catch where you aim."),
            new ModuleInfo(typeof(ArrowEffects.Plugin),         "Arrow Effects",
                "fentetor.valheim.arroweffects",
                "Tone down the effects of fire, poison and frost arrows."),
            new ModuleInfo(typeof(FloatingLoot.Plugin),         "Floating Loot",
                "fentetor.valheim.floatingloot",
                "Dropped items float on water instead of sinking."),
            new ModuleInfo(typeof(BreedingStatus.Plugin),       "Breeding Status",
                "fentetor.valheim.breedingstatus",
                "Hover a tame animal to see why it is or isn't breeding."),
            new ModuleInfo(typeof(LegendsToggle.Plugin),        "Legends Toggle",
                "fentetor.valheim.legendstoggle",
                "The host turns Valheim Legends on or off for everyone, live.",
                new[] { "com.jotunn.jotunn" }),
            new ModuleInfo(typeof(CharmScaling.Plugin),         "Charm Scaling",
                "fentetor.valheim.charmscaling",
                "The Enchanter's Charm lasts longer as your Alteration skill grows.",
                new[] { "ValheimLegends" }),
            new ModuleInfo(typeof(HitEffects.Plugin),           "Hit Effects",
                "wheeze.valheim.dimmercombatparticleeffects",
                "Fades the effects that cover creatures in combat (burning, frost, poison, hit bursts), so you see their attacks coming."),
            new ModuleInfo(typeof(PassivePowers.Plugin),        "Passive Forsaken Powers",
                "digitalroot.mods.passiveforsakenpowers.jvl",
                "Forsaken powers are always on: the one you chose at a boss stone, or every power you unlocked."),
            new ModuleInfo(typeof(PowerPicker.Plugin),          "Power Picker",
                "fentetor.valheim.powerpicker",
                "P opens a window with every forsaken power (icon, name, what it does): choose any whose boss trophy hangs on its stone, without going to the start."),
            new ModuleInfo(typeof(CapeFeatherFall.Plugin),      "Cape Feather Fall",
                "fentetor.valheim.capefeatherfall",
                "A switch per vanilla cape that gives it feather fall, like the Feather Cape."),
            new ModuleInfo(typeof(StaffAim.Plugin),             "Staff Aim",
                "fentetor.valheim.staffaim",
                "Lightning Strike lands where your crosshair is: no random spread, and the arc is worked out to reach that spot."),
        };
    }
}
