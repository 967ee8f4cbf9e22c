// Stand-in for the game's Terminal: the base of the chat and the console, a window with a text
// box that has the focus or not.
using UnityEngine;

public class Terminal : MonoBehaviour
{
    protected bool m_visible;
    protected bool m_focused;
}
