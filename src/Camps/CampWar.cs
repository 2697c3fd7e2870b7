using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using ValheimDynasty.Core;
using ValheimDynasty.Villages;

namespace ValheimDynasty.Camps
{
    /// <summary>
    /// War with a camp. A player starts it with the Attack button, by smashing one of the camp's
    /// buildings or by robbing its chest; the whole town then fights back as bandits. Killing them
    /// all leaves the camp in ruins for CampConfig.RuinDays days, and then new settlers move in.
    /// </summary>
    internal static class CampWar
    {
        private const string WarPrefix = "vwar.";
        private const string RuinPrefix = "vruin.";

        /// <summary>How many people a ruined camp is settled again with.</summary>
        private const int Settlers = 3;

        // Camp id -> when this peer last declared war on it by smashing or robbing.
        private static readonly Dictionary<string, float> Provoked = new Dictionary<string, float>();

        /// <summary>Hooks the game's blows on pieces and chest opening, so smashing or robbing a friendly camp starts a war.</summary>
        public static void Apply(Harmony harmony)
        {
            // Each hook is looked up on its own, so a game without one still gets the other.
            Patch(harmony, typeof(WearNTear), "Damage", nameof(WearNTear_Damage_Prefix), prefix: true);
            Patch(harmony, typeof(Container), "Interact", nameof(Container_Interact_Postfix), prefix: false);
        }

        private static void Patch(Harmony harmony, Type type, string methodName, string patchName, bool prefix)
        {
            Safe.Run("CampWar.Patch " + type.Name + "." + methodName, () =>
            {
                MethodInfo method = AccessTools.Method(type, methodName);
                if (method == null)
                {
                    DynastyPlugin.Log.LogWarning("Patch skipped: " + type.Name + "." + methodName + " not found in this Valheim version; camps won't notice it.");
                    return;
                }
                HarmonyMethod hook = new HarmonyMethod(AccessTools.Method(typeof(CampWar), patchName));
                if (prefix) harmony.Patch(method, prefix: hook);
                else harmony.Patch(method, postfix: hook);
            });
        }

        /// <summary>
        /// A prefix, so the piece is still there to read when this blow breaks it. The hit is found
        /// by type rather than by the parameter's name.
        /// </summary>
        private static void WearNTear_Damage_Prefix(WearNTear __instance, object[] __args)
        {
            if (__args == null || __args.Length == 0 || !(__args[0] is HitData hit)) return;
            Safe.Run("CampWar.Smash", () =>
            {
                if (ByLocalPlayer(hit.GetAttacker())) Provoke(__instance, "smashed their building");
            });
        }

        /// <summary>__result false means the chest did not open, so nothing was taken.</summary>
        private static void Container_Interact_Postfix(Container __instance, object[] __args, bool __result)
        {
            if (!__result || __args == null || __args.Length == 0) return;
            Safe.Run("CampWar.Rob", () =>
            {
                if (ByLocalPlayer(__args[0] as Character)) Provoke(__instance, "robbed their chest");
            });
        }

        // Villagers clearing ground and bandits swinging also land blows; only this peer's player
        // starts a war from here.
        private static bool ByLocalPlayer(Character who)
        {
            return who != null && Player.m_localPlayer != null && who == Player.m_localPlayer;
        }

        private static void Provoke(Component thing, string why)
        {
            if (!CampConfig.AllowAttacks.Value) return;
            CampInfo camp = CampOwning(thing);
            if (camp == null || camp.Hostile || Ruined(camp)) return;
            // Every swing is a blow; a client keeps seeing the camp as friendly until the server's
            // answer arrives, so one war is not declared again for a few seconds (a clock that
            // started over with a new world doesn't count).
            if (Provoked.TryGetValue(camp.Id, out float at) && Time.time >= at && Time.time - at < 5f) return;
            Provoked[camp.Id] = Time.time;
            Declare(camp, why);
        }

