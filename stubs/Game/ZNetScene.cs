// Stand-in for the game's ZNetScene: the networked prefabs by name hash and the loaded object of
// each ZDO.
using System.Collections.Generic;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(int hash)
    {
        foreach (GameObject prefab in m_prefabs)
            if (prefab != null && prefab.name.GetStableHashCode() == hash) return prefab;
        return null;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public bool IsPrefab(GameObject go) => go != null && m_prefabs.Contains(go);

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;

    internal void RemoveInstance(ZDO zdo, ZNetView view)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView known) && ReferenceEquals(known, view)) m_instances.Remove(zdo);
    }

    public ZNetView FindInstance(ZDO zdo) =>
        zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view != null ? view : null;

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(id);
        ZNetView view = FindInstance(zdo);
        return view != null ? view.gameObject : null;
    }

    // The live objects of this scene, for counting (prefabs themselves excluded).
    public IEnumerable<ZNetView> GetInstances()
    {
        foreach (ZNetView view in m_instances.Values)
            if (view != null && !IsPrefab(view.gameObject)) yield return view;
    }

    // Loads the object of a ZDO: the prefab it names, placed where the ZDO is, bound to it.
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        ZNetView.m_initZDO = zdo;
        GameObject go;
        try { go = Object.Instantiate(prefab); }
        finally { ZNetView.m_initZDO = null; }
        go.transform.position = zdo.GetPosition();
        go.transform.rotation = zdo.GetRotation();
        return go;
    }
}
