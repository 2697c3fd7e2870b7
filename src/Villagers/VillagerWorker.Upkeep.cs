/*
 * Upkeep jobs: keeping smelters going, making materials the village wants, levelling the town
 * ground, wearing and getting better armour, and going out after items the village asks for.
 * TrySmelt chooses one smelter task and fills the _smelt fields; ActSmelt carries it out in two
 * phases, fetching from a chest and then working the smelter, and EndSmelt releases the smelter's
 * reservation before Done. TryLevel hands a cell and its height to ActLevel. TryArmUp prefers gear
 * already in the village chests, passed to ActWithdraw through _gearPick, and only then crafts.
 * TryFetchWanted records each hand's item in the shared Fetch table, so a third hand doesn't go
 * after an item two are already fetching.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;
using ValheimDynasty.Camps;
using ValheimDynasty.Core;
using ValheimDynasty.Villages;

namespace ValheimDynasty.Villagers
{
    internal sealed partial class VillagerWorker
    {
        /// <summary>
        /// Next time TryLevel may log why it can't make a hoe.
        /// </summary>
        private float _hoeNote;
        /// <summary>
        /// Cell and height that TryLevel chose for ActLevel.
        /// </summary>
        private Vector3 _levelAt;
        private float _levelH;

        /// <summary>
        /// The smelter being worked; it stays reserved until EndSmelt.
        /// </summary>
        private Smelter _smelter;
        /// <summary>
        /// Chest and item for the fetch phase, and how many: capped at 10, and at what the smelter
        /// has room for.
        /// </summary>
        private Container _smeltChest;
        private ItemDrop _smeltItem;
        private int _smeltCount;
        /// <summary>
        /// 0 while fetching from the chest, 1 at the smelter.
        /// </summary>
        private int _smeltPhase;
        /// <summary>
        /// True when the load is fuel rather than ore.
        /// </summary>
        private bool _smeltFuel;
        /// <summary>
        /// True for a trip that only empties finished output; such a trip starts in phase 1 with
        /// nothing to fetch.
        /// </summary>
        private bool _smeltEmpty;

        // ------------------------------------------------------------------ smelting

        /// <summary>One of the smelter's own counters, or 0 where it can't be read.</summary>
        private static int Ask(MethodInfo m, Smelter s)
        {
            // A method that wasn't found reads as 0. The call itself goes through Safe.Get with 0
            // as its fallback.
            if (m == null) return 0;
            return Safe.Get("Villager.Smelter." + m.Name, () => Convert.ToInt32(m.Invoke(s, null)), 0);
        }

        /// <summary>The village chest holding the most of this item.</summary>
        private Container ChestWith(ItemDrop item, out int count)
        {
            // Skips chests in use, and ties keep the first. With no chest holding any, count comes
            // back 0 and the chest is null.
            count = 0;
            Container best = null;
            string name = item.m_itemData.m_shared.m_name;
            foreach (var c in Village.Chests(Home, HomeRange))
            {
                if (c.IsInUse()) continue;
                int have = c.GetInventory().CountItems(name, -1, false);
                if (have > count) { count = have; best = c; }
            }
            return best;
        }

        private static bool IsOre(ItemDrop d)
        {
            // && binds tighter than ||, so the LeatherScraps exception applies only to the
            // "Scraps" ending.
            string name = d.gameObject.name;
            return name.EndsWith("Ore") || name.EndsWith("Scrap") || name.EndsWith("Scraps") && name != "LeatherScraps";
        }

        /// <summary>Keep the village's smelters going: empty the finished output, top up fuel, feed ore.</summary>
        private bool TrySmelt()
        {
            // Guards and wanderers don't smelt, and a look happens at most every 12 seconds.
            // Smelters driven by a windmill are skipped, as are those out of range or reserved by
            // another hand.
            if (_v.Job == VillagerJob.Guard || _v.IsWanderer || Time.time < _nextSmeltLook) return false;
            _nextSmeltLook = Time.time + 12f;
            VillageInfo village = VillageInfo.At(Home);
            HashSet<string> wanted = null;
            foreach (var s in WorldScan.All<Smelter>(5f))
            {
                if (s == null || s.m_windmill != null) continue;
                if ((s.transform.position - Home).sqrMagnitude > HomeRange * HomeRange) continue;
                var zn = s.GetComponent<ZNetView>();
                if (zn == null || !zn.IsValid() || WorldScan.ReservedByOther(s, _ai)) continue;

                // Finished output comes first; this trip only empties it.
                if (Ask(SmelterProcessed, s) > 0)
                {
                    if (!WorldScan.Reserve(s, _ai, 40f)) continue;
                    _smelter = s;
                    _smeltEmpty = true;
                    _smeltChest = null;
                    _smeltItem = null;
                    _smeltCount = 0;
                    _smeltPhase = 1;
                    Begin(Step.Smelt, "Emptying the " + Loc(s.m_name).ToLowerInvariant());
                    return true;
                }

                // Input is looked for only while the queue has room. For each conversion, the
                // chest holding the most of its input is found, and the input with the largest
                // single-chest stock wins.
                int queued = Ask(SmelterQueue, s);
                ItemDrop ore = null;
                Container oreChest = null;
                int oreCount = 0;
                if (queued < s.m_maxOre && s.m_conversion != null)
                {
                    foreach (var conv in s.m_conversion)
                    {
                        if (conv == null || conv.m_from == null || conv.m_to == null) continue;
                        if (!IsOre(conv.m_from))
                        {
                            // Anything but ore only goes in when the village wants what comes out of it.
                            if (village == null) continue;
                            // The wanted list is built once per call, on the first non-ore input
                            // met.
                            if (wanted == null)
                            {
                                wanted = new HashSet<string>();
                                Dictionary<string, string> forWhat;
                                foreach (var kv in VillageNeeds.Wanted(village, _v, out forWhat)) wanted.Add(kv.Key);
                            }
                            if (!wanted.Contains(conv.m_to.gameObject.name) || _shortItems.Contains(conv.m_from.gameObject.name)) continue;
                        }
                        int have;
                        Container c = ChestWith(conv.m_from, out have);
                        if (c != null && have > oreCount) { ore = conv.m_from; oreChest = c; oreCount = have; }
                    }
                }

                // Fuel comes before ore when the smelter has ore queued or is about to get some,
                // and has room for more than one more unit. Example: with a maximum of 20, fuel at
                // 12 and 30 in a chest, min(30, 8, 10) = 8 are fetched.
                if (s.m_fuelItem != null && (queued > 0 || ore != null))
                {
                    int fuel = Ask(SmelterFuel, s);
                    if (fuel < s.m_maxFuel - 1)
                    {
                        int fuelHave;
                        Container fuelChest = ChestWith(s.m_fuelItem, out fuelHave);
                        if (fuelChest != null && WorldScan.Reserve(s, _ai, 60f))
                        {
                            _smelter = s;
                            _smeltEmpty = false;
                            _smeltFuel = true;
                            _smeltItem = s.m_fuelItem;
                            _smeltChest = fuelChest;
                            _smeltPhase = 0;
                            _smeltCount = Mathf.Min(fuelHave, s.m_maxFuel - fuel, 10);
                            Begin(Step.Smelt, "Fetching " + Loc(s.m_fuelItem.m_itemData.m_shared.m_name).ToLowerInvariant() +
                                              " for the " + Loc(s.m_name).ToLowerInvariant());
                            return true;
                        }
                        // Ore already waiting on a smelter with no fuel at all: no more ore on top of it.
                        if (queued > 0 && fuel <= 0) ore = null;
                    }
                }

                if (ore != null && WorldScan.Reserve(s, _ai, 60f))
                {
                    _smelter = s;
                    _smeltEmpty = false;
                    _smeltFuel = false;
                    _smeltItem = ore;
                    _smeltChest = oreChest;
                    _smeltPhase = 0;
                    // Example: room for 10 ore with 6 queued and 20 in a chest gives min(20, 4,
                    // 10) = 4.
                    _smeltCount = Mathf.Min(oreCount, s.m_maxOre - queued, 10);
                    Begin(Step.Smelt, "Fetching " + Loc(ore.m_itemData.m_shared.m_name).ToLowerInvariant() +
                                      " for the " + Loc(s.m_name).ToLowerInvariant());
                    return true;
                }
            }
            return false;
        }

        private void ActSmelt(float dt)
        {
            // Phase 0: walks to within 2 m of the chest, waits 0.8 s, checks the chest again and
            // claims it, then takes what is left up to the planned count if it fits in the
            // pockets. It then moves to phase 1 with a fresh timer.
            if (_smelter == null) { EndSmelt(); return; }

            if (_smeltPhase == 0)
            {
                // Take the load out of the chest first.
                if (_smeltChest == null || _smeltItem == null) { EndSmelt(); return; }
                if (!Reach(dt, _smeltChest.transform.position, 2f)) return;
                _ai.WLookAt(_smeltChest.transform.position);
                _timer += dt;
                if (_timer < 0.8f) return;
                if (_smeltChest.IsInUse()) { EndSmelt(); return; }
                _smeltChest.GetComponent<ZNetView>().ClaimOwnership();
                var cinv = _smeltChest.GetInventory();
                string name = _smeltItem.m_itemData.m_shared.m_name;
                int n = Mathf.Min(_smeltCount, cinv.CountItems(name, -1, false));
                if (n <= 0 || !Inv.CanAddItem(_smeltItem.gameObject, n)) { EndSmelt(); return; }
                cinv.RemoveItem(name, n, -1, false);
                Inv.AddItem(_smeltItem.gameObject, n);
                _smeltCount = n;
                _smeltPhase = 1;
                _timer = 0f;
                _v.SetTask("Taking " + Loc(name).ToLowerInvariant() + " to the " + Loc(_smelter.m_name).ToLowerInvariant());
                return;
            }

            // Phase 1 acts within 2.6 m of the smelter, after 1.2 s.
            if (!Reach(dt, _smelter.transform.position, 2.6f)) return;
            _ai.WLookAt(_smelter.transform.position);
            _timer += dt;
            if (_timer < 1.2f) return;
            var zn = _smelter.GetComponent<ZNetView>();
            if (zn == null || !zn.IsValid()) { EndSmelt(); return; }

            if (_smeltEmpty)
            {
                // Output is emptied through the smelter's own RPC.
                zn.InvokeRPC("RPC_EmptyProcessed");
                if (DynastyPlugin.VerboseOn)
                    DynastyPlugin.Log.LogInfo("Villager " + _v.VillagerName + " emptied the " + Loc(_smelter.m_name) + ".");
            }
            else if (_smeltItem != null)
            {
                string name = _smeltItem.m_itemData.m_shared.m_name;
                int put = 0;
                // One RPC per item, each after that item is taken from the pockets; stops early if
                // the pockets run out.
                for (int i = 0; i < _smeltCount && Inv.CountItems(name, -1, false) > 0; i++)
                {
                    Inv.RemoveItem(name, 1, -1, false);
                    if (_smeltFuel) zn.InvokeRPC("RPC_AddFuel");
                    else zn.InvokeRPC("RPC_AddOre", _smeltItem.gameObject.name, false);
                    put++;
                }
                if (DynastyPlugin.VerboseOn)
                    DynastyPlugin.Log.LogInfo("Villager " + _v.VillagerName + " put " + put + " " + Loc(name) + " in the " + Loc(_smelter.m_name) + ".");
            }
            EndSmelt();
        }

        private void EndSmelt()
        {
            // Releases the smelter here because Release doesn't know it.
            if (_smelter != null) WorldScan.Release(_smelter, _ai);
            _smelter = null;
            _smeltChest = null;
            _smeltItem = null;
            _smeltCount = 0;
            Done();
        }

        /// <summary>Make a material the village is asking for, when there's plenty to make it from.</summary>
        private bool TryMakeMaterial()
        {
            // Guards and wanderers are left out, and a look happens at most every 20 seconds.
            // Items are taken in the order Wanted returns them. A recipe must make exactly that
            // prefab, be a material, be known, leave twice its cost in stock and be craftable now.
            if (ObjectDB.instance == null || _v.Job == VillagerJob.Guard || _v.IsWanderer || Time.time < _nextMakeLook) return false;
            _nextMakeLook = Time.time + 20f;
            VillageInfo village = VillageInfo.At(Home);
            if (village == null) return false;
            Dictionary<string, string> forWhat;
            foreach (var kv in VillageNeeds.Wanted(village, _v, out forWhat))
            {
                foreach (var r in ObjectDB.instance.m_recipes)
                {
                    CraftingStation st;
                    if (!Usable(r) || r.m_item.gameObject.name != kv.Key ||
                        r.m_item.m_itemData.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Material ||
                        !Knows(r.m_item.m_itemData.m_shared.m_name) || !Spares(r) || !CanCraft(r, out st)) continue;
                    _recipe = r;
                    _station = st;
                    string use;
                    forWhat.TryGetValue(kv.Key, out use);
                    Begin(Step.Craft, "Making " + Loc(r.m_item.m_itemData.m_shared.m_name).ToLowerInvariant() +
                                      (use != null ? " for the " + use.ToLowerInvariant() : ""));
                    return true;
                }
            }
            return false;
        }

        // ------------------------------------------------------------------ levelling

        private bool HaveHoe()
        {
            // Looks for an unbroken item named by the hoe token in the pockets.
            foreach (var item in Inv.GetAllItems())
                if (item.m_shared.m_name == "$item_hoe" && !VillagerCharacter.Broken(item)) return true;
            return false;
        }

        /// <summary>The town this villager builds for, and how far up it is (a village counts as fully grown).</summary>
        private VillageInfo Town(out int stage)
        {
            // A village is treated as stage 3; a hostile or unknown camp gives no town at all.
            stage = 3;
            if (string.IsNullOrEmpty(_v.CampId)) return VillageInfo.At(Home);
            CampInfo camp = CampInfo.ById(_v.CampId);
            if (camp == null || camp.Hostile) return null;
            stage = camp.Stage;
            return CampTown.Of(camp);
        }

        private float TownHeight(VillageInfo village)
        {
            // Same height choice as TryVillageBuildings makes.
            if (CampTown.IsCamp(village)) return CampTown.Height(village);
            float height;
            if (!VillageGround.Target(village, out height))
                height = VillageGround.Decide(village);
            return height;
        }

        private bool TryLevel(bool coreOnly)
        {
            // Needs the LevelGround option, a town that builds and at least one chest. With a cell
            // to level but no hoe, one is made if possible; otherwise the reason is logged at most
            // once a minute.
            if (!VillagersConfig.LevelGround.Value) return false;
            int stage;
            VillageInfo village = Town(out stage);
            if (village == null || Village.Chests(Home, HomeRange).Count == 0 || !VillageInfo.VillagersBuild(village)) return false;
            float height = TownHeight(village);
            Vector3? next = VillageGround.Next(village, height, coreOnly, _v);
            if (!next.HasValue) return false;
            if (!HaveHoe())
            {
                if (TryCraftRecipe(r => r.m_item.m_itemData.m_shared.m_name == "$item_hoe", "Making a hoe to level the ground"))
                    return true;
                if (DynastyPlugin.VerboseOn && Time.time > _hoeNote)
                {
                    _hoeNote = Time.time + 60f;
                    DynastyPlugin.Log.LogInfo("Villager " + _v.VillagerName + ": can't make a hoe to level the ground (" + WhyNot("$item_hoe") + ").");
                }
                return false;
            }
            _levelAt = next.Value;
            _levelH = VillageGround.TargetAt(village, next.Value, height);
            Begin(Step.Level, coreOnly ? "Levelling ground for building" : "Levelling the town");
            return true;
        }

        // ------------------------------------------------------------------ gear

        /// <summary>Why no better armour gets made, for the log.</summary>
        private string GearWhy(bool guard)
        {
            // Lists up to six known armour recipes that beat what is worn in their slot, each with
            // what stops it, and counts the better ones not yet known. "ok?" marks a recipe that
            // could be made now.
            var sb = new StringBuilder();
            int shown = 0;
            int unknown = 0;
            foreach (var r in ObjectDB.instance.m_recipes)
            {
                if (!Usable(r)) continue;
                var it = r.m_item.m_itemData;
                var slot = it.m_shared.m_itemType;
                if (Array.IndexOf(ArmorSlots, slot) < 0 || ArmorValue(it) <= Mathf.Max(0f, ArmorValue(Worn(slot)))) continue;
                if (!Knows(it.m_shared.m_name)) { unknown++; continue; }
                string why = !Spares(r) ? "can't spare the materials" : "";
                if (why == "")
                {
                    CraftingStation st;
                    why = CanCraft(r, out st) ? "ok?" :
                          r.m_craftingStation != null && Village.Station(r.m_craftingStation.m_name, Home, HomeRange) == null ? "no " + Loc(r.m_craftingStation.m_name) :
                          r.m_craftingStation != null && Village.Station(r.m_craftingStation.m_name, Home, HomeRange).GetLevel(true) < r.m_minStationLevel ? "station level " + r.m_minStationLevel :
                          "short of materials";
                }
                sb.Append(Loc(it.m_shared.m_name)).Append(": ").Append(why).Append("; ");
                if (++shown >= 6) break;
            }
            return (shown == 0 ? "nothing better that the village knows" : sb.ToString()) + " [" + unknown + " better pieces not known yet]";
        }

        /// <summary>The village has twice what the recipe takes of everything, and none of it is short for a build.</summary>
        private bool Spares(Recipe r)
        {
            // Example: a recipe taking 4 of an item needs 8 in the village. Upgrade-only
            // requirements are ignored, and any requirement named in _shortItems refuses outright.
            if (r.m_resources == null) return true;
            foreach (var req in r.m_resources)
            {
                if (req == null || req.m_resItem == null || Village.UpgradeOnly(req)) continue;
                if (_shortItems.Contains(req.m_resItem.gameObject.name)) return false;
                int amount = req.GetAmount(1);
                if (amount > 0 && Village.Count(_v, req.m_resItem.m_itemData.m_shared.m_name, Home, HomeRange) < amount * 2) return false;
            }
            return true;
        }

        private static float ArmorValue(ItemDrop.ItemData it)
        {
            // -1 for a missing or broken item, so any real piece beats an empty slot.
            return it != null && !VillagerCharacter.Broken(it) ? it.GetArmor() : -1f;
        }

        private static float ShieldValue(ItemDrop.ItemData it)
        {
            return it != null && !VillagerCharacter.Broken(it) ? it.GetBaseBlockPower() : -1f;
        }

        private ItemDrop.ItemData Worn(ItemDrop.ItemData.ItemType slot)
        {
            // The first equipped item of that type.
            foreach (var item in Inv.GetAllItems())
                if (item.m_equipped && item.m_shared.m_itemType == slot) return item;
            return null;
        }

        private bool OneHanded()
        {
            var weapon = _v.GetCurrentWeapon();
            return weapon != null && weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon;
        }

        /// <summary>Put on the best armour in the pockets, and a shield with a one-handed weapon.</summary>
        private void WearBestArmor()
        {
            // Per slot, puts on the unworn piece with the most armour above the worn one's. A
            // shield is only considered with a one-handed weapon. Gear is saved only when
            // something changed.
            bool changed = false;
            foreach (var slot in ArmorSlots)
            {
                ItemDrop.ItemData best = null;
                float bestV = ArmorValue(Worn(slot));
                foreach (var item in Inv.GetAllItems())
                    if (item.m_shared.m_itemType == slot && !item.m_equipped && ArmorValue(item) > bestV) { best = item; bestV = ArmorValue(item); }
                if (best != null) { _v.EquipItem(best, true); changed = true; }
            }
            if (OneHanded())
            {
                ItemDrop.ItemData best = null;
                float bestV = ShieldValue(Worn(ItemDrop.ItemData.ItemType.Shield));
                foreach (var item in Inv.GetAllItems())
                    if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield && !item.m_equipped && ShieldValue(item) > bestV) { best = item; bestV = ShieldValue(item); }
                if (best != null) { _v.EquipItem(best, true); changed = true; }
            }
            if (changed)
            {
                _v.SaveGear();
                if (DynastyPlugin.VerboseOn)
                    DynastyPlugin.Log.LogInfo("Villager " + _v.VillagerName + ": put on better gear (armor " + _v.GetBodyArmor().ToString("0") + ").");
            }
        }

        /// <summary>Better armour (and for a guard, a shield or weapon) from the village's stores, or made new.</summary>
        private bool TryArmUp()
        {
            // Better armour already carried is put on at every call, before the 20-second throttle
            // applies.
            if (ObjectDB.instance == null || _v.IsWanderer) return false;
            WearBestArmor();
            if (Time.time < _nextGearCraft) return false;
            _nextGearCraft = Time.time + 20f;
            bool guard = _v.Job == VillagerJob.Guard;

            Container from = null;
            ItemDrop.ItemData pick = null;
            float gain = 0f;
            // Chests are searched only while there is an empty pocket slot, and only village
            // chests (creator id 0) that aren't in use.
            foreach (var c in Inv.HaveEmptySlot() ? Village.Chests(Home, HomeRange) : new List<Container>())
            {
                if (c.IsInUse()) continue;
                Piece piece = c.GetComponent<Piece>();
                if (piece == null || piece.GetCreator() != 0L) continue;   // only the village's own chests
                foreach (var item in c.GetInventory().GetAllItems())
                {
                    if (VillagerCharacter.Broken(item)) continue;
                    float g = 0f;
                    var slot = item.m_shared.m_itemType;
                    // The gain is armour over what is worn, with worn counted as at least 0. A
                    // guard also weighs a shield at 0.3 of the block power gained (with a
                    // one-handed weapon) and a weapon at 0.2 of the score gained. Example: a worn
                    // chest piece at 4 armour and one at 10 in a chest is a gain of 6.
                    if (Array.IndexOf(ArmorSlots, slot) >= 0)
                        g = ArmorValue(item) - Mathf.Max(0f, ArmorValue(Worn(slot)));
                    else if (guard && slot == ItemDrop.ItemData.ItemType.Shield && OneHanded())
                        g = (ShieldValue(item) - Mathf.Max(0f, ShieldValue(Worn(slot)))) * 0.3f;
                    else if (guard && VillagerCharacter.IsWeapon(item))
                    {
                        var current = _v.GetCurrentWeapon();
                        g = (Score(item, _v.Job) - (current != null ? Score(current, _v.Job) : 0f)) * 0.2f;
                    }
                    // A pick must beat the best so far by more than 0.5.
                    if (g > gain + 0.5f) { gain = g; pick = item; from = c; }
                }
            }
            if (pick != null)
            {
                // The materials list is cleared so ActWithdraw takes only the chosen item.
                _withdraw.Clear();
                _gearPick = pick;
                _withdrawFrom = from;
                Begin(Step.Withdraw, "Fetching " + Loc(pick.m_shared.m_name) + " from the stores");
                return true;
            }

            Recipe best = null;
            CraftingStation bestSt = null;
            // A recipe must gain more than 0.5, leave twice its cost in stock and be craftable;
            // the highest gain wins. Starting a craft pushes the next look a minute away.
            float bestGain = 0.5f;
            foreach (var r in ObjectDB.instance.m_recipes)
            {
                if (!Usable(r) || !Knows(r.m_item.m_itemData.m_shared.m_name)) continue;
                var it = r.m_item.m_itemData;
                var slot = it.m_shared.m_itemType;
                float g;
                if (Array.IndexOf(ArmorSlots, slot) >= 0)
                    g = ArmorValue(it) - Mathf.Max(0f, ArmorValue(Worn(slot)));
                else if (guard && slot == ItemDrop.ItemData.ItemType.Shield && OneHanded())
                    g = (ShieldValue(it) - Mathf.Max(0f, ShieldValue(Worn(slot)))) * 0.3f;
                else if (guard && VillagerCharacter.IsWeapon(it))
                {
                    var current = _v.GetCurrentWeapon();
                    g = (Score(it, _v.Job) - (current != null && current.m_shared != null ? Score(current, _v.Job) : 0f)) * 0.2f;
                }
                else continue;
                CraftingStation st;
                if (g <= bestGain || !Spares(r) || !CanCraft(r, out st)) continue;
                best = r;
                bestSt = st;
                bestGain = g;
            }
            if (best == null)
            {
                if (DynastyPlugin.VerboseOn && Time.time > _gearWhyAt)
                {
                    _gearWhyAt = Time.time + 60f;
                    DynastyPlugin.Log.LogInfo("Villager " + _v.VillagerName + ": no gear to make (" + GearWhy(guard) + ").");
                }
                return false;
            }
            _nextGearCraft = Time.time + 60f;
            _recipe = best;
            _station = bestSt;
            Begin(Step.Craft, "Making " + Loc(best.m_item.m_itemData.m_shared.m_name).ToLowerInvariant() + " for themselves");
            return true;
        }

        /// <summary>The hand already carries everything this piece takes.</summary>
        private bool PocketsHold(Piece piece)
        {
            // A piece with no resources counts as already held.
            if (piece == null || piece.m_resources == null) return true;
            foreach (var r in piece.m_resources)
                if (r != null && r.m_resItem != null && r.m_amount > 0 &&
                    Inv.CountItems(r.m_resItem.m_itemData.m_shared.m_name, -1, true) < r.m_amount) return false;
            return true;
        }

        // ------------------------------------------------------------------ fetching what the village wants

        /// <summary>How many hands are already out after this item.</summary>
        private static int FetchersOf(string item)
        {
            // Only claims whose 120-second window is still open count.
            int n = 0;
            foreach (var kv in Fetch)
                if (kv.Value.Key == item && kv.Value.Value > Time.time) n++;
            return n;
        }

        /// <summary>Go out after something the village asks for: picked, chopped, mined or hunted.</summary>
        private bool TryFetchWanted(bool ownTradeOnly)
        {
            // Only village hands that aren't guards fetch; camp hands don't. Items with two hands
            // already on them are skipped.
            if (!string.IsNullOrEmpty(_v.CampId) || _v.Job == VillagerJob.Guard) return false;
            VillageInfo village = VillageInfo.At(Home);
            if (village == null) return false;
            Dictionary<string, string> forWhat;
            List<KeyValuePair<string, int>> wanted = VillageNeeds.Wanted(village, _v, out forWhat);
            if (wanted.Count == 0) return false;
            Vector3 me = _v.transform.position;
            float axe = ToolTier(Skills.SkillType.Axes);
            float pickaxe = ToolTier(Skills.SkillType.Pickaxes);
            VillagerJob job = _v.Job;
            foreach (var kv in wanted)
            {
                string item = kv.Key;
                if (FetchersOf(item) >= 2) continue;
                string use;
                forWhat.TryGetValue(item, out use);
                string task = "Getting " + ItemLabel(item) + " for the " + (use ?? "village").ToLowerInvariant();

                // With ownTradeOnly, picking is for hands with the default job, farmers and cooks;
                // chopping for woodcutters; mining for miners; hunting for hunters. Without it,
                // any method the hand's tools allow is tried.
                if (!ownTradeOnly || job == default(VillagerJob) || job == VillagerJob.Farmer || job == VillagerJob.Cook)
                {
                    Pickable best = null;
                    float bestD = float.MaxValue;
                    foreach (var p in WorldScan.All<Pickable>(8f))
                    {
                        if (p == null || p.m_itemPrefab == null || p.m_itemPrefab.name != item || !p.CanBePicked() ||
                            !Usable(p.gameObject, FarRange)) continue;
                        float d = (p.transform.position - me).sqrMagnitude;
                        if (d < bestD) { bestD = d; best = p; }
                    }
                    if (best != null && WorldScan.Reserve(best, _ai, 60f))
                    {
                        _pickable = best;
                        Claim(item);
                        Begin(Step.Pick, task);
                        return true;
                    }
                }

                if (axe >= 0f && (!ownTradeOnly || job == VillagerJob.Woodcutter))
                {
                    GameObject best = null;
                    float bestD = float.MaxValue;
                    // Logs first, then trees, with the same 12 m-from-home and 9 m-from-buildings
                    // exclusions as TryChopWood. Only targets that VillageNeeds says yield the
                    // item count.
                    foreach (var log in WorldScan.All<TreeLog>(4f))
                        if (log != null && log.m_minToolTier <= axe && Usable(log.gameObject, FarRange) &&
                            VillageNeeds.Yields(log.gameObject).Contains(item))
                            Consider(log.gameObject, me, ref best, ref bestD);
                    if (best == null)
                    {
                        foreach (var tree in WorldScan.All<TreeBase>(10f))
                        {
                            if (tree == null || tree.m_minToolTier > axe || !Usable(tree.gameObject, FarRange) ||
                                !VillageNeeds.Yields(tree.gameObject).Contains(item)) continue;
                            if ((tree.transform.position - Home).sqrMagnitude < 144f || NearBuildings(tree.transform.position, 9f)) continue;
                            Consider(tree.gameObject, me, ref best, ref bestD);
                        }
                    }
                    if (best != null && WorldScan.Reserve(best, _ai, 120f))
                    {
                        _target = best;
                        _wasTree = best.GetComponent<TreeBase>() != null;
                        Claim(item);
                        Begin(Step.Chop, task);
                        return true;
                    }
                }

                if (pickaxe >= 0f && (!ownTradeOnly || job == VillagerJob.Miner))
                {
                    GameObject best = null;
                    float bestD = float.MaxValue;
                    foreach (var rock in WorldScan.All<MineRock5>(10f))
                        if (rock != null && rock.m_minToolTier <= pickaxe && Usable(rock.gameObject, FarRange) &&
                            VillageNeeds.Yields(rock.gameObject).Contains(item))
                            Consider(rock.gameObject, me, ref best, ref bestD);
                    foreach (var rock in WorldScan.All<MineRock>(10f))
                        if (rock != null && rock.m_minToolTier <= pickaxe && Usable(rock.gameObject, FarRange) &&
                            VillageNeeds.Yields(rock.gameObject).Contains(item))
                            Consider(rock.gameObject, me, ref best, ref bestD);
                    // For mining, destructibles count as well, apart from those of character type.
                    foreach (var thing in WorldScan.All<Destructible>(8f))
                        if (thing != null && thing.m_minToolTier <= pickaxe && thing.m_destructibleType != DestructibleType.Character &&
                            Usable(thing.gameObject, FarRange) && VillageNeeds.Yields(thing.gameObject).Contains(item))
                            Consider(thing.gameObject, me, ref best, ref bestD);
                    if (best != null && WorldScan.Reserve(best, _ai, 120f))
                    {
                        _target = best;
                        _wasTree = false;
                        Claim(item);
                        Begin(Step.Chop, task);
                        return true;
                    }
                }

                if (!ownTradeOnly || job == VillagerJob.Hunter)
                {
                    var weapon = _v.GetCurrentWeapon();
                    // No hunting weapon: this item is given up and the next wanted item is tried.
                    if (weapon == null || Score(weapon, VillagerJob.Hunter) <= 0f) continue;
                    Character best = null;
                    float bestD = float.MaxValue;
                    foreach (var c in Character.GetAllCharacters())
                    {
                        if (c == null || c.IsDead() || c.IsTamed() || c.m_faction != Character.Faction.AnimalsVeg ||
                            c.GetComponent<VillagerCharacter>() != null || !Usable(c.gameObject, FarRange) ||
                            !VillageNeeds.Yields(c.gameObject).Contains(item)) continue;
                        float d = (c.transform.position - me).sqrMagnitude;
                        if (d < bestD) { bestD = d; best = c; }
                    }
                    if (best != null && WorldScan.Reserve(best, _ai, 90f))
                    {
                        _prey = best;
                        Claim(item);
                        Begin(Step.Hunt, task);
                        return true;
                    }
                }
            }
            return false;
        }

        private void Claim(string item)
        {
            // The claim lasts 120 seconds, or until Done or Reset removes it.
            Fetch[_v.GetInstanceID()] = new KeyValuePair<string, float>(item, Time.time + 120f);
        }

        private static string ItemLabel(string prefab)
        {
            // Falls back to the prefab name when the item or its drop can't be found.
            GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            var drop = go != null ? go.GetComponent<ItemDrop>() : null;
            return drop != null ? Loc(drop.m_itemData.m_shared.m_name).ToLowerInvariant() : prefab;
        }
    }
}
