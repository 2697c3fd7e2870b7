// Stand-in for the game's BaseAI: a creature's mind, ticked every frame (UpdateAI), steering its character over the ground.
using UnityEngine;

public partial class BaseAI : MonoBehaviour
{
    public float m_viewRange = 30f;
    public float m_viewAngle = 90f;
    public float m_hearRange = 10f;
    public Pathfinding.AgentType m_pathAgentType = Pathfinding.AgentType.Humanoid;
    public float m_randomMoveRange = 5f;
    public float m_randomMoveInterval = 5f;
    public bool m_avoidFire;
    public bool m_afraidOfFire;
    public bool m_avoidWater = true;
    public bool m_aggravatable;
    public bool m_passiveAggresive;
    public float m_fleeRange = 25f;
    public string m_spawnMessage = "";
    public string m_deathMessage = "";
    public string m_alertedMessage = "";
    public EffectList m_alertedEffects = new EffectList();
    public EffectList m_idleSound = new EffectList();
    protected ZNetView m_nview;
    protected Character m_character;
    protected ZSyncAnimation m_animator;
    protected Vector3 m_spawnPoint;
    private Vector3 _randomTarget;
    private float _nextRandomMove;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_animator = GetComponent<ZSyncAnimation>();
        _nextRandomMove = 0f;
    }

    protected virtual void Start()
    {
        m_spawnPoint = transform.position;
        if (m_nview != null && m_nview.IsValid())
        {
            m_spawnPoint = m_nview.GetZDO().GetVec3("spawnpoint", m_spawnPoint);
            m_nview.GetZDO().Set("spawnpoint", m_spawnPoint);
        }
    }

    protected virtual void Update()
    {
        UpdateAI(Time.deltaTime);
    }

    public virtual bool UpdateAI(float dt)
    {
        return m_nview != null && m_nview.IsValid() && m_nview.IsOwner() && m_character != null && !m_character.IsDead();
    }

    protected internal virtual void OnDamaged(float damage, Character attacker)
    {
    }

    /// <summary>
    /// The game also weighs taming and player PvP when deciding who is an enemy; this stub decides
    /// by faction alone.
    /// </summary>
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b)
        {
            return false;
        }
        Character.Faction fa = a.GetFaction();
        Character.Faction fb = b.GetFaction();
        if (fa == fb || fa == Character.Faction.AnimalsVeg || fb == Character.Faction.AnimalsVeg
            || fa == Character.Faction.Dverger || fb == Character.Faction.Dverger)
        {
            return false;
        }
        bool aFriend = fa == Character.Faction.Players || fa == Character.Faction.PlayerSpawned;
        bool bFriend = fb == Character.Faction.Players || fb == Character.Faction.PlayerSpawned;
        return !(aFriend && bFriend);
    }

    protected Character FindEnemy()
    {
        Character best = null;
        float bestDistance = float.MaxValue;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || c.IsDead() || !IsEnemy(m_character, c))
            {
                continue;
            }
            Vector3 offset = c.transform.position - transform.position;
            float d = offset.magnitude;
            // The game also needs a clear line of sight to spot a target; this stub checks only
            // distance and view angle, so walls do not hide anyone.
            bool seen = d <= m_viewRange && Vector3.Angle(transform.forward, offset) <= m_viewAngle / 2f;
            if ((seen || d <= m_hearRange) && d < bestDistance)
            {
                bestDistance = d;
                best = c;
            }
        }
        return best;
    }

    /// <summary>
    /// The game follows a navmesh path around obstacles here; this stub steers in a straight line
    /// toward the point.
    /// </summary>
    protected bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        Vector3 dir = point - transform.position;
        dir.y = 0f;
        if (dir.magnitude <= dist)
        {
            StopMoving();
            return true;
        }
        MoveTowards(dir, run);
        m_character.LimitMove(dir.magnitude - dist * 0.5f);
        return false;
    }

    protected void MoveTowards(Vector3 dir, bool run)
    {
        dir.y = 0f;
        if (dir.sqrMagnitude < 0.0001f)
        {
            StopMoving();
            return;
        }
        transform.rotation = Quaternion.LookRotation(dir);
        m_character.SetRun(run);
        m_character.SetMoveDir(dir);
    }

    protected void StopMoving()
    {
        if (m_character != null)
        {
            m_character.SetMoveDir(Vector3.zero);
        }
    }

    protected void LookAt(Vector3 point)
    {
        Vector3 dir = point - transform.position;
        dir.y = 0f;
        if (dir.sqrMagnitude > 0.0001f)
        {
            transform.rotation = Quaternion.LookRotation(dir);
        }
    }

    protected bool Flee(float dt, Vector3 from)
    {
        Vector3 away = transform.position - from;
        away.y = 0f;
        MoveTowards(away.sqrMagnitude > 0.0001f ? away : transform.forward, true);
        return true;
    }

    protected void RandomMovementArroundPoint(float dt, Vector3 point, float distance, bool run)
    {
        if (Time.time >= _nextRandomMove)
        {
            _nextRandomMove = Time.time + Mathf.Max(1f, m_randomMoveInterval) * Random.Range(0.5f, 1.5f);
            Vector2 offset = Random.insideUnitCircle * distance;
            _randomTarget = point + new Vector3(offset.x, 0f, offset.y);
        }
        MoveTo(dt, _randomTarget, 1f, run);
    }
}
