using System;
using System.Collections.Generic;
using UnityEngine;
using ValheimDynasty.Core;
using ValheimDynasty.Villages;

namespace ValheimDynasty.Villagers
{
    /// <summary>The jobs themselves. One step at a time rather than one big routine: every step carries its
    /// own failure exit and Think() gives up on anything that's gone on too long.</summary>
    internal sealed partial class VillagerWorker
    {
        /// <summary>
        /// The agent that moves, stops and turns this hand. Every walk in the steps below goes
        /// through it.
        /// </summary>
        private readonly VillagerAI _ai;
        private readonly VillagerCharacter _v;
        private Step _step;
        private float _stepStart;
        private float _timer;
        private float _nextSwing;
        /// <summary>
        /// Time to read the target's health back after a swing. 0 means no check is pending.
        /// </summary>
        private float _hitCheckAt;
        private float _healthBefore;
        /// <summary>
        /// Counts swings in a row that left the target's health unchanged. At five the hand
        /// switches to hitting directly.
        /// </summary>
        private int _noDamageSwings;
        /// <summary>
        /// Set once swings stop landing on _directFor, and cleared whenever the target changes.
        /// </summary>
        bool _directDamage;
        GameObject _directFor;
        float _restUntil;
        /// <summary>
        /// -1 while no direct hit is queued. Any later time fires one from ActChop.
        /// </summary>
        private float _directHitAt = -1f;

        // Where the current step began, so a step that ran too long can tell whether the hand ever got
        // anywhere at all.
        Vector3 _stepStartPos;

        /// <summary>
        /// Busy covers every step except None and Idle, so Patrol also falls under Think's give-up
        /// window.
        /// </summary>
        enum Step { None, Pick, Chop, Collect, Deposit, Craft, Build, Hunt, Patrol, Idle, Repair, Plant, Cultivate, Fuel, Cook, Level, Withdraw, Smelt }

        Pickable _pickable;
        GameObject _target;
        ItemDrop _drop;
        Container _chest;
        Recipe _recipe;
        CraftingStation _station;
        GameObject _buildPrefab;
        Vector3 _buildPos;
        Character _prey;
        Vector3 _lootPoint;
        float _lootUntil;
        ItemDrop.ItemData _repairItem;
        bool _harvest;
        bool _wasTree;
        Farming.Crop _plantCrop;
        Vector3 _plantPos;
        private float _ignoreReset;
        /// <summary>
        /// Instance ids of things given up on, so the next pick skips them. Think wipes the set
        /// every two minutes.
        /// </summary>
        private readonly HashSet<int> _ignore = new HashSet<int>();
        private readonly List<Vector3> _replantCrops = new List<Vector3>();
        private readonly List<Vector3> _replantTrees = new List<Vector3>();

        /// <summary>
        /// The plain materials any hand may go out for, even past the work radius.
        /// </summary>
        private static readonly HashSet<string> Basics = new HashSet<string> { "Wood", "Stone", "Flint" };

        // Which item each hand is out fetching for the village, and until when; keyed by the villager.
        private static readonly Dictionary<int, KeyValuePair<string, float>> Fetch =
            new Dictionary<int, KeyValuePair<string, float>>();

        public VillagerWorker(VillagerAI ai, VillagerCharacter v) { _ai = ai; _v = v; }

        Vector3 Home { get { return _v.Home; } }
        float HomeRange { get { return VillagersConfig.HomeRadius.Value; } }
        float WorkRange { get { return VillagersConfig.WorkRadius.Value; } }
        /// <summary>
        /// The work radius times 1.6, held between 70 and 90 m. A radius of 40 gives 70, 50 gives
        /// 80, and 60 or more gives 90.
        /// </summary>
        float FarRange { get { return Mathf.Clamp(WorkRange * 1.6f, 70f, 90f); } }
        Inventory Inv { get { return _v.GetInventory(); } }
        public bool Busy { get { return _step != Step.None && _step != Step.Idle; } }

        // One key per ten-metre cell of the home spot.
        long VillageKey { get { return (long)Mathf.RoundToInt(Home.x / 10f) << 32 ^ (uint)Mathf.RoundToInt(Home.z / 10f); } }

