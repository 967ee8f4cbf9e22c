// Stand-in for the game's GameCamera: the view (its transform) and the mouse capture, which frees
// the cursor while a panel or menu is up and locks it in play.
using UnityEngine;

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    public bool m_mouseCapture = true;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void LateUpdate() => UpdateMouseCapture();

    private void UpdateMouseCapture()
    {
        bool free = Menu.IsVisible() || InventoryGui.IsVisible() || Minimap.IsOpen() || StoreGui.IsVisible()
            || Console.IsVisible() || TextInput.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus());
        if (free || !m_mouseCapture || Player.m_localPlayer == null)
        {
            ZCursor.LockState = CursorLockMode.None;
            ZCursor.Show();
        }
        else
        {
            ZCursor.LockState = CursorLockMode.Locked;
            ZCursor.Hide();
        }
    }
}
