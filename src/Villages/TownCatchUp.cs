using System.Collections.Generic;
using UnityEngine;
using ValheimDynasty.Camps;
using ValheimDynasty.Core;
using ValheimDynasty.Recruitment;
using ValheimDynasty.Villagers;

namespace ValheimDynasty.Villages
{
    /// <summary>
    /// Towns and camps catch up on their work while nobody is there.
    ///
    /// The clock is kept on the totem (or the village fire) in network seconds. Coming back after a
    /// while turns the time away into in-game hours, fills the chests with what the woodcutters and
    /// miners gathered, and then clears, levels and builds a few steps per pass.
    /// </summary>
    internal static class TownCatchUp
    {
        /// <summary>
        /// ZDO key for the last network time the town was worked, stored as a float. A missing key
        /// reads -1, which means the clock has not started.
        /// </summary>
        private const string KWorked = "vd_worked";

        // How many pieces of work one villager gets through in one in-game hour.
        private const float PiecesPerWorkerHour = 3f;
        // Never more than two days' worth, however long the town was left alone.
        private const float MaxHours = 48f;
        /// <summary>
        /// Work in progress keyed by village Id, so it can run over several passes. The entry stays
        /// until Finish removes it.
        /// </summary>
        private static readonly Dictionary<string, Work> Pending = new Dictionary<string, Work>();
        private static float _next;

        // How much of each job one pass does, so a single pass never stalls the game.
        private const int ClearPerStep = 8;
        private const int LevelPerStep = 3;
        private const int BuildPerStep = 12;

        /// <summary>Polls every five seconds, faster while a catch-up is under way.</summary>
        public static void Tick()
        {
            if (Player.m_localPlayer == null || ZNetScene.instance == null || ZoneSystem.instance == null) return;
            if (Time.time < _next) return;
            _next = Time.time + (Pending.Count > 0 ? 1.5f : 5f);
            List<Town> towns = new List<Town>();
            // Villages always count as stage 3; camps use their own stage.
            foreach (VillageInfo v in VillageInfo.All()) towns.Add(new Town { V = v, Stage = 3 });
            foreach (CampInfo camp in CampInfo.All())
            {
                // Hostile and ruined camps do no work.
                if (camp.Hostile || CampWar.Ruined(camp)) continue;
                // A camp is wrapped as a VillageInfo so that the same code can run it.
                towns.Add(new Town { V = CampTown.Of(camp), Stage = camp.Stage, Camp = true });
            }
            foreach (Town town in towns)
            {
                // Only towns whose zone is loaded.
                if (!ZoneSystem.instance.IsZoneLoaded(town.V.Center)) continue;
                Safe.Run("TownCatchUp", delegate { CatchUp(town); });
            }
        }

        private static ZNetView Clock(VillageInfo v)
        {
            // Prefer the nearest totem; otherwise the village's fire.
            VillageTotem best = null;
            // bestSq is compared with squared distances, so 100 means only totems within 10 m of the
            // centre count.
            float bestSq = 100f;
            foreach (VillageTotem t in WorldScan.All<VillageTotem>(3f))
            {
                if (t == null) continue;
                Vector3 d = t.transform.position - v.Center; d.y = 0;
                if (d.sqrMagnitude < bestSq) { bestSq = d.sqrMagnitude; best = t; }
            }
            if (best != null)
            {
                ZNetView zn = best.GetComponent<ZNetView>();
                if (zn != null && zn.IsValid()) return zn;
            }
            Fireplace anchor = Anchor(v);
            return anchor == null ? null : anchor.GetComponent<ZNetView>();
        }

        private static Fireplace Anchor(VillageInfo v)
        {
            // The nearest fuel-burning fire within 14 m of the centre.
            Fireplace best = null;
            // Squared, as the comparison below uses sqrMagnitude.
            float bestSq = 14f * 14f;
            foreach (Fireplace f in WorldScan.All<Fireplace>(3f))
            {
                if (f == null || f.m_infiniteFuel) continue;
                Vector3 d = f.transform.position - v.Center; d.y = 0;
                if (d.sqrMagnitude < bestSq) { bestSq = d.sqrMagnitude; best = f; }
            }
            return best;
        }

        /// <summary>For a town, the people at home; for a camp, the ones whose camp it is.</summary>
        private static List<VillagerCharacter> People(Town t)
        {
            List<VillagerCharacter> people = new List<VillagerCharacter>();
            // A camp town's Id is "camp:" followed by the camp id.
            string camp = t.Camp ? t.V.Id.Substring("camp:".Length) : null;
            foreach (VillagerCharacter c in VillagerCharacter.All)
            {
                if (c == null || c.IsDead() || c.IsWanderer) continue;
                // Town people must belong to no camp and have their home inside the town.
                bool here = t.Camp ? c.CampId == camp
                    : string.IsNullOrEmpty(c.CampId) && t.V.Contains(c.Home);
                if (here) people.Add(c);
            }
            return people;
        }

