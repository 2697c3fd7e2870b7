using System;
using System.Collections.Generic;
using UnityEngine;
using ValheimDynasty.Camps;
using ValheimDynasty.Quests;
using ValheimDynasty.Villagers;

namespace ValheimDynasty.Recruitment
{
    // Living roads: wandering traders and camps on your map, and a notice when one passes close.
    internal static class WandererPins
    {
        /// <summary>
        /// Pins are keyed by the character. Notices are keyed by ZDOID and never cleared, so each
        /// notice shows at most once per wanderer while the game runs.
        /// </summary>
        private static readonly Dictionary<VillagerCharacter, Minimap.PinData> Pins =
            new Dictionary<VillagerCharacter, Minimap.PinData>();
        private static readonly HashSet<ZDOID> Announced = new HashSet<ZDOID>();
        private static readonly HashSet<ZDOID> Greeted = new HashSet<ZDOID>();

        private sealed class CampPin { public string Title; public Minimap.PinData Pin; }
        private static readonly Dictionary<string, CampPin> CampPins =
            new Dictionary<string, CampPin>();

        private static float _next;
        private static Minimap _map;

        public static void Tick()
        {
            // Runs at most every 1.5 seconds.
            if (Time.time < _next) return;
            _next = Time.time + 1.5f;
            Player p = Player.m_localPlayer;
            Minimap mm = Minimap.instance;
            if (mm != _map)
            {
                // The stored pin references go with the map they were put on, so nothing is removed
                // later through a stale map.
                Pins.Clear();
                CampPins.Clear();
                _map = mm;
            }
            // Without a player (dead, not yet back) the map keeps its pins, and they stay tracked.
            if (p == null || mm == null) return;

            var live = new HashSet<VillagerCharacter>();
            foreach (VillagerCharacter wv in VillagerCharacter.All)
            {
                if (wv == null || wv.IsDead() || !wv.IsWanderer) continue;
                // One spawned this frame has no name until its Start; the notice is never repeated.
                if (!wv.Zdo.GetBool(VillagerCharacter.KInit, false)) continue;
                // Wanderers that have a lost-villager quest get no trader pin.
                if (!string.IsNullOrEmpty(QuestWorld.LostQuest(wv))) continue;
                float d = Vector3.Distance(wv.transform.position, p.transform.position);
                if (d > 300f) continue;
                live.Add(wv);

                Minimap.PinData pin;
                // The old pin is removed and a new one added each pass, so the pin follows the
                // wanderer.
                if (Pins.TryGetValue(wv, out pin)) mm.RemovePin(pin);
                Pins[wv] = mm.AddPin(wv.transform.position, Minimap.PinType.Icon3, "Wandering trader: " + wv.VillagerName, false, false, 0L, default(Splatform.PlatformUserID));

                ZDOID id = wv.GetComponent<ZNetView>().GetZDO().m_uid;
                // Announced at 120 m, greeted at 20 m. Both need the wanderer within the 300 m pin
                // range.
                if (d < 120f && Announced.Add(id))
                    p.Message(MessageHud.MessageType.Center, wv.VillagerName + ", a wandering trader, is passing nearby. Look for them on your map.");
                if (d < 20f && Greeted.Add(id))
                    p.Message(MessageHud.MessageType.TopLeft, "Walk up to " + wv.VillagerName + " and press E to talk, trade or recruit.");
            }

            // Camps within reach get a map pin, and a notice the first time they are found.
            foreach (CampInfo c in CampInfo.All())
            {
                Vector3 to = c.Center - p.transform.position; to.y = 0;
                // Camps beyond 500 m horizontally are skipped until first pinned. After that they
                // keep their pin at any distance.
                if (to.magnitude > 500f && !CampPins.ContainsKey(c.Id)) continue;
                string title = "Camp: " + c.Title;
                CampPin cur;
                // A camp's pin is rebuilt only when its title changes. The "found" notice only
                // comes with the first pin.
                if (!CampPins.TryGetValue(c.Id, out cur) || cur.Title != title)
                {
                    if (cur != null && cur.Pin != null) mm.RemovePin(cur.Pin);
                    CampPins[c.Id] = new CampPin { Title = title, Pin = mm.AddPin(c.Center, c.Hostile ? Minimap.PinType.Icon2 : Minimap.PinType.Icon1, title, false, false, 0L, default(Splatform.PlatformUserID)) };
                    if (cur == null) p.Message(MessageHud.MessageType.TopLeft, "You found " + c.Title + ".");
                }
            }

            // Keys are gathered first because removing from a dictionary while enumerating it
            // throws.
            var gone = new List<VillagerCharacter>();
            foreach (var kv in Pins)
                if (!live.Contains(kv.Key)) gone.Add(kv.Key);
            foreach (VillagerCharacter v in gone)
            {
                if (Pins[v] != null) mm.RemovePin(Pins[v]);
                Pins.Remove(v);
            }
        }
    }
}
