using System.Collections.Generic;
using UnityEngine;
using ValheimDynasty.Villagers;

namespace ValheimDynasty.Villages
{
    /// <summary>
    /// What stands in a village's ground before it builds: trees, logs, bushes and boulders, and how
    /// to clear them away.
    /// </summary>
    internal static class TownClearing
    {
        /// <summary>
        /// At is the Time.time of the last scan.
        /// </summary>
        private sealed class Cache { public float At; public List<GameObject> Things = new List<GameObject>(); }
        /// <summary>Per village, rescanned at most every four seconds.</summary>
        private static readonly Dictionary<string, Cache> ByVillage = new Dictionary<string, Cache>();

        /// <summary>
        /// Built pieces, plants, characters, chests and anything belonging to a location are never
        /// in the way, so they are never cleared.
        /// </summary>
        public static bool IsObstruction(Component c)
        {
            if (c == null) return false;
            GameObject go = c.gameObject;
            ZNetView zn = go.GetComponent<ZNetView>();
            if (zn == null || !zn.IsValid()) return false;
            if (go.GetComponentInParent<Piece>() != null) return false;
            if (go.GetComponent<Plant>() != null) return false;
            if (go.GetComponentInParent<Character>() != null) return false;
            if (go.GetComponent<Container>() != null) return false;
            if (go.GetComponentInParent<Location>() != null) return false;
            Destructible d = c as Destructible;
            if (d != null)
            {
                // Destructibles that stand for characters are left alone.
                if (d.m_destructibleType == DestructibleType.Character) return false;
                // Pickable plants stay.
                if (go.GetComponent<Pickable>() != null && Utils.GetPrefabName(go).StartsWith("Pickable_")) return false;
            }
            return true;
        }

        /// <summary>Everything in this village's ground that is in the way.</summary>
        public static List<GameObject> In(VillageInfo v)
        {
            Cache c;
            if (!ByVillage.TryGetValue(v.Id, out c))
            {
                // -100 forces a scan on the first call.
                c = new Cache { At = -100f };
                ByVillage[v.Id] = c;
            }
            // Within 4 s the same list instance is returned, with destroyed objects pruned.
            // Callers share it with the cache.
            if (Time.time - c.At < 4f)
            {
                c.Things.RemoveAll(delegate(GameObject g) { return g == null; });
                return c.Things;
            }
            c.At = Time.time;
            c.Things.Clear();

            // The scan reaches 2 m beyond the village radius, so things on the edge are caught
            // too.
            float r = v.Radius + 2f;
            Add(c.Things, WorldScan.All<TreeBase>(8f), v.Center, r);
            Add(c.Things, WorldScan.All<TreeLog>(4f), v.Center, r);
            Add(c.Things, WorldScan.All<Destructible>(8f), v.Center, r);
            Add(c.Things, WorldScan.All<MineRock>(10f), v.Center, r);
            Add(c.Things, WorldScan.All<MineRock5>(10f), v.Center, r);
            return c.Things;
        }

        private static void Add(List<GameObject> into, IEnumerable<Component> from, Vector3 center, float r)
        {
            foreach (Component c in from)
            {
                if (c == null) continue;
                Vector3 d = c.transform.position - center; d.y = 0;
                if (d.sqrMagnitude > r * r) continue;
                if (!IsObstruction(c)) continue;
                into.Add(c.gameObject);
            }
        }

        /// <summary>What sits on a site, judged by <see cref="Centre"/>.</summary>
        public static IEnumerable<GameObject> OnSite(VillageInfo v, Blueprints.Site site, float margin)
        {
            foreach (GameObject g in In(v))
            {
                if (g == null || !site.Contains(Centre(g), margin)) continue;
                yield return g;
            }
        }

        public static bool SiteClear(VillageInfo v, Blueprints.Site site)
        {
            // A single object within the 1.5 m margin means the site is not clear; this is the
            // same margin the catch-up clears with.
            foreach (GameObject g in OnSite(v, site, 1.5f)) { return false; }
            return true;
        }

        /// <summary>Where this thing is. For a MineRock5 that is the centre of its enabled colliders,
        /// since its root can sit well away from the rock itself; for anything else its position.</summary>
        public static Vector3 Centre(GameObject g)
        {
            // Only MineRock5 needs the collider centre; anything else uses its root.
            if (g.GetComponent<MineRock5>() == null) return g.transform.position;
            Collider[] colliders = g.GetComponentsInChildren<Collider>();
            // The bounds start from the first enabled collider, since a disabled one's are empty, at
            // the world origin; with none enabled, the root is used.
            Collider first = System.Array.Find(colliders, c => c != null && c.enabled);
            if (first == null) return g.transform.position;
            Bounds b = first.bounds;
            foreach (Collider col in colliders)
            {
                // Disabled colliders are skipped, as they belong to parts that are already gone.
                if (col != null && col.enabled) b.Encapsulate(col.bounds);
            }
            return b.center;
        }

        /// <summary>True if a point lies inside any village's ground plus a margin.</summary>
        public static bool InTown(Vector3 p, float margin = 4f)
        {
            foreach (VillageInfo v in VillageInfo.All())
            {
                Vector3 d = p - v.Center; d.y = 0;
                // The test is flat; height is ignored.
                if (d.magnitude < v.Radius + margin) return true;
            }
            return false;
        }

        /// <summary>Remove a tree or log and drop what it would have given, sub-logs included.</summary>
        public static void RemoveCleanly(GameObject g)
        {
            if (g == null) return;
            ZNetView zn = g.GetComponent<ZNetView>();
            if (zn == null || !zn.IsValid()) return;
            Vector3 at = g.transform.position;
            List<GameObject> drops = new List<GameObject>();
            TreeBase tree = g.GetComponent<TreeBase>();
            if (tree != null)
            {
                // The drops are worked out before the object is destroyed.
                if (tree.m_dropWhenDestroyed != null) drops.AddRange(tree.m_dropWhenDestroyed.GetDropList());
                if (tree.m_logPrefab != null) LogDrops(tree.m_logPrefab.GetComponent<TreeLog>(), drops, 0);
            }
            TreeLog log = g.GetComponent<TreeLog>();
            if (log != null) LogDrops(log, drops, 0);
            foreach (GameObject dropped in drops)
            {
                if (dropped == null) continue;
                // Each drop appears 0.8 m up, scattered up to 0.8 m on each side, so items do not
                // stack on one spot.
                Vector3 pos = at + Vector3.up * 0.8f
                    + new Vector3(Random.Range(-0.8f, 0.8f), 0f, Random.Range(-0.8f, 0.8f));
                Object.Instantiate(dropped, pos, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            }
            // Ownership is claimed before the object is destroyed.
            if (!zn.IsOwner()) zn.ClaimOwnership();
            ZNetScene.instance.Destroy(g);
            // The TreeBase scan is invalidated even when only a log was removed.
            WorldScan.Invalidate<TreeBase>();
        }

        private static void LogDrops(TreeLog log, List<GameObject> into, int depth)
        {
            // Nesting stops after depth 3, which is four levels of logs in all.
            if (log == null || depth > 3) return;
            if (log.m_dropWhenDestroyed != null) into.AddRange(log.m_dropWhenDestroyed.GetDropList());
            if (log.m_subLogPrefab != null)
            {
                TreeLog sub = log.m_subLogPrefab.GetComponent<TreeLog>();
                int pieces = log.m_subLogPoints != null ? log.m_subLogPoints.Length : 0;
                // Each sub-log point adds a full set of the sub-log's own drops.
                for (int i = 0; i < pieces; i++) LogDrops(sub, into, depth + 1);
            }
        }
    }
}