        /// <summary>
        /// Stamped only when Think turns the hand idle from some other step.
        /// </summary>
        private float _idleSince = float.MaxValue;

        /// <summary>Seconds the hand has had nothing to do, or 0 while it's working.</summary>
        public float IdleFor { get { return _step == Step.Idle ? Time.time - _idleSince : 0f; } }

        /// <summary>Why a hand finds nothing to go after, by trade, rather than a bare "nothing to do".</summary>
        private string IdleReason()
        {
            // Each trade names the first thing in its way: a missing tool, then a full store, then
            // nothing in reach.
            switch (_v.Job)
            {
                case VillagerJob.Woodcutter:
                    if (ToolTier(Skills.SkillType.Axes) < 0f) return "Needs an axe";
                    if (Plenty("Wood")) return "Plenty of wood stored";
                    return "No trees left in reach";
                case VillagerJob.Miner:
                    if (ToolTier(Skills.SkillType.Pickaxes) < 0f) return "Needs a pickaxe (antler pickaxe after Eikthyr)";
                    return "No rock in reach";
                case VillagerJob.Hunter:
                    return "No game nearby";
                case VillagerJob.Farmer:
                    if (!HaveCultivator()) return "Needs a cultivator to farm";
                    return "Field planted; waiting for the crops";
                case VillagerJob.Cook:
                    return "Nothing to cook (bring raw meat)";
                case VillagerJob.Guard:
                    return "On guard";
                default:
                    return "Everything nearby is gathered";
            }
        }

        /// <summary>How many items this villager is carrying, worn and kept gear excluded.</summary>
        public int Carrying
        {
            get
            {
                int w = 0;
                foreach (var item in Inv.GetAllItems())
                    if (!item.m_equipped && !VillagerCharacter.IsKeptGear(item)) w += item.m_stack;   // a pickaxe at hand isn't a load
                return w;
            }
        }

        /// <summary>
        /// Lets go of everything this hand holds: the smelter reservation, the fetch claim, the
        /// building slot and the target reservations. Other hands can then take them, and the step
        /// goes back to None.
        /// </summary>
        public void Reset()
        {
            _gearPick = null;
            // Release() doesn't free the smelter, so it is let go here.
            if (_smelter != null)
            {
                WorldScan.Release(_smelter, _ai);
                _smelter = null;
            }
            Fetch.Remove(_v.GetInstanceID());

            _clearing = false;

            Building.Remove(_v.GetInstanceID());
            Release();
            _step = Step.None;
        }

