using System;
using System.Collections.Generic;
using UnityEngine;
using ValheimDynasty.Core;
using ValheimDynasty.Villages;

namespace ValheimDynasty.Camps
{
    /// <summary>
    /// Camps live on whether or not anyone is near them. Once per in-game day the host simulates
    /// every camp forward in whole days. A camp with food to spare takes in new people and grows
    /// into a bigger stage. One that starves shrinks, and a camp that drops to nobody turns into a
    /// bandit camp. This runs on the host only, and the results reach everyone through ModData.
    /// </summary>
    internal static class CampSim
    {
        /// <summary>
        /// Its presence marks the world as generated. The value is the number of camps placed, and
        /// it is written even when that number is zero, so a world with no room for camps is not
        /// searched again.
        /// </summary>
        const string GeneratedKey = "camps.generated";
        /// <summary>
        /// Shared for the whole session. -1 means no day has been simulated since load or since
        /// ResetSession.
        /// </summary>
        static long _lastDay = -1;

        public static void Tick()
        {
            // Clients, and a host whose data is unloaded or whose camps are disabled, do nothing
            // at all.
            if (!GameApi.IsServer || !ModData.IsLoaded || !CampConfig.Enable.Value || !GameCalendar.Valid) return;
            // Generate once per world, the first time the host has its data.
            if (ModData.Get(GeneratedKey, null) == null && WorldGenerator.instance != null && ZoneSystem.instance != null)
                Generate();
            long today = GameCalendar.Day;
            if (today == _lastDay) return; // at most once per day
            bool first = _lastDay == -1;
            // On the first tick of a session, duplicate names are fixed and small camps are topped
            // up before any simulation, so the catch-up starts from the corrected records.
            if (first) { FixNames(); AtLeastThree(); }
            _lastDay = today;
            // Works on a snapshot of the camps, since each one is written back through ModData
            // inside the loop.
            foreach (CampInfo c in new List<CampInfo>(CampInfo.All()))
                SimulateTo(c, today);
            // Runs after every camp has been written and before RollRaids reads them again.
            CampInfo.Invalidate();
            if (!first) RollRaids();   // only in a session that was already running
        }

        /// <summary>
        /// The next Tick counts as the first again: it reruns FixNames and the once-per-world
        /// check, and it skips raids.
        /// </summary>
        public static void ResetSession() => _lastDay = -1;

        /// <summary>
        /// Every peaceful camp has at least three people, and enough stored food to feed them. Marked
        /// with a flag key, so it happens at most once per world.
        /// </summary>
        static void AtLeastThree()
        {
            // The flag is written only after the loop, so a run that stops partway is repeated
            // next session.
            if (ModData.Get("camps.min3", null) != null) return;
            foreach (CampInfo c in new List<CampInfo>(CampInfo.All()))
            {
                if (c.Hostile || CampWar.Ruined(c)) continue;
                if (c.People >= 3) continue;
                c.People = 3;
                // Three days' food at one per person per day, and never less than what is already
                // stored.
                c.Food = Mathf.Max(c.Food, 3 * 3f);
                ModData.ServerApply(c.Key, c.Serialize());
            }
            ModData.ServerApply("camps.min3", "1");
            DynastyPlugin.Log.LogInfo("Camps: brought every camp up to at least 3 people.");
        }

        /// <summary>
        /// Gives a camp whose name another camp already has the first unused name from the list. The
        /// rename goes out through the record's own key, so everyone's copy catches up.
        /// </summary>
        static void FixNames()
        {
            HashSet<string> used = new HashSet<string>();
            List<CampInfo> all = new List<CampInfo>(CampInfo.All());
            // used holds every current name, duplicates included, so a rename never picks a name
            // still in use.
            foreach (CampInfo c in all) used.Add(c.Name);
            HashSet<string> seen = new HashSet<string>();
            foreach (CampInfo c in all)
            {
                // The first camp with a given name keeps it. Only the later ones are renamed.
                if (seen.Add(c.Name)) continue;
                // Names are tried in list order. When every name is taken, the camp keeps its
                // duplicate name.
                foreach (string n in Names)
                {
                    if (used.Contains(n)) continue;
                    DynastyPlugin.Log.LogInfo("Camp " + c.Name + " renamed to " + n + " (two camps shared a name).");
                    c.Name = n; used.Add(n); seen.Add(n);
                    ModData.ServerApply(c.Key, c.Serialize());
                    break;
                }
            }
            CampInfo.Invalidate();
        }

