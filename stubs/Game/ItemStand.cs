// Stand-in for the game's ItemStand: a stand (a boss stone) holding an item; a boss stone with
// its trophy grants its forsaken power after a short delay.
using System.Collections.Generic;
using UnityEngine;

public class ItemStand : MonoBehaviour
{
    public List<ItemDrop> m_supportedItems = new List<ItemDrop>();
    public StatusEffect m_guardianPower;
    public float m_powerActivationDelay = 2f;
    public EffectList m_activatePowerEffects = new EffectList();

    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponentInParent<ZNetView>();

    // The hung item is kept in the stand's ZDO as its prefab name ("": nothing hangs).
    public bool HaveAttachment() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetString(ZDOVars.s_item) != "";

    public void SetAttachment(string itemName)
    {
        if (m_nview != null && m_nview.IsValid())
            m_nview.GetZDO().Set(ZDOVars.s_item, itemName ?? "");
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_guardianPower == null || !HaveAttachment() || !(user is Player player) || player != Player.m_localPlayer) return false;
        m_activatePowerEffects.Create(transform.position, transform.rotation);
        Invoke("DelayedPowerActivation", m_powerActivationDelay);
        return true;
    }

    private void DelayedPowerActivation()
    {
        Player player = Player.m_localPlayer;
        if (player == null || m_guardianPower == null) return;
        player.AddUniqueKey(m_guardianPower.name);
        player.SetGuardianPower(m_guardianPower.name);
        Game.instance?.IncrementPlayerStat(PlayerStatType.SetGuardianPower);
    }
}
