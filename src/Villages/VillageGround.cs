using System;
using System.Collections.Generic;
using System.Globalization;
using static ValheimDynasty.Villages.Blueprints;
using UnityEngine;
using ValheimDynasty.Core;
using ValheimDynasty.Net;
using ValheimDynasty.Villagers;

namespace ValheimDynasty.Villages
{
    // A village builds on level ground. The level is decided once (the middle ground height
    // round the centre; again after a move) and kept in a key per village.
    internal static class VillageGround
    {
        /// <summary>
        /// One key per village, so each village keeps its own level.
        /// </summary>
        public static string Key(string villageId) => "vlevel." + villageId;

        /// <summary>
        /// False when no level has been stored yet or the stored text does not parse; h is then 0
        /// and means nothing.
        /// </summary>
        public static bool Target(VillageInfo v, out float h)
        {
            h = 0f;
            string s = ModData.Get(Key(v.Id), null);
            return !string.IsNullOrEmpty(s) && float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out h);
        }

        /// <summary>
        /// Nine samples: the centre and eight points 5 m out, 45° apart. After sorting, index 4 is
        /// the median, so one pit or mound cannot set the level. The value is sent to the network
        /// and returned.
        /// </summary>
        public static float Decide(VillageInfo v)
        {
            var heights = new List<float>();
            for (int i = 0; i < 9; i++)
            {
                Vector3 p = v.Center + (i == 0 ? Vector3.zero : Quaternion.Euler(0f, i * 45f, 0f) * Vector3.forward * 5f);
                heights.Add(ZoneSystem.instance.GetGroundHeight(p));
            }
            heights.Sort();
            float h = heights[heights.Count / 2];
            var w = NetSync.BeginVillage(VillageNet.Action.VillageLevel, v.Id);
            w.Write(h);
            NetSync.SendVillage(w);
            return h;
        }

        // ----- the cells --------------------------------------------------------------------

        public const float Cell = 4f;
        public const float Core = 20f;
        public const float MaxDiff = 2f;
        public const float Tolerance = 0.25f;
        public const float Plaza = 6f;

        private static readonly Dictionary<string, List<Vector3>> CellCache = new Dictionary<string, List<Vector3>>();

        // The grid is 4 m cells inside the radius, sorted by distance to the centre, so the
        // village fills from the inside.
        public static List<Vector3> Cells(VillageInfo v)
        {
            // The centre is rounded to whole metres in the key, so a move or resize that changes
            // it builds a fresh grid. Old entries stay in the cache.
            string key = v.Id + "|" + v.Center.x.ToString("0", CultureInfo.InvariantCulture) + "|" + v.Center.z.ToString("0", CultureInfo.InvariantCulture) + "|" + v.Radius;
            List<Vector3> list;
            if (CellCache.TryGetValue(key, out list)) return list;
            list = new List<Vector3>();
            // Half-width in cells, e.g. radius 40 gives n = 10, a 21 × 21 square of candidates.
            int n = Mathf.CeilToInt(v.Radius / Cell);
            for (int x = -n; x <= n; x++)
            {
                for (int z = -n; z <= n; z++)
                {
                    var d = new Vector3(x * Cell, 0f, z * Cell);
                    // A cell is kept only if it lies wholly inside the radius: its centre must be
                    // at least 2 m in from the edge.
                    if (d.magnitude + Cell / 2f > v.Radius) continue;
                    list.Add(v.Center + d);
                }
            }
            Vector3 c = v.Center;
            // Nearest first. Find relies on this order to stop early for core-only searches.
            list.Sort((a, b) => (a - c).sqrMagnitude.CompareTo((b - c).sqrMagnitude));
            CellCache[key] = list;
            return list;
        }

        private static readonly Dictionary<string, List<Site>> Pads = new Dictionary<string, List<Site>>();

