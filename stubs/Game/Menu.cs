// Stand-in for the game's Menu: the in-game menu, opened and closed with Escape in its Update.
using UnityEngine;

public class Menu : MonoBehaviour
{
    public static Menu instance;

    private bool m_visible;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        if (!ZInput.GetKeyDown(KeyCode.Escape) && !ZInput.GetButtonDown("Menu")) return;
        if (m_visible) Hide();
        else if (!InventoryGui.IsVisible() && !Minimap.IsOpen() && !StoreGui.IsVisible() && !TextInput.IsVisible()) Show();
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    public void Show() => m_visible = true;
    public void Hide() => m_visible = false;
}