        /// <summary>
        /// The checks run in priority order, and the first one that starts a step ends the call.
        /// With depositOnly the hand only stores its load and then rests.
        /// </summary>
        public void Think(bool depositOnly)
        {
            // The ignore list is forgotten every 120 s, so a thing given up on gets another try
            // later.
            if (Time.time > _ignoreReset) { _ignore.Clear(); _ignoreReset = Time.time + 120f; }

            // A step that has run past its window without finishing is given up.
            if (Busy && Time.time - _stepStart > (_step == Step.Chop ? 120f : _step == Step.Level || _step == Step.Build ? 90f : 75f))
            {
                // The give-up windows are 120 s for Chop, 90 s for Level and Build, and 75 s for
                // the rest.
                if (DynastyPlugin.VerboseOn)
                {
                    var spot = _step == Step.Deposit && _chest != null ? _chest.transform.position :
                               _step == Step.Level ? _levelAt :
                               _step == Step.Build ? _buildPos :
                               _target != null ? (Vector3?)_target.transform.position : null;
                    DynastyPlugin.Log.LogInfo("Villager " + _v.VillagerName + ": gave up on " + _step + " (took too long). At " +
                        _v.transform.position.ToString("F1") + (spot.HasValue ? ", going to " + spot.Value.ToString("F1") : "") + ".");
                }
                // the thing it couldn't get done, not the next one it walks to
                if (_step == Step.Deposit && _chest != null) _ignore.Add(_chest.GetInstanceID());
                // Moving less than 4 m over the whole step while more than 10 m from home counts
                // as stuck.
                Vector3 p = _v.transform.position;
                if ((p - _stepStartPos).magnitude < 4f && (p - Home).magnitude > 10f)
                {
                    // Stood still the whole step well away from home: stuck, so the hand is put back in town.
                    Vector3 inTown = Home + new Vector3(UnityEngine.Random.Range(-3f, 3f), 0f,
                        UnityEngine.Random.Range(-3f, 3f));
                    // Placed 0.2 m above the ground, within 3 m of home on each axis.
                    inTown.y = ZoneSystem.instance.GetGroundHeight(inTown) + 0.2f;
                    _ai.WStop();
                    _v.transform.position = inTown;
                    if (DynastyPlugin.VerboseOn)
                        DynastyPlugin.Log.LogInfo("Villager " + _v.VillagerName + " was stuck at " + p.ToString("F0") + "; made their way back to town.");
                }
                // Whatever the step was after is skipped on the next picks, so the hand doesn't
                // walk straight back to it.
                if (_target  != null) _ignore.Add(_target.GetInstanceID());
                if (_pickable != null) _ignore.Add(_pickable.GetInstanceID());
                if (_drop    != null) _ignore.Add(_drop.GetInstanceID());
                // Reset leaves the step at None, so the Busy check below lets a new choice happen
                // in this same call.
                Reset();
            }

            if (Busy) return;

            // A short rest after heavy work.
            if (Time.time < _restUntil) { if (_step != Step.Idle) { _idleSince = Time.time; Begin(Step.Idle, "Taking a breather"); } return; }

            if (depositOnly)
            {
                // Bedtime: store whatever is carried and stop there, rather than going out to work in the night.
                if (Carrying > 0 && P("TryDeposit", () => TryDeposit())) return;
                // While Idle, Act only wanders near home.
                if (_step != Step.Idle) _idleSince = Time.time;
                Begin(Step.Idle, "Done for the day");
                return;
            }

            // The hold on build material lapses 240 s after the withdrawal that set it.
            if (_carryingForBuild && Time.time > _carryingForBuildUntil) _carryingForBuild = false;
            // Material taken out of the stores for a build stays in the pockets until it's used.
            bool full = !_carryingForBuild && Carrying >= VillagersConfig.DepositAt.Value || !Inv.HaveEmptySlot();
            // && binds tighter than ||, so a hand with no empty slot is full even while it holds
            // build material.
            if (full && P("TryDeposit", () => TryDeposit())) return;

            // ----- every chest full: build another one
            if (full && P("TryOverflowChest", () => TryOverflowChest())) return;

            // With smart towns on, choices are scored instead. Everything below this line is the
            // fixed order used without them.
            if (VillagersConfig.SmartTowns.Value) { P("ThinkSmart", () => { ThinkSmart(full); return true; }); return; }
            // Loose items in town are only collected while there's room for them.
            if (!full && P("TryCollectTown", () => TryCollectTown())) return;
            // The ground under the building core is levelled before anything is built.
            if (P("TryLevel", () => TryLevel(coreOnly: true))) return;

            if (VillagersConfig.AutoBuild.Value && P("TryBuildBasics", () => TryBuildBasics())) return;
            // A site short of materials sends the hand out after them.
            if (BuildPending && P("TryGatherForBuild", () => TryGatherForBuild())) return;

            if (P("TryClearTown", () => TryClearTown(coreOnly: true))) return;
            // TryEquipBest always returns false, so it only swaps tools and the chain goes on.
            if (P("TryEquipBest", () => TryEquipBest())) return;
            if (P("TryRepair", () => TryRepair())) return;
            if (P("TryCraftTool", () => TryCraftTool())) return;
            if (P("TryArmUp", () => TryArmUp())) return;
            if (P("TryToolkit", () => TryToolkit())) return;
            if (P("TryMakeMaterial", () => TryMakeMaterial())) return;
            if (P("TrySmelt", () => TrySmelt())) return;
            if (P("TryLoot", () => TryLoot())) return;
            // Fetch a wanted item, but only by way of the hand's own trade for now.
            if (P("TryFetchWanted", () => TryFetchWanted(true))) return;

            // ----- a job of their own, which several can share between them
            switch (_v.Job)
            {
                case VillagerJob.Woodcutter:
                    if (P("TryReplantTree", () => TryReplantTree())) return;
                    if (!Plenty("Wood"))
                    {
                        if (P("TryChopWood", () => TryChopWood(WorkRange))) return;
                        if (P("TryPlantGrove", () => TryPlantGrove())) return;   // young trees wherever there's ground and wood to spare
                        // The far range is tried only after near trees and a new grove have both
                        // failed.
                        if (P("TryChopWood", () => TryChopWood(FarRange))) return;
                    }
                    // Plenty of wood stored: plant trees instead of standing idle.
                    if (P("TryPlantGrove", () => TryPlantGrove())) return;
                    break;
                case VillagerJob.Farmer:
                    if (P("TryFarm", () => TryFarm())) return;
                    if (P("TryPlantGrove", () => TryPlantGrove())) return;
                    break;
                case VillagerJob.Cook:
                    if (P("TryCook", () => TryCook())) return;
                    if (P("TryGather", () => TryGather(FoodItems, WorkRange))) return;
                    break;
                case VillagerJob.Miner:
                    if (P("TryMine", () => TryMine(WorkRange))) return;
                    if (P("TryMine", () => TryMine(FarRange))) return;
                    break;
                case VillagerJob.Hunter:
                    if (P("TryHunt", () => TryHunt(WorkRange))) return;
                    if (P("TryHunt", () => TryHunt(FarRange))) return;
                    break;
                case VillagerJob.Guard:
                    // A guard never reaches the general work below.
                    Begin(Step.Patrol, "On guard");
                    return;
            }

            // ----- does their own job; otherwise whatever's genuinely needed
            if (_v.Job == VillagerJob.Miner && P("TryGather", () => TryGather(MinerItems, WorkRange))) return;

            // Here any trade may fetch a wanted item, not only its own.
            if (P("TryFetchWanted", () => TryFetchWanted(false))) return;
            if (P("TryClearTown", () => TryClearTown(coreOnly: false))) return;
            if (P("TryLevel", () => TryLevel(coreOnly: false))) return;
            if (P("TryGather", () => TryGather(GatherItems, WorkRange))) return;
            // Not wrapped in P, so it isn't timed. The range is at least 70 m.
            if (TryGather(Basics, Mathf.Max(WorkRange * 1.4f, 70f))) return;

            // ----- shortages that need going out after
            if (ToolTier(Skills.SkillType.Axes) >= 0f && !Plenty("Wood") && P("TryChopWood", () => TryChopWood(FarRange))) return;
            if (ToolTier(Skills.SkillType.Pickaxes) >= 0f && P("TryMine", () => TryMine(FarRange))) return;
            // Anything carried is stored before the hand goes idle.
            if (Carrying > 0 && TryDeposit()) return;

            // ----- food from further out
            if (TryGather(FoodItems, FarRange)) return;

            // Stamped only when turning idle, so a hand already idle keeps the time it first went
            // idle.
            if (_step != Step.Idle) _idleSince = Time.time;
            Begin(Step.Idle, IdleReason());
        }

