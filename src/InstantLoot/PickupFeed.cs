using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace InstantLoot;

/// <summary>
/// The small list of looted items shown in a corner of the screen. Lines
/// appear as the items arrive and disappear after a moment.
/// </summary>
public class PickupFeed : MonoBehaviour
{
    private class Line
    {
        public string Name;
        public string AmountText;
        public int Amount;
        public Sprite Icon;
        public float Age;
    }

    /// <summary>Where the feed is placed when the player has not moved it.</summary>
    public enum Corner
    {
        BottomRight,
        BottomLeft,
        TopRight,
        TopLeft
    }

    public static PickupFeed Instance { get; private set; }

    private readonly List<Line> _lines = new List<Line>();
    private GUIStyle _name;
    private GUIStyle _amount;
    private int _styleSize = -1;
    private Texture2D _pixel;

    private void Awake()
    {
        Instance = this;

        _pixel = new Texture2D(1, 1);
        _pixel.SetPixel(0, 0, Color.white);
        _pixel.Apply();
    }

    /// <summary>Adds an item to the list.</summary>
    public void Add(ItemDrop.ItemData item, int amount)
    {
        if (item?.m_shared == null || amount <= 0)
        {
            return;
        }

        // The name shown is also the key that merges lines, so two items that localize to the same
        // text share one line.
        string name = Localization.instance != null
            ? Localization.instance.Localize(item.m_shared.m_name)
            : item.m_shared.m_name;

        // The same item twice becomes one line with the counts added up,
        // moved to the end of the list.
        foreach (Line line in _lines)
        {
            if (line.Name != name)
            {
                continue;
            }

            line.Amount += amount;
            line.AmountText = "x" + line.Amount;
            line.Age = 0f;
            // Removing inside the foreach is only sound because the method returns right after;
            // another loop pass would throw on the changed list.
            _lines.Remove(line);
            _lines.Add(line);
            return;
        }

        Sprite[] icons = item.m_shared.m_icons;

        _lines.Add(new Line
        {
            Name = name,
            Amount = amount,
            AmountText = "x" + amount,
            Icon = icons != null && icons.Length > 0
                ? icons[Mathf.Clamp(item.m_variant, 0, icons.Length - 1)]
                : null
        });

        // Oldest lines go first, since new ones are always appended at the end.
        while (_lines.Count > Plugin.FeedLines.Value)
        {
            _lines.RemoveAt(0);
        }
    }

    private void Update()
    {
        if (_lines.Count == 0)
        {
            return;
        }

        float linger = Plugin.FeedLinger.Value;

        // Walks backwards so RemoveAt does not skip the line that slides into the freed index.
        for (int i = _lines.Count - 1; i >= 0; i--)
        {
            // Unscaled time, so lines still expire while the game is paused or slowed.
            _lines[i].Age += Time.unscaledDeltaTime;

            if (_lines[i].Age >= linger)
            {
                _lines.RemoveAt(i);
            }
        }
    }

