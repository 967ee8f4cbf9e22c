// Stand-in for the game's YesNoPopup: a question with Yes and No buttons.
public class YesNoPopup : PopupBase
{
    public YesNoPopup(string header, string text, PopupButtonCallback yesCallback, PopupButtonCallback noCallback,
        bool localizeHeader = true, bool localizeText = true)
        : base(header, text, localizeHeader, localizeText)
    {
    }
}
