using System;
using HarmonyLib;
using UnityEngine;

namespace ValheimDynasty.Core
{
    // Drives ModData across the session: loads when a world is entered, autosaves on an
    // interval, and resets session state when leaving. Clients never load or save.
    internal static class WorldLifecycle
    {
        private static bool _inWorld;
        /// <summary>
        /// MaxValue means no autosave is due until world data has been loaded.
        /// </summary>
        private static DateTime _nextAutosaveUtc = DateTime.MaxValue;

        public static void Tick()
        {
            if (!GameApi.InWorld)
            {
                if (_inWorld) OnLeavingWorld();
                return;
            }
            // Set before the server check so that clients also run OnLeavingWorld and reset their
            // session state.
            _inWorld = true;

            if (!GameApi.IsServer) return;

            if (!ModData.IsLoaded)
            {
                // WorldName is not set in the first frames after the scene loads; wait
                // instead of working on an empty name.
                var name = GameApi.WorldName;
                if (string.IsNullOrEmpty(name)) return;
                ModData.LoadForWorld(name);
                ScheduleAutosave();
            }

            if (DateTime.UtcNow >= _nextAutosaveUtc)
            {
                // Clean data is not written, but the next autosave is scheduled either way.
                if (ModData.IsDirty) ModData.SaveIfServer("autosave");
                ScheduleAutosave();
            }
        }

        public static void OnLeavingWorld()
        {
            // Makes a second call after leaving a no-op.
            if (!_inWorld && !ModData.IsLoaded) return;
            ModData.SaveIfServer("leaving world");
            ModData.Unload();
            Net.NetSync.ResetSession();
            Camps.CampSim.ResetSession();
            Camps.CampMaterializer.ResetSession();
            Quests.QuestSim.ResetSession();
            Quests.QuestWorld.ResetSession();
            Villages.TownManager.ResetSession();
            _inWorld = false;
            _nextAutosaveUtc = DateTime.MaxValue;
        }

        private static void ScheduleAutosave()
        {
            // The config is read on every reschedule, so a changed interval applies from the next
            // autosave.
            _nextAutosaveUtc = DateTime.UtcNow.AddMinutes(ModConfig.AutosaveMinutes.Value);
        }
    }
}
