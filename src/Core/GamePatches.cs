using System;
using System.Reflection;
using HarmonyLib;
using ValheimDynasty.Needs;

namespace ValheimDynasty.Core
{
    /// <summary>
    /// Harmony plumbing shared by the game-event hooks: how to find a patch target and report it being missing.
    /// </summary>
    internal static class GamePatches
    {
        public static void Apply(Harmony harmony)
        {
            // Setting the game flag as early as Game.Awake so its in-game modded notice catches both client and server.
            Postfix(harmony, typeof(Game), "Awake", nameof(Game_Awake_Postfix));

            // Save the world data whenever the game saves the world.
            Postfix(harmony, typeof(ZNet), "Save", nameof(ZNet_Save_Postfix));

            // Last chance on a normal quit, while the game still knows where it is.
            Prefix(harmony, typeof(ZNet), "OnDestroy", nameof(ZNet_OnDestroy_Prefix));

            // Eating is passed on to the Needs module.
            Postfix(harmony, typeof(Player), "ConsumeItem", nameof(Player_ConsumeItem_Postfix));
        }

        private static void Game_Awake_Postfix() => GameApi.FlagGameAsModded();

        private static void ZNet_Save_Postfix() => ModData.SaveIfServer("world save");

        /// <summary>
        /// __result false means nothing was eaten, so Needs isn't told. The item is found by type
        /// rather than position among the call's arguments.
        /// </summary>
        private static void Player_ConsumeItem_Postfix(Player __instance, object[] __args, bool __result)
        {
            if (!__result || __args == null)
            {
                return;
            }
            foreach (object arg in __args)
            {
                if (arg is ItemDrop.ItemData item)
                {
                    // Only the first ItemData argument is passed on.
                    Safe.Run("Needs.OnConsumed", () => NeedsModule.OnConsumed(__instance, item));
                    return;
                }
            }
        }

        /// <summary>
        /// Runs as a prefix, before ZNet.OnDestroy's own body tears anything down.
        /// </summary>
        private static void ZNet_OnDestroy_Prefix() => WorldLifecycle.OnLeavingWorld();

        private static void Prefix(Harmony harmony, Type type, string method, string patch)
            => Patch(harmony, type, method, patch, prefix: true);

        private static void Postfix(Harmony harmony, Type type, string method, string patch)
            => Patch(harmony, type, method, patch, prefix: false);

        /// <summary>
        /// A missing method or a failing patch skips only that hook. The other hooks in Apply still
        /// go in.
        /// </summary>
        private static void Patch(Harmony harmony, Type type, string methodName, string patchName, bool prefix)
        {
            try
            {
                MethodInfo method = AccessTools.Method(type, methodName);
                if (method == null)
                {
                    DynastyPlugin.Log.LogWarning("Patch skipped: " + type.Name + "." + methodName + " not found in this Valheim version.");
                    return;
                }
                // patchName must name a static method of GamePatches; callers pass it with nameof
                // so renames stay in step.
                HarmonyMethod hook = new HarmonyMethod(AccessTools.Method(typeof(GamePatches), patchName));
                if (prefix)
                {
                    harmony.Patch(method, prefix: hook);
                }
                else
                {
                    harmony.Patch(method, postfix: hook);
                }
            }
            catch (Exception e)
            {
                Safe.Report("Patch " + type.Name + "." + methodName, e);
            }
        }
    }
}
