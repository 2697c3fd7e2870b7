using System.Collections.Generic;
using UnityEngine;
using ValheimDynasty.Villagers;

namespace ValheimDynasty.Villages
{
    /// <summary>
    /// What the town gives a villager to do today. Trade is the villager's own job. The values are
    /// only compared, never stored.
    /// </summary>
    internal enum Duty { Trade, Guard, Food, Build, Supply, Haul }

    /// <summary>
    /// The smart town's foreman: from what the town lacks (food in its stores, build work, the
    /// materials its builders are short of, loose goods about town) it spreads duties over the
    /// town's people. Kept in memory per village on the peer that runs the villagers, where the
    /// builders make their reports, and forgotten when the world is left.
    /// </summary>
    internal static class TownManager
    {
        /// <summary>The town's plan for today.</summary>
        internal sealed class Plan
        {
            /// <summary>Days the food in the stores lasts its people, one meal each a day.</summary>
            public float FoodDays;
        }

        private sealed class TownState
        {
            public readonly Plan Plan = new Plan();
            /// <summary>Duty and supply item by villager instance id, from the last refresh.</summary>
            public readonly Dictionary<int, Duty> Duties = new Dictionary<int, Duty>();
            public readonly Dictionary<int, string> Supplies = new Dictionary<int, string>();
            /// <summary>Short prefab name and the time it was last reported.</summary>
            public readonly Dictionary<string, float> Short = new Dictionary<string, float>();
            public bool BuildWork;
            public float BuildWorkAt;
            public int Loose;
            public string Summary = "";
            /// <summary>-100 forces a refresh on first use.</summary>
            public float At = -100f;
            public bool Dirty;
        }

        /// <summary>
        /// Duties are dealt out again at most this often, or sooner when a report changes the
        /// town's state, so a villager's duty holds between calls.
        /// </summary>
        private const float RefreshSeconds = 10f;
        /// <summary>A shortage not reported again within this long is taken as met.</summary>
        private const float ShortSeconds = 90f;
        /// <summary>Build work not reported again within this long is taken as gone.</summary>
        private const float BuildSeconds = 180f;
        /// <summary>Below this many days of food, hands go out for more.</summary>
        private const float FoodLowDays = 2f;
        private const int MaxBuilders = 4;
        private const int MaxSupplyItems = 2;

        private static readonly Dictionary<string, TownState> Towns = new Dictionary<string, TownState>();

        // Who feeds the town best, who supplies which material best, and who is freest to build.
        private static readonly VillagerJob[] FoodJobs = { VillagerJob.Hunter, VillagerJob.Farmer, VillagerJob.Cook, VillagerJob.Gatherer };
        private static readonly VillagerJob[] BuildJobs = { VillagerJob.None, VillagerJob.Gatherer, VillagerJob.Woodcutter, VillagerJob.Miner };
        private static readonly VillagerJob[] HaulJobs = { VillagerJob.None, VillagerJob.Gatherer };

        /// <summary>The duty of this villager today; supplyItem is the prefab to fetch on Supply, null otherwise.</summary>
        public static Duty DutyOf(VillagerCharacter v, VillageInfo town, out string supplyItem)
        {
            supplyItem = null;
            TownState s = Fresh(town);
            int id = v.GetInstanceID();
            // Someone new to the town since the last refresh gets dealt in straight away.
            if (!s.Duties.ContainsKey(id) && Time.time - s.At >= 1f) Refresh(town, s);
            Duty d;
            if (!s.Duties.TryGetValue(id, out d)) return v.Job == VillagerJob.Guard ? Duty.Guard : Duty.Trade;
            if (d == Duty.Supply) s.Supplies.TryGetValue(id, out supplyItem);
            return d;
        }

        /// <summary>The town's plan for today, or null when the town is unknown.</summary>
        public static Plan PlanFor(VillageInfo town)
        {
            return town == null ? null : Fresh(town).Plan;
        }

