// Stand-in for the game's SE_Poison: poison damage in ticks (DamageTicks).
public class SE_Poison : DamageTicks
{
    protected override void SetDamage(HitData hit, float damage) => hit.m_damage.m_poison = damage;
}