        private static void CatchUp(Town t)
        {
            ZNetView zn = Clock(t.V);
            if (zn == null || !zn.IsValid()) { Note(t, "no totem or fire to keep the clock on yet"); return; }
            // Only the owner of the clock runs the catch-up, so two players never build the same piece.
            if (!zn.IsOwner()) { Note(t, "another player is running this town"); return; }
            ZDO z = zn.GetZDO();
            double now = GameApi.NetTime;
            double last = z.GetFloat(KWorked, -1f);
            if (last < 0)
            {
                // The first time a town is seen, only the clock starts; no work is done.
                z.Set(KWorked, (float)now);
                Note(t, "clock started");
                return;
            }
            List<VillagerCharacter> people = People(t);
            if (people.Count == 0) { Note(t, "nobody home yet"); return; }
            // The first person pays for every piece out of the town's chests.
            VillagerCharacter carrier = people[0];
            float homeRadius = VillagersConfig.HomeRadius.Value;

            Work w;
            // A long gap while a catch-up is still under way is a new time away, added to it.
            if (!Pending.TryGetValue(t.V.Id, out w) || now - last >= 150d)
            {
                double gone = now - last;
                if (gone >= 150d)
                    Note(t, string.Format("away {0:0} s with {1} people", gone, people.Count));
                // A gap under 150 s does no work. While the town is being polled, the clock is
                // moved up each time the gap passes 30 s, so 150 s is only reached after the town
                // has gone unpolled.
                if (gone < 150d) { if (gone > 30d) z.Set(KWorked, (float)now); return; }
                z.Set(KWorked, (float)now);
                // Time away, in in-game hours.
                float hours = Mathf.Min((float)(gone / (GameApi.DayLengthSeconds / 24d)), MaxHours);
                // Five people away 8 hours: 5 × 8 × 3 = 120 pieces of work, added to what a pending
                // catch-up has left. The budget never goes above 400.
                if (w == null) w = new Work();
                w.Hours = Mathf.Min(w.Hours + hours, MaxHours);
                w.Budget = Mathf.Min(w.Budget + Mathf.RoundToInt(people.Count * hours * PiecesPerWorkerHour), 400);

                // Fill the town's chests with what its woodcutters and miners gathered.
                if (!t.Camp)
                {
                    int wood = 0, stone = 0;
                    foreach (VillagerCharacter c in people)
                    {
                        // Each worker's share is rounded separately. At 8 hours a woodcutter
                        // brings 32 wood, a miner 16 stone, and a villager without a job 16 wood
                        // and 8 stone.
                        if (c.Job == VillagerJob.Woodcutter) wood += Mathf.RoundToInt(hours * 4f);
                        else if (c.Job == VillagerJob.Miner) stone += Mathf.RoundToInt(hours * 2f);
                        // A villager without a job gathers a little of both.
                        else if (c.Job == VillagerJob.None) { wood += Mathf.RoundToInt(hours * 2f); stone += Mathf.RoundToInt(hours * 1f); }
                    }
                    Stock(t.V, "Wood", Mathf.Min(wood, 200));
                    Stock(t.V, "Stone", Mathf.Min(stone, 120));
                }

                // A town whose villagers do not build stops here.
                if (!t.Camp && !VillageInfo.VillagersBuild(t.V)) return;
                // Only a town that builds is kept pending. The chests were filled once, above, and
                // are not filled again on later passes.
                Pending[t.V.Id] = w;
            }
            else
            {
                // The clock keeps moving during a catch-up, so the time spent on it is not counted
                // again later.
                z.Set(KWorked, (float)now);
            }
            // Checked again on every pass, since building can be switched off part way through.
            if (!t.Camp && !VillageInfo.VillagersBuild(t.V)) { Finish(t, w); return; }
            float ground;
            int beds;
            if (t.Camp) { ground = CampTown.Height(t.V); beds = CampTown.Beds(t.V); }
            else
            {
                if (!VillageGround.Target(t.V, out ground)) { Finish(t, w); return; }
                beds = Blueprints.BedsWanted(t.V, Wanderer.VillagersIn(t.V));
            }
            List<Container> boxes = Village.Chests(t.V.Center, homeRadius);
            // Tools count as spare when there are two or more chests, or when the only chests have
            // no room.
            bool toolsAreSpare = boxes.Count >= 2
                || (boxes.Count > 0 && Village.ChestWithRoom(t.V.Center, homeRadius, t.V.Center) == null);
            List<Blueprints.Site> sites = Blueprints.Sites(t.V.Center, ground, beds, t.Stage, toolsAreSpare);
            VillageGround.SetPads(t.V, sites);

            int cleared = 0;
            int levelled = 0;
            int built = 0;
            foreach (Blueprints.Site site in sites)
            {
                if (site.Plan.Parts.Count == 0) continue;
                // The list is copied because things are destroyed inside the loop, and OnSite
                // walks the cached list that In() prunes.
                foreach (GameObject thing in new List<GameObject>(TownClearing.OnSite(t.V, site, 1.5f)))
                {
                    // Once the budget or the step cap is reached, each later site also breaks at
                    // once.
                    if (w.Budget <= 0) break;
                    if (cleared >= ClearPerStep) break;
                    if (thing == null) continue;
                    // Trees and logs drop what they are worth; everything else just goes.
                    if (thing.GetComponent<TreeBase>() != null || thing.GetComponent<TreeLog>() != null)
                        TownClearing.RemoveCleanly(thing);
                    else
                    {
                        ZNetView zr = thing.GetComponent<ZNetView>();
                        if (zr == null || !zr.IsValid()) continue;
                        // Ownership is claimed before the object is destroyed.
                        if (!zr.IsOwner()) zr.ClaimOwnership();
                        ZNetScene.instance.Destroy(thing);
                    }
                    w.Budget--; cleared++;
                }
            }
            // Levelling only runs in a pass that cleared nothing.
            if (cleared == 0)
                foreach (Vector3 gc in VillageGround.Cells(t.V))
                {
                    if (w.Budget <= 0) break;
                    if (levelled >= LevelPerStep) break;
                    if (!VillageGround.IsPad(t.V, gc)) continue;
                    float target = VillageGround.TargetAt(t.V, gc, ground);
                    if (VillageGround.Check(gc, target) != VillageGround.CellState.Todo) continue;
                    VillageGround.Level(t.V, gc, target);
                    w.Budget--; levelled++;
                }
            // Budget spent on clearing and levelling is gone; it does not come back for building.
            w.Cleared += cleared; w.Levelled += levelled;

            // The ground changed: let the plans settle for one pass before building on it.
            if (cleared > 0 || levelled > 0)
            { w.Settle = true; FinishIfSpent(t, w); return; }
            // The pass after a change only drops the cached plans, so the next pass lays out sites
            // on the new ground. No budget is spent on it.
            if (w.Settle)
            {
                w.Settle = false; Blueprints.ForgetPlans(); return;
            }

            int bedsUsed = 0;
            foreach (Blueprints.Site site in sites)
            {
                if (w.Budget <= 0) break;
                if (built >= BuildPerStep) break;
                if (site.Plan.Parts.Count == 0) continue;
                // Only on a site that is ready and has nothing left standing on it.
                if (!Blueprints.SiteReady(site) || !TownClearing.SiteClear(t.V, site)) continue;
                foreach (Blueprints.Part p in site.Plan.Parts)
                {
                    if (w.Budget <= 0) break;
                    if (built >= BuildPerStep) break;
                    // Bed parts are counted in plan order across all sites before the built check
                    // runs, so beds already standing still use up the quota.
                    if (p.Use == Blueprints.Use.Bed) { if (bedsUsed++ >= beds) continue; }
                    if (p.MinStage > t.Stage) continue;
                    // Chests are not built here.
                    if (p.Use == Blueprints.Use.Chest) continue;
                    Vector3 at = site.World(p);
                    // A piece already standing, or one of its alternatives, costs no budget.
                    if (VillageLayout.Built(p.Prefab, at, false)) continue;
                    bool have = false;
                    foreach (string a in p.Alt) if (VillageLayout.Built(a, at, false)) have = true;
                    if (have) continue;
                    GameObject prefab = ZNetScene.instance.GetPrefab(p.Prefab);
                    Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
                    if (piece == null) continue;
                    // An unknown Warmth piece ends this site's parts, so nothing is built after
                    // it; other unknown pieces are only skipped.
                    if (!t.Camp && !VillageProgress.Knows(t.V, piece.m_name)) { if (p.Use == Blueprints.Use.Warmth) break; continue; }
                    if (!Village.CanAfford(carrier, piece.m_resources, t.V.Center, homeRadius))
                    {
                        // If the town cannot pay for a piece, everything after it on this site
                        // waits, except furniture, which is only skipped.
                        if (p.Use != Blueprints.Use.Furniture) break;
                        continue;
                    }
                    // Nobody standing where it is about to appear; the piece is tried again next pass.
                    if (SomeoneThere(at)) continue;
                    // Payment comes before placing, and only after every check has passed.
                    Village.Pay(carrier, piece.m_resources, t.V.Center, homeRadius);
                    Place(prefab, at, site.WorldRot(p), site.Tag);
                    w.Budget--; built++;
                }
            }
            w.Built += built;
            // Only a pass that hit the per-step cap stays pending. A pass that ran out of
            // buildable parts ends the catch-up, even with budget left.
            if (built >= BuildPerStep && w.Budget > 0) return; // more pieces, another step
            Finish(t, w);
        }

