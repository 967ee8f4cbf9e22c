// Stand-in for the game's Player: the local player, auto-pickup, weapon loading, teleporting,
// the attack input, trophies, unique keys and the forsaken (guardian) power.
using System.Collections.Generic;
using UnityEngine;

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public float m_autoPickupRange = 2f;
    public EffectList m_spawnEffects = new EffectList();
    public bool m_pvp;

    private Skills m_skills;
    private ItemDrop.ItemData m_weaponLoaded;
    private ItemDrop.ItemData m_weaponLoading;
    private float m_loadingTime;
    private bool m_teleporting;
    private float m_teleportTimer;
    private Vector3 m_teleportTargetPos;
    private Quaternion m_teleportTargetRot;
    private bool m_distantTeleport;
    private string m_guardianPower = "";
    private StatusEffect m_guardianSE;
    private float m_guardianPowerCooldown;
    private readonly HashSet<string> m_uniques = new HashSet<string>();
    private readonly HashSet<string> m_trophies = new HashSet<string>();

    protected override void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
        m_skills = GetComponent<Skills>();
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public void SetLocalPlayer() => m_localPlayer = this;
    public override bool IsPlayer() => true;
    public override bool IsPVPEnabled() => m_pvp;
    public override Skills GetSkills() => m_skills;

    public Heightmap.Biome GetCurrentBiome() => Heightmap.FindBiome(transform.position);

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    public void OnSpawned()
    {
        m_spawnEffects.Create(transform.position, Quaternion.identity);
    }

    // What the input gives this frame; a press lasts one update, a hold as long as it is given.
    public void SetControls(bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold)
    {
        m_attack = attack;
        m_attackHold = attackHold;
        m_secondaryAttack = secondaryAttack;
        m_secondaryAttackHold = secondaryAttackHold;
        m_blocking = block || blockHold;
    }

    protected override void Update()
    {
        base.Update();
        if (this != m_localPlayer || m_dead) return;
        float dt = Time.deltaTime;
        if (m_guardianPowerCooldown > 0f) m_guardianPowerCooldown = Mathf.Max(0f, m_guardianPowerCooldown - dt);
        UpdateTeleport(dt);
        PlayerAttackInput(dt);
        AutoPickup(dt);
        UpdateWeaponLoading(GetCurrentWeapon(), dt);
    }

    private void PlayerAttackInput(float dt)
    {
        if (!InAttack() && !IsTeleporting())
        {
            if (m_attack || m_attackHold) StartAttack(null, false);
            else if (m_secondaryAttack || m_secondaryAttackHold) StartAttack(null, true);
        }
        m_attack = false;
        m_secondaryAttack = false;
    }

    // Items that may be picked up automatically come into the inventory within the range.
    private void AutoPickup(float dt)
    {
        // In this stub, an item in range is picked up at once; the game's Player first pulls such
        // items toward itself and picks them up only when they are close.
        foreach (ItemDrop item in new List<ItemDrop>(ItemDrop.s_instances))
        {
            if (item == null || !item.m_autoPickup || !item.gameObject.activeInHierarchy) continue;
            if ((ZNetScene.instance != null && ZNetScene.instance.IsPrefab(item.gameObject))
                || (ObjectDB.instance != null && ObjectDB.instance.m_items.Contains(item.gameObject))) continue;
            if (Vector3.Distance(item.transform.position, transform.position + Vector3.up) > m_autoPickupRange) continue;
            Pickup(item.gameObject);
        }
    }

    protected override void OnPickedUp(ItemDrop.ItemData item)
    {
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy && item.m_dropPrefab != null)
            m_trophies.Add(item.m_dropPrefab.name);
    }

    public List<string> GetTrophies() => new List<string>(m_trophies);
    public bool HaveUniqueKey(string name) => m_uniques.Contains(name);
    public void AddUniqueKey(string name) => m_uniques.Add(name);

    // ---- Weapons that need loading ----

    // A weapon that needs reloading loads after its reload time.
    private void UpdateWeaponLoading(ItemDrop.ItemData weapon, float dt)
    {
        if (weapon == null || !weapon.m_shared.m_attack.m_requiresReload || m_weaponLoaded == weapon || InAttack()) return;
        if (m_weaponLoading != weapon)
        {
            m_weaponLoading = weapon;
            m_loadingTime = 0f;
        }
        m_loadingTime += dt;
        if (m_loadingTime >= weapon.m_shared.m_attack.m_reloadTime) SetWeaponLoaded(weapon);
    }

    private void SetWeaponLoaded(ItemDrop.ItemData weapon)
    {
        m_weaponLoaded = weapon;
        m_weaponLoading = null;
        m_loadingTime = 0f;
    }

    public override bool IsWeaponLoaded() => m_weaponLoaded != null && m_weaponLoaded == GetCurrentWeapon();
    public override void ResetLoadedWeapon() => SetWeaponLoaded(null);

    protected override void OnUnequipped(ItemDrop.ItemData item)
    {
        if (item == m_weaponLoaded || item == m_weaponLoading) ResetLoadedWeapon();
    }

    // ---- Teleporting ----

    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting() || m_dead) return false;
        m_teleporting = true;
        m_teleportTimer = 0f;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        m_distantTeleport = distantTeleport;
        return true;
    }

    public bool IsTeleporting() => m_teleporting;

    // The player is moved after a short fade (longer when far) and the teleport ends on arrival.
    public void UpdateTeleport(float dt)
    {
        if (!m_teleporting) return;
        m_teleportTimer += dt;
        if (m_teleportTimer < (m_distantTeleport ? 2f : 1f)) return;
        transform.position = m_teleportTargetPos;
        transform.rotation = m_teleportTargetRot;
        Rigidbody body = GetComponent<Rigidbody>();
        if (body != null)
        {
            body.position = m_teleportTargetPos;
            body.linearVelocity = Vector3.zero;
        }
        m_teleporting = false;
    }

    // ---- Forsaken power ----

    public string GetGuardianPowerName() => m_guardianPower;

    public void SetGuardianPower(string name)
    {
        m_guardianPower = name ?? "";
        m_guardianSE = ObjectDB.instance != null && m_guardianPower.Length > 0
            ? ObjectDB.instance.GetStatusEffect(m_guardianPower.GetStableHashCode()) : null;
    }

    public void GetGuardianPowerHUD(out StatusEffect se, out float cooldown)
    {
        se = m_guardianSE;
        cooldown = m_guardianPowerCooldown;
    }

    public bool StartGuardianPower()
    {
        if (m_guardianSE == null) return false;
        if (m_guardianPowerCooldown > 0f)
        {
            Message(MessageHud.MessageType.Center, "$hud_powernotready");
            return false;
        }
        return ActivateGuardianPower();
    }

    /// <summary>
    /// In this stub, the effect goes only to this player; the game's Player also gives the forsaken
    /// power to players around it.
    /// </summary>
    public bool ActivateGuardianPower()
    {
        if (m_guardianSE == null || m_guardianPowerCooldown > 0f) return false;
        m_seman.AddStatusEffect(m_guardianSE.NameHash(), true);
        m_guardianPowerCooldown = m_guardianSE.m_cooldown;
        return true;
    }
}
