// Stand-in for the game's CharacterDrop: a creature's drop table, rolled on death.
using System;
using System.Collections.Generic;
using UnityEngine;

public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_levelMultiplier = true;
        public bool m_levelMultiplierNotAmount;
    }

    public List<Drop> m_drops = new List<Drop>();

    private bool m_dropsEnabled = true;

    public void SetDropsEnabled(bool enabled) => m_dropsEnabled = enabled;

    internal void OnDeath()
    {
        if (!m_dropsEnabled) return;
        DropItems(GenerateDropList(), transform.position + Vector3.up * 0.75f, 0.5f);
    }

    // Each entry rolls its chance, then its amount; stars (2^(level-1)) raise the chance of level
    // multiplied entries and their amount, unless they raise the chance only.
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var result = new List<KeyValuePair<GameObject, int>>();
        Character character = GetComponent<Character>();
        int factor = character != null ? Mathf.Max(1, (int)Mathf.Pow(2f, character.GetLevel() - 1)) : 1;
        foreach (Drop drop in m_drops)
        {
            if (drop.m_prefab == null) continue;
            float chance = drop.m_levelMultiplier ? drop.m_chance * factor : drop.m_chance;
            if (UnityEngine.Random.value > chance) continue;
            int amount = UnityEngine.Random.Range(drop.m_amountMin, drop.m_amountMax + 1);
            if (drop.m_levelMultiplier && !drop.m_levelMultiplierNotAmount) amount *= factor;
            if (amount > 0) result.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
        }
        return result;
    }

    // One object per item, spread over the drop area.
    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea)
    {
        foreach (KeyValuePair<GameObject, int> drop in drops)
            for (int i = 0; i < drop.Value; i++)
            {
                Vector3 pos = centerPos + new Vector3(UnityEngine.Random.Range(-dropArea, dropArea), 0f, UnityEngine.Random.Range(-dropArea, dropArea));
                UnityEngine.Object.Instantiate(drop.Key, pos, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            }
    }
}