        /// <summary>
        /// Used after a clearing or levelling pass, which only ends the catch-up once the budget is
        /// spent.
        /// </summary>
        private static void FinishIfSpent(Town t, Work w) { if (w.Budget <= 0) Finish(t, w); }

        private static void Finish(Town t, Work w)
        {
            Pending.Remove(t.V.Id);
            // Nothing is logged for a catch-up that did nothing.
            if (w.Cleared + w.Levelled + w.Built > 0)
                DynastyPlugin.Log.LogInfo(string.Format(
                    "{0}: caught up on {1:0} hours away: cleared {2}, levelled {3}, built {4} piece(s).",
                    t.V.Name, w.Hours, w.Cleared, w.Levelled, w.Built));
        }

        // One line per change of state, not one per pass.
        private static readonly Dictionary<string, string> LastNote = new Dictionary<string, string>();

        private static void Note(Town t, string what)
        {
            string prev;
            // Only in verbose mode, and a note identical to the last one for this town is dropped.
            if (!DynastyPlugin.VerboseOn || (LastNote.TryGetValue(t.V.Id, out prev) && prev == what)) return;
            LastNote[t.V.Id] = what;
            DynastyPlugin.Log.LogInfo(t.V.Name + ": catch-up: " + what + ".");
        }

        /// <summary>Is anyone standing where a piece is about to be placed?</summary>
        private static bool SomeoneThere(Vector3 w)
        {
            foreach (Character ch in Character.GetAllCharacters())
            {
                if (ch == null || ch.IsDead()) continue;
                Vector3 d = ch.transform.position - w;
                // 3.61 is 1.9², so this means within 1.9 m on the ground and within 3 m in height.
                if (d.x * d.x + d.z * d.z < 3.61f && Mathf.Abs(d.y) < 3f) return true;
            }
            return false;
        }

