// Stand-in for the game's UnifiedPopup: the popup stack of the menus. It keeps every popup pushed
// (m_shown) besides the ones still open, so a run can read what was shown.
using System.Collections.Generic;
using UnityEngine;

public class UnifiedPopup : MonoBehaviour
{
    public static UnifiedPopup instance;

    private readonly List<PopupBase> m_popupStack = new List<PopupBase>();
    public readonly List<PopupBase> m_shown = new List<PopupBase>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsAvailable() => instance != null;

    public static bool IsVisible() => instance != null && instance.m_popupStack.Count > 0;

    public static void Push(PopupBase popup)
    {
        if (instance == null || popup == null) return;
        instance.m_popupStack.Add(popup);
        instance.m_shown.Add(popup);
    }

    public static void Pop()
    {
        if (IsVisible()) instance.m_popupStack.RemoveAt(instance.m_popupStack.Count - 1);
    }
}
