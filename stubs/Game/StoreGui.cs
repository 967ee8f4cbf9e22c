// Stand-in for the game's StoreGui: the trader's panel.
using UnityEngine;

public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;

    private bool m_visible;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;
}
