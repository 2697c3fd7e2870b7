/*
 * Runs the Jobs window. Tick toggles it on the configured key while a local player exists and the
 * feature is enabled. Draw, called on each GUI pass while the window is open, prepares styles,
 * frees the cursor and shows the window. Window lists the player's jobs and any active shared jobs
 * they have not taken; Row draws each job and sends button presses to QuestNet. Every path that
 * closes the window by hand calls VillageScreen.AfterWindow.
 */
using System.Collections.Generic;
using UnityEngine;
using ValheimDynasty.Camps;
using ValheimDynasty.Core;
using ValheimDynasty.Villages;

namespace ValheimDynasty.Quests;

/// <summary>
/// The "Jobs" window: your jobs, shared jobs you can join, and claim buttons.
/// Row() draws a single job and can be used elsewhere too.
/// </summary>
internal static class QuestLog
{
    private static bool _open;
    public static bool IsOpen => _open;
    /// <summary>
    /// AfterWindow is called only when the window was actually open.
    /// </summary>
    public static void Close() { if (_open) VillageScreen.AfterWindow(); _open = false; }
    private static Vector2 _scroll;
    private static Rect _rect = new Rect(0, 0, 640, 480);

    private static GUIStyle _label, _small, _header, _window, _box;

    public static void Tick()
    {
        // Losing the local player forces the window shut without calling AfterWindow.
        if (Player.m_localPlayer == null) { _open = false; return; }
        if (!QuestConfig.Enable.Value) return;
        // The key is ignored while the console is visible or chat has focus, so typing does not
        // toggle the window.
        if (Input.GetKeyDown(QuestConfig.LogKey.Value) && !Console.IsVisible() &&
            (Chat.instance == null || !Chat.instance.HasFocus()))
        {
            _open = !_open;
            if (!_open) VillageScreen.AfterWindow();
            // The window is centred each time it opens. Dragging only moves it until it is next
            // closed.
            if (_open) { _rect.x = (Screen.width - _rect.width) / 2f; _rect.y = (Screen.height - _rect.height) / 2f; }
        }
    }

    private static Texture2D Solid(Color c) => UiTex.Solid(c);

    public static void Styles()
    {
        // Styles are built once and rebuilt only when UiTex.Lost reports the window style as lost.
        if (_label != null && !UiTex.Lost(_window)) return;
        _label = new GUIStyle(GUI.skin.label) { fontSize = 15, richText = true, wordWrap = true, normal = { textColor = new Color(.95f, .90f, .80f) } };
        _small = new GUIStyle(_label) { fontSize = 13, normal = { textColor = new Color(.78f, .74f, .66f) } };
        _header = new GUIStyle(_label) { fontSize = 22, fontStyle = FontStyle.Bold, normal = { textColor = new Color(1f, .85f, .55f) } };
        _window = new GUIStyle(GUI.skin.window) { padding = new RectOffset(14, 14, 12, 12) };
        _window.normal.background = Solid(new Color(.11f, .09f, .07f, .98f));
        _window.onNormal.background = _window.normal.background;
        _box = new GUIStyle(GUI.skin.box) { margin = new RectOffset(0, 0, 3, 3), padding = new RectOffset(8, 8, 6, 6) };
        _box.normal.background = Solid(new Color(1, 1, 1, 0.05f));
    }

    public static void Draw()
    {
        if (!_open) return;
        Styles();
        Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
        // The window uses a fixed id, and the returned rectangle is stored so that dragging
        // persists between frames.
        _rect = GUI.Window(32028, _rect, Window, "", _window);
    }

    private static void Window(int id)
    {
        long me = VillageInfo.LocalPlayerId;
        GUILayout.BeginHorizontal();
        GUILayout.Label("Jobs", _header);
        GUILayout.FlexibleSpace();
        if (GUILayout.Button("Close", GUILayout.Width(80), GUILayout.Height(28)))
        {
            _open = false;
            VillageScreen.AfterWindow();
        }
        GUILayout.EndHorizontal();

        _scroll = GUILayout.BeginScrollView(_scroll);
        // Mine also includes finished jobs that can still be claimed. The heading counts only
        // active ones against QuestNet.MaxActive.
        var mine = QuestInfo.Mine(me);
        GUILayout.Label($"<b>Your jobs</b> ({CountActive(mine)} / {QuestNet.MaxActive})", _label);
        if (mine.Count == 0) GUILayout.Label("No jobs yet. Talk to people at camps (or your own villagers) to find work.", _small);
        foreach (var q in mine) Row(q, false);

        // Shared jobs others posted that you could join.
        var shared = new List<QuestInfo>();
        foreach (var q in QuestInfo.All())
            if (q.State == QuestState.Active && q.Shared && !q.Has(me)) shared.Add(q);
        if (shared.Count > 0)
        {
            GUILayout.Space(8);
            GUILayout.Label("<b>Shared jobs you can join</b>", _label);
            foreach (var q in shared) Row(q, false);
        }
        GUILayout.EndScrollView();
        // The drag handle is the top 40 pixels; the large width covers the whole title area.
        GUI.DragWindow(new Rect(0, 0, 10000, 40));
    }

