// Stand-in for the game's IDestructible: something a hit can damage.
public interface IDestructible
{
    void Damage(HitData hit);
}
