// Stand-in for the game's ZoneSystem: the world's global keys and water level.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Keeps the global keys lowercased in a set, so lookups ignore case.
/// </summary>
public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    public float m_waterLevel = 30f;
    private readonly HashSet<string> m_globalKeys = new HashSet<string>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool GetGlobalKey(string name) => !string.IsNullOrEmpty(name) && m_globalKeys.Contains(name.ToLowerInvariant());
    public void SetGlobalKey(string name) => m_globalKeys.Add(name.ToLowerInvariant());
}
