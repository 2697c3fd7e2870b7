using System;
using System.Collections.Generic;
using UnityEngine;
using Jotunn.Configs;
using ValheimDynasty.Core;
using ValheimDynasty.Raids;
using ValheimDynasty.Villagers;
using ValheimDynasty.Villages;

namespace ValheimDynasty.Camps
{
    /// <summary>
    /// Makes camps real. A totem marks each camp, and every camp's people live in the world: hostile camps
    /// get their bandits spawned back up to the camp's number, settlements get their villagers brought back
    /// (or sent off when there are too many). Settlements with stock deliver it to a chest once a day, and
    /// raids on settlements near you are spawned when they are due.
    /// </summary>
    internal static class CampMaterializer
    {
        public const string KCamp = "vdyn_camp";

        static readonly Dictionary<string, float> LostAt   = new Dictionary<string, float>();      // camp id -> when it was taken over
        // Camps deliver at most one stock drop per (camp, day).
        static readonly Dictionary<string, long> Delivered = new Dictionary<string, long>();   // camp id -> game-day of the last delivery
        static readonly Dictionary<string, float> LoadedSince = new Dictionary<string, float>();
        public const string KRaidCamp = "vdyn_raidcamp";
        static float _next;

        static readonly VillagerJob[] CampJobs = {
            VillagerJob.Gatherer, VillagerJob.Woodcutter, VillagerJob.Farmer,
            VillagerJob.Hunter,   VillagerJob.Gatherer,   VillagerJob.Cook,
        };

        public static void Tick()
        {
            if (!CampConfig.Enable.Value || Player.m_localPlayer == null || ZNetScene.instance == null || ZoneSystem.instance == null) return;
            // Camps are checked at most once every 2 seconds, not every frame.
            if (Time.time < _next) return; _next = Time.time + 2f;
            Vector3 me = Player.m_localPlayer.transform.position;
            // The loop walks a copy, so it is unaffected if the camp list changes during the pass.
            foreach (var camp in new List<CampInfo>(CampInfo.All()))
            {
                // Only camps near you are handled; a camp out of range starts its settle time over.
                Vector3 ho = camp.Center - me; ho.y = 0f;
                // Only horizontal distance counts, so a camp 140 m away on a cliff still counts as
                // near.
                if (ho.magnitude > 140f) { LoadedSince.Remove(camp.Id); continue; }
                var c = camp;
                Safe.Run("Camp.Materialize", () => Materialize(c));
            }
            Safe.Run("Camp.Raids", Raids);
        }

        public static string CampOf(Component c)
        {
            var zn = c != null ? c.GetComponent<ZNetView>() : null;
            // Returns an empty string for a missing or invalid view, so such objects never match a
            // camp id.
            return zn != null && zn.IsValid() ? zn.GetZDO().GetString(KCamp, "") : "";
        }

        static Vector3 Ground(Vector3 p) { p.y = ZoneSystem.instance.GetGroundHeight(p); return p; }

        static void Materialize(CampInfo c)
        {
            // Never change the world off a just-loaded view: the camp's zone and its surroundings must have
            // been loaded for a little while first.
            if (!ZoneSystem.instance.IsZoneLoaded(c.Center)) { LoadedSince.Remove(c.Id); return; }
            Vector3 center = Ground(c.Center);
            if (!Settled(c, center)) return;

            // The camp's presence. Keep ONE totem; extras are removed by their owner.
            VillageTotem keep = null;
            foreach (var tc in WorldScan.All<VillageTotem>(2f))
            {
                // Totems tagged for other camps, or untagged ones, are left alone.
                if (tc == null || CampOf(tc) != c.Id) continue;
                // The first matching totem is kept. A duplicate this peer doesn't own stays until
                // its owner's pass removes it.
                if (keep == null) keep = tc;
                else if (tc.GetComponent<ZNetView>().IsOwner()) ZNetScene.instance.Destroy(tc.gameObject);
            }
            if (keep == null)
            {
                // No totem yet: place one in front of the camp centre.
                var pre = ZNetScene.instance.GetPrefab(VillageTotemPiece.Name); if (pre == null) return;
                // The facing rotation turns the (0,0,3.5) offset into a point 3.5 m in front of
                // the centre.
                Vector3 pos = center + VillageLayout.Facing(center) * new Vector3(0, 0, 3.5f);
                var tz = UnityEngine.Object.Instantiate(pre, Ground(pos), VillageLayout.Facing(center)).GetComponent<ZNetView>();
                tz.GetZDO().Set(KCamp, c.Id);
                tz.GetZDO().Set("vdyn_founded", true);
                DynastyPlugin.Log.LogInfo("Camp " + c.Title + ": marked in the world.");
                // Stock and people wait for a later pass, once the new totem is found and its
                // owner is known.
                return;
            }
            // Only one peer acts per camp, so several players in range don't each spawn a camp's
            // people.
            if (!keep.GetComponent<ZNetView>().IsOwner()) return;   // the totem's owner spawns/removes people & stock for this camp
            // Whole game days elapsed: for example, NetTime 4500 with a 1800 s day gives day 2.
            long day = (long)(GameApi.NetTime / GameApi.DayLengthSeconds);

            // ---- stock: a settlement with any food, wood or stone delivers it, ONCE a day max ----
            if (!c.Hostile && (c.Food >= 1f || c.Wood >= 1f || c.Stone >= 1f) && (!Delivered.TryGetValue(c.Id, out long lastDay) || lastDay != day))
            {
                // The day is marked before delivering, so a day with no chest and no free slot
                // still counts as delivered.
                Delivered[c.Id] = day;
                DeliverStock(c, center);
            }

            // ---- people: keep the camp at its number ----
            Populate(c, center);
        }

