/*
 * Runs one villager's behaviour on the client that owns it. About once a second a decision step
 * picks an activity and a target, such as fighting, fleeing, working, resting at a bed or fire,
 * sheltering, wandering or travelling. An act step on every update then carries that activity out.
 * Movement passes through SmartMove, which may swap the goal for a route waypoint, and then
 * SteerTo, which adds fire detours, crowd avoidance, doorway yielding and sidesteps before calling
 * the base MoveTo. Needs, health and happiness are recalculated every two seconds and stored on
 * the villager's ZDO. Doors opened along the way are remembered and closed once nobody is near
 * them.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using ValheimDynasty.Camps;
using ValheimDynasty.Core;
using ValheimDynasty.Quests;
using ValheimDynasty.Villages;

namespace ValheimDynasty.Villagers
{
    /// <summary>
    /// Most fields below are timers compared against Time.time, so a value in the future means "not
    /// yet" and zero means "due now".
    /// </summary>
    public class VillagerAI : BaseAI
    {
        /// <summary>
        /// Each door this villager opened, with the Time.time it was opened; CloseDoorsBehind drops
        /// entries as it closes them.
        /// </summary>
        readonly List<KeyValuePair<Door, float>> _openedDoors = new List<KeyValuePair<Door, float>>();
        /// <summary>
        /// Built up by the decision code; it appears only in the activity-change log line.
        /// </summary>
        string _reason = "";
        /// <summary>
        /// The task text captured when a break starts, so the break label can name what they were
        /// doing.
        /// </summary>
        string _breakReason = "";
        /// <summary>
        /// Starts far in the past so the six-second "keep fighting the same enemy" carry-over in
        /// Decide cannot match before any threat has been seen.
        /// </summary>
        float _lastThreatTime = -99f;
        VillagerCharacter _villager;

        /// <summary>
        /// Used only to freeze and restore physics constraints while attached to a bed or seat.
        /// </summary>
        Rigidbody _rb;
        float _nextThink;
        float _nextBedLook;
        float _needsTimer;
        VillagerActivity _activity;
        Vector3 _target;
        /// <summary>
        /// A negative value means "not sampled yet", so the first Heal pass cannot count as damage.
        /// </summary>
        float _lastHealth = -1f;
        /// <summary>
        /// Starts far in the past so nobody counts as recently hurt at spawn.
        /// </summary>
        float _lastHurt = -999f;
        Bed _bed;
        Fireplace _fire;
        /// <summary>
        /// True while posed in a bed or sitting; _attachAnim holds the animator bool to clear on
        /// Detach.
        /// </summary>
        bool _attached;
        string _attachAnim;
        Character _enemy;
        float _nextAttack;
        float _nextDoorCheck;
        VillagerWorker _worker;
        /// <summary>
        /// Baseline for CheckStuck: position and time of the last six-second check, plus how many
        /// checks in a row showed almost no movement.
        /// </summary>
        Vector3 _stuckCheckPos;
        float _stuckCheckTime;
        int _stuckCount;
        /// <summary>
        /// Sideways push summed from nearby characters, recomputed every 0.2 s while steering.
        /// </summary>
        Vector3 _avoid;
        float _nextAvoid;
        /// <summary>
        /// Until this time the villager stands still to let another villager through a doorway.
        /// </summary>
        float _yieldUntil;
        /// <summary>
        /// When forward progress stopped (zero means not blocked); after 1.2 s a short sidestep
        /// toward _sidestep is taken until _sidestepUntil.
        /// </summary>
        float _blockedSince;
        float _sidestepUntil;
        Vector3 _sidestep;
        Vector3 _lastPos;
        Vector3 _strollTo;
        float _nextStroll;
        /// <summary>
        /// Cached route: the goal it was computed for, the waypoint returned, when to recompute,
        /// and whether a waypoint is in use.
        /// </summary>
        Vector3 _routeFor;
        Vector3 _routeVia;
        float _nextRoute;
        bool _routed;
        /// <summary>
        /// WatchProgress state: the goal being tracked, the best horizontal distance reached so
        /// far, and when that best was last improved.
        /// </summary>
        Vector3 _progressGoal;
        float _progressBest;
        float _progressAt;
        float _packTimer;
        float _nextFloorCheck;
        /// <summary>
        /// Time a wanderer last chose a travel destination; a new one is picked after 240 s.
        /// </summary>
        float _destPicked;
        bool _following;
        /// <summary>
        /// Rest hysteresis flag, see Decide.
        /// </summary>
        bool _exhausted;
        /// <summary>
        /// A work break lasts until _breakEnd; _onBreak marks that the current fire visit is a
        /// break rather than supper.
        /// </summary>
        float _breakEnd;
        bool _onBreak;
        /// <summary>
        /// A pending change to GoingToBed or GoingToFire and when it was first asked for; Idle here
        /// means nothing is pending.
        /// </summary>
        VillagerActivity _wantActivity;
        float _wantSince;
        /// <summary>
        /// Attack attempts and successful swing starts during the current fight, logged when the
        /// fight ends.
        /// </summary>
        int _swingsTried;
        int _swingsMade;
        /// <summary>
        /// Restored by Detach; it defaults to rotation-only freezing in case Detach runs before any
        /// Attach has saved the real value.
        /// </summary>
        RigidbodyConstraints _savedConstraints = RigidbodyConstraints.FreezeRotation;

        /// <summary>
        /// Non-allocating query buffers shared by every instance; their contents are only
        /// meaningful straight after the query that filled them.
        /// </summary>
        static readonly RaycastHit[] UpHits = new RaycastHit[8];
        static readonly Collider[] DoorHits = new Collider[16];

        internal VillagerWorker Worker { get { return _worker; } }

        /// <summary>
        /// The worker is created here, so Worker is null until Awake has run.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();
            _villager = GetComponent<VillagerCharacter>();
            _rb = GetComponent<Rigidbody>();
            _worker = new VillagerWorker(this, _villager);
        }

        /// <summary>Used by the worker task to move.</summary>
        internal bool WMoveTo(float dt, Vector3 p, float dist, bool run)
        {
            // Returns true only once the real goal is reached; while a route waypoint is being
            // followed it returns false.
            return SmartMove(dt, p, dist, run);
        }

        /// <summary>
        /// Moves a villager who keeps pacing without getting closer. A goal that moves by more than
        /// 1 m resets the baseline, and only a gain of more than 1 m counts as progress. After 14 s
        /// with no gain, a villager still more than dist + 1 m away is placed next to the goal,
        /// unless they are over 30 m away. For example, a villager stuck 12 m from a goal for 14 s
        /// is set down 1 m short of it on the line from their position.
        /// </summary>
        void WatchProgress(Vector3 me, Vector3 goal, float dist)
        {
            Vector3 d = goal - me; d.y = 0;
            float left = d.magnitude;
            if ((goal - _progressGoal).sqrMagnitude > 1f) { _progressGoal = goal; _progressBest = left; _progressAt = Time.time; return; }
            if (left < _progressBest - 1f) { _progressBest = left; _progressAt = Time.time; return; }
            if (left <= dist + 1f) return;                       // close enough
            if (Time.time - _progressAt < 14f) return;           // give it time
            _progressAt = Time.time; _progressBest = left;
            if (left > 30f) return;                              // long journey – let them walk

            // Math.Min keeps the spot on the villager's side of the goal; when less than 1 m is
            // left, this lands on the villager's own horizontal position.
            Vector3 spot = goal - d.normalized * Mathf.Min(1f, left);
            // The higher of the goal height and the ground height, lifted 0.2 m so they do not
            // land inside the terrain.
            spot.y = Mathf.Max(goal.y, ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(spot) : goal.y) + 0.2f;
            if (DynastyPlugin.VerboseOn)
                DynastyPlugin.Log.LogInfo(_villager.VillagerName + " was pacing without getting closer (" + left.ToString("0.0")
                    + " m off, " + (_routed ? "by the door" : "straight") + "); moving them there.");
            transform.position = spot;
            // Clears the route so a fresh one is requested on the next call.
            _routed = false; _nextRoute = 0;
        }

        /// <summary>
        /// Chooses between a route waypoint and the direct goal, then hands off to SteerTo.
        /// </summary>
        bool SmartMove(float dt, Vector3 goal, float dist, bool run)
        {
            Vector3 me = transform.position;
            WatchProgress(me, goal, dist);

            // The route is recomputed every 0.4 s, or at once when the goal moves by more than
            // about 0.7 m (a squared distance of 0.5).
            if (Time.time >= _nextRoute || (goal - _routeFor).sqrMagnitude > 0.5f)
            {
                _nextRoute = Time.time + 0.4f;
                _routeFor = goal;
                // The last argument to Safe.Get is the fallback; a null result of any kind means
                // no waypoint, so they head straight for the goal.
                Vector3 g = goal;
                var via = Safe.Get("AI.Route", () =>
                {
                    Vector3 v;
                    return Blueprints.Route(me, g, out v) ? (Vector3?)v : null;
                }, (Vector3?)null);
                _routed = via != null;
                if (_routed) _routeVia = via.Value;
            }
            // A waypoint is steered to with a 0.5 m tolerance and always reports false, so callers
            // never take reaching it as arrival.
            if (_routed) { SteerTo(dt, me, _routeVia, 0.5f, run); return false; }
            return SteerTo(dt, me, goal, dist, run);
        }

        /// <summary>
        /// Steering rules in order of precedence: a fire detour, yielding in a doorway, a sidestep
        /// when blocked, crowd avoidance, and finally a plain MoveTo. Only the last can return
        /// true.
        /// </summary>
        bool SteerTo(float dt, Vector3 me, Vector3 goal, float dist, bool run)
        {
            Vector3 along = goal - me; along.y = 0;
            // Walking is used only for non-running moves under 30 m of horizontal distance; longer
            // trips and runs go at full speed.
            _villager.SetWalk(!run && along.magnitude < 30f);   // heading off somewhere: stroll, people go from place to place

            // Never sail through a fire we're standing in: walk around it.
            Vector3? around = AroundFire(me, goal);
            // A detour never counts as arrival; the real goal is resumed once AroundFire stops
            // returning a point.
            if (around != null) { MoveTo(dt, around.Value, 0.4f, run); return false; }

            // Keep clear of anyone close by, and step aside for someone straight ahead.
            if (Time.time >= _nextAvoid)
            {
                // Avoidance is refreshed every 0.2 s and the same push is reused in between.
                _nextAvoid = Time.time + 0.2f;
                _avoid = Vector3.zero;
                // Only the horizontal facing is used for the "straight ahead" test.
                Vector3 fwd = transform.forward; fwd.y = 0;
                bool doorThere = DoorNear(me);                  // are we about to go through or near one
                foreach (var ch in Character.GetAllCharacters())
                {
                    if (ch == null || ch == _villager || ch.IsDead()) continue;
                    Vector3 away = me - ch.transform.position; away.y = 0;
                    float d = away.magnitude;
                    // Only characters within 1.6 m push, and two at exactly the same spot are
                    // ignored to avoid dividing by zero.
                    if (d > 1.6f || d < 0.01f) continue;
                    // The push grows linearly as they get closer: at 0.4 m the weight is (1.6 −
                    // 0.4) / 1.6 = 0.75, and at 1.6 m it is zero.
                    _avoid += (away / d) * ((1.6f - d) / 1.6f);
                    // Someone within 1.3 m and nearly dead ahead (a dot product above 0.7, about
                    // 45 degrees) adds a push to this villager's right, so two people facing each
                    // other veer the same way.
                    if (Vector3.Dot(fwd, -away / d) > 0.7f && d < 1.3f)
                        _avoid += Vector3.Cross(Vector3.up, fwd) * 0.8f;
                    // In a doorway, one person waits: otherwise they scrape past on each other and nobody gets through.
                    var ovc = ch as VillagerCharacter;
                    // Only the villager with the higher instance ID yields, for 1.2 s. It cannot
                    // yield again until 2 s after the last yield ended, so the two cannot wait on
                    // each other for ever.
                    if (doorThere && ovc != null && d < 1.4f && ovc.GetInstanceID() < _villager.GetInstanceID()
                        && Time.time > _yieldUntil + 2f)
                        _yieldUntil = Time.time + 1.2f;
                }
            }
            if (Time.time < _yieldUntil) { StopMoving(); return false; }  // let them through

            // Stuck against a tall obstacle (a rock, cliff, or the ledge round a fireplace):
            // step sideways for a moment so the route recalculates around it.
            float moved = (me - _lastPos).magnitude;
            // Progress per frame is compared against dt, so "blocked" means moving slower than
            // about 0.3 m/s while still more than dist + 0.5 m from the goal.
            _lastPos = me;
            Vector3 toGoal = goal - me; toGoal.y = 0;
            if (toGoal.magnitude > dist + 0.5f && moved < 0.3f * dt)
            {
                if (_blockedSince <= 0) _blockedSince = Time.time;
            }
            else _blockedSince = 0;
            // After 1.2 s blocked they pick a random side and aim 2 m sideways and 0.5 m back for
            // one second, which also lets a route recalculation find another way.
            if (_blockedSince > 0 && Time.time - _blockedSince > 1.2f && Time.time > _sidestepUntil)
            {
                Vector3 side = Vector3.Cross(Vector3.up, toGoal.normalized) * (UnityEngine.Random.value < 0.5f ? -1 : 1);
                _sidestep = me + side * 2f - toGoal.normalized * 0.5f;
                _sidestepUntil = Time.time + 1.0f;
                _blockedSince = 0;
            }
            if (Time.time < _sidestepUntil) { MoveTo(dt, _sidestep, 0.3f, run); return false; }

            // Avoidance is skipped within 2 m of the goal so people can still reach a crowded
            // spot.
            if (_avoid.sqrMagnitude > 0.01f && toGoal.magnitude > 2f)
            {
                // The goal direction is weighted 2 and the push 1.5, then the blend is rescaled to
                // a point 2.5 m ahead.
                Vector3 dir = (toGoal.normalized * 2f + _avoid * 1.5f).normalized * 2.5f;
                MoveTo(dt, me + dir, 0.3f, run);
                return false;
            }
            return MoveTo(dt, goal, dist, run);
        }

        /// <summary>A detour point if the straight path to the goal crosses a burning fire.</summary>
        static Vector3? AroundFire(Vector3 me, Vector3 goal)
        {
            // Returns the first matching fire in scan order. Fires more than 10 m away
            // horizontally or 2.5 m away vertically are ignored. A villager within 1.1 m of a fire
            // is sent 2.2 m out on their own side. Otherwise, the nearest point of the straight
            // path is found, and a fire within 1.6 m of it gives a point 2.5 m to the side the
            // path passes on. Example: me (0,0,0), goal (10,0,0), fire (5,0,0.5): t = 0.5, near =
            // (5,0,0), off = (0,0,−0.5), result (5,0,−2).
            Vector3 dir = goal - me; dir.y = 0;
            float len2 = dir.sqrMagnitude;
            foreach (var c in WorldScan.All<Fireplace>(3f))
            {
                Fireplace f = c as Fireplace;
                if (f == null || !f.IsBurning()) continue;
                Vector3 fp = f.transform.position;
                Vector3 rel = fp - me; rel.y = 0;
                if (rel.sqrMagnitude > 100f) continue;               // not anywhere near our walk
                if (Mathf.Abs(fp.y - me.y) > 2.5f) continue;          // on the floor above or below: nothing to do with us
                Vector3 to = goal - fp; to.y = 0;
                if (rel.magnitude < 1.1f)
                {
                    // We're already standing on it: get off it first.
                    Vector3 away0 = -rel.normalized; if (away0.sqrMagnitude < 0.01f) away0 = Vector3.forward;
                    return fp + away0 * 2.2f;
                }
                // A goal within 1.3 m of the fire is the fire's own seat, so the path there is not
                // diverted.
                if (to.magnitude < 1.3f) continue;                    // goal is the fire's own seat
                if (len2 < 0.01f) continue;
                // Clamping t to 0..1 keeps the test on the segment between the villager and the
                // goal, not on the infinite line.
                float t = Mathf.Clamp01(Vector3.Dot(rel, dir) / len2);
                Vector3 near = me + dir * t; near.y = fp.y;
                Vector3 off = near - fp; off.y = 0;
                if (off.magnitude >= 1.6f) continue;
                Vector3 side = Vector3.Cross(Vector3.up, dir.normalized);
                // The side vector is flipped to match the side of the fire where the path runs, so
                // the detour does not cross the flames.
                if (Vector3.Dot(side, off) < 0) side = -side;
                return fp + side * 2.5f;
            }
            return null;
        }

        static bool DoorNear(Vector3 p)
        {
            // 6.25 is 2.5 squared, so any door within 2.5 m counts.
            foreach (var c in WorldScan.All<Door>(5f))
                if (c != null && (c.transform.position - p).sqrMagnitude < 6.25f) return true;
            return false;
        }

        // Access to the movement methods for the worker task.

        internal void WStop() { StopMoving(); }
        /// <summary>
        /// The worker task cannot reach BaseAI's protected movement methods directly; these
        /// wrappers pass the calls through.
        /// </summary>
        internal void WLookAt(Vector3 p) { LookAt(p); }
        internal void WRandomMove(float dt, Vector3 around, float range) { RandomMovementArroundPoint(dt, around, range, false); }
        internal void WCheckStuck() { CheckStuck(); }

        /// <summary>
        /// Runs only on the owner of the network view. When villagers are disabled in the config it
        /// stops them but still reports the update as handled.
        /// </summary>
        public override bool UpdateAI(float dt)
        {
            if (!base.UpdateAI(dt)) return false;
            if (_villager == null || m_nview == null || !m_nview.IsOwner()) return false;
            if (!VillagersConfig.Enable.Value) { StopMoving(); return true; }
            Safe.Run("VillagerAI.Tick", () => Tick(dt));
            return true;
        }

        /// <summary>True when a floor piece lies just overhead.</summary>
        static bool UnderFloor(Vector3 p)
        {
            // The ray starts 5 cm up so the ground underfoot is not hit. Only "wood_floor" pieces
            // more than 12 cm above the point count, which keeps a floor they stand on from
            // matching.
            int n = Physics.RaycastNonAlloc(p + Vector3.up * 0.05f, Vector3.up, UpHits, 1.7f);
            for (int i = 0; i < n; i++)
            {
                Piece piece = UpHits[i].collider != null ? UpHits[i].collider.GetComponentInParent<Piece>() : null;
                if (piece != null && Utils.GetPrefabName(piece.gameObject) == "wood_floor"
                    && UpHits[i].point.y > p.y + 0.12f) return true;
            }
            return false;
        }

        /// <summary>If they end up under a floor, put them back on open ground nearby.</summary>
        void OutFromUnderFloor()
        {
            // Searches rings at 4, 7, 10, 13 and 16 m, at 12 bearings 30 degrees apart, and uses
            // the first spot that is not under a floor and within 3 m of their height. If all 60
            // candidates fail, they stay put until the next check.
            Vector3 p = transform.position;
            if (!UnderFloor(p)) return;                     // only when there is a floor over them
            for (float r = 4f; r <= 16f; r += 3f)
                for (int i = 0; i < 12; i++)
                {
                    Vector3 cand = p + Quaternion.Euler(0, i * 30f, 0) * Vector3.forward * r;
                    cand.y = ZoneSystem.instance.GetGroundHeight(cand);
                    if (UnderFloor(cand) || Mathf.Abs(cand.y - p.y) > 3f) continue;
                    StopMoving();
                    transform.position = cand + Vector3.up * 0.2f;
                    if (DynastyPlugin.VerboseOn) DynastyPlugin.Log.LogInfo(_villager.VillagerName + " was stuck under a floor; climbed out.");
                    return;
                }
        }

        void Tick(float dt)
        {
            Safe.Run("AI.Needs", () => UpdateNeeds(dt));
            _packTimer += dt;
            // The villager's pack is saved every 4 s; the timer sums frame times rather than
            // reading Time.time.
            if (_packTimer > 4f) { _packTimer = 0; Safe.Run("AI.SavePack", () => _villager.SavePack()); }

            // Decisions run about once a second. Setting _nextThink to 0 elsewhere forces one on
            // the next update.
            if (Time.time >= _nextThink) { _nextThink = Time.time + 1f; Safe.Run("AI.Decide", Decide); }

            // Needs and decisions run before Act, so Act always works on the activity chosen in
            // this update.
            if (Time.time >= _nextFloorCheck) { _nextFloorCheck = Time.time + 3f; Safe.Run("AI.UnderFloor", OutFromUnderFloor); }
            Safe.Run("AI.Act", () => Act(dt));
        }

        void UpdateNeeds(float dt)
        {
            _needsTimer += dt;
            if (_needsTimer < 2f) return;
            // Elapsed time is converted to a fraction of an in-game day, so all the rates below
            // are per game day rather than per real second.
            double days = _needsTimer / GameApi.DayLengthSeconds;
            _needsTimer = 0;

            ZDO zdo = m_nview.GetZDO();

            // Wanderers: their needs are held steady.
            if (_villager.IsWanderer)
            {
                // Wanderers skip all decay: their values are pinned and they still heal.
                zdo.Set(VillagerCharacter.KHunger, 80f);
                zdo.Set(VillagerCharacter.KEnergy, 80f);
                zdo.Set(VillagerCharacter.KHappy, 60f);
                Heal();
                return;
            }

            // Max health scales with skill: trained villagers become durable.
            float target = VillagersConfig.Health.Value + _villager.CombatSkill * 0.5f;
            // Example: a configured health of 100 and a combat skill of 40 give a target of 120.
            // Changes under 0.5 are ignored so it is not rewritten on every pass.
            if (Mathf.Abs(_villager.GetMaxHealth() - target) > 0.5f) _villager.SetMaxHealth(target);

            float hunger = zdo.GetFloat(VillagerCharacter.KHunger, 100f);
            float energy = zdo.GetFloat(VillagerCharacter.KEnergy, 100f);

            // Unset keys read as 100 above. Hunger falls by the configured amount per full game
            // day.
            hunger -= (float)(days * VillagersConfig.HungerPerDay.Value);
            // Energy is gained at 15, 4 or 5 per 24th of a day while sleeping, at a fire or
            // sheltering. Any other activity loses 70 per full day.
            if (_activity == VillagerActivity.Sleeping) energy += (float)(days * 24.0 * 15.0);
            else if (_activity == VillagerActivity.AtFire) energy += (float)(days * 24.0 * 4.0);
            else if (_activity == VillagerActivity.Sheltering) energy += (float)(days * 24.0 * 5.0);
            else energy -= (float)(days * 70.0);

            zdo.Set(VillagerCharacter.KHunger, Mathf.Clamp(hunger, 0f, 100f));
            zdo.Set(VillagerCharacter.KEnergy, Mathf.Clamp(energy, 0f, 100f));

            UpdateHappiness(zdo, days);

            Heal();
        }

        /// <summary>They mend when not hurt for a while and not fighting: fastest in bed,
        /// faster by a fire, slowly when starving.</summary>
        void Heal()
        {
            float hp = _villager.GetHealth(), max = _villager.GetMaxHealth();
            // Damage is noticed only as a drop between two samples, which are about two seconds
            // apart, so a hit that is healed within the same pass goes unseen.
            if (_lastHealth >= 0 && hp < _lastHealth - 0.01f) _lastHurt = Time.time;
            if (hp < max && !_villager.IsDead() && Time.time - _lastHurt > 10f && _activity != VillagerActivity.Fighting)
            {
                // Rates are per pass and doubled on the call below. A sleeper regains 6 HP every
                // ~2 s, someone at a fire or sheltering regains 3, and anyone else 0.8.
                float rate = _activity == VillagerActivity.Sleeping ? 3f
                           : _activity == VillagerActivity.AtFire || _activity == VillagerActivity.Sheltering ? 1.5f : 0.4f;
                // Starving, a villager who is not resting gets 0.4 × 0.25 × 2 = 0.2 HP per pass.
                if (_villager.Hunger <= 0f) rate *= 0.25f;       // a starving man does not mend
                _villager.Heal(rate * 2f, false);
            }
            _lastHealth = _villager.GetHealth();
        }

        /// <summary>Gathers everything that makes a place good to live in.</summary>
        void UpdateHappiness(ZDO zdo, double days)
        {
            // A target score is built from a base of 30 plus bonuses and penalties, then clamped
            // to 0..100. A fed, rested villager with a bed and a fire, no alarm, good health and
            // no village modifiers scores 30 + 20 + 10 + 15 + 10 + 5 = 90.
            float h = 30f;
            float hunger = _villager.Hunger, energy = _villager.Energy;
            if (hunger > 50f) h += 20f; else if (hunger > 20f) h += 8f; else h -= 12f;
            if (energy > 50f) h += 10f; else if (energy < 15f) h -= 10f;
            // The bed counts only through the ID recorded on their own ZDO.
            h += VillagerCharacter.BedId(zdo) != ZDOID.None ? 15f : -5f;
            h += VillagerPlaces.NearestBurningFire(_villager.Home, VillagersConfig.HomeRadius.Value) != null ? 10f : 0f;
            h += (_villager.IsArmed || _villager.Job == VillagerJob.Guard) ? 5f : 0f;
            h += VillageAlarm.Near(_villager.Home, VillagersConfig.HomeRadius.Value) != null ? -15f : 5f;
            h += _villager.HealthPercent < 50f ? -10f : 0f;

            // The village's tax rate and festivities.
            var site = string.IsNullOrEmpty(_villager.CampId) ? VillageInfo.At(_villager.Home) : null;
            // Only villagers without a camp ID get the village tax and festivity effects.
            if (site != null)
            {
                int rate = QuestNet.TaxRateOf(site.Id);
                // A tax rate of 2 costs 12 and a rate of 0 adds 5; any other value has no effect.
                h += rate == 2 ? -12f : rate == 0 ? 5f : 0f;
                if (QuestSim.Joyful(site.Id)) h += 15f;   // a feast or a festival
            }

            h = Mathf.Clamp(h, 0f, 100f);

            float cur = zdo.GetFloat(VillagerCharacter.KHappy, 60f);
            // Happiness moves toward the target by at most 8 per 24th of a day instead of jumping,
            // and reads as 60 until it is first set.
            float step = (float)(days * 24.0 * 8.0);
            cur = Mathf.MoveTowards(cur, h, step);
            zdo.Set(VillagerCharacter.KHappy, cur);
        }

        void EatMeal()
        {
            // The return value is the name of the food eaten, or null when the stores had none.
            string food = Village.TakeFood(_villager, _villager.Home, VillagersConfig.HomeRadius.Value);
            float hunger = m_nview.GetZDO().GetFloat(VillagerCharacter.KHunger, 100f);
            // A meal fills hunger to 100. Finding nothing still adds 30, capped at 100: hunger 50
            // becomes 80.
            m_nview.GetZDO().Set(VillagerCharacter.KHunger, food != null ? 100f : Mathf.Min(100f, hunger + 30f));
            if (DynastyPlugin.VerboseOn)
                DynastyPlugin.Log.LogInfo(food != null
                    ? "Villager " + _villager.VillagerName + " ate " + food + " from the stores."
                    : "Villager " + _villager.VillagerName + " found no food in the stores.");
        }

        // --- brain ---

        void Decide()
        {
            // A wanderer deep in talk stays put: otherwise they walk off mid-choice and your window closes.
            if (Recruitment.Wanderer.TalkingTo(_villager) != 0L)
            {
                // While a player is in a wanderer's recruitment talk, they hold still and face the
                // closest player within 12 m.
                SetActivity(VillagerActivity.Idle);
                _target = transform.position;
                var talker = Player.GetClosestPlayer(transform.position, 12f);
                if (talker != null) LookAt(talker.GetHeadPoint());
                return;
            }

            // Wanderers: no village, no home.
            if (_villager.IsWanderer) { DecideWanderer(); return; }

            // For settled villagers the checks below run in this order of precedence: threats,
            // working hours and breaks, bed or shelter when it is night or they are tired, a fire
            // in the evening, at night or in foul weather, and finally wandering near home. Each
            // branch sets the activity and target and returns.
            Vector3 home = _villager.Home;
            float radius = VillagersConfig.HomeRadius.Value;

            Character seen = null;
            // Only a living creature with monster AI outside the AnimalsVeg faction counts as an
            // enemy; anything else is dropped.
            Safe.Run("AI.FindEnemy", () => seen = FindEnemy());
            if (seen != null && (seen.IsDead() || seen.GetComponent<MonsterAI>() == null || seen.m_faction == Character.Faction.AnimalsVeg))
                seen = null;
            // Seeing an enemy within alarm range raises the village alarm, whether or not this
            // villager then fights.
            if (seen != null && Vector3.Distance(seen.transform.position, transform.position) < VillagersConfig.AlarmRange.Value)
            {
                VillageAlarm.Raise(seen, seen.transform.position, _villager.VillagerName);
                // A camp villager also calls the rest of the camp for help.
                if (!string.IsNullOrEmpty(_villager.CampId))
                    CampMaterializer.AskForHelp(_villager);
            }
            // Their own sighting wins over the village alarm near home.
            Character threat = seen ?? VillageAlarm.Near(home, radius);
            // With no current threat, they keep fighting or fleeing the same enemy for up to 6 s
            // after the last one, as long as it stays within 1.5 × the home radius.
            if (threat != null) _lastThreatTime = Time.time;
            else if (_activity == VillagerActivity.Fighting || _activity == VillagerActivity.Fleeing)
                if (_enemy != null && !_enemy.IsDead() && Time.time - _lastThreatTime < 6f
                    && Vector3.Distance(_enemy.transform.position, home) < radius * 1.5f) threat = _enemy;

            // Guards answer every threat; anyone else only reacts when it concerns them directly.
            if (threat != null && _villager.Job != VillagerJob.Guard)
            {
                // Non-guards drop the threat unless it targets them, it hurt them in the last 8 s,
                // it is within 4 m, or they are already fighting it.
                MonsterAI mon = threat.GetComponent<MonsterAI>();
                bool targetingMe = mon != null && mon.GetTargetCreature() == _villager;
                bool recentlyHurt = Time.time - _lastHurt < 8f;
                bool atHand = Vector3.Distance(threat.transform.position, transform.position) < 4f;
                bool engaged = _activity == VillagerActivity.Fighting && _enemy == threat;
                if (!targetingMe && !recentlyHurt && !atHand && !engaged) threat = null;
            }

            if (threat != null)
            {
                float threatDist = Vector3.Distance(threat.transform.position, transform.position);
                float threatFromHome = Vector3.Distance(threat.transform.position, home);
                // Hysteresis for retreat: with a retreat setting of 30%, a villager fights above
                // 30% health, but once fleeing needs more than 55% to turn back.
                float fightFloor = VillagersConfig.RetreatHealthPercent.Value + (_activity == VillagerActivity.Fleeing ? 25f : 0f);
                bool healthy = _villager.HealthPercent > fightFloor;
                // Threats more than 1.5 × the home radius from home are never fought, only fled
                // from.
                bool nearby = threatFromHome < radius * 1.5f;
                _reason = "threat " + threat.m_name + " " + threatDist.ToString("0") + " m away, armed " + _villager.IsArmed
                    + ", health " + _villager.HealthPercent.ToString("0") + "%";
                // Unarmed, they only take on something weak.
                bool weakEnough = threat.GetMaxHealth() <= 60f;
                // An unarmed villager only fights something with at most 60 max health.
                bool canFight = VillagersConfig.FightBack.Value && (_villager.IsArmed || weakEnough)
                    && healthy && nearby;
                if (canFight)
                {
                    _enemy = threat;
                    SetActivity(VillagerActivity.Fighting);
                    return;
                }
                bool threatNearHome = threatFromHome < radius;
                // They flee when the threat is within flee distance, when they are unarmed and the
                // threat is inside the home radius, or when they are too weak and it is within the
                // radius of them. Otherwise they carry on with normal life.
                if (threatDist < VillagersConfig.FleeDistance.Value || (!_villager.IsArmed && threatNearHome) || (!healthy && threatDist < radius))
                {
                    _enemy = threat;
                    SetActivity(VillagerActivity.Fleeing);
                    _target = threat.transform.position;
                    return;
                }
            }
            _enemy = null;

            // While they have no bed, a free one is looked for at most every 8 s.
            if (_bed == null && Time.time >= _nextBedLook)
            {
                _nextBedLook = Time.time + 8f;
                _bed = ClaimBed(home, radius);
            }

            bool night = EnvMan.IsNight();
            float day = EnvMan.instance != null ? EnvMan.instance.GetDayFraction() : 0.5f;
            // Evening is a day fraction of at least 0.66 that is not yet night.
            bool evening = !night && day >= 0.66f;                 // wind down before sundown
            bool foul = EnvMan.IsWet() || EnvMan.IsFreezing() || EnvMan.IsCold();
            var beds = VillagerPlaces.BedsNear(home, radius);
            // The bed list and fire lookup feed only the log reason here; the branches below look
            // them up again.
            var burning = VillagerPlaces.NearestBurningFire(home, radius);
            _reason = "night " + night + ", evening " + evening + ", weather " + foul + ", beds " + beds.Count
                + ", fire " + (burning != null ? "burning" : "none") + ", day " + day.ToString("0.00");
            // Proper rest cycle: tired ones heading to bed stay until rested (otherwise
            // they oscillate between walking and collapsing every few seconds).
            _exhausted = _villager.Energy < 10f || (_exhausted && _villager.Energy < 60f);
            // Exhaustion begins below 10 energy and lasts until energy passes 60. Without that gap
            // they would go to bed at 9 and get up again at 11.
            bool tired = _exhausted;

            // First light to evening is mostly working to build the place. Out of working hours,
            // those carrying something deposit it at home.
            if (VillagersConfig.EnableWork.Value)
            {
                // Working hours are daylight before evening, not freezing, and not exhausted.
                bool atWork = !night && !evening && !EnvMan.IsFreezing() && !tired;
                // A break of 90 s starts when the worker has been idle for over 15 s with no build
                // pending and no break already running.
                if (atWork && _activity == VillagerActivity.Working && _worker.IdleFor > 15f && Time.time > _breakEnd
                    && !_worker.BuildPending)
                {
                    _breakEnd = Time.time + 90f; _breakReason = _villager.Task;
                }
                // On a break they sit by the fire.
                if (atWork && Time.time < _breakEnd)
                {
                    // A break needs a burning fire; without one they fall through and go back to
                    // working.
                    Fireplace f = VillagerPlaces.NearestBurningFire(home, radius);
                    if (f != null)
                    {
                        _fire = f;
                        Vector3 bseat = SeatAt(f.transform.position);
                        // Once sat at the fire they stay AtFire even if they have been moved off
                        // the seat.
                        bool by = Close(bseat, 1.2f) || _activity == VillagerActivity.AtFire;
                        _onBreak = true;
                        SetActivity(by ? VillagerActivity.AtFire : VillagerActivity.GoingToFire);
                        _villager.SetTask("Taking a break (" + _breakReason.ToLowerInvariant() + ")");
                        _target = bseat;
                        return;
                    }
                }
                // A break that runs into the evening at the fire counts as arriving there for supper.
                bool supper = _onBreak && evening && _activity == VillagerActivity.AtFire;
                // _onBreak is true only during the decision that chose a break, so any other path
                // clears it here.
                _onBreak = false;
                // Outside working hours they still go out to unload what they carry, but only when
                // a chest near home has room.
                bool haulHome = !atWork && _worker.Carrying > 0 && Village.ChestWithRoom(home, radius, transform.position) != null;
                if (atWork || haulHome)  // deposit at home when there is nothing to go out for
                {
                    SetActivity(VillagerActivity.Working);
                    // depositOnly tells the worker to do nothing except unload.
                    bool depositOnly = !atWork;
                    Safe.Run("AI.Think", () => _worker.Think(depositOnly));
                    return;
                }
                // Staying AtFire does not pass through SetActivity's meal, so a break that runs
                // into the evening eats here.
                if (supper) EatMeal();
            }

            if (night || tired)
            {
                // At night the bed is claimed again on every decision, without the 8 s limit.
                _bed = ClaimBed(home, radius);
                if (_bed != null)
                {
                    // Within 1.6 m of the bed they sleep. Once asleep they stay asleep even after
                    // the pose has moved them.
                    SetActivity(Close(_bed.transform.position, 1.6f) || _activity == VillagerActivity.Sleeping
                        ? VillagerActivity.Sleeping : VillagerActivity.GoingToBed);
                    _target = _bed.transform.position;
                    return;
                }
                // No bed and no fire: go home, then shelter where they stand.
                if ((night || tired) && VillagerPlaces.NearestBurningFire(home, radius) == null)
                {
                    // With no bed and no fire, they first walk home as Idle and start sheltering
                    // within 6 m. When a fire is burning they fall through to the fire branch
                    // instead.
                    if (!Close(home, 6f) && _activity != VillagerActivity.Sheltering)
                    {
                        // Not home yet: walk there first.
                        SetActivity(VillagerActivity.Idle);
                        _target = home;
                        return;
                    }
                    SetActivity(VillagerActivity.Sheltering);
                    _target = transform.position;
                    return;
                }
            }

            // Evening, night or foul weather: sit by the fire.
            if (night || evening || foul)
            {
                _fire = VillagerPlaces.NearestBurningFire(home, radius);
                if (_fire != null)
                {
                    Vector3 seat = SeatAt(_fire.transform.position);
                    // A villager already sheltering counts as in place, so they are not sent back
                    // to the seat.
                    bool here = Close(seat, 1.2f) || _activity == VillagerActivity.AtFire || _activity == VillagerActivity.Sheltering;
                    // In foul weather during the day they shelter, and otherwise sit at the fire;
                    // both are resting states for energy and healing.
                    SetActivity(!here ? VillagerActivity.GoingToFire
                        : foul && !evening && !night ? VillagerActivity.Sheltering   // in bad weather by day: shelter
                        : VillagerActivity.AtFire);
                    _target = seat;
                    return;
                }
                // At night with no fire they idle toward home.
                if (night)
                {
                    SetActivity(VillagerActivity.Idle);
                    _target = home;
                    return;
                }
            }

            // Anything else: stroll around home. Act picks its own stroll spots, so this target is
            // only a placeholder.
            SetActivity(VillagerActivity.Wandering);
            _target = home;
        }

        /// <summary>
        /// The same idea as Decide for homeless wanderers: enemies, then minding a lost child, then
        /// talking to players, then sheltering at dusk, then travelling.
        /// </summary>
        void DecideWanderer()
        {
            var z = m_nview.GetZDO();

            // Called without Safe.Run here, so an exception from it ends the decision step for
            // this update.
            Character enemy = FindEnemy();
            // Minding a lost child: only what comes right up to them counts.
            Player minded = string.IsNullOrEmpty(QuestWorld.LostQuest(_villager))
                ? null : QuestWorld.FollowTarget(_villager);
            // While minding a lost child, only an enemy within 2.5 m counts.
            if (minded != null && enemy != null && Vector3.Distance(enemy.transform.position, transform.position) > 2.5f)
                enemy = null;

            // Same enemy filter as Decide, limited to flee distance.
            if (enemy != null && !enemy.IsDead() && enemy.GetComponent<MonsterAI>() != null
                && enemy.m_faction != Character.Faction.AnimalsVeg
                && Vector3.Distance(enemy.transform.position, transform.position) < VillagersConfig.FleeDistance.Value)
            {
                _enemy = enemy;
                // Armed, healthy and facing something weak: fight. Otherwise run.
                bool confident = _villager.IsArmed && _villager.HealthPercent > 50f
                    && enemy.GetMaxHealth() <= 60f;
                // The target is the enemy's position; Fight itself reads _enemy.
                SetActivity(confident ? VillagerActivity.Fighting : VillagerActivity.Fleeing);
                _target = enemy.transform.position;
                return;
            }
            _enemy = null;

            // _following is set again below only when they actually have to move to keep up; Act
            // then runs and checks for being stuck.
            _following = false;
            if (!string.IsNullOrEmpty(QuestWorld.LostQuest(_villager)))
            {
                // Minding a lost child: stay close, and leave only when the lad does.
                var lad = QuestWorld.FollowTarget(_villager);
                // They follow when the child is more than 3.5 m away and wait otherwise. Act runs
                // while the target is more than 8 m away.
                if (lad != null && Vector3.Distance(lad.transform.position, transform.position) > 3.5f)
                {
                    _following = true; _reason = "following " + lad.GetPlayerName();
                    SetActivity(VillagerActivity.Idle); _target = lad.transform.position;
                }
                else
                {
                    // If the follow target is missing, they shelter where they stand.
                    SetActivity(lad != null ? VillagerActivity.Idle : VillagerActivity.Sheltering);
                    _target = transform.position; if (lad != null) LookAt(lad.GetHeadPoint());
                }
                return;
            }

            // Talked to (or invited) and within a few metres: stay and talk.
            Player talk = Player.GetClosestPlayer(transform.position, 6f);
            // Any player within 6 m, or an active recruitment talk, keeps them standing and facing
            // the player.
            if (Recruitment.Wanderer.TalkingTo(_villager) != 0L || talk != null)
            {
                SetActivity(VillagerActivity.Idle);
                _target = transform.position;
                if (talk != null) LookAt(talk.GetHeadPoint());
                return;
            }

            // At night, or from a day fraction of 0.7, they sit down where they are.
            if (EnvMan.IsNight() || (EnvMan.instance != null && EnvMan.instance.GetDayFraction() >= 0.7f))
            {
                SetActivity(VillagerActivity.Sheltering); _target = transform.position; return;
            }

            // Now and then they pick a new place to travel to.
            Vector3 dest = z.GetVec3("vdyn_dest", Vector3.zero);
            // The destination is kept on the ZDO, with Vector3.zero meaning none. A new one is
            // chosen when none is set, when they are within 5 m of it, or when 240 s have passed
            // since the last pick.
            if (dest == Vector3.zero || Close(dest, 5f) || Time.time - _destPicked > 240f)
            {
                for (int t = 0; t < 12; t++)
                {
                    // Up to 12 random bearings at 60–140 m are tried. If none passes GoodSpot, the
                    // old destination stays.
                    Vector3 cand = transform.position + Quaternion.Euler(0, Random.Range(0f, 360f), 0) * Vector3.forward * Random.Range(60f, 140f);
                    if (!Recruitment.WandererSpawner.GoodSpot(cand)) continue;
                    cand.y = ZoneSystem.instance.GetGroundHeight(cand);
                    // The destination is also written as their home, so code that reads the home
                    // point follows the journey.
                    dest = cand; z.Set("vdyn_dest", dest); z.Set(VillagerCharacter.KHome, dest); _destPicked = Time.time;
                    break;
                }
            }
            _reason = "travelling";
            SetActivity(VillagerActivity.Idle);
            // With no destination they simply stand.
            _target = dest == Vector3.zero ? transform.position : dest;
        }

        /// <summary>Their own free bed, else one placed near home (claimed by writing its ID on themselves),
        /// else one already near.</summary>
        Bed ClaimBed(Vector3 home, float range)
        {
            // Their own recorded bed is kept if it is still loaded and not owned by a player.
            // Otherwise the first bed near home that no other villager has recorded and no player
            // owns is claimed. If nothing qualifies the result is null.
            ZDO zdo = m_nview.GetZDO();

            ZDOID mine = VillagerCharacter.BedId(zdo);
            if (mine != ZDOID.None && ZNetScene.instance != null)
            {
                var obj = ZNetScene.instance.FindInstance(mine);
                Bed mineBed = obj != null ? obj.GetComponent<Bed>() : null;
                if (mineBed != null && !VillagerPlaces.PlayersOwn(mineBed)) return mineBed;
            }

            foreach (var bed in VillagerPlaces.BedsNear(home, range))
            {
                var nv = bed.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) continue;
                ZDOID id = nv.GetZDO().m_uid;
                // Writing the bed's ID onto this villager's ZDO is the claim; other villagers see
                // it through BedTakenByOther.
                if (BedTakenByOther(id) || VillagerPlaces.PlayersOwn(bed)) continue;
                VillagerCharacter.SetBed(zdo, bed);
                return bed;
            }
            return null;
        }

        bool BedTakenByOther(ZDOID bed)
        {
            // A linear scan of every villager's recorded bed ID, skipping this one.
            foreach (var v in VillagerCharacter.All)
            {
                if (v == null || v == _villager) continue;
                var nv = v.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid() && VillagerCharacter.BedId(nv.GetZDO()) == bed) return true;
            }
            return false;
        }

        /// <summary>A seat a little way from the fire, spread around it so villagers don't stack.</summary>
        Vector3 SeatAt(Vector3 fire)
        {
            // Fixed seat per villager, spread around the fire (a per-frame angle made them wander in
            // circles forever, trying to reach a seat that walked with them).
            float a = Mathf.Abs(m_nview.GetZDO().m_uid.GetHashCode()) % 8 * Mathf.PI * 2f / 8f;
            // Each villager has a fixed seat: the absolute hash of their ZDO ID modulo 8 picks one
            // of eight angles 45 degrees apart, 2.2 m from the fire. A remainder of 3 gives 135
            // degrees.
            return fire + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * 2.2f;
        }

        /// <summary>Each villager acts a little differently, so the pairs and threesomes that wait on
        /// each other do not stop together every time: some drop what they are doing first, some
        /// finish it. A stable, personal number from 2 to 26 seconds.</summary>
        float PersonalDelay
        {
            // Example: a name whose absolute hash modulo 2400 is 1250 waits 2 + 12.5 = 14.5 s.
            get { return 2f + (Mathf.Abs(_villager.VillagerName.GetHashCode()) % 2400) / 100f; }
        }

        void SetActivity(VillagerActivity a)
        {
            // Repeating the current activity does nothing, so none of the side effects below run
            // twice.
            if (a == _activity) return;
            // Heading for bed or the fire waits a moment, differently for every villager.
            if (a == VillagerActivity.GoingToBed || a == VillagerActivity.GoingToFire)
            {
                // Only villagers who are working, wandering or idle wait before heading to bed or
                // the fire. Urgent states such as fleeing switch at once.
                if (_activity == VillagerActivity.Working || _activity == VillagerActivity.Wandering || _activity == VillagerActivity.Idle)
                {
                    // The wait is timed from the first request. Decide asks again each second, so
                    // the switch lands on the first decision after PersonalDelay has passed.
                    if (_wantActivity != a) { _wantActivity = a; _wantSince = Time.time; }
                    if (Time.time - _wantSince < PersonalDelay) return;
                }
            }
            // Any change that goes through clears the pending request.
            _wantActivity = VillagerActivity.Idle;
            VillagerActivity prev = _activity;
            if (_activity == VillagerActivity.Fighting && DynastyPlugin.VerboseOn)
                DynastyPlugin.Log.LogInfo("Villager " + _villager.VillagerName + ": swung " + _swingsMade + " times ("
                    + _swingsTried + " tries), health " + _villager.HealthPercent.ToString("0") + "%.");
            _swingsTried = _swingsMade = 0;
            if (DynastyPlugin.VerboseOn)
                DynastyPlugin.Log.LogInfo("Villager " + _villager.VillagerName + ": " + _activity + " -> " + a
                    + " (" + _reason + ")");
            _activity = a;
            // Detaching only when leaving the resting states keeps a switch between AtFire and
            // Sheltering seated.
            if (_attached && a != VillagerActivity.Sleeping && a != VillagerActivity.AtFire && a != VillagerActivity.Sheltering)
                Detach();

            // Arriving at the fire for the evening means a meal; a break visit does not.
            if (a == VillagerActivity.AtFire && prev != VillagerActivity.AtFire && !_onBreak) EatMeal();   // supper, not a break's biscuit
            // The activity is also stored on the ZDO as an int.
            m_nview.GetZDO().Set(VillagerCharacter.KActivity, (int)a);
            // Leaving work resets the worker task and clears the task label.
            if (prev == VillagerActivity.Working) { _worker.Reset(); _villager.SetTask(""); }
            // The stuck baseline restarts, so the old activity's lack of movement is not counted
            // against the new one.
            _stuckCount = 0;
            _stuckCheckTime = Time.time;
            _stuckCheckPos = transform.position;
        }

        // --- acting ---

        void Act(float dt)
        {
            // Fleeing or fighting: they run.
            if (_activity == VillagerActivity.Fleeing || _activity == VillagerActivity.Fighting)
                _villager.SetWalk(false);
            // Runs on every update. Each case first clears a posed state when it needs to move,
            // and opens doors before moving.
            switch (_activity)
            {
                case VillagerActivity.Fleeing:
                    Detach(); HandleDoors(); RunToSafety(dt); return;
                case VillagerActivity.Fighting:
                    Detach(); HandleDoors(); Fight(dt); return;
                case VillagerActivity.Sleeping:
                    // A sleeper whose bed is gone forces a fresh decision on the next update.
                    if (_bed == null) { _nextThink = 0; return; }
                    // The bed's spawn point is preferred as the pose position, with the bed's own
                    // transform as the fallback.
                    if (!_attached) Attach(_bed.m_spawnPoint != null ? _bed.m_spawnPoint : _bed.transform, "attach_bed");
                    HoldAttached();
                    return;
                case VillagerActivity.AtFire:
                case VillagerActivity.Sheltering:
                    // They sit where they stand, posing only once; HoldAttached then keeps them
                    // still.
                    if (!_attached)
                    {
                        // Sit down where they are, facing the fire if there is one.
                        StopMoving();
                        if (_fire != null) LookAt(_fire.transform.position);
                        Attach(null, "emote_sit");
                    }
                    HoldAttached();
                    return;
                case VillagerActivity.GoingToFire:
                case VillagerActivity.GoingToBed:
                    Detach();
                    HandleDoors();
                    // Arrival uses a 0.8 m tolerance and forces a new decision, so they switch to
                    // sleeping or sitting straight away.
                    if (SmartMove(dt, _target, 0.8f, false)) { _nextThink = 0; } // arrived: choose again
                    CheckStuck();
                    return;
                case VillagerActivity.Working:
                    Detach();
                    HandleDoors();
                    _worker.Act(dt);
                    return;
                case VillagerActivity.Wandering:
                    Detach();
                    // A new stroll spot is chosen every 10–22 s, or when none is set, between 3 m
                    // and the wander radius from home.
                    if (Time.time > _nextStroll || _strollTo == Vector3.zero)
                    {
                        // Only the timer is reset here; if all six tries fail, the previous spot
                        // is kept.
                        _nextStroll = Time.time + Random.Range(10f, 22f);
                        // Aim somewhere new around the home, away from any fire.
                        for (int t = 0; t < 6; t++)
                        {
                            Vector3 spot = _villager.Home + Quaternion.Euler(0, Random.Range(0f, 360f), 0) * Vector3.forward
                                * Random.Range(3f, VillagersConfig.WanderRadius.Value);
                            spot.y = ZoneSystem.instance.GetGroundHeight(spot);
                            // With a near-zero direction, AroundFire can only return a point for a
                            // spot within 1.1 m of a burning fire, so this rejects spots on top of
                            // fires.
                            if (AroundFire(spot, spot + Vector3.forward * 0.01f) != null) continue;
                            _strollTo = spot; break;
                        }
                    }
                    // One steady walk there, not a succession of nearby spots.
                    if (_strollTo != Vector3.zero) SmartMove(dt, _strollTo, 1.0f, false);
                    // The stroll keeps going even after arrival, until the timer picks a new spot.
                    return;

                default:
                    Detach();
                    // Used by Idle and any other activity without its own case: they move only
                    // when more than 3 m away and stop at 2 m.
                    if (!Close(_target, 3f))
                    {
                        // When following, they run only while more than 8 m behind.
                        SmartMove(dt, _target, 2f, _following && !Close(_target, 8f));   // keep up with you
                        // Following: don't let them get stuck behind.
                        if (_following) CheckStuck();
                    }
                    else StopMoving();
                    return;
            }
        }

        void Fight(float dt)
        {
            // A dead or missing enemy ends the fight and forces a fresh decision at once.
            if (_enemy == null || _enemy.IsDead())
            {
                if (_enemy != null && DynastyPlugin.VerboseOn) DynastyPlugin.Log.LogInfo("Villager " + _villager.VillagerName + ": enemy down.");
                _enemy = null;
                StopMoving();
                _nextThink = 0;
                return;
            }

            ItemDrop.ItemData weapon = _villager.GetCurrentWeapon();
            // The weapon's AI attack range is used, with 2 m when it has none. The result is then
            // clamped to 1.5–3 m: a range of 10 becomes 3.
            float range = weapon != null && weapon.m_shared.m_aiAttackRange > 0 ? weapon.m_shared.m_aiAttackRange : 2f;
            // Monster weapons have an absurd aiAttackRange and would attack hugely off. Clamp it
            // to a believable reach so they turn and swing within a few metres.
            range = Mathf.Clamp(range, 1.5f, 3f);
            // Example with a 2 m range: they approach while more than 1.5 m away, aiming for 1.2
            // m, and may swing within 2.5 m.
            Vector3 enemyPos = _enemy.transform.position;
            float dist = Vector3.Distance(transform.position, enemyPos);

            // Close to the edge of reach: a step or two in, not a full charge across the island.
            if (dist > range * 0.75f)
                MoveTo(dt, enemyPos, range * 0.6f, true);
            else
                StopMoving();

            // Out of reach, there is no turning or swinging this update.
            if (dist > range + 0.5f) return;

            // Face the enemy, then swing.
            LookAt(_enemy.GetCenterPoint());
            // Turning is also done directly at 720 degrees per second, so they face the enemy
            // within a fraction of a second.
            Vector3 faceDir = enemyPos - transform.position; faceDir.y = 0;
            if (faceDir.sqrMagnitude > 0.01f)
                transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(faceDir), 720f * dt);

            // A swing needs them to face within 45 degrees (or stand on the enemy), the cooldown
            // to have passed, and no attack to be under way.
            if ((faceDir.sqrMagnitude < 0.01f || Vector3.Angle(transform.forward, faceDir) < 45f)
                && Time.time >= _nextAttack && !_villager.InAttack())
            {
                _swingsTried++;
                // Only a swing that starts counts, and only it wears the weapon, sets the cooldown
                // and trains the skill.
                if (_villager.StartAttack(_enemy, false))
                {
                    _swingsMade++;
                    _villager.WearWeapon();
                    // The weapon's own swing rate, scaled down as they get more practised.
                    float baseInterval = weapon != null && weapon.m_shared.m_aiAttackInterval > 0 ? weapon.m_shared.m_aiAttackInterval : 1.5f;
                    // Example: an interval of 1.5 at skill 50 gives Lerp(1.8, 1.0, 0.5) = 1.4, a
                    // 2.1 s cooldown. Intervals below 1 s are raised to 1 first.
                    float skillFactor = Mathf.Lerp(1.8f, 1.0f, _villager.CombatSkill / 100f);
                    _nextAttack = Time.time + Mathf.Max(1.0f, baseInterval) * skillFactor;
                    // Skill grows by 0.5 per swing started, which also raises max health in
                    // UpdateNeeds.
                    _villager.AddSkill(0.5f);
                }
            }
        }

        void RunToSafety(float dt)
        {
            // Without a live enemy, the last target position stands in for the threat.
            Vector3 threat = _enemy != null ? _enemy.transform.position : _target;
            // Their own bed counts as home when they have one.
            Vector3 home = _bed != null ? _bed.transform.position : _villager.Home;
            // They run home when home is more than 10 m from the threat and they are not yet
            // within 2 m of it.
            if (Vector3.Distance(home, threat) > 10f && !Close(home, 2f))
            {
                MoveTo(dt, home, 1.5f, true);
                CheckStuck();
                return;
            }
            // Otherwise they run from the threat while it is within flee distance, and stand still
            // beyond it.
            if (Vector3.Distance(transform.position, threat) < VillagersConfig.FleeDistance.Value)
                Flee(dt, threat);
            else
                StopMoving();
        }

        // --- doors ---

        void HandleDoors()
        {
            // Doors are closed on every update; finding new ones runs only every 0.4 s.
            CloseDoorsBehind();
            if (Time.time < _nextDoorCheck) return;   // no need to look for doors every frame
            _nextDoorCheck = Time.time + 0.4f;

            // A 1.3 m sphere centred 1 m ahead and 1 m up catches doors they are about to walk
            // into, ignoring triggers.
            int count = Physics.OverlapSphereNonAlloc(transform.position + transform.forward * 1f + Vector3.up, 1.3f, DoorHits, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                Door door = DoorHits[i] != null ? DoorHits[i].GetComponentInParent<Door>() : null;
                // Doors that need a key are left alone.
                if (door == null || door.m_keyItem != null) continue;
                ZNetView nv = door.GetComponent<ZNetView>();
                // Only closed doors, state 0, are opened. The state written below is read back at
                // once, so a door with several colliders is not opened and listed twice in one
                // scan.
                if (nv == null || !nv.IsValid() || nv.GetZDO().GetInt("state", 0) != 0) continue;
                // Ownership is claimed so this client may write the door's state.
                nv.ClaimOwnership();
                // The sign picks the opening direction: 1 when the villager is behind the door's
                // forward side, −1 in front, so it swings away from them.
                bool pushIn = Vector3.Dot(door.transform.forward, transform.position - door.transform.position) < 0;
                nv.GetZDO().Set("state", pushIn ? 1 : -1);
                Safe.Run("Villager.DoorFx", () =>
                    door.m_openEffects.Create(door.transform.position, door.transform.rotation, null, 1f, -1, default(ZDOID)));
                _openedDoors.Add(new KeyValuePair<Door, float>(door, Time.time));
            }
        }

        void CloseDoorsBehind()
        {
            // Walks backwards so RemoveAt does not skip entries.
            for (int i = _openedDoors.Count - 1; i >= 0; i--)
            {
                Door door = _openedDoors[i].Key;
                if (door == null) { _openedDoors.RemoveAt(i); continue; }
                // A door stays open for at least 5 s.
                if (Time.time - _openedDoors[i].Value < 5f) continue;          // give them time to walk through
                // Anyone within 3 m keeps it open, including the villager who opened it.
                if (SomeoneNear(door.transform.position, 3f)) continue;        // leave it if anyone is still close
                ZNetView nv = door.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid())
                {
                    nv.ClaimOwnership();
                    nv.GetZDO().Set("state", 0);
                    Safe.Run("Villager.DoorFx", () =>
                        door.m_closeEffects.Create(door.transform.position, door.transform.rotation, null, 1f, -1, default(ZDOID)));
                }
                // The entry is dropped even when the network view is gone, so a vanished door is
                // not retried.
                _openedDoors.RemoveAt(i);
            }
        }

        static bool SomeoneNear(Vector3 p, float d)
        {
            // Checks every villager and every player, this villager included, within distance d.
            foreach (var v in VillagerCharacter.All)
                if (v != null && (v.transform.position - p).sqrMagnitude < d * d) return true;
            foreach (var pl in Player.GetAllPlayers())
                if (pl != null && (pl.transform.position - p).sqrMagnitude < d * d) return true;
            return false;
        }

        // --- attach ---

        void Attach(Transform point, string anim)
        {
            // Without a point they pose where they stand.
            if (point != null)
            {
                transform.position = point.position;
                transform.rotation = point.rotation;
            }
            if (_rb != null)
            {
                // The current constraints are saved before freezing everything, so Detach can put
                // them back.
                _savedConstraints = _rb.constraints;
                _rb.constraints = RigidbodyConstraints.FreezeAll;
            }
            // The animator bool is only set when an animator exists, but the pose is recorded
            // either way.
            if (m_animator != null) m_animator.SetBool(anim, true);
            _attachAnim = anim;
            _attached = true;
        }

        void HoldAttached()
        {
            // FreezeAll already keeps them in their bed or by the fire; just make sure they aren't walking.
            StopMoving();
        }

        void Detach()
        {
            // Does nothing unless attached, so every act case can call it freely.
            if (!_attached) return;
            if (_attachAnim != null && m_animator != null) m_animator.SetBool(_attachAnim, false);
            if (_rb != null) _rb.constraints = _savedConstraints;
            // Leaving a bed moves them 0.6 m forward and 0.3 m up so they do not start inside the
            // bed.
            if (_attachAnim == "attach_bed") transform.position += transform.forward * 0.6f + Vector3.up * 0.3f;
            _attached = false;
            _attachAnim = null;
        }

        // --- anti-stuck ---

        void CheckStuck()
        {
            // Movement is judged over windows of at least 6 s.
            if (Time.time - _stuckCheckTime < 6f) return;
            float moved = Vector3.Distance(transform.position, _stuckCheckPos);
            _stuckCheckTime = Time.time;
            _stuckCheckPos = transform.position;

            // Moving more than 0.6 m in a window resets the count.
            if (moved > 0.6f) { _stuckCount = 0; return; }
            _stuckCount++;

            // Three still windows in a row, about 18 s, move them to _target when it is within 30
            // m. _target is whatever the decision step last set, not a route waypoint.
            if (_stuckCount >= 3 && Vector3.Distance(transform.position, _target) < 30f)
            {
                if (DynastyPlugin.VerboseOn) DynastyPlugin.Log.LogInfo(_villager.VillagerName + " was stuck; moving them to their destination.");
                transform.position = _target + Vector3.up * 0.2f;
                _stuckCount = 0;
            }
        }

        bool Close(Vector3 p, float d)
        {
            // A full 3D distance check, so height differences count too.
            return (transform.position - p).sqrMagnitude < d * d;
        }

        /// <summary>A plain-text state report.</summary>
        internal string Describe()
        {
            // A one-line status summary that includes the worker's own description.
            return _villager.VillagerName + ": " + _activity + ", health " + _villager.GetHealth().ToString("0")
                + "/" + _villager.GetMaxHealth().ToString("0") + ", armed " + _villager.IsArmed
                + ", skill " + _villager.CombatSkill.ToString("0") + ", hunger " + _villager.Hunger.ToString("0")
                + "%, energy " + _villager.Energy.ToString("0") + "%, " + "bed " + (_bed != null ? "yes" : "no")
                + ", " + Vector3.Distance(transform.position, _villager.Home).ToString("0") + " m from home, job " + _villager.Job + ", work " + _worker.Describe();
        }
    }
}
