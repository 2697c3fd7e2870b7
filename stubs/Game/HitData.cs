// Stand-in for the game's HitData: one blow (damage by type, where it landed, tool tier, skill, who struck).
using UnityEngine;

public partial class HitData
{
    public enum HitType
    {
        Undefined, EnemyHit, PlayerHit
    }

    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        public float GetTotalDamage()
        {
            return m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        }
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public Collider m_hitCollider;
    public short m_toolTier;
    public Skills.SkillType m_skill;
    public HitType m_hitType;
    private Character _attacker;

    /// <summary>
    /// Keeps the Character object itself. The game's HitData stores the attacker's network id, and
    /// its GetAttacker looks the character up from that id.
    /// </summary>
    public void SetAttacker(Character attacker)
    {
        _attacker = attacker;
        m_hitType = attacker == null ? HitType.Undefined : attacker.IsPlayer() ? HitType.PlayerHit : HitType.EnemyHit;
    }

    public Character GetAttacker()
    {
        return _attacker;
    }

    public float GetTotalDamage()
    {
        return m_damage.GetTotalDamage();
    }
}
