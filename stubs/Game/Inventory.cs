// Stand-in for the game's Inventory: items, stacking into existing stacks up to the stack size.
using System.Collections.Generic;
using UnityEngine;

public class Inventory
{
    private readonly string m_name;
    private readonly int m_width, m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public string GetName() => m_name;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);

    public int CountItems(string name)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name) count += item.m_stack;
        return count;
    }

    public bool AddItem(ItemDrop.ItemData item)
    {
        int left = item.m_stack;
        foreach (ItemDrop.ItemData other in m_inventory)
        {
            if (left <= 0) break;
            if (other.m_shared.m_name != item.m_shared.m_name || other.m_quality != item.m_quality) continue;
            int moved = Mathf.Min(left, other.m_shared.m_maxStackSize - other.m_stack);
            other.m_stack += moved;
            left -= moved;
        }
        if (left <= 0) return true;
        if (m_inventory.Count >= m_width * m_height) return false;
        item.m_stack = left;
        m_inventory.Add(item);
        return true;
    }
}