        /// <summary>Place the camps. Deterministic on the world name.</summary>
        public static int Generate()
        {
            // Seeded from the world name's hash, so the shuffle and the placement both follow the
            // world name.
            System.Random rng = new System.Random((GameApi.WorldName ?? "world").GetHashCode());
            List<Vector3> placed = new List<Vector3>();
            List<string> names = new List<string>(Names);
            // A Fisher–Yates shuffle of the name list, driven by the same seed.
            for (int i = names.Count - 1; i > 0; i--)
            {
                int j = rng.Next(i + 1);
                string t = names[i]; names[i] = names[j]; names[j] = t;
            }
            float water = ZoneSystem.instance.m_waterLevel;
            int target = CampConfig.Count.Value, made = 0;
            // The 6000 tries bound the search. Where suitable ground is scarce, fewer than Count
            // camps are placed.
            for (int tries = 0; tries < 6000 && made < target; tries++)
            {
                float ang = (float)(rng.NextDouble() * Mathf.PI * 2.0);
                // Each try lands on a ring between 300 and 3500 units from the world origin.
                float dist = 300f + (float)rng.NextDouble() * 3200f;
                Vector3 p = new Vector3(Mathf.Cos(ang) * dist, 0f, Mathf.Sin(ang) * dist);
                Heightmap.Biome b = WorldGenerator.instance.GetBiome(p);
                // Meadows always qualify. Black Forest passes only one time in three.
                if (b != Heightmap.Biome.Meadows && !(b == Heightmap.Biome.BlackForest && rng.Next(3) == 0)) continue;
                p.y = WorldGenerator.instance.GetHeight(p);
                // The centre must sit at least 2 units above the water level.
                if (p.y < water + 2f) continue;
                if (!Flat(p, 14f, 2.2f)) continue;                        // not in a ridge or a bowl
                if (Landmarks.Near(p, 40f, out _, 120f)) continue;        // not on/into a landmark
                bool clash = false;
                // Compares squared distances against Spacing squared, keeping camps at least
                // Spacing apart without a square root per pair.
                foreach (Vector3 q in placed)
                    if ((q - p).sqrMagnitude < CampConfig.Spacing.Value * CampConfig.Spacing.Value) { clash = true; break; }
                if (clash) continue;
                placed.Add(p);
                // Ids run c0, c1, ... without gaps. The name index wraps past the end of the 30
                // names, so beyond 30 camps the names repeat.
                CampInfo c = new CampInfo
                {
                    Id = "c" + made, Name = names[made % names.Count], Center = p,
                    Stage = rng.Next(2),                                      // some start as a hamlet, some bigger
                    Food = 6f, Wood = 15f, Stone = 6f,
                    Hostile = rng.NextDouble() < 0.20,
                    LastDay = GameCalendar.Day,
                };
                c.People = 3;
                // Replaces the Food from the initializer: 3 people get 9, which is three days at
                // one per person.
                c.Food = c.People * 3f;            // enough to eat for a few days
                ModData.ServerApply(c.Key, c.Serialize());
                made++;
            }
            ModData.ServerApply(GeneratedKey, made.ToString());
            CampInfo.Invalidate();
            DynastyPlugin.Log.LogInfo($"Camps: placed {made} camp(s) in the world.");
            return made;
        }

        /// <summary>No cliffs, ridges or bowls near here: the ground on a ring of radius r stays within maxDiff of the centre's height.</summary>
        internal static bool Flat(Vector3 c, float r, float maxDiff)
        {
            for (int i = 0; i < 8; i++)
            {
                // Takes eight samples at 45° steps on the ring. The centre's y must already hold
                // the ground height.
                Vector3 ring = c + Quaternion.Euler(0f, i * 45f, 0f) * Vector3.forward * r;
                if (Mathf.Abs(WorldGenerator.instance.GetHeight(ring) - c.y) > maxDiff) return false;
            }
            return true;
        }

