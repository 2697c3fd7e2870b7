// Stand-in for the game's world start and exit: builds a solo/host, server or client world (network, terrain, content, weather, UI, the local player with its saved character data, none on a dedicated server) and seeds the ground round the spawn (a saved world gets its objects back instead); on exit the character (player id, inventory, known recipes and materials, custom data) and the world are saved.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

public static class GameWorld
{
    public const string LocalPlayerName = "Viking";
    private const double StartTime = 1800.0 * 0.3;
    private static readonly (string Prefab, int Count, float MinDistance, float MaxDistance)[] Seeds =
    {
        ("Beech1", 8, 22f, 50f),
        ("Birch1", 2, 25f, 50f),
        ("Oak1", 1, 30f, 50f),
        ("FirTree", 2, 30f, 55f),
        ("Pinetree_01", 2, 30f, 55f),
        ("Rock_3", 3, 22f, 45f),
        ("rock4_coast", 1, 25f, 45f),
        ("RaspberryBush", 4, 21f, 40f),
        ("Pickable_Branch", 3, 21f, 35f),
        ("Pickable_Stone", 3, 21f, 35f),
        ("Pickable_Mushroom", 2, 25f, 45f),
        ("Boar", 2, 30f, 60f),
        ("Deer", 2, 35f, 60f),
    };

    private static int s_joined;

