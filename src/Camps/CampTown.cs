using System;
using System.Collections.Generic;
using UnityEngine;
using ValheimDynasty.Core;
using ValheimDynasty.Villages;
using ValheimDynasty.Villagers;

namespace ValheimDynasty.Camps
{
    /// <summary>
    /// A camp seen through the village machinery. Each camp gets a VillageInfo keyed "camp:" + its
    /// id, with a fixed radius, so code that asks "is there a village here" works for camps too.
    /// </summary>
    internal static class CampTown
    {
        /// <summary>The prefix of a camp's VillageInfo id.</summary>
        public const string Prefix = "camp:";

        /// <summary>A camp's footprint.</summary>
        public const float Radius = 28f;

        /// <summary>BuiltStage's answer when nobody has looked at the camp yet.</summary>
        public const int NeverSeen = -2;

        /// <summary>
        /// One instance per camp id for the whole session, so callers can hold on to it.
        /// </summary>
        static readonly Dictionary<string, VillageInfo> Towns = new Dictionary<string, VillageInfo>();

        /// <summary>Whether this VillageInfo stands for a camp.</summary>
        public static bool IsCamp(VillageInfo v) => v != null && v.Id != null && v.Id.StartsWith(Prefix);

        /// <summary>The camp's VillageInfo, created the first time anything asks and handed back as the same instance after that.</summary>
        public static VillageInfo Of(CampInfo c)
        {
            if (!Towns.TryGetValue(c.Id, out VillageInfo v))
            {
                v = new VillageInfo { Id = Prefix + c.Id, Name = c.Name, Radius = Radius };
                Towns[c.Id] = v;
            }
            v.Center = c.Center; v.Name = c.Name;   // the record can have moved/renamed since this instance was made
            return v;
        }

        /// <summary>The camp at p, or null. A hostile or ruined camp is not a town.</summary>
        public static VillageInfo At(Vector3 p)
        {
            foreach (CampInfo c in CampInfo.All())
            {
                if (c.Hostile || CampWar.Ruined(c)) continue;
                // Measures horizontal distance only. The first camp within Radius, in CampInfo.All
                // order, wins.
                Vector3 d = c.Center - p; d.y = 0f;
                if (d.magnitude < Radius) return Of(c);
            }
            return null;
        }

        // Key holding how many huts this camp has been built up to.
        public static string BuiltKey(string campId) => "vbuilt." + campId;
        /// <summary>How many real huts this camp has been built up to, or NeverSeen if nobody has looked yet.</summary>
        public static int BuiltStage(CampInfo c)
        {
            string t = ModData.Get(BuiltKey(c.Id), null);
            // A missing value and a non-numeric one both read as NeverSeen.
            return int.TryParse(t, out int n) ? n : NeverSeen;
        }

        /// <summary>The camp behind a VillageInfo, or null for an ordinary village.</summary>
        public static CampInfo Camp(VillageInfo v)
        {
            if (!IsCamp(v)) return null;
            // Strips the prefix to get the camp id back.
            return CampInfo.ById(v.Id.Substring(Prefix.Length));
        }

        static readonly Dictionary<string, float> Heights = new Dictionary<string, float>();

        /// <summary>The median ground height at the centre and on a small ring around it, cached per village.</summary>
        public static float Height(VillageInfo v)
        {
            // Keyed by id alone, so once cached, a later change of Center keeps the first height.
            if (Heights.TryGetValue(v.Id, out float h)) return h;
            List<float> hs = new List<float>();
            for (int i = 0; i < 9; i++)
            {
                // Sample 0 is the centre. Samples 1 to 8 sit 5 units out at 45° steps.
                Vector3 p = v.Center + (i == 0 ? Vector3.zero : Quaternion.Euler(0f, i * 45f, 0f) * Vector3.forward * 5f);
                hs.Add(ZoneSystem.instance.GetGroundHeight(p));
            }
            // The median of nine is index 4, so up to four outlying samples, such as a rock or a
            // pit, don't move it.
            hs.Sort(); h = hs[hs.Count / 2];
            Heights[v.Id] = h;
            return h;
        }

        /// <summary>How many beds this camp has: its people (at least 3), capped by the stage's limit, never fewer than two. Two for anything that isn't a camp.</summary>
        public static int Beds(VillageInfo v)
        {
            CampInfo c = Camp(v);
            // With a stage limit of 6: 1 person gives 3 beds, and 8 people give 6.
            return c != null ? Mathf.Max(2, Mathf.Min(CampInfo.Limit(c.Stage), Mathf.Max(c.People, 3))) : 2;
        }
    }
}