    private void OnGUI()
    {
        if (_lines.Count == 0 || !Plugin.FeedEnabled.Value ||
            Player.m_localPlayer == null || Hud.IsUserHidden())
        {
            return;
        }

        int size = Plugin.FeedFontSize.Value;

        // Styles are rebuilt only when the font size setting changes; GUI.skin can only be read
        // inside OnGUI, which is why they are not made in Awake.
        if (_name == null || _styleSize != size)
        {
            _styleSize = size;

            _name = new GUIStyle(GUI.skin.label)
            {
                fontSize = size,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleLeft,
                clipping = TextClipping.Overflow,
                wordWrap = false
            };

            _amount = new GUIStyle(_name)
            {
                alignment = TextAnchor.MiddleRight,
                clipping = TextClipping.Clip
            };
        }

        float lineHeight = size + 9f;
        float width = Plugin.FeedWidth.Value;
        // The backdrop is sized for the full line limit rather than the lines present, so it does
        // not jump as lines come and go; for example 5 lines at size 14 give 5 * 23 + 8 = 123
        // pixels.
        float height = Plugin.FeedLines.Value * lineHeight + 8f;

        Corner corner = Plugin.FeedCorner.Value;
        bool right = corner == Corner.TopRight || corner == Corner.BottomRight;
        bool bottom = corner == Corner.BottomLeft || corner == Corner.BottomRight;

        float x = right
            ? Screen.width - width - Plugin.FeedX.Value
            : Plugin.FeedX.Value;

        float y = bottom
            ? Screen.height - height - Plugin.FeedY.Value
            : Plugin.FeedY.Value;

        Color saved = GUI.color;

        if (Plugin.FeedOpacity.Value > 0f)
        {
            GUI.color = new Color(0.04f, 0.05f, 0.06f, Plugin.FeedOpacity.Value);
            GUI.DrawTexture(new Rect(x, y, width, height), _pixel);
        }

        // The newest item is nearest the corner; older ones stack away
        // from it.
        float linger = Plugin.FeedLinger.Value;
        // At the bottom the first, newest line sits in the last slot and later ones move up; at
        // the top it sits in the first slot and later ones move down.
        float top = bottom ? y + height - 4f - lineHeight : y + 4f;

        for (int i = _lines.Count - 1; i >= 0; i--)
        {
            Line line = _lines[i];

            // Fades over the last 0.8 seconds of its time.
            float fade = Mathf.Clamp01((linger - line.Age) / 0.8f);

            float nameX = x + 6;

            if (line.Icon != null && line.Icon.texture != null)
            {
                Texture2D texture = line.Icon.texture;
                Rect atlas = line.Icon.textureRect;

                GUI.color = new Color(1f, 1f, 1f, fade);
                // Sprites may sit in an atlas, so their pixel rectangle is turned into 0..1
                // texture coordinates of the whole texture.
                GUI.DrawTextureWithTexCoords(
                    new Rect(nameX, top + 3f, lineHeight - 6f, lineHeight - 6f),
                    texture,
                    new Rect(
                        atlas.x / texture.width,
                        atlas.y / texture.height,
                        atlas.width / texture.width,
                        atlas.height / texture.height));

                nameX += lineHeight;
            }

            // The number gets a column of fixed width, so the lines stay
            // level whatever the number of digits.
            float numberWidth = size * 3.4f + 16f;

            Label(new Rect(nameX, top,
                    x + width - nameX - numberWidth - 6, lineHeight),
                line.Name, _name, Plugin.FeedTextColor.Value, fade);

            Label(new Rect(x + width - numberWidth - 6, top,
                    numberWidth, lineHeight),
                line.AmountText, _amount, Plugin.FeedAmountColor.Value, fade);

            top += bottom ? -lineHeight : lineHeight;
        }

        // GUI.color is shared by all OnGUI code, so it is put back for the GUI drawn after this.
        GUI.color = saved;
    }

    /// <summary>
    /// A label with an optional outline: the text is drawn in the outline
    /// colour one pixel down-right and one pixel up-left, then on top in
    /// its own colour.
    /// </summary>
    private static void Label(Rect rect, string text, GUIStyle style, Color color, float fade)
    {
        // The colour goes through the style's text colour, so GUI.color is reset to keep the
        // icon's fade tint from multiplying into the text.
        GUI.color = Color.white;

        if (Plugin.FeedOutline.Value)
        {
            Color outline = Plugin.FeedOutlineColor.Value;
            outline.a *= fade;

            // The shared style is changed in place for each call; every draw sets textColor first,
            // so nothing leaks from one line to the next.
            style.normal.textColor = outline;

            GUI.Label(new Rect(rect.x + 1, rect.y + 1, rect.width, rect.height),
                text, style);

            GUI.Label(new Rect(rect.x - 1, rect.y - 1, rect.width, rect.height),
                text, style);
        }

        color.a *= fade;
        style.normal.textColor = color;
        GUI.Label(rect, text, style);
    }
}
