/*
 * A score-based way of choosing work, which Think uses instead of its fixed order when SmartTowns
 * is on. ThinkSmart asks TownManager for this hand's duty in its town, then registers each
 * possible attempt through Consider with a score that the duty raises or lowers. The list is
 * sorted highest first, ties in the order added, and the first attempt that returns true ends the
 * turn. When none starts, the hand idles with its trade's reason. Helpers here cover supplying one
 * item, overflow chests, the storehouse test and clearing clutter out of town.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ValheimDynasty.Camps;
using ValheimDynasty.Villages;
using static ValheimDynasty.Villages.Blueprints;

namespace ValheimDynasty.Villagers
{
    internal sealed partial class VillagerWorker
    {
        /// <summary>
        /// Starts at a value no duty has, so the first duty is always logged.
        /// </summary>
        private Duty _lastDuty = (Duty)(-1);
        /// <summary>
        /// Order records when an option was added; the sort uses it to break ties because List.Sort
        /// isn't stable.
        /// </summary>
        private struct Option { public float Score; public int Order; public string Name; public Func<bool> Try; }
        private readonly List<Option> _options = new List<Option>();
        /// <summary>
        /// TryOverflowChest looks at most every 8 seconds.
        /// </summary>
        private float _nextOverflow;
        /// <summary>
        /// Set by StartClearing. ActChop and DirectHit treat a clearing target differently, and
        /// Done and Reset clear the flag. _clearSwings counts the swings at the current clearing
        /// target.
        /// </summary>
        private bool _clearing;
        private int _clearSwings;

        private void Consider(float score, string name, Func<bool> attempt)
        {
            // A score of 0 or less drops the option, which is how a duty switches an option off.
            if (score <= 0f) return;
            _options.Add(new Option { Score = score, Order = _options.Count, Name = name, Try = attempt });
        }

        /// <summary>Every choice gets a score from the villager's duty in town; the best-scored one that
        /// can actually start wins.</summary>
        private void ThinkSmart(bool full)
        {
            int stage = 3;
            VillageInfo town = null;
            string supplyItem = null;
            Duty duty = Duty.Trade;
            // Without a town, the duty is Guard for guards and Trade for everyone else, and the
            // stage stays 3.
            P("SmartDuty", () =>
            {
                town = Town(out stage);
                duty = town != null ? TownManager.DutyOf(_v, town, out supplyItem)
                     : _v.Job == VillagerJob.Guard ? Duty.Guard : Duty.Trade;
                return true;
            });
            if (duty != _lastDuty)
            {
                if (DynastyPlugin.VerboseOn && town != null)
                    DynastyPlugin.Log.LogInfo("Villager " + _v.VillagerName + " (" + _v.Job + "): duty " + duty +
                        (supplyItem != null ? " (" + supplyItem + ")" : "") + ".");
                _lastDuty = duty;
            }

            TownManager.Plan plan = town != null ? TownManager.PlanFor(town) : null;
            bool builds = town != null && VillageInfo.VillagersBuild(town);
            bool hasBasics = true;
            P("SmartBasics", () =>
            {
                // A town that builds but lacks a chest or a burning fire puts the basics at 99.
                // That is ahead of everything except TryCollectTown on a hauling duty.
                hasBasics = town == null || !builds ||
                            Village.Chests(Home, HomeRange).Count > 0 && VillagerPlaces.NearestBurningFire(Home, HomeRange) != null;
                return true;
            });

            // Evening is past 60% of the day; with no environment manager it counts as midday.
            bool evening = (EnvMan.instance != null ? EnvMan.instance.GetDayFraction() : 0.5f) > 0.6f;
            bool worn = _v.Energy < 30f || _v.HealthPercent < 50f;
            bool hungry = plan != null && plan.FoodDays < 0.5f;
            // Far trips only in good daylight and health, unless the town is about to go hungry.
            bool farOk = !evening && !worn || duty == Duty.Food && hungry;
            bool build = duty == Duty.Build;
            bool supply = duty == Duty.Supply;
            bool food = duty == Duty.Food;
            bool haul = duty == Duty.Haul;
            bool guard = duty == Duty.Guard;
            bool trade = duty == Duty.Trade;

            _options.Clear();
            // TryCollectTown only runs while the pockets aren't full.
            Consider(haul ? 100f : 80f, "TryCollectTown", () => !full && TryCollectTown());
            if (!hasBasics)
                Consider(99f, "TryBuildBasics", () => VillagersConfig.AutoBuild.Value && TryBuildBasics());
            // Levelling, building and clearing rank high on a build duty, middling on trade and
            // low otherwise. Gathering for a build only counts on a build duty.
            Consider(build ? 76f : trade ? 45f : 20f, "TryLevel", () => TryLevel(true));
            Consider(build ? 75f : trade ? 44f : 19f, "TryBuildBasics", () => VillagersConfig.AutoBuild.Value && TryBuildBasics());
            Consider(build ? 74f : 0f, "TryGatherForBuild", () => BuildPending && TryGatherForBuild());
            if (supply && supplyItem != null)
                Consider(90f, "TrySupply", () => TrySupply(supplyItem));
            Consider(build || trade ? 55f : 18f, "TryClearTown", () => TryClearTown(true));
            Consider(70f, "TryEquipBest", () => TryEquipBest());
            Consider(69f, "TryRepair", () => TryRepair());
            Consider(68f, "TryCraftTool", () => TryCraftTool());
            Consider(guard ? 97f : 66f, "TryArmUp", () => TryArmUp());
            Consider(73f, "TryToolkit", () => TryToolkit());
            Consider(64f, "TryMakeMaterial", () => TryMakeMaterial());
            Consider(62f, "TrySmelt", () => TrySmelt());
            Consider(56f, "TryLoot", () => TryLoot());
            if (food) ConsiderFood(88f, farOk);
            if (guard)
                Consider(95f, "Patrol", () => { Begin(Step.Patrol, "On guard"); return true; });
            Consider(trade ? 58f : 40f, "TryFetchWanted", () => TryFetchWanted(true));
            ConsiderTrade(trade || build || supply || food ? 50f : 35f, farOk);
            Consider(14f, "TryFetchWanted", () => TryFetchWanted(false));
            Consider(13f, "TryClearTown", () => TryClearTown(false));
            Consider(12f, "TryLevel", () => TryLevel(false));
            Consider(11f, "TryGather", () => TryGather(GatherItems, WorkRange));
            if (farOk)
                Consider(10f, "TryGather", () => TryGather(Basics, Mathf.Max(WorkRange * 1.4f, 70f)));
            if (farOk)
                Consider(9f, "TryChopWood", () => ToolTier(Skills.SkillType.Axes) >= 0f && !Plenty("Wood") && TryChopWood(FarRange));
            if (farOk)
                Consider(8f, "TryMine", () => ToolTier(Skills.SkillType.Pickaxes) >= 0f && TryMine(FarRange));
            Consider(7f, "TryDeposit", () => Carrying > 0 && TryDeposit());
            if (farOk)
                Consider(6f, "TryGather", () => TryGather(FoodItems, FarRange));

            // Highest score first, and among equal scores the option added first.
            _options.Sort((a, b) => a.Score != b.Score ? b.Score.CompareTo(a.Score) : a.Order.CompareTo(b.Order));
            foreach (var o in _options)
                if (P(o.Name, o.Try)) return;
            // Nothing could start: idle with the reason, as the fixed order ends.
            if (_step != Step.Idle) _idleSince = Time.time;
            Begin(Step.Idle, IdleReason());
        }

        /// <summary>The villager's own trade, at about the given score.</summary>
        private void ConsiderTrade(float score, bool farOk)
        {
            // Small offsets order a trade's own options inside its band. Example: a woodcutter at
            // 50 gets replanting at 50.4, nearby chopping at 50.3, planting a grove at 50.2 and
            // far chopping at 50.1, all below anything scored 51.
            switch (_v.Job)
            {
                case VillagerJob.Woodcutter:
                    Consider(score + 0.4f, "TryReplantTree", () => TryReplantTree());
                    Consider(score + 0.3f, "TryChopWood", () => !Plenty("Wood") && TryChopWood(WorkRange));
                    Consider(score + 0.2f, "TryPlantGrove", () => TryPlantGrove());
                    if (farOk)
                        Consider(score + 0.1f, "TryChopWood", () => !Plenty("Wood") && TryChopWood(FarRange));
                    break;
                case VillagerJob.Farmer:
                    Consider(score + 0.2f, "TryFarm", () => TryFarm());
                    Consider(score + 0.1f, "TryPlantGrove", () => TryPlantGrove());
                    break;
                case VillagerJob.Cook:
                    Consider(score + 0.2f, "TryCook", () => TryCook());
                    Consider(score + 0.1f, "TryGather", () => TryGather(FoodItems, WorkRange));
                    break;
                case VillagerJob.Miner:
                    Consider(score + 0.3f, "TryMine", () => TryMine(WorkRange));
                    if (farOk)
                        Consider(score + 0.2f, "TryMine", () => TryMine(FarRange));
                    Consider(score + 0.1f, "TryGather", () => TryGather(MinerItems, WorkRange));
                    break;
                case VillagerJob.Hunter:
                    Consider(score + 0.2f, "TryHunt", () => TryHunt(WorkRange));
                    if (farOk)
                        Consider(score + 0.1f, "TryHunt", () => TryHunt(FarRange));
                    break;
                case VillagerJob.Guard:
                    Consider(score, "Patrol", () => { Begin(Step.Patrol, "On guard"); return true; });
                    break;
            }
        }

        /// <summary>Anything that puts food in the stores, the trade's own way first.</summary>
        private void ConsiderFood(float score, bool farOk)
        {
            // The trade's own food work sits just above gathering food nearby, and far gathering
            // just below it.
            switch (_v.Job)
            {
                case VillagerJob.Hunter:
                    Consider(score + 0.3f, "TryHunt", () => TryHunt(WorkRange));
                    if (farOk)
                        Consider(score + 0.2f, "TryHunt", () => TryHunt(FarRange));
                    break;
                case VillagerJob.Farmer:
                    Consider(score + 0.3f, "TryFarm", () => TryFarm());
                    break;
                case VillagerJob.Cook:
                    Consider(score + 0.3f, "TryCook", () => TryCook());
                    break;
            }
            Consider(score, "TryGather", () => TryGather(FoodItems, WorkRange));
            if (farOk)
                Consider(score - 0.1f, "TryGather", () => TryGather(FoodItems, FarRange));
        }

        /// <summary>Go out after the one item the town asked this hand to supply.</summary>
        private bool TrySupply(string item)
        {
            // The short list is replaced by the one item, and BuildPending is kept on for at least
            // 20 seconds; gathering then runs as it would for a build.
            _shortItems.Clear();
            _shortItems.Add(item);
            _buildPendingUntil = Mathf.Max(_buildPendingUntil, Time.time + 20f);
            return TryGatherForBuild();
        }

        /// <summary>Every chest is full: put another one on a free chest pad of the plan.</summary>
        private bool TryOverflowChest()
        {
            // Without a town, a chest goes wherever TryBuild finds room. Otherwise the plan is
            // laid out with storage and at least one bed. The first free chest pad, if this hand
            // can claim it, gets a chest without the village lock.
            if (Time.time < _nextOverflow) return false;
            _nextOverflow = Time.time + 8f;
            int stage;
            VillageInfo village = Town(out stage);
            if (village == null) return TryBuild("piece_chest_wood", "Building another chest");
            float height = TownHeight(village);
            int beds = CampTown.IsCamp(village) ? CampTown.Beds(village)
                : Mathf.Min(Mathf.Max(Village.Neighbours(_v, Home).Count, 1), VillageProgress.MaxVillagers());
            List<Site> sites = Blueprints.Sites(village.Center, height, beds, stage, true);
            Vector3 at;
            Quaternion rot;
            return FreeChestSpot(sites, out at, out rot) && VillageLayout.Claim(at, _v) &&
                   TryBuildAt("piece_chest_wood", at, rot, "Building another chest", false);
        }

        /// <summary>The plan wants a storehouse once there are two chests, or the only one is full.</summary>
        private bool NeedStorage()
        {
            // True once there are two chests, or when there is one or more chests and none has
            // room.
            List<Container> chests = Village.Chests(Home, HomeRange);
            return chests.Count >= 2 || chests.Count > 0 && Village.ChestWithRoom(Home, HomeRange, Home) == null;
        }

        /// <summary>Stumps, logs, rocks and trees inside the town get cleared away, the middle first.</summary>
        private bool TryClearTown(bool coreOnly)
        {
            // Needs the LevelGround option and a town whose settlers build. With coreOnly, only
            // clutter within the core radius (or the town radius, if smaller) counts. The nearest
            // piece no other hand has reserved is started on.
            if (!VillagersConfig.LevelGround.Value) return false;
            int stage;
            VillageInfo village = Town(out stage);
            if (village == null || !VillageInfo.VillagersBuild(village)) return false;
            float radius = coreOnly ? Mathf.Min(VillageGround.Core, village.Radius) : village.Radius;
            Vector3 me = _v.transform.position;
            GameObject nearest = null;
            float bestD = float.MaxValue;
            foreach (var g in TownClearing.In(village))
            {
                if (g == null) continue;
                Vector3 c = TownClearing.Centre(g);
                if (Flat(c - village.Center).magnitude > radius || WorldScan.ReservedByOther(g, _ai)) continue;
                float d = (c - me).sqrMagnitude;
                if (d < bestD) { bestD = d; nearest = g; }
            }
            if (nearest == null) return false;
            return StartClearing(nearest, "Clearing " + Clean(nearest.name) + " out of town");
        }

        /// <summary>A readable word for the thing being cleared.</summary>
        private static string Clean(string n)
        {
            // Checks run in order, so a name holding both "stub" and "tree" reads as a stump.
            // Example: "Beech_small1(Clone)" becomes "beech small1" and reads "a young tree".
            n = n.Replace("(Clone)", "").Replace("_", " ").Trim().ToLowerInvariant();
            if (n.Contains("stub") || n.Contains("stubbe")) return "a stump";
            if (n.Contains("log")) return "a log";
            if (n.Contains("rock") || n.Contains("stone") || n.Contains("boulder")) return "a rock";
            if (n.Contains("bush") || n.Contains("shrub")) return "a bush";
            if (n.Contains("small") || n.Contains("sapling")) return "a young tree";
            if (n.Contains("tree") || n.Contains("beech") || n.Contains("birch") || n.Contains("oak") ||
                n.Contains("pine") || n.Contains("fir")) return "a tree";
            return "debris";
        }

        private bool StartClearing(GameObject g, string task)
        {
            // Reserved for 90 seconds. _wasTree stays false, so a tree cleared out of town isn't
            // replanted.
            if (!WorldScan.Reserve(g, _ai, 90f)) return false;
            _target = g;
            _wasTree = false;
            _clearing = true;
            _clearSwings = 0;
            Begin(Step.Chop, task);
            return true;
        }
    }
}
