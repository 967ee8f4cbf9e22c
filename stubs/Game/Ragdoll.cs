// Stand-in for the game's Ragdoll: a dead creature's body. It keeps the creature's drops in its
// ZDO and, after m_ttl, spawns them where the body lies and goes.
using System.Collections.Generic;
using UnityEngine;

public class Ragdoll : MonoBehaviour
{
    public float m_ttl = 8f;
    public GameObject m_lootSpawnJoint;
    public EffectList m_removeEffect = new EffectList();

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        InvokeRepeating("DestroyNow", m_ttl, 1f);
    }

    public void Setup(Vector3 velocity, float hue, float saturation, float value, CharacterDrop characterDrop)
    {
        foreach (Rigidbody body in GetComponentsInChildren<Rigidbody>()) body.linearVelocity = velocity;
        if (characterDrop == null || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        characterDrop.SetDropsEnabled(false);
        SaveLootList(characterDrop);
    }

    // The drops go into the ZDO: their count, then each prefab's name hash and amount.
    private void SaveLootList(CharacterDrop characterDrop)
    {
        List<KeyValuePair<GameObject, int>> drops = characterDrop.GenerateDropList();
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_drops, drops.Count, false);
        for (int i = 0; i < drops.Count; i++)
        {
            zdo.Set("drop_hash" + i, drops[i].Key.name.GetStableHashCode());
            zdo.Set("drop_amount" + i, drops[i].Value);
        }
    }

    public Vector3 GetAverageBodyPosition()
    {
        Rigidbody[] bodies = GetComponentsInChildren<Rigidbody>();
        if (bodies.Length == 0) return transform.position;
        Vector3 sum = Vector3.zero;
        foreach (Rigidbody body in bodies) sum += body.position;
        return sum / bodies.Length;
    }

    private void DestroyNow()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        Vector3 pos = GetAverageBodyPosition();
        m_removeEffect.Create(pos, Quaternion.identity);
        SpawnLoot(pos);
        m_nview.Destroy();
    }

    // The saved drops are made around the body: each item prefab is instantiated.
    private void SpawnLoot(Vector3 center)
    {
        ZDO zdo = m_nview.GetZDO();
        int count = zdo.GetInt(ZDOVars.s_drops, 0);
        if (count <= 0) return;
        var drops = new List<KeyValuePair<GameObject, int>>();
        for (int i = 0; i < count; i++)
        {
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(zdo.GetInt("drop_hash" + i, 0)) : null;
            if (prefab != null) drops.Add(new KeyValuePair<GameObject, int>(prefab, zdo.GetInt("drop_amount" + i, 0)));
        }
        CharacterDrop.DropItems(drops, center + Vector3.up * 0.75f, 0.5f);
    }
}
