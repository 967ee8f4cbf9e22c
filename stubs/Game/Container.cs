// Stand-in for the game's Container: a chest (its ZDO is on the ZNetView beside it).
using UnityEngine;

public class Container : MonoBehaviour
{
    public string m_name = "Chest";
}
