using System;
using System.Collections.Generic;
using UnityEngine;
using BepInEx;
using Jotunn.Utils;
using ValheimDynasty.Villages;

namespace ValheimDynasty.Villagers
{
    // The camp plan every village grows into, kind by kind: a campfire, a workbench for the town,
    // chests, a bed for each villager and a ring of stake walls, all laid out in the camp's own facing.
    internal static class VillageLayout
    {
        internal enum Kind { Fire, Workbench, Chest, Bed, Wall }

        private static readonly Dictionary<string, Vector3> Footprints = new Dictionary<string, Vector3>();
        private static readonly Dictionary<string, Vector2> Heights = new Dictionary<string, Vector2>();

        public const float HallHeight = 4f;
        private static float _nextBlockLog;

        // The camp centre on the ground, for anything that must stand on it (fire, workbench, walls, hall).
        public static Vector3 Center(Vector3 home)
        {
            // Falls back to the home itself when no village is recorded there.
            VillageInfo info = VillageInfo.At(home);
            Vector3 center = info != null ? info.Center : home;
            if (ZoneSystem.instance != null) center.y = ZoneSystem.instance.GetGroundHeight(center);
            return center;
        }

        // Each camp turns to its own fixed angle so civic slots (whose rotation is the camp's own) never mix two directions.
        public static Quaternion Facing(Vector3 center)
        {
            // The centre is rounded to 2 m cells before hashing, so centres that land in the same
            // cell always get the same facing. A centre at the origin gives bucket 0 and yaw 0.
            // Every result is a multiple of 90 degrees.
            int bucket = Mathf.RoundToInt(center.x * 0.5f) * 73856093 ^ Mathf.RoundToInt(center.z * 0.5f) * 19349663;
            return Quaternion.Euler(0f, Mathf.Abs(bucket) % 4 * 90f, 0f);
        }

        /// <summary>
        /// Null for any prefab the camp plan does not place; Tidy skips those pieces.
        /// </summary>
        public static Kind? KindOf(string prefabName)
        {
            switch (prefabName)
            {
                case "fire_pit": return Kind.Fire;
                case "piece_workbench": return Kind.Workbench;
                case "piece_chest_wood": return Kind.Chest;
                case "bed": return Kind.Bed;
                case "stake_wall": return Kind.Wall;
                default: return null;
            }
        }

        // How wide the prefab really is, from its colliders, clamped and cached.
        public static Vector3 Footprint(GameObject prefab)
        {
            // Sizes are cached by prefab name only, so every object sharing a name shares the
            // first size measured.
            if (Footprints.TryGetValue(prefab.name, out Vector3 cached)) return cached;
            Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            Vector3 max = -min;
            Transform root = prefab.transform;
            bool any = false;
            foreach (Collider col in prefab.GetComponentsInChildren<Collider>(true))
            {
                if (col == null || col.isTrigger) continue;
                Bounds b;
                // Capsules count as a cube of their diameter. Any other collider type adds
                // nothing.
                if (col is BoxCollider box) b = new Bounds(box.center, box.size);
                else if (col is MeshCollider mesh && mesh.sharedMesh) b = mesh.sharedMesh.bounds;
                else if (col is CapsuleCollider cap) b = new Bounds(cap.center, Vector3.one * cap.radius * 2f);
                else continue;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = b.center + Vector3.Scale(b.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    // Corners are taken into the root's space, so child offsets and rotations
                    // count but the root's own rotation does not.
                    Vector3 local = root.InverseTransformPoint(col.transform.TransformPoint(corner));
                    min = Vector3.Min(min, local);
                    max = Vector3.Max(max, local);
                    any = true;
                }
            }
            // Without a usable collider the size falls back to 1.5 x 1 x 1.5. Only width and depth
            // are clamped to 0.5–6 m; height passes through.
            Vector3 size = any ? max - min : new Vector3(1.5f, 1f, 1.5f);
            size.x = Mathf.Clamp(size.x, 0.5f, 6f);
            size.z = Mathf.Clamp(size.z, 0.5f, 6f);
            Footprints[prefab.name] = size;
            return size;
        }

        private static GameObject Prefab(string name)
        {
            return ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab(name);
        }

