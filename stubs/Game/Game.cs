// Stand-in for the game's Game: the running game session; spawns the local player (the intro plays on a first spawn unless skipped).
using System.Runtime.CompilerServices;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;
    public static bool isModded;
    public static float m_durabilityRate = 1f;
    public bool m_firstSpawn = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public Player SpawnPlayer(Vector3 spawnPoint, string playerName, long playerID)
    {
        GameObject prefab = ZNetScene.instance.GetPrefab("Player");
        GameObject go = Object.Instantiate(prefab, spawnPoint, Quaternion.identity);
        Player player = go.GetComponent<Player>();
        player.SetPlayerID(playerID, playerName);
        if (go.GetComponent<PlayerController>() == null)
        {
            go.AddComponent<PlayerController>();
        }
        player.SetLocalPlayer();
        if (m_firstSpawn)
        {
            m_firstSpawn = false;
            if (!PlatformPrefs.GetBool("SkipIntroCinematic", false))
            {
                System.Console.WriteLine("[Intro] A valkyrie carries " + playerName + " to the sacrificial stones.");
            }
        }
        return player;
    }
}
