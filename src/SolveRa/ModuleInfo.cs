using System;
using BepInEx.Configuration;

namespace SolveRa;

// One catalog entry for a module: its type, title, the mod it came from, its
// description, the modules it requires and its defaults.
public sealed class ModuleInfo
{
    public readonly System.Type Type;
    public readonly string Title;
    /// <summary>
    /// Kept as given; nothing here reads it.
    /// </summary>
    public readonly string OldGuid;     // GUID of the mod the module came from
    public readonly string Description;
    public readonly string[] Requires;
    /// <summary>
    /// Modules are on by default unless a caller passes false.
    /// </summary>
    public readonly bool DefaultOn;
    /// <summary>
    /// Stored only; how OffOnce and FormerTitle are used is not decided here.
    /// </summary>
    public readonly bool OffOnce;
    // the module's title before a rename
    public readonly string FormerTitle;

    public ModuleInfo(System.Type type, string title, string oldGuid,
        string description, string[] requires = null, bool defaultOn = true,
        bool offOnce = false, string formerTitle = null)
    {
        OffOnce = offOnce;
        FormerTitle = formerTitle;
        Type = type;
        Title = title;
        OldGuid = oldGuid;
        Description = description;
        // Never null, so callers can loop over Requires without a check.
        Requires = requires ?? new string[0];
        DefaultOn = defaultOn;
    }
}
