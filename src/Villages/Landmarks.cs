/*
 * Checks whether a point is near or on top of one of the world's generated locations, and gives it
 * a readable name. Near and OnTop share the same steps: they get the zone system's location
 * instances by reflection, read each instance's position and prefab name through Traverse, and
 * compare the horizontal distance with a radius. Pretty turns the matching prefab name into the
 * label returned through the out parameter. The only shared state is the two reflection handles,
 * resolved once.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimDynasty.Villages
{
    /// <summary>Static landmarks of the world: sacrificial stones, boss altars, trader, dungeons,
    /// runestones.</summary>
    internal static class Landmarks
    {
        /// <summary>
        /// Null if ZoneSystem has no such method; then only the dictionary field below is tried.
        /// </summary>
        private static readonly MethodInfo ListMethod = AccessTools.Method(typeof(ZoneSystem),
            "GetLocationList");
        private static readonly FieldInfo ListField = AccessTools.Field(typeof(ZoneSystem),
            "m_locationInstances");

        /// <summary>Is there a static landmark within <paramref name="clearance"/> metres of p?
        /// <paramref name="startTempleClearance"/> is the same thing for the sacrificial stones
        /// specifically: how close a town or camp is allowed to be to them.</summary>
        public static bool Near(Vector3 p, float clearance, out string name,
            float startTempleClearance = 0f)
        {
            name = null;
            ZoneSystem zs = ZoneSystem.instance;
            if (zs == null) return false;
            IEnumerable all = null;
            try
            {
                // An exception from the call is swallowed, leaving all null so the field fallback
                // runs.
                all = ListMethod != null ? ListMethod.Invoke(zs, null) as IEnumerable : null;
            }
            catch
            {
            }
            if (all == null && ListField != null)
            {
                IDictionary d = ListField.GetValue(zs) as IDictionary;
                // The dictionary's values are the location instances themselves.
                if (d != null) all = d.Values;
            }
            // With neither source available, the answer is simply no landmark.
            if (all == null) return false;

            foreach (object loc in all)
            {
                if (loc == null) continue;
                Traverse t = Traverse.Create(loc);
                Vector3 pos = t.Field("m_position").GetValue<Vector3>();
                object data = t.Field("m_location").GetValue();
                if (data == null) continue;
                Traverse dt = Traverse.Create(data);
                string prefab = dt.Field("m_prefabName").GetValue<string>() ?? "";
                // The exterior radius is capped at 32 m, so a very large location cannot block a
                // wide area.
                float radius = Mathf.Min(dt.Field("m_exteriorRadius").GetValue<float>(), 32f);
                // Clearance 20 and radius 40 give 20 + 32 = 52 m.
                float c = clearance + radius;
                // This can only widen the allowance. Clearance 20, radius 20 and
                // startTempleClearance 100 give 100 m, but a startTempleClearance of 30 leaves 40
                // m.
                if (prefab == "StartTemple") c = Mathf.Max(c, startTempleClearance);

                // Height is ignored, so a point above or below still counts.
                Vector3 d2 = pos - p; d2.y = 0;
                // Squared distances avoid a square root. The first match in enumeration order
                // wins, so overlapping landmarks report whichever comes first.
                if (d2.sqrMagnitude < c * c)
                {
                    name = Pretty(prefab);
                    return true;
                }
            }
            return false;
        }

        /// <summary>Is this position actually ON a landmark (its own marker circle), as opposed to
        /// merely near one?</summary>
        public static bool OnTop(Vector3 p, out string name)
        {
            name = null;
            ZoneSystem zs = ZoneSystem.instance;
            if (zs == null) return false;
            IEnumerable all = null;
            try
            {
                all = ListMethod != null ? ListMethod.Invoke(zs, null) as IEnumerable : null;
            }
            catch
            {
            }
            if (all == null && ListField != null)
            {
                IDictionary d = ListField.GetValue(zs) as IDictionary;
                if (d != null) all = d.Values;
            }
            if (all == null) return false;

            foreach (object loc in all)
            {
                if (loc == null) continue;
                Traverse t = Traverse.Create(loc);
                Vector3 pos = t.Field("m_position").GetValue<Vector3>();
                object data = t.Field("m_location").GetValue();
                if (data == null) continue;
                Traverse dt = Traverse.Create(data);
                string prefab = dt.Field("m_prefabName").GetValue<string>() ?? "";
                // The stones get a fixed 30 m marker; anything else is capped at 12 m.
                float radius = prefab == "StartTemple" ? 30f
                    : Mathf.Min(dt.Field("m_exteriorRadius").GetValue<float>(), 12f);
                Vector3 d2 = pos - p; d2.y = 0;
                if (d2.sqrMagnitude < radius * radius)
                {
                    // The distance is rounded to whole metres: 7.6 m shows as "(8 m away)".
                    name = Pretty(prefab) + string.Format(" ({0:0} m away)", d2.magnitude);
                    return true;
                }
            }
            return false;
        }

        public static string Pretty(string prefab)
        {
            // The checks run in order, and the first one that matches decides the label.
            if (prefab == "StartTemple") return "the sacrificial stones";
            if (prefab.StartsWith("Runestone")) return "a runestone";
            if (prefab.StartsWith("Vendor") || prefab.Contains("Haldor")) return "the trader";
            if (prefab.Contains("Eikthyrnir") || prefab.Contains("GDKing") || prefab.Contains("Bonemass")
                || prefab.Contains("Dragonqueen") || prefab.Contains("GoblinKing"))
                return "a boss altar";
            if (prefab.Contains("Crypt") || prefab.Contains("Cave") || prefab.Contains("Burial"))
                return "a dungeon";
            // Trailing digits are stripped, so "Foo12" becomes "a landmark (Foo)". Both callers
            // turn a missing name into an empty string, which gives "a landmark ()".
            return "a landmark (" + prefab.TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9') + ")";
        }
    }
}
