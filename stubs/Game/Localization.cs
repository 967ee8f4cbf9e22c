// Stand-in for the game's Localization: replaces $tokens by the words of its table; a token
// not in the table stays as it is.
using System.Collections.Generic;
using System.Text;

public class Localization
{
    private static Localization m_instance;
    public static Localization instance => m_instance ??= new Localization();

    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    // key without the leading '$'
    public void AddWord(string key, string value) => m_translations[key.TrimStart('$')] = value;

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0) return text;
        var sb = new StringBuilder(text.Length);
        int i = 0;
        while (i < text.Length)
        {
            int end = i + 1;
            if (text[i] == '$')
                while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_')) end++;
            string word = end > i + 1 ? text.Substring(i + 1, end - i - 1) : null;
            sb.Append(word != null && m_translations.TryGetValue(word, out string value) ? value : text.Substring(i, end - i));
            i = end;
        }
        return sb.ToString();
    }
}
