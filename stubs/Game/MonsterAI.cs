// Stand-in for the game's MonsterAI: finds a hostile character (or whoever hurt it), runs at it and hits it with its weapon; otherwise roams.
using UnityEngine;

public partial class MonsterAI : BaseAI
{
    public bool m_enableHuntPlayer;
    public bool m_attackPlayerObjects;
    public EffectList m_wakeupEffects = new EffectList();
    private Character m_targetCreature;
    private float _nextAttack;
    private float _nextSearch;

    public Character GetTargetCreature()
    {
        return m_targetCreature;
    }

    protected internal override void OnDamaged(float damage, Character attacker)
    {
        if (m_targetCreature == null || m_targetCreature.IsDead())
        {
            m_targetCreature = attacker;
        }
    }

    /// <summary>
    /// The game's monster AI also sleeps, alerts, flees and eats, and none of that exists here.
    /// This one only hunts, attacks or roams.
    /// </summary>
    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt))
        {
            return false;
        }
        if (m_targetCreature != null && (m_targetCreature.IsDead()
            || Vector3.Distance(m_targetCreature.transform.position, transform.position) > m_viewRange * 2f))
        {
            m_targetCreature = null;
        }
        if (Time.time >= _nextSearch)
        {
            _nextSearch = Time.time + 1f;
            Character seen = FindEnemy();
            if (seen != null && (m_targetCreature == null || Vector3.Distance(seen.transform.position, transform.position)
                < Vector3.Distance(m_targetCreature.transform.position, transform.position)))
            {
                m_targetCreature = seen;
            }
        }
        if (m_targetCreature == null)
        {
            RandomMovementArroundPoint(dt, m_spawnPoint, m_randomMoveRange, false);
            return true;
        }
        Humanoid humanoid = m_character as Humanoid;
        ItemDrop.ItemData weapon = humanoid != null ? humanoid.GetCurrentWeapon() : null;
        bool bow = weapon != null && weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow;
        float range = weapon == null ? 2f : bow ? Mathf.Min(weapon.m_shared.m_aiAttackRange, Attack.RangedReach)
            : Mathf.Clamp(weapon.m_shared.m_aiAttackRange, 1f, Attack.MeleeReach - 0.5f);
        if (!MoveTo(dt, m_targetCreature.transform.position, range, true))
        {
            return true;
        }
        LookAt(m_targetCreature.GetCenterPoint());
        if (humanoid != null && Time.time >= _nextAttack && humanoid.StartAttack(m_targetCreature, false))
        {
            _nextAttack = Time.time + Mathf.Max(0.5f, weapon.m_shared.m_aiAttackInterval);
        }
        return true;
    }
}
