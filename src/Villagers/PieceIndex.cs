using System.Collections.Generic;
using UnityEngine;

namespace ValheimDynasty.Villagers
{
    // The pieces in the world bucketed by their square in a 4×4 m grid, so that the vicinity lookups
    // (tables, cauldrons, "is there a wall here") don't repeat the same world-wide search over and
    // over. Rebuilt when the set of pieces changes; the name of each piece is read once and kept.
    internal static class PieceIndex
    {
        private const float Cell = 4f;

        private static readonly Dictionary<long, List<Piece>> Grid = new Dictionary<long, List<Piece>>();
        private static readonly Dictionary<int, string> Names = new Dictionary<int, string>();
        private static readonly Stack<List<Piece>> Spare = new Stack<List<Piece>>();
        private static int _version = -1;
        private static readonly List<Piece> Tmp = new List<Piece>();

        private static long Key(int x, int z)
        {
            // x fills the high 32 bits and z is cast to uint so a negative z doesn't sign-extend
            // over x: x=1, z=-1 gives 0x00000001FFFFFFFF.
            return ((long)x << 32) ^ (uint)z;
        }

        private static void Refresh()
        {
            // This must run before the version check, because this call re-reads the pieces (at
            // most once a second) and bumps PiecesVersion. Every re-read bumps it, so the grid is
            // rebuilt after each one.
            var all = WorldScan.All<Piece>(1f);     // cheap: WorldScan reads Piece.s_allPieces
            if (_version == WorldScan.PiecesVersion)
            {
                return;                             // same set of pieces: the grid is still valid
            }
            _version = WorldScan.PiecesVersion;
            // Clear the lists in place and reuse them (with their accumulated capacity) instead of
            // reallocating hundreds of lists on every refresh.
            foreach (KeyValuePair<long, List<Piece>> kv in Grid)
            {
                kv.Value.Clear();
                Spare.Push(kv.Value);
            }
            Grid.Clear();
            // Names is cleared with the grid, so a cached name never outlives one rebuild.
            Names.Clear();
            foreach (Component c in all)
            {
                Piece p = c as Piece;
                if (p == null)
                {
                    continue;
                }
                Vector3 at = p.transform.position;
                // FloorToInt, not a cast, so x = -1 falls in cell -1 rather than 0.
                long key = Key(Mathf.FloorToInt(at.x / Cell), Mathf.FloorToInt(at.z / Cell));
                List<Piece> bucket;
                if (!Grid.TryGetValue(key, out bucket))
                {
                    bucket = Spare.Count > 0 ? Spare.Pop() : new List<Piece>();
                    Grid[key] = bucket;
                }
                bucket.Add(p);
            }
        }

        public static string NameOf(Piece p)
        {
            int id = p.GetInstanceID();
            string name;
            if (!Names.TryGetValue(id, out name))
            {
                name = Utils.GetPrefabName(p.gameObject);
                Names[id] = name;
            }
            return name;
        }

        public static void Near(Vector3 at, float r, List<Piece> into)
        {
            Refresh();
            into.Clear();
            // The cell range covers the square around the circle: at.x = 10, r = 5 spans cells 1
            // to 3.
            int x0 = Mathf.FloorToInt((at.x - r) / Cell);
            int x1 = Mathf.FloorToInt((at.x + r) / Cell);
            int z0 = Mathf.FloorToInt((at.z - r) / Cell);
            int z1 = Mathf.FloorToInt((at.z + r) / Cell);
            float r2 = r * r;
            for (int gx = x0; gx <= x1; gx++)
            {
                for (int gz = z0; gz <= z1; gz++)
                {
                    List<Piece> bucket;
                    if (!Grid.TryGetValue(Key(gx, gz), out bucket))
                    {
                        continue;
                    }
                    foreach (Piece p in bucket)
                    {
                        // Destroyed pieces stay in their bucket until the next rebuild.
                        if (p == null)
                        {
                            continue;
                        }
                        Vector3 d = p.transform.position - at;
                        // Horizontal distance only; height is filtered by callers such as At.
                        if (d.x * d.x + d.z * d.z <= r2)
                        {
                            into.Add(p);
                        }
                    }
                }
            }
        }

        // The closest piece of a type within reach (same height as the search point, within "dy").
        public static Piece At(string prefabName, Vector3 at, float r,
            float dy = 1000f, bool villagersOnly = false)
        {
            // Fills the shared Tmp list. The first match in cell-scan order is returned.
            Near(at, r, Tmp);
            foreach (Piece p in Tmp)
            {
                // Creator 0 marks a piece no player built.
                if (villagersOnly && p.GetCreator() != 0L)
                {
                    continue;       // the player's: their beds and tables aren't in the villagers' control
                }
                if (Mathf.Abs(p.transform.position.y - at.y) > dy)
                {
                    continue;
                }
                if (NameOf(p) == prefabName)
                {
                    return p;
                }
            }
            return null;
        }
    }
}
