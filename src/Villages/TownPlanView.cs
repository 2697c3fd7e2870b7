using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using ValheimDynasty.Core;
using ValheimDynasty.Recruitment;
using ValheimDynasty.Villagers;

namespace ValheimDynasty.Villages
{
    /// <summary>
    /// The town plan as the player sees it: the buildings Blueprints plans for a village, what
    /// stands of each, the leader's edits to them, and their outlines drawn in town while the
    /// hammer is out.
    /// </summary>
    internal static class TownPlanView
    {
        /// <summary>One building of the plan as the Buildings tab lists it.</summary>
        internal sealed class Entry
        {
            /// <summary>The site's edit key, such as "workshop", "hut", "house0" or "store1".</summary>
            public string Key;
            public string Name;
            public bool Cancelled;
            /// <summary>Parts standing, of Total in the plan.</summary>
            public int Built;
            public int Total;
            public string State;
            public bool Started;
        }

        private sealed class Outline
        {
            public string Name;
            public Vector3[] Corners;
            public Vector3 Label;
        }

        private sealed class ViewCache
        {
            public float At;
            public string Edits;
            public List<Entry> Entries;
            public List<Outline> Outlines;
        }

        /// <summary>How long a village's entries and outlines are reused: OnGUI runs several times a frame.</summary>
        private const float CacheSeconds = 1f;
        /// <summary>Metres between the dots of an outline.</summary>
        private const float DotStep = 1f;

        private static readonly Dictionary<string, ViewCache> Cache = new Dictionary<string, ViewCache>();
        private static GUIStyle _label;

        /// <summary>One entry per planned building of the village, then the removed ones so they can be
        /// put back; empty while the village has no ground height yet.</summary>
        public static List<Entry> Entries(VillageInfo v)
        {
            return CacheOf(v).Entries;
        }

        /// <summary>Applies an edit to one building of the plan and sends the whole plan's edits to the
        /// server, which keeps them if the sender leads the village.</summary>
        public static void Change(VillageInfo v, string key, Action<Blueprints.PlanEdit> edit)
        {
            if (v == null || string.IsNullOrEmpty(key) || edit == null) return;
            Dictionary<string, Blueprints.PlanEdit> edits = Blueprints.ParseEdits(ModData.Get(Blueprints.EditKey(v.Id)));
            Blueprints.PlanEdit e;
            if (!edits.TryGetValue(key, out e)) edits[key] = e = new Blueprints.PlanEdit();
            edit(e);
            // The entries are read again once the server has put the new edits in ModData.
            VillageNet.SetPlan(v.Id, Blueprints.EncodeEdits(edits));
        }

