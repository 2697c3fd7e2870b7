/*
 * Runs the in-game conversation window for talking to a villager, a wanderer or someone living in
 * a camp. Open takes a per-player talk lock and picks the first spoken line. Tick keeps that lock
 * alive and closes the window if the speaker dies or the player walks away. Draw paints the window
 * on each GUI pass. Window shows one of four views: a camp member, a lost villager tied to a
 * quest, a settled villager, or a wanderer with favour, trade and recruit sections. All views
 * share the static speaker, scroll position and current line, so only one conversation can be open
 * at a time.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ValheimDynasty.Camps;
using ValheimDynasty.Core;
using ValheimDynasty.Quests;
using ValheimDynasty.Villagers;
using ValheimDynasty.Villages;

namespace ValheimDynasty.Recruitment
{
    /// <summary>Talk to a wanderer: backstory, trade, appeal for help, and join the village.</summary>
    internal static class TalkScreen
    {
        /// <summary>
        /// The villager being talked to. Null means the window is closed, and every entry point
        /// checks this first.
        /// </summary>
        private static VillagerCharacter _who;
        /// <summary>
        /// One scroll position is shared by every view, so it carries over between conversations.
        /// </summary>
        private static Vector2 _scroll;
        /// <summary>
        /// The Time.time after which Tick renews the talk lock again.
        /// </summary>
        private static float _lockRefresh;
        /// <summary>
        /// Built lazily by Styles, because GUI.skin can only be read during a GUI pass.
        /// </summary>
        private static GUIStyle _label, _small, _header, _window;
        /// <summary>
        /// The window starts at 560 by 560 and is re-centred on the screen each time Open runs.
        /// Dragging changes it through GUI.Window.
        /// </summary>
        private static Rect _rect = new Rect(0f, 0f, 560f, 560f);
        /// <summary>
        /// The speaker's current line. Open sets it, and the dialogue buttons replace it.
        /// </summary>
        private static string _line = "";

        public static bool IsOpen => _who != null;

        /// <summary>
        /// Returns true even when the lock is refused. The refusal shows a centre-screen message
        /// and leaves _who untouched, so no window opens.
        /// </summary>
        public static bool Open(VillagerCharacter v)
        {
            long me = VillageInfo.LocalPlayerId;
            // Another player already holding the lock on this villager makes this fail.
            if (!Wanderer.TryLockTalk(v, me))
            {
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, v.VillagerName + " is busy talking to someone else.");
                return true;
            }
            _who = v;
            // Resets the two-click attack confirmation so an armed button never carries over into
            // a new conversation.
            _attackArmed = false;
            // A pending lost-villager quest takes priority over the other greetings. Wanderers are
            // greeted by reputation, and settled villagers describe what they are doing.
            _line = !string.IsNullOrEmpty(QuestWorld.LostQuest(v)) ? "\"Thank the gods, someone found me!\""
                : v.IsWanderer ? Greeting(v, me) : Opening(v);
            _rect.x = (Screen.width - _rect.width) / 2f;
            _rect.y = (Screen.height - _rect.height) / 2f;
            return true;
        }

        /// <summary>
        /// Releases the talk lock before clearing _who. Every path that ends a conversation should
        /// come through here so the lock does not stay held until it times out.
        /// </summary>
        public static void Close()
        {
            if (_who != null)
            {
                Wanderer.Unlock(_who, VillageInfo.LocalPlayerId);
                VillageScreen.AfterWindow();  // cursor fix
            }
            _who = null;
        }

        // ---- content ------------------------------------------------------

        private static string Greeting(VillagerCharacter v, long me)
        {
            // Reputation picks one of four greetings. For example, -30 gets the cold line, 5 gets
            // the wary line, and a value from 10 up to the configured recruit threshold gets the
            // friendly line.
            float rep = Wanderer.Rep(v, me);
            if (rep < -20f) return "\"I've nothing to say to you.\"";
            if (rep < 10f) return "\"Hm. Another traveller. What do you want?\"";
            if (rep < RecruitConfig.RecruitRep.Value) return "\"Well met, friend.\"";
            return "\"Good to see you again!\"";
        }

        private static string Opening(VillagerCharacter v)
        {
            // Trailing '.', '!' and spaces are trimmed so the activity can be followed by new
            // punctuation. For example, "Fighting a troll!" becomes "Fighting a troll! Lend a
            // hand!".
            string act = v.DescribeActivity().TrimEnd('.', '!', ' ');
            string lower = act.ToLowerInvariant();
            // The keyword checks run on a lowercase copy, but the original casing is kept for the
            // quoted text.
            if (lower.Contains("safety") || lower.Contains("fleeing"))
                return "\"Not now, we're being attacked! Help us!\"";
            if (lower.Contains("fighting") || lower.Contains("defend"))
                return "\"" + act + "! Lend a hand!\"";
            return "\"" + act + ". " + Mood(v) + "\"";
        }

        /// <summary>
        /// Happiness of 55 or more reads as content, 30 up to 55 as middling, and below 30 as
        /// unhappy. For example, 40 gives "Could be better.".
        /// </summary>
        private static string Mood(VillagerCharacter v)
            => v.Happiness >= 55f ? "Life's good here." : v.Happiness >= 30f ? "Could be better." : "I'm not happy here.";

        // ---- tick / draw --------------------------------------------------

        public static void Tick()
        {
            // Called every frame. It does nothing while no conversation is open.
            if (_who == null) return;
            if (_who == null || _who.IsDead() || Player.m_localPlayer == null ||
                Vector3.Distance(_who.transform.position, Player.m_localPlayer.transform.position) > 12f)
            { Close(); return; }
            if (Time.time > _lockRefresh)
            {
                // The lock is renewed every 5 seconds while talking, so it does not lapse
                // mid-conversation.
                _lockRefresh = Time.time + 5f;
                Wanderer.TryLockTalk(_who, VillageInfo.LocalPlayerId);
            }
        }

        private static void Styles()
        {
            // Styles are rebuilt when they were never made or when UiTex reports that the window's
            // background texture was lost.
            if (_label != null && !UiTex.Lost(_window)) return;
            _label = new GUIStyle(GUI.skin.label) { fontSize = 15, wordWrap = true, normal = { textColor = new Color(0.95f, 0.9f, 0.8f) } };
            _small = new GUIStyle(_label) { fontSize = 13, normal = { textColor = new Color(0.78f, 0.74f, 0.66f) } };
            _header = new GUIStyle(_label) { fontSize = 22, fontStyle = FontStyle.Bold, normal = { textColor = new Color(1f, 0.85f, 0.55f) } };
            // An almost opaque dark brown fill is used for both the normal and the on states of
            // the window background.
            var bg = UiTex.Solid(new Color(0.11f, 0.09f, 0.07f, 0.98f));
            _window = new GUIStyle(GUI.skin.window) { padding = new RectOffset(14, 14, 12, 12) };
            _window.normal.background = bg; _window.onNormal.background = bg;
        }

        public static void Draw()
        {
            if (_who == null) return;
            Styles();
            // The cursor is freed on every draw, because the game may re-lock it while the window
            // is open.
            Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
            // A fixed window id keeps Unity treating this as the same window from frame to frame.
            // The returned rect stores any drag.
            _rect = GUI.Window(32027, _rect, _ => Window(), "", _window);
        }

        private static void Window()
        {
            // The speaker is read into a local once, so a Close partway through this pass does not
            // null it under the view code.
            VillagerCharacter v = _who; if (v == null) return;
            long me = VillageInfo.LocalPlayerId; Player player = Player.m_localPlayer;

            GUILayout.BeginHorizontal();
            GUILayout.Label(v.VillagerName, _header);
            GUILayout.FlexibleSpace();
            // The horizontal group is ended before Close and return, so the layout begin and end
            // calls stay balanced.
            if (GUILayout.Button("Goodbye", GUILayout.Width(90f), GUILayout.Height(28f))) { GUILayout.EndHorizontal(); Close(); return; }
            GUILayout.EndHorizontal();

            // A camp id takes priority over every other view. A camp member shows the camp view
            // even if they are lost or a wanderer.
            if (!string.IsNullOrEmpty(v.CampId))
            {
                _scroll = GUILayout.BeginScrollView(_scroll);
                CampWindow(v, me, player);
                GUILayout.EndScrollView();
                // Each view ends by making the top 40 pixels of the window a drag handle.
                GUI.DragWindow(new Rect(0, 0, 10000, 40));
                return;
            }

            string lostId = QuestWorld.LostQuest(v);
            if (!string.IsNullOrEmpty(lostId))
            {
                LostWindow(v, lostId, me);
                GUI.DragWindow(new Rect(0, 0, 10000, 40));
                return;
            }

            // A settled villager shows their stats, their current line, and the village's open
            // quests.
            if (!v.IsWanderer)
            {
                GUILayout.Label(string.Format("Villager · {0} · happiness {1:0}% · fighting skill {2:0}",
                    v.Job, v.Happiness, v.CombatSkill), _small);
                GUILayout.Space(8);
                GUILayout.Label(_line, _label);
                GUILayout.Space(8);
                GUILayout.Label("Use the village screen (" + VillagesConfig.ScreenKey.Value + ") to change jobs and beds. Shift+E on a villager cycles their job.", _small);
                VillageInfo village = VillageInfo.At(v.Home);
                if (village != null && QuestConfig.Enable.Value)
                {
                    var quests = QuestInfo.From('v', village.Id);
                    // Hides quests that are active but held by another player and not shared,
                    // quests that have failed, and finished quests this player cannot claim. What
                    // remains is shown as offers or rewards.
                    quests.RemoveAll(q => q.State == QuestState.Active && !q.Has(me) && !q.Shared
                        || q.State == QuestState.Failed || q.State == QuestState.Done && !q.CanClaim(me));
                    GUILayout.Space(6);
                    GUILayout.Label("<b>What the village needs</b>", _label);
                    // The placeholder line still appears above the empty scroll area.
                    if (quests.Count == 0)
                        GUILayout.Label("\"We're getting by for now.\"", _small);
                    _scroll = GUILayout.BeginScrollView(_scroll, GUILayout.Height(200f));
                    foreach (QuestInfo q in quests) QuestLog.Row(q, true);
                    GUILayout.EndScrollView();
                }
                GUI.DragWindow(new Rect(0, 0, 10000, 40));
                return;
            }

            // Everything below here is the wanderer view.
            float rep = Wanderer.Rep(v, me);
            VillagerJob pref = Wanderer.PreferredJob(v);
            GUILayout.Label(string.Format("Wandering trader · good at {0} work · skill {1:0} · they think you're <b>{2}</b> ({3:0})",
                pref, v.CombatSkill, Wanderer.RepLevel(rep), rep), _small);
            GUILayout.Space(6);
            GUILayout.Label(_line, _label);
            GUILayout.Space(6);

            _scroll = GUILayout.BeginScrollView(_scroll);

            if (GUILayout.Button("\"Tell me about yourself.\"", GUILayout.Height(26f)))
            { _line = "\"" + Wanderer.Story(v) + "\""; ChatOncePerDay(v, me); }

            // ---- favour ----
            GUILayout.Space(8);
            GUILayout.Label("<b>A favour</b>", _label);
            // The favour is stored on the villager as "prefab" or "prefab:count". An empty string
            // means the favour was already done.
            string fav = v.Zdo.GetString(Wanderer.KFavor, "");
            if (string.IsNullOrEmpty(fav))
                GUILayout.Label("\"You've already helped me. Thank you.\"", _small);
            else
            {
                string[] f = fav.Split(':');
                // With no count part, one item is asked for. For example, "Resin:10" asks for 10
                // Resin.
                int n = f.Length > 1 ? int.Parse(f[1]) : 1;
                GameObject item = ObjectDB.instance.GetItemPrefab(f[0]);
                // The localized name is for display. The raw shared name is the token that
                // inventory counting and removal match on. If the prefab is missing, the stored
                // prefab name is used for both.
                string name = item != null ? Localization.instance.Localize(item.GetComponent<ItemDrop>().m_itemData.m_shared.m_name) : f[0];
                string token = item != null ? item.GetComponent<ItemDrop>().m_itemData.m_shared.m_name : f[0];
                int have = player.GetInventory().CountItems(token);
                GUILayout.Label(string.Format("\"Could you bring me {0} {1}? I'd remember it.\"  (you have {2})", n, name, have), _small);
                // Giving is only enabled once the player holds enough of the item.
                GUI.enabled = have >= n;
                if (GUILayout.Button(string.Format("Give {0} {1}", n, name), GUILayout.Width(220f)))
                {
                    player.GetInventory().RemoveItem(token, n);
                    // Completing the favour gives 30 reputation and clears the stored favour, so
                    // it cannot be done twice.
                    Wanderer.AddRep(v, me, 30f);
                    v.Zdo.Set(Wanderer.KFavor, "");
                    _line = "\"You're a good soul. I won't forget this.\"";
                }
                GUI.enabled = true;
            }

            // ---- trading ----
            GUILayout.Space(8);
            // The coin count in this header is recomputed on every GUI pass.
            GUILayout.Label("<b>Trade</b>  <color=#bbbbbb>(you have " + Coins(player) + " coins)</color>", _label);
            TradeBuy(v, player, me, rep);
            TradeSell(v, player);

            // ---- recruitment ----
            GUILayout.Space(8);
            GUILayout.Label("<b>Join my village</b>", _label);
            RecruitSection(v, player, me, rep);

            GUILayout.EndScrollView();
            GUI.DragWindow(new Rect(0, 0, 10000, 40));
        }

        // ---- camps ----

        private static bool _attackArmed;

        /// <summary>
        /// The camp view. It uses the camp's reputation rather than the wanderer's, and
        /// camp-specific trade, work, attack and recruit rules.
        /// </summary>
        private static void CampWindow(VillagerCharacter v, long me, Player player)
        {
            CampInfo camp = CampInfo.ById(v.CampId);
            // A camp id that no longer resolves leaves only a fallback line.
            if (camp == null) { GUILayout.Label("They don't say much.", _label); return; }
            float rep = CampInfo.Rep(camp.Id, me);
            GUILayout.Label(string.Format("Lives in {0} · {1} · skill {2:0} · the camp thinks you're <b>{3}</b> ({4:0})",
                camp.Title, v.Job, v.CombatSkill, Wanderer.RepLevel(rep), rep), _small);
            GUILayout.Space(6);
            GUILayout.Label(_line, _label);
            GUILayout.Space(6);

            if (GUILayout.Button("\"How is the camp doing?\"", GUILayout.Height(26f)))
            {
                // Stored camp food plus every edible stack in chests within 25 units of the camp
                // centre. For example, 4 people need more than 12 food to be "eating well".
                float food = camp.Food;
                foreach (Container box in Village.Chests(camp.Center, 25f))
                    foreach (ItemDrop.ItemData it in box.GetInventory().GetAllItems())
                        if (Village.Edible(it)) food += it.m_stack;
                string mood = food > camp.People * 3f ? "We're eating well" :
                              food > 0 ? "Food is tight" : "We're going hungry";
                _line = string.Format("\"{0}. There are {1} of us. ", mood, camp.People) +
                        (camp.Stage < 3 ? "We hope to build this place up." : "We've made a real home here.") + "\"";
                CampChat(camp, me);
            }
            if (GUILayout.Button("\"Tell me about yourself.\"", GUILayout.Height(26f)))
            { _line = "\"I've lived at " + camp.Name + " a while. I do " + v.Job.ToString().ToLowerInvariant() + " work. Hard, but honest.\""; CampChat(camp, me); }

            GUILayout.Label("Gifts of food or materials (use them on any of their people), trading, and helping when they're attacked raise your standing with the camp.", _small);

            // ---- trading ----
            GUILayout.Space(8);
            GUILayout.Label("<b>Trade</b>", _label);
            // CampTrade draws the trade rows and can replace the current line through the ref
            // argument.
            CampTrade.Draw(camp, player, me, rep, _small, ref _line);

            // ---- work ----
            if (QuestConfig.Enable.Value && !camp.Hostile)
            {
                GUILayout.Space(8);
                GUILayout.Label("<b>Work</b>  <color=#bbbbbb>(your jobs: " + QuestConfig.LogKey.Value + ")</color>", _label);
                List<QuestInfo> quests = QuestInfo.From('c', camp.Id);
                quests.RemoveAll(q => q.State == QuestState.Active && !q.Has(me) && !q.Shared
                                      || q.State == QuestState.Failed || q.State == QuestState.Done && !q.CanClaim(me));
                if (quests.Count == 0)
                    GUILayout.Label("\"Nothing for you today. Check back tomorrow.\"", _small);
                foreach (QuestInfo q in quests) QuestLog.Row(q, true);
            }

            // ---- attacking ----
            if (CampConfig.AllowAttacks.Value && !camp.Hostile)
            {
                GUILayout.Space(8);
                // Tints the attack button red. The colour is reset to white after it so later
                // controls are not tinted.
                GUI.color = new Color(1f, 0.6f, 0.55f);
                // Attacking takes two clicks. The first arms the button and the second declares
                // war. Opening a window disarms it.
                if (GUILayout.Button(_attackArmed ? "Really attack " + camp.Name + "? Click again" : "Attack " + camp.Name, GUILayout.Width(260f), GUILayout.Height(26f)))
                {
                    if (!_attackArmed) _attackArmed = true;
                    else { _attackArmed = false; Close(); CampWar.Declare(camp, "attacked them"); return; }
                }
                GUI.color = Color.white;
            }

            // ---- join ----
            GUILayout.Space(8);
            GUILayout.Label("<b>Join my village</b>", _label);
            VillageInfo home = Wanderer.HomeVillage();
            if (home == null)
            {
                GUILayout.Label("You need a village first. Build a Village Totem.", _small);
                return;
            }
            // These checks mirror the wanderer recruit section, with an extra rule that the camp
            // can spare someone.
            bool mayRecruit = home.Can(me, VillagePerm.Recruit);
            int beds = Wanderer.FreeBeds(home);
            Wanderer.FoodIn(home);
            int popNow = Wanderer.VillagersIn(home);
            bool needsBed = Wanderer.NeedsBed(home);
            bool roomForFood = true, roomForTools = true;
            // A camp with fewer than two people cannot give anyone up.
            bool campCanSpare = camp.People >= 2;
            bool keen = rep >= CampConfig.RecruitRep.Value;
            // Recruiting from a camp costs half as much again as a wanderer. For example, a
            // wanderer price of 20 becomes 30 coins.
            int price = Mathf.RoundToInt(Wanderer.Price(v) * 1.5f);
            Check(mayRecruit, mayRecruit ? "You may recruit for " + home.Name : "The leader of " + home.Name + " hasn't let you recruit");
            Check(campCanSpare, campCanSpare ? "The camp can spare someone" : "The camp can't spare anyone (too few people)");
            // A missing bed is only a note and does not block recruiting.
            if (beds <= 0)
                GUILayout.Label(needsBed ? "No free bed yet: they'll sleep by the fire till someone builds one."
                                         : "No free bed yet: they'll build one (sleeping by the fire till then).", _small);
            int cap = VillageProgress.MaxVillagers();
            // The village cap comes from progression. When it is full and another boss is left to
            // beat, the message names that boss.
            bool roomForPop = popNow < cap;
            string roomMsg = VillageProgress.NextBoss() is string nb ? " (beat " + nb + " for more)" : "";
            Check(roomForPop, roomForPop ? string.Format("Room in the village ({0}/{1} villagers)", popNow, cap)
                                         : string.Format("Room in the village: full at {0}{1}", cap, roomMsg));
            Check(keen, keen ? "The camp trusts you" : string.Format("The camp trusts you (standing {0:0} / {1:0}) — or pay them", rep, CampConfig.RecruitRep.Value));
            GUILayout.BeginHorizontal();
            // Asking for free needs enough camp reputation. Paying is offered only when reputation
            // is too low and the player holds enough coins, so at most one of the two buttons is
            // enabled at a time.
            GUI.enabled = mayRecruit && campCanSpare && roomForFood && roomForPop && roomForTools && keen;
            if (GUILayout.Button("Ask them to join", GUILayout.Width(180f), GUILayout.Height(28f)))
                RecruitFromCamp(v, camp, home, 0);
            GUI.enabled = mayRecruit && campCanSpare && roomForFood && roomForPop && roomForTools && !keen && Coins(player) >= price;
            if (GUILayout.Button(string.Format("Pay {0} coins to join", price), GUILayout.Width(200f), GUILayout.Height(28f)))
                RecruitFromCamp(v, camp, home, price);
            GUI.enabled = true;
            GUILayout.EndHorizontal();
        }

        // ---- quests ----

        /// <summary>Talking to a lost villager: choose to make them follow you home (or not).</summary>
        private static void LostWindow(VillagerCharacter v, string questId, long me)
        {
            QuestInfo q = QuestInfo.ById(questId);
            // When the quest cannot be found, the villager falls back to naming "my camp" as home.
            string home = q != null ? q.GiverName : "my camp";
            GUILayout.Label("Lost villager from " + home, _small);
            GUILayout.Space(6);
            GUILayout.Label(_line, _label);
            GUILayout.Label("\"I wandered off gathering and couldn't find the way back to " + home + ". Will you take me home?\"", _label);
            GUILayout.Space(8);
            // Only a player who holds the matching active quest can lead this villager home.
            bool held = q != null && q.Has(me) && q.State == QuestState.Active;
            if (!held)
            {
                GUILayout.Label("Take the job at " + home + " first, then come back for them.", _small);
                return;
            }
            ZNetView nv = v.GetComponent<ZNetView>();
            // KFollow stores the id of the player being followed. 0 means the villager stays put.
            long cur = v.Zdo.GetLong(QuestWorld.KFollow, 0);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(cur == Player.m_localPlayer.GetPlayerID() ? "Keep following me" : "\"Follow me home.\"",
                    GUILayout.Width(200f), GUILayout.Height(28f)))
            {
                // Ownership of the villager's network object is claimed before writing the follow
                // target.
                nv.ClaimOwnership();
                v.Zdo.Set(QuestWorld.KFollow, Player.m_localPlayer.GetPlayerID());
                _line = "\"Lead the way. I'll stay close.\"";
                // The window closes at once so the player can start leading the villager.
                Close();
                Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                    v.VillagerName + " is following you. Lead them home to " + home + ".");
                return;
            }
            if (GUILayout.Button("\"Wait here.\"", GUILayout.Width(140f), GUILayout.Height(28f)))
            {
                nv.ClaimOwnership();
                v.Zdo.Set(QuestWorld.KFollow, 0L);
                _line = "\"I'll wait. Don't be long.\"";
            }
            GUILayout.EndHorizontal();
        }

        private static void CampChat(CampInfo camp, long me)
        {
            // The in-game day number comes from network time divided by day length, rounded down.
            // For example, 2.5 days in gives day 2.
            int day = (int)(GameApi.NetTime / GameApi.DayLengthSeconds);
            // The key includes the player id, so each player earns the bonus separately. It is
            // stored on the villager spoken to, not on the camp.
            string key = "vdyn_campchat_" + me;
            ZDO z = _who.Zdo;
            // A chat on the same day does nothing, so repeated questions give the +2 camp
            // reputation only once per day per villager.
            if (z.GetInt(key, -1) == day) return;
            _who.GetComponent<ZNetView>().ClaimOwnership();
            z.Set(key, day);
            VillageNet.CampRep(camp.Id, 2f);
        }

        /// <summary>
        /// Moves a camp member into the player's village, optionally for coins.
        /// </summary>
        private static void RecruitFromCamp(VillagerCharacter v, CampInfo camp, VillageInfo village, int price)
        {
            Player player = Player.m_localPlayer;
            // Coins are checked again at click time, because the button state came from the
            // earlier layout pass.
            if (price > 0 && Coins(player) < price) return;
            v.GetComponent<ZNetView>().ClaimOwnership();
            ZDO z = v.Zdo;
            // After ownership is claimed, the villager must still belong to this camp. Otherwise
            // nothing more is changed, and no coins are taken.
            if (z.GetString(CampMaterializer.KCamp, "") != camp.Id) return;  // raced
            // Coins are only taken after the camp-membership check passes.
            if (price > 0) player.GetInventory().RemoveItem(CoinToken, price);
            z.Set(CampMaterializer.KCamp, "");
            // The new home is a random point within 3 units of the village centre on the flat
            // plane, so recruits do not all stack on one spot.
            z.Set(VillagerCharacter.KHome, village.Center + VecExt.Flat(UnityEngine.Random.insideUnitSphere) * 3f);
            // Recruits start at 70 happiness with no bed assigned.
            z.Set(VillagerCharacter.KHappy, 70f);
            VillagerCharacter.SetBed(z, null);
            // The camp loses one person and 10 reputation with this player.
            VillageNet.CampLosePerson(camp.Id);
            VillageNet.CampRep(camp.Id, -10f);  // families notice when people leave
            player.Message(MessageHud.MessageType.Center, v.VillagerName + " leaves " + camp.Name + " to join " + village.Name + "!");
            DynastyPlugin.Log.LogInfo(v.VillagerName + " left " + camp.Name + " for " + village.Name + ".");
            Close();
        }

        /// <summary>
        /// Gives a wanderer +3 reputation for chatting, at most once per in-game day per player. It
        /// uses the same day-key scheme as CampChat, with a different key.
        /// </summary>
        private static void ChatOncePerDay(VillagerCharacter v, long me)
        {
            int day = (int)(GameApi.NetTime / GameApi.DayLengthSeconds);
            string key = "vdyn_chat_" + me;
            ZDO z = v.Zdo;
            if (z.GetInt(key, -1) == day) return;
            v.GetComponent<ZNetView>().ClaimOwnership();
            z.Set(key, day);
            Wanderer.AddRep(v, me, 3f);
        }

        // ---- trade ----

        private static string CoinToken
        {
            // The inventory matches coins by the Coins prefab's shared name, so that name is the
            // token for counting and removing them. It is looked up again on every access.
            get
            {
                GameObject coins = ObjectDB.instance.GetItemPrefab("Coins");
                return coins.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
            }
        }

        private static int Coins(Player p)
            => p.GetInventory().CountItems(CoinToken);

        private static void TradeBuy(VillagerCharacter v, Player player, long me, float rep)
        {
            // Goods are stored as "prefab:left:basePrice" entries joined by ';'. Empty entries are
            // dropped when splitting.
            var goods = new List<string>(v.Zdo.GetString(Wanderer.KGoods, "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
            if (goods.Count == 0)
            {
                GUILayout.Label("\"I've nothing left to sell.\"", _small);
                return;
            }
            // Players at or above the recruit threshold get 20% off.
            float discount = rep >= RecruitConfig.RecruitRep.Value ? 0.8f : 1f;
            for (int i = 0; i < goods.Count; i++)
            {
                string[] parts = goods[i].Split(':');
                // Malformed entries and unknown prefabs are skipped and stay in the stored list
                // unchanged.
                if (parts.Length < 3) continue;
                GameObject item = ObjectDB.instance.GetItemPrefab(parts[0]);
                if (item == null) continue;
                int left = int.Parse(parts[1]);
                // The price is rounded and never drops below 1 coin. For example, a base of 7 with
                // the discount gives 5.6, which rounds to 6.
                int price = Mathf.Max(1, Mathf.RoundToInt(int.Parse(parts[2]) * discount));
                string disp = Localization.instance.Localize(item.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);

                GUILayout.BeginHorizontal();
                GUILayout.Label(string.Format("{0} ×{1}", disp, left), _small, GUILayout.Width(220f));
                // Buying needs enough coins and space in the inventory for one item.
                GUI.enabled = Coins(player) >= price && player.GetInventory().CanAddItem(item, 1);
                if (GUILayout.Button(string.Format("Buy 1 for {0}", price), GUILayout.Width(140f)))
                {
                    player.GetInventory().RemoveItem(CoinToken, price);
                    player.GetInventory().AddItem(item, 1);
                    left--;
                    // A sold-out entry becomes empty and is filtered out before saving, so the
                    // stored list only keeps goods with stock.
                    goods[i] = left > 0 ? string.Format("{0}:{1}:{2}", parts[0], left, parts[2]) : "";
                    v.GetComponent<ZNetView>().ClaimOwnership();
                    // Ownership is claimed so the updated stock can be written to the shared
                    // villager data.
                    v.Zdo.Set(Wanderer.KGoods, string.Join(";", goods.FindAll(x => x != "").ToArray()));
                    Wanderer.AddRep(v, me, 1f);
                }
                GUI.enabled = true;
                GUILayout.EndHorizontal();
            }
        }

        private static void TradeSell(VillagerCharacter v, Player player)
        {
            GameObject coins = ObjectDB.instance.GetItemPrefab("Coins");
            bool any = false;
            // Wanderer.Buys maps item prefab names to a fixed coin price per item. Items the
            // player does not hold are not listed.
            foreach (KeyValuePair<string, int> kv in Wanderer.Buys)
            {
                GameObject item = ObjectDB.instance.GetItemPrefab(kv.Key);
                if (item == null) continue;
                string token = item.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
                int have = player.GetInventory().CountItems(token);
                if (have <= 0) continue;
                any = true;
                GUILayout.BeginHorizontal();
                GUILayout.Label(string.Format("Sell {0} (you have {1})", Localization.instance.Localize(token), have), _small, GUILayout.Width(220f));
                if (GUILayout.Button(string.Format("Sell 1 for {0}", kv.Value), GUILayout.Width(140f)))
                {
                    player.GetInventory().RemoveItem(token, 1);
                    // Selling pays the full listed price in coins, one item per click, with no
                    // reputation or discount adjustment.
                    player.GetInventory().AddItem(coins, kv.Value);
                }
                GUILayout.EndHorizontal();
            }
            // The fallback line is shown only when no sellable item was listed.
            if (!any) GUILayout.Label("They'd buy meat, hides, trophies and gems if you had any.", _small);
        }

        // ---- recruitment ----

        private static void RecruitSection(VillagerCharacter v, Player player, long me, float rep)
        {
            // Recruiting always targets the player's home village. Without one, the section only
            // tells the player to build a totem.
            VillageInfo village = Wanderer.HomeVillage();
            if (village == null)
            {
                GUILayout.Label("You need a village first. Build a Village Totem.", _small);
                return;
            }
            bool mayRecruit = village.Can(me, VillagePerm.Recruit);
            int beds = Wanderer.FreeBeds(village);
            Wanderer.FoodIn(village);
            int popNow = Wanderer.VillagersIn(village);
            bool needsBed = Wanderer.NeedsBed(village);
            bool roomForFood = true, roomForTools = true;
            bool keen = rep >= RecruitConfig.RecruitRep.Value;
            // A wanderer costs their base price. A camp member costs 1.5 times that base.
            int price = Wanderer.Price(v);

            Check(mayRecruit, mayRecruit ? "You may recruit for " + village.Name : "The leader of " + village.Name + " hasn't let you recruit");
            if (beds <= 0)
                GUILayout.Label(needsBed ? "No free bed yet: they'll sleep by the fire till someone builds one."
                                         : "No free bed yet: they'll build one (sleeping by the fire till then).", _small);
            int cap = VillageProgress.MaxVillagers();
            bool roomForPop = popNow < cap;
            string roomMsg = VillageProgress.NextBoss() is string nb ? " (beat " + nb + " for more)" : "";
            Check(roomForPop, roomForPop ? string.Format("Room in the village ({0}/{1} villagers)", popNow, cap)
                                         : string.Format("Room in the village: full at {0}{1}", cap, roomMsg));
            Check(keen, keen ? "They trust you" : string.Format("They trust you (standing {0:0} / {1:0}) — or pay them", rep, RecruitConfig.RecruitRep.Value));

            GUILayout.BeginHorizontal();
            // Same button rule as the camp recruit: a free join needs trust, and a paid join needs
            // low trust and enough coins.
            GUI.enabled = mayRecruit && roomForFood && roomForPop && roomForTools && keen;
            if (GUILayout.Button("Ask them to join", GUILayout.Width(180f), GUILayout.Height(28f)))
                DoRecruit(v, village, 0);
            GUI.enabled = mayRecruit && roomForFood && roomForPop && roomForTools && !keen && Coins(player) >= price;
            if (GUILayout.Button(string.Format("Pay {0} coins to join", price), GUILayout.Width(200f), GUILayout.Height(28f)))
                DoRecruit(v, village, price);
            GUI.enabled = true;
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Draws one requirement line with a green ok tag or an orange needed tag.
        /// </summary>
        private static void Check(bool ok, string text)
            => GUILayout.Label((ok ? "<color=#c8e6a0>[ok]</color> " : "<color=#ff8866>[needed]</color> ") + text, _small);

        private static void DoRecruit(VillagerCharacter v, VillageInfo village, int price)
        {
            Player player = Player.m_localPlayer;
            // Coins are checked again at click time because the button state came from the
            // earlier layout pass, and taken only once the wanderer has joined.
            if (price > 0 && Coins(player) < price) return;   // raced
            // Coins are only taken if Wanderer.Recruit reports success, and the window closes only
            // then. A failed recruit leaves the window open with nothing spent.
            if (Wanderer.Recruit(v, village))
            {
                if (price > 0) player.GetInventory().RemoveItem(CoinToken, price);
                player.Message(MessageHud.MessageType.Center, v.VillagerName + " joins " + village.Name + "!");
                Close();
            }
        }
    }
}
