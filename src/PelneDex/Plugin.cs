/*
 * Declares the combined BepInEx mod and lists the feature modules it carries, which the base class
 * receives through the Modules override. Jotunn is a hard dependency, so the mod will not load
 * without it. The soft dependencies make BepInEx load this mod after each of those mods when they
 * are installed, without requiring any of them. Several module entries name one of these mods in
 * their dependency array, which ties those features to that mod being present.
 */
using BepInEx;
using SolveRa;
using Jotunn.Utils;

namespace PelneDex
{
    /// <summary>
    /// One mod covering every feature in this project. A feature that needs a
    /// missing dependency, or that the player switches off, stays dormant:
    /// nothing is patched and nothing keeps running.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("com.jotunn.jotunn", BepInDependency.DependencyFlags.HardDependency)]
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
        /// BepInEx identifies the plugin by this string, and it is also what other mods name in
        /// their dependency attributes, so changing it makes this a different plugin to the loader.
        /// </summary>
        public const string Guid = "fentetor.valheim.combat";
        public const string Name = "Fentetor's Combat and Loot";
        /// <summary>
        /// Under NetworkCompatibility with VersionStrictness.Minor, Jotunn compares this version
        /// between client and server down to the minor part. For example, 1.0.22 and 1.0.23 still
        /// connect, but 1.1.0 against 1.0.22 is rejected.
        /// </summary>
        public const string Version = "1.0.22";

        /// <summary>
        /// Each entry gives, in order, the module's Plugin type, display name, id string,
        /// description, and the GUIDs of the mods it needs, or null if it needs none, followed by
        /// two flags and a trailing null. Every GUID in these arrays is also declared as a
        /// dependency on this class, so those mods load first whenever they are installed.
        /// </summary>
        protected override ModuleInfo[] Modules { get; } = new[]
        {
            new ModuleInfo(typeof(InstantLoot.Plugin), "Instant Loot",
                "fentetor.valheim.instantloot",
                "Monsters drop their loot the moment they die, shown in a stacked pickup list.", null, true, false, null),
            new ModuleInfo(typeof(BossStarsAfterDefeat.Plugin), "Boss Stars After Defeat",
                "fentetor.valheim.bossstarsafterdefeat",
                "Every boss you beat allows more stars on creatures, with more trophies from starred ones.",
                new[] { "MidnightsFX.StarLevelSystem" }, true, false, null),
            new ModuleInfo(typeof(QuiverToggle.Plugin), "Quiver Toggle",
                "fentetor.valheim.quivertoggle",
                "Better Archery: hide the quiver on your back (and/or on other players).",
                new[] { "ishid4.mods.betterarchery" }, true, false, null),
            new ModuleInfo(typeof(KeepLoaded.Plugin), "Keep Loaded",
                "fentetor.valheim.keeploaded",
                "Crossbows and the grappling hook stay loaded when you switch weapons.", null, true, false, null),
            new ModuleInfo(typeof(GrappleAim.Plugin), "Grapple Aim",
                "fentetor.valheim.grappleaim",
                "The crosshair turns red when the grappling hook would not catch where you aim.", null, true, false, null),
            new ModuleInfo(typeof(HitEffects.Plugin), "Arrow Effects",
                "fentetor.valheim.arroweffects",
                "Tone down the effects of fire, poison and frost arrows.", null, true, false, null),
            new ModuleInfo(typeof(FloatingLoot.Plugin), "Floating Loot",
                "fentetor.valheim.floatingloot",
                "Dropped items float on water instead of sinking.", null, true, false, null),
            new ModuleInfo(typeof(BreedingStatus.Plugin), "Breeding Status",
                "fentetor.valheim.breedingstatus",
                "Hover a tame animal to see why it is or isn't breeding.", null, true, false, null),
            new ModuleInfo(typeof(LegendsToggle.Plugin), "Legends Toggle",
                "fentetor.valheim.legendstoggle",
                "The host turns Valheim Legends on or off for everyone, live.",
                new[] { "com.jotunn.jotunn" }, true, false, null),
            new ModuleInfo(typeof(CharmScaling.Plugin), "Charm Scaling",
                "fentetor.valheim.charmscaling",
                "The Enchanter's Charm lasts longer as your Alteration skill grows.",
                new[] { "ValheimLegends" }, true, false, null),
            new ModuleInfo(typeof(HitEffects.Plugin), "Hit Effects",
                "wheeze.valheim.dimmercombatparticleeffects",
                "Fades the effects that cover creatures in combat (burning, frost, poison, hit bursts), so you see their attacks coming.",
                null, true, false, null),
            new ModuleInfo(typeof(PassivePowers.Plugin), "Passive Forsaken Powers",
                "valleno.mods.passiveforsakenpowers.jvl",
                "Forsaken powers are always on: the one you chose at a boss stone, or every power you unlocked.",
                null, true, false, null),
            new ModuleInfo(typeof(PowerPicker.Plugin), "Power Picker",
                "fentetor.valheim.powerpicker",
                "P opens a window with every forsaken power (icon, name, what it does): choose any whose boss trophy hangs on its stone, without going to the start.",
                null, true, false, null),
            new ModuleInfo(typeof(CapeFeatherFall.Plugin), "Cape Feather Fall",
                "fentetor.valheim.capefeatherfall",
                "A switch per vanilla cape that gives it feather fall, like the Feather Cape.",
                null, true, false, null),
            new ModuleInfo(typeof(StaffAim.Plugin), "Staff Aim",
                "fentetor.valheim.staffaim",
                "Lightning Strike lands where your crosshair is: no random spread, and the arc is worked out to reach that spot.",
                null, true, false, null),
            new ModuleInfo(typeof(SafeTames.Plugin), "Safe Tames",
                "fentetor.valheim.safetames",
                "Tamed animals take no damage from players or other tames (staff blasts, bombs, fire, PvP hits); the Butcher Knife still works.",
                null, true, false, null),
            new ModuleInfo(typeof(TameTeleport.Plugin), "Tame Teleport",
                "fentetor.valheim.tameteleport",
                "Tamed animals that follow you come along when you teleport: through a portal, with Portal List or any other teleport.",
                null, true, false, null),

        };

    }
}
