// Stand-in for Jotunn's custom items, pieces and status effects and their configs: a config's names and requirements are put on the game's components.
using System.Linq;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Configs
{
    public static class CraftingStations
    {
        public const string Workbench = "piece_workbench";
    }

    public class RequirementConfig
    {
        public RequirementConfig()
        {
        }

        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }

        public string Item { get; set; }
        public int Amount { get; set; } = 1;
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; }

        internal static Piece.Requirement[] Resolve(RequirementConfig[] configs)
        {
            return (configs ?? new RequirementConfig[0]).Select(c => c.GetRequirement()).Where(r => r != null).ToArray();
        }

        private Piece.Requirement GetRequirement()
        {
            ItemDrop drop = PrefabManager.Instance.GetPrefab(Item)?.GetComponent<ItemDrop>();
            if (drop == null)
            {
                System.Console.WriteLine("[Warning:Jotunn] Requirement item " + Item + " not found.");
                return null;
            }
            return new Piece.Requirement { m_resItem = drop, m_amount = Amount, m_amountPerLevel = AmountPerLevel, m_recover = Recover };
        }
    }

    public class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string CraftingStation { get; set; }
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }

    public class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }
}

namespace Jotunn.Entities
{
    public class CustomItem
    {
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            GameObject source = PrefabManager.Instance.GetPrefab(basePrefabName);
            ItemPrefab = source != null ? Engine.ClonePrefab(source, name) : null;
            ItemDrop = ItemPrefab != null ? ItemPrefab.GetComponent<ItemDrop>() : null;
            ItemConfig = itemConfig;
            if (ItemDrop == null)
            {
                System.Console.WriteLine("[Warning:Jotunn] Item " + name + ": no item prefab " + basePrefabName + " to clone.");
                return;
            }
            // The config's CraftingStation and Requirements are not used here; Jotunn's CustomItem
            // turns them into a recipe for the item.
            ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
            if (itemConfig.Name != null)
            {
                ItemDrop.m_itemData.m_shared.m_name = itemConfig.Name;
            }
            if (itemConfig.Description != null)
            {
                ItemDrop.m_itemData.m_shared.m_description = itemConfig.Description;
            }
        }

        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public ItemConfig ItemConfig { get; }
    }

    public class CustomPiece
    {
        public CustomPiece(GameObject customPiecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = customPiecePrefab;
            Piece = customPiecePrefab.GetComponent<Piece>();
            PieceConfig = pieceConfig;
            if (Piece == null)
            {
                return;
            }
            // Only the name and description reach the Piece here; Jotunn's CustomPiece also
            // applies the config's requirements, piece table and category.
            if (pieceConfig.Name != null)
            {
                Piece.m_name = pieceConfig.Name;
            }
            if (pieceConfig.Description != null)
            {
                Piece.m_description = pieceConfig.Description;
            }
        }

        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public PieceConfig PieceConfig { get; }
    }

    public class CustomStatusEffect
    {
        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference)
        {
            // fixReference is ignored in this stub, while Jotunn resolves the mock references in
            // the effect when it is true.
            StatusEffect = statusEffect;
        }

        public StatusEffect StatusEffect { get; }
    }
}
