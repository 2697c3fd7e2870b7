/*
 * Runs barter between a player and a camp. Draw pools the chests within 25 units of the camp's
 * centre into a Store and draws three sections: goods from the Sells table that the chests can
 * spare, items from the Buys table that the player carries, and a daily supplies button for
 * allies, with its last use kept in the player's custom data. Discount turns reputation into a
 * price factor, and most trades raise the camp's reputation through VillageNet.CampRep. Extras
 * fills a separate trade inventory from the same Sells table, with a random pick that stays the
 * same within one day.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using ValheimDynasty.Core;
using ValheimDynasty.Villages;
using ValheimDynasty.Villagers;

namespace ValheimDynasty.Camps
{
    /// <summary>
    /// Barter at a camp. The trade window shows what the camp can spare from its chests, which
    /// depends on its stage, and what the camp buys from the player. Allies can also ask for
    /// supplies once a day. Reputation buys better prices.
    /// </summary>
    internal static class CampTrade
    {
        /// <summary>
        /// At FriendRep or above prices drop to 0.9 of base; at AllyRep or above they drop to 0.75
        /// and the supplies button opens.
        /// </summary>
        public const float FriendRep = 25f, AllyRep = 60f;

        /// <summary>
        /// Index 0 is the lot size, used per purchase and as the unit in Extras. Index 1 is the
        /// base coin price before Discount. Extras leaves out stage-0 entries entirely, while Draw
        /// shows them at any stage.
        /// </summary>
        static readonly Dictionary<string, int[]> Sells = new Dictionary<string, int[]>   // prefab: {amount, token price, camp stage needed to carry it (0 = always)}
        {
            { "CookedMeat", new[] { 1, 4, 0 } },
            { "CookedDeerMeat", new[] { 1, 5, 0 } },
            { "Raspberry", new[] { 5, 3, 0 } },
            { "Blueberries", new[] { 5, 3, 0 } },
            { "Mushroom", new[] { 3, 3, 0 } },
            { "Carrot", new[] { 3, 4, 1 } },
            { "Wood", new[] { 10, 3, 0 } },
            { "Stone", new[] { 10, 3, 0 } },
            { "Resin", new[] { 5, 4, 1 } },
            { "LeatherScraps", new[] { 5, 5, 1 } },
            { "DeerHide", new[] { 2, 5, 1 } },
            { "Flint", new[] { 5, 4, 1 } },
            { "CarrotSeeds", new[] { 3, 5, 0 } },
            { "TurnipSeeds", new[] { 3, 8, 2 } },
            { "Honey", new[] { 2, 6, 2 } },
            { "Feathers", new[] { 5, 4, 2 } },
            { "BronzeNails", new[] { 10, 12, 3 } },
            { "Copper", new[] { 2, 14, 3 } },
            { "Tin", new[] { 2, 12, 3 } },
            { "Iron", new[] { 2, 24, 3 } },
            { "IronNails", new[] { 10, 20, 3 } },
            { "Silver", new[] { 2, 34, 3 } },
        };

        static readonly Dictionary<string, string> NeedsKey = new Dictionary<string, string>   // the metals are sold only once the matching boss is down
        {
            { "Copper", "defeated_eikthyr" }, { "Tin", "defeated_eikthyr" }, { "BronzeNails", "defeated_eikthyr" },
            { "Iron", "defeated_gdking" }, { "IronNails", "defeated_gdking" }, { "Silver", "defeated_bonemass" },
        };

        static bool Unlocked(string prefab)
        {
            // A prefab with no entry in NeedsKey counts as unlocked; otherwise VillageProgress
            // must hold the matching key.
            return !NeedsKey.TryGetValue(prefab, out string key) || VillageProgress.Has(key);
        }

        /// <summary>Adds some of the camp's own goods, by its stage, to a trade inventory. The choice changes each day.</summary>
        public static void Extras(CampInfo c, Inventory inv)
        {
            // The seed mixes the camp id with the whole day number, so repeated calls on the same
            // day pick the same items and amounts, and the next day gives a new mix.
            System.Random rng = new System.Random(c.Id.GetHashCode() ^ (int)(GameApi.NetTime / GameApi.DayLengthSeconds));
            foreach (KeyValuePair<string, int[]> kv in Sells)
            {
                int need = kv.Value[2];
                // Only items whose stage requirement is at least 1 and already reached get past
                // this, so c.Stage is at least 1 in rng.Next below.
                if (need == 0 || c.Stage < need || !Unlocked(kv.Key)) continue;
                if (kv.Key == "Wood" || kv.Key == "Stone") continue;
                // Each qualifying item is offered with roughly a 60% chance.
                if (rng.NextDouble() > 0.6) continue;
                GameObject prefab = ObjectDB.instance.GetItemPrefab(kv.Key);
                if (prefab == null) continue;
                string name = prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
                // Example: Resin (lot 5) at stage 2 gives cap 15, and rng.Next(2) gives 0 or 1, so
                // the step is 5 or 10. If the inventory already holds 12, add = min(3, 5 or 10) =
                // 3.
                int cap = kv.Value[0] * (1 + c.Stage);
                int have = inv.CountItems(name);
                int add = Mathf.Min(cap - have, kv.Value[0] * (1 + rng.Next(c.Stage)));
                // Nothing is added when the whole amount doesn't fit.
                if (add > 0 && inv.CanAddItem(prefab, add)) inv.AddItem(prefab, add);
            }
        }

        /// <summary>The price factor for a reputation: 10% off from FriendRep, 25% off from AllyRep.</summary>
        public static float Discount(float rep)
        {
            // Example: rep 60 gives 0.75, rep 30 gives 0.9, and rep 10 gives full price.
            if (rep >= AllyRep) return 0.75f;
            if (rep >= FriendRep) return 0.9f;
            return 1f;
        }

        static string Token(GameObject prefab) => prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
        static string Name(GameObject prefab) => Localization.instance.Localize(Token(prefab));

        /// <summary>The camp's trade window. It has three parts: what they can spare, what they buy from you, and supplies for allies once a day.</summary>
        public static void Draw(CampInfo camp, Player player, long me, float rep, GUIStyle small, ref string line)
        {
            // The store is rebuilt on every draw, so counts always reflect what the chests hold
            // right now.
            Store store = new Store();
            store.Chests.AddRange(Village.Chests(camp.Center, 25f));
            // The chest check comes first, so a hostile camp with no chests shows the empty-store
            // line instead of the refusal.
            if (store.Chests.Count == 0) { GUILayout.Label("\"We've nothing stored to trade yet.\"", small); return; }
            if (camp.Hostile) { GUILayout.Label("\"We don't trade with your kind.\"", small); return; }

            Inventory inv = player.GetInventory();
            GameObject coinPrefab = ObjectDB.instance.GetItemPrefab("Coins");
            string coins = Token(coinPrefab);
            int have = inv.CountItems(coins);
            float discount = Discount(rep);
            // Example: 0.9 gives ", 10% friend discount"; at full price nothing is added.
            string off = discount < 1f ? $", {Mathf.RoundToInt((1f - discount) * 100f)}% friend discount" : "";
            GUILayout.Label($"<b>Their store</b>  <color=#bbbbbb>(you have {have} coins{off})</color>", small);

            // What they can spare: food beyond two portions per person, everything else in full.
            bool any = false;
            foreach (KeyValuePair<string, int[]> kv in Sells)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(kv.Key);
                if (prefab == null || camp.Stage < kv.Value[2] || !Unlocked(kv.Key)) continue;
                string tok = Token(prefab);
                // Food keeps two portions per person back. With 4 people and 11 cooked meat in the
                // chests, 8 stay and 3 are spare.
                int keep = Village.Edible(prefab.GetComponent<ItemDrop>().m_itemData) ? camp.People * 2 : 0;
                int spare = store.Count(tok) - keep;
                // A row only appears when at least one whole lot can be spared.
                if (spare < kv.Value[0]) continue;
                any = true;
                // Example: Iron 24 × 0.75 = 18, and CookedMeat 4 × 0.9 = 3.6, which rounds to 4. A
                // price never falls below 1.
                int price = Mathf.Max(1, Mathf.RoundToInt(kv.Value[1] * discount));
                GUILayout.BeginHorizontal();
                GUILayout.Label($"{Name(prefab)} ×{kv.Value[0]}  <color=#bbbbbb>({spare} spare)</color>", small, GUILayout.Width(230f));
                // The button needs enough coins and room in the player's inventory for the whole
                // lot.
                GUI.enabled = have >= price && inv.CanAddItem(prefab, kv.Value[0]);
                if (GUILayout.Button($"Buy for {price}", GUILayout.Width(120f)))
                {
                    store.Take(tok, kv.Value[0]);
                    inv.RemoveItem(coins, price);
                    inv.AddItem(prefab, kv.Value[0]);
                    // Only purchases priced at 4 coins or more earn reputation.
                    if (price >= 4) VillageNet.CampRep(camp.Id, 0.5f);
                }
                GUI.enabled = true;
                GUILayout.EndHorizontal();
            }
            if (!any) GUILayout.Label("\"Nothing to spare right now. Come back when we've stocked up.\"", small);
            GUILayout.Space(4f);

            // What they buy from you, one at a time.
            bool selling = false;
            foreach (KeyValuePair<string, int> kv in Buys)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(kv.Key);
                if (prefab == null) continue;
                string tok = Token(prefab);
                int carried = inv.CountItems(tok);
                if (carried <= 0) continue;
                selling = true;
                GUILayout.BeginHorizontal();
                GUILayout.Label($"Sell {Name(prefab)} (you have {carried})", small, GUILayout.Width(230f));
                // Needs room for one more in at least one chest, and for the coins (selling the last one
                // frees its slot).
                GUI.enabled = store.CanAdd(prefab) && (carried == 1 || inv.CanAddItem(coinPrefab, kv.Value));
                if (GUILayout.Button($"Sell 1 for {kv.Value}", GUILayout.Width(120f)))
                {
                    // The item leaves the player's inventory before the coins arrive, which is
                    // what makes the single-item case in the check above hold.
                    inv.RemoveItem(tok, 1);
                    store.Add(prefab);
                    inv.AddItem(coinPrefab, kv.Value);
                    VillageNet.CampRep(camp.Id, 0.5f);
                }
                GUI.enabled = true;
                GUILayout.EndHorizontal();
            }
            if (!selling) GUILayout.Label("They'd buy raw meat, neck tails and hides from you.", small);
            GUILayout.Space(4f);

            // Allies may ask for supplies once a day per camp.
            int today = (int)(GameApi.NetTime / GameApi.DayLengthSeconds);
            string key = "vdyn_campgift_" + camp.Id;
            Dictionary<string, string> cd = CustomData(player);
            int last = -1;
            // A missing key leaves last at -1, so the button counts as unused today.
            if (cd != null && cd.TryGetValue(key, out string t)) int.TryParse(t, out last);
            // Open only to allies who haven't asked yet on this day.
            GUI.enabled = rep >= AllyRep && last != today;
            string ask = rep < AllyRep ? $"Ask for supplies (allies only: {rep:0} / {AllyRep:0})"
                : last == today ? "Ask for supplies (already helped today)" : "\"Could you spare some supplies?\"";
            if (GUILayout.Button(ask, GUILayout.Height(26f)))
            {
                List<string> given = new List<string>();
                foreach (string item in new[] { "CookedMeat", "Raspberry", "Wood", "Stone" })
                {
                    GameObject prefab = ObjectDB.instance.GetItemPrefab(item);
                    if (prefab == null) continue;
                    string tok = Token(prefab);
                    // Each item gives a third of the chests' stock, capped at 15 for Wood and
                    // Stone and at 3 for food. Example: 50 wood gives 15, and 7 raspberries give
                    // 2.
                    int n = Mathf.Min(store.Count(tok) / 3, item == "Wood" || item == "Stone" ? 15 : 3);
                    // An item is skipped when there is none to give or the player has no room for
                    // it.
                    if (n <= 0 || !inv.CanAddItem(prefab, n)) continue;
                    store.Take(tok, n);
                    inv.AddItem(prefab, n);
                    given.Add($"{n} {Name(prefab)}");
                }
                // The day is recorded even when nothing was given, so an empty answer still uses
                // up that day's request.
                if (cd != null) cd[key] = today.ToString();
                // Sets the caller's reply line to what was handed over, or to an apology.
                line = given.Count > 0
                    ? "\"Of course, friend. Take these: " + string.Join(", ", given.ToArray()) + ".\""
                    : "\"I'm sorry, we've nothing to spare today.\"";
            }
            GUI.enabled = true;
        }

        // What they pay, in coins, for one of each.
        static readonly Dictionary<string, int> Buys = new Dictionary<string, int>
        {
            { "RawMeat", 2 }, { "DeerMeat", 3 }, { "NeckTail", 2 }, { "DeerHide", 2 }, { "LeatherScraps", 1 }, { "TrollHide", 6 },
        };

        /// <summary>
        /// Looked up once by reflection. If Player has no such field this is null, and CustomData
        /// then returns null.
        /// </summary>
        static readonly FieldInfo CustomField = AccessTools.Field(typeof(Player), "m_customData");
        static Dictionary<string, string> CustomData(Player p) { return CustomField?.GetValue(p) as Dictionary<string, string>; }

        /// <summary>The camp's chests, treated as one store.</summary>
        sealed class Store
        {
            /// <summary>
            /// Filled by Draw with the containers found around the camp centre.
            /// </summary>
            public readonly List<Container> Chests = new List<Container>();

            public int Count(string tok)
            {
                int n = 0;
                // Totals the item across all chests.
                foreach (Container ch in Chests) n += ch.GetInventory().CountItems(tok);
                return n;
            }

            /// <summary>
            /// Takes from chests in list order until n is met. If the chests hold fewer, it takes
            /// what there is and stops.
            /// </summary>
            public void Take(string tok, int n)
            {
                foreach (Container ch in Chests)
                {
                    if (n <= 0) return;
                    int take = Mathf.Min(n, ch.GetInventory().CountItems(tok));
                    if (take <= 0) continue;
                    // Ownership of the chest's networked object is claimed before its inventory
                    // changes, so the change is made by the owning client.
                    ch.GetComponent<ZNetView>().ClaimOwnership();
                    ch.GetInventory().RemoveItem(tok, take);
                    n -= take;
                }
            }

            /// <summary>
            /// True as soon as any one chest has room for a single item.
            /// </summary>
            public bool CanAdd(GameObject prefab)
            {
                foreach (Container ch in Chests)
                    if (ch.GetInventory().CanAddItem(prefab, 1)) return true;
                return false;
            }

            /// <summary>
            /// Puts one item into the first chest with room; does nothing if none has room.
            /// </summary>
            public void Add(GameObject prefab)
            {
                foreach (Container ch in Chests)
                {
                    if (!ch.GetInventory().CanAddItem(prefab, 1)) continue;
                    ch.GetComponent<ZNetView>().ClaimOwnership();
                    ch.GetInventory().AddItem(prefab, 1);
                    return;
                }
            }
        }
    }
}
