/*
 * Draws and drives a draggable in-game window for one village, which opens for the village the
 * local player stands in and closes when its key is pressed again or the village can no longer be
 * found by id. A non-null _villageId is the open state that Tick, Draw and the Harmony patches all
 * read. Tick handles the toggle key and, every 30 seconds, reports the local player's village
 * stats over VillageNet. Draw lays out a header with rename, stats and town toggles above four
 * tabs for villagers, storage, members and buildings. While this screen or the talk, quest log or
 * guide screens are open, the patches block player input, stop the game menu from updating and
 * keep the cursor free.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using ValheimDynasty.Core;
using ValheimDynasty.Quests;
using ValheimDynasty.Recruitment;
using ValheimDynasty.Villagers;

namespace ValheimDynasty.Villages
{
    internal static class VillageScreen
    {
        /// <summary>
        /// Starts at 860 by 520. Open recentres it, and GUI.Window writes back the dragged
        /// position.
        /// </summary>
        private static Rect _rect = new Rect(0f, 0f, 860f, 520f);
        /// <summary>
        /// Null means closed. IsOpen and every patch test this field.
        /// </summary>
        private static string _villageId;
        /// <summary>
        /// Index into the toolbar: 0 Villagers, 1 Storage, 2 Members, 3 Buildings.
        /// </summary>
        private static int _tab;
        /// <summary>
        /// One scroll position is shared by all four tabs.
        /// </summary>
        private static Vector2 _scroll;
        /// <summary>
        /// The last chest totals, which Stock rebuilds at most once a second.
        /// </summary>
        private static Dictionary<string, StockEntry> _stock = new Dictionary<string, StockEntry>();
        /// <summary>
        /// Null means the field should reload the village name. Open clears it so each opening
        /// shows the current name.
        /// </summary>
        private static string _renameText;
        /// <summary>
        /// Time of the first disband click. A second click within 4 seconds confirms it.
        /// </summary>
        private static float _disbandArmed;
        /// <summary>
        /// Next time Tick reports stats. It starts at zero, so the first report comes on the first
        /// tick.
        /// </summary>
        private static float _nextStats;
        /// <summary>
        /// Next time the ground-levelling text is recounted. The text is kept between counts.
        /// </summary>
        private static float _nextLevelCount;
        private static string _levelText;
        /// <summary>
        /// Built lazily by Styles and rebuilt when the window background texture is lost.
        /// </summary>
        private static GUIStyle _label;
        private static GUIStyle _small;
        private static GUIStyle _header;
        private static GUIStyle _row;
        private static GUIStyle _window;
        private static GUIStyle _rowBg;

        private static Texture2D Solid(Color c)
        {
            return UiTex.Solid(c);
        }

        public static bool IsOpen
        {
            get { return _villageId != null; }
        }

        public static bool BuildingsTabOpen
        {
            // Tab 3 is "Buildings" in the toolbar order.
            get { return IsOpen && _tab == 3; }
        }

        public static void Open(string villageId)
        {
            _villageId = villageId;
            _renameText = null;
            // Centres the window. On a 1920-wide screen, x = (1920 - 860) / 2 = 530.
            _rect.x = (Screen.width - _rect.width) / 2f;
            _rect.y = (Screen.height - _rect.height) / 2f;
        }

        public static void Close()
        {
            // AfterWindow runs only when a window was actually open, so closing an already closed
            // screen adds no input delay.
            if (_villageId != null) AfterWindow();
            _villageId = null;
        }

        // Released right after its own menu closes, or that click walks you
        // around for a moment.
        public static void AfterWindow()
        {
            PlayerController.SetTakeInputDelay(0.35f);
        }

        public static void Tick()
        {
            // Without a local player the screen is forced shut, and the stats step below, which
            // reads the player's position, is skipped.
            if (Player.m_localPlayer == null) { _villageId = null; return; }
            if (Input.GetKeyDown(VillagesConfig.ScreenKey.Value) && !Console.IsVisible())
            {
                // The key is ignored while the console is visible or chat has focus, so typing it
                // does not toggle the window.
                if (Chat.instance == null || !Chat.instance.HasFocus())
                {
                    if (IsOpen) Close();
                    else
                    {
                        var v = VillageInfo.At(Player.m_localPlayer.transform.position);
                        if (v != null) Open(v.Id);
                        else Player.m_localPlayer.Message(MessageHud.MessageType.Center, "You're not in a village. Build a Village Totem to found one.");
                    }
                }
            }
            // Closes when the open village id no longer resolves.
            if (IsOpen && VillageInfo.ById(_villageId) == null) Close();
            if (Time.time > _nextStats)
            {
                _nextStats = Time.time + 30f;
                // Reports for the village at the player's position, which need not be the one on
                // screen.
                var here = VillageInfo.At(Player.m_localPlayer.transform.position);
                // Only a member of that village sends its beds, food, villager count and mood.
                if (here != null && here.IsMember(VillageInfo.LocalPlayerId))
                    VillageNet.Stats(here.Id, Wanderer.FreeBeds(here),
                                     Wanderer.FoodIn(here), Wanderer.VillagersIn(here), Mood(here));
            }
        }

        // Mood as the village sees it: its residents' happiness, averaged.
        private static float Mood(VillageInfo v)
        {
            // Unlike the header average in Window, this counts only settled residents. Camp
            // members and wanderers are left out.
            float sum = 0f; int n = 0;
            foreach (VillagerCharacter m in VillagerCharacter.All)
            {
                if (m == null || m.IsDead() || !string.IsNullOrEmpty(m.CampId) || m.IsWanderer || !v.Contains(m.Home)) continue;
                sum += m.Happiness; n++;
            }
            // With no residents the mood reported is 60.
            if (n <= 0) return 60f;
            return sum / n;
        }

        public static void Apply(Harmony harmony)
        {
            // Each target is looked up by name and patched only if it is found. Safe.Run wraps the
            // whole block.
            Safe.Run("VillageScreen.Patch", () =>
            {
                MethodInfo playerTakeInput = AccessTools.Method(typeof(Player), "TakeInput");
                // The same postfix goes on both Player.TakeInput and PlayerController.TakeInput.
                if (playerTakeInput != null)
                    harmony.Patch(playerTakeInput, postfix: new HarmonyMethod(typeof(VillageScreen), nameof(TakeInput_Postfix)));
                MethodInfo controllerTakeInput = AccessTools.Method(typeof(PlayerController), "TakeInput");
                if (controllerTakeInput != null)
                    harmony.Patch(controllerTakeInput, postfix: new HarmonyMethod(typeof(VillageScreen), nameof(TakeInput_Postfix)));
                else DynastyPlugin.Log.LogWarning("PlayerController.TakeInput not found: clicks in menus may swing your weapon.");

                MethodInfo menu = AccessTools.Method(typeof(Menu), "Update");
                if (menu != null)
                    harmony.Patch(menu, prefix: new HarmonyMethod(typeof(VillageScreen), nameof(MenuUpdate_Prefix)));

                MethodInfo capture = AccessTools.Method(typeof(GameCamera), "UpdateMouseCapture");
                if (capture != null)
                    harmony.Patch(capture, prefix: new HarmonyMethod(typeof(VillageScreen), nameof(MouseCapture_Prefix)));
            });
        }

        /// <summary>
        /// Forcing the result to false keeps the player from acting while any of the four screens
        /// is open.
        /// </summary>
        private static void TakeInput_Postfix(ref bool __result)
        {
            if (IsOpen || TalkScreen.IsOpen || QuestLog.IsOpen || GuideScreen.IsOpen) __result = false;
        }

        /// <summary>
        /// Returning false skips Menu.Update, so Escape does not open the game menu. Instead each
        /// press closes only the topmost screen, in the order guide, quest log, talk, then this
        /// window.
        /// </summary>
        private static bool MenuUpdate_Prefix()
        {
            if (!IsOpen && !TalkScreen.IsOpen && !QuestLog.IsOpen && !GuideScreen.IsOpen) return true;
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                if (GuideScreen.IsOpen) GuideScreen.Close();
                else if (QuestLog.IsOpen) QuestLog.Close();
                else if (TalkScreen.IsOpen) TalkScreen.Close();
                else Close();
            }
            return false;
        }

        /// <summary>
        /// Skips the camera's mouse capture and frees the cursor while any of these screens is
        /// open.
        /// </summary>
        private static bool MouseCapture_Prefix()
        {
            if (!IsOpen && !TalkScreen.IsOpen && !QuestLog.IsOpen && !GuideScreen.IsOpen) return true;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            return false;
        }

        public static void Draw()
        {
            if (!IsOpen) return;
            var v = VillageInfo.ById(_villageId);
            if (v == null) return;
            Styles();
            // The cursor is also freed on each draw, not only in the capture prefix.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            // Window id 32026 stays fixed. The lambda draws the village looked up above, and the
            // returned rect keeps any drag.
            _rect = GUI.Window(32026, _rect, id => Window(v), "", _window);
        }

        private static void Styles()
        {
            // Rebuilds only on first use or when UiTex.Lost reports the window style's background
            // lost.
            if (_label != null && !UiTex.Lost(_window)) return;
            _label = new GUIStyle(GUI.skin.label) { fontSize = 15, normal = { textColor = new Color(0.95f, 0.90f, 0.80f) } };
            _small = new GUIStyle(_label) { fontSize = 13, normal = { textColor = new Color(0.78f, 0.74f, 0.66f) } };
            _header = new GUIStyle(_label) { fontSize = 22, fontStyle = FontStyle.Bold, normal = { textColor = new Color(1f, 0.85f, 0.55f) } };
            _row = new GUIStyle(_label) { fontSize = 14 };
            _window = new GUIStyle(GUI.skin.window) { padding = new RectOffset(14, 14, 12, 12) };
            _window.normal.background = Solid(new Color(0.11f, 0.09f, 0.07f, 0.98f));
            _window.onNormal.background = _window.normal.background;
            _rowBg = new GUIStyle(GUI.skin.box) { margin = new RectOffset(0, 0, 1, 1), padding = new RectOffset(4, 4, 2, 2) };
            _rowBg.normal.background = Solid(new Color(1f, 1f, 1f, 0.05f));
        }

        // ---- window -------------------------------------------------------

        private static List<VillagerCharacter> Villagers(VillageInfo v)
        {
            // Counts every living villager whose home is inside the village, wanderers and camp
            // members included. Names are sorted ordinally so rows keep a stable order.
            var list = new List<VillagerCharacter>();
            foreach (VillagerCharacter c in VillagerCharacter.All)
                if (c != null && !c.IsDead() && v.Contains(c.Home)) list.Add(c);
            list.Sort((a, b) => string.CompareOrdinal(a.VillagerName, b.VillagerName));
            return list;
        }

        private static void Window(VillageInfo v)
        {
            long me = VillageInfo.LocalPlayerId;
            List<VillagerCharacter> people = Villagers(v);

            GUILayout.BeginHorizontal();
            if (v.IsLeader(me))
            {
                // Seeds the field once with the current name. After that, edits persist across
                // frames.
                if (_renameText == null) _renameText = v.Name;
                _renameText = GUILayout.TextField(_renameText, 40, GUILayout.Width(300f), GUILayout.Height(30f));
                // The Rename button appears only while the text differs from the current name. The
                // rename is sent, not applied locally.
                if (_renameText != v.Name && GUILayout.Button("Rename", GUILayout.Width(80f), GUILayout.Height(30f)))
                    VillageNet.Rename(v.Id, _renameText);
            }
            else GUILayout.Label(v.Name, _header);
            GUILayout.FlexibleSpace();
            // Guide and Tidy up camp are greyed out without the Homes permission. GUI.enabled is
            // restored right after.
            GUI.enabled = v.Can(me, VillagePerm.Homes);
            if (GUILayout.Button("Guide", GUILayout.Width(70f), GUILayout.Height(30f))) GuideScreen.Open(2);
            if (GUILayout.Button("Tidy up camp", GUILayout.Width(120f), GUILayout.Height(30f)))
            {
                // The tidy result string is shown to the player as a centre message.
                string tidy = VillageLayout.Tidy(v.Center, v.Radius);
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, tidy);
            }
            GUI.enabled = true;
            if (GUILayout.Button("Close (" + VillagesConfig.ScreenKey.Value + ")", GUILayout.Width(110f), GUILayout.Height(30f))) Close();
            GUILayout.EndHorizontal();

            Dictionary<string, StockEntry> stock = Stock(v);
            int food = 0;
            // Adds up item counts of every edible entry, not meals per villager.
            foreach (KeyValuePair<string, StockEntry> s in stock) if (s.Value.Food) food += s.Value.Count;
            StockEntry wood;
            // Firewood is read from the stock keyed by the unlocalised name "$item_wood". It is
            // zero when no chest holds any.
            stock.TryGetValue("$item_wood", out wood);
            int firewood = wood != null ? wood.Count : 0;
            int beds = VillagerPlaces.BedsNear(v.Center, v.Radius).Count;
            bool campfire = VillagerPlaces.NearestBurningFire(v.Center, v.Radius) != null;
            float happy = 0f;
            foreach (VillagerCharacter c in people) happy += c.Happiness;
            // The average stays 0 when nobody lives here.
            if (people.Count > 0) happy /= people.Count;

            // Days of food is stored food divided by villagers. For example, 20 food and 3
            // villagers gives "6.7". It shows "-" with no villagers.
            string daysFood = people.Count > 0 ? ((float)food / people.Count).ToString("0.#") : "-";
            GUILayout.Label($"Leader {v.LeaderName} · {v.Members.Count} member(s) · {people.Count} villager(s) · {beds} bed(s) · happiness {happy:0}%", _small);
            GUILayout.Label($"Food in store: {food} ({daysFood} days) · Firewood: {firewood} · Fire: {(campfire ? "burning" : "<color=#ff8866>out</color>")}", _small);
            if (QuestConfig.Enable.Value) Treasury(v, me);

            // Ground levelling progress, recounted every few seconds.
            if (VillagersConfig.LevelGround.Value && Time.time > _nextLevelCount)
            {
                // Recounting can be costly, so it runs at most every 5 seconds.
                _nextLevelCount = Time.time + 5f;
                VillageGround.Progress(v, out int done, out int todo);
                _levelText = todo == 0
                    ? "Ground: the town is level"
                    : $"Ground: {done} of {done + todo} squares level (villagers level the rest with a hoe, centre first)";
            }
            bool buildsOn = v.BuildsOn;
            // The levelling line only shows while villagers are set to build.
            if (VillagersConfig.LevelGround.Value && _levelText != null && buildsOn) GUILayout.Label(_levelText, _small);
            if (v.IsLeader(me))
            {
                // Only the leader gets the toggle. A change is sent with SetBuild, and the label
                // follows v.BuildsOn once that updates.
                bool on = GUILayout.Toggle(buildsOn, buildsOn
                    ? " Villagers build the town (buildings, levelling, clearing)"
                    : " Villagers build the town: OFF (you build; they just do their jobs)");
                if (on != buildsOn) VillageNet.SetBuild(v.Id, on);
            }
            else if (!buildsOn)
                GUILayout.Label("Villagers don't build here: the leader builds this town", _small);

            // Your own work near the camp counts as the town's.
            if (Time.time > _nextYours) { _nextYours = Time.time + 3f; _yours = YoursLine(v); }
            // The line refreshes every 3 seconds and is hidden when YoursLine returns null.
            if (!string.IsNullOrEmpty(_yours)) GUILayout.Label(_yours, _small);

            // Smart towns: today's summary.
            if (VillagersConfig.SmartTowns.Value)
            {
                string sit = TownManager.SummaryOf(v);
                if (!string.IsNullOrEmpty(sit)) GUILayout.Label("Today: " + sit, _small);
            }
            // The follow-your-world line: how many the world has room for, what
            // beating another boss buys, what your members have learned.
            if (VillagesConfig.FollowProgression.Value)
            {
                // Shows the world-wide villager cap, the next boss if any, and the known recipe
                // count, which is null until a member has reported it.
                int needed = VillageProgress.MaxVillagers();
                string boss = VillageProgress.NextBoss();
                HashSet<string> known = VillageProgress.Known(v.Id);
                GUILayout.Label(
                    $"Room for {needed} villagers ({people.Count} now){(boss != null ? $" · beat {boss} for {VillagesConfig.VillagersPerBoss.Value} more" : "")} · villagers can make what your members have learned ({(known != null ? known.Count + " recipes and pieces" : "waiting for a member to report")})", _small);
            }

            GUILayout.Space(4f);
            // Tab labels follow the _tab indices used by the dispatch below and by
            // BuildingsTabOpen.
            _tab = GUILayout.Toolbar(_tab, new[] { "Villagers", "Storage", "Members", "Buildings" }, GUILayout.Height(28f));
            GUILayout.Space(4f);

            _scroll = GUILayout.BeginScrollView(_scroll);
            if (_tab == 0) VillagersTab(v, people, me);
            else if (_tab == 1) StorageTab(stock);
            else if (_tab == 2) MembersTab(v, me);
            else BuildingsTab(v, me);
            GUILayout.EndScrollView();
            // Only the top 40 pixels act as a drag handle, so clicks lower down reach the
            // controls.
            GUI.DragWindow(new Rect(0f, 0f, 10000f, 40f));
        }

        // Your own buildings near the camp–to the town's people they're theirs too.
        private static string YoursLine(VillageInfo v)
        {
            // Beds and the workbench come from Blueprints, and chests are counted here.
            int yourBeds = Blueprints.PlayerBeds(v);
            int yourChests = 0;
            foreach (Container c in Village.Chests(v.Center, v.Radius))
            {
                Piece p = c.GetComponent<Piece>();
                // A chest is counted when its Piece records a non-zero creator id.
                if (p != null && p.GetCreator() != 0L) yourChests++;
            }
            bool yourBench = Blueprints.PlayerWorkbench(v.Center, v.Radius);
            var parts = new List<string>();
            if (yourBeds > 0) parts.Add(yourBeds == 1 ? "1 bed" : yourBeds + " beds");
            if (yourBench) parts.Add("a workbench");
            if (yourChests > 0) parts.Add(yourChests == 1 ? "1 chest" : yourChests + " chests");
            // Returns null when nothing is found. Window then shows no line, and BuildingsTab
            // shows its fallback text.
            return parts.Count == 0 ? null
                : "Built by you: " + string.Join(" · ", parts.ToArray()) + " (the villagers use these, and build around your buildings)";
        }

        // The treasury: its coins, the tax rate and what each villager pays a season.
        private static void Treasury(VillageInfo v, long me)
        {
            int coins = QuestNet.TreasuryOf(v.Id);
            int rate = QuestNet.TaxRateOf(v.Id);
            // Rate 0 charges nothing, 1 charges TaxFair and any other rate charges TaxHeavy per
            // villager.
            int upfront = rate == 1 ? QuestConfig.TaxFair.Value
                        : rate == 0 ? 0 : QuestConfig.TaxHeavy.Value;
            GUILayout.BeginHorizontal();
            GUILayout.Label($"Treasury: <b>{coins}</b> coins · taxes paid each season ({upfront} per villager, less if they're unhappy) · rate:", _small, GUILayout.ExpandWidth(false));
            // Only the leader can change the rate. The new rate is sent through QuestNet.
            GUI.enabled = v.IsLeader(me);
            int newRate = GUILayout.Toolbar(rate, QuestNet.RateNames, GUILayout.Width(200f), GUILayout.Height(22f));
            if (newRate != rate) QuestNet.SetTaxRate(v.Id, newRate);
            // Taking coins needs the Storage permission and a non-empty treasury. The button asks
            // for the whole amount shown.
            GUI.enabled = v.Can(me, VillagePerm.Storage) && coins > 0;
            if (GUILayout.Button("Take coins", GUILayout.Width(100f), GUILayout.Height(22f)))
                QuestNet.TakeTreasury(v.Id, coins);
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            if (rate == 2) GUILayout.Label("<color=#ffbb66>Heavy taxes make villagers unhappy.</color>", _small);
            else if (rate == 0) GUILayout.Label("No taxes: villagers are a little happier.", _small);
        }

        private static void VillagersTab(VillageInfo v, List<VillagerCharacter> people, long me)
        {
            // An empty village shows one line and no header row.
            if (people.Count == 0) { GUILayout.Label("No villagers live here yet.", _label); return; }
            bool canJobs = v.Can(me, VillagePerm.Jobs);
            bool canHomes = v.Can(me, VillagePerm.Homes);
            List<Bed> beds = VillagerPlaces.BedsNear(v.Center, v.Radius);

            GUILayout.BeginHorizontal();
            // Header widths match the widths of the row cells below so columns line up.
            Col("Name", 120f); Col("Job", 170f); Col("Home", 140f); Col("Happy", 60f); Col("Food", 50f); Col("Rest", 50f); Col("Health", 60f); Col("Doing", 200f);
            GUILayout.EndHorizontal();

            foreach (VillagerCharacter c in people)
            {
                GUILayout.BeginHorizontal(_rowBg);
                GUILayout.Label(c.VillagerName, _row, GUILayout.Width(120f));

                GUILayout.BeginHorizontal(GUILayout.Width(170f));
                GUI.enabled = canJobs;
                // Step wraps around, so "<" on the first job goes to the last.
                if (GUILayout.Button("<", GUILayout.Width(24f))) c.SetJob(Step(c.Job, -1));
                GUILayout.Label(c.Job.ToString(), _row, GUILayout.Width(90f));
                if (GUILayout.Button(">", GUILayout.Width(24f))) c.SetJob(Step(c.Job, 1));
                GUI.enabled = true;
                GUILayout.EndHorizontal();

                GUILayout.BeginHorizontal(GUILayout.Width(140f));
                int bedIndex = BedIndex(c, beds);
                // Shows a 1-based bed number. For example, index 0 displays "Bed 1".
                GUILayout.Label(bedIndex >= 0 ? "Bed " + (bedIndex + 1) : "<color=#ff8866>none</color>", _row, GUILayout.Width(60f));
                // Bed changes need the Homes permission and at least one bed. This also keeps
                // AssignNextBed from dividing by zero.
                GUI.enabled = canHomes && beds.Count > 0;
                if (GUILayout.Button("Next bed", GUILayout.Width(74f))) AssignNextBed(c, beds, bedIndex);
                GUI.enabled = true;
                GUILayout.EndHorizontal();

                GUILayout.Label(Pct(c.Happiness), _row, GUILayout.Width(60f));
                GUILayout.Label(Pct(c.Hunger), _row, GUILayout.Width(50f));
                GUILayout.Label(Pct(c.Energy), _row, GUILayout.Width(50f));
                GUILayout.Label(Pct(c.HealthPercent), _row, GUILayout.Width(60f));
                GUILayout.Label(c.DescribeActivity(), _small, GUILayout.Width(200f));
                GUILayout.EndHorizontal();
            }
            if (!canJobs) GUILayout.Label("The leader hasn't given members permission to change jobs.", _small);
        }

        private static string Pct(float f)
        {
            // Colours a 0 to 100 value: 60 and up is green, 30 to 59 is yellow, below 30 is red.
            // For example, 45 shows yellow "45%".
            string tint = f >= 60f ? "#c8e6a0" : f >= 30f ? "#f0d080" : "#ff8866";
            return $"<color={tint}>{f:0}%</color>";
        }

        private static void Col(string t, float w)
        {
            GUILayout.Label("<b>" + t + "</b>", _small, GUILayout.Width(w));
        }

        private static VillagerJob Step(VillagerJob j, int d)
        {
            int count = System.Enum.GetValues(typeof(VillagerJob)).Length;
            // Wraps both ways and relies on VillagerJob values running 0 to count-1. With 5 jobs,
            // job 0 stepped by -1 gives ((-1 % 5) + 5) % 5 = 4.
            return (VillagerJob)((((int)j + d) % count + count) % count);
        }

        // Which bed this villager sleeps in right now (-1 for homeless).
        private static int BedIndex(VillagerCharacter c, List<Bed> beds)
        {
            // A villager without a valid network view counts as homeless.
            var nv = c.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return -1;
            ZDOID id = VillagerCharacter.BedId(nv.GetZDO());
            for (int i = 0; i < beds.Count; i++)
            {
                var bnv = beds[i] != null ? beds[i].GetComponent<ZNetView>() : null;
                // Matches the bed id stored on the villager's ZDO against each bed's ZDO uid. The
                // index is into this call's bed list.
                if (bnv != null && bnv.IsValid() && bnv.GetZDO().m_uid == id) return i;
            }
            return -1;
        }

        // Move them to the bed after their current one, taking it back from anyone sleeping there.
        private static void AssignNextBed(VillagerCharacter c, List<Bed> beds, int current)
        {
            // A homeless villager (-1) gets bed 0. With 3 beds, index 2 wraps to 0.
            int next = (current + 1) % beds.Count;
            var targetNv = beds[next].GetComponent<ZNetView>();
            if (targetNv == null || !targetNv.IsValid()) return;
            ZDOID target = targetNv.GetZDO().m_uid;

            // Every other villager assigned to the target bed is cleared first, so a bed never has
            // two sleepers.
            foreach (VillagerCharacter other in VillagerCharacter.All)
            {
                if (other == null || other == c) continue;
                var onv = other.GetComponent<ZNetView>();
                if (onv != null && onv.IsValid() && VillagerCharacter.BedId(onv.GetZDO()) == target)
                {
                    // Ownership is claimed before writing so the ZDO change is accepted from this
                    // client.
                    onv.ClaimOwnership();
                    VillagerCharacter.SetBed(onv.GetZDO(), null);
                }
            }
            var nv = c.GetComponent<ZNetView>();
            nv.ClaimOwnership();
            VillagerCharacter.SetBed(nv.GetZDO(), beds[next]);
        }

        private static Dictionary<string, StockEntry> Stock(VillageInfo v)
        {
            // Within a second of the last build, the cached totals are returned unchanged.
            if (Time.time - _stockTime < 1f) return _stock;
            _stockTime = Time.time;
            var stock = new Dictionary<string, StockEntry>();
            foreach (Container c in Village.Chests(v.Center, v.Radius))
                foreach (ItemDrop.ItemData item in c.GetInventory().GetAllItems())
                {
                    // Entries are keyed by the unlocalised item name, so stacks across chests
                    // merge. The display name is localised when Localization exists.
                    if (!stock.TryGetValue(item.m_shared.m_name, out StockEntry e))
                    {
                        e = new StockEntry { Name = Localization.instance != null ? Localization.instance.Localize(item.m_shared.m_name) : item.m_shared.m_name, Food = Village.Edible(item) };
                        stock[item.m_shared.m_name] = e;
                    }
                    // Each stack adds its size. For example, two chests with 20 and 30 wood give
                    // 50.
                    e.Count += item.m_stack;
                }
            _stock = stock;
            return stock;
        }

        // Buildings: where the plan puts them, what's standing, and, for the
        // leader, a mover for everything not yet started.
        private static void BuildingsTab(VillageInfo v, long me)
        {
            bool leader = v.IsLeader(me);
            GUILayout.Label("Hold your hammer in town to see the plan's outlines on the ground." + (leader ? " Buildings that haven't been started can be moved, turned or removed." : ""), _small);
            var buildings = TownPlanView.Entries(v);
            // With no plan entries the tab stops after this message, and the "built by you" line
            // is skipped.
            if (buildings.Count == 0) { GUILayout.Label("No buildings planned yet (the town needs its ground height first: a villager will work it out).", _small); return; }
            foreach (TownPlanView.Entry e in buildings)
            {
                GUILayout.BeginHorizontal();
                // Cancelled entries show only their state, without built/total counts.
                string kind = e.Cancelled ? "" : $"{e.Built}/{e.Total} · ";
                GUILayout.Label("<b>" + e.Name + "</b>  " + kind + e.State, _small, GUILayout.Width(400f));
                GUILayout.FlexibleSpace();
                if (leader)
                {
                    if (e.Cancelled)
                    {
                        // Only the leader gets these controls, and only for entries that are
                        // cancelled or not yet started.
                        if (GUILayout.Button("Put back", GUILayout.Width(80f))) TownPlanView.Change(v, e.Key, x => x.Cancel = false);
                    }
                    else if (!e.Started)
                    {
                        // Each arrow shifts the plan offset by 2 units. Up is +Dz and down is -Dz.
                        if (GUILayout.Button("◄", GUILayout.Width(28f))) TownPlanView.Change(v, e.Key, x => x.Dx -= 2f);
                        if (GUILayout.Button("►", GUILayout.Width(28f))) TownPlanView.Change(v, e.Key, x => x.Dx += 2f);
                        if (GUILayout.Button("▲", GUILayout.Width(28f))) TownPlanView.Change(v, e.Key, x => x.Dz += 2f);
                        if (GUILayout.Button("▼", GUILayout.Width(28f))) TownPlanView.Change(v, e.Key, x => x.Dz -= 2f);
                        // Turns by 90 degrees and wraps, so 270 goes to 0.
                        if (GUILayout.Button("Turn", GUILayout.Width(50f))) TownPlanView.Change(v, e.Key, x => x.Rot = (x.Rot + 90f) % 360f);
                        if (GUILayout.Button("Reset", GUILayout.Width(52f))) TownPlanView.Change(v, e.Key, x => { x.Dx = 0f; x.Dz = 0f; x.Rot = 0f; });
                        if (GUILayout.Button("Remove", GUILayout.Width(66f))) TownPlanView.Change(v, e.Key, x => x.Cancel = true);
                    }
                    else GUILayout.Label("started", _small, GUILayout.Width(60f));
                }
                GUILayout.EndHorizontal();
            }
            GUILayout.Space(6f);
            string line = YoursLine(v);
            GUILayout.Label(string.IsNullOrEmpty(line) ? "Your own buildings: none in town yet. Beds, a workbench and chests you build count for the town, and villagers build around them." : line, _small);
        }

        private static void StorageTab(Dictionary<string, StockEntry> stock)
        {
            if (stock.Count == 0) { GUILayout.Label("The village chests are empty.", _label); return; }
            var sorted = new List<StockEntry>(stock.Values);
            // Largest stocks come first.
            sorted.Sort((a, b) => b.Count.CompareTo(a.Count));
            int n = 0;
            GUILayout.BeginHorizontal();
            foreach (StockEntry e in sorted)
            {
                GUILayout.Label((e.Food ? "<color=#c8e6a0>" : "") + e.Name + (e.Food ? "</color>" : "") + "  <b>" + e.Count + "</b>", _row, GUILayout.Width(200f));
                // Starts a new row after every fourth entry.
                if (++n % 4 == 0) { GUILayout.EndHorizontal(); GUILayout.BeginHorizontal(); }
            }
            GUILayout.EndHorizontal();
            GUILayout.Label("Green = food. Villagers eat from these chests every evening.", _small);
        }

        /// <summary>
        /// Parallel to PermLabels. Both arrays must keep the same order and length.
        /// </summary>
        private static readonly VillagePerm[] PermFlags =
        {
            VillagePerm.Jobs, VillagePerm.Homes, VillagePerm.Invite, VillagePerm.Recruit, VillagePerm.Storage,
        };
        private static readonly string[] PermLabels =
        {
            "Change jobs", "Assign beds", "Invite players", "Recruit villagers", "Use village storage",
        };

        private static void MembersTab(VillageInfo v, long me)
        {
            bool leader = v.IsLeader(me);
            foreach (KeyValuePair<long, string> m in v.Members)
            {
                GUILayout.BeginHorizontal();
                // Only the leader sees Remove buttons, and never next to the leader's own name.
                GUILayout.Label(m.Value + (m.Key == v.Leader ? "  <color=#ffd890>(leader)</color>" : ""), _row, GUILayout.Width(300f));
                if (leader && m.Key != v.Leader && GUILayout.Button("Remove", GUILayout.Width(80f))) VillageNet.Kick(v.Id, m.Key);
                GUILayout.EndHorizontal();
            }

            GUILayout.Space(8f);
            if (v.Can(me, VillagePerm.Invite))
            {
                GUILayout.Label("Invite players standing near you:", _small);
                bool any = false;
                foreach (Player p in Player.GetAllPlayers())
                {
                    // Lists nearby players who are not already members, excluding the local
                    // player.
                    if (p == null || p == Player.m_localPlayer || v.IsMember(p.GetPlayerID())) continue;
                    // Only players within 30 units of the local player are offered.
                    if (Vector3.Distance(p.transform.position, Player.m_localPlayer.transform.position) > 30f) continue;
                    any = true;
                    if (GUILayout.Button("Invite " + p.GetPlayerName(), GUILayout.Width(220f))) VillageNet.Invite(v.Id, p.GetPlayerID(), p.GetPlayerName());
                }
                if (!any) GUILayout.Label("  (nobody nearby)", _small);
            }

            GUILayout.Space(8f);
            GUILayout.Label("What members may do:", _small);
            GUI.enabled = leader;
            VillagePerm flags = v.MemberPerms;
            for (int i = 0; i < PermFlags.Length; i++)
            {
                // Permissions are bit flags, and each toggle reads one bit of the member mask.
                bool on = (flags & PermFlags[i]) != 0;
                bool now = GUILayout.Toggle(on, " " + PermLabels[i]);
                // Sends the whole updated mask with one bit set or cleared. Toggles are disabled
                // for non-leaders.
                if (now != on) VillageNet.SetPerms(v.Id, now ? flags | PermFlags[i] : flags & ~PermFlags[i]);
            }
            GUI.enabled = true;

            GUILayout.Space(10f);
            if (leader)
            {
                // Two-click confirm. For example, a first click at t=100 arms the button until
                // t=104, and a second click in that window disbands.
                bool armed = Time.time - _disbandArmed < 4f;
                if (GUILayout.Button(armed ? "Click again to disband" : "Disband village", GUILayout.Width(200f)))
                {
                    // The window closes right after the disband or leave request is sent.
                    if (armed) { VillageNet.Disband(v.Id); Close(); }
                    else _disbandArmed = Time.time;
                }
            }
            else if (v.IsMember(me) && GUILayout.Button("Leave village", GUILayout.Width(200f)))
            {
                VillageNet.Leave(v.Id);
                Close();
            }
        }

        /// <summary>
        /// Time of the last Stock rebuild, used for its one-second cache.
        /// </summary>
        private static float _stockTime;
        /// <summary>
        /// _nextYours throttles YoursLine to every 3 seconds, and _yours holds its last result.
        /// </summary>
        private static float _nextYours;
        private static string _yours;

        /// <summary>
        /// One entry per unlocalised item name: localised label, total count across chests, and
        /// whether Village.Edible judged it food.
        /// </summary>
        private sealed class StockEntry
        {
            public string Name;
            public int Count;
            public bool Food;
        }
    }
}
