// Stand-in for the game's MessageHud: keeps the last centre message and the top-left messages
// shown, so a run can read them.
using System.Collections.Generic;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2,
    }

    public static MessageHud instance;

    public string m_lastCenterMessage = "";
    public readonly List<string> m_topLeftMessages = new List<string>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        text = Localization.instance.Localize(text ?? "");
        if (type == MessageType.Center)
            m_lastCenterMessage = text;
        else
            m_topLeftMessages.Add(amount > 1 ? text + " x" + amount : text);
    }

    public string GetLastTopLeftMessage() => m_topLeftMessages.Count > 0 ? m_topLeftMessages[m_topLeftMessages.Count - 1] : "";
}
