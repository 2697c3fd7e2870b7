/*
 * Holds one village's record and turns it to and from a ten-field
 * "v1|name|leader|leaderName|x|y|z|radius|perms|members" string stored under "village." plus the
 * id, so the id lives only in the key. Permission checks combine leadership with member bits.
 * Every static lookup goes through All, which parses each prefixed ModData key into a shared list
 * rebuilt at most every half second. Invalidate forces the next All to rebuild, which is how a
 * writer such as a move makes its new record visible at once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using ValheimDynasty.Core;

namespace ValheimDynasty.Villages
{
    // A founded settlement: one leader's declaration. Stored in the world ModData as a single
    // "|"-separated string. Serialize/Parse are pure (no Unity objects); a record of another
    // format is not read at all.
    internal sealed class VillageInfo
    {
        public const string KeyPrefix = "village.";

        public string Id;
        public string Name;
        public long Leader;              // player id of the founder
        public string LeaderName;        // name as of founding (display only; the id is the identity)
        public Vector3 Center;
        public float Radius;
        public VillagePerm MemberPerms = VillagePerm.Default;
        public readonly Dictionary<long, string> Members = new Dictionary<long, string>(); // playerId -> name

        public string Key { get { return KeyPrefix + Id; } }

        /// <summary>
        /// True unless a "vnobuild." key for the village holds a non-empty value; a null village
        /// and any id starting with "camp:" always count as building.
        /// </summary>
        public static bool VillagersBuild(VillageInfo v)
        {
            return v == null || v.Id.StartsWith("camp:") || string.IsNullOrEmpty(ModData.Get("vnobuild." + v.Id, null));
        }

        public bool BuildsOn { get { return VillagersBuild(this); } }

        public bool IsMember(long playerId) { return playerId != 0L && Members.ContainsKey(playerId); }
        public bool IsLeader(long playerId) { return playerId != 0L && playerId == Leader; }

        /// <summary>
        /// The leader passes any check; a member needs every bit of perm set in MemberPerms, so a
        /// two-bit perm with only one bit granted fails, and a perm of zero passes for any member.
        /// </summary>
        public bool Can(long playerId, VillagePerm perm)
        {
            return IsLeader(playerId) || (IsMember(playerId) && (MemberPerms & perm) == perm);
        }

        /// <summary>
        /// Flat circle test: height is ignored, and a point exactly at Radius counts as inside.
        /// </summary>
        public bool Contains(Vector3 p)
        {
            Vector3 d = p - Center; d.y = 0f;
            return d.sqrMagnitude <= Radius * Radius;
        }

        // ----- serialization --------------------------------------------------------------

        private static string Clean(string s)
        {
            // Separators of the record format become spaces so a name cannot split a field or a
            // member entry; the result is trimmed and cut to 40 characters, and null gives an
            // empty string.
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            foreach (char c in s) sb.Append(c == '|' || c == ',' || c == ':' || char.IsControl(c) ? ' ' : c);
            string r = sb.ToString().Trim();
            return r.Length <= 40 ? r : r.Substring(0, 40);
        }

        /// <summary>
        /// The centre keeps two decimals and the radius one, so a read-back record can differ
        /// slightly: x 12.3456 is stored as 12.35. With no members the last field is empty.
        /// </summary>
        public string Serialize()
        {
            var inv = CultureInfo.InvariantCulture;
            var parts = new List<string>();
            foreach (var kv in Members) parts.Add(kv.Key.ToString(inv) + ":" + Clean(kv.Value));
            return string.Join("|", new[]
            {
                "v1", Clean(Name), Leader.ToString(inv), Clean(LeaderName),
                Center.x.ToString("0.##", inv), Center.y.ToString("0.##", inv), Center.z.ToString("0.##", inv),
                Radius.ToString("0.#", inv), ((int)MemberPerms).ToString(inv),
                string.Join(",", parts.ToArray()),
            });
        }

        public static VillageInfo Parse(string id, string s)
        {
            // A record is rejected only on null or empty input, fewer than ten fields, a first
            // field other than "v1", or an unreadable leader id; fields past the tenth are
            // ignored.
            if (string.IsNullOrEmpty(s)) return null;
            string[] f = s.Split('|');
            if (f.Length < 10 || f[0] != "v1") return null;
            var inv = CultureInfo.InvariantCulture;
            var v = new VillageInfo { Id = id, Name = f[1], LeaderName = f[3] };
            if (!long.TryParse(f[2], NumberStyles.Integer, inv, out v.Leader)) return null;
            float x, y, z, r;
            // Unreadable coordinates or perms become 0 because TryParse zeroes its out value; the
            // radius then falls back to 40 when not positive.
            float.TryParse(f[4], NumberStyles.Float, inv, out x);
            float.TryParse(f[5], NumberStyles.Float, inv, out y);
            float.TryParse(f[6], NumberStyles.Float, inv, out z);
            float.TryParse(f[7], NumberStyles.Float, inv, out r);
            int perms;
            int.TryParse(f[8], NumberStyles.Integer, inv, out perms);
            v.Center = new Vector3(x, y, z);
            v.Radius = r > 0f ? r : 40f;
            v.MemberPerms = (VillagePerm)perms;
            // An empty member field splits into one empty entry, which the length check skips; a
            // repeated id keeps its last name.
            foreach (string part in f[9].Split(','))
            {
                string[] kv = part.Split(':');
                long pid;
                if (kv.Length >= 2 && long.TryParse(kv[0], NumberStyles.Integer, inv, out pid)) v.Members[pid] = kv[1];
            }
            return v;
        }

        // ----- local lookup ---------------------------------------------------------------
        // Only ever reads this peer's ModData copy.

        private static readonly List<VillageInfo> Cache = new List<VillageInfo>();
        private static float _cacheTime = -1f;

        public static List<VillageInfo> All()
        {
            // The returned list is the shared cache itself and is cleared on the next refresh, so
            // callers must not keep or change it.
            if (Time.time - _cacheTime < 0.5f && _cacheTime >= 0f) return Cache;
            _cacheTime = Time.time;
            Cache.Clear();
            foreach (string k in ModData.Keys())
            {
                if (!k.StartsWith(KeyPrefix)) continue;
                VillageInfo v = Parse(k.Substring(KeyPrefix.Length), ModData.Get(k, null));
                if (v != null) Cache.Add(v);
            }
            return Cache;
        }

        public static void Invalidate() { _cacheTime = -1f; }

        public static VillageInfo At(Vector3 p)
        {
            VillageInfo best = null;
            float bestSq = float.MaxValue;
            foreach (VillageInfo v in All())
            {
                if (!v.Contains(p)) continue;
                Vector3 f = v.Center - p; f.y = 0f;
                float d = f.sqrMagnitude;
                // Where villages overlap, the one whose centre is nearest on the ground wins, flat
                // as Contains is. On a tie, the first stays.
                if (d >= bestSq) continue;
                bestSq = d; best = v;
            }
            return best;
        }

        public static VillageInfo ById(string id)
        {
            foreach (VillageInfo v in All()) if (v.Id == id) return v;
            return null;
        }

        /// <summary>
        /// With several villages led by the same id, the first one All yields is returned.
        /// </summary>
        public static VillageInfo LedBy(long playerId)
        {
            foreach (VillageInfo v in All()) if (v.Leader == playerId) return v;
            return null;
        }

        /// <summary>
        /// Without a local player the id is 0, which IsMember and IsLeader both reject, so Can is
        /// then false.
        /// </summary>
        public static long LocalPlayerId { get { return Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L; } }
        public static string LocalPlayerName { get { return Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : ""; } }
    }
}
