// Stand-in for the game's Humanoid: a character with an inventory, equipped items, attacks
// and the status effects its equipment gives.
using System.Collections.Generic;
using UnityEngine;

public class Humanoid : Character
{
    public ItemDrop m_unarmedWeapon;

    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    protected VisEquipment m_visEquipment;
    protected Attack m_currentAttack;
    protected bool m_currentAttackIsSecondary;
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;
    protected ItemDrop.ItemData m_shoulderItem;
    protected ItemDrop.ItemData m_ammoItem;
    protected ItemDrop.ItemData m_utilityItem;
    protected HashSet<StatusEffect> m_equipmentStatusEffects = new HashSet<StatusEffect>();

    protected override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
    }

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetAmmoItem() => m_ammoItem;

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && m_rightItem.IsWeapon()) return m_rightItem;
        if (m_leftItem != null && m_leftItem.IsWeapon()) return m_leftItem;
        return m_unarmedWeapon != null ? m_unarmedWeapon.m_itemData : null;
    }

    public bool IsItemEquiped(ItemDrop.ItemData item) =>
        item != null && (item == m_rightItem || item == m_leftItem || item == m_shoulderItem || item == m_ammoItem || item == m_utilityItem);

    /// <summary>
    /// triggerEquipEffects is ignored in this stub, so equipping never plays an effect, while the
    /// game's Humanoid plays the item's equip effect when it is true.
    /// </summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item?.m_shared == null) return false;
        if (IsItemEquiped(item)) return true;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.Shield:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                UnequipItem(m_leftItem, false);
                if (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield) UnequipItem(m_rightItem, false);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.Tool:
            case ItemDrop.ItemData.ItemType.Torch:
                UnequipItem(m_rightItem, false);
                if (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.OneHandedWeapon
                    || (m_leftItem != null && m_leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow))
                    UnequipItem(m_leftItem, false);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shoulder:
                UnequipItem(m_shoulderItem, false);
                m_shoulderItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Ammo:
                UnequipItem(m_ammoItem, false);
                m_ammoItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Utility:
                UnequipItem(m_utilityItem, false);
                m_utilityItem = item;
                break;
            // Helmet, chest, legs and hands land here and give false in this stub, though the
            // game's Humanoid equips armour in slots of its own.
            default:
                return false;
        }
        item.m_equipped = true;
        SetupEquipment();
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !IsItemEquiped(item)) return;
        if (item == m_rightItem) m_rightItem = null;
        if (item == m_leftItem) m_leftItem = null;
        if (item == m_shoulderItem) m_shoulderItem = null;
        if (item == m_ammoItem) m_ammoItem = null;
        if (item == m_utilityItem) m_utilityItem = null;
        item.m_equipped = false;
        OnUnequipped(item);
        SetupEquipment();
    }

    protected virtual void OnUnequipped(ItemDrop.ItemData item) { }

    protected void SetupEquipment()
    {
        UpdateEquipmentStatusEffects();
    }

    // The equipment's status effects: those no longer worn are removed, new ones added.
    private void UpdateEquipmentStatusEffects()
    {
        var worn = new HashSet<StatusEffect>();
        foreach (ItemDrop.ItemData item in new[] { m_rightItem, m_leftItem, m_shoulderItem, m_ammoItem, m_utilityItem })
            if (item?.m_shared?.m_equipStatusEffect != null) worn.Add(item.m_shared.m_equipStatusEffect);
        foreach (StatusEffect se in m_equipmentStatusEffects)
            if (!worn.Contains(se)) m_seman.RemoveStatusEffect(se.NameHash());
        foreach (StatusEffect se in worn)
            if (!m_seman.HaveStatusEffect(se.NameHash())) m_seman.AddStatusEffect(se);
        m_equipmentStatusEffects = worn;
    }

    public virtual bool IsWeaponLoaded() => true;
    public virtual void ResetLoadedWeapon() { }

    public bool InAttack() => m_currentAttack != null && !m_currentAttack.IsDone();

    // The attack of the current weapon starts; without an animator its trigger comes at once.
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (m_dead || InAttack()) return false;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null) return false;
        if (secondaryAttack && !weapon.HaveSecondaryAttack()) return false;
        Attack attack = (secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack)?.Clone();
        if (attack == null || !attack.Start(this, weapon)) return false;
        m_currentAttack = attack;
        m_currentAttackIsSecondary = secondaryAttack;
        attack.OnAttackTrigger();
        return true;
    }

    // Takes an item lying in the world into the inventory.
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop == null || m_dead) return false;
        ItemDrop.ItemData item = drop.m_itemData;
        int amount = item.m_stack;
        if (!m_inventory.AddItem(item)) return false;
        OnPickedUp(item);
        ShowPickupMessage(item, amount);
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.IsValid()) view.Destroy();
        else Destroy(go);
        return true;
    }

    protected virtual void OnPickedUp(ItemDrop.ItemData item) { }
}
