/*
 * Runs the local player's side of quest jobs at most every two seconds. For each active rescue job
 * near its loaded target, it spawns a wandering villager tagged with the job id under "vdyn_lost".
 * Owned tagged villagers within 14 m of the giving camp are reported rescued and rehomed there. It
 * also keeps minimap pins matched to a wanted set per job. OnKilled reports kills that match an
 * active hunt or bandit job. State lives in the villagers' ZDOs and in the Pins map, which
 * ResetSession empties.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using ValheimDynasty.Camps;
using ValheimDynasty.Core;
using ValheimDynasty.Raids;
using ValheimDynasty.Recruitment;
using ValheimDynasty.Villagers;
using ValheimDynasty.Villages;

namespace ValheimDynasty.Quests
{
    /// <summary>Client-side quest world logic: spawns lost villagers for rescue jobs and brings
    /// them home, keeps quest map pins current and reports kills that count for a job.</summary>
    internal static class QuestWorld
    {
        /// <summary>
        /// Holds the rescue job id of a lost villager; "" means the villager is not lost.
        /// </summary>
        public const string KLost = "vdyn_lost";
        /// <summary>
        /// Holds the player id the villager follows; 0 means none, and FollowTarget then returns
        /// null.
        /// </summary>
        public const string KFollow = "vdyn_follow";

        /// <summary>
        /// Pins this client added, keyed by quest id, so each can later be removed or replaced.
        /// </summary>
        private static readonly Dictionary<string, Minimap.PinData> Pins = new Dictionary<string, Minimap.PinData>();
        /// <summary>
        /// Reflected field; if it is not found, OnKilled finds no attacker and reports nothing.
        /// </summary>
        private static readonly FieldInfo LastHit = AccessTools.Field(typeof(Character), "m_lastHit");
        private static float _next;

        public static void Tick()
        {
            if (!QuestConfig.Enable.Value || Player.m_localPlayer == null || ZNetScene.instance == null || ZoneSystem.instance == null) return;
            if (Time.time < _next) return;
            // Uses Time.time, so the two-second interval follows scaled game time.
            _next = Time.time + 2f;
            // Each step runs under its own Safe.Run, so a failure in Rescue does not stop the pin
            // update.
            Safe.Run("QuestWorld.Rescue", Rescue);
            Safe.Run("QuestWorld.Pins", UpdatePins);
        }

        public static void ResetSession()
        {
            // Drops the stored references without calling RemovePin on the map.
            Pins.Clear();
        }

        /// <summary>Id of the rescue job this villager is the lost one of, or "".</summary>
        public static string LostQuest(VillagerCharacter v)
        {
            if (v == null || v.Zdo == null) return "";
            return v.Zdo.GetString(KLost, "");
        }

        private static void Rescue()
        {
            Player player = Player.m_localPlayer;
            long playerId = player.GetPlayerID();

            // spawn the lost villager once a rescue target is near and loaded
            foreach (QuestInfo quest in QuestInfo.All())
            {
                if (quest.Type != QuestType.Rescue || quest.State != QuestState.Active || !quest.Has(playerId)) continue;
                Vector3 offset = quest.Target - player.transform.position;
                offset.y = 0f;
                // Distance is horizontal: a target 100 m away, or one in an unloaded zone, waits,
                // so the villager is only placed on loaded ground.
                if (offset.magnitude > 90f || !ZoneSystem.instance.IsZoneLoaded(quest.Target)) continue;

                // Any villager already tagged with this job id counts as present, which keeps each
                // tick from spawning duplicates.
                bool present = false;
                foreach (VillagerCharacter v in VillagerCharacter.All)
                {
                    if (LostQuest(v) == quest.Id) { present = true; break; }
                }
                if (present) continue;

                Vector3 at = quest.Target;
                // Places the villager 0.3 m above the ground height at the target.
                at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.3f;
                VillagerCharacter lost = VillagerPrefab.Spawn(at, at);
                // A failed spawn leaves nothing tagged, so the next tick tries again.
                if (lost == null) continue;
                Wanderer.MakeWanderer(lost);
                // This tag is what the presence check above and the homecoming loop below look
                // for.
                lost.Zdo.Set(KLost, quest.Id);
                lost.Zdo.Set(Wanderer.KGoods, "");
                DynastyPlugin.Log.LogInfo(string.Format("Lost villager {0} is waiting at {1} ({2}).", lost.VillagerName, at, quest.Title));
            }

            // owned lost villagers that reached the giver's camp are home
            foreach (VillagerCharacter v in new List<VillagerCharacter>(VillagerCharacter.All))
            {
                string questId = LostQuest(v);
                if (string.IsNullOrEmpty(questId)) continue;
                ZNetView view = v.GetComponent<ZNetView>();
                // Only the owner writes the villager's ZDO, so one peer handles each lost
                // villager.
                if (view == null || !view.IsValid() || !view.IsOwner()) continue;

                QuestInfo quest = QuestInfo.ById(questId);
                // If the job is gone or failed, the villager loses its tag and follow id and
                // simply keeps wandering.
                if (quest == null || quest.State == QuestState.Failed)
                {
                    MakeWandererAgain(v);
                    continue;
                }
                CampInfo camp = CampInfo.ById(quest.GiverId);
                // If the giver id names no camp, the villager is released the same way.
                if (camp == null)
                {
                    MakeWandererAgain(v);
                    continue;
                }
                Vector3 offset = camp.Center - v.transform.position;
                offset.y = 0f;
                // Home means within 14 m horizontally of the camp center; at 20 m the villager
                // keeps going.
                if (offset.magnitude > 14f) continue;

                // The rescue is reported before the tag is cleared; with the tag gone, the next
                // tick does not report it again.
                QuestNet.Rescued(questId);
                ZDO zdo = v.Zdo;
                zdo.Set(KLost, "");
                zdo.Set(KFollow, 0L);
                // Clears the lost, follow and wanderer state, then binds the villager to the camp
                // with its center as home.
                zdo.Set(Wanderer.KWanderer, false);
                zdo.Set(Wanderer.KDest, Vector3.zero);
                zdo.Set(CampMaterializer.KCamp, camp.Id);
                zdo.Set(VillagerCharacter.KHome, camp.Center);
                player.Message(MessageHud.MessageType.Center, v.VillagerName + " is home at " + camp.Name + "!");
            }
        }

        private static void MakeWandererAgain(VillagerCharacter v)
        {
            // Only the tag and follow id are cleared; the wanderer state set at spawn stays.
            v.Zdo.Set(KLost, "");
            v.Zdo.Set(KFollow, 0L);
        }

        /// <summary>The player this villager is following, or null.</summary>
        public static Player FollowTarget(VillagerCharacter v)
        {
            long followId = v.Zdo != null ? v.Zdo.GetLong(KFollow, 0L) : 0L;
            if (followId == 0L) return null;
            // Null if the followed player is not among the players known to this client.
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p != null && p.GetPlayerID() == followId) return p;
            }
            return null;
        }

        private static void UpdatePins()
        {
            Minimap map = Minimap.instance;
            if (map == null) return;
            long playerId = Player.m_localPlayer.GetPlayerID();

            // Desired pins per quest id: position and label.
            var wanted = new Dictionary<string, KeyValuePair<Vector3, string>>();
            foreach (QuestInfo quest in QuestInfo.All())
            {
                if (!quest.Has(playerId)) continue;
                if (quest.State == QuestState.Active && quest.Type == QuestType.Rescue)
                {
                    wanted[quest.Id] = new KeyValuePair<Vector3, string>(quest.Target, "Lost villager last seen");
                }
                else if (quest.State == QuestState.Active && quest.Type == QuestType.Bandits)
                {
                    wanted[quest.Id] = new KeyValuePair<Vector3, string>(quest.Target, "Job: bandits");
                }
                else if (quest.CanClaim(playerId) || (quest.State == QuestState.Active && quest.Type == QuestType.Deliver))
                {
                    Vector3 at;
                    if (GiverPos(quest, out at))
                        wanted[quest.Id] = new KeyValuePair<Vector3, string>(at, quest.CanClaim(playerId) ? "Job: collect reward" : "Job: deliver here");
                }
            }

            foreach (string id in new List<string>(Pins.Keys))
            {
                // A pin stays only while it is still wanted with the same label. A change from
                // "Job: deliver here" to "Job: collect reward" removes it, and the loop below adds
                // the new one.
                if (wanted.ContainsKey(id) && Pins[id].m_name == wanted[id].Value) continue;
                map.RemovePin(Pins[id]);
                Pins.Remove(id);
            }

            foreach (var kv in wanted)
            {
                if (!Pins.ContainsKey(kv.Key))
                    Pins[kv.Key] = map.AddPin(kv.Value.Key, Minimap.PinType.Icon3, kv.Value.Value, false, false, 0L, default(Splatform.PlatformUserID));
            }
        }

        /// <summary>Position of the camp or village that gave the job.</summary>
        public static bool GiverPos(QuestInfo q, out Vector3 at)
        {
            at = Vector3.zero;
            // 'c' marks a camp giver; every other kind is looked up as a village.
            if (q.GiverKind == 'c')
            {
                CampInfo camp = CampInfo.ById(q.GiverId);
                if (camp == null) return false;
                at = camp.Center;
                return true;
            }
            VillageInfo village = VillageInfo.ById(q.GiverId);
            if (village == null) return false;
            at = village.Center;
            return true;
        }

        /// <summary>Reports a kill by a player when it counts for one of their active hunt or bandit jobs.</summary>
        public static void OnKilled(Character dead)
        {
            if (dead == null || dead is Player || !QuestConfig.Enable.Value) return;
            HitData hit = LastHit != null ? LastHit.GetValue(dead) as HitData : null;
            Player killer = hit != null ? hit.GetAttacker() as Player : null;
            if (killer == null) return;
            long killerId = killer.GetPlayerID();
            // A killer with id 0 cannot match any job's participants, so nothing is reported.
            if (killerId == 0L) return;

            string prefab = Utils.GetPrefabName(dead.gameObject);
            bool counts = false;
            foreach (QuestInfo quest in QuestInfo.All())
            {
                if (quest.State != QuestState.Active || !quest.Has(killerId)) continue;
                // Hunt jobs match the dead creature's prefab name, while bandit jobs match any
                // bandit kill.
                if ((quest.Type == QuestType.Hunt && quest.Item == prefab) || (quest.Type == QuestType.Bandits && prefab == BanditPrefab.Name))
                {
                    counts = true;
                    break;
                }
            }
            if (!counts) return;
            // One report per kill, even when several of the killer's jobs match; the loop only
            // decides whether to report.
            QuestNet.Kill(prefab, dead.transform.position, killerId);
        }
    }
}