        // The places for that kind, in the camp's own rows, in order of preference.
        public static List<Slot> Slots(Kind kind, Vector3 center)
        {
            Quaternion face = Facing(center);
            var list = new List<Slot>();
            switch (kind)
            {
                case Kind.Fire:
                    list.Add(Make(center, face, Vector3.zero, 0f));
                    // Rings at 2.5, 4.5 and 6.5 m, eight spots each. The 6.6 bound keeps the last
                    // ring despite float drift. With the centre that makes 25 slots, nearest
                    // first.
                    for (float radius = 2.5f; radius <= 6.6f; radius += 2f)
                        for (int i = 0; i < 8; i++)
                            list.Add(Make(center, face, Quaternion.Euler(0f, i * 45f, 0f) * new Vector3(0f, 0f, radius), 0f));
                    break;

                case Kind.Workbench:
                    // The workbench sits 5 m out on the camp's local x.
                    list.Add(Make(center, face, new Vector3(5f, 0f, 0f), -90f));
                    break;

                case Kind.Chest:
                    GameObject chest = Prefab("piece_chest_wood");
                    Vector3 chestSize = chest != null ? Footprint(chest) : new Vector3(1.4f, 1f, 0.9f);
                    // Leaves a 0.25 m gap between chests across a row.
                    float width = chestSize.x + 0.25f;
                    // 3 rows by 4 columns gives 12 slots, centred across the camp axis. With the
                    // fallback chest the width is 1.65, columns sit at -2.475, -0.825, 0.825 and
                    // 2.475, and rows at 7.2, 8.6 and 10.0 m, clear of the outer fire ring.
                    for (int row = 0; row < 3; row++)
                        for (int col = 0; col < 4; col++)
                            list.Add(Make(center, face,
                                new Vector3(7.2f + row * (chestSize.z + 0.5f), 0f, (col - 1.5f) * width), -90f));
                    break;

                case Kind.Bed:
                    GameObject bedPrefab = Prefab("bed");
                    Vector3 bedSize = bedPrefab != null ? Footprint(bedPrefab) : new Vector3(1.2f, 1f, 2.3f);
                    // Beds are turned so their long side runs along the camp's x axis, whichever
                    // axis the prefab is long on.
                    bool sleepAlongZ = bedSize.z >= bedSize.x;
                    float bedLength = sleepAlongZ ? bedSize.z : bedSize.x;
                    float bedWidth = sleepAlongZ ? bedSize.x : bedSize.z;
                    float yaw = sleepAlongZ ? 90f : 0f;
                    float step = bedWidth + 0.35f;
                    // 3 rows of 6 gives 18 beds behind the centre, on negative x. The fallback bed
                    // gives length 2.3 and step 1.55, so rows sit at -5.65, -8.85 and -12.05 m and
                    // columns at ±0.775, ±2.325 and ±3.875.
                    for (int row = 0; row < 3; row++)
                        for (int col = 0; col < 6; col++)
                            list.Add(Make(center, face,
                                new Vector3(-(4.5f + bedLength / 2f + row * (bedLength + 0.9f)), 0f, (col - 2.5f) * step), yaw));
                    break;

                case Kind.Wall:
                    GameObject wall = Prefab("stake_wall");
                    float pieceWidth = wall != null ? Mathf.Max(1f, Footprint(wall).x) : 2f;
                    // Enough pieces to close a 16 m ring. With a 2 m piece that is ceil(100.53 /
                    // 2) = 51 pieces, about 7.06 degrees apart.
                    int count = Mathf.CeilToInt(Mathf.PI * 32f / pieceWidth);
                    for (int i = 0; i < count; i++)
                    {
                        float angle = i * 360f / count;
                        // Any spot within 1.1 steps of the camp's forward is dropped. With 51
                        // pieces that is the angles 0, 7.06 and 352.94, a gate three pieces wide.
                        if (Mathf.Abs(Mathf.DeltaAngle(angle, 0f)) < 360f / count * 1.1f) continue; // leave the gate gap
                        Vector3 direction = Quaternion.Euler(0f, angle, 0f) * Vector3.forward;
                        // Each piece turns by its own angle around the ring.
                        list.Add(Make(center, face, direction * 16f, angle));
                    }
                    break;
            }
            return list;
        }

