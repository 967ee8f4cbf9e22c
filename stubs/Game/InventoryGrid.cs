// Stand-in for the game's InventoryGrid: an inventory's grid of slots, built from an element
// prefab.
using UnityEngine;

public class InventoryGrid : MonoBehaviour
{
    public GameObject m_elementPrefab;
}