        /// <summary>Advance one camp to <paramref name="day"/> (at most 60 days at once). Deterministic for a given world, camp and day.</summary>
        public static void SimulateTo(CampInfo c, long day)
        {
            // A negative gap gives 0 and leaves the camp untouched. A camp more than 60 days
            // behind runs only 60, but LastDay still jumps to day, so the rest are skipped.
            int days = (int)Mathf.Clamp(day - c.LastDay, 0, 60);
            if (days == 0) return;
            // One seed per world, camp and target day, with one generator shared across all the
            // catch-up days, so repeating a catch-up to the same day gives the same result.
            System.Random rng = new System.Random((GameApi.WorldName ?? "world").GetHashCode() ^ c.Id.GetHashCode() ^ (int)day);
            float speed = CampConfig.GrowthSpeed.Value;
            for (int d = 0; d < days; d++) Day(c, rng, speed);
            c.LastDay = day;
            ModData.ServerApply(c.Key, c.Serialize());
        }

        static void Day(CampInfo c, System.Random rng, float g)
        {
            // Ruin is checked before hostility, so a ruined bandit camp gets no food floor either.
            if (CampWar.RuinDay(c)) return;                              // ruined: nothing happens
            if (c.Hostile) { c.Food = Mathf.Max(c.Food, 3f); return; }   // bandits are supplied from elsewhere
            // Food gathered against food eaten: a hamlet slowly fills or drains its stock.
            float gathered = c.People * (1.35f + 0.25f * c.Stage) * (0.6f + (float)rng.NextDouble() * 0.7f) * g;
            c.Food += gathered - c.People;
            c.Wood += c.People * 2f * g;            // what they chop and scavenge nearby
            c.Stone += c.People * 0.5f * g;
            // Starving clamps food at zero and costs one person. A newcomer needs 3 food and a
            // free place under the stage's limit, then wins a coin flip, and costs 2 food.
            if (c.Food < 0f) { c.Food = 0f; c.People--; Log($"Camp {c.Name} is starving; down to {c.People}."); }
            else if (c.Food >= 3f && c.People < CampInfo.Limit(c.Stage) && rng.NextDouble() < 0.5)
            {
                c.People++;                         // someone moves in
                c.Food -= 2f;
                Log($"Camp {c.Name}: someone new settled in ({c.People}).");
            }
            // Growth only accrues on a day that ends with food in hand.
            if (c.Food > 0f)
                c.Growth += g;
            // Grow into a bigger camp.
            int next = c.Stage + 1;
            // Only if the place is built up as far as its current stage; -2 means nobody has looked yet,
            // and such a camp grows without that check.
            int built = CampTown.BuiltStage(c);
            bool looks = built == CampTown.NeverSeen || built >= c.Stage;
            // The stage tops out at 3. Going from stage 1 to 2 needs Growth 8 (eight fed days at g
            // = 1), 40 wood and MinPeople[2]. The wood is spent and Growth restarts at zero.
            if (next <= 3 && looks && c.Growth >= 4f * next && c.Wood >= 20f * next && c.People >= CampInfo.MinPeople[next])
            {
                c.Stage = next; c.Wood -= 20f * next; c.Growth = 0f;
                Log($"Camp {c.Name} grew into a {c.StageName}.");
            }
            // Small chance of a bad day
            if (rng.NextDouble() < 0.04) { c.People = Mathf.Max(0, c.People - 1); c.Food *= 0.5f; Log($"Camp {c.Name} had a bad day (sickness or wolves)."); }
            // Checked after the bad-day roll, so either starvation or a bad day can empty the camp
            // that day.
            if (c.People <= 0)
            {
                c.Hostile = true;                   // collapsed: bandits move in
                c.People = 3;                       // a few bandits
                // A collapsed camp at stage 2 or 3 drops to stage 1.
                c.Stage = Mathf.Min(c.Stage, 1);
                Log($"Camp {c.Name} collapsed and bandits moved in.");
            }
            // The caps apply last, after every gain and loss of the day.
            c.Food = Mathf.Min(c.Food, 200f);
            c.Wood = Mathf.Min(c.Wood, 400f);
            c.Stone = Mathf.Min(c.Stone, 200f);
        }

        static void Log(string s) => DynastyPlugin.Log.LogInfo(s);

