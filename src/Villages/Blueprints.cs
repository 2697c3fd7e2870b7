/*
 * Describes the village's buildings as lists of prefab parts in plan-local coordinates, poses
 * those plans around a village centre, and decides which of them the village should build. The
 * recipes (WorkshopWith, StorehouseWith, HutWith, Longhouse) are cached per stair count, or per
 * length, beds and stairs. A posed Site first takes a one-step recipe, then swaps in the recipe
 * with the right number of steps once ResolveBase has fixed its height and StairsFor has read the
 * slope in front of the door. AllSites picks the workshop, one house or hut per slot, storehouses
 * and clean-up sites, after loading the player's moves and cancellations into the shared _edits,
 * which Edit and Cancelled then read. Sites keeps the result for four seconds and ground heights
 * are kept for eight. Doors and Route use the started buildings to steer someone through a doorway
 * and down its stairs.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using ValheimDynasty.Camps;
using ValheimDynasty.Core;
using ValheimDynasty.Villagers;

namespace ValheimDynasty.Villages
{
    /// Every piece the village is made of, written down once.
    internal static class Blueprints
    {
        /// <summary>
        /// Beds in one hut: HutWith lays exactly three, and AllSites offers a hut only while 1 to 3
        /// beds are still wanted.
        /// </summary>
        public const int HutBeds = 3;
        /// <summary>
        /// Upper bound on steps: StairsFor never returns more than this, and SiteReady tries stair
        /// counts up to and including it.
        /// </summary>
        public const int MaxStairs = 6;
        /// <summary>
        /// Largest spread between the lowest and highest sampled ground under an unstarted site
        /// that SiteReady still accepts.
        /// </summary>
        public const float MaxDrop = 4f;
        /// <summary>
        /// ZDO string key under which a village-built piece holds its site tag, such as
        /// "L|slot|length|push" or "H|push"; Stamped reads it back to recover an earlier choice.
        /// </summary>
        public const string KSite = "vd_site";

        /// <summary>
        /// Role of a part. Structure is the constructor default and is the only role ResolveBase
        /// matches against standing pieces; Chest is what StorehouseFull inspects.
        /// </summary>
        public enum Use { Structure, Bed, Workbench, Chest, Furniture, Post, Warmth }

        /// <summary>
        /// One prefab placed relative to a plan: x runs across the building, z along it with +z the
        /// door side, and y is measured from the floor, not from the ground.
        /// </summary>
        internal sealed class Part
        {
            public string Prefab;
            /// <summary>
            /// Other prefab names accepted for this part; when the constructor gets none, params
            /// hands it an empty array rather than null.
            /// </summary>
            public string[] Alt;
            /// <summary>
            /// Plan-local offset; World turns x and z through the site rotation and adds y to the
            /// floor height (or to the ground when OnGround is set).
            /// </summary>
            public Vector3 Local;
            /// <summary>
            /// Degrees about the vertical axis, applied after the site's own rotation in WorldRot.
            /// </summary>
            public float Yaw;
            public Use Use;
            /// <summary>
            /// Zero unless set; the recipes give furniture 1 or 2, and a workbench extension, forge
            /// or torch gets 2.
            /// </summary>
            public int MinStage;
            /// <summary>
            /// When true, World stands the part on the terrain at its own x,z instead of on the
            /// raised floor.
            /// </summary>
            public bool OnGround;

            /// <summary>
            /// Structure is the default role, so walls, floors, poles and roofs need no role
            /// argument.
            /// </summary>
            public Part(string prefab, float x, float y, float z, float yaw,
                Use use = Use.Structure, params string[] alt)
            {
                // Only the fields every part needs are set here; MinStage and OnGround are left at
                // 0 and false unless an initializer sets them.
                Prefab = prefab; Local = new Vector3(x, y, z); Yaw = yaw; Use = use; Alt = alt;
            }
        }

        /// <summary>
        /// A recipe: Half holds the half-width (x) and half-length (y, used as local z), Raise
        /// lifts the floor above the site's Base, Stairs is the step count and DoorX is where door
        /// and stairs sit across the front.
        /// </summary>
        internal sealed class Plan
        {
            public string Name;
            public float Raise;
            public Vector2 Half;
            /// <summary>
            /// Only the hut and longhouse recipes set this; workshop and storehouse leave it at 0.
            /// </summary>
            public int Length;
            public int Stairs;
            public float DoorX;
            public bool HasDoor;
            /// <summary>
            /// Parts keep the order they were added in; Footings prepends its extra poles, lowest
            /// first.
            /// </summary>
            public List<Part> Parts = new List<Part>();
        }

        /// A plan posed in the world: where it stands, which way, and on what.
        internal sealed class Site
        {
            /// <summary>
            /// Replaced during posing: first a one-step recipe, then the one with the right stair
            /// count, then possibly a copy with extra footing poles.
            /// </summary>
            public Plan Plan;
            public float Yaw;
            /// <summary>
            /// Saved identity of a house or hut position; Edit appends the applied move to it so a
            /// moved site gets a different tag.
            /// </summary>
            public string Tag;
            /// <summary>
            /// Name under which the player's edits are stored ("workshop", "house0", "hut",
            /// "store2" and so on); null means no edit or cancel applies.
            /// </summary>
            public string Key;
            /// <summary>
            /// Builds the recipe for a given stair count; posing calls it with 1 before the slope
            /// is known.
            /// </summary>
            public System.Func<int, Plan> Make;
            /// <summary>
            /// Smallest stair count the site accepts; 0 lets StairsFor return no steps when the
            /// sill already meets the ground.
            /// </summary>
            public int MinStairs;
            /// <summary>
            /// Placement code sets y to 0 here; heights come from Base, Raise and the parts, or
            /// from the terrain.
            /// </summary>
            public Vector3 Pos;
            public Quaternion Rot;
            /// <summary>
            /// Ground height the building is set on; the floor is Base + Plan.Raise.
            /// </summary>
            public float Base;
            /// <summary>
            /// True when ResolveBase matched a village-built structure piece; started sites skip
            /// the fit and readiness checks.
            /// </summary>
            public bool Started;
            /// <summary>
            /// Set by Doors from whether the top stair is built, or true when the plan has no
            /// stairs.
            /// </summary>
            public bool Walkable;

            /// <summary>
            /// Example: a longhouse (Raise 1) with Base 10 puts a pole with Local.y -1 at height
            /// 10, with the same x,z offset as the plan, turned by Rot.
            /// </summary>
            public Vector3 World(Part p)
            {
                // Only the horizontal offset is rotated; height is set separately below so a
                // site's Pos.y never matters.
                var w = Pos + Rot * new Vector3(p.Local.x, 0f, p.Local.z);
                // OnGround parts need ZoneSystem; without it they fall back to the floor-relative
                // height.
                w.y = p.OnGround && ZoneSystem.instance != null
                    ? ZoneSystem.instance.GetGroundHeight(w) + p.Local.y
                    : Base + Plan.Raise + p.Local.y;
                return w;
            }

            /// <summary>
            /// The part's own yaw is applied inside the site rotation, so a part at yaw 90 stays
            /// turned relative to the building however the site faces.
            /// </summary>
            public Quaternion WorldRot(Part p)
            {
                return Rot * Quaternion.Euler(0f, p.Yaw, 0f);
            }

            /// <summary>
            /// Inverse of World's horizontal mapping; since Pos.y is kept at 0, the result's y is
            /// the world height itself.
            /// </summary>
            public Vector3 Local(Vector3 w)
            {
                return Quaternion.Inverse(Rot) * (w - Pos);
            }

            /// The footprint together with the stairs in front of it.
            public bool Contains(Vector3 w, float margin)
            {
                // Same as Inside except that the front edge reaches 2 units further per stair,
                // matching StairsDown's 2-unit run per step. Example: workshop with Half (2,3),
                // one stair and margin 0 accepts local x in [-2,2] and z in [-3,5].
                var l = Local(w);
                return Mathf.Abs(l.x) <= Plan.Half.x + margin
                    && l.z >= -Plan.Half.y - margin
                    && l.z <= Plan.Half.y + 2f * Plan.Stairs + margin;
            }

            /// The footprint alone.
            public bool Inside(Vector3 w, float margin)
            {
                // Symmetric box with no stairs; a negative margin shrinks it, which Route uses to
                // demand a goal well inside.
                var l = Local(w);
                return Mathf.Abs(l.x) <= Plan.Half.x + margin && Mathf.Abs(l.z) <= Plan.Half.y + margin;
            }

            /// <summary>
            /// Height of the floor surface, which all floor-relative Local.y values are added to.
            /// </summary>
            public float Floor { get { return Base + Plan.Raise; } }

            /// The nearest spot on the ground just outside one of the four walls.
            public Vector3 Outside(Vector3 w)
            {
                // Candidates sit 0.9 beyond each wall, slid along that wall to the point's clamped
                // position; the nearest one in x,z wins.
                var l = Local(w);
                var ox = Plan.Half.x + 0.9f;
                var oz = Plan.Half.y + 0.9f;
                // Example: for a hut (Half 2,3) and local point (1.5,0,0) the squared distances
                // are 19.36, 1.96, 15.21 and 15.21, so the spot 0.9 beyond the +x wall is chosen.
                var sides = new[]
                {
                    new Vector3(-ox, 0f, Mathf.Clamp(l.z, -Plan.Half.y, Plan.Half.y)),
                    new Vector3(ox, 0f, Mathf.Clamp(l.z, -Plan.Half.y, Plan.Half.y)),
                    new Vector3(Mathf.Clamp(l.x, -Plan.Half.x, Plan.Half.x), 0f, -oz),
                    new Vector3(Mathf.Clamp(l.x, -Plan.Half.x, Plan.Half.x), 0f, oz)
                };
                var best = sides[0];
                var bestD = float.MaxValue;
                foreach (var c in sides)
                {
                    // Height is ignored so a point above or below the floor still picks the
                    // nearest wall by plan position.
                    var d = (c - new Vector3(l.x, 0f, l.z)).sqrMagnitude;
                    if (d < bestD) { bestD = d; best = c; }
                }
                var r = Pos + Rot * best;
                // The result is set on the terrain, not at floor height; this needs
                // ZoneSystem.instance.
                r.y = ZoneSystem.instance.GetGroundHeight(r);
                return r;
            }

            /// <summary>
            /// Terrain point at a plan-local x,z; StairsFor and SiteReady use it to read the slope
            /// in front of the door.
            /// </summary>
            public Vector3 Ground(float x, float z)
            {
                var g = Pos + Rot * new Vector3(x, 0f, z);
                g.y = ZoneSystem.instance.GetGroundHeight(g);
                return g;
            }
        }

        /// <summary>
        /// Result of AllSites with the Time.time it was built; Sites rebuilds it after four
        /// seconds.
        /// </summary>
        private sealed class PlanCache
        {
            public float At;
            public List<Site> Sites;
        }

        /// <summary>
        /// Recipes cached by stair count. Cached plans are shared by every site using them, which
        /// is why Footings builds a new plan rather than adding poles to one of these.
        /// </summary>
        private static readonly Dictionary<int, Plan> WorkshopCache = new Dictionary<int, Plan>();
        private static readonly Dictionary<int, Plan> StorehouseCache = new Dictionary<int, Plan>();
        private static readonly Dictionary<int, Plan> HutCache = new Dictionary<int, Plan>();

        /// <summary>
        /// Longhouse lengths, shortest first; LengthFor depends on that order. Capacities are 2, 4,
        /// 8 and 10 beds.
        /// </summary>
        public static readonly int[] HouseLengths = { 6, 8, 10, 12 };
        /// <summary>
        /// Keyed by "length|beds|stairs", since Longhouse's parts depend on all three.
        /// </summary>
        private static readonly Dictionary<string, Plan> HouseCache = new Dictionary<string, Plan>();
        /// <summary>
        /// One entry per house slot, as (x, z) in the village's facing frame; HouseFrame normalizes
        /// them, so slot 3 lies on the diagonal.
        /// </summary>
        private static readonly Vector2[] HouseDirs = { new Vector2(-1, 0), new Vector2(0, 1), new Vector2(0, -1), new Vector2(-1, -1) };
        /// <summary>
        /// Yaw per slot, by index with HouseDirs and HouseGap.
        /// </summary>
        private static readonly float[] HouseYaws = { 90f, 180f, 0f, 45f };
        /// <summary>
        /// Distance from the village centre to a slot's near end; HouseFrame adds the push and half
        /// the house length.
        /// </summary>
        private static readonly float[] HouseGap = { 6f, 6f, 19f, 14f };
        /// <summary>
        /// Extra setbacks tried in turn when looking for a spot a house or hut can stand on.
        /// </summary>
        private static readonly float[] PushBack = { 0f, 2f, 4f };

        /// <summary>
        /// Reused result buffers for PieceIndex.Near; each call overwrites them, so their contents
        /// hold only until the next lookup that uses the same list.
        /// </summary>
        private static readonly List<Piece> Theirs = new List<Piece>();
        private static readonly List<Piece> Hits = new List<Piece>();
        /// <summary>
        /// Candidate storehouse spots as offsets in the village's facing frame; StoreYaws gives the
        /// yaw for the same index.
        /// </summary>
        private static readonly Vector3[] StoreSpots = { new Vector3(11f, 0f, -8f), new Vector3(11f, 0f, 9f), new Vector3(-11f, 0f, -9f), new Vector3(19f, 0f, 0f) };
        private static readonly float[] StoreYaws = { -90f, -90f, 90f, -90f };
        /// <summary>
        /// Spot checked for village-built leftovers; AllSites lists a partless "old storehouse"
        /// site there when no planned site covers it.
        /// </summary>
        private static readonly Vector3[] OldStoreSpots = { new Vector3(10f, 0f, 10f) };
        private static readonly float[] OldStoreYaws = { -135f };
        /// <summary>
        /// Keyed by rounded village centre, base height to one decimal and beds; the whole map is
        /// dropped once it holds more than 64 entries.
        /// </summary>
        private static readonly Dictionary<string, PlanCache> SiteCache = new Dictionary<string, PlanCache>();
        /// <summary>
        /// Edits of the village currently being planned. AllSites and DebugHouses replace it first,
        /// and Edit and Cancelled read it while sites are posed, so it must be loaded before any
        /// Place or HouseSite call.
        /// </summary>
        private static Dictionary<string, PlanEdit> _edits = new Dictionary<string, PlanEdit>();

        /// <summary>
        /// One stored edit: Cancel drops an unstarted site, Dx and Dz move it in the village's
        /// facing frame, and Rot turns it by that many degrees.
        /// </summary>
        internal sealed class PlanEdit
        {
            public bool Cancel;
            public float Dx, Dz, Rot;
        }

        /// <summary>
        /// Lowest and highest sampled ground under a site, with the Time.time they were read;
        /// GroundRange reuses them for eight seconds.
        /// </summary>
        private struct Range { public float Lo, Hi, At; }
        /// Keyed by where and which way, since those are all that decide it.
        private static readonly Dictionary<long, Range> Ranges = new Dictionary<long, Range>();
        /// <summary>
        /// Per village id, the door sites Doors found, refreshed after six seconds.
        /// </summary>
        private static readonly Dictionary<string, TownCache> Towns = new Dictionary<string, TownCache>();

        private sealed class TownCache
        {
            public float At;
            public List<Site> Sites = new List<Site>();
        }

        // ----- prefab recipes

        private static void Skirt(List<Part> L, float hx, float hz, float doorX, bool frontOpen)
        {
            // Half walls at y -0.5 run around the base at 2-unit spacing, starting 1 in from each
            // corner. Example: hx 2 gives x = -1 and 1 along the front and back.
            for (float e = -hz + 1f; e < hz; e += 2f)
            {
                L.Add(new Part("wood_wall_half", -hx, -0.5f, e, 90));
                L.Add(new Part("wood_wall_half", hx, -0.5f, e, 90));
            }
            for (float a = -hx + 1f; a < hx; a += 2f)
            {
                L.Add(new Part("wood_wall_half", a, -0.5f, -hz, 0));
                // The front row is left out entirely for an open front, and otherwise only at the
                // door. Example: doorX 1 skips the piece at a = 1, which is where StairsDown's
                // first step sits.
                if (frontOpen || Mathf.Abs(a - doorX) <= 0.5f) continue;
                L.Add(new Part("wood_wall_half", a, -0.5f, hz, 0));
            }
        }

        /// Straight down out of the doorway, with a torch each side at the foot.
        private static void StairsDown(List<Part> L, float x, float hz, int n)
        {
            // Each step drops 1 and moves 2 forward: step i is at y -1-i and z hz+1+2i, so the
            // stairs run Stairs×2 units in front of the wall, as Contains assumes.
            for (int i = 0; i < n; i++)
                L.Add(new Part("wood_stair", x, -1f - i, hz + 1f + 2f * i, 0));
            // With n = 0 no steps are added and the torches stand 0.7 outside the front wall.
            var z = hz + 2f * n + 0.7f;
            foreach (float s in new float[] { -1.6f, 1.6f })
                L.Add(new Part("piece_groundtorch_wood", x + s, 0f, z, 0, Use.Furniture) { OnGround = true, MinStage = 2 });
        }

        /// <summary>
        /// One step by default; posed sites choose their own count through WorkshopWith.
        /// </summary>
        public static Plan Workshop { get { return WorkshopWith(1); } }

        /// <summary>
        /// Example: WorkshopWith(2) builds once and every later call with 2 returns the same
        /// object, so callers must not change its parts.
        /// </summary>
        public static Plan WorkshopWith(int stairs)
        {
            if (WorkshopCache.TryGetValue(stairs, out var cached)) return cached;
            // Door at x 0, front left open: Skirt gets frontOpen true and no front wall rows are
            // added, so the door is the whole front.
            var P = new Plan { Name = "workshop", Raise = 0.3f, Half = new Vector2(2f, 3f), Stairs = stairs, DoorX = 0f, HasDoor = true };
            var L = P.Parts;
            // Eight poles at y -1 under the two long sides at 2-unit spacing; Footings extends
            // them down on sloping ground.
            foreach (float px in new float[] { -2, 2 })
                foreach (float pz in new float[] { -3, -1, 1, 3 })
                    L.Add(new Part("wood_pole2", px, -1, pz, 0));
            // Six floor tiles of 2×2 cover the 4×6 footprint.
            foreach (float fx in new float[] { -1, 1 })
                foreach (float fz in new float[] { -2, 0, 2 })
                    L.Add(new Part("wood_floor", fx, 0, fz, 0));
            L.Add(new Part("piece_chest_wood", 1.3f, 0, 0.6f, 90, Use.Chest));
            // the workbench and its upgrades
            L.Add(new Part("piece_workbench", 0, 0, -2.2f, 0, Use.Workbench));
            // Extensions and the outdoor forge, smelter and kiln wait for stage 2.
            L.Add(new Part("piece_workbench_ext1", -1.3f, 0, 1f, 0, Use.Furniture) { MinStage = 2 });
            L.Add(new Part("piece_workbench_ext2", -1.45f, 0, -0.9f, 90, Use.Furniture) { MinStage = 2 });
            L.Add(new Part("piece_workbench_ext3", 1.35f, 0, -1.3f, -90, Use.Furniture) { MinStage = 2 });
            L.Add(new Part("piece_workbench_ext4", 1.85f, 1.1f, 2f, -90, Use.Furniture) { MinStage = 2 });
            // forge, smelter and kiln outside on the ground
            L.Add(new Part("forge", 3.8f, 0, -1.2f, 90, Use.Furniture) { MinStage = 2, OnGround = true });
            L.Add(new Part("smelter", 3.9f, 0, 1.7f, 90, Use.Furniture) { MinStage = 2, OnGround = true });
            L.Add(new Part("charcoal_kiln", 3.9f, 0, 4.6f, 90, Use.Furniture) { MinStage = 2, OnGround = true });
            StairsDown(L, 0, 3, stairs);
            Skirt(L, 2, 3, 0, true);
            // Two rows of walls at y 1 and 3 on the back and both sides; the front has none.
            foreach (float z in new float[] { 1, 3 })
            {
                foreach (float x in new float[] { -1, 1 }) L.Add(new Part("woodwall", x, z, -3, 0));
                foreach (float z2 in new float[] { -2, 0, 2 })
                {
                    L.Add(new Part("woodwall", -2, z, z2, 90));
                    L.Add(new Part("woodwall", 2, z, z2, 90));
                }
            }
            // A pitched roof in three bays, each side tilted opposite by yaw ±90.
            foreach (float rz in new float[] { -2, 0, 2 })
            {
                L.Add(new Part("wood_roof", 1, 4, rz, 90));
                L.Add(new Part("wood_roof", -1, 4, rz, -90));
            }
            // gable closed at the back; the front left open.
            L.Add(new Part("wood_wall_roof", 1, 4, -3, 180));
            L.Add(new Part("wood_wall_roof", -1, 4, -3, 0));

            WorkshopCache[stairs] = P;
            return P;
        }

        /// <summary>
        /// One step by default; posed sites choose their own count through StorehouseWith.
        /// </summary>
        public static Plan Storehouse { get { return StorehouseWith(1); } }

        public static Plan StorehouseWith(int stairs)
        {
            if (StorehouseCache.TryGetValue(stairs, out var cached)) return cached;
            // A 6×6 building with its door at x 0 in the lower wall row.
            var P = new Plan { Name = "storehouse", Raise = 0.3f, Half = new Vector2(3f, 3f), Stairs = stairs, DoorX = 0f, HasDoor = true };
            var L = P.Parts;
            // The four-by-four grid is filtered to its edge, giving twelve poles around the
            // perimeter and none in the middle.
            foreach (float fx in new float[] { -3, -1, 1, 3 })
                foreach (float fz in new float[] { -3, -1, 1, 3 })
                    if (Mathf.Abs(fx) == 3 || Mathf.Abs(fz) == 3)
                        L.Add(new Part("wood_pole2", fx, -1, fz, 0));
            // Nine floor tiles cover the 6×6 footprint.
            foreach (float fx in new float[] { -2, 0, 2 })
                foreach (float fz in new float[] { -2, 0, 2 })
                    L.Add(new Part("wood_floor", fx, 0, fz, 0));
            StairsDown(L, 0, 3, stairs);
            Skirt(L, 3, 3, 0, false);
            foreach (float y in new float[] { 1, 3 })
            {
                foreach (float zz in new float[] { -2, 0, 2 })
                {
                    L.Add(new Part("woodwall", -3, y, zz, 90));
                    L.Add(new Part("woodwall", 3, y, zz, 90));
                }
                foreach (float xx in new float[] { -2, 0, 2 })
                {
                    L.Add(new Part("woodwall", xx, y, -3, 0));
                    // Only the lower row at x 0 on the front gets a door; every other front slot
                    // is a wall.
                    L.Add(y < 2 && xx == 0 ? new Part("wood_door", xx, y, 3, 0) : new Part("woodwall", xx, y, 3, 0));
                }
            }
            // Two roof tiers: lower at y 4 over the outer bays, upper at 4.75 closer to the ridge.
            foreach (float rz in new float[] { -2, 0, 2 })
            {
                L.Add(new Part("wood_roof", 2, 4, rz, 90));
                L.Add(new Part("wood_roof", -2, 4, rz, -90));
                L.Add(new Part("wood_roof", 0.5f, 4.75f, rz, 90));
                L.Add(new Part("wood_roof", -0.5f, 4.75f, rz, -90));
            }
            // Both gable ends closed: roof-walls on each side and a half wall under the ridge.
            foreach (float ex in new float[] { -3, 3 })
            {
                L.Add(new Part("wood_wall_roof", 2, 4, ex, 180));
                L.Add(new Part("wood_wall_roof", -2, 4, ex, 0));
                L.Add(new Part("wood_wall_half", 0, 4.5f, ex, 0));
            }
            // chests along the back and both side walls
            foreach (float cx in new float[] { -1.9f, 0, 1.9f })
                L.Add(new Part("piece_chest_wood", cx, 0, -2.45f, 0, Use.Chest));
            foreach (float cz in new float[] { -0.9f, 0.9f })
            {
                L.Add(new Part("piece_chest_wood", -2.45f, 0, cz, 90, Use.Chest));
                L.Add(new Part("piece_chest_wood", 2.45f, 0, cz, -90, Use.Chest));
            }

            StorehouseCache[stairs] = P;
            return P;
        }

        /// <summary>
        /// A 4×6 sleeping hut for HutBeds villagers, with its door off centre at x 1.
        /// </summary>
        public static Plan HutWith(int stairs)
        {
            if (HutCache.TryGetValue(stairs, out var cached)) return cached;
            var P = new Plan
            {
                Name = "hut", Raise = 0.3f, Half = new Vector2(2f, 3f), Length = 6,
                Stairs = stairs, DoorX = 1f, HasDoor = true
            };
            var L = P.Parts;
            foreach (float px in new float[] { -2, 2 })
                foreach (float pz in new float[] { -3, -1, 1, 3 })
                    L.Add(new Part("wood_pole2", px, -1, pz, 0));
            foreach (float fx in new float[] { -1, 1 })
                foreach (float fz in new float[] { -2, 0, 2 })
                    L.Add(new Part("wood_floor", fx, 0, fz, 0));
            // Three beds along the -x wall; only the z of each vector is used, x is fixed at
            // -0.55.
            foreach (var p in new[] { new Vector3(-1f, 0, -2.2f), new Vector3(-1f, 0, -0.8f), new Vector3(-1f, 0, 0.6f) })
                L.Add(new Part("bed", -0.55f, 0, p.z, 90, Use.Bed));
            // Stairs, skirt gap and door all use x 1, so the steps lead from the doorway.
            StairsDown(L, 1, 3, stairs);
            Skirt(L, 2, 3, 1, false);
            // A single wall row at y 1, lower than the workshop's and storehouse's two, with the
            // roof at y 2.
            foreach (float z in new float[] { -2, 0, 2 })
            {
                L.Add(new Part("woodwall", -2, 1, z, 90));
                L.Add(new Part("woodwall", 2, 1, z, 90));
            }
            foreach (float x in new float[] { -1, 1 })
            {
                L.Add(new Part("woodwall", x, 1, -3, 0));
                L.Add(x == 1 ? new Part("wood_door", x, 1, 3, 0) : new Part("woodwall", x, 1, 3, 0));
            }
            foreach (float rz in new float[] { -2, 0, 2 })
            {
                L.Add(new Part("wood_roof", 1, 2, rz, 90));
                L.Add(new Part("wood_roof", -1, 2, rz, -90));
            }
            foreach (float ex in new float[] { -3, 3 })
            {
                L.Add(new Part("wood_wall_roof", 1, 2, ex, 180));
                L.Add(new Part("wood_wall_roof", -1, 2, ex, 0));
            }
            HutCache[stairs] = P;
            return P;
        }

        // ----- longhouses: one plan per length

        public static int Capacity(int length)
        {
            // Two beds per 1.6 units along the length after 3.4 is kept free. Example: length 10
            // gives 2 × floor(6.6/1.6) = 2 × 4 = 8; length 6 gives 2.
            return 2 * Mathf.FloorToInt((length - 3.4f) / 1.6f);
        }

        /// <summary>
        /// Shortest listed length whose capacity reaches the bed count, else the longest. Example:
        /// 5 beds → 6 holds 2, 8 holds 4, 10 holds 8, so 10.
        /// </summary>
        public static int LengthFor(int beds)
        {
            foreach (int len in HouseLengths)
                if (Capacity(len) >= beds) return len;
            return HouseLengths[HouseLengths.Length - 1];
        }

        /// <summary>
        /// Spread of ground heights under the site, from the cached GroundRange; AllSites compares
        /// it to pick the flatter spot.
        /// </summary>
        public static float Drop(Site s)
        {
            GroundRange(s, out var lo, out var hi);
            return hi - lo;
        }

        public static Plan Longhouse(int length, int beds, int stairs)
        {
            // Beds is part of the key because the number of beds placed changes the parts list,
            // not just the size.
            var key = length + "|" + beds + "|" + stairs;
            if (HouseCache.TryGetValue(key, out var cached)) return cached;
            // h is the half-length; the footprint is 8 wide (x from -4 to 4) and length long.
            var h = length / 2f;
            var P = new Plan
            {
                Name = "longhouse", Raise = 1.0f, Half = new Vector2(4f, h), Length = length,
                Stairs = stairs, DoorX = 1f, HasDoor = true
            };
            var L = P.Parts;
            var roofZ = new List<float>();
            // z from -h to h in steps of 2, inclusive; the 0.01 keeps the last value despite float
            // rounding. These are the pole rows and roof ends.
            for (float z = -h; z <= h + 0.01f; z += 2f) roofZ.Add(z);
            foreach (float x in new float[] { -4, 0, 4 })
                foreach (float z in roofZ) L.Add(new Part("wood_pole2", x, -1, z, 0));
            var floorZ = new List<float>();
            // Tile centres 1 in from each end: for length 8, z = -3, -1, 1, 3.
            for (float z = -h + 1; z < h; z += 2) floorZ.Add(z);
            foreach (float x in new float[] { -3, -1, 1, 3 })
                foreach (float z in floorZ) L.Add(new Part("wood_floor", x, 0, z, 0));

            // Each slot holds one bed on each side, so a slot count is half the capacity.
            int slots = Capacity(length) / 2;
            int placed = 0;
            // Beds fill front to back, left before right, and stop at the requested count.
            // Example: length 8, beds 3 gives h 4, two slots: z -3.05 left and right, then z -1.45
            // left only.
            for (int s = 0; s < slots && placed < beds; s++)
            {
                float z = -h + 0.95f + 1.6f * s;
                L.Add(new Part("bed", -2.45f, 0, z, 90, Use.Bed));
                placed++;
                if (placed < beds) { L.Add(new Part("bed", 2.45f, 0, z, -90, Use.Bed)); placed++; }
            }

            // Door, stairs and skirt gap at x 1, matching DoorX.
            StairsDown(L, 1, h, stairs);
            Skirt(L, 4, h, 1, false);
            // Side and end walls in two rows at y 1 and 3; only the lower front slot at x 1 is a
            // door.
            foreach (float y in new float[] { 1, 3 })
            {
                foreach (float z in floorZ)
                    { L.Add(new Part("woodwall", -4, y, z, 90)); L.Add(new Part("woodwall", 4, y, z, 90)); }
                foreach (float x in new float[] { -3, -1, 1, 3 })
                {
                    L.Add(new Part("woodwall", x, y, -h, 0));
                    L.Add(y < 2 && x == 1 ? new Part("wood_door", x, y, h, 0) : new Part("woodwall", x, y, h, 0));
                }
            }
            // Two roof tiers along the whole length: outer at y 4, inner at y 5.
            foreach (float z in floorZ)
            {
                L.Add(new Part("wood_roof", 3, 4, z, 90));
                L.Add(new Part("wood_roof", -3, 4, z, -90));
                L.Add(new Part("wood_roof", 1, 5, z, 90));
                L.Add(new Part("wood_roof", -1, 5, z, -90));
            }
            // Both ends closed up to the ridge with roof-walls and half walls.
            foreach (float ez in new float[] { -h, h })
            {
                L.Add(new Part("wood_wall_roof", 3, 4, ez, 180));
                L.Add(new Part("wood_wall_roof", -3, 4, ez, 0));
                L.Add(new Part("wood_wall_half", 1, 4.5f, ez, 0));
                L.Add(new Part("wood_wall_half", -1, 4.5f, ez, 0));
                L.Add(new Part("wood_wall_roof", 1, 5, ez, 180));
                L.Add(new Part("wood_wall_roof", -1, 5, ez, 0));
            }

            // Table and two benches near the door end, from stage 1; the benches may also be built
            // as log benches.
            L.Add(new Part("piece_table", -1.6f, 0, h - 1.5f, 0, Use.Furniture) { MinStage = 1 });
            L.Add(new Part("piece_bench01", -1.6f, 0, h - 2.5f, 0, Use.Furniture, "piece_logbench01") { MinStage = 1 });
            L.Add(new Part("piece_bench01", -1.6f, 0, h - 0.5f, 180, Use.Furniture, "piece_logbench01") { MinStage = 1 });

            HouseCache[key] = P;
            return P;
        }

        // ----- placed plans: posed in the world, possibly against a hillside

        private static void HouseFrame(Vector3 villageCenter, Quaternion face, int slot, int length,
            out Vector3 pos, out Quaternion rot, float extra = 0f)
        {
            // Example: slot 0, length 8, no push: setback 6 + 4 = 10 along (-1,0), so the house
            // centre is 10 to the -x of the village centre in the facing frame, turned 90°. Slot 3
            // with length 8 lands about 12.7 along both -x and -z.
            var setback = HouseGap[slot] + extra + length / 2f;
            var dir = HouseDirs[slot].normalized;
            pos = villageCenter + face * new Vector3(dir.x * setback, 0f, dir.y * setback);
            // Height is left at 0; ResolveBase supplies the base height.
            pos.y = 0f;
            rot = face * Quaternion.Euler(0f, HouseYaws[slot], 0f);
        }

        /// How many steps lead down from the door: the steps already standing
        /// if there are any, otherwise read off the ground in front of the sill.
        private static int StairsFor(Site s, float doorX, int min)
        {
            // When steps already stand, their count is kept so a built staircase is not redrawn;
            // steps must be found in order from the top, and the first gap ends the count.
            var floor = s.Floor;
            var south = s.Plan.Half.y;
            if (s.Started)
            {
                var steps = 0;
                for (int i = 0; i < MaxStairs; i++)
                {
                    var local = new Vector3(doorX, 0f, south + 1f + 2f * i);
                    var at = s.Pos + s.Rot * local;
                    // Expected height of step i, one below the floor per step, as StairsDown
                    // places them.
                    at.y = floor - 1f - i;
                    if (!VillageLayout.Built("wood_stair", at, false)) break;
                    steps = i + 1;
                }
                if (steps > 0) return Mathf.Max(steps, min);
            }
            // Zero steps only when the site allows it and the ground 0.8 past the sill is within
            // 0.2 below the floor.
            if (min <= 0 && s.Ground(doorX, south + 0.8f).y >= floor - 0.2f) return 0;
            // Otherwise the first n whose stair foot, 2n out, reaches ground no lower than floor -
            // n - 0.1. Example: floor 11 and ground 10.0 at 2 out gives n = 1, since 10.0 ≥ 9.9.
            // If none of 1 to 5 reaches, six steps are used.
            for (int n = 1; n < MaxStairs; n++)
                if (s.Ground(doorX, south + 2f * n).y >= floor - n - 0.1f) return n;
            return MaxStairs;
        }

        /// <summary>
        /// Order matters: the player's move is applied before any ground is read, the base is
        /// resolved on the one-step recipe, then the recipe is rebuilt with the stairs the slope
        /// needs, and footings come last because they depend on the final stairs and floor.
        /// </summary>
        private static Site Place(Vector3 c, Quaternion face, Vector3 local, float yaw, float baseHeight,
            System.Func<int, Plan> make, int minStairs, string key = null)
        {
            var s = new Site { Yaw = yaw, Base = baseHeight, Plan = make(1), Key = key, Make = make, MinStairs = minStairs };
            s.Pos = c + face * local;
            s.Pos.y = 0f;
            s.Rot = face * Quaternion.Euler(0f, yaw, 0f);
            Edit(s, face);
            ResolveBase(s);
            s.Plan = make(Mathf.Max(minStairs, StairsFor(s, s.Plan.DoorX, minStairs)));
            Footings(s);
            return s;
        }

        /// Under-floor poles as pieces of the plan, not of the runtime.
        private static void Footings(Site s)
        {
            // Without ZoneSystem the ground cannot be read, so the plan is left unchanged.
            if (ZoneSystem.instance == null) return;
            List<Part> extra = null;
            foreach (var p in s.Plan.Parts)
            {
                float top;
                // Only poles hanging below the floor (y ≤ -0.9) and stair steps get footings; for
                // a pole the extension starts 1 below its y, for a step at its own y.
                if (p.Prefab == "wood_pole2" && p.Local.y <= -0.9f) top = p.Local.y - 1f;
                else if (p.Prefab == "wood_stair") top = p.Local.y;
                else continue;
                var w = s.Pos + s.Rot * new Vector3(p.Local.x, 0f, p.Local.z);
                // Gap between that starting level and the terrain. Example: floor 12, pole at -1
                // so start -2, ground 8: gap 2 → ceil(1.8/2) = 1 extra pole at -3. Ground 5: gap 5
                // → 3 poles at -3, -5, -7.
                var gap = s.Floor + top - ZoneSystem.instance.GetGroundHeight(w);
                if (gap < 0.4f) continue;
                // At most four extra poles per column, each 2 lower than the last.
                var count = Mathf.Min(4, Mathf.CeilToInt((gap - 0.2f) / 2f));
                for (int n = 1; n <= count; n++)
                {
                    extra ??= new List<Part>();
                    extra.Add(new Part("wood_pole2", p.Local.x, top - 1f - 2f * (n - 1), p.Local.z, p.Yaw));
                }
            }
            if (extra == null) return;
            // Lowest first, so the new poles lead the parts list from the bottom up, ahead of the
            // recipe's own parts.
            extra.Sort((a, b) => a.Local.y.CompareTo(b.Local.y));
            // A fresh plan is built so the shared cached recipe never gains one site's footings.
            var P = new Plan
            {
                Name = s.Plan.Name, Raise = s.Plan.Raise, Half = s.Plan.Half, Length = s.Plan.Length,
                Stairs = s.Plan.Stairs, DoorX = s.Plan.DoorX, HasDoor = s.Plan.HasDoor
            };
            P.Parts.AddRange(extra);
            P.Parts.AddRange(s.Plan.Parts);
            s.Plan = P;
        }

        /// <summary>
        /// Like Place, but the tag records slot, length and push so a later AllSites can rebuild
        /// the same house from a standing piece; houses always keep at least one step.
        /// </summary>
        private static Site HouseSite(Vector3 villageCenter, Quaternion face, int slot, int length, int beds, float baseHeight, float extra = 0f)
        {
            HouseFrame(villageCenter, face, slot, length, out var pos, out var rot, extra);
            var s = new Site
            {
                Yaw = HouseYaws[slot], Base = baseHeight,
                Tag = "L|" + slot + "|" + length + "|" + extra.ToString(CultureInfo.InvariantCulture),
                Key = "house" + slot,
                Make = n => Longhouse(length, beds, n), MinStairs = 1,
                Pos = pos, Rot = rot
            };
            Edit(s, face);
            s.Plan = Longhouse(length, beds, 1);
            ResolveBase(s);
            s.Plan = Longhouse(length, beds, StairsFor(s, 1f, 1));
            Footings(s);
            return s;
        }

        /// Whether any point of one footprint, stairs included, falls inside the other.
        public static bool Overlaps(Site a, Site b, float margin)
        {
            // Samples one footprint, stairs included, on a 1-unit grid and tests each point
            // against the other's Contains. This is not symmetric, so callers test both orders.
            var rear = a.Plan.Half.y + 2f * a.Plan.Stairs;
            for (float x = -a.Plan.Half.x; x <= a.Plan.Half.x + 0.01f; x++)
                for (float z = -a.Plan.Half.y; z <= rear + 0.01f; z++)
                    if (b.Contains(a.Pos + a.Rot * new Vector3(x, 0f, z), margin)) return true;
            return false;
        }

        /// Whether any of it would stand on the green: the round in the middle
        /// and the rectangle in front of it.
        private static bool OnCommons(Site a, Vector3 villageCenter, Quaternion face)
        {
            // Points are taken into the village's facing frame, centred on the village centre, so
            // the green turns with the village.
            var inv = Quaternion.Inverse(face);
            var rear = a.Plan.Half.y + 2f * a.Plan.Stairs;
            for (float x = -a.Plan.Half.x; x <= a.Plan.Half.x + 0.01f; x++)
                for (float z = -a.Plan.Half.y; z <= rear + 0.01f; z++)
                {
                    var w = a.Pos + a.Rot * new Vector3(x, 0f, z) - new Vector3(villageCenter.x, 0f, villageCenter.z);
                    var l = inv * w;
                    // The green is a circle of radius 4.5 around the centre plus the box with x
                    // between -5.5 and 5.5 and z between -17.5 and -6.5.
                    if (l.x * l.x + l.z * l.z < 4.5f * 4.5f) return true;
                    if (l.x > -5.5f && l.x < 5.5f
                        && l.z > -17.5f && l.z < -6.5f) return true;
                }
            return false;
        }

        private static bool Fits(Site s, List<Site> placed, Vector3 c, Quaternion face)
        {
            // A started site keeps its place whatever now stands around it.
            if (s.Started) return true;
            if (OnCommons(s, c, face)) return false;
            if (PlayerBuiltOn(s)) return false;
            // Sites with no parts, such as clean-up sites, are not checked; others must keep 1.5
            // clear in both directions.
            foreach (var p in placed)
                if (p.Plan.Parts.Count > 0)
                    if (Overlaps(s, p, 1.5f) || Overlaps(p, s, 1.5f)) return false;
            return true;
        }

        /// <summary>
        /// A partless site that gives only a footprint; AllSites uses it to mark village-built
        /// leftovers for clearing.
        /// </summary>
        private static Site Demolish(string name, Vector3 pos, Quaternion rot, Vector2 half, int stairs)
        {
            return new Site { Pos = pos, Rot = rot, Plan = new Plan { Name = name, Raise = 0.3f, Half = half, Stairs = stairs } };
        }

        private static bool AnythingBuilt(Site s)
        {
            // Village-built (creator 0) poles, floors or walls inside the footprint count; any
            // other prefab does not.
            PieceIndex.Near(s.Pos, s.Plan.Half.magnitude + 1f, Hits);
            foreach (var p in Hits)
                if (p.GetCreator() == 0)
                    if (s.Inside(p.transform.position, 0f))
                    {
                        var n = PieceIndex.NameOf(p);
                        if (n == "wood_pole2" || n == "wood_floor" || n == "woodwall") return true;
                    }
            return false;
        }

        public static bool PlayerBuiltOn(Site s, float margin = 2f)
        {
            // The search radius covers the footprint's half-diagonal, the stairs and the margin;
            // pieces with a nonzero creator count, except totems.
            PieceIndex.Near(s.Pos, s.Plan.Half.magnitude + 2f * s.Plan.Stairs + margin + 1f, Theirs);
            foreach (var p in Theirs)
                if (p.GetCreator() != 0 && p.GetComponent<VillageTotem>() == null)
                    if (s.Contains(p.transform.position, margin)) return true;
            return false;
        }

        /// Beds standing that the village did not build.
        public static int PlayerBeds(VillageInfo v)
        {
            int n = 0;
            // Counts beds near the village that have a nonzero creator and are not flagged by
            // VillagerPlaces.PlayersOwn.
            foreach (var b in VillagerPlaces.BedsNear(v.Center, v.Radius))
            {
                var piece = b != null ? b.GetComponent<Piece>() : null;
                if (piece != null && piece.GetCreator() != 0 && !VillagerPlaces.PlayersOwn(b)) n++;
            }
            return n;
        }

        /// What the village still wants: one bed for each villager, capped at
        /// what there is room for, minus the beds the player has laid down.
        public static int BedsWanted(VillageInfo v, int people)
        {
            // The count is at least 1 even with no villagers and at most MaxVillagers. Example: 5
            // villagers, a cap of 8 and 2 player beds wants 3.
            var cap = Mathf.Min(Mathf.Max(people, 1), VillageProgress.MaxVillagers());
            return Mathf.Max(0, cap - PlayerBeds(v));
        }

        public static bool PlayerWorkbench(Vector3 villageCenter, float radius)
        {
            // Any workbench with a nonzero creator within the radius counts; AllSites uses this
            // with 30 to skip an unstarted workshop.
            PieceIndex.Near(villageCenter, radius, Theirs);
            foreach (var p in Theirs)
                if (p.GetCreator() != 0 && PieceIndex.NameOf(p) == "piece_workbench") return true;
            return false;
        }

        /// The first village-built piece near the centre whose saved site tag
        /// starts with `prefix`.
        private static bool Stamped(Vector3 villageCenter, string prefix, out string tag)
        {
            tag = null;
            // Only village-built pieces within 34 of the centre with a valid ZNetView are read;
            // the first match in the order PieceIndex returns wins.
            PieceIndex.Near(villageCenter, 34f, Hits);
            foreach (var p in Hits)
            {
                if (p.GetCreator() != 0) continue;
                var z = p.GetComponent<ZNetView>();
                if (z == null || !z.IsValid()) continue;
                var t = z.GetZDO().GetString(KSite, "");
                if (t.StartsWith(prefix)) { tag = t; return true; }
            }
            return false;
        }

        /// How many of a house's four corner poles stand at slot `slot` for `length`.
        private static int CornersAt(Vector3 villageCenter, Quaternion face, int slot, int length, float extra = 0f)
        {
            // The four corners are at x ±4 and z ±length/2 around the posed centre, where a
            // longhouse of that length has its end poles.
            HouseFrame(villageCenter, face, slot, length, out var start, out var rot, extra);
            int c = 0;
            foreach (float f in new float[] { -4f, 4f })
                foreach (float j in new float[] { -length / 2f, length / 2f })
                    if (PieceIndex.At("wood_pole2", start + rot * new Vector3(f, 0, j), 0.3f, 1000f, true) != null) c++;
            return c;
        }

        /// Whether every chest of a finished storehouse has filled up.
        private static bool StorehouseFull(Site s)
        {
            // An unstarted storehouse is never full, so AllSites will not add another beside one
            // being built.
            if (!s.Started) return false;
            foreach (var p in s.Plan.Parts)
            {
                if (p.Use != Use.Chest) continue;
                var w = s.World(p);
                Container ch = null;
                // Each chest part is matched to a container within 0.45 across and 0.4 in height
                // of its planned spot; the type test also skips nulls.
                foreach (var c in WorldScan.All<Container>(3f))
                {
                    if (!(c is Container cc)) continue;
                    var d = cc.transform.position - w;
                    if (d.x * d.x + d.z * d.z < 0.45f * 0.45f && Mathf.Abs(d.y) < 0.4f) { ch = cc; break; }
                }
                // A missing chest or one with a free slot means the storehouse is not full.
                if (ch == null || ch.GetInventory().HaveEmptySlot()) return false;
            }
            return true;
        }

        /// <summary>
        /// The returned list is the cached one when stage is 3 or more, so callers must copy it
        /// before changing it; the list's sites are shared too.
        /// </summary>
        public static List<Site> Sites(Vector3 villageCenter, float baseHeight, int beds, int stage = 3, bool needStorage = false)
        {
            var key = Mathf.RoundToInt(villageCenter.x) + "|" + Mathf.RoundToInt(villageCenter.z) + "|"
                + baseHeight.ToString("0.0") + "|" + beds;
            // Rebuilt when missing or four seconds old; the whole cache is dropped past 64
            // entries.
            if (!SiteCache.TryGetValue(key, out var cached) || Time.time - cached.At >= 4f)
            {
                if (SiteCache.Count > 64) SiteCache.Clear();
                var all = AllSites(villageCenter, baseHeight, beds);
                // homes first
                var h = all.FindAll(x => x.Plan.Name == "hut" || x.Plan.Name == "longhouse");
                all.RemoveAll(x => x.Plan.Name == "hut" || x.Plan.Name == "longhouse");
                all.InsertRange(0, h);
                cached = new PlanCache { At = Time.time, Sites = all };
                SiteCache[key] = cached;
            }
            if (stage >= 3) return cached.Sites;
            var s = new List<Site>(cached.Sites);
            // Unstarted sites beyond the stage are dropped: the workshop below stage 1,
            // storehouses below stage 2 unless storage is needed. Started ones stay at any stage.
            s.RemoveAll(x => !x.Started && (x.Plan.Name == "workshop" && stage < 1
                || x.Plan.Name == "storehouse" && stage < 2 && !needStorage));
            return s;
        }

        /// <summary>
        /// Clears posed sites and ground readings, so the next query reads the ground again; recipe
        /// caches and door lists are kept.
        /// </summary>
        public static void ForgetPlans()
        {
            SiteCache.Clear();
            Ranges.Clear();
        }

        private static List<Site> AllSites(Vector3 villageCenter, float baseHeight, int beds)
        {
            var face = VillageLayout.Facing(villageCenter);
            // Loaded first: Place, HouseSite and the hut search below read it through Edit and
            // Cancelled.
            _edits = EditsFor(villageCenter);
            var list = new List<Site>
            {
                Place(villageCenter, face, new Vector3(9f, 0f, 0f), -90f, baseHeight, WorkshopWith, 0, "workshop")
            };
            // An unstarted workshop is dropped if cancelled, built on, or if a player workbench
            // already stands within 30.
            if (!list[0].Started && (Cancelled("workshop") || PlayerBuiltOn(list[0]) || PlayerWorkbench(villageCenter, 30f)))
                list.RemoveAt(0);

            var demolish = new List<Site>();
            int left = beds;
            for (int i = 0; i < HouseDirs.Length; i++)
            {
                // length stays -1 when no house is known in this slot; a found one keeps its
                // length and push so the standing work is continued in place.
                int length = -1;
                int bestCorners = 2;
                float extra = 0f;
                // A stamped tag wins over counting poles; any edit fields appended to it come
                // after parts[3], so the push still parses.
                if (Stamped(villageCenter, "L|" + i + "|", out var t))
                {
                    var parts = t.Split('|');
                    if (parts.Length >= 4
                        && int.TryParse(parts[2], out var n)
                        && float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var ex))
                    {
                        length = n; extra = ex;
                    }
                }
                else
                    foreach (int len in HouseLengths)
                    {
                        int c = CornersAt(villageCenter, face, i, len);
                        // At least two corner poles are needed; with ties the longer length wins
                        // because of >=.
                        if (c >= bestCorners) { bestCorners = c; length = len; }
                    }
                // A cancelled slot with nothing standing is skipped, except slot 0 when an
                // uncancelled hut could still take the remaining 1 to 3 beds.
                if (length < 0 && Cancelled("house" + i)
                    && !(i == 0 && !Cancelled("hut") && left > 0 && left <= HutBeds)) continue;
                // Slot 0 can hold a hut instead of a longhouse; this is tried only when no
                // longhouse stands there.
                if (i == 0 && length < 0 && !Cancelled("hut"))
                {
                    Site taken = null;
                    Site ready = null;
                    float keep = -1f;
                    // A stamped hut keeps its saved push; keep stays -1 otherwise.
                    if (Stamped(villageCenter, "H|", out var ht)) float.TryParse(ht.Split('|')[1], NumberStyles.Float, CultureInfo.InvariantCulture, out keep);
                    float readyPush = 0f;
                    Site HutAt(float push, bool edited)
                    {
                        var hut = new Site { Yaw = HouseYaws[0], Base = baseHeight, Plan = HutWith(1), Tag = "H|" + push.ToString(CultureInfo.InvariantCulture), Key = "hut", Make = HutWith, MinStairs = 0 };
                        HouseFrame(villageCenter, face, 0, 6, out hut.Pos, out hut.Rot, push);
                        if (edited) Edit(hut, face);
                        ResolveBase(hut);
                        hut.Plan = HutWith(StairsFor(hut, 1f, 0));
                        Footings(hut);
                        return hut;
                    }
                    foreach (float push in PushBack)
                    {
                        // With a saved push only that push is tried.
                        if (keep >= 0f && push != keep) continue;
                        // A new hut's push is chosen where it would stand unmoved, so the
                        // player's move is taken from there.
                        var hut = HutAt(push, keep >= 0f);
                        // A started or stamped hut is taken at once, without fit or readiness
                        // checks.
                        if (hut.Started || keep >= 0f) { taken = hut; break; }
                        if (OnCommons(hut, villageCenter, face) || PlayerBuiltOn(hut)) continue;
                        // A ready spot beats an unready one, and among ready ones a new spot must
                        // be more than 0.5 flatter to replace the current choice.
                        if (ready == null || (!SiteReady(ready) && SiteReady(hut)) || (SiteReady(hut) && Drop(hut) + 0.5f < Drop(ready)))
                        { ready = hut; readyPush = push; }
                    }
                    // A new hut is built only while 1 to 3 beds are wanted, and is then posed
                    // again with the player's edit applied.
                    if (taken == null && left > 0 && left <= HutBeds && ready != null) taken = HutAt(readyPush, true);
                    // A hut covers at most HutBeds of the remaining beds and takes the slot.
                    if (taken != null) { list.Add(taken); left -= Mathf.Min(left, HutBeds); continue; }
                }
                // With every bed covered, only houses already standing are kept, sized to their
                // full capacity.
                if (left <= 0) { if (length > 0) list.Add(HouseSite(villageCenter, face, i, length, Capacity(length), baseHeight, extra)); continue; }
                Site best = null;
                int seats;
                // A standing house gets as many of the remaining beds as it holds.
                if (length > 0) { seats = Mathf.Min(left, Capacity(length)); best = HouseSite(villageCenter, face, i, length, seats, baseHeight, extra); }
                else
                {
                    // A new house is sized for the remaining beds, at most the longest house's
                    // ten.
                    length = LengthFor(Mathf.Min(left, Capacity(HouseLengths[HouseLengths.Length - 1])));
                    seats = Mathf.Min(left, Capacity(length));
                    Site reserve = null;
                    foreach (float push in PushBack)
                    {
                        var house = HouseSite(villageCenter, face, i, length, seats, baseHeight, push);
                        if (!Fits(house, list, villageCenter, face)) continue;
                        // A ready spot with a drop of 1.6 or less ends the search; otherwise the
                        // flattest ready spot is kept, with the same 0.5 rule as huts.
                        if (SiteReady(house)) { if (best == null || Drop(house) + 0.5f < Drop(best)) best = house; if (Drop(house) <= 1.6f) break; continue; }
                        // The first fitting spot that is not ready is kept as a fallback.
                        if (reserve == null) reserve = house;
                    }
                    // an unready spot is taken only when no later slot has a ready one
                    if (best == null && reserve != null)
                    {
                        bool farther = false;
                        // Later slots are tried at the same length and seats; if any has a ready
                        // spot, this slot is left empty so the beds go there.
                        for (int j = i + 1; j < HouseDirs.Length && !farther; j++)
                            foreach (float push in PushBack)
                            {
                                var house = HouseSite(villageCenter, face, j, length, seats, baseHeight, push);
                                if (Fits(house, list, villageCenter, face) && SiteReady(house)) { farther = true; break; }
                            }
                        if (!farther) best = reserve;
                    }
                }
                // Fits is checked again, so a standing house overlapping earlier choices, or on
                // the green, is left out here.
                if (best != null && Fits(best, list, villageCenter, face)) { list.Add(best); left -= seats; }
            }
            // Storehouses: every one already standing, and one new one only
            // when none stands or all that stand are full.
            var stores = new List<Site>();
            // Every storehouse spot is posed so standing ones are found whatever their index.
            for (int t = 0; t < StoreSpots.Length; t++)
                stores.Add(Place(villageCenter, face, StoreSpots[t], StoreYaws[t], baseHeight, StorehouseWith, 0, "store" + t));
            var built = new List<Site>();
            foreach (var s in stores)
                if (s.Started) built.Add(s);
            // Cancelling removes only unstarted candidates; started storehouses were already
            // collected into built.
            stores.RemoveAll(o => !o.Started && Cancelled(o.Key));
            if (built.Count == 0 || built.TrueForAll(StorehouseFull))
            {
                Site pick = null;
                foreach (var o in stores)
                    if (!o.Started && Fits(o, list, villageCenter, face) && !built.Exists(x => Overlaps(o, x, 1.5f)))
                        { if (SiteReady(o)) { pick = o; break; } pick ??= o; }
                if (pick != null) built.Add(pick);
            }
            list.AddRange(built);
            // A clean-up site is added only when no planned site covers its centre within 1 and
            // village-built structure still stands there.
            for (int q = 0; q < OldStoreSpots.Length; q++)
            {
                var c = Demolish("old storehouse", villageCenter + face * OldStoreSpots[q],
                    face * Quaternion.Euler(0f, OldStoreYaws[q], 0f), new Vector2(3.2f, 3.2f), 1);
                c.Pos.y = 0f;
                bool held = false;
                foreach (var l in list)
                    if (l.Contains(c.Pos, 1f)) held = true;
                if (!held && AnythingBuilt(c)) demolish.Add(c);
            }
            list.AddRange(demolish);
            return list;
        }

        /// Plan edits are keyed by village id in mod data.
        public static string EditKey(string villageId) { return "vplan." + villageId; }

        /// <summary>
        /// Entries are separated by '|' and each is key:cancel:dx:dz:rot, such as
        /// "house1:0:2:-1.5:90". Entries with fewer than five fields are skipped, a number that
        /// fails to parse becomes 0, and a repeated key keeps its last entry.
        /// </summary>
        public static Dictionary<string, PlanEdit> ParseEdits(string spec)
        {
            var d = new Dictionary<string, PlanEdit>();
            if (string.IsNullOrEmpty(spec)) return d;
            var c = CultureInfo.InvariantCulture;
            foreach (var part in spec.Split('|'))
            {
                var f = part.Split(':');
                if (f.Length < 5) continue;
                var e = new PlanEdit { Cancel = f[1] == "1" };
                float.TryParse(f[2], NumberStyles.Float, c, out e.Dx);
                float.TryParse(f[3], NumberStyles.Float, c, out e.Dz);
                float.TryParse(f[4], NumberStyles.Float, c, out e.Rot);
                d[f[0]] = e;
            }
            return d;
        }

        /// <summary>
        /// Entries that change nothing are left out; moves keep one decimal and turns whole
        /// degrees, so 2.25 is written as "2.3".
        /// </summary>
        public static string EncodeEdits(Dictionary<string, PlanEdit> d)
        {
            var c = CultureInfo.InvariantCulture;
            var parts = new List<string>();
            foreach (var k in d)
            {
                var e = k.Value;
                if (!e.Cancel && e.Dx == 0f && e.Dz == 0f && e.Rot == 0f) continue;
                parts.Add(k.Key + ":" + (e.Cancel ? "1" : "0") + ":" + e.Dx.ToString("0.#", c) + ":" + e.Dz.ToString("0.#", c) + ":" + e.Rot.ToString("0", c));
            }
            return string.Join("|", parts.ToArray());
        }

        private static Dictionary<string, PlanEdit> EditsFor(Vector3 villageCenter)
        {
            // With no village at this point there are no edits.
            var v = VillageInfo.At(villageCenter);
            if (v == null) return new Dictionary<string, PlanEdit>();
            return ParseEdits(ModData.Get(EditKey(v.Id), null));
        }

        private static bool Cancelled(string key)
        {
            // A null key, as on sites without one, is never cancelled.
            return key != null && _edits.TryGetValue(key, out var e) && e.Cancel;
        }

        /// A move or turn the player asked for, applied once here so that every
        /// reading of this site's footprint agrees about where it has ended up.
        private static void Edit(Site s, Quaternion face)
        {
            // The move is in the village's facing frame, not the site's, while the turn is added
            // after the site's own yaw.
            if (s.Key == null || !_edits.TryGetValue(s.Key, out var e)) return;
            if (e.Dx == 0f && e.Dz == 0f && e.Rot == 0f) return;
            s.Pos += face * new Vector3(e.Dx, 0f, e.Dz);
            s.Rot = s.Rot * Quaternion.Euler(0f, e.Rot, 0f);
            s.Yaw += e.Rot;
            // Example: an edit of Dx 2, Dz -1.5, Rot 90 turns tag "L|1|8|0" into
            // "L|1|8|0|2|-1.5|90".
            if (s.Tag != null) s.Tag += "|" + e.Dx.ToString("0.#", CultureInfo.InvariantCulture) + "|" + e.Dz.ToString("0.#", CultureInfo.InvariantCulture) + "|" + e.Rot.ToString("0", CultureInfo.InvariantCulture);
        }

        /// What the player has cancelled here.
        public static List<string> CancelledKeys(VillageInfo v)
        {
            // Reads the stored edits directly, without touching the shared _edits.
            var l = new List<string>();
            foreach (var k in ParseEdits(ModData.Get(EditKey(v.Id), null)))
                if (k.Value.Cancel) l.Add(k.Key);
            return l;
        }

        /// Where each house would stand at this village, as a readout for checking.
        public static string DebugHouses(Vector3 villageCenter, float baseHeight, int beds)
        {
            // Repeats the house search for every slot and push, ignoring stamps, standing corners
            // and readiness, and checks clashes only against the workshop.
            var face = VillageLayout.Facing(villageCenter);
            _edits = EditsFor(villageCenter);
            var placed = new List<Site> { Place(villageCenter, face, new Vector3(9f, 0f, 0f), -90f, baseHeight, WorkshopWith, 0, "workshop") };
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < HouseDirs.Length; i++)
            {
                var len = LengthFor(Mathf.Min(beds, Capacity(12)));
                foreach (float push in PushBack)
                {
                    var s = HouseSite(villageCenter, face, i, len, Mathf.Min(beds, Capacity(len)), baseHeight, push);
                    bool commons = OnCommons(s, villageCenter, face);
                    bool clash = false;
                    foreach (var p in placed)
                        if (Overlaps(s, p, 1.5f) || Overlaps(p, s, 1.5f)) clash = true;
                    sb.Append($" slot{i}+{push}: stairs {s.Plan.Stairs} commons {commons} clash {clash};");
                }
            }
            return sb.ToString();
        }

        // ----- deciding where something stands, and whether it is ready to

        /// The lowest and highest ground under a site, held for a few seconds.
        private static void GroundRange(Site s, out float lo, out float hi)
        {
            // Position is rounded to a quarter unit and yaw to a degree; half sizes are scaled by
            // 8 and folded in, so different plans at one spot get different keys.
            long k = ((long)Mathf.RoundToInt(s.Pos.x * 4f) << 40)
                ^ ((long)Mathf.RoundToInt(s.Pos.z * 4f) << 16)
                ^ Mathf.RoundToInt(s.Rot.eulerAngles.y)
                ^ ((long)(s.Plan.Half.x * 8f) << 9) ^ ((long)(s.Plan.Half.y * 8f) << 3);
            // Readings younger than eight seconds are reused; the whole cache is dropped past 512
            // entries.
            if (Ranges.TryGetValue(k, out var r) && Time.time - r.At < 8f)
                { lo = r.Lo; hi = r.Hi; return; }
            GroundRangeNow(s, out lo, out hi);
            if (Ranges.Count > 512) Ranges.Clear();
            Ranges[k] = new Range { Lo = lo, Hi = hi, At = Time.time };
        }

        private static void GroundRangeNow(Site s, out float lo, out float hi)
        {
            // Starting at the extremes means the first sample sets both bounds.
            lo = float.MaxValue;
            hi = float.MinValue;
            // A 5×5 grid: x runs across the footprint with 0.3 kept from each side. Example: hut x
            // = -1.7, -0.85, 0, 0.85, 1.7. Along z the half-length is capped at 4, so a 12-long
            // house samples only z from -3.7 to 3.7.
            for (int i = 0; i < 25; i++)
            {
                float x = ((i % 5) - 2) / 2f * (s.Plan.Half.x - 0.3f);
                float z = ((i / 5) - 2) / 2f * (Mathf.Min(s.Plan.Half.y, 4f) - 0.3f);
                var g = ZoneSystem.instance.GetGroundHeight(s.Pos + s.Rot * new Vector3(x, 0f, z));
                lo = Mathf.Min(lo, g); hi = Mathf.Max(hi, g);
            }
        }

        /// The height the site is built at: read off a piece already standing
        /// if there is one, otherwise the highest ground under it.
        public static void ResolveBase(Site s)
        {
            // Any village-built piece within the footprint plus 0.5 means the site may already be
            // started.
            int villagePieces = 0;
            PieceIndex.Near(s.Pos, s.Plan.Half.magnitude + 1f, Hits);
            foreach (var p in Hits)
                if (p.GetCreator() == 0 && s.Inside(p.transform.position, 0.5f)) villagePieces++;
            // On clear ground the floor is set from the highest sample, so no corner of the
            // building ends up below ground.
            if (villagePieces == 0)
            {
                GroundRange(s, out var tlo, out var thi);
                s.Base = thi;
                return;
            }

            // look at a structural piece belonging to the site itself
            foreach (var p in s.Plan.Parts)
            {
                // Only structure parts are matched; a bed or chest could have been moved.
                if (p.Use != Use.Structure) continue;
                var x = s.Pos + s.Rot * new Vector3(p.Local.x, 0f, p.Local.z);
                var g = ZoneSystem.instance.GetGroundHeight(x);
                PieceIndex.Near(x, 0.3f, Hits);
                foreach (var f in Hits)
                {
                    if (f.GetCreator() != 0 || PieceIndex.NameOf(f) != p.Prefab) continue;
                    // A village-built piece of the same prefab within 0.3 of the part's spot, and
                    // within 3 of where it would stand on flat ground, fixes the base. Example: a
                    // woodwall at local y 1 in a longhouse (Raise 1) found at height 13 gives Base
                    // 11.
                    if (Mathf.Abs(f.transform.position.y - (g + s.Plan.Raise + p.Local.y)) <= 3f)
                    {
                        s.Base = f.transform.position.y - s.Plan.Raise - p.Local.y;
                        s.Started = true;
                        // a few stray pieces far off the ground do not count as a start
                        GroundRange(s, out var lo, out var hi);
                        // With three or fewer pieces, a base more than 1.5 from the highest ground
                        // is not trusted; the ground is used and the site stays unstarted.
                        if (villagePieces <= 3 && Mathf.Abs(s.Base - hi) > 1.5f) { s.Base = hi; s.Started = false; }
                        return;
                    }
                }
            }
            // Village pieces stand there but none matches this plan, so the site is treated as
            // unstarted on its highest ground.
            GroundRange(s, out var klo, out var khi);
            s.Base = khi;
        }

        /// <summary>
        /// A started site is always ready; an unstarted one must be flat enough and reach the
        /// ground within MaxStairs steps. The floor is taken from the highest ground, as
        /// ResolveBase would set it.
        /// </summary>
        public static bool SiteReady(Site s)
        {
            if (s.Started) return true;
            GroundRange(s, out var lo, out var hi);
            if (hi - lo > MaxDrop) return false;
            var floor = hi + s.Plan.Raise;
            var rear = s.Plan.Half.y;
            // Same reach test as StairsFor, except that here six steps are also tried and failing
            // them means not ready.
            if (s.Ground(s.Plan.DoorX, rear + 0.8f).y >= floor - 0.2f) return true;
            for (int n = 1; n <= MaxStairs; n++)
                if (s.Ground(s.Plan.DoorX, rear + 2f * n).y >= floor - n - 0.1f) return true;
            return false;
        }

        // ----- what someone standing in the world still has to do

        /// Started buildings with a door whose stairs are built well enough to use.
        public static List<Site> Doors(VillageInfo v)
        {
            // A new entry starts at -100 so the first call always builds the list.
            if (!Towns.TryGetValue(v.Id, out var e)) Towns[v.Id] = e = new TownCache { At = -100f };
            // The same list object is cleared and refilled each time, so a held reference changes
            // after the next refresh.
            if (Time.time - e.At < 6f) return e.Sites;
            e.At = Time.time;
            e.Sites.Clear();
            if (ZoneSystem.instance == null) return e.Sites;
            float h; int beds; int stage = 3;
            // A camp takes height, beds and stage from CampTown; a village needs a ground target
            // and wants beds for its current villagers at stage 3.
            if (CampTown.IsCamp(v))
            {
                h = CampTown.Height(v);
                beds = CampTown.Beds(v);
                var co = CampTown.Camp(v);
                if (co != null) stage = co.Stage;
            }
            else
            {
                if (!VillageGround.Target(v, out h)) return e.Sites;
                beds = BedsWanted(v, Recruitment.Wanderer.VillagersIn(v));
            }
            var sites = Sites(v.Center, h, beds, stage);
            foreach (var s in sites)
            {
                if (!s.Plan.HasDoor || !s.Started) continue;
                foreach (var p in s.Plan.Parts)
                    if (p.Prefab == "wood_stair") { s.Walkable = VillageLayout.Built(p.Prefab, s.World(p), false); break; }
                if (s.Plan.Stairs == 0) s.Walkable = true;
                if (s.Walkable) e.Sites.Add(s);
            }
            return e.Sites;
        }

        /// <summary>
        /// Returns true with a waypoint when exactly one of me and goal is inside a usable
        /// building; otherwise via stays at goal and the result is false.
        /// </summary>
        public static bool Route(Vector3 me, Vector3 goal, out Vector3 via)
        {
            via = goal;
            var v = VillageInfo.At(goal) ?? VillageInfo.At(me) ?? CampTown.At(goal) ?? CampTown.At(me);
            if (v == null) return false;
            foreach (var s in Doors(v))
            {
                var floor = s.Floor;
                // Inside also needs height: within 0.8 below the floor for the goal, 0.6 for me,
                // so someone standing on the ground under a raised floor counts as outside. The
                // goal must also be 0.3 inside the walls.
                var goalIn = s.Inside(goal, -0.3f) && goal.y > floor - 0.8f;
                var meIn = s.Inside(me, 0.1f) && me.y > floor - 0.6f;
                // Both inside or both outside this building means its door is not needed.
                if (goalIn == meIn) continue;

                var local = s.Local(me);
                var doorX = s.Plan.DoorX;
                var south = s.Plan.Half.y;
                var length = 2f * s.Plan.Stairs;
                // A strip 1.6 either side of the door line, from 2.3 inside the wall to 2.5 past
                // the stairs' end, counts as already at the doorway.
                var inStrip = Mathf.Abs(local.x - doorX) < 1.6f && local.z > south - 2.3f && local.z < south + length + 2.5f;
                // This point is 1.1 inside the door wall, at floor height.
                var inside = s.Pos + s.Rot * new Vector3(doorX, 0f, south - 1.1f);
                inside.y = floor;
                // Foot of the stairs: 2 beyond the last step, on the terrain.
                var foot = s.Pos + s.Rot * new Vector3(doorX, 0f, south + length + 1f);
                foot.y = ZoneSystem.instance.GetGroundHeight(foot);
                // Going in: from far off head for the foot of the stairs, and once in the strip,
                // for the point inside. Going out is the reverse.
                if (goalIn)
                    via = inStrip ? inside : foot;
                else
                    via = inStrip ? foot : inside;
                return true;
            }
            return false;
        }
    }
}