        public void Act(float dt)
        {
            // Every timer in the Act steps adds this scaled dt, so WorkSpeed speeds up or slows
            // down all of them alike.
            dt *= _v.WorkSpeed;
            switch (_step)
            {
                case Step.Pick: ActPick(dt); return;
                case Step.Chop: ActChop(dt); return;
                case Step.Collect: ActCollect(dt); return;
                case Step.Deposit: ActDeposit(dt); return;
                case Step.Craft: ActCraft(dt); return;
                case Step.Build: ActBuild(dt); return;
                case Step.Withdraw: ActWithdraw(dt); return;
                case Step.Smelt: ActSmelt(dt); return;
                case Step.Level: ActLevel(dt); return;
                case Step.Fuel: ActFuel(dt); return;
                case Step.Cook: ActCook(dt); return;
                case Step.Hunt: ActHunt(dt); return;
                case Step.Repair: ActRepair(dt); return;
                case Step.Plant: ActPlant(dt); return;
                case Step.Cultivate: ActCultivate(dt); return;
                case Step.Patrol:
                    _ai.WRandomMove(dt, Home, HomeRange * 0.5f);
                    return;
                // None and Idle both wander within the wander radius of home.
                default:
                    _ai.WRandomMove(dt, Home, VillagersConfig.WanderRadius.Value);
                    return;
            }
        }