        /// <summary>The builders lack these materials (prefab names): hands go out to supply them.</summary>
        public static void ReportShort(string villageId, HashSet<string> prefabNames)
        {
            if (string.IsNullOrEmpty(villageId) || prefabNames == null) return;
            TownState s = StateOf(villageId);
            // The builder's set is its own and changes later, so the names are copied.
            foreach (string n in prefabNames)
            {
                if (string.IsNullOrEmpty(n)) continue;
                if (!s.Short.ContainsKey(n)) s.Dirty = true;
                s.Short[n] = Time.time;
            }
        }

        /// <summary>The plan has a piece waiting to be built.</summary>
        public static void ReportBuildWork(string villageId)
        {
            if (string.IsNullOrEmpty(villageId)) return;
            TownState s = StateOf(villageId);
            if (!s.BuildWork) s.Dirty = true;
            s.BuildWork = true;
            s.BuildWorkAt = Time.time;
        }

        /// <summary>Nothing in the plan is short or waiting on a hand: the plan is built.</summary>
        public static void ReportBuildDone(string villageId)
        {
            if (string.IsNullOrEmpty(villageId)) return;
            TownState s = StateOf(villageId);
            if (s.BuildWork || s.Short.Count > 0) s.Dirty = true;
            s.BuildWork = false;
            s.Short.Clear();
        }

        /// <summary>One line of what the town is doing today and why; empty until its duties are dealt.</summary>
        public static string SummaryOf(VillageInfo v)
        {
            TownState s;
            return v != null && Towns.TryGetValue(v.Id, out s) ? s.Summary : "";
        }

        /// <summary>Forgets every town, as the world is left.</summary>
        public static void ResetSession()
        {
            Towns.Clear();
        }

        private static TownState StateOf(string villageId)
        {
            TownState s;
            if (!Towns.TryGetValue(villageId, out s)) Towns[villageId] = s = new TownState();
            return s;
        }

        private static TownState Fresh(VillageInfo town)
        {
            TownState s = StateOf(town.Id);
            if (s.Dirty || Time.time - s.At >= RefreshSeconds) Refresh(town, s);
            return s;
        }

        /// <summary>Works out the town's needs and deals the duties over its people.</summary>
        private static void Refresh(VillageInfo town, TownState s)
        {
            s.At = Time.time;
            s.Dirty = false;
            // Old reports lapse, so a town does not chase a need nobody has seen for a while.
            var lapsed = new List<string>();
            foreach (var kv in s.Short)
                if (Time.time - kv.Value > ShortSeconds) lapsed.Add(kv.Key);
            foreach (string n in lapsed) s.Short.Remove(n);
            if (s.BuildWork && Time.time - s.BuildWorkAt > BuildSeconds) s.BuildWork = false;

            // The town's people in a fixed order, so the same state deals the same duties.
            var people = new List<VillagerCharacter>();
            foreach (VillagerCharacter c in VillagerCharacter.All)
                if (c != null && !c.IsDead() && !c.IsWanderer && town.Contains(c.Home)) people.Add(c);
            people.Sort((a, b) =>
            {
                int byName = string.CompareOrdinal(a.VillagerName, b.VillagerName);
                return byName != 0 ? byName : a.GetInstanceID().CompareTo(b.GetInstanceID());
            });

            // Each villager eats one item from the stores at the evening meal (VillagerAI.EatMeal).
            int food = 0;
            foreach (Container chest in Village.Chests(town.Center, town.Radius))
                foreach (ItemDrop.ItemData it in chest.GetInventory().GetAllItems())
                    if (Village.Edible(it)) food += it.m_stack;
            s.Plan.FoodDays = food / (float)Mathf.Max(1, people.Count);
            s.Loose = LooseGoods(town);

            s.Duties.Clear();
            s.Supplies.Clear();
            var hands = new List<VillagerCharacter>();
            int guards = 0;
            foreach (VillagerCharacter c in people)
            {
                if (c.Job == VillagerJob.Guard) { s.Duties[c.GetInstanceID()] = Duty.Guard; guards++; }
                else hands.Add(c);
            }

            // Food first: the emptier the stores, the more hands go after it, never all of them.
            int foodHands = 0;
            if (s.Plan.FoodDays < FoodLowDays && hands.Count > 0)
            {
                int want = s.Plan.FoodDays < 0.5f ? (hands.Count + 1) / 2
                         : s.Plan.FoodDays < 1f ? (hands.Count + 2) / 3 : 1;
                foodHands = Deal(s, hands, Duty.Food, want, FoodJobs, null);
            }

            // One hand for each short material, the trade that gets it most easily first.
            var supplied = new List<string>();
            var shortNames = new List<string>(s.Short.Keys);
            shortNames.Sort(string.CompareOrdinal);
            foreach (string item in shortNames)
            {
                if (supplied.Count >= MaxSupplyItems || hands.Count == 0) break;
                VillagerJob[] best = item == "Wood" ? new[] { VillagerJob.Woodcutter }
                                   : item == "Stone" ? new[] { VillagerJob.Miner }
                                   : new[] { VillagerJob.Gatherer };
                if (Deal(s, hands, Duty.Supply, 1, best, item) > 0) supplied.Add(item);
            }

            // Builders while the plan has work waiting, half of those left, at least one.
            int builders = 0;
            if (s.BuildWork && hands.Count > 0)
                builders = Deal(s, hands, Duty.Build, Mathf.Clamp((hands.Count + 1) / 2, 1, MaxBuilders), BuildJobs, null);

            // Goods lying about town: one hand carries them in, two for a big mess.
            int haulers = 0;
            if (s.Loose > 0 && hands.Count > 0)
                haulers = Deal(s, hands, Duty.Haul, s.Loose >= 10 ? 2 : 1, HaulJobs, null);

            foreach (VillagerCharacter c in hands) s.Duties[c.GetInstanceID()] = Duty.Trade;
            s.Summary = Describe(s, foodHands, supplied, builders, haulers, guards, hands.Count, people.Count);
        }

