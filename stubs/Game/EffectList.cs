// Stand-in for the game's EffectList: the effect prefabs something makes at a place (a hit, a
// start, a tick); Create instantiates each enabled one and returns them.
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_attach;
        public bool m_inheritParentRotation;
        public bool m_randomRotation;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    // Attached effects follow baseParent as its children.
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID gamepadEffectsExclusiveToPlayer = default)
    {
        var made = new List<GameObject>();
        foreach (EffectData data in m_effectPrefabs)
        {
            if (data == null || !data.m_enabled || data.m_prefab == null) continue;
            if (variant >= 0 && data.m_variant >= 0 && data.m_variant != variant) continue;
            Quaternion rot = data.m_randomRotation ? Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f)
                : data.m_inheritParentRotation && baseParent != null ? baseParent.rotation : baseRot;
            GameObject go = UnityEngine.Object.Instantiate(data.m_prefab, basePos, rot);
            if (data.m_attach && baseParent != null) go.transform.SetParent(baseParent, true);
            if (scale != 1f) go.transform.localScale *= scale;
            made.Add(go);
        }
        return made.ToArray();
    }
}