        /// <summary>
        /// The camp a piece or chest belongs to: the camp it is tagged for, or the friendly camp on
        /// whose ground its people built it. Null for anything else.
        /// </summary>
        private static CampInfo CampOwning(Component thing)
        {
            string id = CampMaterializer.CampOf(thing);
            if (id != "") return CampInfo.ById(id);
            ZNetView zn = thing.GetComponent<ZNetView>();
            // A player's own piece in a camp is theirs to knock down.
            if (zn == null || !zn.IsValid() || !zn.GetZDO().GetBool("vdyn_built", false)) return null;
            return CampTown.Camp(CampTown.At(thing.transform.position));
        }

        /// <summary>
        /// Goes to war with a friendly camp: its people turn into fighters against the local player.
        /// The server turns the camp hostile, records the war and lowers the player's standing.
        /// </summary>
        public static void Declare(CampInfo camp, string why)
        {
            // A hostile camp is already at war; the server would ignore it anyway.
            if (camp == null || camp.Hostile) return;
            // The whole town fights back, and there is always someone to fight.
            int fighters = Mathf.Max(1, camp.People);
            VillageNet.CampWar(camp.Id, fighters);
            Player p = Player.m_localPlayer;
            if (p != null) p.Message(MessageHud.MessageType.Center, camp.Name + " takes up arms against you! (" + fighters + " fighters)");
            DynastyPlugin.Log.LogInfo($"War on camp {camp.Name}: {why} ({fighters} fighters).");
        }

        /// <summary>The world-data key holding how many ruin days a fallen camp has left.</summary>
        public static string RuinKey(string campId) => RuinPrefix + campId;

        /// <summary>
        /// The camp was wiped out and its ruin days are still running. RuinDay removes the key when
        /// the days run out, so a key that is still there means days are left.
        /// </summary>
        public static bool Ruined(CampInfo camp)
        {
            return camp != null && camp.People <= 0 && !string.IsNullOrEmpty(ModData.Get(RuinKey(camp.Id)));
        }

        /// <summary>
        /// One simulated day of a ruined camp, on the server: counts a day off and returns true, so
        /// nothing else happens to it that day. On the last day new settlers move in, and the camp is
        /// peaceful again with a few people. False for a camp that is not ruined.
        /// </summary>
        public static bool RuinDay(CampInfo camp)
        {
            if (!Ruined(camp)) return false;
            // An unreadable count reads as 0, which settles the camp now rather than never.
            int left = ModData.GetInt(RuinKey(camp.Id)) - 1;
            if (left > 0)
            {
                ModData.ServerApply(RuinKey(camp.Id), left.ToString(CultureInfo.InvariantCulture));
                return true;
            }
            camp.Hostile = false;
            camp.People = Settlers;
            // Three days' food at one per person per day, as new camps get.
            camp.Food = Mathf.Max(camp.Food, Settlers * 3f);
            camp.Growth = 0f;
            ModData.ServerApply(RuinKey(camp.Id), null);
            ModData.ServerApply(WarPrefix + camp.Id, null);
            Provoked.Remove(camp.Id);
            DynastyPlugin.Log.LogInfo($"Camp {camp.Name}: new settlers moved into the ruins ({Settlers} people).");
            return true;
        }

        /// <summary>One of a hostile camp's fighters was killed: the camp has one person fewer, and falls at none.</summary>
        public static void OnFighterKilled(CampInfo camp)
        {
            // A camp already in ruins has nobody left to lose.
            if (camp == null || Ruined(camp)) return;
            VillageNet.CampLosePerson(camp.Id);
            // camp is the snapshot from before this loss.
            int left = Mathf.Max(0, camp.People - 1);
            Player p = Player.m_localPlayer;
            if (p == null) return;
            if (left > 0) p.Message(MessageHud.MessageType.TopLeft, camp.Name + ": " + left + " fighters left.");
            else p.Message(MessageHud.MessageType.Center, camp.Name + " has fallen. It's yours to loot.");
        }
    }
}