        /// <summary>
        /// Raids. A raid on a camp that has been under way for two days or more is resolved against
        /// its target. Then each bandit camp may head for the nearest peaceful camp that isn't
        /// already being raided, and for a village within range.
        /// </summary>
        public static void RollRaids()
        {
            // Takes the day index from network time, not from Tick's GameCalendar.Day.
            long day = (long)(GameApi.NetTime / GameApi.DayLengthSeconds);
            List<CampInfo> all = new List<CampInfo>(CampInfo.All());

            // 1) Finish any raid under way: the target's food and wood are docked, and sometimes
            //    someone is killed.
            foreach (CampInfo c in all)
            {
                // A raid entry reads "raiderId|startDay". An empty value means no raid.
                string raider = ModData.Get("raid.c:" + c.Id, null);
                if (string.IsNullOrEmpty(raider)) continue;
                string[] p = raider.Split('|');
                // Malformed entries are skipped and stay in place. A raid started on day 10
                // resolves on day 12 or later.
                if (p.Length < 2 || !long.TryParse(p[1], out long d) || day - d < 2) continue;   // 2 game-days away

                c.Food *= 0.6f; c.Wood *= 0.8f;
                // This never kills the last person. UnityEngine.Random is unseeded, so raids,
                // unlike SimulateTo, are not reproducible.
                bool someoneDied = c.People > 1 && UnityEngine.Random.value < 0.35f;
                if (someoneDied) c.People--;
                ModData.ServerApply(c.Key, c.Serialize());
                // Writing null clears the entry, freeing the camp to be targeted again.
                ModData.ServerApply("raid.c:" + c.Id, null);

                // The raider may no longer exist, in which case the log names no origin.
                CampInfo from = CampInfo.ById(p[0]);
                Log("Bandits" + (from != null ? " from " + from.Name : "") + " raided " + c.Name + ": stores looted" + (someoneDied ? ", one of them was killed" : "") + ".");
            }

            // 2) Bandit camps start raids on the nearest peaceful camp in range.
            foreach (CampInfo b in all)
            {
                if (!b.Hostile) continue;
                // RaidChance acts as a probability from 0 to 1, per bandit camp and per call.
                if (UnityEngine.Random.value > CampConfig.RaidChance.Value) continue;
                // Starts at 1500, so only camps closer than that are considered.
                CampInfo best = null; float bestDist = 1500f;
                foreach (CampInfo c in all)
                {
                    // Hostile camps, the raider itself included, are never targets.
                    if (c.Hostile || !string.IsNullOrEmpty(ModData.Get("raid.c:" + c.Id, null))) continue;
                    float d = Vector3.Distance(c.Center, b.Center);
                    if (d < bestDist) { bestDist = d; best = c; }
                }
                if (best == null) continue;
                // The day stored here is what step 1 of a later call measures the two days from.
                ModData.ServerApply("raid.c:" + best.Id, b.Id + "|" + day);
                Log("Bandits from " + b.Name + " are heading for " + best.Name + ".");
            }

            // 3) Bandit camps may also head for a village in range.
            foreach (CampInfo c in all)
            {
                if (!c.Hostile) continue;
                if (UnityEngine.Random.value > CampConfig.RaidChance.Value) continue;
                // Takes the first village in range in VillageInfo.All order, not the nearest. The
                // village entry stores only the camp id, with no day.
                foreach (VillageInfo v in VillageInfo.All())
                {
                    if (Vector3.Distance(v.Center, c.Center) > 1500f) continue;
                    ModData.ServerApply("raid." + v.Id, c.Id);
                    Log("Bandits from " + c.Name + " are heading for " + v.Name + ".");
                    break;   // one village per bandit camp
                }
            }
        }

        /// <summary>Names for the camps.</summary>
        static readonly string[] Names = { "Birchholt", "Elkford", "Stonebrook", "Ravensreach", "Frostmere", "Ashgrove", "Wolfden", "Heathby",
            "Oakshelter", "Mossvale", "Thornfield", "Greywater", "Fenwick", "Hrafnstead", "Ulfheim", "Skogby", "Bjornstad", "Lyngholm", "Eikvik",
            "Haukeland", "Svartdal", "Kvitfjell", "Brandstad", "Odinsgard", "Tornes", "Ringvoll", "Aspeli", "Hesthagen", "Sandvik", "Myrvold" };
    }
}