        /// <summary>
        /// Gives the duty to up to `count` hands, those with a preferred job first, each taken out
        /// of `hands`; returns how many got it.
        /// </summary>
        private static int Deal(TownState s, List<VillagerCharacter> hands, Duty duty, int count, VillagerJob[] prefer, string item)
        {
            int dealt = 0;
            // Two rounds: the preferred trades, then anyone left.
            for (int round = 0; round < 2 && dealt < count; round++)
                for (int i = 0; i < hands.Count && dealt < count;)
                {
                    VillagerCharacter c = hands[i];
                    if (round == 0 && System.Array.IndexOf(prefer, c.Job) < 0) { i++; continue; }
                    s.Duties[c.GetInstanceID()] = duty;
                    if (item != null) s.Supplies[c.GetInstanceID()] = item;
                    hands.RemoveAt(i);
                    dealt++;
                }
            return dealt;
        }

        /// <summary>Loose materials and food on the ground inside the town, as TryCollectTown picks them up.</summary>
        private static int LooseGoods(VillageInfo town)
        {
            int n = 0;
            foreach (ItemDrop d in WorldScan.All<ItemDrop>(2f))
            {
                if (d == null) continue;
                var type = d.m_itemData.m_shared.m_itemType;
                if (type != ItemDrop.ItemData.ItemType.Material && type != ItemDrop.ItemData.ItemType.Consumable) continue;
                Vector3 off = d.transform.position - town.Center;
                off.y = 0f;
                if (off.magnitude <= town.Radius) n++;
            }
            return n;
        }

        private static string Describe(TownState s, int food, List<string> supplied, int builders, int haulers, int guards, int trade, int people)
        {
            if (people == 0) return "";
            var parts = new List<string>();
            if (food > 0) parts.Add(food + " on food (" + s.Plan.FoodDays.ToString("0.#") + " days in the stores)");
            else parts.Add("food for " + s.Plan.FoodDays.ToString("0.#") + " days");
            if (supplied.Count > 0) parts.Add(supplied.Count + " supplying " + string.Join(", ", supplied.ToArray()) + " (builders are short)");
            if (builders > 0) parts.Add(builders + " building");
            if (haulers > 0) parts.Add(haulers + " hauling " + s.Loose + " loose " + (s.Loose == 1 ? "thing" : "things") + " to the stores");
            if (guards > 0) parts.Add(guards + " on guard");
            if (trade > 0) parts.Add(trade + " at their trade");
            return string.Join(" · ", parts.ToArray());
        }
    }
}
