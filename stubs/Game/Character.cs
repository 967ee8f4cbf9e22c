// Stand-in for the game's Character: a living body with health, level, faction, status effects
// and hit effects; all live characters are listed.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour, IDestructible
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public bool m_boss;
    public string m_defeatSetGlobalKey = "";
    public float m_health = 10f;
    public int m_level = 1;
    public GameObject m_visual;
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_critHitEffects = new EffectList();
    public EffectList m_backstabHitEffects = new EffectList();
    public EffectList m_deathEffects = new EffectList();

    protected ZNetView m_nview;
    protected BaseAI m_baseAI;
    protected SEMan m_seman;
    protected Vector3 m_lookDir = Vector3.forward;
    protected bool m_tamed;
    protected bool m_dead;
    protected float m_currentHealth = -1f;
    protected bool m_attack, m_attackHold, m_secondaryAttack, m_blocking, m_crouchToggled;
    protected bool m_secondaryAttackHold;

    public static List<Character> GetAllCharacters() => s_characters;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_baseAI = GetComponent<BaseAI>();
        m_seman = new SEMan(this, m_nview);
        m_lookDir = transform.forward;
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    protected virtual void Update()
    {
        if (!m_dead) m_seman.Update(Time.deltaTime);
    }

    public virtual bool IsPlayer() => false;
    public bool IsBoss() => m_boss;
    public bool IsDead() => m_dead;
    public Faction GetFaction() => m_faction;
    public string GetHoverName() => m_name;
    public BaseAI GetBaseAI() => m_baseAI;
    public SEMan GetSEMan() => m_seman;
    public virtual Skills GetSkills() => null;
    public GameObject GetVisual() => m_visual;
    public Vector3 GetLookDir() => m_lookDir;
    public void SetLookDir(Vector3 dir) => m_lookDir = dir.normalized;
    public virtual bool IsBlocking() => m_blocking;
    public bool IsCrouching() => m_crouchToggled;
    public virtual bool IsPVPEnabled() => false;

    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;

    public int GetLevel() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_level, m_level) : m_level;

    public void SetLevel(int level)
    {
        m_level = Mathf.Max(1, level);
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_level, m_level, false);
    }

    public virtual bool IsTamed() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetBool(ZDOVars.s_tamed, m_tamed) : m_tamed;

    public void SetTamed(bool tamed)
    {
        m_tamed = tamed;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_tamed, tamed);
    }

    public float GetMaxHealth() => m_health * (IsPlayer() ? 1 : GetLevel());

    public float GetHealth()
    {
        if (m_nview != null && m_nview.IsValid()) return m_nview.GetZDO().GetFloat(ZDOVars.s_health, GetMaxHealth());
        return m_currentHealth < 0f ? GetMaxHealth() : m_currentHealth;
    }

    public void SetHealth(float health)
    {
        m_currentHealth = health;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_health, health);
    }

    public Vector3 GetCenterPoint()
    {
        Collider collider = GetComponentInChildren<Collider>();
        return collider != null ? collider.transform.position + collider.center : transform.position + Vector3.up;
    }

    // The hit lands at once: status effects hear of it, the hit effects appear on the body, the
    // health drops and at zero the character dies.
    public void Damage(HitData hit)
    {
        // The hit is applied directly on this side, with no resistance, blocking or backstab
        // handling. The game's Character sends damage to the owning peer and applies those rules
        // there first.
        if (m_dead || hit == null) return;
        Character attacker = hit.GetAttacker();
        m_seman.OnDamaged(hit, attacker);
        float damage = hit.GetTotalDamage();
        if (damage <= 0f) return;
        m_hitEffects.Create(hit.m_point, Quaternion.identity, transform);
        float health = GetHealth() - damage;
        SetHealth(health);
        if (health <= 0f) OnDeath();
    }

    // Death: the death effects (a ragdoll among them takes the loot list), then the drops of a
    // body without ragdoll, then the body goes.
    protected virtual void OnDeath()
    {
        m_dead = true;
        CharacterDrop drop = GetComponent<CharacterDrop>();
        foreach (GameObject go in m_deathEffects.Create(transform.position, transform.rotation))
        {
            Ragdoll ragdoll = go.GetComponent<Ragdoll>();
            if (ragdoll != null) ragdoll.Setup(Vector3.zero, 0f, 0f, 0f, drop);
        }
        if (drop != null) drop.OnDeath();
        if (m_nview != null && m_nview.IsValid()) m_nview.Destroy();
        else Destroy(gameObject);
    }

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }

    public virtual void ShowPickupMessage(ItemDrop.ItemData item, int amount)
    {
        Message(MessageHud.MessageType.TopLeft, "$msg_added " + item.m_shared.m_name, amount, item.GetIcon());
    }
}