        // Lowest and highest the prefab reaches above its own origin, from its collider boxes, cached.
        public static Vector2 Height(GameObject prefab)
        {
            if (Heights.TryGetValue(prefab.name, out Vector2 cached)) return cached;
            float low = float.MaxValue, high = float.MinValue;
            foreach (Collider col in prefab.GetComponentsInChildren<Collider>(true))
            {
                if (col == null || col.isTrigger) continue;
                Bounds b;
                // Capsules are left out here, unlike in Footprint.
                if (col is BoxCollider box) b = new Bounds(box.center, box.size);
                else if (col is MeshCollider mesh && mesh.sharedMesh) b = mesh.sharedMesh.bounds;
                else continue;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = b.center + Vector3.Scale(b.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    float h = prefab.transform.InverseTransformPoint(col.transform.TransformPoint(corner)).y;
                    low = Mathf.Min(low, h);
                    high = Mathf.Max(high, h);
                }
            }
            // With no box or mesh collider the result is 0 to 2 m.
            Vector2 height = low == float.MaxValue ? new Vector2(0f, 2f) : new Vector2(low, high);
            Heights[prefab.name] = height;
            return height;
        }

        // Bed length and the spacing between beds across a row.
        private static void BedRows(out float length, out float step)
        {
            GameObject bed = Prefab("bed");
            Vector3 size = bed != null ? Footprint(bed) : new Vector3(1.2f, 1f, 2.3f);
            bool sleepAlongZ = size.z >= size.x;
            length = sleepAlongZ ? size.z : size.x;
            float width = sleepAlongZ ? size.x : size.z;
            step = width + 0.35f;
        }

        // How far behind the camp centre, along the camp's own look, that bed row lies.
        private static float ColumnX(int column)
        {
            BedRows(out float length, out float _);
            // This is the same x as the matching bed row in Slots. Column 0 is the row nearest the
            // centre.
            return -(4.5f + length / 2f + column * (length + 0.9f));
        }

        public static Vector3 HallCenter(Vector3 center, int column)
        {
            return center + Facing(center) * new Vector3(ColumnX(column), 0f, 0f);
        }

        // The raised common hall over one bed row: the lower posts, the posts standing on them, then the floor deck.
        public static List<Part> ShelterParts(Vector3 center, int column)
        {
            var list = new List<Part>();
            GameObject pole = Prefab("wood_pole2");
            GameObject floorPrefab = Prefab("wood_floor");
            // The list is empty when either prefab is not registered.
            if (pole == null || floorPrefab == null) return list;
            Quaternion face = Facing(center);
            float x = ColumnX(column);
            // The deck height is measured from the lowest ground under the posts.
            float ground = float.MaxValue;
            foreach (int a in new[] { -1, 1 })
                foreach (int b in new[] { -5, 0, 5 })
                    ground = Mathf.Min(ground, Ground(center + face * new Vector3(x + a * 2f, 0f, b)));
            Vector2 wood = Height(pole);
            float span = wood.y - wood.x;          // the length of one post
            float topY = ground + span * 2f + 0.05f;   // deck on top of two posts stacked
            Vector2 floor = Height(floorPrefab);
            var lower = new List<Part>();
            var upper = new List<Part>();
            // With posts spanning 0 to 2 m and the lowest ground at 10 m, the deck top is at
            // 14.05, the upper post origin at 12.05 and the lower one at 10.05. The lower post's
            // foot stands 5 cm above the lowest ground and sinks into any higher ground.
            foreach (int side in new[] { -1, 1 })
            {
                foreach (int row in new[] { -5, 0, 5 })
                {
                    Vector3 at = center + face * new Vector3(x + side * 2f, 0f, row);
                    var standOn = at; standOn.y = topY - wood.y;                // the upper post reaches up to the deck
                    var lowerAt = at; lowerAt.y = topY - span - wood.y;            // the lower post carries the upper one
                    lower.Add(new Part { Prefab = "wood_pole2", Slot = new Slot { Pos = lowerAt, Rot = face }, Lower = true });
                    // Below is the spot of the lower post this one stands on.
                    upper.Add(new Part { Prefab = "wood_pole2", Slot = new Slot { Pos = standOn, Rot = face }, Upper = true, Below = lowerAt });
                }
            }
            // Every lower post comes before any upper post in the list.
            list.AddRange(lower);
            list.AddRange(upper);
            foreach (int side in new[] { -1, 1 })
                for (int step = -2; step <= 2; step++)
                {
                    Vector3 at = center + face * new Vector3(x + side * 1f, 0f, step * 2f);
                    at.y = topY - 0.05f - floor.x;   // deck right on top of the posts, nudged down against overhang
                    list.Add(new Part { Prefab = "wood_floor", Slot = new Slot { Pos = at, Rot = face } });
                }
            return list;
        }

