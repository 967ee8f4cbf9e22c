using UnityEngine;

namespace SolveRa;

// Flag kept on a chest's ZDO that takes the chest out of shared storage.
public static class ChestFlags
{
    // set on a chest that must not be stored into
    public const string NoStore = "fentetor_nostore";

    // true when the chest carries the no-store flag
    public static bool StoreBlocked(Container chest)
    {
        // Null means not blocked.
        if (chest == null) return false;
        // A chest without a valid network view is never treated as blocked.
        var view = chest.GetComponent<ZNetView>();
        return view != null && view.IsValid() && view.GetZDO().GetBool(NoStore, false);
    }
}
