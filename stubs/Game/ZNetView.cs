// Stand-in for the game's ZNetView: ties a GameObject to its ZDO. A view made by
// ZNetScene.CreateObject takes that ZDO; any other gets a new one for its prefab, owned here,
// unless ZDOMan is missing or m_forceDisableInit is set (as when building prefabs).
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;
    internal static ZDO m_initZDO;

    private ZDO m_zdo;

    private void Awake()
    {
        m_zdo = null;
        if (m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
        }
        else if (!m_forceDisableInit && ZDOMan.instance != null)
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.SetRotation(transform.rotation);
        }
        if (m_zdo != null) ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null) ZNetScene.instance?.RemoveInstance(m_zdo, this);
    }

    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();

    // Removes the object and, when owned here, its ZDO from the world.
    public void Destroy()
    {
        if (IsOwner()) ZDOMan.instance?.DestroyZDO(m_zdo);
        Object.Destroy(gameObject);
    }
}
