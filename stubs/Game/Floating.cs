// Stand-in for the game's Floating: keeps a body afloat at the water level (plus an offset).
using UnityEngine;

public class Floating : MonoBehaviour, IWaterInteractable
{
    public float m_waterLevelOffset;
    public float m_forceDistance = 1f;
    public float m_force = 0.5f;
    public float m_balanceForceFraction = 0.02f;
    public float m_damping = 0.05f;
    public EffectList m_impactEffects = new EffectList();

    private Rigidbody m_body;

    private void Awake() => m_body = GetComponent<Rigidbody>();

    public float GetFloatDepth() =>
        ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel + m_waterLevelOffset - transform.position.y : 0f;

    public bool IsInWater() => GetFloatDepth() > 0f;

    // Under water the body is pushed up, in proportion to its depth, and damped.
    private void Update()
    {
        if (m_body == null || !IsInWater()) return;
        float push = Mathf.Clamp01(GetFloatDepth() / m_forceDistance) * m_force;
        m_body.linearVelocity = m_body.linearVelocity * (1f - m_damping) + Vector3.up * (push / Mathf.Max(Time.deltaTime, 0.0001f) * Time.deltaTime);
    }
}
