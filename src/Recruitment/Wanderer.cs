/*
 * Keeps all of a wanderer's state on its villager's ZDO under vdyn_ keys. MakeWanderer flags a
 * villager and rolls its preferred job, starting skill, story, favor request and goods. Reputation
 * is stored per player id and clamped to −100..100, then named by bands. A talk lock lets one
 * player at a time hold the conversation, and it lapses after 20 seconds of net time. Village
 * helpers count villagers, free beds and food: they count live objects when the local player is
 * within 120 units, and otherwise read reported stats. Recruit clears the flag and settles the
 * villager in the chosen village with its preferred job.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using ValheimDynasty.Core;
using ValheimDynasty.Villages;
using ValheimDynasty.Villagers;

namespace ValheimDynasty.Recruitment
{
    // What a wanderer is inside: a normal villager with a preferred job, a rap sheet of
    // reputation per player, and goods for sale.
    internal static class Wanderer
    {
        public const string KWanderer = "vdyn_wanderer";
        public const string KPrefJob  = "vdyn_prefjob";
        public const string KTrade    = "vdyn_trade";
        public const string KStory    = "vdyn_story";
        public const string KFavor    = "vdyn_favor";
        public const string KGoods    = "vdyn_goods";
        public const string KDest     = "vdyn_dest";
        public const string KTalkPid  = "vdyn_talkpid";
        public const string KTalkTime = "vdyn_talktime";

        private static readonly string[] Stories =
        {
            "My farm burned when the trolls came down from the forest. I've been walking since.",
            "I was a fisherman on the coast until the sea serpents took my boat.",
            "Our village scattered after a bad winter. I'm looking for somewhere to belong.",
            "I left my clan after a feud. I keep my head down and work hard.",
            "I've travelled these woods for three summers, trading what I find.",
            "My family were woodcutters in the Black Forest. The greydwarfs drove us out.",
            "I'm good with my hands and tired of sleeping under trees.",
            "I lost my husband to the cold last winter. I won't spend another one alone."
        };

        /// <summary>
        /// FavorItems and FavorCounts are parallel arrays, so index 1 gives the request "Wood:20".
        /// They must stay the same length.
        /// </summary>
        private static readonly string[] FavorItems = { "CookedMeat", "Wood", "Resin", "LeatherScraps", "Raspberry", "Honey", "Flint", "DeerHide", "CookedDeerMeat", "Stone" };
        private static readonly int[]    FavorCounts = {  3,           20,     10,     6,              10,          3,     10,     4,          3,                20      };
        /// <summary>
        /// GoodItems and GoodPrices are also parallel. With index 7 and an amount of 2, the stored
        /// entry becomes "QueenBee:2:40".
        /// </summary>
        private static readonly string[] GoodItems   = { "Honey", "Feathers", "BoneFragments", "Flint", "DeerHide", "LeatherScraps", "Resin", "QueenBee", "Coal", "Mushroom", "TrophyDeer", "ArrowFlint", "Guck", "SurtlingCore" };
        private static readonly int[]    GoodPrices  = {  5,      2,          2,                2,       6,          3,              1,       40,         2,      2,          15,            1,           8,       25            };

        // What a wanderer will give for what you carry.
        public static readonly Dictionary<string, int> Buys = new Dictionary<string, int>
        {
            {"RawMeat",2},{"DeerMeat",2},{"DeerHide",3},{"LeatherScraps",1},
            {"TrophyBoar",5},{"TrophyDeer",6},{"TrophyNeck",5},{"TrophyGreydwarf",6},
            {"Amber",10},{"Ruby",15}
        };

        public static bool Is(VillagerCharacter v)
        {
            // A villager without a ZDO is never a wanderer.
            return v != null && v.Zdo != null && v.Zdo.GetBool(KWanderer, false);
        }

        public static void MakeWanderer(VillagerCharacter v)
        {
            ZDO z = v.Zdo;
            if (z == null) return;
            // The seed mixes the ZDO id hash with a Unity random draw, so repeated calls on the
            // same villager still roll differently.
            System.Random rng = new System.Random(z.m_uid.GetHashCode() ^ UnityEngine.Random.Range(0, int.MaxValue));

            z.Set(KWanderer, true);
            VillagerJob[] jobs = (VillagerJob[])Enum.GetValues(typeof(VillagerJob));
            // Every job value is equally likely, and the villager's current job is set to it
            // straight away.
            VillagerJob pref = jobs[rng.Next(jobs.Length)];
            z.Set(KPrefJob, (int)pref);
            z.Set(VillagerCharacter.KJob, (int)pref);
            // Starting skill is a whole number from 0 to 34, stored as a float.
            z.Set(VillagerCharacter.KSkill, (float)rng.Next(0, 35));
            z.Set(KStory, rng.Next(Stories.Length));
            int f = rng.Next(FavorItems.Length);
            z.Set(KFavor, FavorItems[f] + ":" + FavorCounts[f]);
            List<string> goods = new List<string>();
            // The villager gets one to three goods entries, each with an amount of 1–4; the same
            // item can be rolled twice.
            int n = 1 + rng.Next(3);
            for (int i = 0; i < n; i++)
            {
                int g = rng.Next(GoodItems.Length);
                goods.Add(GoodItems[g] + ":" + (1 + rng.Next(4)) + ":" + GoodPrices[g]);
            }
            z.Set(KGoods, string.Join(";", goods.ToArray()));
            // Half of wanderers also carry a flint knife.
            if (rng.Next(2) == 0) v.GiveItemPrefab("KnifeFlint");
            DynastyPlugin.Log.LogInfo(string.Format("A wandering trader appears: {0}, prefers {1}.", v.VillagerName, pref));
        }

        public static VillagerJob PreferredJob(VillagerCharacter v)
        {
            ZDO z = v.Zdo;
            // The stored job value defaults to 0 when absent; a missing ZDO returns Gatherer.
            return z == null ? VillagerJob.Gatherer : (VillagerJob)z.GetInt(KPrefJob, 0);
        }

        public static string Story(VillagerCharacter v)
        {
            int i = v.Zdo == null ? 0 : v.Zdo.GetInt(KStory, 0);
            // Clamping keeps a bad stored index from indexing past the story list.
            return Stories[Mathf.Clamp(i, 0, Stories.Length - 1)];
        }

        // ---------------- Reputation, per player ----------------

        private static string RepKey(long pid)
        {
            // The invariant culture keeps the key's digits the same on every client's locale.
            return "vdyn_rep_" + pid.ToString(CultureInfo.InvariantCulture);
        }

        public static float Rep(VillagerCharacter v, long pid)
        {
            return v.Zdo == null ? 0f : v.Zdo.GetFloat(RepKey(pid), 0f);
        }

        public static void AddRep(VillagerCharacter v, long pid, float amount)
        {
            ZDO z = v.Zdo;
            // Player id 0 is ignored, since 0 also stands for "nobody" in the talk lock.
            if (z == null || pid == 0) return;
            v.GetComponent<ZNetView>().ClaimOwnership();
            // The result is clamped, so 95 plus 10 stores 100.
            z.Set(RepKey(pid), Mathf.Clamp(Rep(v, pid) + amount, -100f, 100f));
        }

        public static string RepLevel(float rep)
        {
            // The bands are: below −20 Hostile, below 10 Wary, below RecruitRep Neutral, below 60
            // Friendly, and Trusted from 60 up. A RecruitRep at or under 10 skips Neutral.
            if (rep < -20f) return "Hostile";
            if (rep < 10f) return "Wary";
            if (rep < RecruitConfig.RecruitRep.Value) return "Neutral";
            if (rep < 60f) return "Friendly";
            return "Trusted";
        }

        // ---------------- Who is talking to them ----------------

        public static long TalkingTo(VillagerCharacter v)
        {
            ZDO z = v.Zdo;
            if (z == null) return 0;
            long pid = z.GetLong(KTalkPid, 0);
            if (pid == 0) return 0;
            // The lock lapses 20 seconds after the last stamp, so a stamp at net time 100 frees
            // the villager at 120.
            if (GameApi.NetTime - z.GetFloat(KTalkTime, 0f) >= 20) return 0;
            return pid;
        }

        /// <summary>
        /// The lock succeeds when it is free, has lapsed or is already held by pid, and each
        /// success refreshes the stamp.
        /// </summary>
        public static bool TryLockTalk(VillagerCharacter v, long pid)
        {
            long cur = TalkingTo(v);
            if (cur != 0 && cur != pid) return false;
            v.GetComponent<ZNetView>().ClaimOwnership();
            v.Zdo.Set(KTalkPid, pid);
            v.Zdo.Set(KTalkTime, (float)GameApi.NetTime);
            return true;
        }

        public static void Unlock(VillagerCharacter v, long pid)
        {
            // Only the current holder can release the lock; the stamp is left as is, because a pid
            // of 0 already reads as free.
            if (v == null || v.Zdo == null || v.Zdo.GetLong(KTalkPid, 0) != pid) return;
            v.GetComponent<ZNetView>().ClaimOwnership();
            v.Zdo.Set(KTalkPid, 0L);
        }

        public static VillageInfo HomeVillage()
        {
            // Picks the nearest village the local player belongs to, by squared distance. It
            // measures from the origin when there is no player, and returns null when there is no
            // such village.
            long pid = VillageInfo.LocalPlayerId;
            VillageInfo best = null;
            float d = float.MaxValue;
            Vector3 p = Player.m_localPlayer == null ? Vector3.zero : Player.m_localPlayer.transform.position;
            foreach (VillageInfo v in VillageInfo.All())
            {
                if (!v.IsMember(pid)) continue;
                float dd = (v.Center - p).sqrMagnitude;
                if (dd < d) { d = dd; best = v; }
            }
            return best;
        }

        // When the village is out of sight its beds and chests are unloaded, so the counts
        // last reported for it are used instead.
        public static bool Loaded(VillageInfo v)
        {
            // Within 120 units the village's beds and chests are counted live.
            return Player.m_localPlayer != null &&
                   Vector3.Distance(Player.m_localPlayer.transform.position, v.Center) < 120f;
        }

        /// <summary>
        /// The stored text is "beds|food|villagers|mood" (VillageNet's VillageStats): index 0 feeds
        /// FreeBeds, 1 feeds FoodIn and 2 feeds VillagersIn; the mood is the taxes' and not read
        /// here. Missing or malformed text gives null, which callers read as 0.
        /// </summary>
        private static int[] Reported(VillageInfo v)
        {
            string r = ModData.Get("vstats." + v.Id, null);
            if (string.IsNullOrEmpty(r)) return null;
            string[] p = r.Split('|');
            int b, f, n;
            // At least three numeric fields are needed, and any extra field is ignored; "2|15|6|x"
            // yields {2, 15, 6}.
            if (p.Length < 3 || !int.TryParse(p[0], out b) || !int.TryParse(p[1], out f) || !int.TryParse(p[2], out n)) return null;
            return new[] { b, f, n };
        }

        public static int VillagersIn(VillageInfo v)
        {
            if (!Loaded(v))
            {
                int[] r = Reported(v);
                return r == null ? 0 : r[2];
            }
            int n = 0;
            foreach (VillagerCharacter o in VillagerCharacter.All)
            {
                if (o == null || o.IsDead() || Is(o)) continue;
                // The live count skips dead villagers and wanderers, and counts those whose Home
                // lies inside the village.
                if (v.Contains(o.Home)) n++;
            }
            return n;
        }

        public static bool NeedsBed(VillageInfo v)
        {
            // Returns true when any one of the three build conditions is off.
            return !VillagersConfig.AutoBuild.Value || !VillagersConfig.Buildings.Value || !VillageInfo.VillagersBuild(v);
        }

        public static int FreeBeds(VillageInfo v)
        {
            if (!Loaded(v))
            {
                int[] r = Reported(v);
                return r == null ? 0 : r[0];
            }
            int n = 0;
            foreach (Bed b in VillagerPlaces.BedsNear(v.Center, v.Radius))
                if (b != null && !VillagerPlaces.PlayersOwn(b)) n++;
            // Beds not owned by players, minus the villagers in the village; 5 beds and 7
            // villagers give −2, so the result can be negative.
            return n - VillagersIn(v);
        }

        public static int FoodIn(VillageInfo v)
        {
            if (!Loaded(v))
            {
                int[] r = Reported(v);
                return r == null ? 0 : r[1];
            }
            int n = 0;
            foreach (Container c in Village.Chests(v.Center, v.Radius))
                foreach (ItemDrop.ItemData it in c.GetInventory().GetAllItems())
                    if (Village.Edible(it)) n += it.m_stack;
            return n;
        }

        public static int Price(VillagerCharacter v)
        {
            // With a base cost of 50 and a combat skill of 17.4, the price is 50 + round(34.8) =
            // 85.
            return RecruitConfig.BaseCost.Value + Mathf.RoundToInt(v.CombatSkill * 2f);
        }

        public static bool Recruit(VillagerCharacter v, VillageInfo village)
        {
            // Ownership is claimed before the wanderer check, so it is taken even when Recruit
            // returns false.
            v.GetComponent<ZNetView>().ClaimOwnership();
            if (!Is(v)) return false;
            ZDO z = v.Zdo;
            z.Set(KWanderer, false);
            z.Set(KDest, Vector3.zero);
            // Flat drops the height, so home lands within 3 units horizontally of the village
            // centre, at the centre's height.
            Vector3 home = village.Center + UnityEngine.Random.insideUnitSphere.Flat() * 3f;
            z.Set(VillagerCharacter.KHome, home);
            z.Set(VillagerCharacter.KJob, z.GetInt(KPrefJob, 0));
            z.Set(VillagerCharacter.KHappy, 70f);
            // The talk lock is cleared no matter who holds it.
            z.Set(KTalkPid, 0L);
            DynastyPlugin.Log.LogInfo(string.Format("{0} was recruited to {1} as a {2}.", v.VillagerName, village.Name, (VillagerJob)z.GetInt(KPrefJob, 0)));
            return true;
        }
    }

    internal static class VecExt
    {
        /// <summary>
        /// Vector3 is a struct, so the caller's vector is unchanged; only the returned copy has y
        /// set to 0.
        /// </summary>
        public static Vector3 Flat(this Vector3 v)
        {
            v.y = 0;
            return v;
        }
    }
}