        // ------------------------------------------------------------------ shared steps

        /// <summary>Walk up to a spot. Returns true once there.</summary>
        bool Reach(float dt, Vector3 p, float dist)
        {
            Vector3 d = p - _v.transform.position;
            d.y = 0f;
            // Only horizontal distance is measured against dist. The height must also be within 3
            // m, so a spot on a floor above or below isn't reached from under it.
            if (d.sqrMagnitude <= dist * dist && Mathf.Abs(p.y - _v.transform.position.y) < 3f) { _ai.WStop(); return true; }
            // Walks toward 0.8 of the distance, so the walk ends inside the arrival ring rather
            // than at its edge.
            _ai.WMoveTo(dt, p, dist * 0.8f, false);
            return false;
        }

        /// <summary>Runs one decision, timed under its name when profiling is on.</summary>
        private static bool P(string name, Func<bool> f)
        {
            // With profiling off, the decision runs untimed.
            if (!Perf.On) return f();
            long start = System.Diagnostics.Stopwatch.GetTimestamp();
            bool result = f();
            Perf.Add("W." + name, System.Diagnostics.Stopwatch.GetTimestamp() - start);
            return result;
        }

        /// <summary>Camps know everything; a village only what it has learned.</summary>
        private bool Knows(string name)
        {
            // A camp hand knows every recipe and piece.
            if (!string.IsNullOrEmpty(_v.CampId)) return true;
            return VillageProgress.Knows(VillageInfo.At(Home), name);
        }

        private bool Usable(GameObject go) { return Usable(go, WorkRange); }

        private bool Usable(GameObject go, float range)
        {
            // Anything ignored, reserved by another hand or without a live network view is not
            // usable. A hand gives up on and claims a pickable or a creature by that component,
            // and anything else by its GameObject, so both ids are asked for.
            if (go == null || _ignore.Contains(go.GetInstanceID()) || WorldScan.ReservedByOther(go, _ai)) return false;
            Component worked = go.GetComponent<Pickable>();
            if (worked == null) worked = go.GetComponent<Character>();
            if (worked != null && (_ignore.Contains(worked.GetInstanceID()) || WorldScan.ReservedByOther(worked, _ai))) return false;
            var zn = go.GetComponent<ZNetView>();
            if (zn == null || !zn.IsValid()) return false;
            // The range is measured from home, not from the hand.
            return (go.transform.position - Home).sqrMagnitude < range * range;
        }

        private void Consider(GameObject go, Vector3 me, ref GameObject best, ref float bestD)
        {
            // Squared distances, compared only with each other.
            float d = (go.transform.position - me).sqrMagnitude;
            if (d < bestD) { bestD = d; best = go; }
        }

        /// <summary>The village has stocked enough of this (food is never "plenty").</summary>
        private bool Plenty(string prefabName)
        {
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            // An unknown prefab, or anything with food value, is never plenty.
            if (drop == null || drop.m_itemData.m_shared.m_food > 0f) return false;
            // Wood has its own stock level; every other material shares MaterialStock.
            int stock = prefabName == "Wood" ? VillagersConfig.WoodStock.Value : VillagersConfig.MaterialStock.Value;
            return Village.Count(_v, drop.m_itemData.m_shared.m_name, Home, HomeRange) >= stock;
        }

        /// <summary>The village is running low on a basic building material.</summary>
        private bool Short(string prefabName)
        {
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) return false;
            int have = Village.Count(_v, drop.m_itemData.m_shared.m_name, Home, HomeRange);
            // Fixed floors: under 30 wood, or under 15 stone or flint. No other item is ever
            // short.
            if (prefabName == "Wood") return have < 30;
            return (prefabName == "Stone" || prefabName == "Flint") && have < 15;
        }
    }
}