        static void DeliverStock(CampInfo c, Vector3 center)
        {
            // A chest that has room.
            var chest = Village.ChestWithRoom(center, 25f, center);
            // None stands? Then a new chest is placed at the next free chest slot.
            if (chest == null)
            {
                var pre = ZNetScene.instance.GetPrefab("piece_chest_wood");
                // With no free chest slot nothing is added and the camp keeps its stock.
                if (pre == null || !VillageLayout.NextFree(VillageLayout.Kind.Chest, center, pre, out var slot)) return;
                var go = UnityEngine.Object.Instantiate(pre, slot.Pos, slot.Rot);
                go.GetComponent<ZNetView>().GetZDO().Set(KCamp, c.Id);
                WorldScan.Invalidate<Container>();   // it was cached as "not here"
                chest = go.GetComponent<Container>();
            }
            // Ownership is taken first so this peer may write the chest's contents.
            chest.GetComponent<ZNetView>().ClaimOwnership();
            var inv = chest.GetInventory();
            // food and a bit of wood/stone
            Add(inv, "CookedMeat", Mathf.FloorToInt(c.Food * 0.25f));
            Add(inv, "Raspberry",  Mathf.FloorToInt(c.Food * 0.25f));
            // Wood is capped at 150 and stone at 60 per delivery: Wood 200 delivers 150.
            Add(inv, "Wood",       Mathf.Min(150, Mathf.FloorToInt(c.Wood)));
            Add(inv, "Stone",      Mathf.Min(60, Mathf.FloorToInt(c.Stone)));
            // Some camps add something of their own.
            CampTrade.Extras(c, inv);
            VillageNet.CampTakeStock(c.Id);
            DynastyPlugin.Log.LogInfo($"Camp {c.Title}: stores delivered (food {c.Food:0}, wood {c.Wood:0}, stone {c.Stone:0}).");
        }
        static void Add(Inventory inv, string prefabName, int n)
        {
            var pre = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            // Zero or negative counts and unknown prefab names add nothing.
            if (pre != null && n > 0) inv.AddItem(pre, n);
        }

        /// <summary>Forgets this session's deliveries and timers on leaving a world, so camps of the next world (with the same ids) start fresh.</summary>
        public static void ResetSession() { Delivered.Clear(); LoadedSince.Clear(); LostAt.Clear(); }

        /// <summary>A camp was just taken: hold off repopulating it for a short while.</summary>
        public static void JustLost(string campId) { LostAt[campId] = Time.time; }

        static bool Settled(CampInfo c, Vector3 center)
        {
            // The zones all around the camp must be loaded, not just the centre.
            for (int a = 0; a < 8; a++)
            {
                // Eight points, 45° apart, on a 45 m ring around the centre.
                Vector3 p = center + Quaternion.Euler(0, a * 45f, 0) * Vector3.forward * 45f;
                if (!ZoneSystem.instance.IsZoneLoaded(p)) { LoadedSince.Remove(c.Id); return false; }
            }
            // ... and have stayed loaded for a few seconds.
            if (!LoadedSince.TryGetValue(c.Id, out float since)) { LoadedSince[c.Id] = Time.time; return false; }
            // The camp counts as settled once it has stayed loaded for more than 4 seconds.
            return Time.time - since > 4f;
        }

