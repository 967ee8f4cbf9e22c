// Stand-in for the game's ItemDrop: an item lying in the world (ItemData with its SharedData).
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Legs, Hands, Trophy, TwoHandedWeapon, TwoHandedWeaponLeft, Torch, Misc, Shoulder, Utility, Tool }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public string m_ammoType = "";
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public bool m_tamedOnly;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public EffectList m_hitEffect = new EffectList();
            public StatusEffect m_equipStatusEffect;
        }

        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public bool m_equipped;
        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public bool IsWeapon() => m_shared.m_itemType is ItemType.OneHandedWeapon or ItemType.Bow or ItemType.TwoHandedWeapon
            or ItemType.TwoHandedWeaponLeft or ItemType.Torch or ItemType.Tool;

        public bool HaveSecondaryAttack() => m_shared.m_secondaryAttack != null && !string.IsNullOrEmpty(m_shared.m_secondaryAttack.m_attackAnimation);

        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)] : null;

        public HitData.DamageTypes GetDamage()
        {
            HitData.DamageTypes damage = m_shared.m_damages, per = m_shared.m_damagesPerLevel;
            per.Modify(Mathf.Max(0, m_quality - 1));
            damage.m_damage += per.m_damage; damage.m_blunt += per.m_blunt; damage.m_slash += per.m_slash;
            damage.m_pierce += per.m_pierce; damage.m_fire += per.m_fire; damage.m_frost += per.m_frost;
            damage.m_lightning += per.m_lightning; damage.m_poison += per.m_poison; damage.m_spirit += per.m_spirit;
            return damage;
        }

        // The description, then weight and, for weapons, damage and the attack's reload.
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool showDescription = true)
        {
            // Unlike the game's tooltip, this stub adds no durability, quality, armor or crafter
            // lines, and it ignores qualityLevel, crafting and worldLevel: damage comes from the
            // item's own m_quality.
            var text = new StringBuilder();
            if (showDescription) text.Append(item.m_shared.m_description);
            int stack = stackOverride >= 0 ? stackOverride : item.m_stack;
            text.AppendFormat("\n$item_weight: <color=orange>{0:0.0}</color>", item.m_shared.m_weight * stack);
            if (item.m_shared.m_maxStackSize > 1) text.AppendFormat("\n$item_stack: <color=orange>{0}/{1}</color>", stack, item.m_shared.m_maxStackSize);
            if (item.IsWeapon())
            {
                float damage = item.GetDamage().GetTotalDamage();
                if (damage > 0f) text.AppendFormat("\n$inventory_damage: <color=orange>{0:0}</color>", damage);
                if (item.m_shared.m_attack.m_requiresReload) text.AppendFormat("\n$item_reloadtime: <color=orange>{0:0.#}s</color>", item.m_shared.m_attack.m_reloadTime);
            }
            return text.ToString();
        }
    }

    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();

    public bool m_autoPickup = true;
    public ItemData m_itemData = new ItemData();

    private ZNetView m_nview;
    private Rigidbody m_body;

    // Each drop gets its own item data (sharing the prefab's SharedData) and knows its prefab.
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_itemData = m_itemData.Clone();
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null;
        if (m_itemData.m_dropPrefab == null) m_itemData.m_dropPrefab = prefab;
        if (prefab != null && prefab != gameObject) m_itemData.m_shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
        s_instances.Add(this);
    }

    private void OnDestroy() => s_instances.Remove(this);
}
