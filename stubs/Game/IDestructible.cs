// Stand-in for the game's IDestructible: anything a blow can damage.
public interface IDestructible
{
    void Damage(HitData hit);
}