        static void Populate(CampInfo c, Vector3 center)
        {
            // For 15 seconds after JustLost the camp's people are left as they are.
            if (LostAt.TryGetValue(c.Id, out float lost) && Time.time - lost < 15f) return;   // still changing hands
            // A settlement without a recorded build stage gets one from its current stage.
            if (!c.Hostile && CampTown.BuiltStage(c) == CampTown.NeverSeen) VillageNet.CampBuilt(c.Id, c.Stage - 1);
            int n = 0;
            // Ruined settlements go through this branch too, so their villagers are removed.
            if (c.Hostile || CampWar.Ruined(c))
            {
                // A hostile or ruined camp keeps no villagers: each is removed, and while the camp still has
                // people and isn't ruined, a bandit takes its place.
                foreach (var v in new List<VillagerCharacter>(VillagerCharacter.All))
                {
                    if (v == null || v.IsDead() || v.CampId != c.Id) continue;
                    var ndz = v.GetComponent<ZNetView>();
                    if (ndz == null || !ndz.IsValid()) continue;
                    // In a ruined camp, or one with no people, villagers are removed without a
                    // bandit taking their place.
                    if (!CampWar.Ruined(c) && c.People > 0)
                    {
                        var br = BanditPrefab.Spawn(v.transform.position + Vector3.up * 0.1f);
                        if (br != null) br.GetComponent<ZNetView>().GetZDO().Set(KCamp, c.Id);
                    }
                    // Ownership is taken first so this peer can destroy the villager.
                    if (!ndz.IsOwner()) ndz.ClaimOwnership();
                    ZNetScene.instance.Destroy(v.gameObject);
                }
            }
            if (CampWar.Ruined(c) || c.People <= 0) return;   // a ruined or empty camp is not repopulated
            if (c.Hostile)
            {
                // A hostile camp is filled back up with bandits to its number (at most 12), and gets a fire pit
                // when none burns nearby (one that stands there but is out is fed instead).
                foreach (var ch in Character.GetAllCharacters())
                    if (ch != null && !ch.IsDead() && ch.m_name == "Bandit" && CampOf(ch) == c.Id) n++;
                // 12 is a hard cap: a camp with 20 people gets at most 12 bandits.
                while (n < c.People && n < 12)
                {
                    // insideUnitSphere flattened has length 1 or less, so spawns land within 6 m
                    // of the centre and 0.3 m above the ground.
                    var mb = BanditPrefab.Spawn(Ground(center + (UnityEngine.Random.insideUnitSphere.Flat()) * 6f) + Vector3.up * 0.3f);
                    if (mb != null) mb.GetComponent<ZNetView>().GetZDO().Set(KCamp, c.Id);
                    // The count rises even when a spawn fails, so the loop always ends. The
                    // shortfall is filled on a later pass.
                    n++;
                }
                if (VillagerPlaces.NearestBurningFire(center, 15f) == null)
                {
                    Fireplace pit = null;
                    foreach (var o in WorldScan.All<Fireplace>(5f)) if (o != null && (o.transform.position - center).sqrMagnitude < 15f * 15f) pit = o;
                    var f = ZNetScene.instance.GetPrefab("fire_pit");
                    if (pit != null) { pit.GetComponent<ZNetView>().ClaimOwnership(); pit.AddFuel(pit.m_startFuel); }
                    else if (f != null)
                    {
                        var go = UnityEngine.Object.Instantiate(f, center, Quaternion.identity);
                        go.GetComponent<ZNetView>().GetZDO().Set(KCamp, c.Id);
                        WorldScan.Add(go.GetComponent<Fireplace>());   // seen on the next pass, not only after the next rescan
                    }
                }
            }
            else
            {
                var mine = new List<VillagerCharacter>();
                foreach (var v in VillagerCharacter.All)
                    if (v != null && !v.IsDead() && v.CampId == c.Id) { n++; mine.Add(v); }
                // Too many? The ones farthest from the centre move on — keep the camp at its number.
                if (n > c.People)
                {
                // Sorted farthest first, so the farthest villagers are the ones to leave.
                mine.Sort((a,b) => (b.transform.position-center).sqrMagnitude.CompareTo((a.transform.position-center).sqrMagnitude));
                for (int i = 0; i < mine.Count && n > c.People; i++)
                {
                    var nz = mine[i].GetComponent<ZNetView>();
                    // Copies this peer doesn't own are neither destroyed nor counted, so the
                    // excess is retried on a later pass.
                    if (nz == null || !nz.IsValid() || !nz.IsOwner()) continue;   // only the owning peer's copy
                    DynastyPlugin.Log.LogInfo($"Camp {c.Title}: {mine[i].VillagerName} moved on ({n-1}/{c.People}).");
                    ZNetScene.instance.Destroy(mine[i].gameObject);
                    n--;
                }
            }
            // Not enough? Villagers come home, each with a camp job.
            while (n < c.People && n < 12)
            {
                var v = VillagerPrefab.Spawn(Ground(center + (UnityEngine.Random.insideUnitSphere.Flat()) * 6f) + Vector3.up * 0.3f, center);
                // A failed spawn stops the loop here. The rest come on a later pass.
                if (v == null) break;
                var z = v.GetComponent<ZNetView>().GetZDO();
                z.Set(KCamp, c.Id);
                // Gatherer appears twice in CampJobs, so it is picked 2 times in 6.
                z.Set("vdyn_job", (int)CampJobs[UnityEngine.Random.Range(0, CampJobs.Length)]);
                DynastyPlugin.Log.LogInfo($"Camp {c.Title}: a villager is home ({n+1}/{c.People}).");
                n++;
            }
            }
        }

