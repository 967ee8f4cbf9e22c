// Stand-in for the game's InventoryGui: the inventory and crafting panel, shown or hidden. Its
// parts that others borrow (recipe name text, crafting panel, recipe list scrollbar, crafting tab
// button, player grid) are made in Awake when not set.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public RectTransform m_crafting;
    public TextMeshProUGUI m_recipeName;
    public Scrollbar m_recipeListScroll;
    public Button m_tabCraft;
    public InventoryGrid m_playerGrid;

    private bool m_visible;
    private Container m_currentContainer;

    private void Awake()
    {
        instance = this;
        if (m_crafting == null) m_crafting = Part("Crafting", transform);
        if (m_recipeName == null) m_recipeName = Part("RecipeName", m_crafting).gameObject.AddComponent<TextMeshProUGUI>();
        if (m_recipeListScroll == null) m_recipeListScroll = Part("RecipeListScroll", m_crafting).gameObject.AddComponent<Scrollbar>();
        if (m_tabCraft == null)
        {
            m_tabCraft = Part("TabCraft", m_crafting).gameObject.AddComponent<Button>();
            Part("Text", m_tabCraft.transform).gameObject.AddComponent<TextMeshProUGUI>().text = "Craft";
        }
        if (m_playerGrid == null)
        {
            m_playerGrid = Part("PlayerGrid", transform).gameObject.AddComponent<InventoryGrid>();
            m_playerGrid.m_elementPrefab = Part("Element", m_playerGrid.transform).gameObject;
            m_playerGrid.m_elementPrefab.AddComponent<Image>();
        }
    }

    private static RectTransform Part(string name, Transform parent)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return (RectTransform)go.transform;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    /// <summary>
    /// In this stub, showing and hiding only set the flag IsVisible reads and remember the
    /// container, and activeGroup is ignored; the game's InventoryGui also opens or closes the
    /// panel and its grids.
    /// </summary>
    public void Show(Container container, int activeGroup = 1)
    {
        m_currentContainer = container;
        m_visible = true;
    }

    public void Hide()
    {
        m_currentContainer = null;
        m_visible = false;
    }
}