        private static void Place(GameObject prefab, Vector3 at, Quaternion rot, string tag)
        {
            GameObject go = Object.Instantiate(prefab, at, rot);
            ZNetView zn = go.GetComponent<ZNetView>();
            // Mark it as built by the village, and which site it belongs to.
            if (zn != null && zn.IsValid())
            {
                ZDO zdo = zn.GetZDO();
                // The flags are written only when the network view is valid.
                zdo.Set("vdyn_built", true);
                if (!string.IsNullOrEmpty(tag)) zdo.Set(Blueprints.KSite, tag);
            }
            // The scan caches are updated so the new piece is found without waiting for a rescan.
            WorldScan.Add(go.GetComponent<Container>());
            WorldScan.Add(go.GetComponent<Fireplace>());
            WorldScan.Add(go.GetComponent<Bed>());
            WorldScan.Invalidate<Piece>();
            VillagerPlaces.Invalidate();
        }

        /// <summary>Put what the town's workers gathered into its chests.</summary>
        private static void Stock(VillageInfo v, string prefabName, int n)
        {
            if (n <= 0) return;
            GameObject item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            if (item == null) return;
            List<Container> boxes = Village.Chests(v.Center, VillagersConfig.HomeRadius.Value);
            foreach (Container c in boxes)
            {
                if (n <= 0) break;
                ZNetView zn = c.GetComponent<ZNetView>();
                // Chests in use are skipped. Ownership is claimed before the inventory is changed.
                if (zn == null || !zn.IsValid() || c.IsInUse()) continue;
                zn.ClaimOwnership();
                Inventory inv = c.GetInventory();
                // At least 1, so give is never zero.
                int stack = Mathf.Max(1, item.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize);
                while (n > 0 && inv.CanAddItem(item, 1))
                {
                    int give = Mathf.Min(n, stack);
                    // n drops by how much the count actually grew. A call that adds nothing ends
                    // the loop, so it cannot spin forever.
                    int before = inv.CountItems(item.GetComponent<ItemDrop>().m_itemData.m_shared.m_name, -1, true);
                    if (!inv.AddItem(item, give)) break;
                    int added = inv.CountItems(item.GetComponent<ItemDrop>().m_itemData.m_shared.m_name, -1, true) - before;
                    if (added <= 0) break;
                    n -= added;
                }
            }
        }

        /// <summary>
        /// One unit of catch-up work: a village, or a camp wrapped as one.
        /// </summary>
        private sealed class Town
        {
            public VillageInfo V;
            public int Stage;
            public bool Camp;
        }

        /// <summary>
        /// Running totals for one catch-up; Budget counts down by one for each piece cleared,
        /// levelled or built.
        /// </summary>
        private sealed class Work
        {
            public int Budget;
            public float Hours;
            public int Cleared;
            public int Levelled;
            public int Built;
            public bool Settle;
        }
    }
}
