/*
 * Sets up the mod when it loads and drives it every frame. On load, Awake binds each config
 * section, applies the Harmony patches, registers networking, commands, items and prefabs, and
 * builds a module host with three modules. Update ticks world, network, module, quest, camp and
 * screen logic in a fixed order, mostly through Safe.Run with a label per step. OnGUI draws the
 * mod's own panels unless HideOwnUi is set. On quit or destroy, in-memory data is saved if this
 * instance is the server; OnDestroy also shuts the modules down and removes the patches.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;
using ValheimDynasty.Camps;
using ValheimDynasty.DebugTools;
using ValheimDynasty.Core;
using ValheimDynasty.Needs;
using ValheimDynasty.Net;
using ValheimDynasty.Raids;
using ValheimDynasty.Recruitment;
using ValheimDynasty.Quests;
using ValheimDynasty.Seasons;
using ValheimDynasty.Villagers;
using ValheimDynasty.Villages;

namespace ValheimDynasty
{
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod,
        VersionStrictness.Minor)]
    public class DynastyPlugin : BaseUnityPlugin
    {
        public const string ModGuid = "com.fenvorio.livingworld";
        public const string ModName = "Living World";
        public const string ModVersion = "0.19.0";

        /// <summary>
        /// Assigned in Awake, so it is null until the plugin has loaded.
        /// </summary>
        internal static DynastyPlugin Instance { get; private set; }
        internal static ManualLogSource Log { get; private set; }

        // Hides Living World's own IMGUI (panels, bars, frames) while set.
        // Valheim keeps running; only what the mod itself draws disappears.
        internal static bool HideOwnUi;

        // Verbose logging is controlled by one config flag.
        internal static bool VerboseOn =>
            ModConfig.VerboseLog != null && ModConfig.VerboseLog.Value;

        private Harmony _harmony;
        private ModuleHost _modules;

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            // All config sections are bound before any patch or module is set up; VerboseOn treats
            // an unbound flag as off.
            ModConfig.Bind(Config);
            NeedsConfig.Bind(Config);
            SeasonsConfig.Bind(Config);
            VillagersConfig.Bind(Config);
            VillagesConfig.Bind(Config);
            RecruitConfig.Bind(Config);
            CampConfig.Bind(Config);
            QuestConfig.Bind(Config);

            // Patches are grouped under ModGuid, which lets UnpatchSelf in OnDestroy remove just
            // this mod's patches.
            _harmony = new Harmony(ModGuid);
            GamePatches.Apply(_harmony);
            SeasonPatches.Apply(_harmony);
            DevCommandFile.Apply(_harmony);
            VillageScreen.Apply(_harmony);
            CampDeathPatch.Apply(_harmony);
            CampWar.Apply(_harmony);

            // Networking + debug commands need to be registered before
            // the server starts accepting connections.
            NetSync.Init();
            DebugCommands.Register();
            NeedsItems.Register();
            VillagerPrefab.Register();
            BanditPrefab.Register();
            VillageTotemPiece.Register();

            _modules = new ModuleHost();
            _modules.Register(new GameCalendar());
            _modules.Register(new NeedsModule());
            _modules.Register(new SeasonsModule());
            // Runs only after all three modules are registered.
            _modules.InitAll();

            Log.LogInfo($"{ModName} {ModVersion} loaded. This is an unofficial "
                      + "mod, not supported by Iron Gate.");
        }

        private void Update()
        {
            // Read once per frame and passed only to the modules; the other ticks take no time
            // argument.
            float dt = Time.deltaTime;

            Perf.Frame();
            Safe.Run("WorldLifecycle", WorldLifecycle.Tick);
            Safe.Run("WorldScan", WorldScan.Tick);
            Safe.Run("NetSync", NetSync.Tick);
            // Null-conditional in case Awake failed before the host was built.
            _modules?.TickAll(dt);

            Safe.Run("DebugOverlay.Input", DebugOverlay.HandleInput);
            Safe.Run("DevCommandFile", DevCommandFile.Tick);
            Safe.Run("VillageScreen", VillageScreen.Tick);
            Safe.Run("TalkScreen", TalkScreen.Tick);
            Safe.Run("Wanderers", WandererSpawner.Tick);
            Safe.Run("WandererPins", WandererPins.Tick);
            Safe.Run("CampSim", CampSim.Tick);
            Safe.Run("CampMaterializer", CampMaterializer.Tick);
            Safe.Run("QuestSim", QuestSim.Tick);
            Safe.Run("QuestWorld", QuestWorld.Tick);
            Safe.Run("QuestLog", QuestLog.Tick);
            Safe.Run("TownCatchUp", TownCatchUp.Tick);
            Safe.Run("Guide", GuideScreen.Tick);
            Safe.Run("VillageProgress", VillageProgress.Tick);
        }

        private void OnGUI()
        {
            if (HideOwnUi) return;
            // Wrapped in a delegate because this draw call needs the module host passed in.
            Safe.Run("DebugOverlay.Draw", delegate { DebugOverlay.Draw(_modules); });
            Safe.Run("NeedsHud.Draw", NeedsHud.Draw);
            Safe.Run("TownPlanView.Draw", TownPlanView.Draw);
            Safe.Run("VillageScreen.Draw", VillageScreen.Draw);
            Safe.Run("TalkScreen.Draw", TalkScreen.Draw);
            Safe.Run("QuestLog.Draw", QuestLog.Draw);
            Safe.Run("Guide.Draw", GuideScreen.Draw);
        }

        private void OnApplicationQuit()
        {
            // A crash or task kill skips OnDestroy; this is the last clean
            // chance to get the in-memory state onto disk.
            ModData.SaveIfServer("application quit");
        }

        private void OnDestroy()
        {
            // Saving comes before shutdown and unpatching, while modules and patches are still in
            // place.
            ModData.SaveIfServer("plugin destroyed");
            _modules?.ShutdownAll();
            _harmony?.UnpatchSelf();
        }
    }
}
