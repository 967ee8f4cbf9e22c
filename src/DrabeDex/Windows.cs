/*
 * Builds one modal list window at a time on its own screen-space overlay canvas, drawn above the
 * crafting panel. It borrows that panel's font, frame, scrollbar and tab button, and the inventory
 * slot sprite. A caller opens it with Open, fills Content using Rect, Place, Text, Picture, Button
 * and SearchBox, then calls Done with the total content height. While the component lives, Update
 * feeds the wheel into the eased Scroll and closes the window when the player is gone or dead, or
 * when the inventory, map or store opens. Static state is shared by all callers: the open window,
 * the borrowed font, the wheel flag and a user count. The Harmony hooks read IsOpen and Searching
 * from that state to hold back the game's input.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DrabeDex;

// A window in the game's own style: title, subtitle, a scrolling list and a
// footer, with eased wheel scrolling. While it is open, player input is blocked,
// the mouse is free, the wheel belongs to the window and Escape closes it.
internal class Windows : MonoBehaviour
{
    internal static readonly Color Gold = new(1f, 0.72f, 0.36f);
    internal static readonly Color Body = new(0.92f, 0.90f, 0.86f);
    internal static readonly Color Dim = new(0.6f, 0.58f, 0.55f);
    internal static readonly Color RowEven = new(1f, 1f, 1f, 0.035f);
    internal static readonly Color RowOdd = new(0f, 0f, 0f, 0.12f);
    /// <summary>
    /// Side margin; the width - 48f used in Open is this margin taken on both sides.
    /// </summary>
    internal const float Pad = 24f;
    /// <summary>
    /// The list view is narrowed by this scrollbar column plus a 6-pixel gap.
    /// </summary>
    internal const float ScrollWidth = 14f;

    /// <summary>
    /// Holds the handles and scroll state of one window. Target is the content offset a glide heads
    /// toward, and Gliding says whether Scroll still moves toward it. Step is pixels per wheel
    /// notch, and RowWidth is the width rows may use.
    /// </summary>
    internal sealed class Window
    {
        public GameObject Root;
        public RectTransform Panel;
        public RectTransform View;
        public RectTransform Content;
        public TMP_InputField Search;
        public float Width, Height, RowWidth, Step, Target;
        public bool Gliding;
    }

    /// <summary>
    /// The single open window; Open replaces it and Close clears it.
    /// </summary>
    internal static Window Current;
    /// <summary>
    /// Captured by Open and used by Text and SearchBox; until the first Open these are null and
    /// labels keep TextMeshPro's default font.
    /// </summary>
    static TMP_FontAsset _font;
    static Material _fontMaterial;
    /// <summary>
    /// Raised only around Update's own wheel read, so OwnWheel lets that one read through.
    /// </summary>
    static bool _readingWheel;
    /// <summary>
    /// Number of Use calls not yet matched by Release.
    /// </summary>
    static int _users;

    /// <summary>
    /// The bool cast is Unity's destroyed-object test, so a Root destroyed elsewhere counts as
    /// closed even while Current is still set.
    /// </summary>
    internal static bool IsOpen => Current != null && (bool)Current.Root;
    internal static bool Searching => IsOpen && Current.Search != null && Current.Search.isFocused;

    // hooks that block player input, free the mouse, keep the wheel for the
    // window, close it on Escape and count a focused search box as text input
    internal static void Patch(Harmony harmony)
    {
        harmony.Patch(AccessTools.Method(typeof(PlayerController), "TakeInput"),
            postfix: new HarmonyMethod(typeof(Windows), nameof(NoInput)));
        harmony.Patch(AccessTools.Method(typeof(GameCamera), "UpdateMouseCapture"),
            postfix: new HarmonyMethod(typeof(Windows), nameof(FreeMouse)));
        harmony.Patch(AccessTools.Method(typeof(ZInput), "Internal_GetMouseScrollWheel"),
            postfix: new HarmonyMethod(typeof(Windows), nameof(OwnWheel)));
        harmony.Patch(AccessTools.Method(typeof(Menu), "Update"),
            prefix: new HarmonyMethod(typeof(Windows), nameof(EscapeCloses)));
        harmony.Patch(AccessTools.Method(typeof(TextInput), "IsVisible"),
            postfix: new HarmonyMethod(typeof(Windows), nameof(SearchTyping)));
    }

    /// <summary>
    /// Removing the component through Release, or destroying its host, also tears down the window.
    /// </summary>
    private void OnDestroy()
    {
        Close();
    }

    private void Update()
    {
        if (!IsOpen) return;
        var player = Player.m_localPlayer;
        // The window does not outlive a missing or dead local player, or the inventory, map or
        // store opening.
        if (!player || player.IsDead() || InventoryGui.IsVisible()
            || Minimap.IsOpen() || StoreGui.IsVisible())
        {
            Close();
            return;
        }
        // Every other wheel reader gets 0 while a window is open; the flag exempts this read so
        // the window itself still sees the wheel.
        _readingWheel = true;
        var wheel = ZInput.GetMouseScrollWheel();
        _readingWheel = false;
        // Unscaled time keeps the glide moving even when the game's time scale is 0.
        Scroll(Current, wheel, Time.unscaledDeltaTime);
    }

    // returns null when the game has no inventory built yet (title screen);
    // font, frame and scrollbar are borrowed from the crafting panel
    internal static Window Open(string title, string subtitle, float width,
        float height, string footer, float step,
        System.Action back = null, float listTop = 108f)
    {
        var inv = InventoryGui.instance;
        if (inv == null) return null;
        // Destroys any previous window first, so at most one exists.
        Close();
        _font = inv.m_recipeName.font;
        _fontMaterial = inv.m_recipeName.fontSharedMaterial;
        var w = new Window { Width = width, Height = height, Step = step };
        // The root canvas that holds the crafting panel, or null when there is none.
        var onto = inv.m_crafting ? inv.m_crafting.GetComponentInParent<Canvas>()?.rootCanvas : null;
        w.Root = new GameObject("FentetorCreative_Window", typeof(RectTransform));
        w.Root.transform.SetParent(inv.transform.parent, false);
        var canvas = w.Root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Sorts five above the crafting canvas; for example, a crafting canvas at 10 puts the
        // window at 15, over it.
        canvas.sortingOrder = (onto ? onto.sortingOrder : 0) + 5;
        var scaler = w.Root.AddComponent<CanvasScaler>();
        var source = onto ? onto.GetComponent<CanvasScaler>() : null;
        // Copies the scaler so the window scales like the game UI; without a source, CanvasScaler
        // keeps its defaults.
        if (source)
        {
            scaler.uiScaleMode = source.uiScaleMode;
            scaler.scaleFactor = source.scaleFactor;
            scaler.referenceResolution = source.referenceResolution;
            scaler.screenMatchMode = source.screenMatchMode;
            scaler.matchWidthOrHeight = source.matchWidthOrHeight;
            scaler.referencePixelsPerUnit = source.referencePixelsPerUnit;
        }
        // Without a raycaster the close, Back and search controls would not receive clicks.
        w.Root.AddComponent<GraphicRaycaster>();
        var panel = w.Panel = Rect("Window", w.Root.transform);
        panel.anchorMin = panel.anchorMax = panel.pivot = new Vector2(0.5f, 0.5f);
        panel.sizeDelta = new Vector2(width, height);
        panel.anchoredPosition = Vector2.zero;
        var img = panel.gameObject.AddComponent<Image>();
        var bkg = inv.m_crafting ? inv.m_crafting.GetComponentsInChildren<Image>(true)
            .FirstOrDefault(i => i.name == "Bkg") : null;
        if (bkg != null && bkg.sprite != null)
        {
            // the crafting panel's own background frame
            img.sprite = bkg.sprite;
            img.type = bkg.type;
            img.material = bkg.material;
            img.color = bkg.color;
            img.pixelsPerUnitMultiplier = bkg.pixelsPerUnitMultiplier;
        }
        else img.color = new Color(0.08f, 0.07f, 0.06f, 0.96f);
        // Place measures from the panel's top-left corner with y growing downward.
        Place(Text(panel, title, 34f, Gold, TextAlignmentOptions.Left).rectTransform,
            Pad, 14f, width - 120f, 44f);
        var close = Text(panel, "X", 28f, Body, TextAlignmentOptions.Center);
        // Sits against the right margin; with width 800 it lands at x = 800 - 24 - 36 = 740.
        Place(close.rectTransform, width - Pad - 36f, 14f, 36f, 36f);
        // Text turns raycasting off, so it is switched back on for this clickable label.
        close.raycastTarget = true;
        close.gameObject.AddComponent<Button>().onClick.AddListener(Close);
        if (back != null)
            Button(panel, "Back", width - Pad - 36f - 12f - 116f, 15f, 116f, 36f,
                () => back());
        Place(Text(panel, subtitle, 20f, Dim, TextAlignmentOptions.Left).rectTransform,
            Pad, 62f, width - 48f, 30f);
        var top = listTop;
        // The list runs from listTop down to 52 pixels above the bottom; with height 700 and the
        // default listTop of 108, it is 540 tall.
        var listHeight = height - top - 52f;
        w.View = Rect("List", panel);
        Place(w.View, Pad, top, width - 48f - ScrollWidth - 6f, listHeight);
        w.View.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.28f);
        // Clips rows that fall outside the view.
        w.View.gameObject.AddComponent<RectMask2D>();
        w.Content = Rect("Content", w.View);
        // Content spans the view's width and hangs from its top, so anchoredPosition.y 0 shows the
        // first row and larger y scrolls down; Done sets its height.
        w.Content.anchorMin = new Vector2(0f, 1f);
        w.Content.anchorMax = new Vector2(1f, 1f);
        w.Content.pivot = new Vector2(0.5f, 1f);
        w.Content.anchoredPosition = Vector2.zero;
        var scroll = w.View.gameObject.AddComponent<ScrollRect>();
        scroll.content = w.Content;
        scroll.viewport = w.View;
        scroll.horizontal = false;
        scroll.vertical = true;
        scroll.movementType = ScrollRect.MovementType.Clamped;
        // ScrollRect's own wheel handling and inertia are turned off, so wheel movement comes only
        // from Scroll, and Clamped keeps dragging within range.
        scroll.scrollSensitivity = 0f;
        scroll.inertia = false;
        // the stock recipe-list scrollbar, cloned with its listeners dropped
        if (inv.m_recipeListScroll != null)
        {
            var bar = Object.Instantiate(inv.m_recipeListScroll.gameObject, panel, false)
                .GetComponent<Scrollbar>();
            bar.name = "Scrollbar";
            // A fresh event drops the listeners that would otherwise drive the game's recipe list.
            bar.onValueChanged = new Scrollbar.ScrollEvent();
            // Bottom-to-top matches ScrollRect's vertical value, which is 1 at the top.
            bar.direction = Scrollbar.Direction.BottomToTop;
            Place((RectTransform)bar.transform, width - Pad - ScrollWidth, top, ScrollWidth, listHeight);
            scroll.verticalScrollbar = bar;
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
        }
        // Same width as the list view, so rows fill it exactly.
        w.RowWidth = width - 48f - ScrollWidth - 6f;
        Place(Text(panel, footer, 18f, Dim, TextAlignmentOptions.Left).rectTransform,
            Pad, height - 42f, width - 48f, 28f);
        Current = w;
        return w;
    }

    // set the body's height and scroll back to the top
    internal static void Done(Window w, float contentHeight)
    {
        // Width delta is 0 because the anchors already stretch Content across the view.
        w.Content.sizeDelta = new Vector2(0f, contentHeight);
        w.Content.anchoredPosition = Vector2.zero;
        // Stops any glide so an old Target cannot pull the new content away from the top.
        w.Gliding = false;
    }

    internal static void Close()
    {
        // Destroy takes effect at the end of the frame, but clearing Current makes IsOpen false at
        // once.
        if (Current != null && (bool)Current.Root) Object.Destroy(Current.Root);
        Current = null;
    }

    // one step per wheel notch, eased: exponential approach to the moving target
    private static void Scroll(Window w, float wheel, float dt)
    {
        if (w.Content == null || w.View == null) return;
        // Furthest scroll offset; for example, content 1200 tall in a 540 view gives 660, and
        // content shorter than the view gives 0.
        var max = Mathf.Max(0f, w.Content.rect.height - w.View.rect.height);
        var now = w.Content.anchoredPosition.y;
        if (Mathf.Abs(wheel) > 0.0001f && max > 0f)
        {
            // A fresh glide starts from where the content is now, while notches during a glide add
            // onto the moving target so quick spins accumulate.
            if (!w.Gliding) w.Target = now;
            // A positive (upward) wheel lowers the target toward the top; with Step 60 at offset
            // 100, one downward notch gives a target of 160, clamped to 0..max.
            w.Target = Mathf.Clamp(w.Target - Mathf.Sign(wheel) * w.Step, 0f, max);
            w.Gliding = true;
        }
        if (!w.Gliding) return;
        // Covers 1 - e^(-16·dt) of the remaining distance; at 60 fps that is about 23% per frame,
        // at the same speed on any frame rate.
        var next = Mathf.Lerp(now, w.Target, 1f - Mathf.Exp(-dt * 16f));
        // Snaps the last half pixel and ends the glide.
        if (Mathf.Abs(next - w.Target) < 0.5f)
        {
            next = w.Target;
            w.Gliding = false;
        }
        w.Content.anchoredPosition = new Vector2(w.Content.anchoredPosition.x, next);
    }

    private static void NoInput(ref bool __result)
    {
        // Postfix on TakeInput: reporting false keeps player controls idle while a window is open.
        if (IsOpen) __result = false;
    }

    // unlock and show the cursor while a window is open
    private static void FreeMouse()
    {
        if (!IsOpen) return;
        // Runs after the game's own capture update, so it undoes the lock each frame.
        ZCursor.LockState = CursorLockMode.None;
        ZCursor.Show();
    }

    private static void OwnWheel(ref float __result)
    {
        // Zeroes the wheel for every reader except Update's own read.
        if (IsOpen && !_readingWheel) __result = 0f;
    }

    // runs before Menu.Update: Escape closes the window instead of opening the
    // menu, and the menu stays shut for the rest of that frame
    private static int _escapeFrame = -1;

    private static bool EscapeCloses()
    {
        // Returning false from this prefix skips Menu.Update, and true lets it run.
        if (_escapeFrame == Time.frameCount) return false;
        if (!IsOpen) return true;
        // While the search box has focus, Escape neither closes the window nor opens the menu.
        if (Searching) return false;
        if (ZInput.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("Menu")) {
            Close();
            _escapeFrame = Time.frameCount;
        }
        // The menu is skipped on every frame a window is open, with or without Escape.
        return false;
    }

    // counts the users of the host's component; it is removed when the last
    // user releases it
    internal static void Use(GameObject host)
    {
        // A repeated Use only raises the count; the component is added once.
        _users++;
        if (host.GetComponent<Windows>() == null) host.AddComponent<Windows>();
    }

    internal static void Release(GameObject host)
    {
        // Extra Release calls below zero reset the count to 0.
        if (--_users > 0) return;
        _users = 0;
        var mine = host ? host.GetComponent<Windows>() : null;
        // Destroying the component triggers OnDestroy, which closes the window.
        if (mine != null) Destroy(mine);
    }

    private static void SearchTyping(ref bool __result)
    {
        // Makes TextInput.IsVisible report true while the search box has focus, so the game treats
        // keys as typing.
        if (Searching) __result = true;
    }

    internal static RectTransform Rect(string name, Transform parent)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return (RectTransform)go.transform;
    }

    internal static void Place(RectTransform rect, float x, float y, float width, float height)
    {
        // Pins the rect by its top-left corner; for example, y = 62 becomes anchoredPosition.y =
        // -62 below the parent's top edge.
        rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
        rect.pivot = new Vector2(0f, 1f);
        rect.anchoredPosition = new Vector2(x, -y);
        rect.sizeDelta = new Vector2(width, height);
    }

    // text in the game's font: no wrapping, ellipsis on overflow, rich text on
    internal static TextMeshProUGUI Text(Transform parent, string text, float size,
        Color color, TextAlignmentOptions align)
    {
        var label = Rect("Text", parent).gameObject.AddComponent<TextMeshProUGUI>();
        if (_font != null) label.font = _font;
        if (_fontMaterial != null) label.fontSharedMaterial = _fontMaterial;
        label.fontSize = size;
        label.color = color;
        label.alignment = align;
        label.textWrappingMode = TextWrappingModes.NoWrap;
        label.overflowMode = TextOverflowModes.Ellipsis;
        // Keeps labels from swallowing clicks; callers turn it back on for clickable text.
        label.raycastTarget = false;
        label.richText = true;
        label.text = text;
        return label;
    }

    // a sprite kept to its aspect; a dim placeholder when there is none
    internal static Image Picture(RectTransform parent, Sprite sprite, float x, float y,
        float width, float height)
    {
        var rect = Rect("Picture", parent);
        Place(rect, x, y, width, height);
        var image = rect.gameObject.AddComponent<Image>();
        image.sprite = sprite;
        image.preserveAspect = true;
        image.raycastTarget = false;
        image.color = sprite != null ? Color.white : new Color(0f, 0f, 0f, 0.3f);
        return image;
    }

    // a copy of the crafting tab button (InventoryGui.m_tabCraft), labelled;
    // a plain button when there is none
    internal static Button Button(RectTransform parent, string label, float x, float y,
        float width, float height, UnityEngine.Events.UnityAction click)
    {
        var inv = InventoryGui.instance;
        GameObject go;
        if (inv != null && inv.m_tabCraft != null)
        {
            // Every TextMeshPro label in the cloned tab, including inactive ones, gets the new
            // text.
            go = Object.Instantiate(inv.m_tabCraft.gameObject, parent, false);
            foreach (var tmp in go.GetComponentsInChildren<TMP_Text>(true)) tmp.text = label;
        }
        else
        {
            go = Rect("Button", parent).gameObject;
            go.AddComponent<Image>().color = new Color(0.3f, 0.25f, 0.2f, 0.9f);
            go.AddComponent<Button>();
            Text(go.transform, label, 18f, Body, TextAlignmentOptions.Center)
                .rectTransform.sizeDelta = new Vector2(width, height);
        }
        go.name = $"Button {label}";
        var button = go.GetComponent<Button>();
        // Replacing the event drops the tab's own listeners, so only click runs.
        button.onClick = new Button.ButtonClickedEvent();
        button.onClick.AddListener(click);
        // Made interactable whatever state the cloned tab was in.
        button.interactable = true;
        Place((RectTransform)go.transform, x, y, width, height);
        return button;
    }

    // a text box on the slot background, with a hint and a clear button
    internal static TMP_InputField SearchBox(RectTransform parent, float x, float y,
        float width, float height, string hint)
    {
        var rect = Rect("Search", parent);
        Place(rect, x, y, width, height);
        // The object stays inactive while the input field is added and wired, and is activated
        // once viewport, text and placeholder are set.
        rect.gameObject.SetActive(false);
        var bg = rect.gameObject.AddComponent<Image>();
        var slot = SlotSprite();
        if (slot != null)
        {
            bg.sprite = slot;
            bg.type = Image.Type.Sliced;
        }
        bg.color = new Color(0f, 0f, 0f, 0.6f);
        var area = Rect("Text Area", rect);
        area.anchorMin = Vector2.zero;
        area.anchorMax = Vector2.one;
        // Insets the text 12 pixels on the left and 34 on the right, leaving room for the 30-wide
        // clear button.
        area.offsetMin = new Vector2(12f, 2f);
        area.offsetMax = new Vector2(-34f, -2f);
        area.gameObject.AddComponent<RectMask2D>();
        var hintLabel = Text(area, hint, 19f, Dim, TextAlignmentOptions.Left);
        Stretch(hintLabel.rectTransform);
        hintLabel.fontStyle = FontStyles.Italic;
        var text = Text(area, "", 19f, Body, TextAlignmentOptions.Left);
        Stretch(text.rectTransform);
        // Typed text is shown literally, not read as rich-text tags.
        text.richText = false;
        var field = rect.gameObject.AddComponent<TMP_InputField>();
        field.textViewport = area;
        field.textComponent = text;
        field.placeholder = hintLabel;
        field.targetGraphic = bg;
        if (_font != null) field.fontAsset = _font;
        field.pointSize = 19f;
        field.characterLimit = 40;
        field.richText = false;
        field.customCaretColor = true;
        field.caretColor = Body;
        field.caretWidth = 2;
        field.selectionColor = new Color(1f, 0.72f, 0.36f, 0.35f);
        rect.gameObject.SetActive(true);
        var clear = Text(rect, "x", 22f, Dim, TextAlignmentOptions.Center);
        Place(clear.rectTransform, width - 32f, 0f, 30f, height);
        clear.raycastTarget = true;
        // Clearing empties the field's text.
        clear.gameObject.AddComponent<Button>().onClick.AddListener(() => { field.text = ""; });
        return field;
    }

    /// <summary>
    /// Finds the sprite by name among the slot prefab's images; returns null when there is no
    /// inventory or no match, and SearchBox then keeps a plain tinted box.
    /// </summary>
    private static Sprite SlotSprite()
    {
        // the item background of the inventory grid's slot element
        var element = InventoryGui.instance?.m_playerGrid?.m_elementPrefab;
        if (element == null) return null;
        foreach (var image in element.GetComponentsInChildren<Image>(true))
            if (image.sprite != null && image.sprite.name == "item_background")
                return image.sprite;
        return null;
    }

    internal static void Stretch(RectTransform rect)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
    }

    /// <summary>
    /// Relabels every TextMeshPro text under the button, as Button does for a cloned tab.
    /// </summary>
    internal static void SetLabel(Button button, string label)
    {
        foreach (var tmp in button.GetComponentsInChildren<TMP_Text>(true)) tmp.text = label;
    }
}
