// Stand-in for the game's FejdStartup: the title screen, present while the main menu is up.
using UnityEngine;

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}