        // A pole or floor of ours near a hall that stands on none of the hall's planned spots. Null when there is none.
        public static Piece StrayHallPiece(Vector3 center, int columns)
        {
            var parts = new List<Vector3>();   // where every hall piece should be
            for (int column = 0; column < columns; column++)
                foreach (Part part in ShelterParts(center, column))
                    parts.Add(part.Slot.Pos);
            // The search covers the middles of rows 0 and 1, each up to 8 m out.
            for (int column = 0; column < 2; column++)
            {
                Vector3 mid = HallCenter(center, column);
                foreach (Piece piece in WorldScan.All<Piece>(3f))
                {
                    if (piece == null || piece.GetCreator() != 0L) continue;
                    ZNetView view = piece.GetComponent<ZNetView>();
                    if (view == null || !view.IsValid()) continue;
                    string prefabName = Utils.GetPrefabName(piece.gameObject);
                    if (prefabName != "wood_pole2" && prefabName != "wood_floor") continue;
                    Vector3 offset = piece.transform.position - mid;
                    offset.y = 0f;
                    if (offset.sqrMagnitude > 8f * 8f) continue;   // nothing of the hall stands more than this from its own middle
                    bool belongs = false;
                    foreach (Vector3 hallSpot in parts)
                        if ((hallSpot - piece.transform.position).sqrMagnitude < 0.35f * 0.35f) { belongs = true; break; }
                    if (belongs) continue;   // the hall's own posts or deck
                    return piece;
                }
            }
            return null;
        }

        // Takes down one piece and puts what it was made of into a camp chest with room.
        public static void Dismantle(Piece p, Vector3 center, float radius)
        {
            ZNetView view = p != null ? p.GetComponent<ZNetView>() : null; // already off this world needs only the index dropped
            if (view == null || !view.IsValid())
            {
                WorldScan.Invalidate<Piece>();
                return;
            }
            var refund = new List<KeyValuePair<GameObject, int>>();
            // Resources are read before Remove destroys the piece.
            Refund(p, refund);
            Remove(p);
            WorldScan.Invalidate<Piece>();
            foreach (KeyValuePair<GameObject, int> pair in refund)
            {
                // A chest is looked up per item, so once one fills, the next one with room is
                // used. With none, that item is not given back.
                Container chest = Village.ChestWithRoom(center, radius, center);
                if (chest != null)
                {
                    // Ownership is taken first, so this peer may change the chest's inventory.
                    chest.GetComponent<ZNetView>().ClaimOwnership();
                    chest.GetInventory().AddItem(pair.Key, pair.Value);
                }
            }
        }

        private static float Ground(Vector3 p)
        {
            return ZoneSystem.instance == null ? p.y : ZoneSystem.instance.GetGroundHeight(p);
        }

        // Who is working on which spot, so two villagers do not race for the same piece.
        private static readonly Dictionary<string, KeyValuePair<UnityEngine.Object, float>> Claims = new Dictionary<string, KeyValuePair<UnityEngine.Object, float>>();

        // True if this object may carry on with the spot (for a while), false if another live claimant still holds it.
        public static bool Claim(Vector3 at, UnityEngine.Object who)
        {
            // Spots are keyed on 0.5 m cells in all three axes.
            string key = Mathf.RoundToInt(at.x * 2f) + "," + Mathf.RoundToInt(at.y * 2f) + "," + Mathf.RoundToInt(at.z * 2f);
            // An expired claim, a destroyed claimant or the same object asking again lets the
            // caller take or renew the spot.
            if (Claims.TryGetValue(key, out KeyValuePair<UnityEngine.Object, float> claim) && claim.Value > Time.time
                && claim.Key != null && claim.Key != who)
                return false;
            // A claim lasts 45 s from its latest success.
            Claims[key] = new KeyValuePair<UnityEngine.Object, float>(who, Time.time + 45f);
            return true;
        }

