/*
 * Adds developer console commands to the game through Jotunn's CommandManager. Each command is a
 * private nested ConsoleCommand subclass whose Run method does four things: it parses string
 * arguments, checks that a world and local player exist, calls into the mod's villager, village,
 * camp, quest, seasons, needs and networking code, and reports the result with GameApi.Print or
 * the BepInEx log. Register must run once before any of the commands can be typed. The command
 * objects keep no state of their own; they act only through shared static systems such as ModData,
 * NetSync, Perf and DynastyPlugin.HideOwnUi. Host-only commands refuse to run on a client, while
 * data and day-skip commands forward a request to the server instead.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using Jotunn.Entities;
using Jotunn.Managers;
using ValheimDynasty.Core;
using ValheimDynasty.Net;
using ValheimDynasty.Needs;
using ValheimDynasty.Camps;
using ValheimDynasty.Quests;
using ValheimDynasty.Raids;
using ValheimDynasty.Recruitment;
using ValheimDynasty.Seasons;
using ValheimDynasty.Villagers;
using ValheimDynasty.Villages;

namespace ValheimDynasty.DebugTools
{
    /// <summary>Debug console commands.</summary>
    internal static class DebugCommands
    {
        /// <summary>
        /// Creates one instance of each command class and hands it to Jotunn's command manager. A
        /// nested command class that is not listed here exists in code but can never be typed in
        /// the console.
        /// </summary>
        public static void Register()
        {
            CommandManager.Instance.AddConsoleCommand(new StatusCommand());
            CommandManager.Instance.AddConsoleCommand(new RecipeCommand());
            CommandManager.Instance.AddConsoleCommand(new PlaceAsPlayerCommand());
            CommandManager.Instance.AddConsoleCommand(new ShotCommand());
            CommandManager.Instance.AddConsoleCommand(new PingCommand());
            CommandManager.Instance.AddConsoleCommand(new DataListCommand());
            CommandManager.Instance.AddConsoleCommand(new DataGetCommand());
            CommandManager.Instance.AddConsoleCommand(new DataSetCommand());
            CommandManager.Instance.AddConsoleCommand(new DataRemoveCommand());
            CommandManager.Instance.AddConsoleCommand(new SaveCommand());
            CommandManager.Instance.AddConsoleCommand(new SkipDaysCommand());
            CommandManager.Instance.AddConsoleCommand(new NeedsCommand());
            CommandManager.Instance.AddConsoleCommand(new WeatherCommand());
            CommandManager.Instance.AddConsoleCommand(new VillagerSpawnCommand());
            CommandManager.Instance.AddConsoleCommand(new VillagersCommand());
            CommandManager.Instance.AddConsoleCommand(new VillagerHomeCommand());
            CommandManager.Instance.AddConsoleCommand(new VillagerDebugCommand());
            CommandManager.Instance.AddConsoleCommand(new VillagerBringCommand());
            CommandManager.Instance.AddConsoleCommand(new SpawnAtCommand());
            CommandManager.Instance.AddConsoleCommand(new NeedsSetCommand());
            CommandManager.Instance.AddConsoleCommand(new RaidCommand());
            CommandManager.Instance.AddConsoleCommand(new BanditsCommand());
            CommandManager.Instance.AddConsoleCommand(new VillagerJobCommand());
            CommandManager.Instance.AddConsoleCommand(new VillageCommand());
            CommandManager.Instance.AddConsoleCommand(new VillageFoundCommand());
            CommandManager.Instance.AddConsoleCommand(new VillageTidyCommand());
            CommandManager.Instance.AddConsoleCommand(new VillageMapCommand());
            CommandManager.Instance.AddConsoleCommand(new WandererSpawnCommand());
            CommandManager.Instance.AddConsoleCommand(new TalkCommand());
            CommandManager.Instance.AddConsoleCommand(new CampsCommand());
            CommandManager.Instance.AddConsoleCommand(new CampGotoCommand());
            CommandManager.Instance.AddConsoleCommand(new CampDaysCommand());
            CommandManager.Instance.AddConsoleCommand(new CampRaidCommand());
            CommandManager.Instance.AddConsoleCommand(new CampRepCommand());
            CommandManager.Instance.AddConsoleCommand(new CampWarCommand());
            CommandManager.Instance.AddConsoleCommand(new KillBanditsCommand());
            CommandManager.Instance.AddConsoleCommand(new QuestsCommand());
            CommandManager.Instance.AddConsoleCommand(new PerfCommand());
            CommandManager.Instance.AddConsoleCommand(new GiveCommand());
            CommandManager.Instance.AddConsoleCommand(new SitesCommand());
            CommandManager.Instance.AddConsoleCommand(new PrefabInfoCommand());
            CommandManager.Instance.AddConsoleCommand(new QuestFinishCommand());
            CommandManager.Instance.AddConsoleCommand(new TaxCommand());
            CommandManager.Instance.AddConsoleCommand(new VillageMoveCommand());
            CommandManager.Instance.AddConsoleCommand(new CampRegenCommand());
            CommandManager.Instance.AddConsoleCommand(new VillagerWearCommand());
            CommandManager.Instance.AddConsoleCommand(new VillageGiveCommand());
            CommandManager.Instance.AddConsoleCommand(new VillagerArmCommand());
            }
        /// <summary>
        /// Shared guard for commands that need a loaded world. It prints the reason itself and
        /// returns false, so a caller can bail out with a bare return. Callers that join this check
        /// with others in one condition may print their own usage text right after this message.
        /// </summary>
        private static bool RequireWorld()
        {
            if (GameApi.InWorld) return true;
            GameApi.Print("Living World: join a world first.");
            return false;
        }

        /// <summary>
        /// A default DateTime means nothing has set LastSaveUtc yet. Otherwise the UTC stamp is
        /// shown in local hours, minutes and seconds, followed by the reason string that was passed
        /// to the save.
        /// </summary>
        private static string LastSave()
        {
            return ModData.LastSaveUtc == default(DateTime)
                ? "not yet this session"
                : string.Format("{0:HH:mm:ss} ({1})", ModData.LastSaveUtc.ToLocalTime(), ModData.LastSaveReason);
        }

        /// <summary>
        /// Screen capture has to wait for rendered frames, so the work runs as a coroutine on the
        /// plugin instance rather than inside Run.
        /// </summary>
        private sealed class ShotCommand : ConsoleCommand
        {
            public override string Name { get { return "vd_shot"; } }
            public override string Help { get { return "Living World: vd_shot <name> [clean]. Saves a screenshot to BepInEx/config/LivingWorld/shots; 'clean' hides the HUD and windows."; } }
            public override void Run(string[] args)
            {
                // With no name, the local clock gives the default, so a run at 14:05:09 writes
                // shot_140509.png. The 'clean' flag is read only from the second argument, so
                // asking for a clean shot also needs an explicit name.
                string name = args.Length > 0 ? args[0] : "shot_" + DateTime.Now.ToString("HHmmss");
                bool clean = args.Length > 1 && args[1] == "clean";
                DynastyPlugin.Instance.StartCoroutine(Take(name, clean));
            }
            /// <summary>
            /// Hides the UI, waits for frames without it, captures, waits again, then puts the UI
            /// back. The order matters because anything still visible when the capture is taken
            /// ends up in the image.
            /// </summary>
            private static IEnumerator Take(string name, bool clean)
            {
                // CreateDirectory does nothing when the folder already exists, so it is called on
                // every run. An existing file with the same name is overwritten by the capture.
                string dir = Path.Combine(Folders.Root, "shots");
                Directory.CreateDirectory(dir);
                string path = Path.Combine(dir, name + ".png");
                GameObject root = null; bool hud = false;
                // Records whether the HUD root was active before the shot, so the restore at the
                // end brings back that state instead of forcing the HUD on.
                if (Hud.instance != null) { root = Hud.instance.m_rootObject; hud = root != null && root.activeSelf; }
                // The console window is hidden on every shot, clean or not, and this coroutine
                // never turns it back on.
                if (Console.instance != null && Console.IsVisible()) Console.instance.m_chatWindow.gameObject.SetActive(false);
                if (clean)
                {
                    if (root != null) root.SetActive(false);
                    DynastyPlugin.HideOwnUi = true;
                }
                // Two plain frames let the hidden HUD and mod windows drop out of the rendered
                // image. Waiting for the end of the frame then captures once rendering of that
                // frame is complete.
                yield return null; yield return null;
                yield return new WaitForEndOfFrame();
                // A super-size factor of 1 keeps the screen's own resolution.
                ScreenCapture.CaptureScreenshot(path, 1);
                // Two more frames pass before anything is shown again, which gives the capture
                // time to finish without the UI in it.
                yield return null; yield return null;
                // The mod-UI flag is cleared even when 'clean' was not given, and the HUD goes
                // back to whatever state was saved earlier.
                DynastyPlugin.HideOwnUi = false;
                if (root != null) root.SetActive(hud);
                DynastyPlugin.Log.LogInfo("Saved screenshot " + path);
            }
        }

        /// <summary>
        /// Puts a building piece in front of the player and marks it as built by that player, so
        /// villager behaviour toward player buildings can be tested without building by hand.
        /// </summary>
        private sealed class PlaceAsPlayerCommand : ConsoleCommand
        {
            public override string Name { get { return "vd_place"; } }
            public override string Help { get { return "Living World (cheat): vd_place <piece prefab> [forward m] [right m] [yaw]. Places a building piece as if you built it (for testing how villagers treat players' buildings)."; } }
            public override bool IsCheat { get { return true; } }
            public override void Run(string[] args)
            {
                Player p = Player.m_localPlayer;
                if (!RequireWorld() || p == null || args.Length < 1) { GameApi.Print("Usage: " + Help); return; }
                GameObject prefab = ZNetScene.instance.GetPrefab(args[0]);
                // Rejects prefabs that exist but have no Piece component, since the later
                // SetCreator call needs one.
                if (prefab == null || prefab.GetComponent<Piece>() == null) { GameApi.Print("Living World: no such piece."); return; }
                // The piece defaults to 3 m ahead, with no sideways offset and no extra yaw. A
                // non-numeric argument makes TryParse write 0, so 'vd_place wood_wall abc' puts
                // the wall at the player's feet.
                float fwd = 3f, right = 0f, yaw = 0f;
                if (args.Length > 1) float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out fwd);
                if (args.Length > 2) float.TryParse(args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out right);
                if (args.Length > 3) float.TryParse(args[3], NumberStyles.Float, CultureInfo.InvariantCulture, out yaw);
                // Flattening the look direction onto the ground plane keeps the offset horizontal
                // when the camera points up or down. Normalize brings it back to unit length, so
                // 'forward m' is measured in metres.
                Vector3 fwdV = p.transform.forward; fwdV.y = 0f; fwdV.Normalize();
                // Cross(up, forward) gives the horizontal right-hand direction in Unity's
                // coordinates. For example, forward (0,0,1) yields right (1,0,0).
                Vector3 rightV = Vector3.Cross(Vector3.up, fwdV);
                Vector3 pos = p.transform.position + fwdV * fwd + rightV * right;
                // Only x and z come from the offsets. The height is always snapped to the terrain
                // at that spot.
                pos.y = ZoneSystem.instance.GetGroundHeight(pos);
                // The piece faces the player's flattened look direction, and the given yaw is then
                // added as a turn in degrees about the vertical axis.
                var go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.LookRotation(fwdV) * Quaternion.Euler(0f, yaw, 0f));
                // The player's ID is stored as the creator, which makes the piece count as
                // player-built. The platform user ID is left at its default.
                go.GetComponent<Piece>().SetCreator(p.GetPlayerID(), default(Splatform.PlatformUserID));
                GameApi.Print(string.Format("Living World: placed {0} at {1:0.0} {2:0.0} as {3}'s.", args[0], pos.x, pos.z, p.GetPlayerName()));
            }
        }

        private sealed class StatusCommand : ConsoleCommand
        {
            public override string Name { get { return "vd_status"; } }
            public override string Help { get { return "Living World: version, network role, calendar, and world data status."; } }

            /// <summary>
            /// Builds one multi-line report. The snapshot line appears only for a client, because
            /// only a client receives a snapshot. The save line appears only on the server, because
            /// only the server saves.
            /// </summary>
            public override void Run(string[] args)
            {
                var sb = new StringBuilder();
                sb.AppendLine(DynastyPlugin.ModName + " " + DynastyPlugin.ModVersion + " (unofficial mod)");
                sb.AppendLine("Role: " + GameApi.Role);
                // The entry count and world name are shown only after ModData has loaded.
                sb.AppendLine("World data: " + (ModData.IsLoaded ? ModData.LoadedWorld + ", " + ModData.Count + " entries" : "not loaded"));
                if (GameApi.Role == NetRole.Client)
                    sb.AppendLine("Snapshot received: " + NetSync.HasSnapshot);
                if (GameApi.IsServer)
                    sb.AppendLine("Unsaved changes: " + ModData.IsDirty + ", last save: " + LastSave());
                sb.AppendLine("Calendar: " + GameCalendar.Describe());
                sb.Append("Days per season: " + ModConfig.DaysPerSeason.Value);
                GameApi.Print(sb.ToString());
            }
        }

        // --- Network ----------------------------------------------------------

        private sealed class PingCommand : ConsoleCommand
        {
            public override string Name { get { return "vd_ping"; } }
            public override string Help { get { return "Living World: measure a round trip to the server through the mod's network channel."; } }

            public override void Run(string[] args)
            {
                // Run prints nothing after sending, so any round-trip result must be reported from
                // inside NetSync.
                if (!RequireWorld()) return;
                // The host is the far end of the channel, so there is no round trip to measure
                // from it.
                if (GameApi.IsServer) { GameApi.Print("Living World: you are the server; nothing to ping."); return; }
                NetSync.Ping();
            }
        }

        // --- World data -------------------------------------------------------

        private sealed class DataListCommand : ConsoleCommand
        {
            public override string Name { get { return "vd_data_list"; } }
            public override string Help { get { return "Living World: list world data keys."; } }

            public override void Run(string[] args)
            {
                if (!RequireWorld()) return;
                List<string> keys = ModData.Keys();
                // An empty key list gets its own message rather than a bare prefix.
                GameApi.Print(keys.Count == 0 ? "Living World: no world data." : "Living World keys: " + string.Join(", ", keys.ToArray()));
            }
        }

        private sealed class DataGetCommand : ConsoleCommand
        {
            public override string Name { get { return "vd_data_get"; } }
            public override string Help { get { return "Living World: vd_data_get <key>"; } }

            public override void Run(string[] args)
            {
                if (!RequireWorld()) return;
                if (args.Length < 1) { GameApi.Print(Help); return; }
                string value;
                // Prints 'key = value' when the key is present and 'key is not set.' when it is
                // not.
                GameApi.Print(ModData.TryGet(args[0], out value) ? args[0] + " = " + value : args[0] + " is not set.");
            }
        }

        private sealed class DataSetCommand : ConsoleCommand
        {
            public override string Name { get { return "vd_data_set"; } }
            public override string Help { get { return "Living World (admin): vd_data_set <key> <value...>. Tests save and sync."; } }
            public override bool IsCheat { get { return true; } }

            public override void Run(string[] args)
            {
                if (!RequireWorld()) return;
                if (args.Length < 2) { GameApi.Print(Help); return; }
                // Everything after the key is joined with single spaces. For example, args
                // {"greeting","hello","world"} store "hello world" under greeting.
                string value = string.Join(" ", args, 1, args.Length - 1);
                try
                {
                    // ModData.Set signals a rejected key or value with ArgumentException, and the
                    // catch below shows its message. On a client the console line only says the
                    // request went to the server; the stored value changes once the server applies
                    // it.
                    ModData.Set(args[0], value);
                    GameApi.Print(GameApi.IsServer ? "Living World: set " + args[0] + "." : "Living World: asked server to set " + args[0] + ".");
                }
                catch (ArgumentException e)
                {
                    GameApi.Print("Living World: " + e.Message);
                }
            }
        }

        private sealed class DataRemoveCommand : ConsoleCommand
        {
            public override string Name { get { return "vd_data_remove"; } }
            public override string Help { get { return "Living World (admin): vd_data_remove <key>"; } }
            public override bool IsCheat { get { return true; } }

            public override void Run(string[] args)
            {
                if (!RequireWorld()) return;
                if (args.Length < 1) { GameApi.Print(Help); return; }
                // A successful removal prints nothing. Only an ArgumentException from ModData
                // produces output.
                try { ModData.Remove(args[0]); }
                catch (ArgumentException e) { GameApi.Print("Living World: " + e.Message); }
            }
        }

        private sealed class SaveCommand : ConsoleCommand
        {
            public override string Name { get { return "vd_save"; } }
            public override string Help { get { return "Living World (host): save Living World data now."; } }
            public override bool IsCheat { get { return true; } }

            public override void Run(string[] args)
            {
                if (!RequireWorld()) return;
                // Clients never save world data, so the command stops here with an explanation
                // instead of doing nothing silently.
                if (!GameApi.IsServer) { GameApi.Print("Living World: only the host or server saves world data. It also saves with every world save."); return; }
                // The reason "console" is what LastSave then shows in the confirmation line.
                ModData.SaveIfServer("console");
                GameApi.Print("Living World: saved (" + LastSave() + ").");
            }
        }

        // --- Calendar -------------------------------------------------------

        private sealed class SkipDaysCommand : ConsoleCommand
        {
            public override string Name { get { return "vd_skipdays"; } }
            public override string Help { get { return "Living World (admin): vd_skipdays <1-400>. Jumps world time forward to test the calendar."; } }
            public override bool IsCheat { get { return true; } }

            public override void Run(string[] args)
            {
                if (!RequireWorld()) return;
                int days;
                // A missing or non-numeric argument, zero or a negative number all print help.
                // Only the lower bound is checked here; any count of 1 or more is passed on.
                if (args.Length < 1 || !int.TryParse(args[0], out days) || days < 1) { GameApi.Print(Help); return; }
                // The host applies the skip directly under its own session ID, while a client
                // sends a request to the server.
                if (GameApi.IsServer) NetSync.ServerSkipDays(GameApi.LocalSessionId, days);
                else NetSync.RequestSkipDays(days);
            }
        }

        private sealed class VillagerSpawnCommand : ConsoleCommand
        {
            public override string Name { get { return "vd_villager_spawn"; } }
            public override string Help { get { return "Living World (cheat): vd_villager_spawn [count]. Spawns villagers next to you; this spot becomes their home."; } }
            public override bool IsCheat { get { return true; } }
            public override void Run(string[] args)
            {
                // Needs a local player, because spawn positions and the home point both come from
                // that player's transform.
                if (!RequireWorld() || Player.m_localPlayer == null) return;
                int count = 1;
                // A non-numeric count makes TryParse write 0, which the clamp raises back to 1.
                if (args.Length > 0) int.TryParse(args[0], out count);
                // At most 10 villagers are created per call.
                count = Mathf.Clamp(count, 1, 10);
                Transform t = Player.m_localPlayer.transform;
                int spawned = 0;
                for (int i = 0; i < count; i++)
                {
                    // Villagers are spread in a row 3 m in front of the player, 1.5 m apart and
                    // centred on the player's line, and 0.5 m up to avoid spawning inside the
                    // ground. For a count of 3, the offsets are (i - 1) × 1.5 = -1.5, 0 and +1.5
                    // m.
                    Vector3 pos = t.position + t.forward * 3f + t.right * ((i - (count - 1) / 2f) * 1.5f) + Vector3.up * 0.5f;
                    // Spawn returns null when the villager prefab isn't ready, so only real spawns
                    // are counted. Every villager gets the player's position as home.
                    if (VillagerPrefab.Spawn(pos, t.position) != null) spawned++;
                }
                // A total of zero is treated as the prefab not being ready, which is the only way
                // this loop ends up with none spawned.
                GameApi.Print(spawned > 0 ? string.Format("Living World: spawned {0} villager(s). Home is where you stand.", spawned) : "Living World: villager prefab isn't ready.");
            }
        }

        private sealed class RaidCommand : ConsoleCommand
        {
            public override string Name { get { return "vd_raid"; } }
            public override string Help { get { return "Living World (cheat): vd_raid [count] [distance]. Bandits attack from a random direction."; } }
            public override bool IsCheat { get { return true; } }
            public override void Run(string[] args)
            {
                if (!RequireWorld() || Player.m_localPlayer == null) return;
                // By default, four bandits appear 35 m away. A non-numeric distance makes TryParse
                // write 0, which spawns them on top of the player.
                int count = 4;
                float distance = 35f;
                if (args.Length > 0) int.TryParse(args[0], out count);
                if (args.Length > 1) float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out distance);
                // A non-numeric count becomes 0 through TryParse and is then clamped up to 1. The
                // upper limit is 20.
                count = Mathf.Clamp(count, 1, 20);
                Vector3 home = Player.m_localPlayer.transform.position;
                // A random compass bearing in degrees, turned about the vertical axis, picks the
                // direction the raid comes from.
                float bearing = UnityEngine.Random.Range(0f, 360f);
                Vector3 dir = Quaternion.Euler(0f, bearing, 0f) * Vector3.forward;
                Vector3 side = Vector3.Cross(Vector3.up, dir);
                int spawned = 0;
                for (int i = 0; i < count; i++)
                {
                    // Bandits stand in a line across the approach direction, 2 m apart and centred
                    // on it. For 4 bandits, the offsets are -3, -1, +1 and +3 m.
                    Vector3 pos = home + dir * distance + side * ((i - (count - 1) / 2f) * 2f);
                    // Without a zone system, the height stays at the player's level plus the
                    // horizontal offset. Otherwise each bandit is lifted 0.5 m above the terrain.
                    if (ZoneSystem.instance != null) pos.y = ZoneSystem.instance.GetGroundHeight(pos) + 0.5f;
                    if (BanditPrefab.Spawn(pos) != null) spawned++;
                }
                DynastyPlugin.Log.LogInfo(string.Format("Raid: {0} bandits spawned {1:0} m away at bearing {2:0}.", spawned, distance, bearing));
                GameApi.Print(spawned > 0 ? string.Format("Living World: {0} bandits are coming from {1:0} m away.", spawned, distance) : "Living World: bandit prefab isn't ready.");
            }
        }

        private sealed class VillagerJobCommand : ConsoleCommand
        {
            public override string Name { get { return "vd_villager_job"; } }
            public override string Help { get { return "Living World (cheat): vd_villager_job <Gatherer|Woodcutter|Miner|Hunter|Guard|Farmer> [name or 'all'] [radius]. Sets villagers' jobs (or Shift+E on a villager)."; } }
            public override bool IsCheat { get { return true; } }
            public override void Run(string[] args)
            {
                if (!RequireWorld() || Player.m_localPlayer == null || args.Length == 0) { GameApi.Print(Help); return; }
                VillagerJob job;
                // Enum.Parse matches the job name without regard to case, so 'guard' works. Any
                // parse failure prints the list of jobs and stops.
                try { job = (VillagerJob)Enum.Parse(typeof(VillagerJob), args[0], true); }
                catch { GameApi.Print("Living World: unknown job. Gatherer, Woodcutter, Miner, Hunter, Guard or Farmer."); return; }
                // With no second argument, every villager within the radius is changed. Otherwise
                // only villagers whose name matches, ignoring case, are changed.
                string target = args.Length > 1 ? args[1] : "all";
                float radius = 40f;
                // The radius defaults to 40 m. A non-numeric radius becomes 0 and matches only
                // villagers standing exactly on the player.
                if (args.Length > 2) float.TryParse(args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out radius);
                int changed = 0;
                foreach (var v in VillagerCharacter.All)
                {
                    // Null entries in the villager list are skipped before their transform is
                    // read.
                    if (v == null || Vector3.Distance(v.transform.position, Player.m_localPlayer.transform.position) > radius) continue;
                    if (target != "all" && !string.Equals(v.VillagerName, target, StringComparison.OrdinalIgnoreCase)) continue;
                    v.SetJob(job);
                    changed++;
                }
                // The job name gets a plain 's' appended, so Guard prints as 'Guards'.
                GameApi.Print(string.Format("Living World: {0} villager(s) are now {1}s.", changed, job));
                DynastyPlugin.Log.LogInfo(string.Format("Set {0} villager(s) to {1}.", changed, job));
            }
        }

        private sealed class VillageGiveCommand : ConsoleCommand
        {
            public override string Name { get { return "vd_village_give"; } }
            public override string Help { get { return "Living World (cheat): vd_village_give <item prefab> [count]. Puts items in the nearest village chest (e.g. CarrotSeeds 20)."; } }
            public override bool IsCheat { get { return true; } }
            public override void Run(string[] args)
            {
                if (!RequireWorld() || Player.m_localPlayer == null || args.Length == 0) { GameApi.Print(Help); return; }
                int count = 1;
                // The count is not clamped. A non-numeric value becomes 0 through TryParse and is
                // passed on as 0.
                if (args.Length > 1) int.TryParse(args[1], out count);
                // Item lookups go through ObjectDB, and a missing ObjectDB is treated the same as
                // an unknown item.
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(args[0]) : null;
                if (prefab == null) { GameApi.Print("Living World: no item called " + args[0]); return; }
                Vector3 me = Player.m_localPlayer.transform.position;
                // The 60 m figure matches the failure message printed further down when no chest
                // has room.
                Container chest = Village.ChestWithRoom(me, 60f, me);
                if (chest == null)
                {
                    // No chest with room: hand the items to the nearest villager within 40 m.
                    VillagerCharacter withRoom = null;
                    // The search starts at 40 m, so only villagers closer than that qualify, and
                    // the nearest one with room for the items receives them.
                    float best = 40f;
                    foreach (var v in VillagerCharacter.All)
                    {
                        // A candidate must be closer than the best distance so far and able to
                        // take the whole stack. For example, villagers at 30 m and 12 m that both
                        // have room end with the 12 m one chosen.
                        if (v != null && Vector3.Distance(v.transform.position, me) < best && v.GetInventory().CanAddItem(prefab, count)) { best = Vector3.Distance(v.transform.position, me); withRoom = v; }
                    }
                    if (withRoom == null) { GameApi.Print("Living World: no village chest with room within 60 m."); return; }
                    // Takes network ownership of the villager before writing to its inventory, so
                    // this peer is the one allowed to change it.
                    withRoom.GetComponent<ZNetView>().ClaimOwnership();
                    withRoom.GetInventory().AddItem(prefab, count);
                    GameApi.Print(string.Format("Living World: chests are full; gave {0} {1} to {2}.", count, args[0], withRoom.VillagerName));
                    return;
                }
                // The same ownership claim is made for the chest before its inventory is changed.
                chest.GetComponent<ZNetView>().ClaimOwnership();
                // AddItem reports whether the items fit. A false result is shown as a full chest.
                GameApi.Print(chest.GetInventory().AddItem(prefab, count) ? string.Format("Living World: put {0} {1} in the chest.", count, args[0]) : "Living World: the chest is full.");
            }
        }

        private sealed class CampsCommand : ConsoleCommand
        {
            public override string Name { get { return "vd_camps"; } }
            public override string Help { get { return "Living World: list the world's camps, nearest first."; } }
            public override void Run(string[] args)
            {
                if (!RequireWorld() || Player.m_localPlayer == null) return;
                Vector3 me = Player.m_localPlayer.transform.position;
                var camps = new List<CampInfo>(CampInfo.All());
                // Comparing squared distances gives the same nearest-first order as real distances
                // without a square root per comparison.
                camps.Sort((a, b) => (a.Center - me).sqrMagnitude.CompareTo((b.Center - me).sqrMagnitude));
                // The numbering starts at 1 and uses the same sort as vd_camp_goto, so a number
                // shown here can be passed to that command.
                int n = 1;
                foreach (var c in camps)
                    GameApi.Print(string.Format("  {0}. {1}: {2} people, food {3:0}, wood {4:0}, growth {5:0.#}, {6:0} m away",
                        n++, c.Title, c.People, c.Food, c.Wood, c.Growth, Vector3.Distance(c.Center, me)));
                GameApi.Print(string.Format("Living World: {0} camp(s).", camps.Count));
            }
        }

        private sealed class CampGotoCommand : ConsoleCommand
        {
            public override string Name { get { return "vd_camp_goto"; } }
            public override string Help { get { return "Living World (cheat): vd_camp_goto [n]. Teleport to the nth nearest camp (from vd_camps)."; } }
            public override bool IsCheat { get { return true; } }
            public override void Run(string[] args)
            {
                if (!RequireWorld() || Player.m_localPlayer == null) return;
                int n = 1;
                // A non-numeric argument becomes 0 through TryParse and falls into the 'no such
                // camp' branch below.
                if (args.Length > 0) int.TryParse(args[0], out n);
                Vector3 me = Player.m_localPlayer.transform.position;
                var camps = new List<CampInfo>(CampInfo.All());
                // The sort must match vd_camps exactly so that camp number n means the same camp
                // in both commands.
                camps.Sort((a, b) => (a.Center - me).sqrMagnitude.CompareTo((b.Center - me).sqrMagnitude));
                if (n < 1 || n > camps.Count) { GameApi.Print("Living World: no such camp."); return; }
                var c = camps[n - 1];
                // Lands 18 m toward world -z from the camp centre and 2 m up. Quaternion.identity
                // faces +z, so the player arrives looking at the camp.
                Player.m_localPlayer.TeleportTo(c.Center + new Vector3(0f, 2f, -18f), Quaternion.identity, true);
                GameApi.Print("Living World: going to " + c.Title + ".");
            }
        }

        private sealed class RecipeCommand : ConsoleCommand
        {
            public override string Name { get { return "vd_recipe"; } }
            public override string Help { get { return "Living World: vd_recipe <item prefab> [...]. Log the recipe (materials, station) and whether the village here knows it."; } }
            public override void Run(string[] args)
            {
                Player p = Player.m_localPlayer;
                // Works outside a village too. In that case the materials set is empty, and no
                // 'village knows' check is done.
                var here = p != null ? VillageInfo.At(p.transform.position) : null;
                // The set holds shared item name tokens, not prefab names, which is why the lookup
                // below uses m_shared.m_name.
                var materials = here != null ? VillageNeeds.Materials(here) : new HashSet<string>();
                foreach (string name in args)
                {
                    int n = 0;
                    foreach (var r in ObjectDB.instance.m_recipes)
                    {
                        // Recipes are matched on the crafted item's GameObject name, which is what
                        // the user types. An item can have several recipes, and each one is
                        // printed and counted in n.
                        if (r == null || r.m_item == null || r.m_item.gameObject.name != name) continue;
                        n++;
                        var mats = new StringBuilder();
                        if (r.m_resources != null)
                            foreach (var q in r.m_resources)
                                if (q != null && q.m_resItem != null)
                                    mats.Append(string.Format("{0}:{1}(+{2}/lvl){3} ", q.m_resItem.gameObject.name, q.m_amount, q.m_amountPerLevel, materials.Contains(q.m_resItem.m_itemData.m_shared.m_name) ? "" : "[none in town]"));
                        // The village's knowledge is checked by the item's shared name token, not
                        // by its prefab name.
                        string itemName = r.m_item.m_itemData.m_shared.m_name;
                        GameApi.Print(string.Format("RECIPE {0} ({1}): enabled {2}, onlyOne {3}, station {4}, armor {5:0.#}; {6}; village knows: {7}",
                            name, itemName, r.m_enabled, r.m_requireOnlyOneIngredient,
                            r.m_craftingStation != null ? r.m_craftingStation.m_name + " lvl " + r.m_minStationLevel : "none",
                            r.m_item.m_itemData.GetArmor(),
                            mats, here != null ? VillageProgress.Knows(here, itemName).ToString() : "no village here"));
                    }
                    // Printed when no recipe in ObjectDB produced the requested prefab name.
                    if (n == 0) GameApi.Print("RECIPE " + name + ": no recipe");
                }
            }
        }

        private sealed class PrefabInfoCommand : ConsoleCommand
        {
            public override string Name { get { return "vd_prefab_info"; } }
            public override string Help { get { return "Living World: vd_prefab_info <prefab> [...]. Log a building piece's size, pivot, snap points and cost."; } }
            public override void Run(string[] args)
            {
                foreach (string name in args)
                {
                    GameObject p = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
                    if (p == null) { GameApi.Print("PREFAB " + name + ": not found"); continue; }
                    // Builds a box around all solid colliders in the prefab's own local space. If
                    // the prefab has no usable collider, the bounds stay at their default, so min
                    // and max both print as zero.
                    var bounds = new Bounds();
                    bool any = false;
                    foreach (Collider c in p.GetComponentsInChildren<Collider>(true))
                    {
                        // Trigger colliders are skipped because they take no part in placement or
                        // collision.
                        if (c == null || c.isTrigger) continue;
                        Bounds b;
                        if (c is BoxCollider)
                        {
                            var bc = (BoxCollider)c;
                            // Box colliders give their bounds directly from centre and size in
                            // their own space.
                            b = new Bounds(bc.center, bc.size);
                        }
                        else if (c is CapsuleCollider)
                        {
                            var cc = (CapsuleCollider)c;
                            // Capsules are sized as if upright along Y, with a width of twice the
                            // radius on X and Z.
                            b = new Bounds(cc.center, new Vector3(cc.radius * 2f, cc.height, cc.radius * 2f));
                        }
                        else if (c is MeshCollider && ((MeshCollider)c).sharedMesh != null)
                            b = ((MeshCollider)c).sharedMesh.bounds;
                        else continue;
                        // Corner points in the prefab's own space.
                        for (int corner = 0; corner < 8; corner++)
                        {
                            // The three low bits of the corner index pick the sign on x, y and z.
                            // For example, corner 5 (binary 101) is the (+x, -y, +z) corner of the
                            // box.
                            Vector3 local = b.center + Vector3.Scale(b.extents, new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1));
                            // Goes from collider space to world space and then into prefab space,
                            // so the offsets and scale of child transforms are applied.
                            Vector3 v = p.transform.InverseTransformPoint(c.transform.TransformPoint(local));
                            // The first corner seeds the box with zero size. Starting from an
                            // empty default Bounds would wrongly pull the origin into the result.
                            if (!any) { bounds = new Bounds(v, Vector3.zero); any = true; }
                            else bounds.Encapsulate(v);
                        }
                    }
                    var piece = p.GetComponent<Piece>();
                    var snaps = new List<string>();
                    // Snap points are found by their 'snappoint' tag among all children, inactive
                    // ones included, and reported in prefab-local coordinates.
                    foreach (Transform t in p.GetComponentsInChildren<Transform>(true))
                        if (t.CompareTag("snappoint"))
                        {
                            Vector3 v = p.transform.InverseTransformPoint(t.position);
                            snaps.Add(string.Format("({0:0.##},{1:0.##},{2:0.##})", v.x, v.y, v.z));
                        }
                    // The cost is listed as 'prefab:amount' for each resource, or '-' when the
                    // prefab has no Piece component.
                    string cost = piece != null ? string.Join(" ", System.Linq.Enumerable.Select(piece.m_resources, r => r.m_resItem.name + ":" + r.m_amount)) : "-";
                    GameApi.Print(string.Format("PREFAB {0}: '{1}' min ({2:0.##},{3:0.##},{4:0.##}) max ({5:0.##},{6:0.##},{7:0.##}) cost {8} snaps {9}",
                        name, piece != null ? piece.m_name : "", bounds.min.x, bounds.min.y, bounds.min.z, bounds.max.x, bounds.max.y, bounds.max.z, cost, string.Join(" ", snaps.ToArray())));
                }
            }
        }

        private sealed class SitesCommand : ConsoleCommand
        {
            public override string Name { get { return "vd_sites"; } }
            public override string Help { get { return "Living World: vd_sites. The village's planned buildings: is the ground ready, how much is built."; } }
            public override void Run(string[] args)
            {
                Player p = Player.m_localPlayer;
                if (!RequireWorld() || p == null) return;
                // A village takes precedence. The camp town lookup is used only when no village
                // covers the spot.
                var v = VillageInfo.At(p.transform.position) ?? CampTown.At(p.transform.position);
                if (v == null) { GameApi.Print("Living World: not in a village or camp."); return; }
                float surface;
                // Villages use stage 3. Camps use their own stage, or 0 when their CampInfo can't
                // be found.
                int stage = 3;
                bool camp = CampTown.IsCamp(v);
                if (camp)
                {
                    surface = CampTown.Height(v);
                    var cinfo = CampTown.Camp(v);
                    stage = cinfo != null ? cinfo.Stage : 0;
                }
                else if (!VillageGround.Target(v, out surface)) { GameApi.Print("Living World: no town height yet."); return; }
                int done, todo;
                VillageGround.Progress(v, out done, out todo);
                GameApi.Print(string.Format("Living World: {0} height {1:0.00}; {2} squares level, {3} to do.", v.Name, surface, done, todo));
                // Camps have a fixed bed count. A village's bed count is derived from the
                // villagers living in it.
                int beds = camp ? CampTown.Beds(v) : Blueprints.BedsWanted(v, Wanderer.VillagersIn(v));
                GameApi.Print(string.Format("  beds needed: {0}", beds));
                // Any settled villager whose home lies inside this settlement stands in as the
                // subject for the needs query. Wanderers are left out. With no such villager, the
                // needs line is not printed.
                var anyone = VillagerCharacter.All.Find(c => c != null && v.Contains(c.Home) && !c.IsWanderer);
                if (anyone != null)
                {
                    Dictionary<string, string> why;
                    var needs = VillageNeeds.Wanted(v, anyone, out why);
                    var list = new StringBuilder();
                    // Each wanted item is printed with its quantity and the reason that came back
                    // in the 'why' map.
                    foreach (var kv in needs) list.Append(string.Format(" {0} x{1} (for {2})", kv.Key, kv.Value, why[kv.Key]));
                    GameApi.Print("  needs:" + (needs.Count == 0 ? " nothing" : list.ToString()));
                }
                // These crafting pieces are checked by their Piece display-name token against what
                // the settlement has learned. Prefabs missing from the scene are skipped.
                string[] piecesToCheck = { "piece_workbench_ext1", "piece_workbench_ext2", "piece_workbench_ext3", "piece_workbench_ext4", "piece_table", "piece_bench01", "piece_logbench01" };
                foreach (string piece in piecesToCheck)
                {
                    var pr = ZNetScene.instance.GetPrefab(piece);
                    var pp = pr != null ? pr.GetComponent<Piece>() : null;
                    if (pp != null) GameApi.Print(string.Format("  knows {0}: {1}", piece, VillageProgress.Knows(v, pp.m_name)));
                }
                if (camp)
                {
                    var c = CampTown.Camp(v);
                    GameApi.Print(string.Format("  camp stage {0} ({1}), people {2}, limit {3}, built through stage {4}",
                        stage, c != null ? c.StageName : null, c != null ? (int?)c.People : null,
                        CampInfo.Limit(stage), c != null ? CampTown.BuiltStage(c) : -9));
                }
                GameApi.Print("  houses:" + Blueprints.DebugHouses(v.Center, surface, beds));
                foreach (var s in Blueprints.Sites(v.Center, surface, beds, stage, true))
                {
                    var heights = new StringBuilder();
                    // Samples ground height on a 3 × 3 grid over the site: n % 3 picks the column
                    // and n / 3 the row, each mapped to -1, 0 or +1. The grid is inset 0.5 m from
                    // the half-extents, and depth is capped at 4 m. For Half = (5, 6), dx is -4.5,
                    // 0 or 4.5 and dz is -3.5, 0 or 3.5.
                    for (int n = 0; n < 9; n++)
                    {
                        float dx = (n % 3 - 1) * (s.Plan.Half.x - 0.5f);
                        float dz = (n / 3 - 1) * (Mathf.Min(s.Plan.Half.y, 4f) - 0.5f);
                        // The local offset is turned by the site's rotation before being added to
                        // its position, so the samples follow a rotated footprint.
                        Vector3 check = s.Pos + s.Rot * new Vector3(dx, 0f, dz);
                        // Each sample prints as a signed difference from the settlement surface
                        // height, such as +0.3 or -1.2.
                        heights.Append(string.Format(" {0:+0.0;-0.0}", ZoneSystem.instance.GetGroundHeight(check) - surface));
                    }
                    int builtParts = 0;
                    var missing = new Dictionary<string, int>();
                    foreach (var part in s.Plan.Parts)
                    {
                        // A part counts as built if its own prefab, or any of its alternates,
                        // stands at the part's world position.
                        if (VillageLayout.Built(part.Prefab, s.World(part), false)) { builtParts++; continue; }
                        bool alternatePresent = false;
                        foreach (string alt in part.Alt) if (VillageLayout.Built(alt, s.World(part), false)) alternatePresent = true;
                        if (alternatePresent) { builtParts++; continue; }
                        // TryGetValue leaves count at 0 for a prefab not yet seen, so each missing
                        // part adds one to its prefab's tally.
                        int count; missing.TryGetValue(part.Prefab, out count); missing[part.Prefab] = count + 1;
                    }
                    var what = new StringBuilder();
                    foreach (var kv in missing) what.Append(string.Format(" {0} x{1}", kv.Key, kv.Value));
                    int blocking = 0; var blockers = new List<string>();
                    foreach (var obj in TownClearing.OnSite(v, s, 1.5f))
                    {
                        blocking++;
                        // Every object in the way is counted, but only the first six prefab names
                        // are kept for the message.
                        if (blockers.Count < 6) blockers.Add(Utils.GetPrefabName(obj));
                    }
                    if (blockers.Count > 0) GameApi.Print("  (" + s.Plan.Name + " blocked by: " + string.Join(", ", blockers.ToArray()) + ")");
                    // One summary line per site. It covers plan name, optional length, stair
                    // count, position, readiness, floor height (base plus raise), whether building
                    // has started, obstacles, clearance, the height samples, built parts out of
                    // total, and a list of any missing prefabs.
                    GameApi.Print(string.Format("  {0}{1}, {2} stair flight(s) at {3:0} {4:0}: ready {5} floor {6:0.00} started {7}, in the way {8}, clear {9}, ground vs town:{10}; built {11}/{12}{13}",
                        s.Plan.Name, s.Plan.Length > 0 ? " " + s.Plan.Length + " m" : "", s.Plan.Stairs, s.Pos.x, s.Pos.z,
                        Blueprints.SiteReady(s), s.Base + s.Plan.Raise, s.Started,
                        blocking, TownClearing.SiteClear(v, s),
                        heights, builtParts, s.Plan.Parts.Count,
                        missing.Count > 0 ? "; missing" + what : ""));
                }
            }
        }

        private sealed class GiveCommand : ConsoleCommand
        {
            public override string Name { get { return "vd_give"; } }
            public override string Help { get { return "Living World (cheat): vd_give <item prefab> [count]. Put items straight into your inventory."; } }
            public override bool IsCheat { get { return true; } }
            public override void Run(string[] args)
            {
                Player p = Player.m_localPlayer;
                if (!RequireWorld() || p == null || args.Length < 1) { GameApi.Print("Living World: vd_give <item prefab> [count]"); return; }
                GameObject item = ObjectDB.instance.GetItemPrefab(args[0]);
                if (item == null) { GameApi.Print("Living World: no item called " + args[0] + "."); return; }
                int count = 1;
                // A non-numeric count becomes 0 through TryParse. The clamp below then adds at
                // least 1 and at most 999.
                if (args.Length > 1) int.TryParse(args[1], out count);
                // AddItem reports whether the items fit. False is shown as no room in the
                // inventory.
                GameApi.Print(p.GetInventory().AddItem(item, Mathf.Clamp(count, 1, 999))
                    ? string.Format("Living World: gave {0} {1}.", count, args[0]) : "Living World: no room in your inventory.");
            }
        }

        private sealed class PerfCommand : ConsoleCommand
        {
            public override string Name { get { return "vd_perf"; } }
            public override string Help { get { return "Living World: vd_perf [on|off|reset]. Time the mod's own work per system; plain vd_perf prints the report."; } }
            public override void Run(string[] args)
            {
                string what = args.Length > 0 ? args[0] : "";
                // Turning timing on also resets the counters, so a report covers only the period
                // since timing was switched on.
                if (what == "on") { Perf.On = true; Perf.Reset(); GameApi.Print("Living World: timing on."); return; }
                if (what == "off") { Perf.On = false; GameApi.Print("Living World: timing off."); return; }
                if (what == "reset") { Perf.Reset(); GameApi.Print("Living World: timing reset."); return; }
                // Prints the report line by line, dropping blank lines and trailing whitespace.
                foreach (string line in Perf.Report().Split('\n'))
                    if (line.Trim().Length > 0) GameApi.Print(line.TrimEnd());
            }
        }

        private sealed class QuestsCommand : ConsoleCommand
        {
            public override string Name { get { return "vd_quests"; } }
            public override string Help { get { return "Living World: vd_quests [post]. List every job in the world; 'post' makes camps and villages post jobs now (host)."; } }
            public override bool IsCheat { get { return true; } }
            public override void Run(string[] args)
            {
                if (!RequireWorld()) return;
                // 'post' hands off to QuestNet and returns without printing the list.
                if (args.Length > 0 && args[0] == "post") { QuestNet.PostNow(); return; }
                // The command also accepts 'claim <id>', which Help doesn't mention, and forwards
                // the ID to QuestNet.
                if (args.Length > 1 && args[0] == "claim") { QuestNet.Claim(args[1]); return; }
                var all = QuestInfo.All();
                GameApi.Print(string.Format("Living World: {0} job(s).", all.Count));
                // Each job line shows ID, state, whether it is shared, title, progress, reward,
                // the number of players on it and the number paid. A position is added only when
                // the target isn't the zero vector.
                foreach (var q in all)
                    GameApi.Print(string.Format("  {0} [{1}{2}] {3} · {4} · {5} · players {6}, paid {7}{8}",
                        q.Id, q.State, q.Shared ? ", shared" : "", q.Title, q.ProgressText, q.RewardText,
                        q.Players.Count, q.Claimed.Count,
                        q.Target != Vector3.zero ? string.Format(" · at {0:0} {1:0}", q.Target.x, q.Target.z) : ""));
            }
        }

        private sealed class QuestFinishCommand : ConsoleCommand
        {
            public override string Name { get { return "vd_quest_finish"; } }
            public override string Help { get { return "Living World (cheat, host): vd_quest_finish. Mark your active jobs done (to test rewards)."; } }
            public override bool IsCheat { get { return true; } }
            public override void Run(string[] args)
            {
                // Runs only on the host, because the results are written with ModData.ServerApply.
                if (!RequireWorld() || !GameApi.IsServer || Player.m_localPlayer == null) { GameApi.Print("Living World: host only."); return; }
                long me = Player.m_localPlayer.GetPlayerID();
                int n = 0;
                // Loops over a copy of the job list, so writes made inside the loop can't disturb
                // the enumeration.
                foreach (var q in new List<QuestInfo>(QuestInfo.All()))
                    if (q.State == QuestState.Active && q.Has(me)) { q.Progress = q.Count; q.State = QuestState.Done; ModData.ServerApply(q.Key, q.Serialize()); n++; }
                // Called once after every write has been made.
                QuestInfo.Invalidate();
                GameApi.Print(string.Format("Living World: {0} job(s) marked done.", n));
            }
        }

        private sealed class TaxCommand : ConsoleCommand
        {
            public override string Name { get { return "vd_tax"; } }
            public override string Help { get { return "Living World (cheat, host): vd_tax. Collect this season's taxes in the village you're in now."; } }
            public override bool IsCheat { get { return true; } }
            public override void Run(string[] args)
            {
                if (!RequireWorld() || !GameApi.IsServer || Player.m_localPlayer == null) { GameApi.Print("Living World: host only."); return; }
                var village = VillageInfo.At(Player.m_localPlayer.transform.position);
                if (village == null) { GameApi.Print("Living World: you're not in a village."); return; }
                // CollectTax returns the coins paid. The treasury is read afterwards, so it
                // already includes this payment.
                int paid = QuestSim.CollectTax(village);
                GameApi.Print(string.Format("Living World: {0} paid {1} coins in taxes. Treasury {2}.", village.Name, paid, QuestNet.TreasuryOf(village.Id)));
            }
        }

        private sealed class CampRaidCommand : ConsoleCommand
        {
            public override string Name { get { return "vd_camp_raid"; } }
            public override string Help { get { return "Living World (cheat, host): vd_camp_raid. Bandits head for the nearest peaceful camp (they appear when you're within 70 m)."; } }
            public override bool IsCheat { get { return true; } }
            public override void Run(string[] args)
            {
                if (!RequireWorld() || Player.m_localPlayer == null || !GameApi.IsServer) { GameApi.Print("Living World: host only."); return; }
                Vector3 me = Player.m_localPlayer.transform.position;
                CampInfo target = null, bandits = null;
                // One pass finds two camps: the nearest hostile one, which supplies the bandits,
                // and the nearest peaceful one, which is the target.
                foreach (var c in CampInfo.All())
                {
                    if (c.Hostile)
                    {
                        if (bandits == null || (c.Center - me).sqrMagnitude < (bandits.Center - me).sqrMagnitude) bandits = c;
                    }
                    else if (target == null || (c.Center - me).sqrMagnitude < (target.Center - me).sqrMagnitude) target = c;
                }
                if (target == null) { GameApi.Print("Living World: no peaceful camp."); return; }
                // The current day number is network time divided by day length, with the fraction
                // dropped. For example, 4500 s with 1800 s days gives day 2.
                long day = (long)(GameApi.NetTime / GameApi.DayLengthSeconds);
                // Stored under 'raid.c:' plus the target camp's ID, with the value
                // 'banditCampId|day'. With no hostile camp, the ID part is empty, so the value is,
                // for example, '|2'.
                ModData.ServerApply("raid.c:" + target.Id,
                    (bandits != null ? bandits.Id : "") + "|" + day);
                GameApi.Print("Living World: bandits are heading for " + target.Name + ".");
            }
        }

        private sealed class VillageMoveCommand : ConsoleCommand
        {
            public override string Name { get { return "vd_village_move"; } }
            public override string Help { get { return "Living World (admin, host): vd_village_move [x z]. Move the village you're in (buildings, totem, homes) to x z, or to the nearest good spot."; } }
            public override bool IsCheat { get { return true; } }
            public override void Run(string[] args)
            {
                var p = Player.m_localPlayer;
                if (!RequireWorld() || p == null || !GameApi.IsServer) { GameApi.Print("Living World: host only."); return; }
                var village = VillageInfo.At(p.transform.position);
                if (village == null) { GameApi.Print("Living World: stand in the village you want to move."); return; }
                Vector3 to;
                float x, z;
                var inv = CultureInfo.InvariantCulture;
                // Both coordinates must parse as invariant-culture numbers. The height is left at
                // 0 and decided by VillageMover.
                if (args.Length >= 2 && float.TryParse(args[0], NumberStyles.Float, inv, out x) && float.TryParse(args[1], NumberStyles.Float, inv, out z))
                    to = new Vector3(x, 0f, z);
                else if (!VillageMover.FindSpot(village, out to)) { GameApi.Print("Living World: no flat, clear spot within 110 m. Give x z."); return; }
                // Move returns a text result, and that text is printed as is.
                GameApi.Print("Living World: " + VillageMover.Move(village, to));
            }
        }

        private sealed class KillBanditsCommand : ConsoleCommand
        {
            public override string Name { get { return "vd_kill_bandits"; } }
            public override string Help { get { return "Living World (cheat): vd_kill_bandits [creature or name] [count]. Strike down bandits (or the named creature) within 60 m as if you did it."; } }
            public override bool IsCheat { get { return true; } }
            public override void Run(string[] args)
            {
                Player p = Player.m_localPlayer;
                if (!RequireWorld() || p == null) { return; }
                int killed = 0;
                // Works on a copy of the character list, so characters dying during the loop don't
                // change the list being walked.
                foreach (Character c in new List<Character>(Character.GetAllCharacters()))
                {
                    if (c == null || c.IsDead() || Vector3.Distance(c.transform.position, p.transform.position) > 60f) continue;
                    // With no argument, the target is the bandit prefab. An argument is matched
                    // against the prefab name exactly, or against a villager's name ignoring case.
                    string wanted = args.Length > 0 ? args[0] : BanditPrefab.Name;
                    if (Utils.GetPrefabName(c.gameObject) != wanted && !(c is VillagerCharacter && string.Equals(((VillagerCharacter)c).VillagerName, wanted, StringComparison.OrdinalIgnoreCase))) continue;
                    int count;
                    // The limit is checked before each kill, so 'vd_kill_bandits Bandit 2' stops
                    // after two. A missing or non-numeric count means no limit.
                    if (args.Length > 1 && int.TryParse(args[1], out count) && killed >= count) break;
                    HitData hit = new HitData();
                    hit.m_point = c.transform.position;
                    hit.m_dir = Vector3.down;
                    // The blunt damage is far above any normal health pool. Setting the player as
                    // attacker credits the kill to them.
                    hit.m_damage.m_blunt = 99999f;
                    hit.SetAttacker(p);
                    c.Damage(hit);
                    killed++;
                }
                // The message always says 'bandit(s)', even when a creature or villager name was
                // given.
                GameApi.Print(string.Format("Living World: struck {0} bandit(s).", killed));
            }
        }

        private sealed class CampWarCommand : ConsoleCommand
        {
            public override string Name { get { return "vd_camp_war"; } }
            public override string Help { get { return "Living World (cheat): vd_camp_war. Start a fight with the nearest friendly camp (same as the Attack button)."; } }
            public override bool IsCheat { get { return true; } }
            public override void Run(string[] args)
            {
                if (!RequireWorld() || Player.m_localPlayer == null) return;
                Vector3 me = Player.m_localPlayer.transform.position;
                CampInfo target = null;
                foreach (var c in CampInfo.All())
                    if (!c.Hostile && (target == null || (c.Center - me).sqrMagnitude < (target.Center - me).sqrMagnitude)) target = c;
                if (target == null) { GameApi.Print("Living World: no friendly camp."); return; }
                // 'console' is passed to CampWar as the reason for declaring war.
                CampWar.Declare(target, "console");
                GameApi.Print(string.Format("Living World: war with {0} ({1:0} m away).", target.Name, Vector3.Distance(target.Center, me)));
            }
        }

        private sealed class CampRepCommand : ConsoleCommand
        {
            public override string Name { get { return "vd_camp_rep"; } }
            public override string Help { get { return "Living World (cheat): vd_camp_rep <delta>. Change your standing with the nearest camp."; } }
            public override bool IsCheat { get { return true; } }
            public override void Run(string[] args)
            {
                if (!RequireWorld() || Player.m_localPlayer == null) return;
                float delta = 10f;
                // The default change is +10. A non-numeric value becomes 0 through TryParse, so
                // standing is left as it was.
                if (args.Length > 0) float.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out delta);
                Vector3 me = Player.m_localPlayer.transform.position;
                CampInfo target = null;
                foreach (var c in CampInfo.All())
                    if (target == null || (c.Center - me).sqrMagnitude < (target.Center - me).sqrMagnitude) target = c;
                if (target == null) return;
                VillageNet.CampRep(target.Id, delta);
                // A plus sign is added for zero or positive changes. Negative values carry their
                // own minus.
                GameApi.Print(string.Format("Living World: standing with {0} {1}{2:0}.", target.Name, delta >= 0 ? "+" : "", delta));
            }
        }

        private sealed class CampDaysCommand : ConsoleCommand
        {
            public override string Name { get { return "vd_camp_days"; } }
            public override string Help { get { return "Living World (admin): vd_camp_days <n>. Every camp lives n more days."; } }
            public override bool IsCheat { get { return true; } }
            public override void Run(string[] args)
            {
                int days = 1;
                // No world check is made here. A non-numeric count becomes 0 through TryParse and
                // is passed on as 0.
                if (args.Length > 0) int.TryParse(args[0], out days);
                VillageNet.CampSimDays(days);
            }
        }

        private sealed class CampRegenCommand : ConsoleCommand
        {
            public override string Name { get { return "vd_camps_regen"; } }
            public override string Help { get { return "Living World (admin): forget all camps and place new ones (testing)."; } }
            public override bool IsCheat { get { return true; } }
            public override void Run(string[] args) { VillageNet.CampRegen(); }
        }

        private sealed class TalkCommand : ConsoleCommand
        {
            public override string Name { get { return "vd_talk"; } }
            public override string Help { get { return "Living World: talk to the nearest wandering trader (or villager) within 25 m."; } }
            public override void Run(string[] args)
            {
                if (!RequireWorld() || Player.m_localPlayer == null) return;
                VillagerCharacter best = null;
                float dist = 25f;
                foreach (var c in VillagerCharacter.All)
                {
                    if (c == null) continue;
                    // Wanderers get 2 m taken off their distance, so they win close calls. A
                    // wanderer at 10 m scores 8 and beats a villager at 9 m. The starting limit of
                    // 25 m also caps the search.
                    float d = Vector3.Distance(c.transform.position, Player.m_localPlayer.transform.position) - (c.IsWanderer ? 2f : 0f);
                    if (d < dist) { dist = d; best = c; }
                }
                if (best == null) { GameApi.Print("Living World: nobody within 25 m."); return; }
                // Bring them close for the chat.
                best.transform.position = Player.m_localPlayer.transform.position + Player.m_localPlayer.transform.forward * 2f;
                TalkScreen.Open(best);
                // Hides the console window so it doesn't cover the talk screen.
                if (Console.instance != null) Console.instance.m_chatWindow.gameObject.SetActive(false);
            }
        }

        private sealed class WandererSpawnCommand : ConsoleCommand
        {
            public override string Name { get { return "vd_wanderer_spawn"; } }
            public override string Help { get { return "Living World (cheat): vd_wanderer_spawn [count] [distance]. A wandering trader appears nearby."; } }
            public override bool IsCheat { get { return true; } }
            public override void Run(string[] args)
            {
                if (!RequireWorld() || Player.m_localPlayer == null) return;
                int count = 1;
                float dist = 8f;
                if (args.Length > 0) int.TryParse(args[0], out count);
                if (args.Length > 1) float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out dist);
                int spawned = 0;
                // The clamp sits in the loop condition, so 1 to 10 traders appear. A non-numeric
                // count becomes 0 and is raised to 1.
                for (int i = 0; i < Mathf.Clamp(count, 1, 10); i++)
                {
                    // Traders stand in a row starting straight ahead at the given distance, each
                    // one 2 m further to the right. The default distance is 8 m.
                    Vector3 pos = Player.m_localPlayer.transform.position + Player.m_localPlayer.transform.forward * dist
                        + Player.m_localPlayer.transform.right * (i * 2f);
                    pos.y = ZoneSystem.instance.GetGroundHeight(pos) + 0.3f;
                    // The spawn point is also given as home, and only successful spawns are turned
                    // into wanderers and counted.
                    var v = VillagerPrefab.Spawn(pos, pos);
                    if (v != null) { Wanderer.MakeWanderer(v); spawned++; }
                }
                GameApi.Print(string.Format("Living World: {0} wandering trader(s) appeared.", spawned));
            }
        }

        private sealed class VillageMapCommand : ConsoleCommand
        {
            public override string Name { get { return "vd_village_map"; } }
            public override string Help { get { return "Living World: write every building, plant and villager in the village to the log (for drawing a camp map)."; } }
            public override void Run(string[] args)
            {
                if (!RequireWorld() || Player.m_localPlayer == null) return;
                Vector3 now = Player.m_localPlayer.transform.position;
                var v = VillageInfo.At(now);
                Vector3 c = v != null ? v.Center : now;
                // Outside a village, the map covers 40 m around the player, and the output is
                // centred on the player.
                float r = v != null ? v.Radius : 40f;
                var inv = CultureInfo.InvariantCulture;
                // Invariant culture keeps decimal points in the MAP lines regardless of the system
                // locale, so the log can be parsed line by line.
                DynastyPlugin.Log.LogInfo("MAP center " + c.x.ToString("0.00", inv) + " " + c.z.ToString("0.00", inv) + " " + r.ToString("0", inv) + " facing " + VillageLayout.Facing(c).eulerAngles.y.ToString("0", inv));
                int n = 0;
                foreach (Piece piece in UnityEngine.Object.FindObjectsOfType<Piece>())
                {
                    // Distances are compared as squares, so r × r is the radius test without a
                    // square root.
                    if (piece == null || (piece.transform.position - c).sqrMagnitude > r * r) continue;
                    Vector3 fp = VillageLayout.Footprint(piece.gameObject);
                    // Each piece line gives prefab, x, z, yaw and footprint x and z. The piece is
                    // labelled 'villager' whenever its creator ID is 0, and 'player' otherwise.
                    DynastyPlugin.Log.LogInfo("MAP piece " + Utils.GetPrefabName(piece.gameObject) + " " + piece.transform.position.x.ToString("0.00", inv) + " " + piece.transform.position.z.ToString("0.00", inv) + " " + piece.transform.eulerAngles.y.ToString("0", inv) + " " + fp.x.ToString("0.00", inv) + " " + fp.z.ToString("0.00", inv) + " " + (piece.GetCreator() == 0 ? "villager" : "player"));
                    n++;
                }
                foreach (var vill in VillagerCharacter.All)
                    if (vill != null && (vill.transform.position - c).sqrMagnitude < r * r)
                        DynastyPlugin.Log.LogInfo("MAP villager " + vill.VillagerName + " " + vill.transform.position.x.ToString("0.00", inv) + " " + vill.transform.position.z.ToString("0.00", inv));
                // Only pieces are counted in the message, although villager lines are written to
                // the log too.
                GameApi.Print(string.Format("Living World: wrote {0} pieces to the log.", n));
            }
        }
        private sealed class VillageTidyCommand : ConsoleCommand
        {
            public override string Name { get { return "vd_village_tidy"; } }
            public override string Help { get { return "Living World: move the buildings villagers made into the camp plan and take down extras (same as the village screen's Tidy button)."; } }
            public override void Run(string[] args)
            {
                if (!RequireWorld() || Player.m_localPlayer == null) return;
                Vector3 now = Player.m_localPlayer.transform.position;
                var v = VillageInfo.At(now);
                Vector3 c = v != null ? v.Center : now;
                // Outside a village, the tidy-up uses a 40 m radius around the player, the same
                // fallback as vd_village_map.
                float r = v != null ? v.Radius : 40f;
                GameApi.Print("Living World: " + VillageLayout.Tidy(c, r));
            }
        }
        private sealed class VillageFoundCommand : ConsoleCommand
        {
            public override string Name { get { return "vd_village_found"; } }
            public override string Help { get { return "Living World: vd_village_found [name]. Founds a village where you stand (same as building a Village Totem)."; } }
            public override void Run(string[] args)
            {
                if (!RequireWorld() || Player.m_localPlayer == null) return;
                // All arguments are joined with spaces to form the village name, and the radius
                // comes from the village config.
                VillageNet.Found(string.Join(" ", args), Player.m_localPlayer.transform.position, VillagesConfig.Radius.Value);
            }
        }

        private sealed class VillagerWearCommand : ConsoleCommand
        {
            public override string Name { get { return "vd_villager_wear"; } }
            public override string Help { get { return "Living World (cheat): vd_villager_wear <percent>. Sets the held tool of villagers near you to that much durability (testing repairs)."; } }
            public override bool IsCheat { get { return true; } }
            public override void Run(string[] args)
            {
                if (!RequireWorld() || Player.m_localPlayer == null) return;
                float pct = 10f;
                // The default is 10%. The value isn't clamped, so 150 sets durability above the
                // maximum.
                if (args.Length > 0) float.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out pct);
                int n = 0;
                foreach (var v in VillagerCharacter.All)
                {
                    if (v == null || Vector3.Distance(v.transform.position, Player.m_localPlayer.transform.position) > 40f) continue;
                    var w = v.GetCurrentWeapon();
                    // Skips villagers holding nothing, items that don't wear out, and items with
                    // no drop prefab.
                    if (w == null || !w.m_shared.m_useDurability || w.m_dropPrefab == null) continue;
                    // Durability is set to a share of the maximum. For example, a maximum of 200
                    // at 10% gives 20.
                    w.m_durability = w.GetMaxDurability() * pct / 100f;
                    n++;
                }
                GameApi.Print(string.Format("Living World: set {0} villager tool(s) to {1:0}% durability.", n, pct));
            }
        }

        private sealed class VillageCommand : ConsoleCommand
        {
            public override string Name { get { return "vd_village"; } }
            public override string Help { get { return "Living World: what's in the village chests near you, and what each villager is doing."; } }
            public override void Run(string[] args)
            {
                if (!RequireWorld() || Player.m_localPlayer == null) return;
                Vector3 now = Player.m_localPlayer.transform.position;
                // The chest and villager summary is taken within the configured villager home
                // radius of the player.
                GameApi.Print("Living World: " + Village.Summary(now, VillagersConfig.HomeRadius.Value));
                // The alarm, if any: who spotted which enemy and how long ago.
                GameApi.Print("  " + VillageAlarm.Describe());
                foreach (var v in VillagerCharacter.All)
                {
                    if (v == null) continue;
                    var ai = v.GetComponent<VillagerAI>();
                    GameApi.Print("  " + (ai != null ? ai.Describe() : v.VillagerName));
                    // The crafting explanation is added only for villagers whose AI has a worker
                    // part.
                    if (ai != null && ai.Worker != null)
                        GameApi.Print("     " + ai.Worker.ExplainCrafting());
                }
            }
        }

        private sealed class BanditsCommand : ConsoleCommand
        {
            public override string Name { get { return "vd_bandits"; } }
            public override string Help { get { return "Living World: list bandits nearby and their health."; } }
            public override void Run(string[] args)
            {
                int count = 0;
                foreach (Character c in Character.GetAllCharacters())
                {
                    // Bandits are found by the character's m_name 'Bandit', not by prefab name. No
                    // world check is made, and the distance shows 0 when there is no local player.
                    if (c == null || c.m_name != "Bandit") continue;
                    count++;
                    float d = Player.m_localPlayer != null ? Vector3.Distance(c.transform.position, Player.m_localPlayer.transform.position) : 0f;
                    var humanoid = c as Humanoid;
                    // The weapon is read only from Humanoid characters. Otherwise, or when the
                    // weapon has no drop prefab, it prints '?'.
                    ItemDrop.ItemData w = humanoid != null ? humanoid.GetCurrentWeapon() : null;
                    GameApi.Print(string.Format("  Bandit: health {0:0}/{1:0}, {2}, {3:0} m away",
                        c.GetHealth(), c.GetMaxHealth(), w != null && w.m_dropPrefab != null ? w.m_dropPrefab.name : "?", d));
                }
                GameApi.Print(string.Format("Living World: {0} bandit(s) alive nearby.", count));
            }
        }

        private sealed class VillagerArmCommand : ConsoleCommand
        {
            public override string Name { get { return "vd_villager_arm"; } }
            public override string Help { get { return "Living World (cheat): vd_villager_arm <item prefab> [radius]. Gives the item to every villager near you (e.g. AxeStone, Club, ArmorLeatherChest)."; } }
            public override bool IsCheat { get { return true; } }
            public override void Run(string[] args)
            {
                if (!RequireWorld() || Player.m_localPlayer == null) return;
                // With no argument, a stone axe is given. The default radius is 30 m, and a
                // non-numeric radius becomes 0.
                string prefab = args.Length > 0 ? args[0] : "AxeStone";
                float range = 30f;
                if (args.Length > 1) float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out range);
                int given = 0;
                foreach (var v in VillagerCharacter.All)
                {
                    // Only villagers strictly inside the range are tried. GiveItemPrefab's true
                    // result is what gets counted.
                    if (v != null && Vector3.Distance(v.transform.position, Player.m_localPlayer.transform.position) < range && v.GiveItemPrefab(prefab))
                        given++;
                }
                GameApi.Print(string.Format("Living World: gave {0} to {1} villager(s).", prefab, given));
                DynastyPlugin.Log.LogInfo(string.Format("Gave {0} to {1} villager(s).", prefab, given));
            }
        }

        private sealed class VillagersCommand : ConsoleCommand
        {
            public override string Name { get { return "vd_villagers"; } }
            public override string Help { get { return "Living World: list villagers near you and what they're doing."; } }
            public override void Run(string[] args)
            {
                var all = VillagerCharacter.All;
                // Covers every villager in the loaded list, not only those near the player. The
                // distance shows 0 when there is no local player.
                if (all.Count == 0) { GameApi.Print("Living World: no villagers nearby."); return; }
                foreach (var v in all)
                {
                    if (v == null) continue;
                    float d = Player.m_localPlayer != null ? Vector3.Distance(v.transform.position, Player.m_localPlayer.transform.position) : 0f;
                    // One line per villager: name, sex letter, activity, mood, health percent,
                    // armed state, combat skill, hunger, energy and distance.
                    GameApi.Print(string.Format("  {0} ({1}): {2}, {3}, health {4:0}%, {5}, skill {6:0}, hunger {7:0}%, energy {8:0}%, {9:0} m away",
                        v.VillagerName, v.IsFemale ? "F" : "M", v.DescribeActivity(), v.Mood(), v.HealthPercent, v.IsArmed ? "armed" : "unarmed", v.CombatSkill, v.Hunger, v.Energy, d));
                }
            }
        }

        private sealed class VillagerHomeCommand : ConsoleCommand
        {
            public override string Name { get { return "vd_villager_home"; } }
            public override string Help { get { return "Living World (cheat): make where you stand the home of every villager within 30 m."; } }
            public override bool IsCheat { get { return true; } }
            public override void Run(string[] args)
            {
                // No world check is made here. Only a local player is required.
                if (Player.m_localPlayer == null) return;
                Vector3 here = Player.m_localPlayer.transform.position;
                int moved = 0;
                foreach (var v in VillagerCharacter.All)
                {
                    if (v == null || Vector3.Distance(v.transform.position, here) > 30f) continue;
                    ZNetView z = v.GetComponent<ZNetView>();
                    // Villagers without a valid network view are skipped, because ownership can't
                    // be claimed for them.
                    if (z == null || !z.IsValid()) continue;
                    // Ownership is taken before the home changes, so this peer is the one allowed
                    // to write it.
                    z.ClaimOwnership();
                    v.SetHome(here);
                    moved++;
                }
                GameApi.Print(string.Format("Living World: moved the home of {0} villager(s) here.", moved));
            }
        }

        private sealed class VillagerDebugCommand : ConsoleCommand
        {
            public override string Name { get { return "vd_villager_debug"; } }
            public override string Help { get { return "Living World: technical details about the nearest villager (position, rendering)."; } }
            public override void Run(string[] args)
            {
                Player p = Player.m_localPlayer;
                if (p == null) return;
                VillagerCharacter nearest = null;
                // The search starts at float.MaxValue, so the nearest loaded villager is found at
                // any distance.
                float dist = float.MaxValue;
                foreach (var v in VillagerCharacter.All)
                {
                    if (v == null) continue;
                    float d = Vector3.Distance(v.transform.position, p.transform.position);
                    if (d < dist) { dist = d; nearest = v; }
                }
                if (nearest == null) { GameApi.Print("Living World: no villagers."); return; }
                Vector3 pos = nearest.transform.position;
                // Ground height reads 0 when the zone system isn't available.
                float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(pos) : 0f;
                var sb = new StringBuilder();
                sb.AppendLine(string.Format("{0}: {1:0.0} m away, y {2:0.00}, ground {3:0.00}, active {4}, layer {5}",
                    nearest.VillagerName, dist, pos.y, ground, nearest.gameObject.activeInHierarchy, nearest.gameObject.layer));
                VisEquipment vis = nearest.GetComponent<VisEquipment>();
                sb.AppendLine(string.Format("  model index {0}, isPlayer {1}, bodyModel {2}",
                    vis != null ? vis.GetModelIndex() : -1,
                    vis != null && vis.m_isPlayer,
                    vis != null && vis.m_bodyModel != null ? (vis.m_bodyModel.sharedMesh != null ? vis.m_bodyModel.sharedMesh.name : "no mesh") : "none"));
                // Lists every renderer, inactive ones included, so hidden or culled parts show up.
                foreach (Renderer r in nearest.GetComponentsInChildren<Renderer>(true))
                    sb.AppendLine(string.Format("  renderer {0}: enabled {1}, active {2}, visible {3}", r.name, r.enabled, r.gameObject.activeInHierarchy, r.isVisible));
                Transform visual = nearest.transform.Find("Visual");
                sb.AppendLine("  Visual child: " + (visual != null ? visual.gameObject.activeSelf + " scale " + visual.localScale : "missing"));
                // Describes what lies around the villager's home within the configured home
                // radius.
                sb.Append("  Near home: " + VillagerPlaces.Describe(nearest.Home, VillagersConfig.HomeRadius.Value));
                GameApi.Print(sb.ToString());
            }
        }

        private sealed class VillagerBringCommand : ConsoleCommand
        {
            public override string Name { get { return "vd_villager_bring"; } }
            public override string Help { get { return "Living World (cheat): bring every loaded villager to you."; } }
            public override bool IsCheat { get { return true; } }
            public override void Run(string[] args)
            {
                Player p = Player.m_localPlayer;
                if (p == null) return;
                int n = 0;
                foreach (var v in VillagerCharacter.All)
                {
                    if (v == null) continue;
                    ZNetView z = v.GetComponent<ZNetView>();
                    // SetPosition on someone else's ZDO just snaps back; take it first.
                    if (z != null && z.IsValid()) z.ClaimOwnership();
                    // Each villager lands 1 m further ahead than the one before, at 2.5, 3.5, 4.5
                    // m and so on, and 0.3 m up. Null entries don't advance the spacing.
                    Vector3 to = p.transform.position + p.transform.forward * (2.5f + n) + Vector3.up * 0.3f;
                    v.transform.position = to;
                    // The networked position is written as well as the transform, so the move is
                    // stored in the villager's network record.
                    if (z != null && z.IsValid()) z.GetZDO().SetPosition(to);
                    Rigidbody body = v.GetComponent<Rigidbody>();
                    // The rigidbody is moved too and its velocity cleared, so physics neither
                    // pulls it back nor carries over earlier motion.
                    if (body != null) { body.position = to; body.velocity = Vector3.zero; }
                    n++;
                }
                GameApi.Print(string.Format("Living World: brought {0} villager(s).", n));
            }
        }

        private sealed class SpawnAtCommand : ConsoleCommand
        {
            public override string Name { get { return "vd_spawn_at"; } }
            public override string Help { get { return "Living World (cheat, testing): vd_spawn_at <prefab> <meters forward> <meters right>."; } }
            public override bool IsCheat { get { return true; } }
            public override void Run(string[] args)
            {
                Player p = Player.m_localPlayer;
                // All three arguments are required. Non-numeric offsets become 0 through TryParse
                // below.
                if (p == null || args.Length < 3 || ZNetScene.instance == null) { GameApi.Print(Help); return; }
                GameObject prefab = ZNetScene.instance.GetPrefab(args[0]);
                if (prefab == null) { GameApi.Print("Living World: no prefab '" + args[0] + "'."); return; }
                float fwd = 0f, right = 0f;
                float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out fwd);
                float.TryParse(args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out right);
                Vector3 look = p.transform.forward; look.y = 0f; look.Normalize();
                // (z, 0, -x) is the same horizontal right vector as Cross(up, look). For example,
                // look (0,0,1) gives (1,0,0).
                Vector3 rightV = new Vector3(look.z, 0f, -look.x);
                Vector3 pos = p.transform.position + look * fwd + rightV * right;
                if (ZoneSystem.instance != null) pos.y = ZoneSystem.instance.GetGroundHeight(pos);
                // The object is turned to face back toward the player. Unlike vd_place, no creator
                // is set.
                UnityEngine.Object.Instantiate(prefab, pos, Quaternion.LookRotation(-look));
                GameApi.Print(string.Format("Living World: placed {0} {1:0.#} m ahead, {2:0.#} m right.", args[0], fwd, right));
            }
        }

        private sealed class WeatherCommand : ConsoleCommand
        {
            public override string Name { get { return "vd_weather"; } }
            public override string Help { get { return "Living World: show the current weather and what the seasons system is doing."; } }
            public override void Run(string[] args)
            {
                // DescribeEnv is given null when there is no environment manager.
                string current = SeasonPatches.DescribeEnv(EnvMan.instance != null ? EnvMan.instance.GetCurrentEnvironment() : null);
                // Shows the season from the calendar, whether the seasons module is active, and
                // the counters SeasonPatches keeps about its weather picker.
                GameApi.Print("Living World: weather " + current + ", season " + GameCalendar.Season + ", seasons active " + SeasonsModule.Active + ", "
                    + "picker calls " + SeasonPatches.Calls + ", last: " + SeasonPatches.LastResult);
            }
        }

        private sealed class NeedsCommand : ConsoleCommand
        {
            public override string Name { get { return "vd_needs"; } }
            public override string Help { get { return "Living World: show your hunger, thirst and energy."; } }

            public override void Run(string[] args)
            {
                GameApi.Print("Living World: " + NeedsModule.Describe());
            }
        }

        private sealed class NeedsSetCommand : ConsoleCommand
        {
            public override string Name { get { return "vd_needs_set"; } }
            public override string Help { get { return "Living World (cheat): vd_needs_set <hunger> <thirst> <energy>, each 0-100."; } }
            public override bool IsCheat { get { return true; } }

            public override void Run(string[] args)
            {
                float h, t, e;
                // All three values must parse as invariant-culture numbers, or only help is
                // printed. The 0-100 range in Help is not enforced here.
                if (args.Length < 3
                    || !float.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out h)
                    || !float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out t)
                    || !float.TryParse(args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out e))
                {
                    GameApi.Print(Help);
                    return;
                }
                // The values go to NeedsModule as given, and the new state is read back and
                // printed right after.
                NeedsModule.DebugSet(h, t, e);
                GameApi.Print("Living World: " + NeedsModule.Describe());
            }
        }
    }
}
