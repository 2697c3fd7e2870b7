/*
 * The villager's individual jobs, each split into a Try method that chooses a target and starts a
 * step and an Act method that carries the step out frame by frame. A Try method reserves its
 * target through WorldScan, fills the step's fields and calls Begin. Act in the main part of the
 * class then runs the matching Act method, which walks over with Reach, waits on _timer, does the
 * work and finishes with Done; Done rests, drops claims and reservations and clears the step.
 * Building runs through TryBuildBasics and TryVillageBuildings, which pick a piece, fetch its
 * materials with StartWithdraw and pass it on to ActBuild. Static tables such as BuildLock,
 * Building, NextBuiltCheck and the shared Fetch claims stop several villagers from piling onto the
 * same village, site or item.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using ValheimDynasty.Camps;
using ValheimDynasty.Core;
using ValheimDynasty.Villages;
using static ValheimDynasty.Villages.Blueprints;

namespace ValheimDynasty.Villagers
{
    internal sealed partial class VillagerWorker
    {
        /// <summary>
        /// Smelter counters looked up by name through Harmony's AccessTools. Ask in the upkeep part
        /// invokes them and answers 0 when a method wasn't found, so a missing method reads as an
        /// empty, unfuelled smelter.
        /// </summary>
        private static readonly MethodInfo SmelterQueue =
            AccessTools.Method(typeof(Smelter), "GetQueueSize");
        private static readonly MethodInfo SmelterFuel =
            AccessTools.Method(typeof(Smelter), "GetFuel");
        private static readonly MethodInfo SmelterProcessed =
            AccessTools.Method(typeof(Smelter), "GetProcessedQueueSize");

        /// <summary>
        /// Prefab names of pickable drops, matched against Pickable.m_itemPrefab.name in TryGather;
        /// this is the broad list used for ordinary gathering near home.
        /// </summary>
        private static readonly HashSet<string> GatherItems = new HashSet<string>
        {
            "Wood", "Stone", "Flint", "Raspberry", "Blueberries", "Mushroom", "MushroomYellow",
            "Dandelion", "Thistle", "Cloudberry", "CarrotSeeds", "TurnipSeeds", "OnionSeeds"
        };
        /// <summary>
        /// What a miner picks up off the ground: its own gathering option when no rock is in reach.
        /// </summary>
        private static readonly HashSet<string> MinerItems = new HashSet<string> { "Stone", "Flint" };
        /// <summary>
        /// Food that a cook, or a town on a food duty, gathers. Unlike GatherItems it holds carrots
        /// and turnips, and it leaves out wood, stone, flint and seeds.
        /// </summary>
        private static readonly HashSet<string> FoodItems = new HashSet<string>
        {
            "Raspberry", "Blueberries", "Mushroom", "MushroomYellow", "Cloudberry", "Carrot", "Turnip"
        };

        /// <summary>
        /// Layer masks built on first use, with -1 marking one that hasn't been built yet.
        /// FindBuildSpot uses _blockMask; the field, grove and replanting checks use _plantMask.
        /// </summary>
        private static int _blockMask = -1;
        private static int _plantMask = -1;

        /// <summary>
        /// Piece-layer mask and an eight-slot hit buffer reused on every NearBuildings call, so the
        /// overlap test allocates nothing. Any colliders past the eighth are not looked at; the
        /// test only needs one of those returned to belong to a piece.
        /// </summary>
        private static int _pieceMask = -1;
        private static readonly Collider[] PieceHits = new Collider[8];


        // When a village may next start a build, keyed by village: one build at a time.
        private static readonly Dictionary<long, float> BuildLock = new Dictionary<long, float>();

        /// <summary>
        /// The four armour slots. Deposit sends spare items of these kinds (and shields) to the
        /// chest even when they count as kept gear. WearBestArmor, TryArmUp and GearWhy compare
        /// worn, carried and craftable pieces slot by slot.
        /// </summary>
        private static readonly ItemDrop.ItemData.ItemType[] ArmorSlots =
        {
            ItemDrop.ItemData.ItemType.Chest, ItemDrop.ItemData.ItemType.Legs,
            ItemDrop.ItemData.ItemType.Helmet, ItemDrop.ItemData.ItemType.Shoulder
        };

        /// <summary>
        /// Keyed by village id: the time before which ReportBuilt skips that village, so the full
        /// walk over a camp's plan runs at most once every 30 seconds per village.
        /// </summary>
        private static readonly Dictionary<string, float> NextBuiltCheck = new Dictionary<string, float>();

        /// <summary>
        /// Throttle for TrySmelt. After each look, the next one is at least 12 seconds away.
        /// </summary>
        private float _nextSmeltLook;
        /// <summary>
        /// _nextMakeLook throttles TryMakeMaterial to one look every 20 s. _nextGearCraft throttles
        /// TryArmUp: 20 s after a look, 60 s after starting a craft. _gearWhyAt keeps its "no gear
        /// to make" log line to once a minute.
        /// </summary>
        private float _nextMakeLook, _nextGearCraft, _gearWhyAt;
        /// <summary>
        /// Set by TryArmUp to a chest item worth wearing. While it is set, ActWithdraw takes that
        /// one item instead of build materials, and then clears it.
        /// </summary>
        private ItemDrop.ItemData _gearPick;
        /// <summary>
        /// BuildPending reads true until this time. Reaching a site part in TryVillageBuildings
        /// pushes it 30 s out, NoteShort pushes it 60 s out, and TrySupply keeps it at least 20 s
        /// out.
        /// </summary>
        private float _buildPendingUntil;
        /// <summary>
        /// Prefab names (such as "Wood") that the last short piece lacked. TryGatherForBuild goes
        /// after them, and Spares and TrySmelt refuse to use them up for other work.
        /// </summary>
        private readonly HashSet<string> _shortItems = new HashSet<string>();
        /// <summary>
        /// Set after a withdraw that moved something. While it holds, Think doesn't count the load
        /// towards DepositAt, so the materials aren't carried straight back to a chest;
        /// _carryingForBuildUntil ends it 240 seconds later.
        /// </summary>
        private bool _carryingForBuild;
        private float _carryingForBuildUntil;
        /// <summary>
        /// The chest, and the per-prefab amounts, that StartWithdraw chose for Step.Withdraw.
        /// ActWithdraw takes up to these counts, or fewer if the chest now holds less.
        /// </summary>
        private Container _withdrawFrom;
        private readonly Dictionary<ItemDrop, int> _withdraw = new Dictionary<ItemDrop, int>();
        /// <summary>
        /// After a withdraw that got nothing, StartWithdraw refuses for 45 seconds, so the hand
        /// doesn't keep walking to an empty store.
        /// </summary>
        private float _noWithdrawUntil;

        // Which hand works on which piece of a site. Only so many per site, or they all pile in to one pit
        // and the next stretch sits unbuilt.
        private static readonly Dictionary<int, KeyValuePair<Vector3, float>> Building =
            new Dictionary<int, KeyValuePair<Vector3, float>>();
        /// <summary>
        /// BuildersOn counts live entries on a site against this. With four builders inside their
        /// 60-second windows, the next hand marks the site as waiting on a hand and moves on to the
        /// next site.
        /// </summary>
        private const int MaxBuildersPerSite = 4;

        // What a gather item is cut down into.
        private static readonly Dictionary<string, string[]> GatherFor = new Dictionary<string, string[]>
        {
            { "Wood", new[] { "Wood" } }, { "Stone", new[] { "Stone" } },
            { "Flint", new[] { "Flint" } }, { "Resin", new[] { "Resin" } }
        };


        /// <summary>
        /// StoreLooseChest runs at most every 10 seconds.
        /// </summary>
        private float _nextLooseCheck;

        /// <summary>
        /// Rotation for an exact build. ActBuild uses it only while _buildExact is set.
        /// </summary>
        private Quaternion _buildRot;
        /// <summary>
        /// Site of the piece being built, or null. ActBuild uses its Floor and Outside to approach
        /// from below, and tags the placed piece with the site's Tag. TryBuildAt clears it, so
        /// TryVillageBuildings sets it after that call returns.
        /// </summary>
        private Site _buildSite;
        /// <summary>
        /// True when the piece goes down at a planned spot and rotation; false lets ActBuild turn
        /// it towards home. ActBuild also uses it to drop a piece that someone else has already
        /// built at that spot.
        /// </summary>
        private bool _buildExact;
        /// <summary>
        /// The fire being fed. TryRefuel reserves it and ActFuel releases it itself, since Release
        /// doesn't know this field.
        /// </summary>
        private Fireplace _fuelFire;
        /// <summary>
        /// After TryCollectTown finds nothing, it waits six seconds before scanning again.
        /// </summary>
        private float _nextCollectScan;
        /// <summary>
        /// Earliest time for the next TryToolkit look. ActChop sets it to 0 when a tree can't be
        /// cut for lack of an axe, so an axe is made at the next chance.
        /// </summary>
        private float _nextToolCraft;
        /// <summary>
        /// While Time.time is below this, TryEquipBest does nothing, so a tool taken up by Hold
        /// isn't swapped back for a weapon mid-swing.
        /// </summary>
        private float _toolUntil;
        /// <summary>
        /// Next time ActChop writes its progress line to the log; lines are at least 15 s apart.
        /// </summary>
        private float _chopLog;
        /// <summary>
        /// Earliest next attack in ActHunt.
        /// </summary>
        private float _nextShot;
        /// <summary>
        /// Buffer that PieceIndex.Near fills for ClearSite and FreeChestSpotIn; it is reused so
        /// these scans don't allocate.
        /// </summary>
        private readonly List<Piece> _sitePieces = new List<Piece>();

        private void Begin(Step s, string task)
        {
            // Stamps the step's start time and position. Think's timeout uses these to give up on
            // a step and to tell a stuck hand from a slow one. _timer is zeroed so each Act
            // method's wait is counted from here.
            _step = s;
            _stepStart = Time.time;
            _stepStartPos = _v.transform.position;
            _timer = 0f;
            _v.SetTask(task);
            // Idle and Patrol are kept out of the verbose log because most thinks begin them
            // again.
            if (s != Step.Idle && s != Step.Patrol && DynastyPlugin.VerboseOn)
                DynastyPlugin.Log.LogInfo("Villager " + _v.VillagerName + " (" + _v.Job + "): " + task);
        }

        private void Release()
        {
            // Hands back the WorldScan reservations on everything the step held, then clears every
            // per-step reference so a later Act can't work on a stale target. The chest, recipe,
            // station, prefab and repair item were never reserved, so they are only cleared.
            if (_target  != null) WorldScan.Release(_target,  _ai);
            if (_pickable != null) WorldScan.Release(_pickable, _ai);
            if (_drop    != null) WorldScan.Release(_drop,    _ai);
            if (_prey    != null) WorldScan.Release(_prey,    _ai);
            _target = null; _pickable = null; _drop = null; _chest = null; _recipe = null;
            _station = null; _buildPrefab = null; _prey = null; _repairItem = null;
            _harvest = false; _plantCrop = null; _directHitAt = -1f;
        }

        private void Done()
        {
            // Heavy work (chopping, building, crafting, hunting, levelling, planting, tilling)
            // earns a rest of 1 to 2.5 seconds. Think honours the rest before choosing again.
            if (_step == Step.Chop || _step == Step.Build || _step == Step.Craft || _step == Step.Hunt ||
                _step == Step.Level || _step == Step.Plant || _step == Step.Cultivate)
                _restUntil = Time.time + UnityEngine.Random.Range(1f, 2.5f);
            // Removing this hand's Fetch claim and Building entry frees that item and that site
            // spot for the other hands straight away, without waiting for their windows to run
            // out.
            Fetch.Remove(_v.GetInstanceID());
            _clearing = false;
            Building.Remove(_v.GetInstanceID());
            Release();
            _step = Step.None;
        }

        // ------------------------------------------------------------------ depositing

        private bool TryDeposit()
        {
            // Finds the nearest village chest in range that nobody has open, that has an empty
            // slot and that isn't on the ignore list. A chest whose slots are all taken is passed
            // over, even if some of its stacks still have room. With none, the method returns
            // false and the caller moves on.
            Container best = null;
            float bestD = float.MaxValue;
            foreach (var c in Village.Chests(Home, HomeRange))
            {
                if (c.IsInUse() || !c.GetInventory().HaveEmptySlot() || _ignore.Contains(c.GetInstanceID())) continue;
                float d = (c.transform.position - _v.transform.position).sqrMagnitude;
                if (d < bestD) { bestD = d; best = c; }
            }
            if (best == null) return false;
            _chest = best;
            Begin(Step.Deposit, "Storing supplies");
            return true;
        }

        private void ActDeposit(float dt)
        {
            // Walks to within 2 m, faces the chest and waits 0.8 s. The chest may have been opened
            // during the walk, so it is checked again, and its network view is claimed before its
            // inventory is changed.
            if (_chest == null) { Done(); return; }
            if (!Reach(dt, _chest.transform.position, 2f)) return;
            _ai.WLookAt(_chest.transform.position);
            _timer += dt;
            if (_timer < 0.8f) return;

            if (_chest.IsInUse()) { Done(); return; }
            _chest.GetComponent<ZNetView>().ClaimOwnership();
            var cinv = _chest.GetInventory();

            int moved = 0;
            // Iterates over a copy because items are removed from the pockets inside the loop. An
            // item the chest won't take stays in the pockets. moved adds up whole stack sizes and
            // is only used for the log.
            foreach (var item in new List<ItemDrop.ItemData>(Inv.GetAllItems()))
            {
                if (item.m_equipped) continue;
                var slot = item.m_shared.m_itemType;
                bool gear = Array.IndexOf(ArmorSlots, slot) >= 0 || slot == ItemDrop.ItemData.ItemType.Shield;
                // Kept tools stay in the pockets; spare armour and shields go into the chest.
                if (VillagerCharacter.IsKeptGear(item) && !gear) continue;
                int before = item.m_stack;
                if (!cinv.AddItem(item)) continue;
                Inv.RemoveItem(item);
                moved += before;
            }
            Safe.Run("Villager.ChestFx", () =>
                _chest.m_openEffects.Create(_chest.transform.position, _chest.transform.rotation, null, 1f, -1, default));
            if (DynastyPlugin.VerboseOn)
                DynastyPlugin.Log.LogInfo("Villager " + _v.VillagerName + ": stored " + moved + " item(s). " +
                                          Village.Summary(Home, HomeRange));
            Done();
        }



        private bool TryBuildBasics()
        {
            if (VillagersConfig.Buildings.Value)
            {
                // Two paths. With town buildings on: a village whose settlers don't build only
                // tends its fire; a village that builds follows its town plan at full stage; a
                // friendly camp follows its plan at its own stage and then raises its palisade,
                // and returns without reaching the rest. Otherwise (the option off, no village
                // found, or a missing or hostile camp), the free-form list below runs: chest,
                // workbench, fire, beds, sleeping hall, more chests, palisade.
                if (string.IsNullOrEmpty(_v.CampId))
                {
                    var at = VillageInfo.At(Home);
                    if (at != null && !VillageInfo.VillagersBuild(at)) return TryKeepFire();
                    if (at != null) return TryVillageBuildings(at, 3);
                }
                else
                {
                    var own = CampInfo.ById(_v.CampId);
                    if (own != null && !own.Hostile)
                    {
                        if (TryVillageBuildings(CampTown.Of(own), own.Stage)) return true;
                        // A camp's palisade last of all, and only with wood to spare for it.
                        if (own.Stage >= 3 && Village.Count(_v, "$item_wood", Home, HomeRange) >= 10 &&
                            TryBuild("stake_wall", "Raising the palisade")) return true;
                        return false;
                    }
                }
            }

            // Another piece is being built right now; don't pile a second one on top of it.
            float lockUntil;
            // BuildLock is keyed by VillageKey, so hands whose home spots round to the same cell
            // share one lock. While it is open, no new piece is begun and only fires are fed.
            if (BuildLock.TryGetValue(VillageKey, out lockUntil) && lockUntil > Time.time && _step != Step.Build)
                return TryRefuelOnly();

            // A camp gets only what its stage calls for.
            var camp = string.IsNullOrEmpty(_v.CampId) ? null : CampInfo.ById(_v.CampId);
            // A hostile camp builds nothing at all.
            if (camp != null && camp.Hostile) return false;
            // A village counts as stage 3. Example: a camp at stage 1 may hold one chest and
            // CampInfo.Capacity[1] beds, and needs 8 wood in stock before a bed is tried. A
            // village allows 8 chests and MaxVillagers beds, and needs 20 wood.
            int stage = camp != null ? camp.Stage : 3;
            int maxChests = camp == null ? 8 : stage < 2 ? 1 : 3;
            int beds = camp == null ? VillageProgress.MaxVillagers() : CampInfo.Capacity[Mathf.Clamp(stage, 0, 3)];
            int bedCost = camp == null ? 20 : 8;

            // Something to put things in comes before everything else.
            if (Village.Chests(Home, HomeRange).Count == 0 && TryBuild("piece_chest_wood", "Building a chest"))
                return true;

            // The workbench waits for stage 2, which a village always has.
            if (stage >= 2 && !Village.HaveStation("piece_workbench", Home, HomeRange) &&
                TryBuild("piece_workbench", "Building a workbench"))
                return true;

            // Looks for the nearest fire within HomeRange of home, skipping fires with infinite
            // fuel. With no fire, one is built; an existing fire is fed when it is low.
            Fireplace nearestFire = null;
            float bestDist = float.MaxValue;
            foreach (var f in WorldScan.All<Fireplace>(6f))
            {
                if (f == null || f.m_infiniteFuel) continue;   // a piece's already-lit brazier, not a fire they built
                float d = (f.transform.position - Home).sqrMagnitude;
                if (d < HomeRange * HomeRange && d < bestDist) { bestDist = d; nearestFire = f; }
            }
            // The fireplace scan cache is dropped as soon as the pit is begun, as well as when
            // ActBuild places it.
            if (nearestFire == null) { if (TryBuild("fire_pit", "Building a fire pit")) { WorldScan.Invalidate<Fireplace>(); return true; } }
            else if (TryRefuel(nearestFire)) return true;

            // Example: three neighbours in a village that houses six allow up to 3 beds. With 2
            // beds built and 20 wood in stock, another bed is started.
            int bedsBuilt = VillagerPlaces.BedsNear(Home, HomeRange).Count;
            int neighbours = Village.Neighbours(_v, Home).Count;

            // One bed per neighbour, up to what the place can house.
            if (stage >= 1 && bedsBuilt < Mathf.Min(neighbours, beds) &&
                Village.Count(_v, "$item_wood", Home, HomeRange) >= bedCost && TryBuild("bed", "Building a bed"))
                return true;

            // With two beds or more, a shared sleeping hall over them.
            if ((camp == null || stage >= 1) && bedsBuilt >= 2 && TryBuildShelter(bedsBuilt)) return true;

            // Another chest is built only while the count is under the cap and no chest has room
            // left.
            if (Village.Chests(Home, HomeRange).Count < maxChests &&
                Village.ChestWithRoom(Home, HomeRange, Home) == null && TryBuild("piece_chest_wood", "Building another chest"))
                return true;

            // A camp's palisade last of all, and only when there is wood to spare for it.
            if (camp != null && stage >= 3 && Village.Count(_v, "$item_wood", Home, HomeRange) >= 10 &&
                TryBuild("stake_wall", "Raising the palisade")) return true;
            // Nothing on the list could start, so the caller goes on to its other options.
            return false;
        }
        /// <summary>
        /// The town's own plan of what gets built next: its sites at the town's levelled height, up to the
        /// stage the town has reached. The hand does the carrying and the building, one piece at a time.
        /// </summary>
        private bool TryVillageBuildings(VillageInfo village, int stage = 3)
        {
            // A camp uses its own fixed height. A village uses the level height already chosen for
            // it, or decides one now; TownHeight in the upkeep part makes the same choice.
            bool isCamp = CampTown.IsCamp(village);
            float height;
            if (isCamp)
                height = CampTown.Height(village);
            else if (!VillageGround.Target(village, out height))
                height = VillageGround.Decide(village);

            // The plan's bed count follows the number of neighbours. NeedStorage adds the
            // storehouse once there are two chests, or once the only chest is full.
            int wanted = Village.Neighbours(_v, Home).Count;
            int beds = isCamp ? CampTown.Beds(village) : Blueprints.BedsWanted(village, wanted);
            var sites = Blueprints.Sites(village.Center, height, beds, stage, NeedStorage());

            VillageGround.SetPads(village, sites);

            if (Village.Chests(Home, HomeRange).Count == 0)
            {
                // Nothing to put wood in yet: a chest by the workshop, or beside the centre, comes first.
                var workshop = sites.Find(s => s.Plan.Name == "workshop");
                Vector3 at;
                Quaternion rot;
                if (workshop != null)
                {
                    // Local offset from the workshop: 1.6 m to one side and 1 m beyond its -z
                    // half-depth, turned with the workshop. Example: a Half.y of 3 puts the chest
                    // at local (-1.6, 0, -4).
                    at = workshop.Pos + workshop.Rot * new Vector3(-1.6f, 0f, -workshop.Plan.Half.y - 1f);
                    rot = workshop.Rot;
                }
                else
                {
                    // Without a workshop, the chest goes 3.2 m and 1.5 m out from the centre in
                    // the centre's facing, and is then turned a further -90° about the vertical.
                    rot = VillageLayout.Facing(village.Center);
                    at = village.Center + rot * new Vector3(3.2f, 0f, 1.5f);
                    rot = rot * Quaternion.Euler(0f, -90f, 0f);
                }
                // The spot is snapped to the ground height there.
                at.y = ZoneSystem.instance.GetGroundHeight(at);
                // The chest neither waits on nor sets BuildLock, so other hands can build while it
                // goes down.
                if (TryBuildAt("piece_chest_wood", at, rot, "Building a chest", lockVillage: false)) return true;
            }

            // Same nearest-fire choice as the free-form path: build one if none stands, feed it
            // when low.
            Fireplace fire = null;
            float bd = float.MaxValue;
            foreach (var f in WorldScan.All<Fireplace>(6f))
                if (f != null && !f.m_infiniteFuel)
                {
                    float d = (f.transform.position - Home).sqrMagnitude;
                    if (d < HomeRange * HomeRange && d < bd) { bd = d; fire = f; }
                }
            if (fire == null) { if (TryBuild("fire_pit", "Building a fire pit")) return true; }
            else if (TryRefuel(fire)) return true;

            // A chest standing where no plan wants one is carried to a free chest pad.
            if (StoreLooseChest(sites)) return true;

            // bedsBuilt counts bed pads passed in plan order. pendingMats and needsHand record
            // whether anything was short of materials or waiting on a hand, which decides at the
            // end whether the plan is reported done. chestsNow is counted once, before the loop.
            int bedsBuilt = 0;
            bool pendingMats = false;
            bool needsHand = false;
            int chestsNow = Village.Chests(Home, HomeRange).Count;
            // Sites are worked in list order. The first one with anything to do takes the hand,
            // and the method returns.
            foreach (var site in sites)
            {
                // Old pieces in the way are taken down or moved, and stumps, logs and rock cut away first.
                if (ClearSite(village, site, sites)) return true;
                if (site.Plan.Parts.Count == 0) continue;   // a site being laid out: cleared, nothing to build yet
                // The site still has natural clutter within 1.5 m of it. The nearest piece that no
                // other hand has reserved is cleared.
                if (!TownClearing.SiteClear(village, site))
                {
                    var onSite = TownClearing.OnSite(village, site, 1.5f);
                    GameObject nearest = null;
                    float bestDist = float.MaxValue;
                    foreach (var g in onSite)
                    {
                        if (g == null || WorldScan.ReservedByOther(g, _ai)) continue;
                        float d = (TownClearing.Centre(g) - _v.transform.position).sqrMagnitude;
                        if (d < bestDist) { bestDist = d; nearest = g; }
                    }
                    // A clearing step started here keeps the site from being built this turn; the
                    // next think comes back to it.
                    if (nearest != null && StartClearing(nearest, "Clearing " + Clean(nearest.name) + " for the " + site.Plan.Name)) return true;
                    // Everything on it is already being cleared by someone else.
                    needsHand = true;
                    continue;
                }
                if (!Blueprints.SiteReady(site)) { needsHand = true; continue; }   // the ground isn't ready yet
                if (BuildersOn(site) >= MaxBuildersPerSite) { needsHand = true; continue; }

                foreach (var part in site.Plan.Parts)
                {
                    // Bed pads count whether built or not, in plan order. Example: with beds = 2,
                    // the first two bed parts are considered and every later one is skipped.
                    if (part.Use == Use.Bed)
                    {
                        if (bedsBuilt >= beds) continue;   // the rest of these pads stay levelled floor until someone sleeps there
                        bedsBuilt++;
                    }
                    if (part.MinStage > stage) continue;    // above what the camp has levelled; a later visit adds it
                    Vector3 at = site.World(part);
                    if (VillageLayout.Built(part.Prefab, at, false)) continue;
                    bool alt = false;
                    foreach (var a in part.Alt)
                        if (VillageLayout.Built(a, at, false)) { alt = true; }
                    if (alt) continue;

                    string what = part.Prefab;
                    // Anything but furniture and chests keeps BuildPending on for 30 seconds, so
                    // the hand may be sent out after materials even if this piece goes ahead.
                    if (part.Use != Use.Furniture && part.Use != Use.Chest)
                        _buildPendingUntil = Time.time + 30f;   // everything else is carried from the stores
                    // Where the planned piece can't be made, one of its stand-ins will do.
                    if (!CanMake(what))
                    {
                        what = null;
                        foreach (var a in part.Alt) if (CanMake(a)) { what = a; break; }
                    }
                    if (what == null)
                    {
                        if (part.Use == Use.Furniture || part.Use == Use.Chest) continue;    // the bedroom without a table or a chest
                        NoteShort(part.Prefab);
                        TownManager.ReportShort(village.Id, _shortItems);
                        pendingMats = true;
                        break;
                    }
                    // With two chests or more and room left in one, another chest can wait.
                    if (part.Use == Use.Chest && chestsNow >= 2 &&
                        Village.ChestWithRoom(Home, HomeRange, Home) != null) continue;
                    // A floor or wall spot with someone standing in it waits for them to move.
                    if (Occupied(what, at)) { needsHand = true; continue; }
                    // Claims cross villages, so another hand building this exact spot stops this one.
                    if (!VillageLayout.Claim(at, _v)) { needsHand = true; continue; }
                    // CanMake found this prefab, so GetPrefab returns it here.
                    var piece = ZNetScene.instance.GetPrefab(what).GetComponent<Piece>();
                    // Reported before materials are fetched, so the town sees work going on at
                    // this site.
                    TownManager.ReportBuildWork(village.Id);
                    // Not carrying what the piece takes: fetch it from the stores first.
                    if (!PocketsHold(piece) && StartWithdraw(site, piece)) return true;
                    // The Building entry counts this hand on the site for 60 seconds. _buildSite
                    // is set after TryBuildAt because TryBuildAt resets it to null.
                    if (TryBuildAt(what, at, site.WorldRot(part), "Building the " + site.Plan.Name, lockVillage: false))
                    {
                        Building[_v.GetInstanceID()] =
                            new KeyValuePair<Vector3, float>(at, Time.time + 60f);
                        _buildSite = site;
                        return true;
                    }
                }
            }
            // A camp also checks whether its stage's plan is complete.
            if (isCamp) ReportBuilt(village, sites, beds, stage);

            // Nothing short and nothing waiting on a hand: the plan is built.
            if (!pendingMats && !needsHand) TownManager.ReportBuildDone(village.Id);
            // Returning false lets the caller go on to its other options.
            return false;
        }

        // Every structural piece and bed a camp's plan wants at this stage. Until they're all up, the camp
        // hasn't finished building for its stage.
        private static void ReportBuilt(VillageInfo village, List<Site> sites, int bedsNeeded, int stage)
        {
            float lastCheck;
            // Throttled per village to one full walk every 30 seconds.
            if (NextBuiltCheck.TryGetValue(village.Id, out lastCheck) && Time.time < lastCheck) return;
            NextBuiltCheck[village.Id] = Time.time + 30f;

            CampInfo camp = CampTown.Camp(village);
            // Nothing to do for a missing camp, or for one whose built stage already reaches this
            // stage.
            if (camp == null || CampTown.BuiltStage(camp) >= stage) return;
            int beds = 0;
            foreach (Site site in sites)
            {
                // Sites that are neither started nor ready don't count against completion.
                if (!site.Started && !Blueprints.SiteReady(site)) continue;
                foreach (Part part in site.Plan.Parts)
                {
                    if (part.MinStage > stage) continue;
                    // Only beds up to bedsNeeded and structural parts (the default Use) count.
                    // Example: with bedsNeeded 2, beds++ reads 0 and 1 for the first two bed
                    // parts; the third reads 2 and is skipped.
                    if (part.Use == Use.Bed) { if (beds++ >= bedsNeeded) continue; }
                    else if (part.Use != default(Use)) continue;
                    Vector3 at = site.World(part);
                    if (VillageLayout.Built(part.Prefab, at, false)) continue;
                    bool alt = false;
                    foreach (var a in part.Alt) if (VillageLayout.Built(a, at, false)) { alt = true; break; }
                    if (!alt) return;
                }
            }
            // Every counted part is present, so the built stage is recorded for the camp over the
            // network.
            VillageNet.CampBuilt(camp.Id, stage);
            DynastyPlugin.Log.LogInfo("Camp " + camp.Name + " has finished building everything a " + camp.StageName + " needs.");
        }

        /// <summary>True while some site is waiting on materials this hand should go and get.</summary>
        public bool BuildPending { get { return Time.time < _buildPendingUntil; } }

        /// <summary>Off to fetch whatever a short site needs: loose items in town, then trees, rock and
        /// whatever else can be gathered.</summary>
        private bool TryGatherForBuild()
        {
            // Gathering for a build stays within 45 m of home, or within WorkRange if that is
            // smaller.
            float reach = Mathf.Min(WorkRange, 45f);
            // Short items are tried in set order, and the first one that starts a step wins. Wood:
            // loose items in town, then a log or tree with an axe, then wood pickables. Stone:
            // pickables, then a rock with a pickaxe. Anything else is only picked. A short item
            // with nothing in reach passes on to the next one.
            foreach (var item in _shortItems)
            {
                if (item == "Wood") { if (TryLootNearTown()) return true; if (ToolTier(Skills.SkillType.Axes) >= 0f && TryChopWood(reach)) return true;
                    if (!TryGather(new HashSet<string> { "Wood" }, reach)) continue; return true; }
                if (item == "Stone") { if (TryGather(new HashSet<string> { "Stone" }, reach)) return true;
                    if (ToolTier(Skills.SkillType.Pickaxes) >= 0f && TryMine(reach)) return true; continue; }
                if (TryGather(new HashSet<string> { item }, reach)) return true;
            }
            // As a last resort while anything is short: any item the village wants, by any method
            // the hand can use.
            return _shortItems.Count > 0 && TryFetchWanted(false);
        }

        /// <summary>Loose items lying around town are the nearest supply of all.</summary>
        private bool TryLootNearTown() { return TryCollectTown(); }

        /// <summary>Fetch material for this build site from the stores: what the next few unbuilt pieces of
        /// the site take, less what's already in the pockets, from the chest that holds the most of it.</summary>
        private bool StartWithdraw(Site site, Piece piece)
        {
            // Refused for 45 seconds after a withdraw that moved nothing.
            if (Time.time < _noWithdrawUntil) return false;
            _withdraw.Clear();
            // Adds up the requirements of up to six unbuilt, non-furniture parts of the site, in
            // plan order. Example: three unbuilt floors at 2 wood each give Wood 6.
            int around = 0;
            var need = new Dictionary<ItemDrop, int>();
            foreach (Part part in site.Plan.Parts)
            {
                if (around >= 6) break;
                if (part.Use == Use.Furniture) continue;
                Vector3 at = site.World(part);
                if (VillageLayout.Built(part.Prefab, at, false)) continue;
                GameObject go = ZNetScene.instance.GetPrefab(part.Prefab);
                Piece pf = go != null ? go.GetComponent<Piece>() : null;
                if (pf == null || pf.m_resources == null) continue;
                foreach (Piece.Requirement r in pf.m_resources)
                    if (r != null && r.m_resItem != null && r.m_amount > 0)
                    { int was; need.TryGetValue(r.m_resItem, out was); need[r.m_resItem] = was + r.m_amount; }
                around++;
            }
            // The piece about to be built is added only for items the scan didn't already count,
            // so its needs aren't counted twice.
            if (piece.m_resources != null)
                foreach (Piece.Requirement r in piece.m_resources)
                    if (r != null && r.m_resItem != null && r.m_amount > 0 && !need.ContainsKey(r.m_resItem))
                        need[r.m_resItem] = r.m_amount;

            // Chooses the chest that can cover the most of the need, counting each item only up to
            // what is needed. Example: with a need of Wood 6 and Stone 4, a chest with 20 wood and
            // 1 stone scores 7, and one with 5 wood and 4 stone scores 9 and wins. Chests in use
            // are skipped; ties keep the first.
            Container from = null;
            int fromHas = 0;
            foreach (var c in Village.Chests(Home, HomeRange))
            {
                if (c.IsInUse()) continue;
                int have = 0;
                foreach (var kv in need) have += Mathf.Min(kv.Value, c.GetInventory().CountItems(kv.Key.m_itemData.m_shared.m_name));
                if (have > fromHas) { fromHas = have; from = c; }
            }
            if (from == null) return false;
            // Only what the pockets don't already hold is asked for. Example: a need of 6 wood
            // while carrying 2 asks for 4.
            foreach (var kv in need)
            {
                int have = Inv.CountItems(kv.Key.m_itemData.m_shared.m_name);
                if (kv.Value > have) _withdraw[kv.Key] = kv.Value - have;
            }
            // Nothing is missing, so the method returns false and the caller builds straight away.
            if (_withdraw.Count == 0) return false;
            _withdrawFrom = from;
            Begin(Step.Withdraw, "Fetching materials from the stores");
            return true;
        }

        private void ActWithdraw(float dt)
        {
            // Walks to within 2 m and waits 0.8 s, then checks again that nobody has the chest
            // open, and claims its network view before taking anything.
            if (_withdrawFrom == null) { Done(); return; }
            if (!Reach(dt, _withdrawFrom.transform.position, 2f)) return;
            _ai.WLookAt(_withdrawFrom.transform.position);
            _timer += dt;
            if (_timer < 0.8f) return;
            if (_withdrawFrom.IsInUse()) { Done(); return; }
            _withdrawFrom.GetComponent<ZNetView>().ClaimOwnership();
            var cinv = _withdrawFrom.GetInventory();
            if (_gearPick != null)
            {
                // A piece of gear from the stores, to wear.
                var pick = _gearPick; _gearPick = null;
                // The item may have been taken since TryArmUp chose it, and there must be an empty
                // slot for it; otherwise the step just ends. Its equipped flag is cleared so
                // WearBestArmor sees it as an unworn candidate.
                if (cinv.ContainsItem(pick) && Inv.HaveEmptySlot())
                {
                    cinv.RemoveItem(pick);
                    pick.m_equipped = false;
                    Inv.AddItem(pick);
                    WearBestArmor();
                    // A weapon taken from the stores is offered to TryEquipBest as well.
                    if (VillagerCharacter.IsWeapon(pick)) TryEquipBest();
                    if (DynastyPlugin.VerboseOn)
                        DynastyPlugin.Log.LogInfo("Villager " + _v.VillagerName + " took " + Loc(pick.m_shared.m_name) + " from the stores to wear.");
                }
                Done();
                return;
            }
            // Per item, takes no more than the chest holds now. The item is added in chunks of its
            // stack size until the pockets refuse, and then exactly what arrived is removed from
            // the chest. Example: asking for 60 wood with a stack size of 50 and 40 in the chest
            // adds one chunk of 40 and removes 40.
            int moved = 0;
            foreach (var kv in _withdraw)
            {
                string name = kv.Key.m_itemData.m_shared.m_name;
                int live = cinv.CountItems(name);
                int take = Mathf.Min(kv.Value, live);        // whatever's still there, not what was counted
                if (take > 0)
                {
                    int before = Inv.CountItems(name);
                    int stack = Mathf.Max(1, kv.Key.m_itemData.m_shared.m_maxStackSize);
                    int left = take;
                    while (left > 0)
                    {
                        int chunk = Mathf.Min(left, stack);
                        if (!Inv.AddItem(kv.Key.gameObject, chunk)) break;
                        left -= chunk;
                    }
                    int got = Inv.CountItems(name) - before;
                    if (got > 0) { cinv.RemoveItem(name, got); moved += got; }
                }
            }
            Safe.Run("Villager.ChestFx", () =>
                _withdrawFrom.m_openEffects.Create(_withdrawFrom.transform.position, _withdrawFrom.transform.rotation, null, 1f, -1, default));
            // Anything moved starts the carry window, so Think won't deposit the materials
            // straight back.
            if (moved > 0)
            {
                // What was taken for the build stays in the pockets for a while instead of going straight back.
                _carryingForBuild = true;
                _carryingForBuildUntil = Time.time + 240f;
            }
            else
                _noWithdrawUntil = Time.time + 45f;     // nothing there: don't keep coming back to it
            if (DynastyPlugin.VerboseOn)
            {
                var asked = new StringBuilder();
                foreach (var kv in _withdraw) asked.Append(' ').Append(kv.Key.name).Append('x').Append(kv.Value);
                DynastyPlugin.Log.LogInfo("Villager " + _v.VillagerName + " took " + moved + " item(s) from the stores to build with (wanted" + asked.ToString() +
                    "; pockets " + Inv.GetAllItems().Count + "/" + Inv.GetWidth() * Inv.GetHeight() + " slots).");
            }
            Done();
        }

        /// <summary>Other builders already working a piece of the same site, still inside their window.</summary>
        private static int BuildersOn(Site site)
        {
            // An entry counts while its window is still open and its spot lies within the site,
            // with a 0.5 m margin.
            int n = 0;
            foreach (var o in Building)
                if (o.Value.Value > Time.time && site.Contains(o.Value.Key, 0.5f)) n++;
            return n;
        }

        /// <summary>Some plan already calls for a piece of this name here (or one it may stand in for).</summary>
        private static bool Planned(List<Site> all, string name, Vector3 at)
        {
            foreach (var s in all)
                foreach (var p in s.Plan.Parts)
                {
                    if (name != p.Prefab && Array.IndexOf(p.Alt, name) < 0) continue;
                    Vector3 w = s.World(p);
                    if (SameSpot(w, at) && Mathf.Abs(w.y - at.y) < 0.3f) return true;
                }
            return false;
        }


        /// <summary>Move whatever's in the way of a plan off the site. Chests are carried to a free chest
        /// spot, other village pieces taken down; stumps, logs and rock are cleared like any other.</summary>
        private bool ClearSite(VillageInfo village, Site site, List<Site> all)
        {
            Plan plan = site.Plan;
            int stored = 0;
            // Gathers pieces from the index around the site centre, wide enough for the plan's
            // half-diagonal, its stairs and 2 m more.
            PieceIndex.Near(site.Pos, site.Plan.Half.magnitude + 2f * site.Plan.Stairs + 2f, _sitePieces);
            foreach (var x in _sitePieces)
            {
                // Only pieces whose creator id is 0 are moved or taken down; anything with a
                // creator is left alone. Totems, plants and pieces another plan wants at that spot
                // are left alone too.
                if (x == null || x.GetCreator() != 0) continue;
                if (!site.Contains(x.transform.position, 0.6f)) continue;
                var zn = x.GetComponent<ZNetView>();
                if (zn == null || !zn.IsValid()) continue;
                string name = Utils.GetPrefabName(x.gameObject);
                if (x.GetComponent<VillageTotem>() != null || x.GetComponent<Plant>() != null) continue;
                if (Planned(all, name, x.transform.position)) continue;     // its own site's to keep

                // Handles one stray piece per call: the first chest is moved, or the first other
                // piece is dismantled, and the method returns.
                if (x.GetComponent<Container>() != null)
                {
                    // A chest goes to a free chest pad, or else in a row in front of the site.
                    Vector3 at;
                    Quaternion rot;
                    if (!FreeChestSpot(all, out at, out rot))
                    {
                        if (!site.Contains(x.transform.position, 0.6f)) continue;
                        // Spaced 1.7 m apart, with each row 1 m further out; the first spot no
                        // chest stands on yet is taken, so the fifth (stored = 4) goes second
                        // along in the second row.
                        do
                        {
                            at = site.Pos + site.Rot * new Vector3(-1.6f + 1.7f * (stored % 3), 0f,
                                                                   -plan.Half.y - 1f - 1f * (stored / 3));
                            rot = site.Rot;
                            stored++;
                            at.y = ZoneSystem.instance.GetGroundHeight(at);
                        }
                        while (Village.Chests(at, 0.5f).Count > 0);
                    }
                    // The chest is moved rather than rebuilt, and the piece cache is dropped. No
                    // step is begun, so the hand chooses again on its next think.
                    VillageLayout.Move(x.gameObject, new VillageLayout.Slot { Pos = at, Rot = rot });
                    WorldScan.Invalidate<Piece>();
                    if (DynastyPlugin.VerboseOn)
                        DynastyPlugin.Log.LogInfo("Villager " + _v.VillagerName + " moved a chest out of the " + plan.Name + "'s way.");
                    return true;
                }
                if (x.GetComponent<Fireplace>() != null) continue;   // never the village's own fire

                // Any other stray piece is dismantled. The Idle step only shows the task; Idle
                // doesn't count as busy, so the next think chooses afresh.
                VillageLayout.Dismantle(x, Home, HomeRange);
                if (DynastyPlugin.VerboseOn)
                    DynastyPlugin.Log.LogInfo("Villager " + _v.VillagerName + " took down an old " + name + " to make room for the " + plan.Name + ".");
                Begin(Step.Idle, "Clearing the site for the " + plan.Name);
                return true;
            }
            // Trees, stumps and rock on the site are cut down next.
            if (plan.Parts.Count > 0)
            {
                // Only for sites with parts to build: the nearest tree, stump, log or rock within
                // 1.5 m of the site that no other hand has reserved is started on.
                Vector3 me = _v.transform.position;
                GameObject nearest = null; float bestD = float.MaxValue;
                foreach (var g in TownClearing.OnSite(village, site, 1.5f))
                {
                    if (WorldScan.ReservedByOther(g, _ai)) continue;
                    float d = (TownClearing.Centre(g) - me).sqrMagnitude;
                    if (d < bestD) { bestD = d; nearest = g; }
                }
                if (nearest != null && StartClearing(nearest, "Clearing the site for the " + plan.Name)) return true;
            }
            return false;
        }

        /// <summary>Someone is standing where this floor or wall would go.</summary>
        private static bool Occupied(string prefab, Vector3 at)
        {
            // Only floors and stairs, and walls, doors, poles and half walls, can be blocked by
            // someone standing there. A floor is blocked by a living character within 1.9 m across
            // and from 3 m below to 0.4 m above it; a wall by one within 1.5 m and from 3 m below
            // to 1.2 m above. Example: a floor at y 10 waits for someone at y 9.8 standing 1 m
            // away.
            bool floor = prefab == "wood_floor" || prefab == "wood_stair";
            bool wall = prefab == "woodwall" || prefab == "wood_door" || prefab == "wood_pole2" || prefab == "wood_wall_half";
            if (!floor && !wall) return false;
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead()) continue;
                Vector3 p = c.transform.position;
                float dx = p.x - at.x, dz = p.z - at.z;
                float band = floor ? 1.9f : 1.5f;
                if (dx * dx + dz * dz > band * band) continue;
                if (floor && p.y < at.y + 0.4f && p.y > at.y - 3f) return true;
                if (wall && p.y > at.y - 3f && p.y < at.y + 1.2f) return true;
            }
            return false;
        }

        private static bool SameSpot(Vector3 a, Vector3 b)
        {
            // Compares horizontal distance only, under 0.45 m; each caller checks height
            // separately.
            Vector3 d = a - b;
            return d.x * d.x + d.z * d.z < 0.45f * 0.45f;
        }

        /// <summary>A village chest standing where no plan wants one gets carried to a free chest pad.</summary>
        private bool StoreLooseChest(List<Site> sites)
        {
            // Runs at most every 10 seconds and moves at most one chest per call. Only chests with
            // creator id 0 are considered. A chest counts as planned when a Chest part sits at its
            // spot within 0.3 m of height.
            if (Time.time < _nextLooseCheck) return false;
            _nextLooseCheck = Time.time + 10f;

            foreach (var c in Village.Chests(Home, HomeRange))
            {
                Piece p = c != null ? c.GetComponent<Piece>() : null;
                if (p == null || p.GetCreator() != 0) continue;
                bool planned = false;
                foreach (var site in sites)
                    foreach (var part in site.Plan.Parts)
                        if (part.Use == Use.Chest && SameSpot(site.World(part), p.transform.position) &&
                            Mathf.Abs(site.World(part).y - p.transform.position.y) < 0.3f) { planned = true; break; }
                if (planned) continue;

                Vector3 at;
                Quaternion rot;
                // With no free pad, no other chest could be moved either, so the scan stops.
                if (!FreeChestSpot(sites, out at, out rot)) return false;
                VillageLayout.Move(p.gameObject, new VillageLayout.Slot { Pos = at, Rot = rot });
                WorldScan.Invalidate<Piece>();
                if (DynastyPlugin.VerboseOn)
                    DynastyPlugin.Log.LogInfo("Villager " + _v.VillagerName + " carried a chest into the storehouse.");
                // The Idle step only shows the task; the next think chooses again.
                Begin(Step.Idle, "Carrying a chest into the storehouse");
                return true;
            }
            return false;
        }

        /// <summary>A chest pad of a started site with no chest on it yet and a floor already under it.</summary>
        private bool FreeChestSpot(List<Site> all, out Vector3 at, out Quaternion rot)
        {
            // Tries sites from last to first, and only started ones; the first free pad found
            // wins.
            for (int i = all.Count - 1; i >= 0; i--)
                if (all[i].Started && FreeChestSpotIn(all[i], out at, out rot)) return true;
            at = Vector3.zero;
            rot = Quaternion.identity;
            return false;
        }

        private bool FreeChestSpotIn(Site site, out Vector3 at, out Quaternion rot)
        {
            // A chest pad is free when no container stands within 0.45 m of it across. It also
            // needs a wood_floor whose centre is within 1.5 m across (2.25 is 1.5 squared) and 0.3
            // m in height.
            foreach (var part in site.Plan.Parts)
            {
                if (part.Use != Use.Chest) continue;
                Vector3 w = site.World(part);
                bool taken = false;
                PieceIndex.Near(w, 1.6f, _sitePieces);
                foreach (var x in _sitePieces)
                    if (x != null && x.GetComponent<Container>() != null && SameSpot(w, x.transform.position)) { taken = true; break; }
                if (taken) continue;
                // Only where the floor is already down.
                bool floorHere = false;
                foreach (var x in _sitePieces)
                {
                    if (x == null || PieceIndex.NameOf(x) != "wood_floor") continue;
                    Vector3 d = x.transform.position - w;
                    if (d.x * d.x + d.z * d.z < 2.25f && Mathf.Abs(d.y) < 0.3f) { floorHere = true; break; }
                }
                if (!floorHere) continue;
                at = w; rot = site.WorldRot(part);
                return true;
            }
            at = Vector3.zero; rot = Quaternion.identity;
            return false;   // this plan has no free chest spot right now
        }

        /// <summary>While a build holds the village, only keep its fires going.</summary>
        private bool TryRefuelOnly()
        {
            // Tries every fire inside HomeRange that doesn't have infinite fuel, in scan order
            // rather than nearest first, and feeds the first one TryRefuel accepts.
            foreach (var f in WorldScan.All<Fireplace>(6f))
            {
                if (f == null || f.m_infiniteFuel) continue;
                if ((f.transform.position - Home).sqrMagnitude >= HomeRange * HomeRange) continue;
                if (TryRefuel(f)) return true;
            }
            return false;
        }

        // ------------------------------------------------------------------ cooking

        private bool TryCook()
        {
            // Takes the first station in range, in scan order, that can cook now. A station that
            // needs fire only counts with a burning fire within 2.5 m.
            CookingStation station = null;
            foreach (var st in WorldScan.All<CookingStation>(6f))
            {
                if (st == null) continue;
                if ((st.transform.position - Home).sqrMagnitude > HomeRange * HomeRange) continue;
                // A spit that needs a fire only counts with one burning under it.
                if (st.m_requireFire && VillagerPlaces.NearestBurningFire(st.transform.position, 2.5f) == null) continue;
                station = st; break;
            }

            if (station == null)
            {
                // With no usable station and AutoBuild on, a spit goes down at the nearest burning
                // fire's own position and rotation, under the village build lock.
                if (!VillagersConfig.AutoBuild.Value) return false;
                var fire = VillagerPlaces.NearestBurningFire(Home, HomeRange);
                if (fire == null) return false;
                return TryBuildAt("piece_cookingstation", fire.transform.position, fire.transform.rotation, "Building a cooking spit");
            }

            // Takes the first conversion whose raw item the village has; up to four are cooked at
            // once.
            foreach (var conv in station.m_conversion)
            {
                if (conv == null || conv.m_from == null || conv.m_to == null) continue;
                int have = Village.Count(_v, conv.m_from.m_itemData.m_shared.m_name, Home, HomeRange);
                if (have <= 0) continue;
                _cookStation = station;
                _cookConv = conv;
                _cookCount = Mathf.Min(have, 4);
                Begin(Step.Cook, "Cooking " + Loc(conv.m_from.m_itemData.m_shared.m_name).ToLowerInvariant());
                return true;
            }
            return false;
        }

        /// <summary>
        /// Station, conversion and count that TryCook chose for ActCook.
        /// </summary>
        private CookingStation _cookStation;
        private CookingStation.ItemConversion _cookConv;
        private int _cookCount;

        private void ActCook(float dt)
        {
            // Waits at least 15 seconds, or the conversion's cook time if that is longer. The raw
            // count is taken again afterwards because the stores may have changed during the wait.
            if (_cookStation == null || _cookConv == null) { Done(); return; }
            if (!Reach(dt, _cookStation.transform.position, 2.2f)) return;
            _ai.WLookAt(_cookStation.transform.position);
            _timer += dt;
            if (_timer < Mathf.Max(15f, _cookConv.m_cookTime)) return;

            string raw = _cookConv.m_from.m_itemData.m_shared.m_name;
            int n = Mathf.Min(_cookCount, Village.Count(_v, raw, Home, HomeRange));
            // Raw items are taken from the village only when the cooked result fits in the
            // pockets; otherwise the step ends with nothing cooked.
            if (n > 0 && Inv.CanAddItem(_cookConv.m_to.gameObject, n))
            {
                Village.Take(_v, raw, n, Home, HomeRange);
                Inv.AddItem(_cookConv.m_to.gameObject, n);
                Safe.Run("Villager.CookFx", () =>
                    _cookStation.m_doneEffect.Create(_cookStation.transform.position, Quaternion.identity, null, 1f, -1, default));
                if (DynastyPlugin.VerboseOn)
                    DynastyPlugin.Log.LogInfo("Villager " + _v.VillagerName + " cooked " + n + " " + Loc(_cookConv.m_to.m_itemData.m_shared.m_name) + ".");
                _v.AddSkill(0f);
            }
            Done();
        }

        /// <summary>Put a specific piece down at an exact spot and facing.</summary>
        private bool TryBuildAt(string prefabName, Vector3 pos, Quaternion rot, string task, bool lockVillage = true)
        {
            // Refuses when the prefab has no Piece, the village doesn't know it, or the village
            // can't afford it now. With lockVillage set, it also waits on an open BuildLock and
            // sets a 20-second one itself.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
            var piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece == null || !Knows(piece.m_name) || !Village.CanAfford(_v, piece.m_resources, Home, HomeRange)) return false;

            float until;
            if (lockVillage && BuildLock.TryGetValue(VillageKey, out until) && until > Time.time) return false;
            _buildPos = pos;
            _buildRot = rot;
            _buildExact = true;
            // _buildSite is cleared here; a caller building for a site sets it after this returns.
            _buildSite = null;
            _buildPrefab = prefab;
            if (lockVillage)
                BuildLock[VillageKey] = Time.time + 20f;
            Begin(Step.Build, task);
            return true;
        }

        /// <summary>The sleeping hall over the beds: posts first, then the roof on top of them.</summary>
        private bool TryBuildShelter(int beds)
        {
            // More than six beds means two halls. A stray hall piece is taken down and false
            // returned, so the hall is rebuilt on a later call.
            if (!VillagersConfig.BuildShelters.Value) return false;
            Vector3 center = VillageLayout.Center(Home);
            int halls = beds > 6 ? 2 : 1;
            Piece stray = VillageLayout.StrayHallPiece(center, halls);
            if (stray != null)
            {
                VillageLayout.Dismantle(stray, center, HomeRange);
                if (DynastyPlugin.VerboseOn)
                    DynastyPlugin.Log.LogInfo("Villager " + _v.VillagerName + " took down an old hall piece to rebuild it taller.");
                return false;
            }
            // The pole prefab is used to test whether a post could stand on a spot.
            GameObject pole = ZNetScene.instance.GetPrefab("wood_pole2");
            for (int hall = 0; hall < halls; hall++)
            {
                bool waitForPosts = false;
                // Parts come in ShelterParts order. A Lower part whose ground spot can't take a
                // post is skipped. An Upper part with no post below waits for that post, and once
                // one does, every later non-pole part of the hall waits as well while posts go on.
                foreach (VillageLayout.Part hp in VillageLayout.ShelterParts(center, hall))
                {
                    bool isPole = hp.Prefab == "wood_pole2";
                    if (VillageLayout.Built(hp.Prefab, hp.Slot.Pos, false)) continue;
                    if (hp.Lower)
                    {
                        VillageLayout.Slot ground = hp.Slot;
                        ground.Pos.y = ZoneSystem.instance.GetGroundHeight(ground.Pos);
                        if (pole == null || !VillageLayout.Free(ground, pole, null)) continue;
                    }
                    if (hp.Upper && !VillageLayout.Built("wood_pole2", hp.Below, false))
                    {
                        // The post under this piece isn't up yet.
                        VillageLayout.Slot below = hp.Slot;
                        below.Pos = hp.Below;
                        below.Pos.y = ZoneSystem.instance.GetGroundHeight(hp.Below);
                        if (pole != null && VillageLayout.Free(below, pole, null)) waitForPosts = true;
                    }
                    else
                    {
                        if (!isPole && waitForPosts) break;
                        // A spot another hand has claimed is left to that hand, and for a post
                        // this also holds back the roof. The first part this hand can claim starts
                        // a build under the village lock.
                        if (!VillageLayout.Claim(hp.Slot.Pos, _v))
                        {
                            if (isPole) waitForPosts = true;
                        }
                        else
                            return TryBuildAt(hp.Prefab, hp.Slot.Pos, hp.Slot.Rot,
                                isPole ? "Raising a post for the sleeping hall" : "Roofing the sleeping hall");
                    }
                }
            }
            return false;
        }

        /// <summary>A village whose settlers don't build still keeps its fire going.</summary>
        private bool TryKeepFire()
        {
            // Nearest fire within HomeRange of home, skipping fires with infinite fuel; build a
            // pit when none stands, else feed it when low.
            Fireplace fire = null;
            float bestD = float.MaxValue;
            foreach (var f in WorldScan.All<Fireplace>(6f))
            {
                if (f == null || f.m_infiniteFuel) continue;
                float d = (f.transform.position - Home).sqrMagnitude;
                if (d < HomeRange * HomeRange && d < bestD) { bestD = d; fire = f; }
            }
            if (fire == null) return TryBuild("fire_pit", "Building a fire pit");
            return TryRefuel(fire);
        }

        private bool TryRefuel(Fireplace fire)
        {
            var zn = fire.GetComponent<ZNetView>();
            if (zn == null || !zn.IsValid() || fire.m_fuelItem == null) return false;
            // Goes only at or below 40% of the fire's maximum fuel, read from its ZDO. Example:
            // with a maximum of 10, fuel 4 goes and fuel 4.5 doesn't.
            if (zn.GetZDO().GetFloat("fuel", 0f) > fire.m_maxFuel * 0.4f) return false;
            // The village must hold at least three of the fuel item, and the 20-second reservation
            // keeps a second hand off the same fire.
            if (Village.Count(_v, fire.m_fuelItem.m_itemData.m_shared.m_name, Home, HomeRange) < 3) return false;
            if (!WorldScan.Reserve(fire, _ai, 20f)) return false;
            _fuelFire = fire;
            Begin(Step.Fuel, "Feeding the fire");
            return true;
        }

        private void ActFuel(float dt)
        {
            // Walks to within 2.2 m and waits 1.5 s.
            if (_fuelFire == null) { Done(); return; }
            if (!Reach(dt, _fuelFire.transform.position, 2.2f)) return;
            _ai.WLookAt(_fuelFire.transform.position);
            _timer += dt;
            if (_timer < 1.5f) return;

            var zn = _fuelFire.GetComponent<ZNetView>();
            float fuel = zn.GetZDO().GetFloat("fuel", 0f);
            // n is the smallest of 3, the whole units of room left, and the village's stock.
            // Example: a maximum of 10 with 8.4 in the fire gives floor(1.6) = 1 log.
            int n = Mathf.Min(3, Mathf.FloorToInt(_fuelFire.m_maxFuel - fuel));
            string name = _fuelFire.m_fuelItem.m_itemData.m_shared.m_name;
            n = Mathf.Min(n, Village.Count(_v, name, Home, HomeRange));
            if (n > 0)
            {
                Village.Take(_v, name, n, Home, HomeRange);
                // The fire's network view is claimed before fuel is added.
                zn.ClaimOwnership();
                _fuelFire.AddFuel(n);
                Safe.Run("Villager.FuelFx", () =>
                    _fuelFire.m_fuelAddedEffects.Create(_fuelFire.transform.position, _fuelFire.transform.rotation, null, 1f, -1, default));
                if (DynastyPlugin.VerboseOn)
                    DynastyPlugin.Log.LogInfo("Villager " + _v.VillagerName + " added " + n + " wood to the fire.");
            }
            // Released here because Release doesn't know the fire.
            WorldScan.Release(_fuelFire, _ai);
            _fuelFire = null;
            Done();
        }

        /// <summary>Note what the village is short of for this piece, so hands go out after it.</summary>
        private void NoteShort(string prefabName)
        {
            // Only pieces the village knows are noted. The set is replaced, not added to, so it
            // names only this piece's shortfall: each requirement the village holds fewer of than
            // the piece takes, by prefab name. BuildPending then holds for 60 seconds.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
            var piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece == null || piece.m_resources == null || !Knows(piece.m_name)) return;

            // Remember what was short, so the builders go out and gather it rather than standing over an
            // empty chest.
            _shortItems.Clear();
            foreach (var r in piece.m_resources)
            {
                if (r == null || r.m_resItem == null || r.m_amount <= 0) continue;
                if (Village.Count(_v, r.m_resItem.m_itemData.m_shared.m_name, Home, HomeRange) < r.m_amount)
                    _shortItems.Add(r.m_resItem.gameObject.name);
            }
            _buildPendingUntil = Time.time + 60f;
        }

        private bool CanMake(string prefabName)
        {
            // Same three tests as TryBuildAt, without starting anything.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
            var piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            return piece != null && Knows(piece.m_name) && Village.CanAfford(_v, piece.m_resources, Home, HomeRange);
        }

        /// <summary>Put a piece down where its kind belongs in the layout, or on a free spot near home.</summary>
        private bool TryBuild(string prefabName, string task)
        {
            // Same three tests as TryBuildAt: a Piece, known, affordable now.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
            var piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece == null || !Knows(piece.m_name) || !Village.CanAfford(_v, piece.m_resources, Home, HomeRange)) return false;

            // A piece of a known layout kind goes down in its own place.
            VillageLayout.Kind? kind = VillageLayout.KindOf(prefabName);
            // A piece with a layout kind goes to the next free slot of that kind around the
            // centre, at its exact rotation. Anything else goes to a free spot found by
            // FindBuildSpot, and ActBuild later turns it to face home. Either way the village lock
            // is set for 20 seconds.
            if (kind != null)
            {
                VillageLayout.Slot slot;
                if (!VillageLayout.NextFree(kind.Value, VillageLayout.Center(Home), prefab, out slot)) return false;
                _buildPos = slot.Pos; _buildRot = slot.Rot; _buildExact = true;
            }
            else
            {
                if (!FindBuildSpot(out _buildPos)) return false;
                _buildExact = false;
            }

            _buildPrefab = prefab;
            BuildLock[VillageKey] = Time.time + 20f;
            Begin(Step.Build, task);
            return true;
        }

        private void ActLevel(float dt)
        {
            // Walks to within 2.2 m and waits 2.5 s. The cell is then checked again, since another
            // hand may have levelled it meanwhile; the step ends whether or not any work was done.
            if (!Reach(dt, _levelAt, 2.2f)) return;
            _ai.WLookAt(_levelAt);
            _timer += dt;
            if (_timer < 2.5f) return;

            int dummy;
            var v = Town(out dummy);
            if (v != null && VillageGround.Check(_levelAt, _levelH) == VillageGround.CellState.Todo)
            {
                VillageGround.Level(v, _levelAt, _levelH);
                if (DynastyPlugin.VerboseOn)
                    DynastyPlugin.Log.LogInfo("Villager " + _v.VillagerName + " levelled the ground at " + _levelAt + ".");
            }
            Done();
        }

        private bool FindBuildSpot(out Vector3 spot)
        {
            if (_blockMask == -1)
                _blockMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "vehicle", "character");

            // 24 tries in three rings of eight, 45° apart from a random start. i/8 is integer
            // division, so the radii are 3.5, 5.5 and 7.5 m. Example: i = 9 lies on the second
            // ring, 5.5 m out at start + 405°. A spot is refused when its ground is more than 2 m
            // above or below home, or when a 1.1 m sphere centred 1.1 m up touches anything on the
            // blocking layers.
            float start = UnityEngine.Random.Range(0f, 360f);
            for (int i = 0; i < 24; i++)
            {
                float r = 3.5f + (i / 8) * 2f;                         // rings further out, eight directions each
                Vector3 dir = Quaternion.Euler(0f, start + i * 45f, 0f) * Vector3.forward;
                Vector3 candidate = Home + dir * r;
                if (ZoneSystem.instance != null) candidate.y = ZoneSystem.instance.GetGroundHeight(candidate);
                if (Mathf.Abs(candidate.y - Home.y) > 2f) continue;
                if (Physics.CheckSphere(candidate + Vector3.up * 1.1f, 1.1f, _blockMask, QueryTriggerInteraction.Ignore))
                    continue;
                spot = candidate;
                return true;
            }
            spot = Vector3.zero;
            return false;
        }

        private void ActBuild(float dt)
        {
            // Nothing to build, so the step ends.
            if (_buildPrefab == null) { Done(); return; }

            // Below a raised site's floor, the hand goes round to its outside edge; otherwise it walks up to
            // the spot, no higher than a step above itself.
            if (_buildSite != null && _v.transform.position.y < _buildSite.Floor - 0.6f)
            {
                if (!Reach(dt, _buildSite.Outside(_buildPos), 1f)) return;
            }
            else
            {
                Vector3 stand = _buildPos;
                // The walk target is kept no more than 1 m above the hand, so a high spot is
                // reached by standing below it within 2.5 m.
                stand.y = Mathf.Min(stand.y, _v.transform.position.y + 1f);
                if (!Reach(dt, stand, 2.5f)) return;
            }
            _ai.WLookAt(_buildPos);
            _timer += dt;
            // Every piece takes a few seconds to put together.
            if (_timer < 4f) return;

            var piece = _buildPrefab.GetComponent<Piece>();

            // Another villager got there first: there's nothing left to add.
            if (_buildExact && VillageLayout.Built(_buildPrefab.name, _buildPos, true))
            {
                _buildExact = false;
                Done();
                return;
            }

            // The cost is checked again after the wait and paid from the village before the piece
            // is placed. If it can no longer be paid, the step ends with nothing built.
            if (!Village.CanAfford(_v, piece.m_resources, Home, HomeRange)) { Done(); return; }
            Village.Pay(_v, piece.m_resources, Home, HomeRange);

            // A planned piece faces the way its plan says; anything else faces home.
            Quaternion rot = _buildExact ? _buildRot :
                Quaternion.LookRotation(Flat(Home - _buildPos).sqrMagnitude > 0.01f ? Flat(Home - _buildPos) : Vector3.forward);
            _buildExact = false;
            WorldScan.Invalidate<CookingStation>();                 // a new place to cook or to keep warm
            // The piece is instantiated directly at the build spot. Its container, fire, bed or
            // cooking station is added to the WorldScan lists straight away.
            GameObject go = UnityEngine.Object.Instantiate(_buildPrefab, _buildPos, rot);
            var placed = go.GetComponent<Piece>();
            WorldScan.Add(go.GetComponent<Container>());
            WorldScan.Add(go.GetComponent<Fireplace>());
            WorldScan.Add(go.GetComponent<Bed>());
            WorldScan.Add(go.GetComponent<CookingStation>());

            // Mark it as built by the village, and which site it belongs to.
            var zn = go.GetComponent<ZNetView>();
            if (zn != null && zn.IsValid())
            {
                // The "vdyn_built" flag on the piece's ZDO marks it as put up by villagers.
                zn.GetZDO().Set("vdyn_built", true);
                if (_buildSite != null && !string.IsNullOrEmpty(_buildSite.Tag))
                    zn.GetZDO().Set(KSite, _buildSite.Tag);
            }

            if (placed != null) Safe.Run("Villager.PlaceFx", () => placed.m_placeEffect.Create(_buildPos, rot, go.transform, 1f, -1, default));
            // Scan caches and cached places are dropped, so the new piece is seen at once.
            WorldScan.Invalidate<Container>();
            WorldScan.Invalidate<Fireplace>();
            WorldScan.Invalidate<Piece>();
            VillagerPlaces.Invalidate();
            // On success the lock is cut to six seconds, so the next piece can follow soon.
            BuildLock[VillageKey] = Time.time + 6f;
            if (DynastyPlugin.VerboseOn)
                DynastyPlugin.Log.LogInfo("Villager " + _v.VillagerName + " built a " + Loc(piece.m_name) + " at " + _buildPos + ".");
            Done();
        }

        /// <summary>
        /// Drops the height, for turning and aiming across the ground.
        /// </summary>
        private static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }

        // ------------------------------------------------------------------ tools and weapons

        /// <summary>How good an item is for a trade; -1 for no use at all.</summary>
        internal static float Score(ItemDrop.ItemData item, VillagerJob job)
        {
            // Missing or broken items score -1. A farmer's cultivator scores 5000. Beyond that,
            // only weapons and bows score. Example: a woodcutter's tier 2 axe with 30 chop scores
            // 2030, so tier outweighs damage. A miner's pickaxe starts at 10000, while weapons
            // count at half their combat score. A hunter's bow scores 10000 plus its total damage,
            // and spears count 1.3 times.
            if (item == null || item.m_shared == null || VillagerCharacter.Broken(item)) return -1f;
            var s = item.m_shared;
            if (job == VillagerJob.Farmer && Farming.CultivatorToken != null && s.m_name == Farming.CultivatorToken) return 5000f;
            if (!VillagerCharacter.IsWeapon(item) && s.m_itemType != ItemDrop.ItemData.ItemType.Bow) return -1f;
            HitData.DamageTypes dmg = s.m_damages;
            switch (job)
            {
                case VillagerJob.Woodcutter:
                    if (s.m_skillType != Skills.SkillType.Axes || dmg.m_chop <= 0f) return -1f;
                    return s.m_toolTier * 1000f + dmg.m_chop;
                case VillagerJob.Miner:
                    if (s.m_skillType == Skills.SkillType.Pickaxes && dmg.m_pickaxe > 0f)
                        return 10000f + s.m_toolTier * 1000f + dmg.m_pickaxe;
                    return CombatScore(item) * 0.5f;
                case VillagerJob.Farmer:
                    return CombatScore(item) * 0.5f;
                case VillagerJob.Hunter:
                    if (s.m_itemType == ItemDrop.ItemData.ItemType.Bow) return 10000f + dmg.GetTotalDamage();
                    return CombatScore(item) * (s.m_skillType == Skills.SkillType.Spears ? 1.3f : 1f);
                default:
                    return CombatScore(item);
            }
        }

        private static float CombatScore(ItemDrop.ItemData item)
        {
            // Melee skills from Swords through Spears, and axes, score their total damage less
            // chop and pickaxe damage, so tool damage doesn't count as fighting power. Bows and
            // other skills score -1.
            var s = item.m_shared;
            if (s.m_itemType == ItemDrop.ItemData.ItemType.Bow) return -1f;
            var skill = s.m_skillType;
            if (skill >= Skills.SkillType.Swords && skill <= Skills.SkillType.Spears || skill == Skills.SkillType.Axes)
                return s.m_damages.GetTotalDamage() - s.m_damages.m_chop - s.m_damages.m_pickaxe;
            return -1f;
        }

        /// <summary>The best thing in the pockets for this villager's trade (a bow only with arrows for it).</summary>
        private ItemDrop.ItemData BestOwned()
        {
            // Starts at 0, so only items scoring above zero are chosen. A hunter's bow is passed
            // over while no arrows are carried.
            ItemDrop.ItemData best = null;
            float bestScore = 0f;
            foreach (var item in Inv.GetAllItems())
            {
                if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow && _v.Job == VillagerJob.Hunter && ArrowCount() == 0) continue;
                float s = Score(item, _v.Job);
                if (s > bestScore) { bestScore = s; best = item; }
            }
            return best;
        }

        /// <summary>Equip the best thing for the trade. Never takes up the turn.</summary>
        private bool TryEquipBest()
        {
            // Always returns false, so in Think's chain it equips and lets the turn go on to the
            // next choice. _toolUntil keeps a tool taken up for work in hand.
            if (Time.time < _toolUntil) return false;
            var best = BestOwned();
            if (best == null || best.m_equipped) return false;
            _v.EquipItem(best, true);
            _v.SaveGear();
            if (DynastyPlugin.VerboseOn)
                DynastyPlugin.Log.LogInfo("Villager " + _v.VillagerName + ": equipped " + best.m_shared.m_name + ".");
            return false;
        }

        private int ArrowCount()
        {
            // Any ammo-type item counts, whatever bow it fits.
            return Inv.CountItemsByType(ItemDrop.ItemData.ItemType.Ammo, -1, false, false);
        }

        private bool TryCraftTool()
        {
            // A hunter with an unbroken bow and fewer than ten arrows makes ammo of that bow's
            // ammo type before anything else.
            if (ObjectDB.instance == null) return false;
            var owned = BestOwned();
            float have = owned != null ? Score(owned, _v.Job) : 0f;
            ItemDrop.ItemData bow = null;
            foreach (var item in Inv.GetAllItems())
                if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow && !VillagerCharacter.Broken(item)) { bow = item; break; }
            if (_v.Job == VillagerJob.Hunter && bow != null && ArrowCount() < 10 &&
                TryCraftRecipe(r => r.m_item.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo &&
                                    r.m_item.m_itemData.m_shared.m_ammoType == bow.m_shared.m_ammoType, "Making arrows"))
                return true;

            Recipe best = null;
            CraftingStation bestSt = null;
            // A recipe must beat the current best by more than 5%. Example: carrying a 2030 axe
            // sets the bar at 2131.51. Each accepted recipe raises the bar to its own score, so
            // the highest-scoring craftable recipe wins.
            float bar = have * 1.05f + 0.01f;
            foreach (var r in ObjectDB.instance.m_recipes)
            {
                if (!Usable(r) || !Knows(r.m_item.m_itemData.m_shared.m_name)) continue;
                float s = Score(r.m_item.m_itemData, _v.Job);
                CraftingStation st;
                if (s <= bar || !CanCraft(r, out st)) continue;
                best = r; bestSt = st; bar = s;
            }
            if (best == null) return false;
            _recipe = best;
            _station = bestSt;
            Begin(Step.Craft, "Crafting " + Loc(best.m_item.m_itemData.m_shared.m_name));
            return true;
        }

        private bool TryCraftRecipe(Predicate<Recipe> match, string task)
        {
            // Takes the first matching recipe in ObjectDB order that is usable, known and
            // craftable now.
            foreach (var r in ObjectDB.instance.m_recipes)
            {
                CraftingStation st;
                if (!Usable(r) || !match(r) || !Knows(r.m_item.m_itemData.m_shared.m_name) || !CanCraft(r, out st)) continue;
                _recipe = r;
                _station = st;
                Begin(Step.Craft, task);
                return true;
            }
            return false;
        }

        private static bool Usable(Recipe r)
        {
            // Excludes disabled recipes, those without an item, those needing only one ingredient
            // and those with no ingredients.
            return r != null && r.m_enabled && r.m_item != null && r.m_item.m_itemData != null &&
                   r.m_item.m_itemData.m_shared != null && !r.m_requireOnlyOneIngredient &&
                   r.m_resources != null && r.m_resources.Length != 0;
        }

        private bool CanCraft(Recipe r, out CraftingStation station)
        {
            // A recipe with a station needs one of that name within HomeRange at the recipe's
            // minimum level. A recipe without one leaves station null, and ActCraft makes it where
            // the hand stands. Either way the village must afford the ingredients.
            station = null;
            if (r.m_craftingStation != null)
            {
                station = Village.Station(r.m_craftingStation.m_name, Home, HomeRange);
                if (station == null || station.GetLevel(true) < r.m_minStationLevel) return false;
            }
            return Village.CanAfford(_v, r.m_resources, Home, HomeRange);
        }

        /// <summary>Worn-down kept gear goes back to its station to be mended.</summary>
        private bool TryRepair()
        {
            // Looks at kept gear that uses durability and is at or below 35% of its maximum.
            // Example: with a maximum of 200, 70 qualifies and 71 doesn't. The repair station,
            // else the crafting station, else a workbench must stand within HomeRange at level 1
            // or the recipe's minimum level, whichever is higher.
            if (ObjectDB.instance == null) return false;
            foreach (var item in Inv.GetAllItems())
            {
                if (!VillagerCharacter.IsKeptGear(item) || !item.m_shared.m_useDurability) continue;
                float max = item.GetMaxDurability();
                if (max <= 0f || item.m_durability > max * 0.35f) continue;
                Recipe recipe = ObjectDB.instance.GetRecipe(item);
                CraftingStation need = recipe != null ? (recipe.m_repairStation != null ? recipe.m_repairStation : recipe.m_craftingStation) : null;
                CraftingStation st = Village.Station(need != null ? need.m_name : "$piece_workbench", Home, HomeRange);
                if (st == null) continue;
                if (recipe != null && st.GetLevel(true) < Mathf.Max(1, recipe.m_minStationLevel)) continue;
                _repairItem = item;
                _station = st;
                Begin(Step.Repair, "Repairing " + Loc(item.m_shared.m_name));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Walks to within 2.5 m of the station and after 2.5 s restores full durability at no
        /// cost, saves the gear, ends the step and offers the best item to the hand again.
        /// </summary>
        private void ActRepair(float dt)
        {
            if (_repairItem == null || _station == null) { Done(); return; }
            if (!Reach(dt, _station.transform.position, 2.5f)) return;
            _ai.WLookAt(_station.transform.position);
            _timer += dt;
            if (_timer < 2.5f) return;

            _repairItem.m_durability = _repairItem.GetMaxDurability();
            CraftingStation st = _station;
            Safe.Run("Villager.RepairFx", () =>
                st.m_repairItemDoneEffects.Create(st.transform.position, Quaternion.identity, null, 1f, -1, default));
            if (DynastyPlugin.VerboseOn)
                DynastyPlugin.Log.LogInfo("Villager " + _v.VillagerName + " repaired their " + Loc(_repairItem.m_shared.m_name) + " at the " + Loc(st.m_name) + ".");
            _v.SaveGear();
            Done();
            TryEquipBest();
        }

        private ItemDrop.ItemData BestTool(Skills.SkillType skill)
        {
            // Uses the same scale as Score: tier × 1000 plus chop for axes, or pickaxe damage for
            // pickaxes. Broken items and items without that damage are skipped.
            ItemDrop.ItemData best = null;
            float bestScore = -1f;
            foreach (var item in Inv.GetAllItems())
            {
                if (item.m_shared.m_skillType != skill || VillagerCharacter.Broken(item)) continue;
                var dmg = item.m_shared.m_damages;
                float power = skill == Skills.SkillType.Pickaxes ? dmg.m_pickaxe : skill == Skills.SkillType.Axes ? dmg.m_chop : 0f;
                if (power <= 0f) continue;
                float s = item.m_shared.m_toolTier * 1000f + power;
                if (s > bestScore) { bestScore = s; best = item; }
            }
            return best;
        }

        /// <summary>Tier of the best tool of this kind carried, or -1 with none.</summary>
        private float ToolTier(Skills.SkillType skill)
        {
            // -1 when none is carried, so callers can test for a tool with >= 0.
            var tool = BestTool(skill);
            return tool != null ? tool.m_shared.m_toolTier : -1f;
        }

        /// <summary>Take the best tool of this kind in hand for a while.</summary>
        private bool Hold(Skills.SkillType skill)
        {
            // Equips the best tool if it isn't already in hand, and holds it for 10 seconds
            // against TryEquipBest. ActChop calls this on every frame, which renews the window.
            var tool = BestTool(skill);
            if (tool == null) return false;
            if (_v.GetCurrentWeapon() != tool)
            {
                _v.EquipItem(tool, true);
                _v.SaveGear();
            }
            _toolUntil = Time.time + 10f;
            return true;
        }

        private static Skills.SkillType ToolFor(GameObject g)
        {
            // Axes for trees, logs and stumps. Pickaxes for mine rocks, and for destructibles
            // whose prefab name mentions rock, stone or boulder. Anything else needs no particular
            // tool.
            if (g == null) return Skills.SkillType.None;
            if (g.GetComponent<TreeBase>() != null || g.GetComponent<TreeLog>() != null) return Skills.SkillType.Axes;
            if (g.GetComponent<MineRock>() != null || g.GetComponent<MineRock5>() != null) return Skills.SkillType.Pickaxes;
            var d = g.GetComponent<Destructible>();
            if (d != null)
            {
                if (VillageGround.IsStump(d)) return Skills.SkillType.Axes;
                string name = Utils.GetPrefabName(g).ToLowerInvariant();
                if (name.Contains("rock") || name.Contains("stone") || name.Contains("boulder")) return Skills.SkillType.Pickaxes;
            }
            return Skills.SkillType.None;
        }

        /// <summary>A better axe or pickaxe for the hand whose trade uses it; anyone else only gets an axe
        /// when they have none at all.</summary>
        private bool TryToolkit()
        {
            // Guards are left out, and a look happens at most every 15 seconds.
            if (ObjectDB.instance == null || _v.Job == VillagerJob.Guard || Time.time < _nextToolCraft) return false;
            _nextToolCraft = Time.time + 15f;
            foreach (var skill in new[] { Skills.SkillType.Axes, Skills.SkillType.Pickaxes })
            {
                // A woodcutter's axe and a miner's pickaxe get upgraded. Anyone else never gets a
                // pickaxe, and gets an axe only when none is carried.
                bool own = skill == Skills.SkillType.Axes && _v.Job == VillagerJob.Woodcutter ||
                           skill == Skills.SkillType.Pickaxes && _v.Job == VillagerJob.Miner;
                var have = BestTool(skill);
                if (!own && (skill == Skills.SkillType.Pickaxes || have != null)) continue;
                float tier = have != null ? have.m_shared.m_toolTier : -1f;
                Recipe best = null;
                CraftingStation bestSt = null;
                // The own trade's tool goes up a tier; an axe for anyone else is the cheapest there is.
                float bar = own ? tier : float.MaxValue;
                foreach (var r in ObjectDB.instance.m_recipes)
                {
                    if (!Usable(r) || r.m_item.m_itemData.m_shared.m_skillType != skill) continue;
                    var dmg = r.m_item.m_itemData.m_shared.m_damages;
                    if ((skill == Skills.SkillType.Axes ? dmg.m_chop : dmg.m_pickaxe) <= 0f) continue;
                    float t = r.m_item.m_itemData.m_shared.m_toolTier;
                    CraftingStation st;
                    // For the hand's own trade, a recipe must have a higher tier than the bar,
                    // which then rises, so the highest tier wins. Example: holding tier 1 with
                    // recipes of tier 0, 2 and 3 ends on 3. Otherwise a recipe must be below the
                    // bar, which falls, so the lowest tier wins. Every recipe must also leave
                    // twice its cost in stock.
                    if ((own ? t <= bar : t >= bar) || !Knows(r.m_item.m_itemData.m_shared.m_name) || !Spares(r) || !CanCraft(r, out st)) continue;
                    best = r;
                    bestSt = st;
                    bar = t;
                }
                if (best == null) continue;
                _recipe = best;
                _station = bestSt;
                // After a craft starts, the next look waits 45 seconds.
                _nextToolCraft = Time.time + 45f;
                Begin(Step.Craft, "Making " + Loc(best.m_item.m_itemData.m_shared.m_name).ToLowerInvariant());
                return true;
            }
            return false;
        }

        // ------------------------------------------------------------------ gathering

        /// <summary>Logs first; otherwise a standing tree away from home and the buildings.</summary>
        private bool TryChopWood(float range)
        {
            // Needs an axe; logs and trees whose minimum tool tier is above the axe's are skipped.
            float tier = ToolTier(Skills.SkillType.Axes);
            if (tier < 0f) return false;
            Vector3 me = _v.transform.position;
            GameObject best = null;
            float bestD = float.MaxValue;
            foreach (var log in WorldScan.All<TreeLog>(4f))
            {
                if (log == null || log.m_minToolTier > tier || !Usable(log.gameObject, range)) continue;
                float d = (log.transform.position - me).sqrMagnitude;
                if (d < bestD) { bestD = d; best = log.gameObject; }
            }
            // Standing trees are considered only when no log qualifies, and not within 12 m of
            // home (144 is 12 squared) or within 9 m of any building piece.
            if (best == null)
            {
                foreach (var tree in WorldScan.All<TreeBase>(10f))
                {
                    if (tree == null || tree.m_minToolTier > tier || !Usable(tree.gameObject, range)) continue;
                    if ((tree.transform.position - Home).sqrMagnitude < 144f || NearBuildings(tree.transform.position, 9f)) continue;
                    float d = (tree.transform.position - me).sqrMagnitude;
                    if (d < bestD) { bestD = d; best = tree.gameObject; }
                }
            }
            // Reserved for 120 seconds. _wasTree lets ActChop queue a replant once a felled tree
            // is gone.
            if (best == null || !WorldScan.Reserve(best, _ai, 120f)) return false;
            _target = best;
            _wasTree = best.GetComponent<TreeBase>() != null;
            Begin(Step.Chop, best.GetComponent<TreeLog>() != null ? "Chopping up a log" : "Felling a tree");
            return true;
        }

        private bool TryMine(float range)
        {
            // Takes the nearest MineRock5 or MineRock, within range of home, that the pickaxe's
            // tier can break; reserved for 120 seconds.
            float tier = ToolTier(Skills.SkillType.Pickaxes);
            if (tier < 0f) return false;
            Vector3 me = _v.transform.position;
            GameObject best = null;
            float bestD = float.MaxValue;
            foreach (var rock in WorldScan.All<MineRock5>(10f))
                if (rock != null && rock.m_minToolTier <= tier && Usable(rock.gameObject, range))
                    Consider(rock.gameObject, me, ref best, ref bestD);
            foreach (var rock in WorldScan.All<MineRock>(10f))
                if (rock != null && rock.m_minToolTier <= tier && Usable(rock.gameObject, range))
                    Consider(rock.gameObject, me, ref best, ref bestD);
            if (best == null || !WorldScan.Reserve(best, _ai, 120f)) return false;
            _target = best;
            _wasTree = false;
            Begin(Step.Chop, "Mining rock");
            return true;
        }

        private static bool NearBuildings(Vector3 p, float r)
        {
            // Trigger colliders are included so non-solid pieces count. Any collider with a Piece
            // in its parents answers true.
            if (_pieceMask == -1)
                _pieceMask = LayerMask.GetMask("piece", "piece_nonsolid");
            int n = Physics.OverlapSphereNonAlloc(p, r, PieceHits, _pieceMask, QueryTriggerInteraction.Collide);
            for (int i = 0; i < n; i++)
                if (PieceHits[i] != null && PieceHits[i].GetComponentInParent<Piece>() != null) return true;
            return false;
        }

        /// <summary>The nearest pickable of what's wanted, skipping what the village has plenty of; what it
        /// is short of counts as much nearer.</summary>
        private bool TryGather(HashSet<string> wanted, float range)
        {
            // Each prefab's short and plenty tests run once per call and are cached. Items the
            // village has plenty of are skipped, and a short item's squared distance is multiplied
            // by 0.15. Example: short wood 20 m off scores 400 × 0.15 = 60 and beats a berry bush
            // 8 m off at 64.
            Vector3 me = _v.transform.position;
            Pickable best = null;
            float bestD = float.MaxValue;
            var shortOf = new Dictionary<string, bool>();
            var plenty = new HashSet<string>();
            foreach (var p in WorldScan.All<Pickable>(8f))
            {
                if (p == null || p.m_itemPrefab == null || !wanted.Contains(p.m_itemPrefab.name) ||
                    !Usable(p.gameObject, range) || !p.CanBePicked()) continue;
                string name = p.m_itemPrefab.name;
                bool isShort;
                if (!shortOf.TryGetValue(name, out isShort))
                {
                    isShort = Short(name);
                    if (!isShort && Plenty(name)) plenty.Add(name);
                    shortOf[name] = isShort;
                }
                if (plenty.Contains(name)) continue;
                float d = (p.transform.position - me).sqrMagnitude * (isShort ? 0.15f : 1f);
                if (d < bestD) { bestD = d; best = p; }
            }
            // Reserved for 60 seconds.
            if (best == null || !WorldScan.Reserve(best, _ai, 60f)) return false;
            _pickable = best;
            Begin(Step.Pick, "Gathering " + Loc(best.m_itemPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name).ToLowerInvariant());
            return true;
        }

        private void ActPick(float dt)
        {
            // Ends at once if the pickable is gone or already picked; otherwise walks to within
            // 1.6 m and waits 0.8 s.
            if (_pickable == null || !_pickable.CanBePicked()) { Done(); return; }
            if (!Reach(dt, _pickable.transform.position, 1.6f)) return;
            _ai.WLookAt(_pickable.transform.position);
            _timer += dt;
            if (_timer < 0.8f) return;

            if (_harvest)
            {
                // A crop is picked the game's own way, drops and all, and remembered for replanting.
                Vector3 at = _pickable.transform.position;
                string prefab = _pickable.m_itemPrefab.name;
                // RPC_Pick goes to the pickable's own view, so the game drops the produce.
                // MarkLoot then points TryLoot at the drops for 60 seconds.
                _pickable.GetComponent<ZNetView>().InvokeRPC("RPC_Pick", 0);
                MarkLoot(at);
                if (Farming.CropYielding(prefab) != null) _replantCrops.Add(at);
                Done();
                return;
            }

            // A plain pickable's item goes straight into the pockets, at least one of it, and the
            // pickable is marked picked for every peer. With no room, the step ends without
            // picking.
            GameObject item = _pickable.m_itemPrefab;
            int amount = Mathf.Max(1, _pickable.m_amount);
            if (!Inv.CanAddItem(item, amount)) { Done(); return; }
            Inv.AddItem(item, amount);
            _pickable.GetComponent<ZNetView>().InvokeRPC(ZNetView.Everybody, "RPC_SetPicked", true);
            Safe.Run("Villager.PickFx", () =>
                _pickable.m_pickEffector.Create(_pickable.transform.position, Quaternion.identity, null, 1f, -1, default));
            Done();
        }

        /// <summary>The next loose material or food lying near a spot, for picking up one after another.</summary>
        private ItemDrop NextDropNear(Vector3 at, float r)
        {
            // Looks within r of the spot, and skips the drop just taken, anything ignored or
            // reserved by another hand, anything that isn't a material or consumable, anything
            // that won't fit, and anything without a live network view.
            ItemDrop best = null;
            float bestD = r * r;
            foreach (var d in WorldScan.All<ItemDrop>(0.5f))
            {
                if (d == null || d == _drop || _ignore.Contains(d.GetInstanceID()) || WorldScan.ReservedByOther(d, _ai)) continue;
                var type = d.m_itemData.m_shared.m_itemType;
                if (type != ItemDrop.ItemData.ItemType.Material && type != ItemDrop.ItemData.ItemType.Consumable) continue;
                if (!Inv.CanAddItem(d.m_itemData, -1)) continue;
                var zn = d.GetComponent<ZNetView>();
                if (zn == null || !zn.IsValid()) continue;
                float dist = (d.transform.position - at).sqrMagnitude;
                if (dist < bestD) { bestD = dist; best = d; }
            }
            return best;
        }

        /// <summary>Pick up loose materials and food lying anywhere inside the town.</summary>
        private bool TryCollectTown()
        {
            // Looks for drops inside the village radius, measured across the ground from its
            // centre. When none is found, the next scan waits six seconds. The chosen drop is
            // reserved for 30 seconds.
            if (Time.time < _nextCollectScan) return false;
            int stage;
            VillageInfo village = Town(out stage);
            if (village == null) return false;
            Vector3 me = _v.transform.position;
            ItemDrop best = null;
            float bestD = float.MaxValue;
            foreach (var d in WorldScan.All<ItemDrop>(2f))
            {
                if (d == null || _ignore.Contains(d.GetInstanceID()) || WorldScan.ReservedByOther(d, _ai)) continue;
                var type = d.m_itemData.m_shared.m_itemType;
                if (type != ItemDrop.ItemData.ItemType.Material && type != ItemDrop.ItemData.ItemType.Consumable) continue;
                Vector3 off = d.transform.position - village.Center;
                off.y = 0f;
                if (off.magnitude > village.Radius || !Inv.CanAddItem(d.m_itemData, -1)) continue;
                float dist = (d.transform.position - me).sqrMagnitude;
                if (dist < bestD) { bestD = dist; best = d; }
            }
            if (best == null) { _nextCollectScan = Time.time + 6f; return false; }
            if (!WorldScan.Reserve(best, _ai, 30f)) return false;
            _drop = best;
            Begin(Step.Collect, "Picking up " + Loc(best.m_itemData.m_shared.m_name).ToLowerInvariant());
            return true;
        }

        /// <summary>Pick up what a recent kill or felled tree left behind.</summary>
        private bool TryLoot()
        {
            // Only within 60 seconds of the last MarkLoot, and only for drops within 10 m of the
            // loot point (100 is 10 squared). The chosen drop is reserved for 20 seconds.
            if (Time.time > _lootUntil) return false;
            ItemDrop best = null;
            float bestD = float.MaxValue;
            foreach (var d in WorldScan.All<ItemDrop>(1.5f))
            {
                if (d == null || _ignore.Contains(d.GetInstanceID()) || WorldScan.ReservedByOther(d, _ai)) continue;
                var type = d.m_itemData.m_shared.m_itemType;
                if (type != ItemDrop.ItemData.ItemType.Material && type != ItemDrop.ItemData.ItemType.Consumable) continue;
                if ((d.transform.position - _lootPoint).sqrMagnitude > 100f) continue;
                float dist = (d.transform.position - _v.transform.position).sqrMagnitude;
                if (dist < bestD) { bestD = dist; best = d; }
            }
            if (best == null || !WorldScan.Reserve(best, _ai, 20f)) return false;
            _drop = best;
            Begin(Step.Collect, "Picking up " + Loc(best.m_itemData.m_shared.m_name).ToLowerInvariant());
            return true;
        }

        private void MarkLoot(Vector3 at)
        {
            // The drop cache is dropped because new drops have just appeared.
            _lootPoint = at;
            _lootUntil = Time.time + 60f;
            WorldScan.Invalidate<ItemDrop>();
        }

        private void ActCollect(float dt)
        {
            // A drop must be owned before it can be picked up. Ownership is requested only while
            // _timer − dt stays at or below 0.05 s, which holds on the first frame after arrival
            // and not on later ones.
            if (_drop == null) { Done(); return; }
            if (!Reach(dt, _drop.transform.position, 1.3f)) return;
            _timer += dt;
            var zn = _drop.GetComponent<ZNetView>();
            if (zn == null || !zn.IsValid()) { Done(); return; }

            if (!zn.IsOwner())
            {
                if (_timer - dt <= 0.05f) _drop.RequestOwn();
            }
            else if (_drop.CanPickup(false))
            {
                // After pickup the hand goes straight on to the next drop within 6 m. Restarting
                // _timer and _stepStart gives the chained drop a fresh wait and a fresh step
                // timeout.
                _drop.Load();
                if (_v.Pickup(_drop.gameObject, false, false)) WorldScan.Invalidate<ItemDrop>();
                // Straight on to the next one lying nearby.
                var next = NextDropNear(_v.transform.position, 6f);
                if (next != null && WorldScan.Reserve(next, _ai, 20f))
                {
                    _drop = next;
                    _timer = 0f;
                    _stepStart = Time.time;
                    return;
                }
                Done();
                return;
            }

            // After 3 s without ownership or pickup the step ends. If there was room for the drop,
            // it is ignored until the ignore list clears.
            if (_timer > 3f)
            {
                if (Inv.CanAddItem(_drop.m_itemData, -1)) _ignore.Add(_drop.GetInstanceID());
                Done();
            }
        }

        private void ActCraft(float dt)
        {
            // A recipe with a station is made within 2.5 m of it; one without a station is made
            // where the hand stands. Either way there is a 3 s wait.
            if (_recipe == null) { Done(); return; }
            if (_station != null)
            {
                if (!Reach(dt, _station.transform.position, 2.5f)) return;
                _ai.WLookAt(_station.transform.position);
            }
            else _ai.WStop();
            _timer += dt;
            if (_timer < 3f) return;

            CraftingStation st;
            // The station, stores and room in the pockets are checked again after the wait.
            if (!CanCraft(_recipe, out st) || !Inv.CanAddItem(_recipe.m_item.gameObject, Mathf.Max(1, _recipe.m_amount))) { Done(); return; }
            // The cost is paid from the village, then the product, in its recipe amount and at
            // least one, goes into the pockets. New armour is put on at once.
            Village.Pay(_v, _recipe.m_resources, Home, HomeRange);
            Inv.AddItem(_recipe.m_item.gameObject, Mathf.Max(1, _recipe.m_amount));
            WearBestArmor();
            if (VillagerCharacter.IsWeapon(_recipe.m_item.m_itemData))
            {
                // A new weapon lifts the hold on TryEquipBest so the weapon can be taken up now.
                _toolUntil = 0f;
                TryEquipBest();
            }
            if (_station != null)
                Safe.Run("Villager.CraftFx", () =>
                    _station.m_craftItemDoneEffects.Create(_station.transform.position, Quaternion.identity, null, 1f, -1, default));
            if (DynastyPlugin.VerboseOn)
                DynastyPlugin.Log.LogInfo("Villager " + _v.VillagerName + " crafted " + Loc(_recipe.m_item.m_itemData.m_shared.m_name) +
                    " x" + Mathf.Max(1, _recipe.m_amount) + (_station != null ? " at the " + Loc(_station.m_name) : "") + ".");
            Done();
            TryEquipBest();
        }

        // ------------------------------------------------------------------ farming

        private bool HaveCultivator()
        {
            // Counted across the village by the cultivator's item token. With no token, there is
            // never a cultivator.
            string token = Farming.CultivatorToken;
            return token != null && Village.Count(_v, token, Home, HomeRange) > 0;
        }

        /// <summary>Harvest what's ripe; then replant harvested spots, and widen the field up to its plot count.</summary>
        private bool TryFarm()
        {
            // Harvesting needs no cultivator. The nearest ripe crop within WorkRange is taken
            // first and reserved for 60 seconds.
            if (Farming.Crops == null) return false;
            Vector3 me = _v.transform.position;
            Pickable ripe = null;
            float bestD = float.MaxValue;
            foreach (var p in WorldScan.All<Pickable>(8f))
            {
                if (p == null || !p.CanBePicked() || !Farming.IsCrop(p) || !Usable(p.gameObject)) continue;
                float d = (p.transform.position - me).sqrMagnitude;
                if (d < bestD) { bestD = d; ripe = p; }
            }
            if (ripe != null && WorldScan.Reserve(ripe, _ai, 60f))
            {
                _pickable = ripe;
                _harvest = true;
                Begin(Step.Pick, "Harvesting " + Loc(ripe.m_itemPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name).ToLowerInvariant());
                return true;
            }
            if (!HaveCultivator()) return false;

            // Harvested spots are replanted newest first. Each spot is removed whether or not it
            // gets planted, and only the first plantable one starts a step.
            for (int i = _replantCrops.Count - 1; i >= 0; i--)
            {
                Vector3 at = _replantCrops[i];
                _replantCrops.RemoveAt(i);
                var crop = BestCrop(at);
                if (crop != null && !Farming.Crowded(at, Spacing(crop) * 0.8f)) return StartPlanting(crop, at);
            }

            Vector3 field = Farming.FieldCenter(Home);
            // The field is widened only while fewer than FieldPlots crops stand within 14 m of its
            // centre.
            if (Farming.FieldCount(field, 14f) >= VillagersConfig.FieldPlots.Value) return false;
            var best = BestCrop(field);
            if (best == null) return false;
            Vector3 spot;
            if (!FindFieldSpot(best, field, out spot)) return false;
            // Ground that needs tilling is tilled first; the crop goes in on a later pass, once
            // the spot is found cultivated.
            if (best.Plant.m_needCultivatedGround && !Farming.IsCultivated(spot) && Farming.CultivatePiece != null)
            {
                _plantPos = spot;
                Begin(Step.Cultivate, "Tilling the field");
                return true;
            }
            return StartPlanting(best, spot);
        }

        private static float Spacing(Farming.Crop c)
        {
            // A little over twice the crop's grow radius, and at least 1 m. Example: a radius of
            // 0.5 gives 1.05 m.
            return Mathf.Max(1f, c.Plant.m_growRadius * 2.1f);
        }

        /// <summary>The crop that grows here and that the village has the most seed for.</summary>
        private Farming.Crop BestCrop(Vector3 at)
        {
            // Only non-tree crops that grow here and that the village can pay for are considered.
            // The one with the most seed, summed over all its cost items, wins; ties keep the
            // first.
            Farming.Crop best = null;
            int most = 0;
            foreach (var c in Farming.Crops)
            {
                if (c.IsTree || !Farming.GrowsHere(c, at) || !Village.CanAfford(_v, c.Cost, Home, HomeRange)) continue;
                int seed = 0;
                foreach (var r in c.Cost)
                    if (r != null && r.m_resItem != null) seed += Village.Count(_v, r.m_resItem.m_itemData.m_shared.m_name, Home, HomeRange);
                if (seed > most) { most = seed; best = c; }
            }
            return best;
        }

        /// <summary>A free spot on the field's grid, rows alternating out from the middle.</summary>
        private bool FindFieldSpot(Farming.Crop crop, Vector3 center, out Vector3 spot)
        {
            if (_plantMask == -1)
                _plantMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "vehicle");
            float spacing = Spacing(crop);
            Quaternion facing = VillageLayout.Facing(VillageLayout.Center(Home));
            // Rows alternate out from the middle: row 0 at z 0, row 1 at -s, row 2 at +s, row 3 at
            // -2s, and so on, dropping any row past 4.5 m. Columns run from -5 m to +5 m in steps
            // of the spacing. Example: a spacing of 1.05 gives nine rows, reaching ±4.2 m.
            int rows = Mathf.FloorToInt(9f / spacing);
            for (int row = 0; row <= rows; row++)
            {
                float z = (row % 2 == 0 ? 1 : -1) * ((row + 1) / 2) * spacing;
                if (Mathf.Abs(z) > 4.5f) continue;
                for (float x = -5f; x <= 5.01f; x += spacing)
                {
                    Vector3 p = center + facing * new Vector3(x, 0f, z);
                    if (ZoneSystem.instance != null) p.y = ZoneSystem.instance.GetGroundHeight(p);
                    // A spot is refused when it is more than 1.2 m above or below the centre,
                    // crowded, or blocked by a 0.35 m sphere 0.6 m up.
                    if (Mathf.Abs(p.y - center.y) > 1.2f || Farming.Crowded(p, spacing * 0.8f) ||
                        Physics.CheckSphere(p + Vector3.up * 0.6f, 0.35f, _plantMask, QueryTriggerInteraction.Ignore)) continue;
                    spot = p;
                    return true;
                }
            }
            spot = Vector3.zero;
            return false;
        }

        private bool StartPlanting(Farming.Crop crop, Vector3 at)
        {
            _plantCrop = crop;
            _plantPos = at;
            Begin(Step.Plant, "Planting " + Loc(crop.Name).ToLowerInvariant());
            return true;
        }

        /// <summary>Young trees out past the town, while there are few trees around home.</summary>
        private bool TryPlantGrove()
        {
            // Counts trees, and young plants whose grown form is a tree, within WorkRange of home.
            // Planting stops at 30 of them together, or at 20 saplings.
            if (!VillagersConfig.ReplantTrees.Value || Farming.Crops == null || !HaveCultivator()) return false;
            int trees = 0;
            int saplings = 0;
            foreach (var t in WorldScan.All<TreeBase>(10f))
                if (t != null && (t.transform.position - Home).sqrMagnitude < WorkRange * WorkRange) trees++;
            foreach (var p in WorldScan.All<Plant>(10f))
                if (p != null && p.m_grownPrefabs != null && p.m_grownPrefabs.Length != 0 && p.m_grownPrefabs[0] != null &&
                    p.m_grownPrefabs[0].GetComponent<TreeBase>() != null &&
                    (p.transform.position - Home).sqrMagnitude < WorkRange * WorkRange) saplings++;
            if (trees + saplings >= 30 || saplings >= 20) return false;

            if (_plantMask == -1)
                _plantMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "vehicle");
            // Up to 16 tries, 22.5° apart from a random start, each at a random distance from 18 m
            // to 90% of WorkRange. At the first spot clear of buildings (10 m), other plants (3.5
            // m), the town and obstacles, the first tree crop that grows there without tilling and
            // that the village can pay for is planted. If none does, the method gives up rather
            // than trying further spots.
            float start = UnityEngine.Random.Range(0f, 360f);
            for (int i = 0; i < 16; i++)
            {
                float dist = UnityEngine.Random.Range(18f, WorkRange * 0.9f);
                Vector3 p = Home + Quaternion.Euler(0f, start + i * 22.5f, 0f) * Vector3.forward * dist;
                if (ZoneSystem.instance != null) p.y = ZoneSystem.instance.GetGroundHeight(p);
                if (NearBuildings(p, 10f) || Farming.Crowded(p, 3.5f) || TownClearing.InTown(p, 4f) ||
                    Physics.CheckSphere(p + Vector3.up * 0.6f, 0.4f, _plantMask, QueryTriggerInteraction.Ignore)) continue;
                Farming.Crop tree = null;
                foreach (var c in Farming.Crops)
                    if (c.IsTree && !c.Plant.m_needCultivatedGround && Farming.GrowsHere(c, p) && Village.CanAfford(_v, c.Cost, Home, HomeRange)) { tree = c; break; }
                if (tree == null) return false;
                return StartPlanting(tree, p);
            }
            return false;
        }

        /// <summary>A sapling where the last tree was felled.</summary>
        private bool TryReplantTree()
        {
            // The newest felled spot is taken off the list whether or not a tree goes in. The
            // sapling goes on the first of eight points 2 m around it that isn't crowded within
            // 1.5 m, in town or blocked.
            if (_replantTrees.Count == 0 || !VillagersConfig.ReplantTrees.Value || !HaveCultivator()) return false;
            Vector3 at = _replantTrees[_replantTrees.Count - 1];
            _replantTrees.RemoveAt(_replantTrees.Count - 1);
            Farming.Crop tree = null;
            foreach (var c in Farming.Crops)
                if (c.IsTree && !c.Plant.m_needCultivatedGround && Farming.GrowsHere(c, at) && Village.CanAfford(_v, c.Cost, Home, HomeRange)) { tree = c; break; }
            if (tree == null) return false;
            if (_plantMask == -1)
                _plantMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "vehicle");
            for (int i = 0; i < 8; i++)
            {
                Vector3 p = at + Quaternion.Euler(0f, i * 45f, 0f) * Vector3.forward * 2f;
                if (ZoneSystem.instance != null) p.y = ZoneSystem.instance.GetGroundHeight(p);
                if (Farming.Crowded(p, 1.5f) || TownClearing.InTown(p, 4f) ||
                    Physics.CheckSphere(p + Vector3.up * 0.6f, 0.35f, _plantMask, QueryTriggerInteraction.Ignore)) continue;
                return StartPlanting(tree, p);
            }
            return false;
        }

        private void ActPlant(float dt)
        {
            // After 1.5 s the spot is checked again, with a tighter 0.7 spacing than the 0.8 used
            // when choosing it, together with tilling and cost. Only then is the seed paid and the
            // plant placed at a random heading.
            if (_plantCrop == null) { Done(); return; }
            if (!Reach(dt, _plantPos, 1.6f)) return;
            _ai.WLookAt(_plantPos);
            _timer += dt;
            if (_timer < 1.5f) return;

            var crop = _plantCrop;
            if (Farming.Crowded(_plantPos, Spacing(crop) * 0.7f) ||
                crop.Plant.m_needCultivatedGround && !Farming.IsCultivated(_plantPos) ||
                !Village.CanAfford(_v, crop.Cost, Home, HomeRange)) { Done(); return; }
            Village.Pay(_v, crop.Cost, Home, HomeRange);
            Quaternion rot = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
            GameObject go = UnityEngine.Object.Instantiate(crop.Piece, _plantPos, rot);
            var piece = go.GetComponent<Piece>();
            Vector3 pos = _plantPos;
            if (piece != null)
                Safe.Run("Villager.PlantFx", () => piece.m_placeEffect.Create(pos, rot, go.transform, 1f, -1, default));
            WorldScan.Invalidate<Plant>();
            if (DynastyPlugin.VerboseOn)
                DynastyPlugin.Log.LogInfo("Villager " + _v.VillagerName + " planted " + Loc(crop.Name) + " at " + pos + ".");
            Done();
        }

        private void ActCultivate(float dt)
        {
            // Places the tilled-ground piece after 1.2 s, at no cost.
            if (!Reach(dt, _plantPos, 1.6f)) return;
            _ai.WLookAt(_plantPos);
            _timer += dt;
            if (_timer < 1.2f) return;
            GameObject tilled = Farming.CultivatePiece;
            if (tilled != null) UnityEngine.Object.Instantiate(tilled, _plantPos, Quaternion.identity);
            Done();
        }

        // ------------------------------------------------------------------ chopping and hunting

        /// <summary>Swing at the target until it's gone; where swings don't land, hit it directly.</summary>
        private void ActChop(float dt)
        {
            // The target is gone (cut down, mined out or removed). A felled tree's spot is queued
            // for replanting, and the loot point is marked so TryLoot collects what fell.
            if (_target == null || !_target.GetComponent<ZNetView>().IsValid()) { if (_wasTree) _replantTrees.Add(_lootPoint); MarkLoot(_lootPoint); Done(); return; }

            var skill = ToolFor(_target);
            // Only a missing axe drops the target here, and never while clearing, which works with
            // whatever is held. Without a pickaxe, the swing goes ahead anyway.
            if (skill != Skills.SkillType.None && !Hold(skill) && skill == Skills.SkillType.Axes && !_clearing)
            {
                // No axe for timber: leave this one, and have an axe made at the next chance.
                _ignore.Add(_target.GetInstanceID()); _nextToolCraft = 0f;
                Done(); return;
            }

            Vector3 aim = AimPoint(_target);
            // The loot point follows the target on every frame, so it is right when the target
            // disappears.
            _lootPoint = _target.transform.position;
            // Every so often the log says where the target is, how far, and how it's holding up.
            if (Time.time > _chopLog)
            {
                _chopLog = Time.time + 15f;
                var chopZdo = _target.GetComponent<ZNetView>().GetZDO();
                Vector3 flatAway = aim - _v.transform.position; flatAway.y = 0f;
                if (DynastyPlugin.VerboseOn)
                    DynastyPlugin.Log.LogInfo("Villager " + _v.VillagerName + ": chopping " + _target.name + ", " +
                        flatAway.magnitude.ToString("0.0") + " m away, health " + chopZdo.GetFloat("health", -1f).ToString("0") +
                        ", direct " + _directDamage + ".");
            }
            // Trees are approached to 1.9 m, everything else to 1.6 m.
            float reach = _target.GetComponent<TreeBase>() != null ? 1.9f : 1.6f;
            if (!Reach(dt, aim, reach)) return;

            _ai.WLookAt(aim + Vector3.up);
            Vector3 flat = Flat(aim - _v.transform.position);
            if (flat.sqrMagnitude > 0.01f)
                _v.transform.rotation = Quaternion.RotateTowards(_v.transform.rotation, Quaternion.LookRotation(flat), 540f * dt);

            // The counters reset whenever the target changes.
            if (_directFor != _target) { _directFor = _target; _directDamage = false; _noDamageSwings = 0; }
            var zdo = _target.GetComponent<ZNetView>().GetZDO();
            bool damageable = _target.GetComponent<TreeBase>() != null || _target.GetComponent<TreeLog>() != null ||
                              _target.GetComponent<Destructible>() != null;
            // 1.2 s after a normal swing, the target's health on its ZDO is compared with the
            // value before the swing. Five checks in a row that show no damage switch this target
            // to direct hits.
            if (_hitCheckAt > 0f && Time.time >= _hitCheckAt)
            {
                _hitCheckAt = 0f;
                if (damageable && !_directDamage)
                {
                    float now = zdo.GetFloat("health", _healthBefore);
                    if (now < _healthBefore - 0.01f) _noDamageSwings = 0;
                    else if (++_noDamageSwings >= 5)
                    {
                        _directDamage = true;
                        if (DynastyPlugin.VerboseOn)
                            DynastyPlugin.Log.LogInfo("Villager " + _v.VillagerName + ": swings aren't landing on " + _target.name + "; hitting it directly.");
                    }
                }
            }
            // A direct hit fires 0.45 s after the swing that scheduled it.
            if (_directHitAt > 0f && Time.time >= _directHitAt) { _directHitAt = -1f; DirectHit(aim); }

            if (Time.time < _nextSwing || _v.InAttack()) return;

            // One swing every 1.6 s, and none while an attack is still running.
            _nextSwing = Time.time + 1.6f;
            // When clearing, every swing is followed by a direct hit, which DirectHit raises to at
            // least 40 chop and pickaxe damage at tool tier 10.
            if (_clearing)
            {
                bool wasTree = _target.GetComponent<TreeBase>() != null || _target.GetComponent<TreeLog>() != null;
                _clearSwings++;
                if (wasTree && NearBuildings(_target.transform.position, 10f))
                {
                    // A tree right by the buildings isn't felled onto them: after a few swings it's simply
                    // removed.
                    _ai.WLookAt(aim);
                    // After three swings the tree is removed. With _target null, the next frame
                    // ends the step through the target-gone branch above.
                    if (_clearSwings >= 3)
                    {
                        TownClearing.RemoveCleanly(_target);
                        _target = null;
                    }
                    return;
                }
                _v.StartAttack(null, false);
                _directHitAt = Time.time + 0.45f;
                return;
            }
            _healthBefore = zdo.GetFloat("health", float.MaxValue);
            // A swing that doesn't start, or a target already in direct mode, gets a direct hit;
            // otherwise a health check follows. The weapon wears only when a swing started or
            // direct mode is on.
            bool hit = _v.StartAttack(null, false);
            if (hit || _directDamage) _v.WearWeapon();
            if (_directDamage || !hit) _directHitAt = Time.time + 0.45f;
            else _hitCheckAt = Time.time + 1.2f;
        }

        /// <summary>Where to stand and look for a thing, and how far away it counts.</summary>
        private Vector3 AimPoint(GameObject go)
        {
            Vector3 me = _v.transform.position;

            // A standing tree is aimed at just above its base.
            if (go.GetComponent<TreeBase>() != null)
                return new Vector3(go.transform.position.x, go.transform.position.y + 0.5f, go.transform.position.z);

            // Otherwise the nearest point of its solid colliders.
            Vector3 aim = go.transform.position;
            float best = float.MaxValue;
            // For anything but a standing tree, takes the closest point of each enabled, solid
            // collider's bounds box to the hand.
            foreach (var col in go.GetComponentsInChildren<Collider>())
            {
                if (col == null || !col.enabled || col.isTrigger) continue;
                Vector3 p = col.bounds.ClosestPoint(me);
                float d = (p - me).sqrMagnitude;
                if (d < best) { best = d; aim = p; }
            }
            // Kept within a height the swing can reach.
            aim.y = Mathf.Clamp(aim.y, me.y - 1f, me.y + 1.5f);
            return aim;
        }

        /// <summary>Put the blow straight into the thing being cut when the hand's own swings won't count.
        /// The damage comes from what the hand is carrying; clearing always hits hard enough.</summary>
        private void DirectHit(Vector3 aim)
        {
            // Does nothing without a destructible target, or without a weapon unless clearing.
            if (_target == null) return;
            var weapon = _v.GetCurrentWeapon();
            var d = _target.GetComponent<IDestructible>();
            if (d == null || weapon == null && !_clearing) return;

            var hit = new HitData();
            if (weapon != null)
            {
                hit.m_damage = weapon.GetDamage();
                hit.m_toolTier = (short)weapon.m_shared.m_toolTier;
                hit.m_skill = weapon.m_shared.m_skillType;
            }
            if (_clearing)
            {
                // Clearing raises the damage to at least 40 chop and pickaxe and 20 blunt and
                // slash, at tool tier 10, whatever is held.
                hit.m_damage.m_chop = Mathf.Max(hit.m_damage.m_chop, 40f);
                hit.m_damage.m_pickaxe = Mathf.Max(hit.m_damage.m_pickaxe, 40f);
                hit.m_damage.m_blunt = Mathf.Max(hit.m_damage.m_blunt, 20f);
                hit.m_damage.m_slash = Mathf.Max(hit.m_damage.m_slash, 20f);
                hit.m_toolTier = 10;
            }

            hit.m_point = aim;
            hit.m_dir = (aim - _v.transform.position).normalized;
            Collider hitCollider = null;
            float best = float.MaxValue;
            // The hit is given the collider nearest the hand, or failing that any child collider.
            foreach (var col in _target.GetComponentsInChildren<Collider>())
            {
                if (col == null || !col.enabled || col.isTrigger) continue;
                float dd = (col.bounds.ClosestPoint(_v.transform.position) - _v.transform.position).sqrMagnitude;
                if (dd < best) { best = dd; hitCollider = col; }
            }
            hit.m_hitCollider = hitCollider != null ? hitCollider : _target.GetComponentInChildren<Collider>();
            hit.SetAttacker(_v);
            d.Damage(hit);
        }

        private bool TryHunt(float range)
        {
            // Needs a current weapon that scores as a hunting weapon. Takes the nearest living,
            // untamed creature of the AnimalsVeg faction that isn't a villager, within range of
            // home, and reserves it for 90 seconds.
            var weapon = _v.GetCurrentWeapon();
            if (weapon == null || Score(weapon, VillagerJob.Hunter) <= 0f) return false;
            Vector3 me = _v.transform.position;
            Character best = null;
            float bestD = float.MaxValue;
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead() || c.IsTamed() || c.m_faction != Character.Faction.AnimalsVeg ||
                    c.GetComponent<VillagerCharacter>() != null || !Usable(c.gameObject, range)) continue;
                float d = (c.transform.position - me).sqrMagnitude;
                if (d < bestD) { bestD = d; best = c; }
            }
            if (best == null || !WorldScan.Reserve(best, _ai, 90f)) return false;
            _prey = best;
            Begin(Step.Hunt, "Hunting " + Loc(best.m_name).ToLowerInvariant());
            return true;
        }

        private void ActHunt(float dt)
        {
            // A kill marks its body as the loot point. Losing the prey some other way marks the
            // last place it was seen.
            if (_prey == null || _prey.IsDead())
            {
                // Where the kill lies is where the loot is.
                if (_prey != null) { MarkLoot(_prey.transform.position); if (DynastyPlugin.VerboseOn)
                    DynastyPlugin.Log.LogInfo("Villager " + _v.VillagerName + ": made a kill."); }
                else MarkLoot(_lootPoint);
                Done();
                return;
            }
            _lootPoint = _prey.transform.position;

            // Not too far from home.
            if ((_prey.transform.position - Home).sqrMagnitude > (WorkRange + 20f) * (WorkRange + 20f))
            {
                Done();
                return;
            }

            var weapon = _v.GetCurrentWeapon();
            bool bow = weapon != null && weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow;
            // Distance kept: 18 m with a bow. For melee, the weapon's AI attack range, or 2 m
            // without one, held between 1.5 and 3 m. Example: a spear with a range of 3.5 keeps 3
            // m.
            float want = bow ? 18f : Mathf.Clamp(weapon != null && weapon.m_shared.m_aiAttackRange > 0f ? weapon.m_shared.m_aiAttackRange : 2f, 1.5f, 3f);
            float dist = Vector3.Distance(_v.transform.position, _prey.transform.position);

            // Too far away: moves to within 70% of that distance. In melee, past 75% of it the
            // hand keeps closing to 60% while attacking; otherwise it stands still.
            if (dist > want)
            {
                _ai.WMoveTo(dt, _prey.transform.position, want * 0.7f, !bow || dist > want * 1.5f);
                return;
            }
            if (!bow && dist > want * 0.75f)
            {
                _ai.WMoveTo(dt, _prey.transform.position, want * 0.6f, true);
            }
            else _ai.WStop();

            _ai.WLookAt(_prey.GetCenterPoint());
            Vector3 toPrey = Flat(_prey.transform.position - _v.transform.position);
            if (toPrey.sqrMagnitude > 0.01f)
                _v.transform.rotation = Quaternion.RotateTowards(_v.transform.rotation, Quaternion.LookRotation(toPrey), 720f * dt);

            // Attacks only when facing within 30° of the prey. Each attack that starts wears the
            // weapon and sets the next one 2.5 s away for a bow, 1.6 s otherwise.
            if (Time.time < _nextShot || _v.InAttack()) return;
            if (toPrey.sqrMagnitude > 0.01f && Vector3.Angle(_v.transform.forward, toPrey) > 30f) return;
            if (_v.StartAttack(_prey, false))
            {
                _v.WearWeapon();
                _nextShot = Time.time + (bow ? 2.5f : 1.6f);
                _v.AddSkill(0.2f);
            }
        }

        /// <summary>Why a needed item can't be made right now; "no one in the village knows how" reads
        /// differently from "short of wood and stone", and only one of them is the village's fault.</summary>
        private string WhyNot(string itemName)
        {
            // Uses the first usable recipe for the item. The answer is "unknown" first, then a
            // missing station, else what the village holds of each ingredient against what one
            // craft takes, skipping upgrade-only requirements.
            foreach (var r in ObjectDB.instance.m_recipes)
            {
                if (!Usable(r) || r.m_item.m_itemData.m_shared.m_name != itemName) continue;
                if (!Knows(itemName)) return "no one in the village knows how";
                if (r.m_craftingStation != null && Village.Station(r.m_craftingStation.m_name, Home, HomeRange) == null) return "no " + Loc(r.m_craftingStation.m_name);
                // What the village has of each, against what the recipe takes.
                var sb = new StringBuilder("needs");
                foreach (var req in r.m_resources)
                {
                    if (req == null || req.m_resItem == null || Village.UpgradeOnly(req)) continue;
                    sb.Append(" ").Append(Loc(req.m_resItem.m_itemData.m_shared.m_name)).Append(" ")
                      .Append(Village.Count(_v, req.m_resItem.m_itemData.m_shared.m_name, Home, HomeRange))
                      .Append("/").Append(req.GetAmount(1));
                }
                return sb.ToString();
            }
            return "no recipe";
        }

        /// <summary>The top few things this villager would like to make and what stands in the way of each.</summary>
        internal string ExplainCrafting()
        {
            // Recipes that score more than 5% above the best owned item are ranked by how much is
            // missing: 50 for an absent station plus the shortfall of each ingredient. Example: a
            // missing station and 3 of one ingredient short rank at 53. The three lowest are
            // listed with their station state and counts.
            if (ObjectDB.instance == null) return "";
            var owned = BestOwned();
            float have = owned != null ? Score(owned, _v.Job) : 0f;
            var interesting = new List<string>();
            var ranked = new List<KeyValuePair<int, Recipe>>();
            foreach (var r in ObjectDB.instance.m_recipes)
            {
                if (!Usable(r) || Score(r.m_item.m_itemData, _v.Job) <= have * 1.05f) continue;
                int missing = 0;
                if (r.m_craftingStation != null && Village.Station(r.m_craftingStation.m_name, Home, HomeRange) == null) missing += 50;
                foreach (var req in r.m_resources)
                    if (req != null && req.m_resItem != null && !Village.UpgradeOnly(req))
                        missing += Mathf.Max(0, req.GetAmount(1) - Village.Count(_v, req.m_resItem.m_itemData.m_shared.m_name, Home, HomeRange));
                ranked.Add(new KeyValuePair<int, Recipe>(missing, r));
            }
            // List.Sort isn't stable, so equally ranked recipes may come out in any order.
            ranked.Sort((x, y) => x.Key.CompareTo(y.Key));
            foreach (var kv in ranked)
            {
                var r = kv.Value;
                var sb = new StringBuilder(Loc(r.m_item.m_itemData.m_shared.m_name));
                if (r.m_craftingStation != null)
                {
                    var st = Village.Station(r.m_craftingStation.m_name, Home, HomeRange);
                    sb.Append(st == null ? " [no " + Loc(r.m_craftingStation.m_name) + "]" :
                              st.GetLevel(true) < r.m_minStationLevel ? " [station level " + r.m_minStationLevel + "]" : "");
                }
                foreach (var req in r.m_resources)
                {
                    if (req == null || req.m_resItem == null || Village.UpgradeOnly(req)) continue;
                    string n = req.m_resItem.m_itemData.m_shared.m_name;
                    sb.Append(" ").Append(Loc(n)).Append(" ").Append(Village.Count(_v, n, Home, HomeRange)).Append("/").Append(req.GetAmount(1));
                }
                interesting.Add(sb.ToString());
                if (interesting.Count >= 3) break;
            }
            return interesting.Count == 0 ? "nothing better to craft" : "wants: " + string.Join(" | ", interesting.ToArray());
        }

        /// <summary>One line for the actor report: the step (with the reason when idle), what it's working on, and how much is carried.</summary>
        internal string Describe()
        {
            return _step + (_step == Step.Idle ? " (" + _v.Task + ")" : "") + (_target != null ? " " + _target.name : "") + (_pickable != null ? " " + _pickable.name : "") +
                   ", carrying " + Carrying;
        }

        /// <summary>
        /// Without a localization instance, the raw token is returned.
        /// </summary>
        private static string Loc(string token) { return Localization.instance != null ? Localization.instance.Localize(token) : token; }
    }
}
