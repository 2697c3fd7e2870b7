/*
 * Tracks which recipes and pieces each village knows, and how many villagers world progress
 * allows. Every 15 seconds each client reads the local player's known names, compares them with
 * each of its villages' stored lists, and sends only the new ones in batches. The server merges
 * them into one sorted, newline-separated ModData entry per village. Known parses that entry and
 * caches the set per village, and Knows treats a missing entry as knowing everything. The villager
 * cap comes from the defeated-boss global keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ValheimDynasty.Core;
using ValheimDynasty.Net;
using HarmonyLib;
using UnityEngine;

namespace ValheimDynasty.Villages
{
    /// <summary>What a village has learned. The local player periodically reports what they've
    ///  unlocked to any village they belong to; the village accumulates it, and its folk craft and
    ///  build against that list. Found a new village and it starts at zero again, like a fresh character.
    ///  Compared by membership rather than set equality so only *new* knowledge is ever sent.</summary>
    internal static class VillageProgress
    {
        /// <summary>
        /// Reflection handle on the player's known-recipes field; Tick skips reporting when it was
        /// not found.
        /// </summary>
        private static readonly FieldInfo KnownField =
            AccessTools.Field(typeof(Player), "m_knownRecipes");
        /// <summary>
        /// Time.time before which Tick does nothing.
        /// </summary>
        private static float _nextReport;

        /// <summary>Every name a village has learned, recipes and pieces together. Queried often, so
        ///  the parsed set is cached against the stored blob (which only changes when something new
        ///  is reported).</summary>
        private static readonly Dictionary<string, KeyValuePair<string, HashSet<string>>> Cache =
            new Dictionary<string, KeyValuePair<string, HashSet<string>>>();

        public static string KnowKey(string villageId) { return "vknow." + villageId; }

        public static HashSet<string> Known(string villageId)
        {
            string raw = ModData.Get(KnowKey(villageId));
            // Returns null, not an empty set, when nothing is stored; Knows relies on that to open
            // everything.
            if (string.IsNullOrEmpty(raw)) return null;
            KeyValuePair<string, HashSet<string>> c;
            // The cached set is reused only when ModData returns the very same string instance;
            // equal text in a new string is parsed again.
            if (Cache.TryGetValue(villageId, out c) && ReferenceEquals(c.Key, raw)) return c.Value;
            var set = new HashSet<string>(raw.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
            Cache[villageId] = new KeyValuePair<string, HashSet<string>>(raw, set);
            return set;
        }

        /// <summary>True if the village knows this recipe/piece. Everything is "known" when the feature
        ///  is off, or before the village has ever learned anything.</summary>
        public static bool Knows(VillageInfo village, string name)
        {
            if (village == null || string.IsNullOrEmpty(name)) return true;
            if (!VillagesConfig.FollowProgression.Value) return true;
            var set = Known(village.Id);
            return set == null || set.Contains(name); // nothing learned yet: everything is open
        }

        /// <summary>Top up the village with the local player's own knowledge. Cheap (one small RPC)
        ///  and only ever *adds*, so it's safe on a timer rather than on every craft.</summary>
        public static void Tick()
        {
            var local = Player.m_localPlayer;
            // Runs at most every 15 seconds, and only with a local player and loaded ModData.
            if (local == null || !ModData.IsLoaded || Time.time < _nextReport) return;
            _nextReport = Time.time + 15f;

            var set = KnownField != null ? KnownField.GetValue(local) as HashSet<string> : null;
            if (set == null || set.Count == 0) return;
            var me = local.GetPlayerID();

            foreach (var v in new List<VillageInfo>(VillageInfo.All()))
            {
                if (!v.IsMember(me)) continue;
                // The squared distance is compared with 120², so VillageNeeds.Learn runs, wrapped
                // by Safe.Run, only within 120 m of a village the player belongs to.
                if ((v.Center - local.transform.position).sqrMagnitude < 120f * 120f)
                    Safe.Run("VillageNeeds.Learn", () => VillageNeeds.Learn(v));
                // Anything in `set` the village doesn't already have?
                var store = Known(v.Id);
                var fresh = new List<string>();
                foreach (var name in set)
                    if (store == null || !store.Contains(name)) fresh.Add(name);
                if (fresh.Count == 0) continue;

                // Keep each message small.
                var batch = new List<string>();
                int size = 0;
                foreach (var name in fresh)
                {
                    // Each name costs its length plus one newline, and a batch is sent before it
                    // would pass 6000 characters. With 40-character names, 146 fit (5986), and the
                    // 147th starts a new batch.
                    if (size + name.Length > 6000) { Send(v.Id, batch); batch = new List<string>(); size = 0; }
                    batch.Add(name);
                    size += name.Length + 1;
                }
                if (batch.Count > 0) Send(v.Id, batch);
            }
        }

        public static void Teach(VillageInfo v, List<string> names)
        {
            // On the server the names are merged directly instead of going out over the RPC.
            if (ZNet.instance != null && ZNet.instance.IsServer()) { ServerMerge(v, string.Join("\n", names.ToArray())); return; }
            Send(v.Id, names);
        }

        private static void Send(string villageId, List<string> names)
        {
            var pkg = NetSync.BeginVillage(VillageNet.Action.VillageKnow, villageId);
            pkg.Write(string.Join("\n", names.ToArray()));
            NetSync.SendVillage(pkg);
        }

        /// <summary>Server merge: add the new names, and rebroadcast (ModData does, when it changes).</summary>
        public static void ServerMerge(VillageInfo v, string names)
        {
            var set = Known(v.Id);
            // Works on a copy so the cached set from Known stays unchanged until the new entry is
            // written.
            set = set != null ? new HashSet<string>(set) : new HashSet<string>();
            int before = set.Count;
            foreach (var n in names.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                if (n.Length < 80) set.Add(n); // anything longer isn't a recipe or piece name
            // No new names means no write and no rebroadcast.
            if (set.Count == before) return;

            var sorted = new string[set.Count];
            set.CopyTo(sorted);
            // The ordinal sort makes the same set always serialize to the same text.
            Array.Sort(sorted, StringComparer.Ordinal);
            ModData.ServerApply(KnowKey(v.Id), string.Join("\n", sorted));
            DynastyPlugin.Log.LogInfo($"{v.Name} learned {set.Count - before} new thing(s) from its members ({set.Count} known).");
        }

        // ---- global keys: how big the settlement may grow -----------------------------------

        /// <summary>The boss defeats that drive progression, in order, mapped to the global key the
        ///  game itself sets when a boss falls.</summary>
        public static readonly string[] BossKeys =
        {
            "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon",
            "defeated_goblinking", "defeated_queen", "defeated_fader"
        };
        /// <summary>
        /// Parallel to BossKeys: the same index names the same boss.
        /// </summary>
        public static readonly string[] BossNames =
            { "Eikthyr", "The Elder", "Bonemass", "Moder", "Yagluth", "The Queen", "Fader" };

        public static bool Has(string key)
        {
            // False while the zone system is not running.
            return ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(key);
        }

        public static int BossesDown()
        {
            int n = 0;
            foreach (var k in BossKeys) if (Has(k)) n++;
            return n;
        }

        /// <summary>How many villagers a village is allowed, however many it could currently house.</summary>
        public static int MaxVillagers()
        {
            // With 4 base and 3 per boss, two bosses down gives 10; 999 when progression is off.
            return VillagesConfig.FollowProgression.Value
                ? VillagesConfig.BaseVillagers.Value + VillagesConfig.VillagersPerBoss.Value * BossesDown()
                : 999;
        }

        /// <summary>The next boss to beat, for the "your village will grow when..." line.</summary>
        public static string NextBoss()
        {
            // Returns the first boss in BossKeys order whose key is unset, even if later ones are
            // set; null once all are down.
            for (int i = 0; i < BossKeys.Length; i++)
                if (!Has(BossKeys[i])) return BossNames[i];
            return null;
        }
    }
}
