using UnityEngine;

namespace ValheimDynasty.Villagers
{
    // The village's alarm call: when a villager spots a live enemy, they raise it; it
    // holds for a little while and is calm again after the timer runs out.
    internal static class VillageAlarm
    {
        const float Lifetime = 12f;

        static Character _enemy;
        static Vector3 _where;
        /// <summary>
        /// The timer starts far in the past, so the first Raise is always fresh.
        /// </summary>
        static float _time = -999f;
        static string _raisedBy;

        public static void Raise(Character enemy, Vector3 where, string by)
        {
            if (enemy == null) return;
            // A raise is fresh when the old alarm has expired or its enemy is gone or dead. Any
            // raise replaces the enemy and restarts the 12 s timer, but the reporter is kept from
            // the fresh raise.
            bool fresh = Time.time - _time > Lifetime || _enemy == null || _enemy.IsDead();
            _enemy = enemy;
            _where = where;
            _time = Time.time;
            if (fresh)
            {
                _raisedBy = by;
                if (DynastyPlugin.VerboseOn)
                    DynastyPlugin.Log.LogInfo($"Village alarm: {by} spotted {enemy.m_name} at {where}.");
            }
        }

        public static Character Near(Vector3 home, float range)
        {
            if (_enemy == null || _enemy.IsDead() || Time.time - _time > Lifetime) return null;
            // There is a 20-unit margin: with range 30, alarms within 50 units of home count.
            if ((_where - home).sqrMagnitude > (range + 20f) * (range + 20f)) return null;
            return _enemy;
        }

        public static string Describe()
        {
            if (_enemy == null || _enemy.IsDead() || Time.time - _time > Lifetime) return "no alarm";
            return $"alarm: {_raisedBy} spotted {_enemy.m_name} {(Time.time - _time):0}s ago";
        }
    }
}
