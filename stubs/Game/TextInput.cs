// Stand-in for the game's TextInput: the game's text box for signs, names and the like.
using UnityEngine;

public class TextInput : MonoBehaviour
{
    public static TextInput instance;

    private bool m_visible;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;
}