        /// <summary>Draws each planned building's outline and name on screen while the local player is
        /// in one of their villages with the hammer in hand, or has the Buildings tab open.</summary>
        public static void Draw()
        {
            Player p = Player.m_localPlayer;
            Camera cam = Camera.main;
            if (p == null || cam == null) return;
            VillageInfo v = VillageInfo.At(p.transform.position);
            if (v == null) return;
            long me = VillageInfo.LocalPlayerId;
            bool theirs = v.IsLeader(me) || v.IsMember(me);
            if (!VillageScreen.BuildingsTabOpen && !(theirs && HoldsHammer(p))) return;
            List<Outline> outlines = CacheOf(v).Outlines;
            if (outlines.Count == 0) return;
            if (_label == null)
                _label = new GUIStyle(GUI.skin.label) { fontSize = 14, alignment = TextAnchor.MiddleCenter, normal = { textColor = new Color(1f, 0.85f, 0.55f) } };

            // GUI.color is global, so it is put back afterwards.
            Color saved = GUI.color;
            foreach (Outline o in outlines)
            {
                GUI.color = new Color(1f, 0.85f, 0.4f, 0.8f);
                for (int i = 0; i < 4; i++)
                {
                    Vector3 a = o.Corners[i], b = o.Corners[(i + 1) % 4];
                    int steps = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(a, b) / DotStep));
                    for (int k = 0; k < steps; k++)
                    {
                        Vector2 at;
                        if (OnScreen(cam, Vector3.Lerp(a, b, k / (float)steps), out at))
                            GUI.DrawTexture(new Rect(at.x - 2f, at.y - 2f, 4f, 4f), Texture2D.whiteTexture);
                    }
                }
                GUI.color = saved;
                Vector2 mid;
                if (OnScreen(cam, o.Label, out mid)) GUI.Label(new Rect(mid.x - 100f, mid.y - 12f, 200f, 24f), o.Name, _label);
            }
            GUI.color = saved;
        }

        /// <summary>The village's entries and outlines, read again after a second or as soon as its edits change.</summary>
        private static ViewCache CacheOf(VillageInfo v)
        {
            string edits = ModData.Get(Blueprints.EditKey(v.Id)) ?? "";
            ViewCache c;
            if (Cache.TryGetValue(v.Id, out c) && c.Edits == edits && Time.time - c.At < CacheSeconds) return c;
            // Blueprints keeps its sites for a few seconds; after an edit they must be laid out anew.
            if (c != null && c.Edits != edits) Blueprints.ForgetPlans();
            c = new ViewCache { At = Time.time, Edits = edits, Entries = new List<Entry>(), Outlines = new List<Outline>() };
            Cache[v.Id] = c;
            Fill(v, edits, c);
            return c;
        }

        private static void Fill(VillageInfo v, string edits, ViewCache c)
        {
            float height;
            if (ZoneSystem.instance == null || !VillageGround.Target(v, out height)) return;
            // Laid out as the builders lay it out: a bed for each of the town's people.
            int beds = Blueprints.BedsWanted(v, Wanderer.VillagersIn(v));
            Dictionary<string, Blueprints.PlanEdit> moves = Blueprints.ParseEdits(edits);
            var listed = new HashSet<string>();
            foreach (Blueprints.Site s in Blueprints.Sites(v.Center, height, beds))
            {
                // Old buildings marked for taking down have no key and nothing to edit.
                if (s.Key == null || s.Plan.Parts.Count == 0 || !listed.Add(s.Key)) continue;
                int built = 0;
                foreach (Blueprints.Part part in s.Plan.Parts)
                    if (Standing(part, s.World(part))) built++;
                Blueprints.PlanEdit e;
                moves.TryGetValue(s.Key, out e);
                string name = NameOf(s.Key, s.Plan);
                c.Entries.Add(new Entry
                {
                    Key = s.Key, Name = name, Built = built, Total = s.Plan.Parts.Count,
                    Started = s.Started, State = StateOf(v, s, built, e),
                });
                c.Outlines.Add(OutlineOf(s, name));
            }
            foreach (string key in Blueprints.CancelledKeys(v))
                if (listed.Add(key))
                    c.Entries.Add(new Entry { Key = key, Name = NameOf(key, null), Cancelled = true, State = "removed from the plan" });
        }

        /// <summary>A part counts as standing when its piece, or one of its stand-ins, is at its spot.</summary>
        private static bool Standing(Blueprints.Part part, Vector3 at)
        {
            if (VillageLayout.Built(part.Prefab, at, false)) return true;
            foreach (string alt in part.Alt)
                if (VillageLayout.Built(alt, at, false)) return true;
            return false;
        }

        private static string StateOf(VillageInfo v, Blueprints.Site s, int built, Blueprints.PlanEdit e)
        {
            string state = built >= s.Plan.Parts.Count ? "built"
                : s.Started ? "being built"
                : !TownClearing.SiteClear(v, s) ? "not started: things in the way"
                : Blueprints.SiteReady(s) ? "not started: ground ready"
                : "not started: waiting for level ground";
            if (e == null) return state;
            var c = CultureInfo.InvariantCulture;
            if (e.Dx != 0f || e.Dz != 0f)
                state += " · moved " + e.Dx.ToString("+0.#;-0.#;0", c) + " m across, " + e.Dz.ToString("+0.#;-0.#;0", c) + " m along";
            if (e.Rot != 0f) state += " · turned " + e.Rot.ToString("0", c) + "°";
            return state;
        }

        /// <summary>A readable name from the site's key: slots count from 1.</summary>
        private static string NameOf(string key, Blueprints.Plan plan)
        {
            int n;
            if (key.StartsWith("house") && int.TryParse(key.Substring(5), out n))
                return "Longhouse " + (n + 1) + (plan != null && plan.Length > 0 ? " (" + plan.Length + " m)" : "");
            if (key.StartsWith("store") && int.TryParse(key.Substring(5), out n))
                return "Storehouse " + (n + 1);
            if (key == "workshop") return "Workshop";
            if (key == "hut") return "Hut";
            return key;
        }

        /// <summary>The footprint's four corners at floor height, and a spot above its middle for the name.</summary>
        private static Outline OutlineOf(Blueprints.Site s, string name)
        {
            float hx = s.Plan.Half.x, hz = s.Plan.Half.y, y = s.Floor;
            var corners = new[] { new Vector3(-hx, 0f, -hz), new Vector3(hx, 0f, -hz), new Vector3(hx, 0f, hz), new Vector3(-hx, 0f, hz) };
            for (int i = 0; i < 4; i++)
            {
                corners[i] = s.Pos + s.Rot * corners[i];
                corners[i].y = y;
            }
            Vector3 label = s.Pos;
            label.y = y + 1.5f;
            return new Outline { Name = name, Corners = corners, Label = label };
        }

        /// <summary>Where a world point shows in GUI coordinates, false when it is behind the camera.</summary>
        private static bool OnScreen(Camera cam, Vector3 w, out Vector2 at)
        {
            Vector3 p = cam.WorldToScreenPoint(w);
            // The screen's y runs up from the bottom, the GUI's down from the top.
            at = new Vector2(p.x, Screen.height - p.y);
            return p.z > 0f;
        }

        /// <summary>The hammer in the player's hand.</summary>
        private static bool HoldsHammer(Player p)
        {
            // GetCurrentWeapon passes tools over, so the equipped flag of the pack's items is read.
            foreach (ItemDrop.ItemData item in p.GetInventory().GetAllItems())
                if (item.m_equipped && item.m_dropPrefab != null && item.m_dropPrefab.name == "Hammer") return true;
            return false;
        }
    }
}