        // ---------------------------------------------------------------------------------------
        //  Raids on settlements.
        // ---------------------------------------------------------------------------------------

        // A settlement near you with a raid due gets a small party of bandits spawned on the side facing the
        // camp they come from.
        static void CampRaids()
        {
            Vector3 me = Player.m_localPlayer.transform.position;
            foreach (var cs in new List<CampInfo>(CampInfo.All()))
            {
                if (cs.Hostile) continue;
                // Raids are spawned only for settlements within 70 m horizontally.
                var dv = cs.Center - me; dv.y = 0; if (dv.magnitude > 70f) continue;
                if (!ZoneSystem.instance.IsZoneLoaded(cs.Center)) continue;
                // The stored value's first '|' field is taken as the id of the camp the raid comes
                // from.
                string raid = ModData.Get("raid.c:" + cs.Id, null);
                if (string.IsNullOrEmpty(raid)) continue;
                // The raid is cleared before the spawn, so it fires only once.
                VillageNet.RaidDone("c:" + cs.Id);
                var fromCamp = CampInfo.ById(raid.Split('|')[0]);
                // People 5 against a stage-1 camp gives min(5, 3) = 3 bandits. People 0 still
                // gives 1.
                int group = Mathf.Clamp(cs.People, 1, 2 + (fromCamp != null ? fromCamp.Stage : 0));
                Vector3 outwards = fromCamp != null ? (fromCamp.Center - cs.Center).Flat().normalized : UnityEngine.Random.insideUnitSphere.Flat().normalized;
                Vector3 side = Vector3.Cross(Vector3.up, outwards);
                for (int i = 0; i < group; i++)
                {
                    var b = BanditPrefab.Spawn(Ground(cs.Center + outwards * 22f + side * ((i - group / 2f) * 2f)) + Vector3.up * 0.5f);
                    var bz = b != null ? b.GetComponent<ZNetView>() : null;
                    // The tag lets OnKilled credit a kill to the settlement being raided.
                    if (bz != null && bz.IsValid()) bz.GetZDO().Set(KRaidCamp, cs.Id);
                }
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Bandits" + (fromCamp != null ? " from " + fromCamp.Name : "") +
                    " are attacking " + cs.Name + "! Help them!");
                DynastyPlugin.Log.LogInfo($"Raid on {cs.Name}: {group} bandits{(fromCamp != null ? " from " + fromCamp.Name : "")}.");
            }
        }

