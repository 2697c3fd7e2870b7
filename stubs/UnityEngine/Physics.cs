// Stand-in for UnityEngine's physics queries: colliders as boxes/spheres round their transforms (empty bounds at the origin while disabled), and the ground from Engine.GroundHeight.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        private (Vector3, Quaternion, Vector3, Vector3, Vector3) _key;
        private Bounds _bounds;

        /// <summary>World box round the collider; a plain Collider is a 1 m box at its transform.</summary>
        public virtual Bounds bounds => Box(Vector3.zero, Vector3.one);

        protected Bounds Box(Vector3 center, Vector3 size)
        {
            if (!enabled)
            {
                return new Bounds();
            }
            var key = (transform.position, transform.rotation, transform.lossyScale, center, size);
            if (key.Equals(_key))
            {
                return _bounds;
            }
            _key = key;
            Bounds b = new Bounds(transform.TransformPoint(center), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                var corner = new Vector3((i & 1) == 0 ? -0.5f : 0.5f, (i & 2) == 0 ? -0.5f : 0.5f, (i & 4) == 0 ? -0.5f : 0.5f);
                b.Encapsulate(transform.TransformPoint(center + Vector3.Scale(corner, size)));
            }
            return _bounds = b;
        }

        internal virtual float Overlap(Vector3 p) => bounds.SqrDistance(p);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        public override Bounds bounds => Box(center, size);
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;

        public override Bounds bounds => sharedMesh != null ? Box(sharedMesh.bounds.center, sharedMesh.bounds.size) : base.bounds;
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;

        private float WorldRadius => radius * Mathf.Max(Mathf.Abs(transform.lossyScale.x), Mathf.Max(Mathf.Abs(transform.lossyScale.y), Mathf.Abs(transform.lossyScale.z)));

        public override Bounds bounds => enabled ? new Bounds(transform.TransformPoint(center), Vector3.one * (2f * WorldRadius)) : new Bounds();

        internal override float Overlap(Vector3 p)
        {
            float d = Mathf.Max(0f, Vector3.Distance(p, transform.TransformPoint(center)) - WorldRadius);
            return d * d;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
        public int direction = 1;

        public override Bounds bounds
        {
            get
            {
                Vector3 size = Vector3.one * (radius * 2f);
                size[direction] = Mathf.Max(height, radius * 2f);
                return Box(center, size);
            }
        }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    public struct LayerMask
    {
        private static readonly List<string> Names = new List<string> { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "" };

        public int value { get; set; }

        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };

        /// <summary>Index of a layer name; names not yet known take the next free layer.</summary>
        public static int NameToLayer(string name)
        {
            // A name that is not yet known gets the next free layer in this stub, so GetMask
            // always sets a bit for it, while Unity returns -1 for a layer name that is not
            // defined.
            int i = Names.IndexOf(name);
            if (i < 0 && !string.IsNullOrEmpty(name) && Names.Count < 32)
            {
                Names.Add(name);
                i = Names.Count - 1;
            }
            return i;
        }

        public static int GetMask(params string[] names) => names.Select(NameToLayer).Where(i => i >= 0).Aggregate(0, (m, i) => m | (1 << i));
    }

    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~4;
        public const int AllLayers = ~0;
        private static GameObject _ground;
        private static List<Collider> _colliders = new List<Collider>();
        private static int _version = -1;

        private static Collider Ground
        {
            get
            {
                if (_ground == null)
                {
                    _ground = Engine.NewPrefab("Terrain");
                    _ground.layer = LayerMask.NameToLayer("terrain");
                    _ground.AddComponent<Collider>();
                }
                return _ground.GetComponent<Collider>();
            }
        }

        private static IEnumerable<Collider> Colliders(int mask, QueryTriggerInteraction q)
        {
            if (_version != Engine.Version)
            {
                _colliders = Engine.Find(typeof(Collider)).Cast<Collider>().ToList();
                _version = Engine.Version;
            }
            // Triggers are dropped only for Ignore, so UseGlobal acts as Collide here, while Unity
            // decides UseGlobal by Physics.queriesHitTriggers.
            return _colliders.Where(c => c.enabled && !c._destroyed && (mask & (1 << c.gameObject.layer)) != 0
                && !(c.isTrigger && q == QueryTriggerInteraction.Ignore));
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit[] hits = RaycastAll(origin, direction, maxDistance, layerMask, q);
            hit = hits.FirstOrDefault();
            return hits.Length > 0;
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Fill(RaycastAll(origin, direction, maxDistance, layerMask, q), results);

        /// <summary>Every hit along the ray, nearest first: colliders' boxes and the ground.</summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 dir = direction.normalized;
            var hits = new List<RaycastHit>();
            var span = new Bounds(origin, Vector3.zero);
            span.Encapsulate(origin + dir * Mathf.Min(maxDistance, 1E+06f));
            foreach (Collider c in Colliders(layerMask, q))
            {
                // Every collider is hit on its axis-aligned world box here, spheres, capsules and
                // mesh colliders included, while Unity hits the real sphere, capsule or mesh
                // surface.
                if (c.bounds.Intersects(span) && RayBox(origin, dir, c.bounds, out float t, out Vector3 n) && t <= maxDistance)
                {
                    hits.Add(new RaycastHit { point = origin + dir * t, normal = n, distance = t, collider = c });
                }
            }
            Collider ground = Ground;
            if ((layerMask & (1 << ground.gameObject.layer)) != 0 && RayGround(origin, dir, Mathf.Min(maxDistance, 2000f), out float g))
            {
                Vector3 p = origin + dir * g;
                hits.Add(new RaycastHit { point = p, normal = GroundNormal(p.x, p.z), distance = g, collider = ground });
            }
            // Hits are sorted nearest first here, while Unity's RaycastAll gives no set order.
            return hits.OrderBy(h => h.distance).ToArray();
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Colliders(layerMask, q).Where(c => c.Overlap(position) <= radius * radius).ToArray();

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers,
            QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Fill(OverlapSphere(position, radius, layerMask, q), results);

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => OverlapSphere(position, radius, layerMask, q).Length > 0;

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation,
            int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            // The rotated box is widened to an axis-aligned box and tested only against colliders'
            // bounds, while Unity tests the oriented box against each collider's real shape.
            var box = new Bounds(center, Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                box.Encapsulate(center + orientation * Vector3.Scale(halfExtents,
                    new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f)));
            }
            return Fill(Colliders(layerMask, q).Where(c => c.bounds.Intersects(box)).ToArray(), results);
        }

        private static int Fill<T>(T[] found, T[] results)
        {
            int n = Math.Min(found.Length, results.Length);
            Array.Copy(found, results, n);
            return n;
        }

        private static bool RayBox(Vector3 o, Vector3 d, Bounds b, out float t, out Vector3 normal)
        {
            // tMin starts at 0, so a ray whose origin lies inside a box hits it at distance 0,
            // while Unity does not detect a collider whose interior holds the ray's origin.
            float tMin = 0f, tMax = float.MaxValue;
            normal = Vector3.zero;
            Vector3 min = b.min, max = b.max;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1E-08f)
                {
                    if (o[i] < min[i] || o[i] > max[i])
                    {
                        t = 0f;
                        return false;
                    }
                    continue;
                }
                float t1 = (min[i] - o[i]) / d[i], t2 = (max[i] - o[i]) / d[i];
                if (t1 > t2)
                {
                    (t1, t2) = (t2, t1);
                }
                if (t1 > tMin)
                {
                    tMin = t1;
                    normal = Vector3.zero;
                    normal[i] = -Mathf.Sign(d[i]);
                }
                tMax = Mathf.Min(tMax, t2);
                if (tMin > tMax)
                {
                    t = 0f;
                    return false;
                }
            }
            t = tMin;
            return true;
        }

        private static bool RayGround(Vector3 o, Vector3 d, float maxDistance, out float t)
        {
            const float Step = 0.5f;
            float prev = 0f;
            t = 0f;
            if (Above(o, d, 0f) <= 0f)
            {
                return false;
            }
            for (float s = Step; s <= maxDistance + Step; s += Step)
            {
                float at = Mathf.Min(s, maxDistance);
                if (Above(o, d, at) <= 0f)
                {
                    float lo = prev, hi = at;
                    for (int i = 0; i < 20; i++)
                    {
                        float mid = (lo + hi) / 2f;
                        if (Above(o, d, mid) > 0f) lo = mid; else hi = mid;
                    }
                    t = hi;
                    return true;
                }
                prev = at;
                if (at >= maxDistance)
                {
                    break;
                }
            }
            return false;
        }

        private static float Above(Vector3 o, Vector3 d, float t)
        {
            Vector3 p = o + d * t;
            return p.y - Engine.GroundHeight(p.x, p.z);
        }

        private static Vector3 GroundNormal(float x, float z)
        {
            const float E = 0.25f;
            float dx = Engine.GroundHeight(x + E, z) - Engine.GroundHeight(x - E, z);
            float dz = Engine.GroundHeight(x, z + E) - Engine.GroundHeight(x, z - E);
            return new Vector3(-dx, 2f * E, -dz).normalized;
        }
    }
}