    private static int CountActive(List<QuestInfo> l)
    {
        int n = 0;
        foreach (var q in l) if (q.State == QuestState.Active) n++;
        return n;
    }

    /// <summary>
    /// One job, with its buttons. "talking" means the giver is right there.
    /// </summary>
    public static void Row(QuestInfo q, bool talking)
    {
        Styles();
        long me = VillageInfo.LocalPlayerId;
        var player = Player.m_localPlayer;
        // The giver counts as present when you are talking to them, or when their position is
        // known and lies within 60 units of the player.
        bool there = talking || (QuestWorld.GiverPos(q, out var gp) && Vector3.Distance(gp, player.transform.position) < 60f);
        // For example, Expires 12 on day 10 gives "2 day(s) left". Zero or below shows "last day".
        long daysLeft = q.Expires - GameCalendar.Day;

        GUILayout.BeginVertical(_box);
        string state = q.State == QuestState.Open ? "" :
            q.CanClaim(me) ? " <color=#c8e6a0>(done: collect your reward)</color>" :
            q.State == QuestState.Done ? " <color=#bbbbbb>(done)</color>" :
            q.State == QuestState.Failed ? " <color=#ff8866>(ran out of time)</color>" : "";
        GUILayout.Label($"<b>{q.Title}</b>{state}", _label);
        string share = q.Shared ? $" · shared, {q.Players.Count} on it" : "";
        GUILayout.Label($"Reward: {q.RewardText} · " +
            (q.State == QuestState.Open ? "" : $"progress {q.ProgressText} · ") +
            (daysLeft > 0 ? $"{daysLeft} day(s) left" : "last day") + share, _small);
        if (q.Type == QuestType.Rescue && q.State == QuestState.Active)
            GUILayout.Label("Go to the marker on your map, talk to them, and ask them to follow you home.", _small);
        if (q.Type == QuestType.Bandits && q.State == QuestState.Active)
            GUILayout.Label("The bandit camp is marked on your map.", _small);

        GUILayout.BeginHorizontal();
        // The branches are checked in order: open, someone else's shared job, your own active job,
        // then a claimable reward. A job matching none of them gets no buttons.
        if (q.State == QuestState.Open)
        {
            // Taking a job needs an actual conversation with the giver; being nearby is not
            // enough. GUI.enabled is reset afterwards so later controls stay clickable.
            GUI.enabled = talking;
            if (GUILayout.Button("Take it", GUILayout.Width(110))) QuestNet.Accept(q.Id, false);
            if (GUILayout.Button("Take it (shared)", GUILayout.Width(150))) QuestNet.Accept(q.Id, true);
            GUI.enabled = true;
        }
        else if (q.State == QuestState.Active && !q.Has(me) && q.Shared)
        {
            // Someone else's shared job: join in.
            if (GUILayout.Button("Join", GUILayout.Width(110))) QuestNet.Join(q.Id);
        }
        else if (q.State == QuestState.Active && q.Has(me))
        {
            if (q.Type == QuestType.Deliver)
            {
                // Hand over as many as you carry, up to what is still needed.
                var pref = ObjectDB.instance.GetItemPrefab(q.Item);
                string name = pref != null ? pref.GetComponent<ItemDrop>().m_itemData.m_shared.m_name : "";
                int have = pref != null ? player.GetInventory().CountItems(name, -1, false) : 0;
                // For example, carrying 7 when Count is 10 and Progress is 6 gives 4.
                int give = Mathf.Min(have, q.Count - q.Progress);
                GUI.enabled = there && give > 0;
                if (GUILayout.Button(!there ? "Hand over (go to them)" : give > 0 ? $"Hand over {give}" : "You have none", GUILayout.Width(190)))
                {
                    // The items are removed from the local inventory first, and then the delivery
                    // is reported.
                    player.GetInventory().RemoveItem(name, give);
                    QuestNet.Deliver(q.Id, give);
                }
                GUI.enabled = true;
            }
            if (GUILayout.Button("Drop job", GUILayout.Width(100))) QuestNet.Abandon(q.Id);
        }
        else if (q.CanClaim(me))
        {
            // Collecting needs the giver present, the same rule as handing over items.
            GUI.enabled = there;
            if (GUILayout.Button(there ? "Collect reward" : "Collect reward (go to them)", GUILayout.Width(220))) QuestNet.Claim(q.Id);
            GUI.enabled = true;
        }
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
        GUILayout.EndVertical();
    }
}