    /// <summary>Starts the world as a solo/host game, a server that takes joins at a port, or a client of the server at a port; the local player (none on a dedicated server) stands at the sacrificial stones in the centre.</summary>
    public static void Start(string worldName, int port = 0, int join = 0, bool dedicated = false)
    {
        Terminal.m_cheat = false;
        s_joined = 0;
        World world = new World(worldName);
        long session = new System.Random().Next(1000000, 10000000);
        new ZDOMan(session);
        ZNet znet = new GameObject("_ZNet").AddComponent<ZNet>();
        znet.m_world = world;
        znet.m_isDedicated = dedicated;
        znet.SetNetTime(StartTime);
        new ZRoutedRpc(session);
        if (join > 0)
        {
            znet.Connect(join, LocalPlayerName);
        }
        else if (port > 0)
        {
            znet.Listen(port);
        }
        new WorldGenerator(world);
        new GameObject("_Terrain").AddComponent<Heightmap>();
        Engine.GroundHeight = (x, z) => ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z)) : 0f;
        new GameObject("_ZoneSystem").AddComponent<ZoneSystem>();
        new GameObject("_ObjectDB").AddComponent<ObjectDB>();
        new GameObject("_ZNetScene").AddComponent<ZNetScene>();
        // Mods add their prefabs and items once the game's exist, before the world and the character load.
        Jotunn.Managers.PrefabManager.InvokeOnVanillaPrefabsAvailable();
        int restored = znet.LoadWorld();
        new GameObject("_EnvMan").AddComponent<EnvMan>();
        Game game = new GameObject("_Game").AddComponent<Game>();
        GameObject gui = new GameObject("_GameGUI");
        gui.AddComponent<Console>();
        gui.AddComponent<Chat>();
        gui.AddComponent<MessageHud>();
        gui.AddComponent<Hud>();
        gui.AddComponent<Minimap>();
        gui.AddComponent<Menu>();
        gui.AddComponent<InventoryGui>();
        gui.AddComponent<TextInput>();
        GameObject camera = new GameObject("_GameCamera");
        camera.tag = "MainCamera";
        camera.AddComponent<Camera>();
        camera.AddComponent<GameCamera>();

        Vector3 spawn = Ground(0f, 0f);
        Player player = dedicated ? null : game.SpawnPlayer(spawn, LocalPlayerName, CharacterID(LocalPlayerName));
        if (player != null)
        {
            LoadCharacter(player);
        }
        System.Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "[World] {0} (seed {1}): {2} at the sacrificial stones ({3:0}, {4:0}, {5:0}); a pond lies at ({6:0}, {7:0}); day length {8} s.",
            worldName, world.m_seed, player != null ? player.GetPlayerName() + " is" : "nobody (dedicated server) is", spawn.x, spawn.y, spawn.z, WorldGenerator.instance.Pond.x, WorldGenerator.instance.Pond.y, EnvMan.instance.m_dayLengthSec));
        List<string> landmarks = new List<string>();
        foreach (LocationInstance location in ZoneSystem.instance.m_locationInstances.Values)
        {
            landmarks.Add(string.Format(CultureInfo.InvariantCulture, "{0} ({1:0}, {2:0})", location.m_location.m_prefabName, location.m_position.x, location.m_position.z));
        }
        System.Console.WriteLine("[World] Landmarks: " + string.Join(", ", landmarks));
        if (restored < 0)
        {
            SeedAround(spawn, world.m_seed);
        }
        else
        {
            System.Console.WriteLine("[World] " + restored + " objects kept from the last visit.");
        }
    }

    /// <summary>Another player joins this host and stands at x, z.</summary>
    public static void AddPlayer(string name, float x, float z)
    {
        if (ZNet.instance == null)
        {
            return;
        }
        long uid = ZDOMan.GetSessionID() + ++s_joined;
        ZNetPeer peer = new ZNetPeer(new ZSocket(uid.ToString(CultureInfo.InvariantCulture)), uid, name);
        AddBody(peer, (uint)name.GetStableHashCode(), name, Ground(x, z));
        ZNet.instance.AddPeer(peer);
        if (MessageHud.instance != null)
        {
            MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, name + " has joined");
        }
    }

    /// <summary>The body of another game's player here: a Player with that id and name; the peer it came with (if any) owns it and has it as its character.</summary>
    internal static Player AddBody(ZNetPeer peer, long playerID, string name, Vector3 position)
    {
        GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), position, Quaternion.identity);
        Player player = go.GetComponent<Player>();
        player.SetPlayerID(playerID, name);
        ZNetView view = go.GetComponent<ZNetView>();
        if (peer != null && view != null && view.IsValid())
        {
            peer.m_characterID = view.GetZDO().m_uid;
            view.GetZDO().SetOwner(peer.m_uid);
        }
        return player;
    }

    /// <summary>Leaves the world as the game does: the world is saved, then every object goes.</summary>
    public static void Quit()
    {
        SaveCharacter(Player.m_localPlayer);
        if (ZNet.instance != null)
        {
            ZNet.instance.Save(true);
            Object.DestroyImmediate(ZNet.instance.gameObject);
        }
        Engine.Quit();
        ZDOMan.instance = null;
        ZRoutedRpc.instance = null;
        WorldGenerator.instance = null;
    }

    private static string CharacterFile(string name) => Path.Combine(Directory.GetCurrentDirectory(), "characters_local", name + ".fch");

    /// <summary>The character's player id: made when the character is first created, then kept in its file.</summary>
    private static long CharacterID(string name)
    {
        string line = File.Exists(CharacterFile(name)) ? System.Array.Find(File.ReadAllLines(CharacterFile(name)), l => l.StartsWith("id\t")) : null;
        return line != null ? long.Parse(line.Substring(3), CultureInfo.InvariantCulture) : new System.Random().NextInt64(1L, long.MaxValue);
    }

    /// <summary>
    /// Saves the character as plain text, one tab-separated line per field with recipe, material
    /// and custom-data names URL-escaped, in characters_local under the working directory, whereas
    /// the game writes its character profile as a binary .fch file.
    /// </summary>
    private static void SaveCharacter(Player player)
    {
        if (player == null)
        {
            return;
        }
        List<string> lines = new List<string> { "id\t" + player.GetPlayerID().ToString(CultureInfo.InvariantCulture), "inventory\t" + player.GetInventory().Save() };
        foreach ((string kind, HashSet<string> names) in new[] { ("recipe", player.m_knownRecipes), ("material", player.m_knownMaterial) })
        {
            foreach (string name in names)
            {
                lines.Add(kind + "\t" + System.Uri.EscapeDataString(name));
            }
        }
        foreach (KeyValuePair<string, string> entry in player.m_customData)
        {
            lines.Add("data\t" + System.Uri.EscapeDataString(entry.Key) + "\t" + System.Uri.EscapeDataString(entry.Value ?? ""));
        }
        Directory.CreateDirectory(Path.GetDirectoryName(CharacterFile(player.GetPlayerName())));
        File.WriteAllLines(CharacterFile(player.GetPlayerName()), lines);
    }

    private static void LoadCharacter(Player player)
    {
        if (!File.Exists(CharacterFile(player.GetPlayerName())))
        {
            return;
        }
        foreach (string line in File.ReadAllLines(CharacterFile(player.GetPlayerName())))
        {
            string[] parts = line.Split('\t');
            switch (parts[0])
            {
                case "inventory":
                    player.GetInventory().Load(parts[1]);
                    break;
                case "recipe":
                case "material":
                    (parts[0] == "recipe" ? player.m_knownRecipes : player.m_knownMaterial).Add(System.Uri.UnescapeDataString(parts[1]));
                    break;
                case "data":
                    player.m_customData[System.Uri.UnescapeDataString(parts[1])] = System.Uri.UnescapeDataString(parts[2]);
                    break;
            }
        }
    }

    private static Vector3 Ground(float x, float z) => new Vector3(x, ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z)), z);

    /// <summary>
    /// The game fills each zone with vegetation and creatures from its biome tables as zones load;
    /// this stub instead places only the fixed Seeds list round the spawn, giving each kind at most
    /// 50 tries and skipping any spot below water level + 0.5 or within 3 m of one already placed,
    /// so a kind can end up with fewer than its count.
    /// </summary>
    private static void SeedAround(Vector3 spawn, int seed)
    {
        System.Random rng = new System.Random(seed);
        List<Vector3> taken = new List<Vector3>();
        foreach (var kind in Seeds)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(kind.Prefab);
            if (prefab == null)
            {
                continue;
            }
            List<string> placed = new List<string>();
            for (int tries = 0; tries < 50 && placed.Count < kind.Count; tries++)
            {
                float angle = (float)(rng.NextDouble() * Mathf.PI * 2.0);
                float distance = kind.MinDistance + (float)rng.NextDouble() * (kind.MaxDistance - kind.MinDistance);
                Vector3 p = Ground(spawn.x + Mathf.Cos(angle) * distance, spawn.z + Mathf.Sin(angle) * distance);
                if (p.y < ZoneSystem.instance.m_waterLevel + 0.5f || taken.Exists(q => Utils.DistanceXZ(p, q) < 3f))
                {
                    continue;
                }
                taken.Add(p);
                Object.Instantiate(prefab, p, Quaternion.Euler(0f, (float)(rng.NextDouble() * 360.0), 0f));
                placed.Add(string.Format(CultureInfo.InvariantCulture, "({0:0}, {1:0})", p.x, p.z));
            }
            System.Console.WriteLine("[World] " + kind.Prefab + ": " + string.Join(" ", placed));
        }
    }
}