        /// <summary>Something died near you: a hostile camp's bandit counts for its war; otherwise a nearby settlement gains standing.</summary>
        public static void OnKilled(Character dead)
        {
            if (dead == null || dead is Player || dead is VillagerCharacter || Player.m_localPlayer == null) return;
            // Only kills within 40 m of you count.
            var zn = dead.GetComponent<ZNetView>();
            if (zn == null || !zn.IsValid()) return;
            Vector3 dp = dead.transform.position;
            if (Vector3.Distance(Player.m_localPlayer.transform.position, dp) > 40f) return;
            // A bandit is identified by its prefab name, not by its camp tag.
            bool isBandit = Utils.GetPrefabName(dead.gameObject) == "VD_Bandit";
            string raidCamp = zn.GetZDO().GetString(KRaidCamp, "");
            string own = zn.GetZDO().GetString(KCamp, "");
            // A bandit from a hostile camp counts only toward that camp's war, never toward any
            // settlement's standing.
            if (isBandit && !string.IsNullOrEmpty(own))
            {
                var bcamp = CampInfo.ById(own);
                if (bcamp != null && bcamp.Hostile) { CampWar.OnFighterKilled(bcamp); return; }
            }
            foreach (var cs in new List<CampInfo>(CampInfo.All()))
            {
                if (cs.Hostile) continue;
                // The raided settlement counts at any distance. Other settlements count only
                // within 35 m.
                if (raidCamp != cs.Id && Vector3.Distance(cs.Center, dp) > 35f) continue;
                // Animals killed near a settlement earn nothing.
                if (!isBandit && dead.GetFaction() == Character.Faction.AnimalsVeg) return;
                // Example: a raider gives 6 standing, any other bandit 4, anything else 1.5.
                float rep = raidCamp == cs.Id ? 6f : isBandit ? 4f : 1.5f;   // raiders count most, other bandits next
                VillageNet.CampRep(cs.Id, rep);
                // Only bandit kills, at 4 standing or more, show a message.
                if (rep >= 4f) Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft,
                    $"{cs.Name} is grateful (+{rep:0} standing)", 0, null);
                // Only the first matching settlement gains standing.
                return;
            }
        }

        static void Raids()
        {
            CampRaids();
            // Only the settlement the player stands in is checked for a raid due.
            var p = Player.m_localPlayer; var village = VillageInfo.At(p.transform.position); if (village == null) return;
            string from = ModData.Get("raid." + village.Id, null);
            if (string.IsNullOrEmpty(from)) return;
            var fromCamp = CampInfo.ById(from);
            VillageNet.RaidDone(village.Id);
            // Three bandits plus the raiding camp's stage, spawned 40 m out on the side facing
            // that camp.
            int count = 3 + (fromCamp != null ? fromCamp.Stage : 0);
            Vector3 outwards = fromCamp != null ? (fromCamp.Center - village.Center).Flat().normalized : UnityEngine.Random.insideUnitSphere.Flat().normalized;
            Vector3 side = Vector3.Cross(Vector3.up, outwards);
            for (int i = 0; i < count; i++) BanditPrefab.Spawn(Ground(village.Center + outwards * 40f + side * ((i - count / 2f) * 2f)) + Vector3.up * 0.5f);
            p.Message(MessageHud.MessageType.Center, "Raiders" + (fromCamp != null ? " from " + fromCamp.Name : "") + " are attacking " + village.Name + "!");
            DynastyPlugin.Log.LogInfo($"Raid on {village.Name}: {count} bandits{(fromCamp != null ? " from " + fromCamp.Name : "")}.");
        }

        /// <summary>One of the camp's people calls for help under attack — shown when you're within 120 m, once a minute per camp.</summary>
        public static void AskForHelp(VillagerCharacter v)
        {
            var c = CampInfo.ById(v.CampId); var p = Player.m_localPlayer;
            if (c == null || p == null || Vector3.Distance(p.transform.position, v.transform.position) > 120f) return;
            // Repeat calls within 60 seconds for the same camp are ignored.
            if (HelpAsked.TryGetValue(c.Id, out float then) && Time.time - then < 60f) return;   // once a minute per camp
            HelpAsked[c.Id] = Time.time;
            p.Message(MessageHud.MessageType.Center, c.Name + " is under attack! Help them and they'll remember it.");
        }
        static readonly Dictionary<string, float> HelpAsked = new Dictionary<string, float>();
    }
    /// <summary>
    /// Drops the height, so distances and directions stay on the ground plane.
    /// </summary>
    internal static class CampVecExt { public static Vector3 Flat(this Vector3 v) { v.y = 0; return v; } }
}
