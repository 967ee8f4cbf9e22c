// Stand-in for the game's ZCursor: the game's handle on the engine's cursor.
using UnityEngine;

public static class ZCursor
{
    public static CursorLockMode LockState
    {
        get => Cursor.lockState;
        set => Cursor.lockState = value;
    }

    public static bool Visible => Cursor.visible;

    public static void Show() => Cursor.visible = true;
    public static void Hide() => Cursor.visible = false;
}
