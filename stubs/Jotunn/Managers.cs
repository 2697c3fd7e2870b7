// Stand-in for Jotunn's prefab, item and piece managers: cloned prefabs, custom items and pieces are put into ZNetScene, ObjectDB and the hammer's piece table.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        private readonly Dictionary<string, GameObject> _clones = new Dictionary<string, GameObject>();
        private readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>();

        public static PrefabManager Instance { get; } = new PrefabManager();

        public static event Action OnVanillaPrefabsAvailable;

        /// <summary>The host calls this once the world's ObjectDB and ZNetScene hold their prefabs.</summary>
        public static void InvokeOnVanillaPrefabsAvailable()
        {
            OnVanillaPrefabsAvailable?.Invoke();
            foreach (GameObject prefab in Instance._prefabs.Values)
            {
                AddToScene(prefab);
            }
            ItemManager.Instance.AddToGame();
            PieceManager.Instance.AddToGame();
        }

        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject source = GetPrefab(baseName);
            if (source == null)
            {
                System.Console.WriteLine("[Warning:Jotunn] Could not clone " + baseName + ": no such prefab.");
                return null;
            }
            GameObject clone = Engine.ClonePrefab(source, name);
            _clones[name] = clone;
            return clone;
        }

        public void AddPrefab(GameObject prefab)
        {
            _prefabs[prefab.name] = prefab;
        }

        public GameObject GetPrefab(string name)
        {
            if ((_prefabs.TryGetValue(name, out GameObject prefab) || _clones.TryGetValue(name, out prefab)) && prefab != null)
            {
                return prefab;
            }
            prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (prefab == null && ObjectDB.instance != null)
            {
                prefab = ObjectDB.instance.GetItemPrefab(name);
            }
            return prefab;
        }

        internal static void AddToScene(GameObject prefab)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene != null && prefab != null && !scene.m_prefabs.Contains(prefab))
            {
                scene.m_prefabs.RemoveAll(p => p != null && p.name == prefab.name);
                scene.m_prefabs.Add(prefab);
                scene.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
            }
        }
    }

    public class ItemManager
    {
        private readonly Dictionary<string, CustomItem> _items = new Dictionary<string, CustomItem>();
        private readonly Dictionary<string, CustomStatusEffect> _effects = new Dictionary<string, CustomStatusEffect>();

        public static ItemManager Instance { get; } = new ItemManager();

        /// <summary>
        /// This AddItem returns nothing and silently drops an item whose prefab is null. Jotunn's
        /// AddItem returns a bool that tells whether the item was added.
        /// </summary>
        public void AddItem(CustomItem customItem)
        {
            if (customItem.ItemPrefab != null)
            {
                _items[customItem.ItemPrefab.name] = customItem;
            }
        }

        public void AddStatusEffect(CustomStatusEffect customStatusEffect)
        {
            _effects[customStatusEffect.StatusEffect.name] = customStatusEffect;
        }

        internal void AddToGame()
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null)
            {
                return;
            }
            foreach (CustomItem item in _items.Values)
            {
                GameObject prefab = item.ItemPrefab;
                db.m_items.RemoveAll(p => p != null && p.name == prefab.name);
                db.m_items.Add(prefab);
                PrefabManager.AddToScene(prefab);
                db.m_recipes.RemoveAll(r => r != null && r.m_item == item.ItemDrop);
                if (item.ItemConfig.Requirements != null && item.ItemConfig.Requirements.Length > 0)
                {
                    db.m_recipes.Add(MakeRecipe(item));
                }
            }
            foreach (CustomStatusEffect effect in _effects.Values)
            {
                db.m_StatusEffects.RemoveAll(e => e != null && e.name == effect.StatusEffect.name);
                db.m_StatusEffects.Add(effect.StatusEffect);
            }
            db.UpdateRegisters();
        }

        private static Recipe MakeRecipe(CustomItem item)
        {
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + item.ItemPrefab.name;
            recipe.m_item = item.ItemDrop;
            // The recipe always yields one item and sets no minimum station level. In Jotunn, the
            // ItemConfig's Amount and MinStationLevel settings fill these in.
            recipe.m_amount = 1;
            recipe.m_enabled = true;
            GameObject station = string.IsNullOrEmpty(item.ItemConfig.CraftingStation) ? null : PrefabManager.Instance.GetPrefab(item.ItemConfig.CraftingStation);
            recipe.m_craftingStation = station != null ? station.GetComponent<CraftingStation>() : null;
            recipe.m_resources = RequirementConfig.Resolve(item.ItemConfig.Requirements);
            return recipe;
        }
    }

    public class PieceManager
    {
        private readonly Dictionary<string, CustomPiece> _pieces = new Dictionary<string, CustomPiece>();

        public static PieceManager Instance { get; } = new PieceManager();

        public void AddPiece(CustomPiece customPiece)
        {
            _pieces[customPiece.PiecePrefab.name] = customPiece;
        }

        internal void AddToGame()
        {
            foreach (CustomPiece custom in _pieces.Values)
            {
                PrefabManager.AddToScene(custom.PiecePrefab);
                if (custom.Piece != null)
                {
                    custom.Piece.m_resources = RequirementConfig.Resolve(custom.PieceConfig.Requirements);
                }
                PieceTable table = FindTable(custom.PieceConfig.PieceTable);
                if (table == null)
                {
                    System.Console.WriteLine("[Warning:Jotunn] Piece " + custom.PiecePrefab.name + ": no piece table " + custom.PieceConfig.PieceTable + ".");
                    continue;
                }
                table.m_pieces.RemoveAll(p => p != null && p.name == custom.PiecePrefab.name);
                table.m_pieces.Add(custom.PiecePrefab);
            }
        }

        /// <summary>
        /// Only the name of an item in ObjectDB finds a table here, through that item's build
        /// pieces. Jotunn also looks tables up by their own names, such as the hammer's
        /// _HammerPieceTable, and can find its custom tables too.
        /// </summary>
        private static PieceTable FindTable(string tool)
        {
            GameObject prefab = ObjectDB.instance != null && !string.IsNullOrEmpty(tool) ? ObjectDB.instance.GetItemPrefab(tool) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            return drop != null ? drop.m_itemData.m_shared.m_buildPieces : null;
        }
    }
}