        // Whether that piece already stands at the spot.
        // fresh = checking straight from the physics, so a just-built piece is seen before the index has picked it up
        public static bool Built(string prefabName, Vector3 at, bool fresh = false)
        {
            if (fresh)
            {
                // The search is wider than the 0.35 m match, so pieces whose collider sits off
                // their origin are still found.
                foreach (Collider col in Physics.OverlapSphere(at, 0.6f))
                {
                    Piece p = col != null ? col.GetComponentInParent<Piece>() : null;
                    if (p != null && (p.transform.position - at).sqrMagnitude < 0.35f * 0.35f && Utils.GetPrefabName(p.gameObject) == prefabName)
                        return true;
                }
                return false;
            }
            return PieceIndex.At(prefabName, at, 0.35f, 0.35f, false) != null;
        }

        // The field ground, 12 m behind the camp centre.
        public static Vector3 FieldCenter(Vector3 home)
        {
            Vector3 center = Center(home);
            Vector3 spot = center + Facing(center) * new Vector3(0f, 0f, -12f);
            // The height is read again at the field spot, not carried over from the centre.
            if (ZoneSystem.instance != null) spot.y = ZoneSystem.instance.GetGroundHeight(spot);
            return spot;
        }

        private static Slot Make(Vector3 center, Quaternion face, Vector3 local, float yaw)
        {
            // Whenever terrain is loaded, the slot's height is the ground's, not the centre's.
            Vector3 pos = center + face * local;
            if (ZoneSystem.instance != null)
                pos.y = ZoneSystem.instance.GetGroundHeight(pos);
            return new Slot { Pos = pos, Rot = face * Quaternion.Euler(0f, yaw, 0f) };
        }

        /// <summary>
        /// One hall piece to build. Lower and Upper mark the two post layers; deck pieces have
        /// neither.
        /// </summary>
        internal struct Part
        {
            public string Prefab;
            public Slot Slot;
            public bool Lower;
            public bool Upper;
            public Vector3 Below;
        }

        /// <summary>
        /// Where a piece goes: a ground position and its final rotation, including the camp's
        /// facing.
        /// </summary>
        internal struct Slot
        {
            public Vector3 Pos;
            public Quaternion Rot;
        }

        // A slot is free when nothing solid but characters and dropped items stands in its footprint (a fire may share
        // with cooking stations) and the ground under each corner is within 0.9 m of the slot's own height.
        private static int _mask = -1;
        private static readonly Collider[] Hits = new Collider[32];
        public static string LastBlocker = "";

