// Stand-in for the game's AnimalAI: a harmless creature that roams near where it was born and flees from whoever hurts it.
using UnityEngine;

public partial class AnimalAI : BaseAI
{
    private const float FleeTime = 10f;
    private Character _threat;
    private float _fleeUntil;

    protected internal override void OnDamaged(float damage, Character attacker)
    {
        _threat = attacker;
        _fleeUntil = Time.time + FleeTime;
    }

    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt))
        {
            return false;
        }
        if (_threat != null && !_threat.IsDead() && Time.time < _fleeUntil)
        {
            Flee(dt, _threat.transform.position);
            return true;
        }
        _threat = null;
        RandomMovementArroundPoint(dt, m_spawnPoint, m_randomMoveRange, false);
        return true;
    }
}
