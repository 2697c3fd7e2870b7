/*
 * Holds one camp's state and converts it to and from a pipe-separated v1 record. All scans every
 * ModData key with the camp prefix, parses each record and caches the list for one second of game
 * time. ById and Nearest search that cache, and Invalidate forces the next call to rescan.
 * Per-player standing is stored under separate camprep keys and read through Rep.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using ValheimDynasty.Core;
using ValheimDynasty.Villages;

namespace ValheimDynasty.Camps
{
    // A camp is a cluster of people with its own will: it gathers, dwindles, grows, and
    // can turn hostile. All of its state lives in ModData under camp.<id>.
    internal sealed class CampInfo
    {
        public const string KeyPrefix = "camp.";

        public string Id;
        public string Name;
        public Vector3 Center;
        public int Stage;       // 0-3, shown as campsite/camp/settlement/hamlet
        public int People;      // live population
        public float Food;
        public float Wood;
        public float Stone;
        public float Growth;    // stage progress, 0-1
        public bool Hostile;    // a bandit camp
        public long LastDay;

        public static readonly string[] StageNames = { "Campsite", "Camp", "Settlement", "Hamlet" };
        public static readonly int[] Capacity = { 4, 6, 9, 12 };
        public static readonly int[] MinPeople = { 1, 2, 3, 5 };
        /// <summary>
        /// The stage is clamped to 0-3 before indexing, then capped by the village maximum. Stage 5
        /// uses Capacity[3] = 12, and if MaxVillagers returns 10 the limit is 10.
        /// </summary>
        public static int Limit(int stage) { return Mathf.Min(Capacity[Mathf.Clamp(stage, 0, 3)], VillageProgress.MaxVillagers()); }

        public string Key { get { return KeyPrefix + Id; } }

        // Raided down to nobody, but not yet settled again.
        public bool Fallen { get { return People <= 0 && !string.IsNullOrEmpty(ModData.Get(CampWar.RuinKey(Id), null)); } }
        /// <summary>
        /// Fallen takes precedence over Hostile, and Hostile over the stage name.
        /// </summary>
        public string StageName { get { return Fallen ? "Ruins" : (Hostile ? "Bandit camp" : StageNames[Mathf.Clamp(Stage, 0, 3)]); } }
        public string Title { get { return Fallen ? Name + " (ruins)" : (Hostile ? Name + " (bandits)" : Name + " (" + StageName + ")"); } }

        /// <summary>
        /// Fields are written in a fixed order that Parse reads back by position. Invariant culture
        /// keeps the decimal point as '.'. Coordinates and resources keep one decimal and Growth
        /// keeps two, so Food 12.345 is stored as 12.3.
        /// </summary>
        public string Serialize()
        {
            var inv = CultureInfo.InvariantCulture;
            return string.Join("|",
                "v1", Name,
                Center.x.ToString("0.#", inv), Center.y.ToString("0.#", inv), Center.z.ToString("0.#", inv),
                Stage.ToString(inv), People.ToString(inv), Food.ToString("0.#", inv), Wood.ToString("0.#", inv),
                Stone.ToString("0.#", inv), Growth.ToString("0.##", inv), Hostile ? "1" : "0", LastDay.ToString(inv));
        }

        public static CampInfo Parse(string id, string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            var p = s.Split('|');
            // A record with fewer than 13 fields or a different version tag is rejected as null.
            // Extra fields are ignored.
            if (p.Length < 13 || p[0] != "v1") return null;
            var inv = CultureInfo.InvariantCulture;
            var c = new CampInfo { Id = id, Name = p[1] };
            c.Center = new Vector3(F(p[2]), F(p[3]), F(p[4]));
            // A field that fails to parse leaves its value at zero instead of rejecting the
            // record.
            int.TryParse(p[5], NumberStyles.Integer, inv, out c.Stage);
            int.TryParse(p[6], NumberStyles.Integer, inv, out c.People);
            c.Food = F(p[7]); c.Wood = F(p[8]); c.Stone = F(p[9]); c.Growth = F(p[10]);
            // Only the exact text "1" marks a camp hostile.
            c.Hostile = p[11] == "1";
            long.TryParse(p[12], NumberStyles.Integer, inv, out c.LastDay);
            return c;
        }

        private static float F(string s) { float v; float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v); return v; }

        private static float _cacheTime = -1f;
        private static readonly List<CampInfo> Cache = new List<CampInfo>();

        public static List<CampInfo> All()
        {
            // Every caller gets the same list instance, which is cleared and refilled on the next
            // rebuild. A change to ModData shows up here only after a second has passed or after
            // Invalidate.
            if (_cacheTime >= 0f && Time.time - _cacheTime < 1f) return Cache;
            _cacheTime = Time.time;
            Cache.Clear();
            foreach (var k in ModData.Keys())
            {
                // The prefix includes the dot, so standing keys such as camprep.x.1 never match.
                if (!k.StartsWith(KeyPrefix)) continue;
                var c = Parse(k.Substring(KeyPrefix.Length), ModData.Get(k, null));
                if (c != null) Cache.Add(c);
            }
            return Cache;
        }

        public static void Invalidate() { _cacheTime = -1f; }

        public static CampInfo ById(string id)
        {
            foreach (var c in All()) if (c.Id == id) return c;
            return null;
        }

        public static CampInfo Nearest(Vector3 p, float within)
        {
            CampInfo best = null;
            float bd = within * within;
            foreach (var c in All())
            {
                var d = c.Center - p; d.y = 0;
                // Distance is measured horizontally and compared squared. A camp at exactly
                // `within` meters is excluded, and the first of several equal candidates wins.
                if (d.sqrMagnitude < bd) { bd = d.sqrMagnitude; best = c; }
            }
            return best;
        }

        // Standing with a camp, per player.
        public static string RepKey(string campId, long pid)
        {
            return "camprep." + campId + "." + pid.ToString(CultureInfo.InvariantCulture);
        }

        public static float Rep(string campId, long pid)
        {
            float f;
            // A missing key falls back to "0", and unparseable text also yields 0.
            if (!float.TryParse(ModData.Get(RepKey(campId, pid), "0"), NumberStyles.Float, CultureInfo.InvariantCulture, out f)) return 0f;
            return f;
        }
    }
}
