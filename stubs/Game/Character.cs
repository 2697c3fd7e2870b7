// Stand-in for the game's Character: a creature or person with health in its ZDO, a faction, movement over the ground, damage and death.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Character : MonoBehaviour, Hoverable, IDestructible
{
    public enum Faction
    {
        Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned
    }

    private const float StepHeight = 0.6f;
    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public float m_health = 10f;
    public float m_walkSpeed = 1.6f;
    public float m_speed = 4f;
    public float m_runSpeed = 7f;
    protected ZNetView m_nview;
    protected BaseAI m_baseAI;
    protected SEMan m_seman;
    protected Rigidbody m_body;
    protected HitData m_lastHit;
    private float _health;
    private float _maxHealth;
    private bool _dead;
    private bool _walk;
    private bool _run;
    private Vector3 _moveDir;
    private float _moveLeft;
    private Vector3 _restPos = new Vector3(float.NaN, 0f, 0f);

    public static List<Character> GetAllCharacters()
    {
        return s_characters;
    }

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_baseAI = GetComponent<BaseAI>();
        m_body = GetComponent<Rigidbody>();
        m_seman = new SEMan(this, m_nview);
        _maxHealth = m_health;
        _health = m_health;
        _dead = false;
        _moveDir = Vector3.zero;
        s_characters.Add(this);
    }

    protected virtual void Start()
    {
    }

    protected virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    protected virtual void Update()
    {
        if (_dead)
        {
            return;
        }
        m_seman.Update(Time.deltaTime);
        UpdateMotion(Time.deltaTime);
    }

    private void UpdateMotion(float dt)
    {
        if (IsAttached() || (m_body != null && m_body.constraints == RigidbodyConstraints.FreezeAll))
        {
            return;
        }
        Vector3 pos = transform.position;
        bool moving = _moveDir.sqrMagnitude > 0.0001f;
        if (!moving && pos == _restPos)
        {
            return;
        }
        if (moving)
        {
            float step = Mathf.Min(GetSpeed() * dt, _moveLeft);
            _moveLeft -= step;
            pos += _moveDir * step;
        }
        pos.y = FloorHeight(pos);
        transform.position = pos;
        _restPos = pos;
    }

    private static float FloorHeight(Vector3 pos)
    {
        float y = Engine.GroundHeight(pos.x, pos.z);
        foreach (RaycastHit hit in Physics.RaycastAll(new Vector3(pos.x, pos.y + StepHeight, pos.z), Vector3.down, StepHeight + 2f))
        {
            if (hit.distance > 0.001f && hit.collider != null && !hit.collider.isTrigger && hit.point.y > y
                && hit.collider.GetComponentInParent<Character>() == null)
            {
                y = hit.point.y;
            }
        }
        return y;
    }

    private float GetSpeed()
    {
        return _run ? m_runSpeed : _walk ? m_walkSpeed : m_speed;
    }

    public void SetMoveDir(Vector3 dir)
    {
        dir.y = 0f;
        _moveDir = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.zero;
        _moveLeft = float.MaxValue;
    }

    internal void LimitMove(float distance)
    {
        _moveLeft = Mathf.Max(0f, distance);
    }

    public void SetRun(bool run)
    {
        _run = run;
    }

    public void SetWalk(bool walk)
    {
        _walk = walk;
    }

    public bool IsRunning()
    {
        return _run && _moveDir != Vector3.zero;
    }

    public virtual bool IsAttached()
    {
        return false;
    }

    public bool InWater()
    {
        return ZoneSystem.instance != null && transform.position.y < ZoneSystem.instance.m_waterLevel;
    }

    public bool IsSwimming()
    {
        return ZoneSystem.instance != null && transform.position.y < ZoneSystem.instance.m_waterLevel - 1.2f;
    }

    public virtual bool IsPlayer()
    {
        return false;
    }

    public bool IsTamed()
    {
        return m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool("tamed", false);
    }

    public Faction GetFaction()
    {
        return IsTamed() ? Faction.Players : m_faction;
    }

    public SEMan GetSEMan()
    {
        return m_seman;
    }

    public Vector3 GetCenterPoint()
    {
        return transform.position + Vector3.up;
    }

    public Vector3 GetHeadPoint()
    {
        return transform.position + Vector3.up * 1.7f;
    }

    private ZDO Zdo => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;

    public float GetMaxHealth()
    {
        return Zdo != null ? Zdo.GetFloat("max_health", m_health) : _maxHealth;
    }

    public void SetMaxHealth(float health)
    {
        _maxHealth = health;
        if (Zdo != null)
        {
            Zdo.Set("max_health", health);
        }
        if (GetHealth() > health)
        {
            SetHealth(health);
        }
    }

    public float GetHealth()
    {
        return Zdo != null ? Zdo.GetFloat("health", GetMaxHealth()) : _health;
    }

    public void SetHealth(float health)
    {
        if (_dead)
        {
            return;
        }
        _health = Mathf.Clamp(health, 0f, GetMaxHealth());
        if (Zdo != null)
        {
            Zdo.Set("health", _health);
        }
        if (_health <= 0f)
        {
            OnDeath();
        }
    }

    /// <summary>
    /// This stub ignores showText. In the game, it shows the healed amount as floating text.
    /// </summary>
    public void Heal(float hp, bool showText = true)
    {
        if (!_dead && hp > 0f)
        {
            SetHealth(Mathf.Min(GetHealth() + hp, GetMaxHealth()));
        }
    }

    public bool IsDead()
    {
        return _dead;
    }

    public virtual float GetBodyArmor()
    {
        return 0f;
    }

    public void Damage(HitData hit)
    {
        if (_dead || hit == null)
        {
            return;
        }
        m_lastHit = hit;
        float raw = hit.GetTotalDamage() - hit.m_damage.m_chop - hit.m_damage.m_pickaxe;
        float armor = GetBodyArmor();
        float damage = armor > 0f && raw > 0f ? raw * raw / (raw + armor) : raw;
        if (damage <= 0f)
        {
            return;
        }
        Character attacker = hit.GetAttacker();
        if (m_baseAI != null && attacker != null && attacker != this)
        {
            m_baseAI.OnDamaged(damage, attacker);
        }
        SetHealth(GetHealth() - damage);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnDeath()
    {
        if (_dead)
        {
            return;
        }
        _dead = true;
        _moveDir = Vector3.zero;
        Died();
    }

    protected virtual void Died()
    {
        CharacterDrop drop = GetComponent<CharacterDrop>();
        if (drop != null)
        {
            drop.OnDeath();
        }
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.Destroy(gameObject);
        }
        else
        {
            Destroy(gameObject);
        }
    }

    protected void Revive(float health)
    {
        _dead = false;
        SetHealth(health);
    }

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool addToLog = true)
    {
    }

    public virtual string GetHoverText()
    {
        return GetHoverName();
    }

    public virtual string GetHoverName()
    {
        return Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;
    }
}
