// Stand-in for the game's MonsterAI: the object a creature (a tame) follows.
using UnityEngine;

public class MonsterAI : BaseAI
{
    private GameObject m_follow;

    public GameObject GetFollowTarget() => m_follow;
    public void SetFollowTarget(GameObject go) => m_follow = go;
}
