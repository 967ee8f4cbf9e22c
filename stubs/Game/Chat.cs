// Stand-in for the game's Chat.
public class Chat : Terminal
{
    public static Chat instance;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool HasFocus() => m_visible && m_focused;
}
