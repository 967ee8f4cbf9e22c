// Stand-in for the game's ZInput: keys and named buttons read from the engine's input, and the
// mouse wheel through Internal_GetMouseScrollWheel.
using System.Collections.Generic;
using UnityEngine;

public class ZInput
{
    private static readonly Dictionary<string, KeyCode> m_buttons = new Dictionary<string, KeyCode>
    {
        { "Menu", KeyCode.Escape },
        { "Attack", KeyCode.Mouse0 },
        { "Block", KeyCode.Mouse1 },
        { "SecondaryAttack", KeyCode.Mouse2 },
        { "Use", KeyCode.E },
        { "Inventory", KeyCode.Tab },
        { "Jump", KeyCode.Space },
    };

    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);

    public static bool GetButtonDown(string name) => m_buttons.TryGetValue(name, out KeyCode key) && Input.GetKeyDown(key);

    public static float GetMouseScrollWheel() => Internal_GetMouseScrollWheel();

    private static float Internal_GetMouseScrollWheel() => Input.mouseScrollDelta.y;
}
