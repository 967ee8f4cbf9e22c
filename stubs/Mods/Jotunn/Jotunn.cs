// Stand-in for Jotunn (com.jotunn.jotunn): its plugin class and the Jotunn.Utils attributes the plugin
// carries.
using System;
using BepInEx;

namespace Jotunn
{
    [BepInPlugin("com.jotunn.jotunn", "Jotunn", "2.26.0")]
    public class Main : BaseUnityPlugin
    {
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod }

    public enum VersionStrictness { None, Major, Minor, Patch }

    public enum AdminOnlyStrictness { IfOnServer, Always }

    // Which peers must run the mod, and how closely their versions must match.
    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
        }
    }

    // When the plugin's admin-only settings are locked for players who are not admins.
    [AttributeUsage(AttributeTargets.Class)]
    public class SynchronizationModeAttribute : Attribute
    {
        public SynchronizationModeAttribute(AdminOnlyStrictness enforceAdminOnly)
        {
        }
    }
}