        // Every plan this village builds becomes a pad: its footprint plus a step of yard
        // round it. Cached in memory only.
        public static void SetPads(VillageInfo v, List<Site> sites) { Pads[v.Id] = sites; }

        public static bool IsPad(VillageInfo v, Vector3 cell)
        {
            // The plaza within 6 m of the centre is always a pad, even with no sites set.
            if (Flat(cell - v.Center) <= Plaza) return true;
            List<Site> list;
            if (!Pads.TryGetValue(v.Id, out list)) return false;
            // Sites with no parts are ignored. Cells within 1.5 m of a footprint count.
            foreach (Site s in list) if (s.Plan.Parts.Count > 0 && s.Contains(cell, 1.5f)) return true;
            return false;
        }

        // A cell on the footprint of a started site is levelled to that site's base; a cell
        // over none keeps the plain village level.
        public static float TargetAt(VillageInfo v, Vector3 cell, float h)
        {
            List<Site> list;
            if (!Pads.TryGetValue(v.Id, out list)) return h;
            // Only started sites set a height. Where footprints overlap, the first matching site
            // in the list wins.
            foreach (Site s in list) if (s.Started && s.Plan.Parts.Count > 0 && s.Contains(cell, 1.5f)) return s.Base;
            return h;
        }

        // Cap how often any place may be levelled, or two teams chase the same ground forever.
        private static readonly Dictionary<long, int> Tries = new Dictionary<long, int>();

        /// <summary>
        /// Rounded x in the high 32 bits and rounded z in the low 32, so cells a whole metre apart
        /// never share a key.
        /// </summary>
        private static long CellKey(Vector3 c) => ((long)Mathf.RoundToInt(c.x) << 32) ^ (uint)Mathf.RoundToInt(c.z);

        public enum CellState { Level, Todo, Skip }

        // A cell is judged on five samples over its pad: within Tolerance of the target it is
        // level; on the shore, further than MaxDiff off, built on, under trees, rocks or stumps,
        // or levelled once already it is skipped; otherwise it is still to do.
        public static CellState Check(Vector3 cell, float h)
        {
            float water = ZoneSystem.instance.m_waterLevel;
            float mn = float.MaxValue, mx = float.MinValue;
            for (int i = 0; i < 5; i++)
            {
                // The centre plus the four corners at ±1.6 m, inside the 4 m cell.
                Vector3 p = cell + (i == 0 ? Vector3.zero : new Vector3((i & 1) == 0 ? -1.6f : 1.6f, 0f, i < 3 ? -1.6f : 1.6f));
                float g = ZoneSystem.instance.GetGroundHeight(p);
                mn = Mathf.Min(mn, g);
                mx = Mathf.Max(mx, g);
            }
            // Judged on the lowest sample, which must stand at least 0.5 m above water.
            if (mn < water + 0.5f) return CellState.Skip;    // shore
            // This test comes before the piece and tree tests, so a cell already level counts as
            // level even once built on.
            if (Mathf.Abs(mn - h) < Tolerance && Mathf.Abs(mx - h) < Tolerance) return CellState.Level;
            // Ground more than 2 m off the target is left alone rather than cut or filled.
            if (Mathf.Abs(mn - h) > MaxDiff || Mathf.Abs(mx - h) > MaxDiff) return CellState.Skip;
            // Shared buffer, cleared before each query.
            PieceHits.Clear();
            Piece.GetAllPiecesInRadius(cell, 3.2f, PieceHits);
            if (PieceHits.Count > 0) return CellState.Skip;          // already built on
            var trees = WorldScan.All<TreeBase>(10f);
            foreach (var t in trees) if (t != null && Flat(t.transform.position - cell) < 3f) return CellState.Skip;
            var rocks = WorldScan.All<MineRock>(10f);
            foreach (var r in rocks) if (r != null && Flat(r.transform.position - cell) < 4f) return CellState.Skip;
            var stumps = WorldScan.All<Destructible>(8f);
            foreach (var d in stumps) if (IsStump(d) && Flat(d.transform.position - cell) < 3f) return CellState.Skip;
            int tries;
            if (Tries.TryGetValue(CellKey(cell), out tries) && tries >= 1) return CellState.Skip;
            return CellState.Todo;
        }

