// Stand-in for the game's Game: the running game session; spawns the local player (the intro plays on a first spawn unless skipped) and skips the night once every player sleeps.
using System.Collections.Generic;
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

    private float _sleepTime;
    private float _wakeAt = -1f;

    private void Update()
    {
        List<Player> players = Player.GetAllPlayers();
        if (_wakeAt >= 0f && Time.time >= _wakeAt)
        {
            _wakeAt = -1f;
            players.FindAll(p => p.InBed()).ForEach(p => p.AttachStop());
        }
        bool allAsleep = players.Count > 0 && players.TrueForAll(p => p.InBed());
        _sleepTime = allAsleep && EnvMan.IsNight() && _wakeAt < 0f ? _sleepTime + Time.deltaTime : 0f;
        if (_sleepTime < 3f || ZNet.instance == null || EnvMan.instance == null)
        {
            return;
        }
        double day = EnvMan.instance.m_dayLengthSec;
        double now = ZNet.instance.GetTimeSeconds();
        double morning = (System.Math.Floor(now / day) + (now % day > day * 0.5 ? 1 : 0)) * day + day * 0.26;
        ZNet.instance.SetNetTime(morning);
        _sleepTime = 0f;
        _wakeAt = Time.time + 1f;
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
                // Here the intro is only a console line, while the game plays its valkyrie flight
                // cinematic.
                System.Console.WriteLine("[Intro] A valkyrie carries " + playerName + " to the sacrificial stones.");
            }
        }
        return player;
    }
}
