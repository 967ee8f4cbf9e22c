// Stand-in for the game's Hud: the crosshair, the piece selection window and the user's
// hide-the-HUD switch.
using UnityEngine;
using UnityEngine.UI;

public class Hud : MonoBehaviour
{
    public static Hud instance;

    public Image m_crosshair;
    public GameObject m_pieceSelectionWindow;
    public bool m_userHidden;

    private void Awake()
    {
        instance = this;
        if (m_crosshair == null)
        {
            var go = new GameObject("crosshair", typeof(RectTransform));
            go.transform.SetParent(transform, false);
            m_crosshair = go.AddComponent<Image>();
            m_crosshair.color = new Color(1f, 1f, 1f, 0.5f);
        }
        if (m_pieceSelectionWindow == null)
        {
            m_pieceSelectionWindow = new GameObject("PieceSelection", typeof(RectTransform));
            m_pieceSelectionWindow.transform.SetParent(transform, false);
            m_pieceSelectionWindow.SetActive(false);
        }
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsPieceSelectionVisible() =>
        instance != null && instance.m_pieceSelectionWindow != null && instance.m_pieceSelectionWindow.activeSelf;

    public static bool IsUserHidden() => instance != null && instance.m_userHidden;
}