        public static bool Free(Slot s, GameObject prefab, HashSet<Piece> ignore = null)
        {
            // -1 marks the layer mask as not yet built.
            if (_mask == -1)
                _mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "vehicle");
            Vector3 size = Footprint(prefab);
            // A half-height of 0.6 centred 0.75 m up checks from 0.15 to 1.35 m above the slot, so
            // the ground itself and low bumps do not block.
            var box = new Vector3(size.x * 0.5f - 0.05f, 0.6f, size.z * 0.5f - 0.05f); // just inside the edges
            // Only the first 32 overlaps are looked at.
            int n = Physics.OverlapBoxNonAlloc(s.Pos + Vector3.up * 0.75f, box, Hits, s.Rot, _mask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                Collider col = Hits[i];
                if (col == null) continue;
                if (ignore != null)
                {
                    Piece hit = col.GetComponentInParent<Piece>();
                    if (hit != null && ignore.Contains(hit)) continue; // pieces that are about to move themselves
                }
                if (col.GetComponentInParent<Character>() != null) continue;
                if (col.GetComponentInParent<ItemDrop>() != null) continue;
                // A fire may overlap a cooking station.
                if (prefab.GetComponent<Fireplace>() != null && col.GetComponentInParent<CookingStation>() != null) continue;
                // Kept for the log lines in NextFree and Tidy.
                LastBlocker = col.transform.root.name;
                return false;
            }
            if (ZoneSystem.instance != null) // not on a slope or step too steep for the footprint
            {
                for (int i = 0; i < 4; i++)
                {
                    Vector3 corner = s.Pos + s.Rot * new Vector3(((i & 1) == 0 ? -1 : 1) * size.x * 0.5f,
                        0f, ((i & 2) == 0 ? -1 : 1) * size.z * 0.5f);
                    // Each footprint corner must be within 0.9 m of the slot's height.
                    if (Mathf.Abs(ZoneSystem.instance.GetGroundHeight(corner) - s.Pos.y) > 0.9f) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns the first free slot in order of preference, or false with a default slot when
        /// every one is blocked.
        /// </summary>
        public static bool NextFree(Kind kind, Vector3 center, GameObject prefab, out Slot slot)
        {
            foreach (Slot candidate in Slots(kind, center))
                if (Free(candidate, prefab))
                {
                    slot = candidate;
                    return true;
                }
            // Logs at most once a minute, shared across all kinds.
            if (Time.time > _nextBlockLog)
            {
                _nextBlockLog = Time.time + 60f;
                if (DynastyPlugin.VerboseOn) DynastyPlugin.Log.LogInfo($"Camp plan: no free spot for a {kind} (last blocked by {LastBlocker}).");
            }
            slot = default;
            return false;
        }

        // Moves whatever is built around a home into the camp as it now stands and removes the rest,
        // so an old drifting camp actually takes the new footprint.
        public static string Tidy(Vector3 center, float radius)
        {
            int beds = 0;
            // Living villagers whose home lies within the radius; their count sets how many beds
            // stay.
            foreach (VillagerCharacter v in VillagerCharacter.All)
                if (v != null && !v.IsDead() && (v.Home - center).sqrMagnitude < radius * radius)
                    beds++;

            var byKind = new Dictionary<Kind, List<Piece>>();
            var cooking = new List<Piece>();
            var hallPieces = new List<Piece>();
            foreach (Piece p in UnityEngine.Object.FindObjectsOfType<Piece>())
            {
                // Only pieces with no creator are touched.
                if (p == null || p.GetCreator() != 0L) continue;
                ZNetView zv = p.GetComponent<ZNetView>();
                if (zv == null || !zv.IsValid() || (p.transform.position - center).sqrMagnitude > radius * radius) continue;
                string name = Utils.GetPrefabName(p.gameObject);
                if (name == "piece_cookingstation") { cooking.Add(p); continue; }
                if (name == "wood_pole2" || name == "wood_floor") { hallPieces.Add(p); continue; }
                Kind? kind = KindOf(name);
                if (kind == null) continue;
                if (!byKind.TryGetValue(kind.Value, out var list)) byKind[kind.Value] = list = new List<Piece>();
                list.Add(p);
            }

            var others = new HashSet<Piece>(cooking);   // anything this pass has still to move, so it does not block a spot
            foreach (List<Piece> list in byKind.Values)
                foreach (Piece p in list) others.Add(p);

            int kept = 0, removed = 0;
            Slot? fireSlot = null;
            var refunds = new List<KeyValuePair<GameObject, int>>(); // collected here, handed to a chest at the end

            // every kind moves into its own grid, in a fixed order and closest piece first
            var order = new List<KeyValuePair<Kind, List<Piece>>>(byKind);
            // Enum order: fire, workbench, chest, bed, wall.
            order.Sort((a, b) => a.Key.CompareTo(b.Key));
            foreach (var pair in order)
            {
                List<Piece> list = pair.Value;
                // The nearest pieces get the earliest slots and are the ones kept.
                list.Sort((a, b) => (a.transform.position - center).sqrMagnitude.CompareTo((b.transform.position - center).sqrMagnitude));
                int keepAtMost = pair.Key == Kind.Bed ? Mathf.Max(1, beds) : pair.Key == Kind.Chest || pair.Key == Kind.Wall ? int.MaxValue : 1; // beds match villagers, chests are not owned and walls fill the ring
                List<Slot> grid = Slots(pair.Key, center);
                // Shared by every piece of this kind, so each piece takes a later slot than the
                // one before.
                int attempt = 0;
                for (int i = 0; i < list.Count; i++)
                {
                    // The registered prefab is used when there is one, so Footprint reuses the
                    // size cached for that name.
                    var source = Prefab(Utils.GetPrefabName(list[i].gameObject)) ?? list[i].gameObject;
                    if (i >= keepAtMost)
                    {
                        // chests are never taken down
                        if (pair.Key == Kind.Chest) continue;
                        Refund(list[i], refunds);
                        Remove(list[i]);
                        removed++;
                        continue;
                    }
                    if (pair.Key == Kind.Fire)
                    {
                        // the fire takes the first free fire slot, or the last one if none is free
                        int f = 0; while (f < grid.Count - 1 && !Free(grid[f], source, others)) f++;
                        Move(list[i].gameObject, grid[f]);
                        kept++; fireSlot = grid[f];
                        continue;
                    }
                    while (attempt < grid.Count && !Free(grid[attempt], source, others))
                    {
                        if (DynastyPlugin.VerboseOn) DynastyPlugin.Log.LogInfo($"Tidy: {pair.Key} slot {attempt} blocked by {LastBlocker}.");
                        attempt++;
                    }
                    if (attempt < grid.Count)
                    {
                        Move(list[i].gameObject, grid[attempt++]);
                        kept++;
                        continue;
                    }
                    // no free slot left: the piece stays where it is
                }
            }

            Slot burnHere;
            if (fireSlot.HasValue) burnHere = fireSlot.Value;
            else
            {
                Fireplace nf = VillagerPlaces.NearestBurningFire(center, radius);
                // Without a moved fire, the nearest burning fire is used, else the camp's centre
                // fire slot.
                burnHere = nf != null ? new Slot { Pos = nf.transform.position, Rot = nf.transform.rotation } : Slots(Kind.Fire, center)[0];
            }
            for (int i = 0; i < cooking.Count; i++)
            {
                // Only the first cooking station found stays, placed on the fire; Free lets the
                // two share.
                if (i == 0) { Move(cooking[i].gameObject, burnHere); kept++; continue; }
                Refund(cooking[i], refunds);
                Remove(cooking[i]);
                removed++;
            }
            for (int i = 0; i < hallPieces.Count; i++) // poles and floors doubled on the same spot: the later copies go
            {
                // Null marks a copy already taken down.
                if (hallPieces[i] == null) continue;
                string name = Utils.GetPrefabName(hallPieces[i].gameObject);
                for (int j = i + 1; j < hallPieces.Count; j++)
                {
                    if (hallPieces[j] == null || Utils.GetPrefabName(hallPieces[j].gameObject) != name) continue;
                    // The same prefab within 0.35 m counts as a copy.
                    if ((hallPieces[i].transform.position - hallPieces[j].transform.position).sqrMagnitude > 0.35f * 0.35f)  // not a copy
                        continue;
                    Refund(hallPieces[j], refunds);
                    Remove(hallPieces[j]);
                    hallPieces[j] = null;
                    removed++;
                }
            }

            foreach (KeyValuePair<GameObject, int> pair in refunds)
            {
                Container chest = Village.ChestWithRoom(center, radius, center); // materials go into a camp chest with room
                if (chest != null)
                {
                    chest.GetComponent<ZNetView>().ClaimOwnership();
                    chest.GetInventory().AddItem(pair.Key, pair.Value);
                }
            }
            // Indexes that may hold the moved or removed pieces are cleared.
            WorldScan.Invalidate<Piece>();
            WorldScan.Invalidate<Container>();
            WorldScan.Invalidate<Fireplace>();
            WorldScan.Invalidate<CookingStation>();
            VillagerPlaces.Invalidate();

            string result = $"Tidied the camp: moved {kept} building(s) into place, took down {removed} extra.";
            DynastyPlugin.Log.LogInfo(result);
            return result;
        }

        internal static void Move(GameObject go, Slot s)
        {
            ZNetView view = go.GetComponent<ZNetView>();
            // Ownership comes before writing, so the new position and rotation are saved on the
            // ZDO others read.
            view.ClaimOwnership();
            go.transform.SetPositionAndRotation(s.Pos, s.Rot);
            view.GetZDO().SetPosition(s.Pos);
            view.GetZDO().SetRotation(s.Rot);
        }

        // What a piece gives back when taken down: its recoverable build resources.
        internal static void Refund(Piece p, List<KeyValuePair<GameObject, int>> refunds)
        {
            // Only recoverable resources with a positive amount, each at its full amount.
            if (p.m_resources == null) return;
            foreach (Piece.Requirement req in p.m_resources)
                if (req != null && req.m_resItem != null && req.m_recover && req.m_amount > 0)
                    refunds.Add(new KeyValuePair<GameObject, int>(req.m_resItem.gameObject, req.m_amount));
        }

        internal static void Remove(Piece p)
        {
            ZNetView view = p != null ? p.GetComponent<ZNetView>() : null;
            // Nothing is done for a null piece or an invalid view.
            if (view == null || !view.IsValid()) return;
            view.ClaimOwnership();
            ZNetScene.instance.Destroy(p.gameObject);
        }
    }
}
