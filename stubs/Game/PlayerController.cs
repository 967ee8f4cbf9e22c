// Stand-in for the game's PlayerController: whether the local player takes input, which it does
// not while a menu, panel or text box is up.
using UnityEngine;

public class PlayerController : MonoBehaviour
{
    private bool TakeInput()
    {
        if (Chat.instance != null && Chat.instance.HasFocus()) return false;
        if (Menu.IsVisible() || Console.IsVisible() || TextInput.IsVisible() || Minimap.InTextInput()) return false;
        if (InventoryGui.IsVisible() || StoreGui.IsVisible() || Minimap.IsOpen()) return false;
        return true;
    }
}
