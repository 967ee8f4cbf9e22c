// Stand-in for the game's WearNTear: a building piece that takes damage and breaks at zero health.
using UnityEngine;

public class WearNTear : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    public EffectList m_destroyedEffect = new EffectList();

    private float m_currentHealth = -1f;

    public float GetHealth() => m_currentHealth < 0f ? m_health : m_currentHealth;

    public void Damage(HitData hit)
    {
        m_currentHealth = GetHealth() - hit.GetTotalDamage();
        if (m_currentHealth > 0f) return;
        m_destroyedEffect.Create(transform.position, transform.rotation);
        ZNetView view = GetComponent<ZNetView>();
        if (view != null && view.IsValid()) view.Destroy();
        else Destroy(gameObject);
    }
}
