// Stand-in for the game's MineRock and MineRock5: rock and ore deposits that pickaxe blows break into their drops (their shared part is Rock).
public class MineRock : Rock
{
}

public class MineRock5 : Rock
{
}

public abstract class Rock : Breakable
{
    public DropTable m_dropItems = new DropTable();

    protected Rock()
    {
        m_name = "Rock";
        m_health = 100f;
    }

    public override void Damage(HitData hit)
    {
        if (Wears(hit, hit == null ? 0f : hit.m_damage.m_pickaxe))
        {
            m_dropItems.DropAt(transform.position);
            ZNetScene.instance.Destroy(gameObject);
        }
    }
}
