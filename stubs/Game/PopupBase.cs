// Stand-in for the game's popup base: a header and a text, localized unless told not to.
public delegate void PopupButtonCallback();

public abstract class PopupBase
{
    public string Header { get; }
    public string Text { get; }

    protected PopupBase(string header, string text, bool localizeHeader, bool localizeText)
    {
        Header = localizeHeader ? Localization.instance.Localize(header) : header;
        Text = localizeText ? Localization.instance.Localize(text) : text;
    }
}
