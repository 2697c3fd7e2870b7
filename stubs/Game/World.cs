// Stand-in for the game's World: the world being played, its name and the seed its ground is made from.
public class World
{
    public string m_name;
    public int m_seed;

    public World(string name)
    {
        m_name = name;
        m_seed = name.GetStableHashCode();
    }
}
