/*
 * Builds a catalog of what can be planted by reading the Cultivator item's build menu from
 * ObjectDB, and does so lazily on first access. The first piece whose TerrainOp paints "Cultivate"
 * is kept as the tilling tool. Every piece with both a Plant and a Piece becomes a Crop, recording
 * its cost, its name, the item prefabs its grown forms yield, and whether any grown form is a
 * tree. The public properties run that load, and the queries below go through them. Crowded and
 * FieldCount work differently: they count Plants and Pickables from WorldScan's cached lists by
 * squared distance.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using ValheimDynasty.Villages;

namespace ValheimDynasty.Villagers
{
    // What villagers plant, asked for instead of hard-coding Valheim's plant lists: the Cultivator's
    // build menu is exactly "what the player is allowed to grow", including plants added by mods.
    internal static class Farming
    {
        /// <summary>
        /// One plantable entry. Yields holds item prefab names, not display names, so a Pickable is
        /// matched by its m_itemPrefab.name.
        /// </summary>
        internal sealed class Crop
        {
            public GameObject Piece;
            public Plant Plant;
            public Piece.Requirement[] Cost;
            public HashSet<string> Yields = new HashSet<string>();
            public bool IsTree;
            public string Name;
        }

        /// <summary>
        /// Stays null until ObjectDB exists. Once it is assigned, even to the empty list left when
        /// the Cultivator can't be read, Load never runs its body again.
        /// </summary>
        private static List<Crop> _crops;
        private static GameObject _cultivate;
        private static string _cultivatorToken;

        public static List<Crop> Crops { get { Load(); return _crops; } }
        public static GameObject CultivatePiece { get { Load(); return _cultivate; } }
        public static string CultivatorToken { get { Load(); return _cultivatorToken; } }

        private static void Load()
        {
            // Before ObjectDB is up, the properties return null and a later access tries again.
            if (_crops != null || ObjectDB.instance == null)
            {
                return;
            }
            _crops = new List<Crop>();

            GameObject cultivatorPrefab = ObjectDB.instance.GetItemPrefab("Cultivator");
            ItemDrop cult = cultivatorPrefab != null ? cultivatorPrefab.GetComponent<ItemDrop>() : null;
            if (cult == null || cult.m_itemData.m_shared.m_buildPieces == null)
            {
                DynastyPlugin.Log.LogWarning("Farming: couldn't read the Cultivator's build menu; villagers won't farm.");
                return;
            }
            // The item's shared name token, not its prefab name.
            _cultivatorToken = cult.m_itemData.m_shared.m_name;

            foreach (GameObject piece in cult.m_itemData.m_shared.m_buildPieces.m_pieces)
            {
                if (piece == null)
                {
                    continue;
                }
                TerrainOp op = piece.GetComponent<TerrainOp>();
                // The paint type is compared by its enum name. The _cultivate == null test keeps
                // only the first matching piece; a later one falls through to the Plant check
                // below.
                if (op != null && op.m_settings != null && op.m_settings.m_paintType.ToString() == "Cultivate"
                    && _cultivate == null)
                {
                    _cultivate = piece;     // the hoe the player uses per spot
                    continue;
                }
                Plant plant = piece.GetComponent<Plant>();
                Piece info = piece.GetComponent<Piece>();
                // Pieces without a Plant, a Piece or grown prefabs (other tools in the menu) are
                // not crops.
                if (plant == null || info == null || plant.m_grownPrefabs == null)
                {
                    continue;
                }
                Crop crop = new Crop { Piece = piece, Plant = plant, Cost = info.m_resources, Name = info.m_name };
                foreach (GameObject grown in plant.m_grownPrefabs)
                {
                    if (grown == null)
                    {
                        continue;
                    }
                    // A single grown form with a TreeBase marks the whole crop as a tree, which
                    // hides it from IsCrop and CropYielding.
                    if (grown.GetComponent<TreeBase>() != null)
                    {
                        crop.IsTree = true;
                    }
                    Pickable p = grown.GetComponent<Pickable>();
                    if (p != null && p.m_itemPrefab != null)
                    {
                        // The set drops duplicates: two grown variants dropping the same item add
                        // its name once.
                        crop.Yields.Add(p.m_itemPrefab.name);
                    }
                }
                _crops.Add(crop);
            }
            DynastyPlugin.Log.LogInfo("Farming: " + _crops.Count + " plantable crops and saplings, "
                                    + "cultivate tool " + (_cultivate != null ? _cultivate.name : "missing") + ".");
        }

        // Is this pickable a crop from the Cultivator list (saplings excluded: they're trees)?
        public static bool IsCrop(Pickable p)
        {
            if (p == null || p.m_itemPrefab == null)
            {
                return false;
            }
            // Objects that still carry a Plant component are rejected before the catalog is
            // searched.
            if (p.GetComponent<Plant>() != null)
            {
                return false;
            }
            foreach (Crop c in Crops)
            {
                if (!c.IsTree && c.Yields.Contains(p.m_itemPrefab.name))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the first non-tree crop, in Cultivator menu order, whose yields include the
        /// prefab name, or null when none does.
        /// </summary>
        public static Crop CropYielding(string itemPrefab)
        {
            foreach (Crop c in Crops)
            {
                if (!c.IsTree && c.Yields.Contains(itemPrefab))
                {
                    return c;
                }
            }
            return null;
        }

        // Some seeds grow only in certain biomes, so we only plant crops that will actually grow here.
        public static bool GrowsHere(Crop c, Vector3 p)
        {
            if (c.Plant.m_biome == Heightmap.Biome.None)
            {
                return true;        // no biome restriction
            }
            Heightmap.Biome biome = Heightmap.FindBiome(p);
            // m_biome is a flag mask. With Meadows|BlackForest, a point in BlackForest gives a
            // nonzero AND and returns true; a point in Plains gives 0 and returns false.
            return (c.Plant.m_biome & biome) != 0;
        }

        public static bool IsCultivated(Vector3 p)
        {
            Heightmap hm = Heightmap.FindHeightmap(p);
            // Returns false where no heightmap is loaded.
            return hm != null && hm.IsCultivated(p);
        }

        // Is there already a field row here: a crop or a sapling within "r" meters.
        public static bool Crowded(Vector3 p, float r)
        {
            // Compares squared 3D distances. With r = 2, r2 = 4, so a plant 1.5 m away (2.25)
            // counts as crowding. For non-Piece types WorldScan.All ignores the age argument;
            // these lists come from its cache, refreshed by Tick.
            float r2 = r * r;
            foreach (Plant pl in WorldScan.All<Plant>(3f))
            {
                if (pl != null && (pl.transform.position - p).sqrMagnitude < r2)
                {
                    return true;
                }
            }
            foreach (Pickable pk in WorldScan.All<Pickable>(8f))
            {
                if (pk != null && (pk.transform.position - p).sqrMagnitude < r2)
                {
                    return true;
                }
            }
            return false;
        }

        // How many growing plants and ripe crops there are around here; wild pickables don't count.
        public static int FieldCount(Vector3 center, float radius)
        {
            int n = 0;
            float r2 = radius * radius;
            foreach (Plant pl in WorldScan.All<Plant>(3f))
            {
                // Only plants that need cultivated ground are counted.
                if (pl != null && (pl.transform.position - center).sqrMagnitude < r2 && pl.m_needCultivatedGround)
                {
                    n++;                    // saplings don't need cultivation: they're the wood stand
                }
            }
            foreach (Pickable pk in WorldScan.All<Pickable>(8f))
            {
                if (pk != null && (pk.transform.position - center).sqrMagnitude < r2 && IsCrop(pk))
                {
                    n++;
                }
            }
            return n;
        }

        // Where a village with this home concentrates: saplings and fields in the same spot.
        public static Vector3 FieldCenter(Vector3 home)
        {
            // Only forwards to VillageLayout.FieldCenter.
            return VillageLayout.FieldCenter(home);
        }
    }
}
