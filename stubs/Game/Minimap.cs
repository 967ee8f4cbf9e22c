// Stand-in for the game's Minimap: the map mode (the large map counts as open) and its pin-name
// text box.
using UnityEngine;

public class Minimap : MonoBehaviour
{
    public enum MapMode
    {
        None,
        Small,
        Large,
    }

    public static Minimap instance;

    public MapMode m_mode = MapMode.Small;
    public bool m_wasFocused;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsOpen() => instance != null && instance.m_mode == MapMode.Large;

    public static bool InTextInput() => IsOpen() && instance.m_wasFocused;
}
