/*
 * Carries village and camp changes from clients to the server and applies them there. Each public
 * sender packs an action code, a target id and any action-specific fields, then sends them on the
 * village RPC. ServerHandle resolves the sender to a player ID and routes by action code range to
 * QuestNet, CampHandle or its own village cases. It checks permissions and writes results through
 * ModData.ServerApply. Cached village and camp views are invalidated before and after handling so
 * every check reads current ModData, and each sender's field order must match the order the server
 * reads them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ValheimDynasty.Camps;
using ValheimDynasty.Core;
using ValheimDynasty.Net;
using ValheimDynasty.Quests;
using UnityEngine;

namespace ValheimDynasty.Villages
{
    /// <summary>Village sync over the reliable village RPC. Clients send requests; the server validates
    ///  them and merges the result back as ModData, which is rebroadcast to every player.
    ///  Server checks always work off the sender's playerID.</summary>
    internal static class VillageNet
    {
        /// <summary>
        /// Byte codes sent on the wire. ServerHandle routes by range: codes from 30 up (quests,
        /// treasury, tax, posting) go to QuestNet, 20 to 29 go to CampHandle, and anything lower is
        /// a village action. Renumbering a member therefore changes where it is handled.
        /// </summary>
        internal enum Action : byte
        {
            Found = 1, Rename = 2, Invite = 3, Kick = 4, Leave = 5,
            SetPerms = 6, Disband = 7,
            /// <summary>
            /// RaidDone is 22, inside the camp range, so it reaches CampHandle even though it
            /// carries a village id.
            /// </summary>
            CampRep = 20, CampLosePerson = 21, CampWar = 26, CampBuilt = 27, RaidDone = 22,
            CampTakeStock = 23, CampSimDays = 24, CampRegen = 25,
            VillageStats = 8, VillageKnow = 10, VillageLevel = 11, SetBuild = 12, SetPlan = 13,
            QuestAccept = 30, QuestJoin = 31, QuestDeliver = 32, QuestKill = 33, QuestRescued = 34,
            QuestClaim = 35, QuestAbandon = 36,
            TreasuryTake = 40, SetTaxRate = 41, QuestPost = 45,
        }

        public static void CampRep(string campId, float delta)
        {
            var p = NetSync.BeginVillage(Action.CampRep, campId); p.Write(delta); NetSync.SendVillage(p);
        }

        public static void CampLosePerson(string campId)
        {
            NetSync.SendVillage(NetSync.BeginVillage(Action.CampLosePerson, campId));
        }

        public static void CampBuilt(string campId, int stage)
        {
            var p = NetSync.BeginVillage(Action.CampBuilt, campId); p.Write(stage); NetSync.SendVillage(p);
        }

        public static void CampWar(string campId, int fighters)
        {
            var p = NetSync.BeginVillage(Action.CampWar, campId); p.Write(fighters); NetSync.SendVillage(p);
        }

        public static void RaidDone(string villageId)
        {
            NetSync.SendVillage(NetSync.BeginVillage(Action.RaidDone, villageId));
        }

        public static void CampTakeStock(string campId)
        {
            NetSync.SendVillage(NetSync.BeginVillage(Action.CampTakeStock, campId));
        }

        /// <summary>
        /// The empty id means the simulation covers every camp; the server's admin check looks at
        /// the sending session, not the id.
        /// </summary>
        public static void CampSimDays(int days)
        {
            var p = NetSync.BeginVillage(Action.CampSimDays, ""); p.Write(days); NetSync.SendVillage(p);
        }

        public static void CampRegen()
        {
            NetSync.SendVillage(NetSync.BeginVillage(Action.CampRegen, ""));
        }

        /// <summary>
        /// Server-side camp handler. sender is the network session and is used only for the admin
        /// check; who is the resolved player ID, used for reputation and war records. Camp edits
        /// change the parsed CampInfo and write it back serialized under the camp's key.
        /// </summary>
        static void CampHandle(long sender, long who, Action action, string id, ZPackage pkg, Action<string> reply)
        {
            // Drop cached camp data so the lookups below read current ModData.
            CampInfo.Invalidate();

            if (action == Action.CampSimDays || action == Action.CampRegen)
            {
                if (!GameApi.SenderIsAdmin(sender)) { reply("Living World: only admins can do that."); return; }
                if (action == Action.CampRegen)
                {
                    // Walks a copied list while clearing each camp's stored entry.
                    foreach (var c in new List<CampInfo>(CampInfo.All()))
                        ModData.ServerApply(c.Key, null);
                    ModData.ServerApply("camps.generated", null); // so the camps generate again
                    CampInfo.Invalidate();
                    // Generate runs only after every camp key and the generated marker are
                    // cleared; the reply reports how many camps it placed.
                    reply($"Living World: placed {CampSim.Generate()} camp(s).");
                    return;
                }
                // Clamped to 1..60: a request for 100 days runs 60, one for 0 runs 1. Each camp
                // advances from its own LastDay.
                int days = Mathf.Clamp(pkg.ReadInt(), 1, 60);
                foreach (var c in new List<CampInfo>(CampInfo.All()))
                    CampSim.SimulateTo(c, c.LastDay + days);
                CampInfo.Invalidate();
                reply($"Living World: camps lived {days} more day(s).");
                return;
            }

            if (action == Action.RaidDone)
            {
                // Only clears the village's raid entry; no camp lookup is needed.
                ModData.ServerApply("raid." + id, null);
                return;
            }

            var camp = CampInfo.ById(id);
            // Unknown camp ids are dropped without a reply.
            if (camp == null) return;
            switch (action)
            {
                case Action.CampRep:
                {
                    // Each request moves reputation by at most ±50, and the total stays within
                    // ±100: rep 80 plus 40 stores 100. The "0.#" format keeps one decimal, so
                    // 12.34 is stored as "12.3".
                    float d = Mathf.Clamp(pkg.ReadSingle(), -50f, 50f);
                    float v = Mathf.Clamp(CampInfo.Rep(id, who) + d, -100f, 100f);
                    ModData.ServerApply(CampInfo.RepKey(id, who),
                        v.ToString("0.#", CultureInfo.InvariantCulture));
                    break;
                }
                case Action.CampLosePerson:
                {
                    // Population never drops below zero.
                    camp.People = Mathf.Max(0, camp.People - 1);
                    // A hostile camp emptied of people falls only once; the ruin-key check stops a
                    // later loss from rewriting the ruin timer or logging again.
                    if (camp.People == 0 && camp.Hostile && string.IsNullOrEmpty(ModData.Get(ValheimDynasty.Camps.CampWar.RuinKey(camp.Id))))
                    {
                        // The fall clears the war record and starts the ruin countdown at the
                        // configured RuinDays.
                        ModData.ServerApply("vwar." + camp.Id, null);
                        ModData.ServerApply(ValheimDynasty.Camps.CampWar.RuinKey(camp.Id), CampConfig.RuinDays.Value.ToString());
                        DynastyPlugin.Log.LogInfo(camp.Name + " has fallen.");
                    }
                    ModData.ServerApply(camp.Key, camp.Serialize());
                    break;
                }
                case Action.CampBuilt:
                {
                    // Stage is clamped to -1..3 and stored only when higher than the current built
                    // stage.
                    int s = Mathf.Clamp(pkg.ReadInt(), -1, 3);
                    if (s > CampTown.BuiltStage(camp)) // never goes backwards
                        ModData.ServerApply(CampTown.BuiltKey(camp.Id), s.ToString());
                    break;
                }
                case Action.CampWar:
                {
                    // A camp already at war ignores further declarations, so the fighter count and
                    // reputation penalties apply once.
                    if (camp.Hostile) break;
                    // Fighters, clamped to 1..30, replace the camp's population.
                    int fighters = Mathf.Clamp(pkg.ReadInt(), 1, 30);
                    camp.Hostile = true;
                    camp.People = fighters;
                    // vwar.<campId> records the player ID that started the war.
                    ModData.ServerApply("vwar." + camp.Id, who.ToString());
                    ModData.ServerApply(camp.Key, camp.Serialize());

                    // Every camp marks the declaring player down, by 100 at this camp and 15
                    // elsewhere, each result clamped to ±100. With rep 20 everywhere, this camp
                    // drops to -80 and the others to 5.
                    foreach (var other in new List<CampInfo>(CampInfo.All()))
                    {
                        float v = Mathf.Clamp(CampInfo.Rep(other.Id, who) - (other.Id == camp.Id ? 100f : 15f),
                            -100f, 100f);
                        ModData.ServerApply(CampInfo.RepKey(other.Id, who),
                            v.ToString("0.#", CultureInfo.InvariantCulture));
                    }
                    DynastyPlugin.Log.LogInfo($"{camp.Name} is at war with player {who} ({fighters} fighters).");
                    break;
                }
                case Action.CampTakeStock:
                {
                    // Halves food, empties wood and stone, then saves the camp.
                    camp.Food *= 0.5f; camp.Wood = 0f; camp.Stone = 0f;
                    ModData.ServerApply(camp.Key, camp.Serialize());
                    break;
                }
            }
            // Invalidate again so later reads reparse the records written above.
            CampInfo.Invalidate();
        }
        /// <summary>
        /// Writes name, center, radius and founder name in the order the Found branch of
        /// ServerHandle reads them; a null name is sent as empty.
        /// </summary>
        public static void Found(string name, Vector3 center, float radius)
        {
            var pkg = NetSync.BeginVillage(Action.Found, "");
            pkg.Write(name ?? "");
            pkg.Write(center);
            pkg.Write(radius);
            // The founder's name is carried along so the server can record it at creation.
            pkg.Write(VillageInfo.LocalPlayerName);
            NetSync.SendVillage(pkg);
        }

        public static void Rename(string id, string name)
        {
            var pkg = NetSync.BeginVillage(Action.Rename, id);
            pkg.Write(name ?? "");
            NetSync.SendVillage(pkg);
        }

        /// <summary>
        /// Both the player ID and a display name are sent; the server stores that name in the
        /// members map as given.
        /// </summary>
        public static void Invite(string id, long playerId, string name)
        {
            var pkg = NetSync.BeginVillage(Action.Invite, id);
            pkg.Write(playerId);
            pkg.Write(name ?? "");
            NetSync.SendVillage(pkg);
        }

        public static void Kick(string id, long playerId)
        {
            var pkg = NetSync.BeginVillage(Action.Kick, id);
            pkg.Write(playerId);
            NetSync.SendVillage(pkg);
        }

        public static void Leave(string id)
        {
            NetSync.SendVillage(NetSync.BeginVillage(Action.Leave, id));
        }

        /// <summary>
        /// Permissions travel as the enum's int value.
        /// </summary>
        public static void SetPerms(string id, VillagePerm perms)
        {
            var pkg = NetSync.BeginVillage(Action.SetPerms, id);
            pkg.Write((int)perms);
            NetSync.SendVillage(pkg);
        }

        /// <summary>
        /// Four values in order; the server treats the trailing mood as optional.
        /// </summary>
        public static void Stats(string id, int freeBeds, int food, int people, float mood)
        {
            var pkg = NetSync.BeginVillage(Action.VillageStats, id);
            pkg.Write(freeBeds); pkg.Write(food); pkg.Write(people); pkg.Write(mood);
            NetSync.SendVillage(pkg);
        }

        public static void SetPlan(string id, string edits)
        {
            var pkg = NetSync.BeginVillage(Action.SetPlan, id);
            pkg.Write(edits ?? "");
            NetSync.SendVillage(pkg);
        }

        public static void SetBuild(string id, bool on)
        {
            var pkg = NetSync.BeginVillage(Action.SetBuild, id);
            pkg.Write(on);
            NetSync.SendVillage(pkg);
        }

        public static void Disband(string id)
        {
            NetSync.SendVillage(NetSync.BeginVillage(Action.Disband, id));
        }

        /// <summary>Resolve the sender's playerID: the local world (offline) has no ZDOs for peers, so
        ///  its ID comes from Player.m_localPlayer; dedicated servers go through the peer's ZDO.</summary>
        private static long PlayerIdOf(long sender)
        {
            // The local session in an offline world is this process's own player.
            if (sender == GameApi.LocalSessionId && Player.m_localPlayer != null)
                return Player.m_localPlayer.GetPlayerID();
            var zn = ZNet.instance;
            var peer = zn != null ? zn.GetPeer(sender) : null;
            // 0 means the player could not be resolved; ServerHandle rejects it, so a peer without
            // a character ZDO cannot act.
            if (peer == null || ZDOMan.instance == null) return 0L;
            var zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
            if (zdo == null) return 0L;
            return zdo.GetLong("playerID", 0L);
        }

        /// <summary>Runs on the server (or the offline world). Validates against the authority's members
        ///  map and merges the result back as ModData, which the server rebroadcasts to everyone.</summary>
        internal static void ServerHandle(long sender, Action action, string id, ZPackage pkg, Action<string> reply)
        {
            // Every permission check below uses this player ID, never the session id.
            long who = PlayerIdOf(sender);
            if (who == 0L) { reply("Living World: you need to be in the world to manage a village."); return; }

            VillageInfo.Invalidate();
            // The range checks must run from high to low: quest codes (30 and up) first, then camp
            // codes (20 and up). Swapping them would send quest actions to CampHandle.
            if (action >= Action.QuestAccept) { QuestNet.ServerHandle(who, action, id, pkg, reply); return; }
            if (action >= Action.CampRep) { CampHandle(sender, who, action, id, pkg, reply); return; }

            if (action == Action.Found)
            {
                string name = pkg.ReadString();
                Vector3 center = pkg.ReadVector3();
                // Radius is clamped to 20..80, the same range as the Radius setting.
                float radius = Mathf.Clamp(pkg.ReadSingle(), 20f, 80f);
                string foundersName = pkg.ReadString();

                // One led village per player unless AllowMultiple is on.
                if (VillageInfo.LedBy(who) != null && !VillagesConfig.AllowMultiple.Value)
                {
                    reply("Living World: you already lead a village.");
                    return;
                }
                foreach (var other in VillageInfo.All())
                {
                    // Village circles may not overlap: two villages of radius 45 need their
                    // centers at least 90 m apart.
                    if (Vector3.Distance(other.Center, center) < other.Radius + radius)
                    {
                        reply("Living World: too close to " + other.Name + ".");
                        return;
                    }
                }
                foreach (var camp in CampInfo.All())
                {
                    // Camps get a 30 m margin beyond the new village's radius; the camp's own size
                    // is not used.
                    if (Vector3.Distance(camp.Center, center) < radius + 30f)
                    {
                        reply("Living World: too close to the camp " + camp.Name + ".");
                        return;
                    }
                }
                // Never on top of a landmark.
                if (Landmarks.OnTop(center, out var onWhat))
                {
                    reply("Living World: too close to " + onWhat + ". Found your village somewhere else.");
                    return;
                }

                // The id is the founder's player ID and the current UTC tick count, both in hex,
                // so one player founding twice gets distinct ids. A blank or whitespace name falls
                // back to "<founder>'s village".
                var v = new VillageInfo
                {
                    Id = who.ToString("x") + "-" + DateTime.UtcNow.Ticks.ToString("x"),
                    Name = string.IsNullOrEmpty(name.Trim()) ? foundersName + "'s village" : name,
                    Leader = who,
                    LeaderName = foundersName,
                    Center = center, Radius = radius
                };
                // The founder is the first member, keyed by player ID.
                v.Members[who] = foundersName;
                Save(v);
                DynastyPlugin.Log.LogInfo($"Village founded: {v.Name} by {foundersName} at {center}.");
                reply("Living World: founded " + v.Name + ".");
                return;
            }

            var village = VillageInfo.ById(id);
            // Every remaining action needs an existing village.
            if (village == null) { reply("Living World: that village no longer exists."); return; }

            switch (action)
            {
                case Action.Rename:
                {
                    // The payload is read before the permission check; a blank name is then
                    // ignored with no reply.
                    string newName = pkg.ReadString();
                    if (!village.IsLeader(who)) { reply("Living World: only the leader can rename the village."); return; }
                    if (string.IsNullOrEmpty(newName.Trim())) return;
                    village.Name = newName;
                    Save(village);
                    break;
                }
                case Action.Invite:
                {
                    long target = pkg.ReadLong();
                    string name = pkg.ReadString();
                    if (!village.Can(who, VillagePerm.Invite)) { reply("Living World: you're not allowed to invite players."); return; }
                    // Invites to player ID 0 or to an existing member change nothing and send no
                    // reply.
                    if (target == 0L || village.IsMember(target)) return;
                    village.Members[target] = name;
                    Save(village);
                    reply("Living World: " + name + " joined " + village.Name + ".");
                    break;
                }
                case Action.Kick:
                {
                    long target = pkg.ReadLong();
                    // Only the leader may remove members, and the leader can never be removed.
                    if (!village.IsLeader(who) || target == village.Leader) { reply("Living World: only the leader can remove members."); return; }
                    // Remove returns false for a non-member, and then nothing is saved.
                    if (village.Members.Remove(target)) Save(village);
                    break;
                }
                case Action.Leave:
                {
                    // The leader cannot leave; only Disband ends the leader's village.
                    if (village.IsLeader(who)) { reply("Living World: the leader can't leave; disband the village instead."); return; }
                    if (village.Members.Remove(who)) Save(village);
                    break;
                }
                case Action.SetPerms:
                {
                    // The int is cast straight to VillagePerm and stored as the village's member
                    // permissions.
                    var perms = (VillagePerm)pkg.ReadInt();
                    if (!village.IsLeader(who)) { reply("Living World: only the leader can change permissions."); return; }
                    village.MemberPerms = perms;
                    Save(village);
                    break;
                }
                case Action.VillageLevel:
                {
                    float h = pkg.ReadSingle();
                    if (!village.IsMember(who)) return;
                    // The first height wins: once the ground key holds a value, later requests are
                    // ignored. It is stored with up to two decimals, so 31.456 becomes "31.46".
                    if (!string.IsNullOrEmpty(ModData.Get(VillageGround.Key(village.Id)))) return; // levelled already
                    ModData.ServerApply(VillageGround.Key(village.Id),
                        h.ToString("0.##", CultureInfo.InvariantCulture));
                    DynastyPlugin.Log.LogInfo($"{village.Name} will be levelled to height {h:0.0}.");
                    return;
                }
                case Action.SetPlan:
                {
                    string edits = pkg.ReadString();
                    if (!village.IsLeader(who)) { reply("Living World: only the leader can change the town plan."); return; }
                    // An empty edit string deletes the plan key rather than storing an empty
                    // value.
                    ModData.ServerApply(Blueprints.EditKey(village.Id), string.IsNullOrEmpty(edits) ? null : edits);
                    return;
                }
                case Action.SetBuild:
                {
                    bool on = pkg.ReadBool();
                    if (!village.IsLeader(who)) { reply("Living World: only the leader can change that."); return; }
                    // Stored inverted: vnobuild.<id> is "1" while building is off and is removed
                    // when building is on.
                    ModData.ServerApply("vnobuild." + village.Id, on ? null : "1");
                    DynastyPlugin.Log.LogInfo($"{village.Name}: villagers {(on ? "build" : "don't build")}.");
                    return;
                }
                case Action.VillageKnow:
                {
                    if (!village.IsMember(who)) return; // only its members learn for a village
                    // Passes the newline-separated names on for merging into the village's
                    // knowledge.
                    VillageProgress.ServerMerge(village, pkg.ReadString());
                    return;
                }
                case Action.VillageStats:
                {
                    int beds = pkg.ReadInt();
                    int food = pkg.ReadInt();
                    int people = pkg.ReadInt();
                    float mood = 60f;
                    // If the package ends before the mood, the read throws and mood stays 60.
                    try { mood = pkg.ReadSingle(); } catch { }
                    if (!village.IsMember(who)) return;
                    // Stored as beds|food|people|mood, with mood rounded to a whole number: 3
                    // beds, 20 food, 5 people and mood 72.6 give "3|20|5|73".
                    ModData.ServerApply("vstats." + village.Id, string.Format("{0}|{1}|{2}|{3}", beds, food, people, mood.ToString("0", CultureInfo.InvariantCulture)));
                    return;
                }
                case Action.Disband:
                {
                    if (!village.IsLeader(who)) { reply("Living World: only the leader can disband the village."); return; }
                    // Only the village record is deleted; its stats, plan and knowledge entries
                    // are left as they are.
                    ModData.ServerApply(village.Key, null);
                    DynastyPlugin.Log.LogInfo("Village disbanded: " + village.Name + ".");
                    reply("Living World: " + village.Name + " was disbanded.");
                    break;
                }
            }
            // Final invalidate so later reads see this handler's writes.
            VillageInfo.Invalidate();
        }

        /// <summary>
        /// Every village edit ends here: the whole record is serialized and replaces its ModData
        /// entry.
        /// </summary>
        private static void Save(VillageInfo v)
        {
            ModData.ServerApply(v.Key, v.Serialize());
            VillageInfo.Invalidate();
        }
    }
}
