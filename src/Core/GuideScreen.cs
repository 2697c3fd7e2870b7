/*
 * Draws a draggable, centred IMGUI window with a column of tab buttons beside a scrolling page of
 * help text, and shows a one-time hint naming the key that opens it. Tick handles the keyboard
 * toggle and the hint, and it needs a local player. Draw does nothing until Open has set the
 * shared open flag; after that it builds the styles lazily and hands the body to Window. Window
 * draws the header and tab list, then calls Page with the selected index, whose case numbers line
 * up with the Tabs array. Key names are read from the config on every draw, so a rebinding shows
 * at once.
 */
using UnityEngine;
using ValheimDynasty.Needs;
using ValheimDynasty.Quests;
using ValheimDynasty.Villages;

namespace ValheimDynasty.Core
{
    // The in-game manual: tabbed screen (F9, configurable) explaining every
    // system in player language, with the current key bindings substituted in.
    // Points new characters to it once with a hint.
    internal static class GuideScreen
    {
        /// <summary>
        /// Shared by Tick, Draw and Close. While false, Draw returns immediately, so nothing is
        /// drawn and the cursor is left alone.
        /// </summary>
        private static bool _open;
        /// <summary>
        /// Index into Tabs and the case drawn by Page. It survives closing, so reopening without an
        /// argument returns to the last page viewed.
        /// </summary>
        private static int _tab;
        /// <summary>
        /// Scroll offset of the page column. It is reset to the top on open and on every tab
        /// change, so a page never opens partway down.
        /// </summary>
        private static Vector2 _scroll;
        /// <summary>
        /// GUI.Window returns the dragged rect and Draw stores it back here, so a drag lasts
        /// between frames; Open recomputes size and position each time.
        /// </summary>
        private static Rect _rect = new Rect(0, 0, 900, 580);
        /// <summary>
        /// Built by Styles on the first draw because GUI.skin can only be read during OnGUI; _text
        /// doubles as the check for whether they exist yet.
        /// </summary>
        private static GUIStyle _text, _header, _tabOn, _tabOff, _window, _title;
        /// <summary>
        /// Entry in the player's custom data marking the first-visit hint as shown; only its
        /// presence is checked, never its value.
        /// </summary>
        private const string SeenKey = "vdyn_guide_seen";

        /// <summary>
        /// Read-only view of the open flag for code outside this class.
        /// </summary>
        public static bool IsOpen => _open;

        /// <summary>
        /// A negative tab keeps the last page. Any other value is taken without a bounds check, and
        /// Page draws nothing for an index past its last case.
        /// </summary>
        public static void Open(int tab = -1)
        {
            _open = true;
            // Default -1 lands here as a no-op, which is how the key toggle reopens the same page.
            if (tab >= 0) _tab = tab;
            _scroll = Vector2.zero;
            // Clamps the size to the screen with a 20-pixel margin on each side, then centres.
            // Example: on an 800×600 screen the width is min(900, 760) = 760 and the height
            // min(580, 560) = 560, so x = 20 and y = 20; on a large screen the window stays
            // 900×580.
            _rect.width = Mathf.Min(900f, Screen.width - 40f);
            _rect.height = Mathf.Min(580f, Screen.height - 40f);
            _rect.x = (Screen.width - _rect.width) / 2f;
            _rect.y = (Screen.height - _rect.height) / 2f;
        }

        public static void Close()
        {
            // VillageScreen.AfterWindow runs only on a real change from open to closed. A repeated
            // Close, or closing a window that was never open, does not call it.
            if (_open) VillageScreen.AfterWindow();
            _open = false;
        }

        /// <summary>
        /// Read from the config on each use, so the hint, the header and the Keys page always show
        /// the current binding.
        /// </summary>
        private static string Key => ModConfig.GuideKey.Value.ToString();

        /// <summary>
        /// Called every frame. While no local player exists the window is forced shut and the hint
        /// check is skipped.
        /// </summary>
        public static void Tick()
        {
            var p = Player.m_localPlayer;
            if (p == null) { _open = false; return; }
            // The toggle is ignored while the console is visible or the chat box has focus, so
            // typing the key there neither opens nor closes the guide.
            if (Input.GetKeyDown(ModConfig.GuideKey.Value) && !Console.IsVisible())
            {
                if (Chat.instance == null || !Chat.instance.HasFocus())
                {
                    if (_open) Close(); else Open();
                }
            }
            // First visit (per character).
            if (!p.m_customData.ContainsKey(SeenKey) && Time.timeSinceLevelLoad > 12f
                && !p.IsTeleporting())
            {
                // The flag is written before the message is shown, so the hint appears once even
                // though Tick runs every frame. It waits until 12 seconds after the level load and
                // until the player is not teleporting.
                p.m_customData[SeenKey] = "1";
                p.Message(MessageHud.MessageType.Center,
                    "Living World is installed. Press " + Key + " any time for the guide.");
            }
        }

