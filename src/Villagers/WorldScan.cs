using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimDynasty.Villagers
{
    // The game's finds aren't by distance, and searching the whole world on every step is costly.
    // Two different things:
    // - Pieces already live in Piece.s_allPieces: that list is copied at most once a second.
    // - Other game components (Plant, Pickable...) are found once with FindObjectsOfType and then
    //   re-indexed by walking the ZNetScene's instances, a few hundred per frame.
    internal static class WorldScan
    {
        /// <summary>
        /// All returns these lists themselves. After a pass, a swapped-out list becomes a Building
        /// list and is cleared when the next pass starts, so callers shouldn't keep one across
        /// frames.
        /// </summary>
        private static readonly Dictionary<Type, List<Component>> Cache
            = new Dictionary<Type, List<Component>>();
        private static readonly Dictionary<Type, List<Component>> Building
            = new Dictionary<Type, List<Component>>();
        private static readonly List<Type> Types = new List<Type>();
        private static readonly List<Type> PassTypes = new List<Type>();
        private static readonly List<ZNetView> Snapshot = new List<ZNetView>();
        private static readonly FieldInfo InstancesField =
            AccessTools.Field(typeof(ZNetScene), "m_instances");
        private static readonly FieldInfo AllPiecesField =
            AccessTools.Field(typeof(Piece), "s_allPieces");
        private static int _cursor = -1;            // cursor in the Snapshot; -1 = there's no pass in progress
        private static float _nextPass;
        private const int PerFrame = 250;           // ZNetViews examined per frame
        private const float Period = 2f;            // how often the next pass begins (it takes several frames)

        /// <summary>
        /// Bumped on every re-read of the pieces, whether or not the set changed.
        /// </summary>
        public static int PiecesVersion;
        private static float _piecesAt = -1f;
        private static readonly List<Component> PieceList = new List<Component>();

        /// <summary>
        /// maxAge only matters for Piece. Other types get the cached list, found once with
        /// FindObjectsOfType on the first request and then kept up to date by Tick.
        /// </summary>
        public static IEnumerable<T> All<T>(float maxAge) where T : Component
        {
            if (typeof(T) == typeof(Piece))
            {
                return Pieces(maxAge).Cast<T>();
            }
            Type t = typeof(T);
            List<Component> list;
            if (!Cache.TryGetValue(t, out list))
            {
                list = new List<Component>();
                T[] found = UnityEngine.Object.FindObjectsOfType<T>();
                for (int i = 0; i < found.Length; i++)
                {
                    list.Add(found[i]);
                }
                Cache[t] = list;
                Types.Add(t);
            }
            return list.Cast<T>();
        }

        private static List<Component> Pieces(float maxAge)
        {
            // The age is capped at 1 s, so maxAge 3 still re-reads after 1 s. A negative _piecesAt
            // forces a re-read.
            if (_piecesAt >= 0f && Time.time - _piecesAt < Mathf.Min(maxAge, 1f))
            {
                return PieceList;
            }
            _piecesAt = Time.time;
            PiecesVersion++;
            PieceList.Clear();

            List<Piece> all = AllPiecesField != null ? AllPiecesField.GetValue(null) as List<Piece> : null;
            if (all != null)
            {
                // Copied element by element, dropping destroyed pieces, so callers never hold the
                // game's own list.
                for (int i = 0; i < all.Count; i++)
                {
                    Piece p = all[i];
                    if (p != null)
                    {
                        PieceList.Add(p);
                    }
                }
            }
            else
            {
                // Fallback in case a Valheim version renames the game's private field: the old
                // per-frame search remains correct, only slower.
                Piece[] pieces = UnityEngine.Object.FindObjectsOfType<Piece>();
                for (int i = 0; i < pieces.Length; i++)
                {
                    PieceList.Add(pieces[i]);
                }
            }
            return PieceList;
        }

        // Call it once per frame.
        public static void Tick()
        {
            // Nothing to do until some non-Piece type has been requested.
            if (Types.Count == 0 || ZNetScene.instance == null)
            {
                return;
            }

            int end;
            if (_cursor < 0)
            {
                if (Time.time < _nextPass || InstancesField == null)
                {
                    return;
                }
                var instances = InstancesField.GetValue(ZNetScene.instance)
                                as Dictionary<ZDO, ZNetView>;
                if (instances == null)
                {
                    return;
                }
                Snapshot.Clear();
                // The values are copied because the pass spans several frames while the scene adds
                // and removes instances.
                Snapshot.AddRange(instances.Values);
                PassTypes.Clear();
                // Frozen for the pass. A type first requested mid-pass has no Building list yet,
                // so it joins at the next pass.
                PassTypes.AddRange(Types);
                foreach (Type t in PassTypes)
                {
                    List<Component> b;
                    if (!Building.TryGetValue(t, out b))
                    {
                        b = new List<Component>();
                        Building[t] = b;
                    }
                    b.Clear();
                }
                _cursor = 0;
            }

            // With 1000 instances the pass takes four frames of 250.
            end = Mathf.Min(_cursor + PerFrame, Snapshot.Count);
            for (int n = _cursor; n < end; n++)
            {
                ZNetView z = Snapshot[n];
                if (z == null)
                {
                    continue;               // the object has just been destroyed
                }
                for (int i = 0; i < PassTypes.Count; i++)
                {
                    // Only the ZNetView's own GameObject is checked, not its children.
                    Component c = z.GetComponent(PassTypes[i]);
                    if (c != null)
                    {
                        Building[PassTypes[i]].Add(c);
                    }
                }
            }
            _cursor = end;

            if (_cursor < Snapshot.Count)
            {
                return;                         // the rest is for the next frame
            }

            // The pass is complete: swap the freshly built lists in for the cached ones.
            foreach (Type t in PassTypes)
            {
                // The lists are swapped rather than copied. Anything Add put in the cache during
                // the pass survives only if the snapshot also held it.
                List<Component> built = Building[t];
                Building[t] = Cache[t];
                Cache[t] = built;
            }
            Snapshot.Clear();
            _cursor = -1;
            // The next pass starts Period seconds after this one finishes, not after it began.
            _nextPass = Time.time + Period;
        }

        // Incorporate right away what we create (a Plant when planting, for instance) so as not to
        // wait for the next pass. If it already exists, no duplicate is added.
        public static void Add(Component c)
        {
            if (c == null)
            {
                return;
            }
            List<Component> list;
            // Keyed by the exact runtime type, and only for types already cached. Contains is a
            // linear search.
            if (Cache.TryGetValue(c.GetType(), out list) && !list.Contains(c))
            {
                list.Add(c);
            }
        }

        // Pieces are re-read on the next request; for other types the next pass starts right away
        // if none is in progress.
        public static void Invalidate<T>()
        {
            if (typeof(T) == typeof(Piece))
            {
                _piecesAt = -1f;
                return;
            }
            // A pass in progress isn't restarted; the next one simply isn't delayed.
            if (_cursor < 0)
            {
                _nextPass = 0f;
            }
        }

        // Targets that two villagers are competing for at the same time (the same berry, ore deposit
        // or saddle) were provoking back-and-forth runs. A short reservation per object lets only one
        // villager commit to each one; the others pick something else. They expire on their own.
        private sealed class Claim
        {
            public VillagerAI By;
            public float Until;
        }
        /// <summary>
        /// Keyed by instance ID.
        /// </summary>
        private static readonly Dictionary<int, Claim> Claims = new Dictionary<int, Claim>();

        public static bool Reserve(UnityEngine.Object o, VillagerAI by, float seconds)
        {
            if (o == null)
            {
                return false;
            }
            int id = o.GetInstanceID();
            Claim c;
            // Fails only when another live villager holds an unexpired claim. The same villager
            // renews its own claim.
            if (Claims.TryGetValue(id, out c) && c.By != null && c.By != by && c.Until > Time.time)
            {
                return false;                           // someone else is on their way there
            }
            Claims[id] = new Claim { By = by, Until = Time.time + seconds };
            return true;
        }

        // Does someone own this target (someone other than "me")?
        public static bool ReservedByOther(UnityEngine.Object o, VillagerAI me)
        {
            if (o == null)
            {
                // A null target counts as taken, so callers pass over it.
                return true;
            }
            Claim c;
            return Claims.TryGetValue(o.GetInstanceID(), out c) && c.By != null
                && c.By != me && c.Until > Time.time;
        }

        public static void Release(UnityEngine.Object o, VillagerAI by)
        {
            if (o == null)
            {
                return;
            }
            Claim c;
            // Only the holder can release a claim; calls by anyone else are ignored.
            if (Claims.TryGetValue(o.GetInstanceID(), out c) && c.By == by)
            {
                Claims.Remove(o.GetInstanceID());
            }
        }
    }
}
