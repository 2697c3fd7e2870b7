/*
 * Works out what a village lacks and what it can learn, from the item names found in chests within
 * its radius and in the inventories of its living, non-wanderer residents. Learn compares that set
 * against recipes and build pieces at most every 20 seconds per village and passes any whose
 * materials are all present to VillageProgress.Teach. Wanted builds a shortage list from unbuilt
 * blueprint parts, the best recipe for each resident job and up to two armour slots. It then
 * expands each shortage through smelters and known recipes into its inputs and caches the result
 * per village for 20 seconds. FoundNearby and Yields decide whether an item can simply be gathered
 * in the world, each with its own static cache.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using ValheimDynasty.Recruitment;
using ValheimDynasty.Villagers;

namespace ValheimDynasty.Villages
{
    /// <summary>What a village's own people are short of, worked out from what they have.</summary>
    internal static class VillageNeeds
    {
        /// <summary>Every name in a village's possession, in its chests within the working ground and in
        /// the hands of its own people.</summary>
        public static HashSet<string> Materials(VillageInfo v)
        {
            // The set is kept per village id, and the same instance is returned to every caller,
            // emptied and filled again on each call.
            HashSet<string> have;
            if (!MaterialSets.TryGetValue(v.Id, out have))
            {
                have = new HashSet<string>();
                MaterialSets[v.Id] = have;
            }
            have.Clear();
            // Items are recorded by m_shared.m_name, the shared item name, whereas the need lists
            // built by Wanted are keyed by prefab (game object) name, so each lookup below must
            // use the matching kind of name.
            foreach (Container chest in Village.Chests(v.Center, v.Radius))
                foreach (ItemDrop.ItemData item in chest.GetInventory().GetAllItems())
                    have.Add(item.m_shared.m_name);
            foreach (VillagerCharacter p in VillagerCharacter.All)
            {
                // Null and dead villagers, wanderers and anyone whose Home lies outside the
                // village are skipped, so only settled residents add to the set.
                if (p == null || p.IsDead() || p.IsWanderer || !v.Contains(p.Home)) continue;
                foreach (ItemDrop.ItemData item in p.GetInventory().GetAllItems())
                    have.Add(item.m_shared.m_name);
            }
            return have;
        }
        /// <summary>
        /// Per village id, the Time.time before which Learn returns without doing anything.
        /// </summary>
        private static readonly Dictionary<string, float> NextLearn = new Dictionary<string, float>();

        /// <summary>
        /// Only the presence of each item name matters, not the amount held. Skipped requirements
        /// (null, zero amount or upgrade-only) are not counted, so a null list or one with nothing
        /// counted gives false. For example, Wood x10 plus an upgrade-only entry is true whenever
        /// Wood is in mats.
        /// </summary>
        private static bool AllIn(Piece.Requirement[] reqs, HashSet<string> mats)
        {
            if (reqs == null) return false;
            int counted = 0;
            foreach (Piece.Requirement r in reqs)
            {
                if (r == null || r.m_resItem == null || r.m_amount <= 0 || Village.UpgradeOnly(r)) continue;
                if (!mats.Contains(r.m_resItem.m_itemData.m_shared.m_name)) return false;
                counted++;
            }
            return counted > 0;
        }

        /// <summary>
        /// Pieces gathered from every item's build table, built on first use and then reused.
        /// </summary>
        private static List<Piece> _pieces;
        public static List<Piece> AllPieces()
        {
            // A cached empty list is rebuilt, so a call made before ObjectDB exists simply retries
            // on the next call.
            if (_pieces != null && _pieces.Count > 0) return _pieces;
            _pieces = new List<Piece>();
            if (ObjectDB.instance == null) return _pieces;
            // Pieces come from the piece tables of items that carry one. The same Piece may sit in
            // several tables, and the Contains check keeps it to one entry.
            foreach (GameObject g in ObjectDB.instance.m_items)
            {
                ItemDrop d = g != null ? g.GetComponent<ItemDrop>() : null;
                PieceTable table = d != null ? d.m_itemData.m_shared.m_buildPieces : null;
                if (table == null || table.m_pieces == null) continue;
                foreach (GameObject pg in table.m_pieces)
                {
                    Piece piece = pg != null ? pg.GetComponent<Piece>() : null;
                    if (piece != null && !_pieces.Contains(piece)) _pieces.Add(piece);
                }
            }
            return _pieces;
        }

        /// <summary>
        /// Per village id, the single set that Materials clears and refills on every call.
        /// </summary>
        private static readonly Dictionary<string, HashSet<string>> MaterialSets = new Dictionary<string, HashSet<string>>();

        public static void Learn(VillageInfo v)
        {
            // Learning needs both config switches on; otherwise nothing is taught.
            if (!VillagesConfig.LearnOnTheirOwn.Value || !VillagesConfig.FollowProgression.Value || ObjectDB.instance == null) return;
            float When;
            if (NextLearn.TryGetValue(v.Id, out When) && Time.time < When) return;
            // The next time is stored before the early returns below, so a village with no known
            // set or no materials also waits 20 seconds before it is checked again.
            NextLearn[v.Id] = Time.time + 20f;
            HashSet<string> Known = VillageProgress.Known(v.Id);
            if (Known == null) return;
            HashSet<string> own = Materials(v);
            // With no materials at all, AllIn could never succeed, so the scans are skipped.
            if (own.Count == 0) return;
            List<string> won = new List<string>();
            foreach (Recipe r in ObjectDB.instance.m_recipes)
            {
                // Recipes flagged as needing only one ingredient are left out, because AllIn would
                // demand every listed ingredient.
                if (r == null || !r.m_enabled || r.m_item == null || r.m_requireOnlyOneIngredient) continue;
                string n = r.m_item.m_itemData.m_shared.m_name;
                // Checking won as well as Known keeps an item out of the list twice when several
                // recipes produce it.
                if (Known.Contains(n) || won.Contains(n)) continue;
                if (AllIn(r.m_resources, own)) won.Add(n);
            }
            foreach (Piece piece in AllPieces())
            {
                if (!piece.m_enabled || Known.Contains(piece.m_name) || won.Contains(piece.m_name)) continue;
                if (AllIn(piece.m_resources, own)) won.Add(piece.m_name);
            }
            if (won.Count == 0) return;
            // The log line names at most the first eight items, though all of them are taught.
            if (DynastyPlugin.VerboseOn)
                DynastyPlugin.Log.LogInfo(string.Format("{0} worked out {1} new thing(s) from its own materials: {2}",
                    v.Name, won.Count, string.Join(", ", won.GetRange(0, Mathf.Min(8, won.Count)).ToArray())));
            VillageProgress.Teach(v, won);
        }

        /// <summary>
        /// Both the returned list and purpose are the cached instances for this village, cleared
        /// and refilled in place on each refresh. Shortages are measured with Village.Count against
        /// asker, but a cached result is returned whoever asks.
        /// </summary>
        public static List<KeyValuePair<string, int>> Wanted(VillageInfo v, VillagerCharacter asker, out Dictionary<string, string> purpose)
        {
            Wants wants;
            // At starts at -100, so the age test below fails on the first call and the list is
            // built at once.
            if (!WantCache.TryGetValue(v.Id, out wants)) { wants = new Wants { At = -100f }; WantCache[v.Id] = wants; }
            // purpose is set before the early return, so the out parameter is filled on both
            // paths.
            purpose = wants.For;
            if (Time.time - wants.At < 20f) return wants.Items;
            wants.At = Time.time;
            wants.Items.Clear();
            wants.For.Clear();
            Dictionary<string, int> need = new Dictionary<string, int>();
            List<string> order = new List<string>();
            // Counts blueprint parts that added at least one shortage. At four the inner loop
            // breaks at once for every remaining site, so no further parts are listed.
            int listed = 0;
            float height;
            // Building wants are only gathered when VillageGround.Target yields a height and
            // ZoneSystem is running; job and armour wants are gathered either way.
            if (VillageGround.Target(v, out height) && ZoneSystem.instance != null)
            {
                int wantBeds = Blueprints.BedsWanted(v, Wanderer.VillagersIn(v));
                HashSet<string> Stated = new HashSet<string>();
                foreach (Blueprints.Site s in Blueprints.Sites(v.Center, height, wantBeds, 3, false))
                {
                    foreach (Blueprints.Part p in s.Plan.Parts)
                    {
                        if (listed >= 4) break;
                        if (p.Use == Blueprints.Use.Chest || p.Use == Blueprints.Use.Bed) continue;
                        // A post prefab is listed once per refresh, after the first unbuilt one;
                        // other part kinds are checked at each place they occur.
                        if (Stated.Contains(p.Prefab) && p.Use == Blueprints.Use.Post) continue;
                        GameObject prefab = ZNetScene.instance.GetPrefab(p.Prefab);
                        Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
                        if (piece == null) continue;
                        // An unknown piece is kept only when it is not a post and villages may
                        // learn on their own, so unknown posts are always skipped.
                        if (!VillageProgress.Knows(v, piece.m_name) && !(p.Use != Blueprints.Use.Post && VillagesConfig.LearnOnTheirOwn.Value)) continue;
                        // A part counts as done when its prefab, or any of its alternatives, is
                        // already built at that world position.
                        if (VillageLayout.Built(p.Prefab, s.World(p), false)) continue;
                        bool altBuilt = false;
                        foreach (string alt in p.Alt)
                            if (VillageLayout.Built(alt, s.World(p), false)) { altBuilt = true; break; }
                        if (altBuilt) continue;
                        // Stated is filled only after the built checks, so an already built post
                        // does not hide a later unbuilt copy.
                        Stated.Add(p.Prefab);
                        // Unknown pieces must also pass Reachable, so the village is not asked for
                        // things it has no route to.
                        if (!VillageProgress.Knows(v, piece.m_name) && !Reachable(v, piece.m_resources)) continue;
                        if (Short(v, asker, piece.m_resources, need, order, wants.For,
                            Localization.instance.Localize(piece.m_name))) listed++;
                    }
                }
            }

            // A set, so each job is considered once however many residents hold it.
            HashSet<VillagerJob> jobs = new HashSet<VillagerJob>();
            foreach (VillagerCharacter p in VillagerCharacter.All)
                if (p != null && !p.IsDead() && !p.IsWanderer && v.Contains(p.Home)) jobs.Add(p.Job);
            foreach (VillagerJob job in jobs)
            {
                Recipe best = null;
                float bestV = 0f;
                // bestV starts at 0, so a recipe scoring zero or less is never chosen for a job.
                foreach (Recipe r in ObjectDB.instance.m_recipes)
                {
                    if (r == null || !r.m_enabled || r.m_item == null || r.m_requireOnlyOneIngredient || r.m_resources == null) continue;
                    if (!VillageProgress.Knows(v, r.m_item.m_itemData.m_shared.m_name) && !VillagesConfig.LearnOnTheirOwn.Value) continue;
                    // A recipe needing a station is only considered when such a station stands
                    // within the village radius.
                    if (r.m_craftingStation != null && CraftingStation.FindClosestStationInRange(r.m_craftingStation.m_name, v.Center, v.Radius) == null) continue;
                    float bv = VillagerWorker.Score(r.m_item.m_itemData, job);
                    if (bv <= bestV) continue;
                    // Reachable runs only for recipes that would beat the current best, so the
                    // cost of checking reachability is paid as rarely as possible.
                    if (!VillageProgress.Knows(v, r.m_item.m_itemData.m_shared.m_name) && !Reachable(v, r.m_resources)) continue;
                    bestV = bv;
                    best = r;
                }
                if (best == null) continue;
                bool already = false;
                // If any villager with this job and a Home inside the village already carries the
                // chosen item, its ingredients are not asked for.
                foreach (VillagerCharacter p in VillagerCharacter.All)
                    if (p != null && p.Job == job && v.Contains(p.Home) &&
                        p.GetInventory().CountItems(best.m_item.m_itemData.m_shared.m_name) > 0) { already = true; break; }
                if (!already) Short(v, asker, best.m_resources, need, order, wants.For,
                    Localization.instance.Localize(best.m_item.m_itemData.m_shared.m_name));
            }

            ArmorWants(v, asker, need, order, wants.For);

            // Each pass walks a copy of order, so inputs added in one pass are expanded in the
            // next, reaching three levels of ingredients. Repeats do no harm because Add keeps the
            // larger amount rather than summing.
            for (int pass = 0; pass < 3; pass++)
            {
                foreach (string item in new List<string>(order)) Expand(v, asker, item, need, order, wants.For);
            }

            // Every key in order also has an entry in need and in wants.For, since they are added
            // together.
            foreach (string item in order) wants.Items.Add(new KeyValuePair<string, int>(item, need[item]));
            if (DynastyPlugin.VerboseOn && wants.Items.Count > 0)
            {
                StringBuilder list = new StringBuilder();
                foreach (KeyValuePair<string, int> kv in wants.Items) list.Append(string.Format(" {0} x{1} ({2})", kv.Key, kv.Value, wants.For[kv.Key]));
                DynastyPlugin.Log.LogInfo(string.Format("{0} needs:{1}", v.Name, list));
            }
            return wants.Items;
        }

        /// <summary>
        /// Slots are tried in this order, and ArmorWants stops after two slots have produced
        /// shortages, so chest and legs come first.
        /// </summary>
        private static readonly ItemDrop.ItemData.ItemType[] ArmorSlots = {
            ItemDrop.ItemData.ItemType.Chest, ItemDrop.ItemData.ItemType.Legs, ItemDrop.ItemData.ItemType.Helmet, ItemDrop.ItemData.ItemType.Shoulder
        };

        /// <summary>
        /// Takes the highest armour value among unbroken items of that slot anywhere in the
        /// villager's inventory, or 0 when there are none.
        /// </summary>
        private static float WornArmor(VillagerCharacter p, ItemDrop.ItemData.ItemType slot)
        {
            float best = 0f;
            foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
                if (it.m_shared.m_itemType == slot && !VillagerCharacter.Broken(it)) best = Mathf.Max(best, it.GetArmor());
            return best;
        }

        private static void ArmorWants(VillageInfo v, VillagerCharacter asker, Dictionary<string, int> need,
                                       List<string> order, Dictionary<string, string> forWhat)
        {
            List<VillagerCharacter> all = new List<VillagerCharacter>();
            foreach (VillagerCharacter p in VillagerCharacter.All)
                if (p != null && !p.IsDead() && !p.IsWanderer && v.Contains(p.Home)) all.Add(p);
            if (all.Count == 0) return;
            // Counts slots whose chosen recipe added a shortage; once it reaches two, no more
            // slots are tried.
            int ask = 0;
            foreach (ItemDrop.ItemData.ItemType slot in ArmorSlots)
            {
                if (ask >= 2) break;
                Recipe best = null;
                float bestV = 0f;
                foreach (Recipe r in ObjectDB.instance.m_recipes)
                {
                    if (r == null || !r.m_enabled || r.m_item == null || r.m_requireOnlyOneIngredient || r.m_resources == null) continue;
                    ItemDrop.ItemData it = r.m_item.m_itemData;
                    if (it.m_shared.m_itemType != slot) continue;
                    if (!VillageProgress.Knows(v, it.m_shared.m_name) && !VillagesConfig.LearnOnTheirOwn.Value) continue;
                    // A recipe whose station is out of range is still allowed when that station is
                    // the forge and the village knows the forge piece.
                    if (r.m_craftingStation != null && CraftingStation.FindClosestStationInRange(r.m_craftingStation.m_name, v.Center, v.Radius) == null &&
                        !(r.m_craftingStation.m_name == "$piece_forge" && VillageProgress.Knows(v, "$piece_forge"))) continue;
                    float armor = it.GetArmor();
                    // Only recipes that beat the best armour found so far for this slot go on to
                    // the costlier checks below.
                    if (armor <= bestV) continue;
                    bool fits = false;
                    foreach (VillagerCharacter p in all)
                        if (WornArmor(p, slot) < armor) { fits = true; break; }
                    if (!fits) continue;
                    if (!Reachable(v, r.m_resources)) continue;
                    best = r; bestV = armor;
                }
                if (best != null && Short(v, asker, best.m_resources, need, order, forWhat,
                    Localization.instance.Localize(best.m_item.m_itemData.m_shared.m_name))) ask++;
            }
        }

        private static void Expand(VillageInfo v, VillagerCharacter asker, string item, Dictionary<string, int> need, List<string> order, Dictionary<string, string> forWhat)
        {
            // Items that can be gathered are left as they are and not broken down into inputs.
            if (FoundNearby(item)) return;
            int wanted;
            if (!need.TryGetValue(item, out wanted) || wanted <= 0) return;
            string goal;
            forWhat.TryGetValue(item, out goal);
            // The first smelter inside the village that turns something into this item decides the
            // inputs. It asks for as many inputs as outputs wanted and, when there is fuel,
            // ceil(wanted × max(1, fuel per product)); for example, 5 wanted at 2 fuel each asks
            // for 10 fuel.
            foreach (Smelter s in WorldScan.All<Smelter>(5f))
            {
                if (s == null || s.m_conversion == null || !v.Contains(s.transform.position)) continue;
                foreach (Smelter.ItemConversion ic in s.m_conversion)
                {
                    if (ic == null || ic.m_from == null || ic.m_to == null || ic.m_to.gameObject.name != item) continue;
                    Add(v, asker, ic.m_from, wanted, need, order, forWhat, goal);
                    if (s.m_fuelItem != null) Add(v, asker, s.m_fuelItem, Mathf.CeilToInt(wanted * Mathf.Max(1, s.m_fuelPerProduct)), need, order, forWhat, goal);
                    return;
                }
            }
            // Otherwise the first enabled, known recipe producing the item is used. times =
            // ceil(wanted / output amount), so 5 wanted from a recipe making 2 gives 3 crafts, and
            // an ingredient needing 4 per craft is asked for as 12.
            foreach (Recipe r in ObjectDB.instance.m_recipes)
            {
                if (r == null || !r.m_enabled || r.m_item == null || r.m_resources == null || r.m_item.gameObject.name != item) continue;
                if (!VillageProgress.Knows(v, r.m_item.m_itemData.m_shared.m_name)) continue;
                int times = Mathf.CeilToInt(wanted / (float)Mathf.Max(1, r.m_amount));
                foreach (Piece.Requirement req in r.m_resources)
                {
                    if (req == null || req.m_resItem == null || req.m_amount <= 0 || Village.UpgradeOnly(req)) continue;
                    Add(v, asker, req.m_resItem, req.m_amount * times, need, order, forWhat, goal);
                }
                return;
            }
        }

        /// <summary>
        /// Subtracts what Village.Count finds for asker around the village, then records the
        /// shortfall. An existing entry is raised to the larger value, never summed, and a new key
        /// takes goal, or "village" when goal is null.
        /// </summary>
        private static void Add(VillageInfo v, VillagerCharacter asker, ItemDrop item, int amount, Dictionary<string, int> need, List<string> order, Dictionary<string, string> forWhat, string goal)
        {
            string key = item.gameObject.name;
            int inHand = Village.Count(asker, item.m_itemData.m_shared.m_name, v.Center, v.Radius);
            int short1 = amount - inHand;
            if (short1 <= 0) return;
            int now;
            need.TryGetValue(key, out now);
            need[key] = Mathf.Max(now, short1);
            if (!order.Contains(key)) { order.Add(key); forWhat[key] = goal ?? "village"; }
        }

        /// <summary>
        /// Returns true when any counted requirement falls short. Example: 10 Wood required and 4
        /// counted gives a shortfall of 6. If 8 is already recorded, it stays 8; a new key is
        /// appended to order with goal as its purpose.
        /// </summary>
        private static bool Short(VillageInfo v, VillagerCharacter asker, Piece.Requirement[] reqs, Dictionary<string, int> need, List<string> order, Dictionary<string, string> forWhat, string goal)
        {
            if (reqs == null) return false;
            bool fell = false;
            foreach (Piece.Requirement req in reqs)
            {
                if (req == null || req.m_resItem == null || req.m_amount <= 0 || Village.UpgradeOnly(req)) continue;
                string key = req.m_resItem.gameObject.name;
                int inHand = Village.Count(asker, req.m_resItem.m_itemData.m_shared.m_name, v.Center, v.Radius);
                int short1 = req.m_amount - inHand;
                if (short1 <= 0) continue;
                fell = true;
                int now;
                need.TryGetValue(key, out now);
                need[key] = Mathf.Max(now, short1);
                if (!order.Contains(key)) { order.Add(key); forWhat[key] = goal; }
            }
            return fell;
        }

        /// <summary>
        /// Every counted requirement must be owned, gatherable nearby, or makeable here, and at
        /// least one must be counted. Each call refills the shared set from Materials.
        /// </summary>
        private static bool Reachable(VillageInfo v, Piece.Requirement[] reqs)
        {
            if (reqs == null) return false;
            HashSet<string> have = Materials(v);
            int counted = 0;
            foreach (Piece.Requirement req in reqs)
            {
                if (req == null || req.m_resItem == null || req.m_amount <= 0 || Village.UpgradeOnly(req)) continue;
                counted++;
                if (!have.Contains(req.m_resItem.m_itemData.m_shared.m_name) && !FoundNearby(req.m_resItem.gameObject.name)
                    && !MadeHere(v, req.m_resItem.gameObject.name, have, 0)) return false;
            }
            return counted > 0;
        }

        /// <summary>
        /// depth stops at 2, so recipe chains are followed at most three levels down. For a
        /// smelter, the input only has to be owned or gatherable, without going deeper.
        /// </summary>
        private static bool MadeHere(VillageInfo v, string item, HashSet<string> have, int depth)
        {
            if (depth > 2) return false;
            foreach (Smelter s in WorldScan.All<Smelter>(5f))
            {
                if (s == null || s.m_conversion == null || !v.Contains(s.transform.position)) continue;
                foreach (Smelter.ItemConversion ic in s.m_conversion)
                {
                    if (ic == null || ic.m_from == null || ic.m_to == null || ic.m_to.gameObject.name != item) continue;
                    if (have.Contains(ic.m_from.m_itemData.m_shared.m_name)) return true;
                    if (FoundNearby(ic.m_from.gameObject.name)) return true;
                }
            }
            foreach (Recipe r in ObjectDB.instance.m_recipes)
            {
                if (r == null || !r.m_enabled || r.m_item == null || r.m_resources == null || r.m_item.gameObject.name != item) continue;
                // Only recipes the village already knows count as a way of making the item here.
                if (!VillageProgress.Knows(v, r.m_item.m_itemData.m_shared.m_name)) continue;
                bool all = true;
                foreach (Piece.Requirement req in r.m_resources)
                {
                    if (req == null || req.m_resItem == null || req.m_amount <= 0 || Village.UpgradeOnly(req)) continue;
                    if (!have.Contains(req.m_resItem.m_itemData.m_shared.m_name)
                        && !FoundNearby(req.m_resItem.gameObject.name)
                        && !MadeHere(v, req.m_resItem.gameObject.name, have, depth + 1)) { all = false; break; }
                }
                if (all) return true;
            }
            return false;
        }

        /// <summary>
        /// Per item prefab name, the time of the last scan and its result; both true and false
        /// answers are reused for 60 seconds.
        /// </summary>
        private static readonly Dictionary<string, KeyValuePair<float, bool>> Obtainable = new Dictionary<string, KeyValuePair<float, bool>>();

        /// <summary>
        /// Prefab names treated as always gatherable, without any world scan.
        /// </summary>
        private static readonly HashSet<string> Common = new HashSet<string> {
            "Wood", "Stone", "Flint", "Resin", "LeatherScraps", "DeerHide", "Feathers",
            "Raspberry", "Mushroom", "GreydwarfEye", "BoneFragments"
        };
        public static bool FoundNearby(string item)
        {
            if (Common.Contains(item)) return true;
            KeyValuePair<float, bool> At;
            if (Obtainable.TryGetValue(item, out At) && Time.time - At.Key < 60f) return At.Value;
            bool found = false;
            // Sources are tried in turn until one yields the item: pickables, then trees,
            // destructibles and mine rocks that need tool tier 1 or less, then living characters
            // of the AnimalsVeg faction.
            foreach (Pickable p in WorldScan.All<Pickable>(8f))
                if (p != null && Yields(p.gameObject).Contains(item)) { found = true; break; }
            if (!found)
                foreach (TreeBase t in WorldScan.All<TreeBase>(10f))
                {
                    if (t != null && t.m_minToolTier <= 1 && Yields(t.gameObject).Contains(item)) { found = true; break; }
                }
            if (!found)
                foreach (Destructible d in WorldScan.All<Destructible>(8f))
                {
                    if (d != null && d.m_minToolTier <= 1 && Yields(d.gameObject).Contains(item)) { found = true; break; }
                }
            if (!found)
                foreach (MineRock5 m in WorldScan.All<MineRock5>(10f))
                {
                    if (m != null && m.m_minToolTier <= 1 && Yields(m.gameObject).Contains(item)) { found = true; break; }
                }
            if (!found)
                foreach (Character c in Character.GetAllCharacters())
                    if (c != null && !c.IsDead() && c.m_faction == Character.Faction.AnimalsVeg && Yields(c.gameObject).Contains(item)) { found = true; break; }
            Obtainable[item] = new KeyValuePair<float, bool>(Time.time, found);
            return found;
        }

        private static readonly Dictionary<string, HashSet<string>> YieldCache = new Dictionary<string, HashSet<string>>();
        /// <summary>
        /// The result is cached by prefab name with no expiry, so the first object seen for a
        /// prefab defines its yields for every later instance. Names collected are prefab names,
        /// matching the keys used by FoundNearby.
        /// </summary>
        public static HashSet<string> Yields(GameObject go)
        {
            string Prefab = Utils.GetPrefabName(go);
            HashSet<string> set;
            if (YieldCache.TryGetValue(Prefab, out set)) return set;
            set = new HashSet<string>();
            Pickable pick = go.GetComponent<Pickable>();
            if (pick != null && pick.m_itemPrefab != null) set.Add(pick.m_itemPrefab.name);
            TreeBase tree = go.GetComponent<TreeBase>();
            if (tree != null)
            {
                AddTable(set, tree.m_dropWhenDestroyed);
                // A tree's log prefab is followed as well, so wood that only drops once the fallen
                // log is split still counts.
                if (tree.m_logPrefab != null) AddLog(set, tree.m_logPrefab.GetComponent<TreeLog>(), 0);
            }
            AddLog(set, go.GetComponent<TreeLog>(), 0);
            DropOnDestroyed dod = go.GetComponent<DropOnDestroyed>();
            if (dod != null) AddTable(set, dod.m_dropWhenDestroyed);
            MineRock rock = go.GetComponent<MineRock>();
            if (rock != null) AddTable(set, rock.m_dropItems);
            MineRock5 rock5 = go.GetComponent<MineRock5>();
            if (rock5 != null) AddTable(set, rock5.m_dropItems);
            CharacterDrop cd = go.GetComponent<CharacterDrop>();
            if (cd != null && cd.m_drops != null)
                foreach (CharacterDrop.Drop d in cd.m_drops)
                    if (d != null && d.m_prefab != null && d.m_chance > 0.2f) set.Add(d.m_prefab.name);
            YieldCache[Prefab] = set;
            return set;
        }

        private static void AddTable(HashSet<string> set, DropTable t)
        {
            if (t == null || t.m_drops == null) return;
            foreach (DropTable.DropData Drops in t.m_drops)
                if (Drops.m_item != null && Drops.m_weight > 0f) set.Add(Drops.m_item.name);
        }
        private static void AddLog(HashSet<string> set, TreeLog log, int depth)
        {
            // Sub-logs are followed up to depth 3, so at most four log levels are read.
            if (log == null || depth > 3) return;
            AddTable(set, log.m_dropWhenDestroyed);
            if (log.m_subLogPrefab != null) AddLog(set, log.m_subLogPrefab.GetComponent<TreeLog>(), depth + 1);
        }

        /// <summary>
        /// Per-village result of Wanted: At is the Time.time of the last refresh, Items the ordered
        /// prefab names with amounts, and For each item's purpose.
        /// </summary>
        private sealed class Wants { public float At; public List<KeyValuePair<string, int>> Items = new List<KeyValuePair<string, int>>(); public Dictionary<string, string> For = new Dictionary<string, string>(); }
        private static readonly Dictionary<string, Wants> WantCache = new Dictionary<string, Wants>();
    }
}