        /// <summary>
        /// Short wrapper so the style code below reads compactly; texture creation is left to
        /// UiTex.
        /// </summary>
        private static Texture2D Solid(Color c) => UiTex.Solid(c);

        private static void Styles()
        {
            // Reuses the cached styles every frame, and rebuilds all of them only on first use or
            // when UiTex.Lost(_window) returns true.
            if (_text != null && !UiTex.Lost(_window)) return;
            _text = new GUIStyle(GUI.skin.label) { fontSize = 15, richText = true, wordWrap = true,
                normal = { textColor = new Color(0.93f, 0.89f, 0.80f) } };
            // Header and title are built from _text, so they inherit rich text and word wrap, and
            // markup inside headers still renders.
            _header = new GUIStyle(_text) { fontSize = 18, fontStyle = FontStyle.Bold,
                normal = { textColor = new Color(1f, 0.85f, 0.55f) } };
            _title = new GUIStyle(_text) { fontSize = 24, fontStyle = FontStyle.Bold,
                normal = { textColor = new Color(1f, 0.85f, 0.55f) } };
            _tabOff = new GUIStyle(GUI.skin.button) { fontSize = 14, alignment = TextAnchor.MiddleLeft,
                padding = new RectOffset(10, 6, 6, 6) };
            // The selected tab copies the plain tab style and adds bold text, a gold colour on
            // normal and hover, and a faint gold background, so only the active page stands out.
            _tabOn = new GUIStyle(_tabOff) { fontStyle = FontStyle.Bold };
            _tabOn.normal.textColor = _tabOn.hover.textColor = new Color(1f, 0.85f, 0.55f);
            _tabOn.normal.background = Solid(new Color(1f, 0.85f, 0.55f, 0.18f));
            _window = new GUIStyle(GUI.skin.window) { padding = new RectOffset(16, 16, 12, 12) };
            _window.normal.background = Solid(new Color(0.11f, 0.09f, 0.07f, 0.98f));
            // IMGUI draws a focused window with onNormal, so giving it the same background keeps
            // the window from changing look when clicked.
            _window.onNormal.background = _window.normal.background;
        }

        public static void Draw()
        {
            if (!_open) return;
            Styles();
            // Unlocked and shown on every frame while open, not only once in Open, so the pointer
            // stays usable for the buttons and the scroll view.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            // The fixed id lets IMGUI treat this as the same window from frame to frame. The
            // caption is empty because Window draws its own title label.
            _rect = GUI.Window(32031, _rect, _ => Window(), "", _window);
        }

        private static void Window()
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label("Living World — Guide", _title);
            GUILayout.FlexibleSpace();
            GUILayout.Label("<color=#bbbbbb>v" + DynastyPlugin.ModVersion + " · " + Key + " opens this · Esc closes</color>",
                _text, GUILayout.Width(300f));
            // The horizontal group is ended before returning so every Begin has its End; leaving
            // it open makes IMGUI report a layout mismatch.
            if (GUILayout.Button("Close", GUILayout.Width(80f), GUILayout.Height(28f))) { GUILayout.EndHorizontal(); Close(); return; }
            GUILayout.EndHorizontal();
            GUILayout.Space(6f);

            GUILayout.BeginHorizontal();
            GUILayout.BeginVertical(GUILayout.Width(190f));
            for (int i = 0; i < Tabs.Length; i++)
            {
                // Clicking a tab selects it and scrolls the page back to the top. The highlighted
                // style follows _tab on the next draw.
                if (GUILayout.Button(Tabs[i], i == _tab ? _tabOn : _tabOff, GUILayout.Height(32f))) { _tab = i; _scroll = Vector2.zero; }
            }
            GUILayout.EndVertical();
            GUILayout.Space(12f);
            // Only the page column scrolls; the header row and the tab list stay fixed.
            _scroll = GUILayout.BeginScrollView(_scroll);
            Page(_tab);
            GUILayout.EndScrollView();
            GUILayout.EndHorizontal();

