// Stand-in for the game's VisEquipment: the bones a humanoid's items attach to, in its hands and
// on its back.
using UnityEngine;

public class VisEquipment : MonoBehaviour
{
    public Transform m_leftHand;
    public Transform m_rightHand;
    public Transform m_backShield;
    public Transform m_backTool;
}
