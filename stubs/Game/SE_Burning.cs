// Stand-in for the game's SE_Burning: fire damage in ticks (DamageTicks).
public class SE_Burning : DamageTicks
{
    protected override void SetDamage(HitData hit, float damage) => hit.m_damage.m_fire = damage;
}
