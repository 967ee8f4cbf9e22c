// Stand-in for the game's VisEquipment: which items a humanoid shows in its hands and on its
// back, and the hand bones they attach to.
using UnityEngine;

public class VisEquipment : MonoBehaviour
{
    public Transform m_leftHand;
    public Transform m_rightHand;
    public Transform m_backShield;
    public Transform m_backTool;

    private string m_leftItem = "", m_rightItem = "", m_shoulderItem = "";
    private int m_leftItemVariant, m_shoulderItemVariant;
    private int m_currentLeftItemHash, m_currentRightItemHash, m_currentShoulderItemHash;

    public void SetLeftItem(string name, int variant)
    {
        m_leftItem = name ?? "";
        m_leftItemVariant = variant;
    }

    public void SetRightItem(string name) => m_rightItem = name ?? "";

    public void SetShoulderItem(string name, int variant)
    {
        m_shoulderItem = name ?? "";
        m_shoulderItemVariant = variant;
    }

    public string GetLeftItem() => m_leftItem;
    public string GetRightItem() => m_rightItem;
    public string GetShoulderItem() => m_shoulderItem;

    private void LateUpdate() => UpdateEquipmentVisuals();

    // The shown items follow the set names: a changed name is taken on (by its hash).
    private void UpdateEquipmentVisuals()
    {
        m_currentLeftItemHash = m_leftItem.Length > 0 ? m_leftItem.GetStableHashCode() : 0;
        m_currentRightItemHash = m_rightItem.Length > 0 ? m_rightItem.GetStableHashCode() : 0;
        m_currentShoulderItemHash = m_shoulderItem.Length > 0 ? m_shoulderItem.GetStableHashCode() : 0;
    }
}
