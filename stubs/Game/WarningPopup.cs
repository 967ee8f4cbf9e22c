// Stand-in for the game's WarningPopup: a message with an OK button.
public class WarningPopup : PopupBase
{
    public WarningPopup(string header, string text, PopupButtonCallback okCallback, bool localizeText = true)
        : base(header, text, localizeText, localizeText)
    {
    }
}