            // Only the top 40 pixels act as a drag handle, and the 10000 width covers any window
            // width. Clicks lower down reach the buttons and the scroll view.
            GUI.DragWindow(new Rect(0, 0, 10000, 40));
        }

        /// <summary>
        /// Section heading with a gap above it to separate it from the previous paragraph.
        /// </summary>
        private static void H(string s) { GUILayout.Space(8f); GUILayout.Label(s, _header); }
        /// <summary>
        /// Body paragraph in the wrapping text style with a small gap after it.
        /// </summary>
        private static void P(string s) { GUILayout.Label(s, _text); GUILayout.Space(2f); }

        // A key name as highlighted rich text.
        private static string K(string k)
            => $"<color=#ffd27a><b>[{k}]</b></color>";

        /// <summary>
        /// Draws one page chosen by index. The case numbers must stay in step with the order of
        /// Tabs, and an index with no case draws an empty page. The interact and Shift labels are
        /// fixed text, while the village screen, job list and drink keys come from their modules'
        /// configs.
        /// </summary>
        private static void Page(int tab)
        {
            string e = "E", shift = "Shift";
            string vKey = VillagesConfig.ScreenKey.Value.ToString();
            string qKey = QuestConfig.LogKey.Value.ToString();
            string dKey = NeedsConfig.DrinkKey.Value.ToString();
            switch (tab)
            {
                // First page; it uses the interact and village screen keys for the setup steps.
                case 0:
                    H("What this mod is");
                    P("Living World makes Valheim's tenth world feel lived in, and harder to survive in. You found a village and win settlers to it; they clear the land, raise longhouses, farm, hunt and fight for their home on their own. Out in the wilds, camps grow into settlements, trade with you, offer work, starve, fall to bandits, or fall to you. Meanwhile you have to eat, drink, sleep and get through the winter.");
                    H("Your first hour");
                    P("1. Build a <b>Village Totem</b> with the hammer (Misc tab: 10 wood, 4 resin). Its area becomes your village.");
                    P("2. Put down a <b>chest</b> with some food in it. (A bed helps, but your villagers will build their own hut.)");
                    P("3. Find a <b>wandering trader</b> (a named traveller; check your map) and talk to them (" + K(e) + "). Gift food to win them over, then ask them to join.");
                    P("4. Open the village screen (" + K(vKey) + ") to see your people, their jobs, the stores and who may help run the place.");
                    P("5. From there, your villagers clear and level the ground, build a workshop, longhouses and a storehouse, and keep the town going. Bring them tools, food and materials and they'll do more.");
                    H("Good to know");
                    P("• Everything is saved in the world and synced in multiplayer: every player sees the same villagers and villages.");
                    P("• Villagers follow Valheim's progression: they only make what your village has learned, and the town grows as bosses fall.");
                    P("• Removing the mod never breaks a world, but back it up before trying early versions.");
                    break;

                case 1:
                    // Lists every binding the other pages mention, each wrapped by K so it renders
                    // highlighted.
                    H("Keys");
                    P(K(Key) + "  This guide");
                    P(K(vKey) + "  Village screen (in your village; or interact with the Village Totem)");
                    P(K(qKey) + "  Your job list (quests you've taken)");
                    P(K(dKey) + "  Drink: from water you're standing in (also fills empty waterskins), or from a full waterskin");
                    P(K(e) + " on a person  Talk (villager, wandering trader or camp townsperson)");
                    P(K(shift) + " + " + K(e) + " on your villager  Change their job");
                    P("Use an item on a villager (from your hotbar)  Give it: weapons, shields and armor are equipped; food feeds them");
                    P(K("Esc") + "  Closes any Living World window");
                    // "1 - Client" matches the section ModConfig.Bind uses for the guide key.
                    P("All keys can be changed in the config (section \"1 - Client\" and \"14 - Quests\").");
                    break;

                case 2:
                    H("Founding a village");
                    P("Build a Village Totem where you want the heart of town. You become its leader. The village covers a circle around the totem (45 m by default). Villagers whose home is inside it are yours.");
                    H("The village screen");
                    P("Press " + K(vKey) + " inside the village. Tabs show your <b>villagers</b> (job, mood, what they're doing, needs), the <b>storage</b> across every chest in town, and <b>members</b>: other players you've invited and what they're allowed to do (recruit, manage homes, take from the treasury...).");
                    H("Mood");
                    P("Villagers are happier with food in the stores, a bed of their own, a fire to sit at, fair taxes and a safe town. Happy villagers work faster; unhappy ones drag their feet.");
                    H("Moving or taking down the totem");
                    P("Taking the totem down refunds it. Your villagers and buildings stay where they are.");
                    break;

                case 3:
                    H("Daily life");
                    P("Villagers work by day, gather at the fire in the evening and sleep in their own bed at night. They walk calmly around town and only run from danger or after prey. They open doors as they pass and give each other room in doorways.");
                    H("Jobs");
                    P("<b>Gatherer</b>: branches, stone, flint, berries, mushrooms.  <b>Woodcutter</b>: fells trees, chops logs, replants outside town.  <b>Miner</b>: stone and flint, then rock and ore once they have a pickaxe.  <b>Hunter</b>: deer and boar for meat and hides.  <b>Farmer</b>: tills, plants and harvests the field (needs a cultivator).  <b>Cook</b>: cooks raw meat at the fire.  <b>Guard</b>: patrols and fights.");
                    P("Change a job with " + K(shift) + " + " + K(e) + ". Every villager also helps with building, clearing and hauling.");
                    P("<b>The foreman</b>: each town hands out the work every few seconds. While there's building to do everyone builds; when the builders run short, the woodcutter fetches wood and the miner stone; when food runs low the hunter, farmer or cook brings some in; when things pile up someone puts them away. Guards stay on guard. The village screen's <b>Today</b> line shows the plan. Villagers also skip long trips when they're tired or it's getting dark.");
                    H("Tools and gear");
                    P("Villagers craft their own tools at the village's workbench from Valheim's recipes, with materials from the village chests, and always use the best they have. You can hand them better weapons and armor directly.");
                    H("Fighting");
                    P("When an enemy shows up the alarm goes out and your guards go after it. Everyone else keeps at their work unless the enemy comes for them (it attacks them, chases them, or gets right on top of them); then the armed fight back and the rest run for home. The wounded fall back to heal. Fighting skill grows with every fight.");
                    break;

                case 4:
                    H("The town builds itself");
                    P("Your villagers follow a town plan around the fire: a <b>workshop</b> to the east (workbench, chests, and workbench upgrades as they learn them), <b>longhouses</b> sized to the number of beds the town needs, and a <b>storehouse</b> beside the workshop. The plaza and the field south of the fire are kept open.");
                    P("Every building stands on a level floor with stairs from its door down to the ground. Pieces go up one at a time, exactly as the hammer would place them.");
                    H("Your own buildings");
                    P("Build what you like in town. Villagers never build on or right beside your buildings; their plan moves to the next free spot. Beds you build count toward the town's beds (so they build fewer), a workbench you build stands in for their workshop, and your chests are the town's chests. Your own bed, where you respawn, is never given to a villager. The village screen lists what you've built that they use.");
                    H("Clearing and levelling");
                    P("Before building, villagers clear the site of trees, saplings, stumps, logs, bushes and rocks, then the rest of the town. Trees near houses are taken down piece by piece so nothing falls on a roof. They level the ground with a hoe and stone.");
                    H("Learning and progress");
                    P("A village learns what its players know, and also works things out from the materials in its chests, the way you discover recipes by picking things up. It figures out what its next step needs (a chopping block, a tanning rack, better tools) and sends the right people to get it. Boss-locked materials still need you to beat the boss.");
                    // The capacity numbers here are fixed text, not read from any config.
                    P("Every town, yours and the camps, can house 4 people to start, and 3 more for every boss your world has beaten.");
                    H("While you're away");
                    P("Valheim only runs the world near players, so when you come back a town catches up on the work it would have done: its building pads cleared and levelled, the next pieces of its buildings raised from what's in its chests, and its workers' wood and stone put away.");
                    H("Farming");
                    P("Give the village a cultivator and seeds and the farmer plants a 10 x 9 m field south of the fire in straight rows, harvests and replants it.");
                    break;

                case 5:
                    H("Wandering traders");
                    P("Named travellers pass through the world (they show on your map). Each is good at a trade. Talk to them, gift them food to raise their trust, and ask them to join your village. All they ask is that you're on good terms, and that there's room in the village (beating bosses makes room for more). They don't need a bed waiting: they sleep by the fire and build their own. If they don't trust you yet, you can pay them in coins.");
                    H("Camps");
                    P("Ten camps start across the Meadows and Black Forest. Each starts with three people and grows one stage at a time, building as it goes: a campsite raises a hut, a camp adds a workshop, longhouses and furniture, a settlement a storehouse, workbench upgrades and torch-lit doorways, and a hamlet a palisade. A camp you've visited finishes each stage's buildings before it grows into the next. People who die stay dead; a living camp takes in a newcomer about every two days while it has food and room. A camp that dies out is taken over by bandits. Clear them out and it lies in ruins for a few days, then new settlers move in.");
                    P("Talk to a camp's people (" + K(e) + ") to hear how they're doing, trade with them, take on work, or recruit someone who's willing to leave. Your standing with each camp rises with gifts, trade, finished jobs and helping when they're attacked.");
                    break;

                case 6:
                    H("Jobs (quests)");
                    P("Camps and your own village post jobs: bring them goods, hunt a beast, clear out bandits, rescue someone who's gone missing. Take one when talking to someone; track it in your job list (" + K(qKey) + "). Some jobs can be shared with friends.");
                    H("Taxes and the treasury");
                    P("Set a tax rate in the village screen. Villagers pay into the village treasury each day; heavy taxes cost you their goodwill. Members with permission can take from the treasury.");
                    H("Trading");
                    P("Camps sell what they make and buy raw meat and hides. Better standing means better prices: friends get 10% off, allies 25%. Once a day you can ask a friendly camp for supplies.");
                    break;

                case 7:
                    H("Bandit raids");
                    P("Bandit camps send raiders at villages and camps nearby. Your armed villagers defend; help them and the camp you saved will remember it.");
                    H("Attacking a town");
                    P("You can turn on any camp. Use the <b>Attack</b> button when talking to its people, smash its buildings, or take from its chests (the first time you open one you're warned; open it again to take it by force).");
                    P("The whole town takes up arms against you. Kill them all and the town falls: everything in its chests and every piece of it is yours. A fallen town stands as ruins for a few days before new settlers move in, and every other camp trusts you less afterwards.");
                    P("Server owners can switch this off (AllowAttackingTowns).");
                    break;

                case 8:
                    H("Hunger, thirst and energy");
                    // The drink key is filled in from its config here, just as on the Keys page.
                    P("Three bars sit by your health. Eat to fill hunger (bigger meals fill more; soups and stews help thirst, meads count as drinks). Drink with " + K(dKey) + ": from water you stand in, or from a waterskin (craft at the workbench). Sleep to restore energy, or sit down (the sit emote, a chair or a bench) to get some back slowly; faster by a fire under a roof. Low bars slow you down; empty hunger or thirst hurts.");
                    H("Seasons");
                    P("Spring, summer, autumn and winter, 10 days each by default; the date shows above the bars. Winter brings snow to the Meadows and Black Forest: cold by day, freezing at night. Crops don't grow in winter and die if left in the ground: harvest in autumn.");
                    break;

                case 9:
                    H("Settings");
                    P("All settings are in <b>BepInEx/config/com.fenvorio.livingworld.cfg</b> (or in-game with Configuration Manager). Every system can be turned off on its own, and almost every number can be tuned: needs, seasons, village size, villager work, camps, raids, quests and taxes.");
                    H("Multiplayer and servers");
                    P("The server and every player need the mod, on the same version. On a server, the server's settings are used by everyone. Villagers are simulated by a player near their town, so a town works while someone is around it.");
                    H("Admin and test commands");
                    P("Open the console (F5). Anyone: vd_status, vd_villagers, vd_camps, vd_sites (a village's building plan and what it needs). Admins with devcommands: vd_villager_spawn, vd_raid, vd_camp_war, vd_skipdays and more. Type help to list them.");
                    H("Problems?");
                    P("Report bugs with your BepInEx/LogOutput.log, your mod list, and whether you were playing solo, hosting, or on a dedicated server.");
                    break;
            }
        }

        /// <summary>
        /// Tab labels in the same order as Page's cases. The array length sets how many buttons
        /// Window draws, so a new page needs both a label here and a matching case.
        /// </summary>
        private static readonly string[] Tabs = {
            "Start here", "Keys", "Your village",
            "Villagers & jobs", "Building & growth", "Wandering traders & camps",
            "Jobs, taxes & trade", "Raids & war", "Survival & seasons",
            "Settings & servers"
        };
    }
}
