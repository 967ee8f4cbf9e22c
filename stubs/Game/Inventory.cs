// Stand-in for the game's Inventory: items, stacking into existing stacks up to the stack size.
using System.Collections.Generic;
using UnityEngine;

public class Inventory
{
    private readonly int m_width, m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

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
        // Unlike the game's Inventory, the item gets no grid slot here; width times height only
        // caps the number of stacks.
        m_inventory.Add(item);
        return true;
    }
}
