using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimDynasty.Villagers
{
    // A villager's stock. Materials and food come from the villager's own pack, the packs
    // of the villagers living nearby (a community pool) and the village chests.
    internal static class Village
    {
        // Containers in/near the village the builders may use: placed pieces only, no wagon
        // and no tombstone; chests in use are checked by CanUse below.
        public static List<Container> Chests(Vector3 home, float range)
        {
            // Every container the scan returns is filtered here. Squared distances are compared,
            // so a range of 0 keeps only chests standing exactly on the home point.
            var list = new List<Container>();
            foreach (var c in WorldScan.All<Container>(5f))
            {
                if (c == null || c.m_wagon || c.GetComponent<TombStone>() != null) continue;
                if (c.GetComponent<Piece>() == null) continue;            // never a prefab
                var nview = c.GetComponent<ZNetView>();
                if (nview == null || !nview.IsValid()) continue;
                if ((c.transform.position - home).sqrMagnitude > range * range) continue;
                list.Add(c);
            }
            return list;
        }

        // the nearest crafting station of a given name within reach of the home
        public static CraftingStation Station(string stationName, Vector3 home, float range)
        {
            return CraftingStation.FindClosestStationInRange(stationName, home, range);
        }

        // is there a station of this prefab near the home?
        public static bool HaveStation(string prefabName, Vector3 home, float range)
        {
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
            var station = prefab != null ? prefab.GetComponent<CraftingStation>() : null;
            return station != null && Station(station.m_name, home, range) != null;
        }

        // a container in use (someone's inventory window open on it) is never touched
        private static bool CanUse(Container c) { return c != null && !c.IsInUse(); }

        // The builder himself first, then the living, settled villagers whose home is
        // close to this one - roaming guests excluded.
        public static List<VillagerCharacter> Neighbours(VillagerCharacter v, Vector3 home)
        {
            // The builder is always first, so his own pack is spent before anyone else's.
            var list = new List<VillagerCharacter> { v };
            foreach (var n in VillagerCharacter.All)
            {
                if (n == null || n == v || n.IsDead()) continue;
                if (n.IsWanderer) continue;   // roaming guests forage for themselves - their belts aren't the village's stock
                // The comparison is strict: a neighbour's home must be less than 15 units away
                // (squared, 225).
                if ((n.Home - home).sqrMagnitude >= 15f * 15f) continue;
                list.Add(n);
            }
            return list;
        }

        /// <summary>
        /// The total across all packs and every chest not currently open. Take and CanAfford rely
        /// on this covering the same sources Take draws from.
        /// </summary>
        public static int Count(VillagerCharacter v, string itemName, Vector3 home, float range)
        {
            int n = 0;
            foreach (var nb in Neighbours(v, home))
                n += nb.GetInventory().CountItems(itemName);
            foreach (var c in Chests(home, range))
                if (CanUse(c)) n += c.GetInventory().CountItems(itemName);
            return n;
        }

        // take up to `amount` of an item: the packs first (the builder's own, then the
        // neighbours'), then the village chests
        public static void Take(VillagerCharacter v, string itemName, int amount, Vector3 home, float range)
        {
            foreach (var nb in Neighbours(v, home))
            {
                // If the packs and chests together hold less than amount, whatever is found is
                // still removed and nothing reports the shortfall.
                if (amount <= 0) break;
                var inv = nb.GetInventory();
                int n = Mathf.Min(amount, inv.CountItems(itemName));
                if (n > 0)
                {
                    inv.RemoveItem(itemName, n);
                    amount -= n;
                }
            }
            foreach (var c in Chests(home, range))
            {
                if (amount <= 0) return;
                if (!CanUse(c)) continue;
                int n = Mathf.Min(amount, c.GetInventory().CountItems(itemName));
                if (n > 0)
                {
                    // Claims the chest's network object for this client before its inventory is
                    // changed.
                    c.GetComponent<ZNetView>().ClaimOwnership();
                    c.GetInventory().RemoveItem(itemName, n);
                    amount -= n;
                }
            }
        }

        // take one of the most nourishing food items, own pack first, then the village chests
        public static string TakeFood(VillagerCharacter v, Vector3 home, float range)
        {
            ItemDrop.ItemData best = null;
            Inventory bestInv = null;
            Container bestChest = null;
            foreach (var it in v.GetInventory().GetAllItems())
            {
                if (!Edible(it)) continue;
                // The comparison is strict, so on equal food value the first item found wins. That
                // makes the own pack win ties over chests, and earlier chests win over later ones.
                if (best == null || it.m_shared.m_food > best.m_shared.m_food)
                { best = it; bestInv = v.GetInventory(); bestChest = null; }
            }
            foreach (var c in Chests(home, range))
            {
                if (!CanUse(c)) continue;
                foreach (var it in c.GetInventory().GetAllItems())
                {
                    if (!Edible(it)) continue;
                    if (best == null || it.m_shared.m_food > best.m_shared.m_food)
                    { best = it; bestInv = c.GetInventory(); bestChest = c; }
                }
            }
            // Returns null when neither the pack nor any usable chest holds food.
            if (best == null) return null;
            if (bestChest != null) bestChest.GetComponent<ZNetView>().ClaimOwnership();
            // The name is read before the removal, which may take away the last of the stack.
            string name = best.m_shared.m_name;
            bestInv.RemoveItem(best, 1);
            return name;
        }

        // "Food": any consumable that feeds
        public static bool Edible(ItemDrop.ItemData it)
        {
            return it != null && it.m_shared.m_food > 0f && it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable;
        }

        // the nearest village chest with a free inventory slot - a place to set something down
        public static Container ChestWithRoom(Vector3 home, float range, Vector3 near)
        {
            Container best = null;
            float bestD = float.MaxValue;
            foreach (var c in Chests(home, range))
            {
                if (!CanUse(c)) continue;
                if (!c.GetInventory().HaveEmptySlot()) continue;
                // The chest is chosen by distance from near, while only chests within range of
                // home are considered.
                float d = (c.transform.position - near).sqrMagnitude;
                if (d < bestD) { bestD = d; best = c; }
            }
            return best;
        }

        // Requirements that are ARTIFACTS, not materials: they gate the upgrade and are
        // never paid for.
        public static bool UpgradeOnly(Piece.Requirement r)
        {
            // The item is treated as upgrade-only if it is flagged as an upgrader resource or its
            // prefab name ends in "BattleIdol".
            if (r.m_upgraderResource) return true;
            if (r.m_resItem == null) return false;
            string name = r.m_resItem.gameObject.name;
            // the battle idols are always in the upgrade, never paid
            return name.EndsWith("BattleIdol");
        }

        // Do we have the requirement materials here? (upgrade artifacts are ignored)
        public static bool CanAfford(VillagerCharacter v, Piece.Requirement[] reqs, Vector3 home, float range)
        {
            if (reqs == null) return true;
            foreach (var r in reqs)
            {
                if (r == null || r.m_resItem == null || UpgradeOnly(r)) continue;
                // This is the amount for quality level 1.
                int need = r.GetAmount(1);
                if (need <= 0) continue;
                if (Count(v, r.m_resItem.m_itemData.m_shared.m_name, home, range) < need) return false;
            }
            return true;
        }

        // Spend the same (artifacts excepted)
        public static void Pay(VillagerCharacter v, Piece.Requirement[] reqs, Vector3 home, float range)
        {
            // Pay does not check stock itself, so callers should run CanAfford first with the same
            // arguments.
            if (reqs == null) return;
            foreach (var r in reqs)
            {
                if (r == null || r.m_resItem == null || UpgradeOnly(r)) continue;
                int need = r.GetAmount(1);
                if (need > 0) Take(v, r.m_resItem.m_itemData.m_shared.m_name, need, home, range);
            }
        }

        // the village chests' combined stock, for the status line
        public static string Summary(Vector3 home, float range)
        {
            var totals = new Dictionary<string, int>();
            int chests = 0;
            // Chests that are in use are counted here too, unlike in Count and Take.
            foreach (var c in Chests(home, range))
            {
                chests++;
                foreach (var it in c.GetInventory().GetAllItems())
                {
                    string n = Localization.instance != null ? Localization.instance.Localize(it.m_shared.m_name) : it.m_shared.m_name;
                    totals.TryGetValue(n, out int cur);
                    // Stacks are summed by localized name, so two items that display the same name
                    // share one total.
                    totals[n] = cur + it.m_stack;
                }
            }
            var parts = new List<string>();
            foreach (var kv in totals) parts.Add($"{kv.Key} {kv.Value}");
            // The sorted "name count" strings give, e.g., "2 chest(s): Stone 5, Wood 30".
            parts.Sort();
            return $"{chests} chest(s): " + (parts.Count > 0 ? string.Join(", ", parts.ToArray()) : "empty");
        }
    }
}