        private static float Flat(Vector3 d) { d.y = 0f; return d.magnitude; }

        public static bool IsStump(Destructible d)
        {
            // Any prefab whose name contains "stub" counts as a stump.
            return d != null && Utils.GetPrefabName(d.gameObject).ToLowerInvariant().Contains("stub");
        }

        // ----- the machines ------------------------------------------------------------------

        // When no cell is left to do, the search rests for a while.
        private static readonly Dictionary<string, float> NothingUntil = new Dictionary<string, float>();

        private static readonly List<Piece> PieceHits = new List<Piece>();

        public static Vector3? Next(VillageInfo v, float h, bool coreOnly, UnityEngine.Object who)
        {
            // Core and full searches rest on separate timers.
            string key = v.Id + (coreOnly ? "|core" : "|all");
            float until;
            if (NothingUntil.TryGetValue(key, out until) && Time.time < until) return null;
            Vector3? c = Find(v, h, coreOnly, who);
            // Core (20) doubles as the rest time: after a search finds nothing, further calls
            // return null for 20 s of game time.
            if (c == null) NothingUntil[key] = Time.time + Core;
            return c;
        }

        private static Vector3? Find(VillageInfo v, float h, bool coreOnly, UnityEngine.Object who)
        {
            foreach (Vector3 c in Cells(v))
            {
                if (coreOnly && Flat(c - v.Center) > Core) break; // sorted: the rest lie further out
                if (!IsPad(v, c)) continue;
                float t = TargetAt(v, c, h);
                if (Check(c, t) != CellState.Todo) continue;
                var sp = new Vector3(c.x, t, c.z);
                // The claim is made at the levelled height, not at the present ground.
                if (!VillageLayout.Claim(sp, who)) continue; // another team's reservation
                return c;
            }
            return null;
        }

        // Progress of a village's ground: cells already level and cells still to do on its pads.
        public static void Progress(VillageInfo v, out int level, out int todo)
        {
            level = 0; todo = 0;
            float h;
            // Before a level is decided, every cell counts as to do, pads or not.
            if (!Target(v, out h)) { todo = Cells(v).Count; return; }
            // Skipped cells count as neither level nor to do.
            foreach (Vector3 c in Cells(v)) { if (IsPad(v, c)) switch (Check(c, TargetAt(v, c, h))) { case CellState.Level: level++; break; case CellState.Todo: todo++; break; } }
        }

        private static void Op(string prefabName, Vector3 at)
        {
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
            if (prefab == null) return;
            // Only the first prefab used in a session has its settings logged.
            if (!_logged)
            {
                _logged = true;
                var op0 = prefab.GetComponent<TerrainOp>();
                if (op0 != null) DynastyPlugin.Log.LogInfo($"Levelling with {prefabName}: level {op0.m_settings.m_level} r{op0.m_settings.m_levelRadius}, paint r{op0.m_settings.m_paintRadius}.");
            }
            UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
        }

        // A cell is levelled with five mud_road ops spread over its pad.
        private static readonly Vector2[] Spots = { Vector2.zero, new Vector2(-1.1f, -1.1f), new Vector2(1.1f, -1.1f), new Vector2(-1.1f, 1.1f), new Vector2(1.1f, 1.1f) };
        private static bool _logged;

        public static void Level(VillageInfo v, Vector3 cell, float h)
        {
            // Counted before the ops, so a cell counts as tried even when the prefab is missing.
            int n; Tries.TryGetValue(CellKey(cell), out n); Tries[CellKey(cell)] = n + 1;
            foreach (Vector2 s in Spots) Op("mud_road", new Vector3(cell.x + s.x, h, cell.z + s.y));
        }
    }
}
