/*
 * Carries job and treasury requests from a player to the host as village packages, and on the host
 * turns each request into changes to the stored records plus a text reply. Each client method
 * opens a package with an action and an id, appends that action's arguments, and sends it.
 * ServerHandle reads those arguments back in the same order. Items paid out travel back as reply
 * strings that start with GivePrefix, which HandleNotice recognises and turns into inventory
 * items. Jobs, treasuries and tax rates live in ModData keys written through ServerApply, and
 * QuestInfo's cache is invalidated around every change so later lookups read fresh state.
 */
using System.Globalization;
using UnityEngine;
using ValheimDynasty.Core;
using ValheimDynasty.Net;
using ValheimDynasty.Villages;

namespace ValheimDynasty.Quests
{
    // Living World: requests from the camps and villages around you. Deliver goods, hunt, drive off
    // bandits or bring a lost villager home, for coins and standing. You can have three at once;
    // share one and your friends can join.
    internal static class QuestNet
    {
        /// <summary>
        /// The cap counts the jobs QuestInfo.Mine returns for a player, and is checked both when
        /// accepting a job and when joining one.
        /// </summary>
        public const int MaxActive = 3;
        /// <summary>
        /// A give message has the form prefix, item prefab, quantity and text, joined by '|'. The
        /// leading U+0001 character keeps it apart from ordinary reply text.
        /// </summary>
        public const string GivePrefix = "\u0001GIVE|";

        /// <summary>
        /// The shared flag is written after the id, and ServerHandle reads it with ReadBool in the
        /// QuestAccept case.
        /// </summary>
        public static void Accept(string id, bool shared)
        { var pkg = NetSync.BeginVillage(VillageNet.Action.QuestAccept, id); pkg.Write(shared); NetSync.SendVillage(pkg); }
        public static void Join(string id)
        { NetSync.SendVillage(NetSync.BeginVillage(VillageNet.Action.QuestJoin, id)); }
        /// <summary>
        /// n is how many pieces the player hands over; any pieces the job can't use come back as a
        /// give reply.
        /// </summary>
        public static void Deliver(string id, int n)
        { var pkg = NetSync.BeginVillage(VillageNet.Action.QuestDeliver, id); pkg.Write(n); NetSync.SendVillage(pkg); }

        // A creature died; the host credits it to the killer's matching job.
        public static void Kill(string creature, Vector3 pos, long killer)
        { var pkg = NetSync.BeginVillage(VillageNet.Action.QuestKill, ""); pkg.Write(creature); pkg.Write(pos); pkg.Write(killer); NetSync.SendVillage(pkg); }

        /// <summary>
        /// The host acts on this only for a Rescue job that is still Active.
        /// </summary>
        public static void Rescued(string id)
        { NetSync.SendVillage(NetSync.BeginVillage(VillageNet.Action.QuestRescued, id)); }
        public static void Claim(string id)
        { NetSync.SendVillage(NetSync.BeginVillage(VillageNet.Action.QuestClaim, id)); }
        public static void Abandon(string id)
        { NetSync.SendVillage(NetSync.BeginVillage(VillageNet.Action.QuestAbandon, id)); }
        /// <summary>
        /// Here the id is a village id rather than a job id; ServerHandle routes it to Treasury
        /// before any job lookup.
        /// </summary>
        public static void TakeTreasury(string villageId, int n)
        { var pkg = NetSync.BeginVillage(VillageNet.Action.TreasuryTake, villageId); pkg.Write(n); NetSync.SendVillage(pkg); }
        public static void SetTaxRate(string villageId, int rate)
        { var pkg = NetSync.BeginVillage(VillageNet.Action.SetTaxRate, villageId); pkg.Write(rate); NetSync.SendVillage(pkg); }
        /// <summary>
        /// The host answers with QuestSim.Post(true), which ignores the posting chance.
        /// </summary>
        public static void PostNow()
        { NetSync.SendVillage(NetSync.BeginVillage(VillageNet.Action.QuestPost, "")); }

        // Items handed over by the host: into the bag, and what doesn't fit drops in front of the player.
        public static bool HandleNotice(string msg)
        {
            // Returns false for anything that isn't a give message, so the caller can handle it
            // some other way. A malformed give message still returns true.
            if (msg == null || !msg.StartsWith(GivePrefix)) return false;
            Safe.Run("Quest.Give", delegate
            {
                var f = msg.Substring(GivePrefix.Length).Split('|');
                Player me = Player.m_localPlayer;
                if (f.Length < 3 || me == null) return;
                // If parsing fails, qty is left at 0, and the check below rejects it.
                int qty; int.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out qty);
                GameObject prefab = ObjectDB.instance.GetItemPrefab(f[0]);
                if (prefab == null || qty <= 0) return;
                Inventory inv = me.GetInventory();
                int left = qty;
                // Pays out in chunks no bigger than the item's max stack size. For example, 120
                // pieces with a stack size of 50 become 50, 50 and 20.
                while (left > 0)
                {
                    int take = Mathf.Min(left, prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize);
                    // Each chunk goes into the bag only if the whole chunk fits. Otherwise it is
                    // spawned about one unit ahead of the player and one unit up.
                    if (inv.CanAddItem(prefab, take))
                        inv.AddItem(prefab, take);
                    else
                        Object.Instantiate(prefab, me.transform.position + me.transform.forward + Vector3.up, Quaternion.identity)
                            .GetComponent<ItemDrop>().SetStack(take);
                    left -= take;
                }
                // The text field is shown once, after every chunk has been handed out.
                me.Message(MessageHud.MessageType.Center, f[2], 0, null, false);
            });
            return true;
        }

        /// <summary>
        /// For example, Give("Coins", 45, "Reward: 45 coins") produces the prefix followed by
        /// "Coins|45|Reward: 45 coins".
        /// </summary>
        private static string Give(string prefab, int n, string message)
        { return GivePrefix + prefab + "|" + n.ToString(CultureInfo.InvariantCulture) + "|" + message; }

        /// <summary>
        /// Writes the serialized job under its own key, then clears the QuestInfo cache so the next
        /// ById or Mine call sees the change.
        /// </summary>
        private static void Save(QuestInfo q)
        { ModData.ServerApply(q.Key, q.Serialize()); QuestInfo.Invalidate(); }

        // Host side of every quest request (who = the asking player); reply(msg) goes back to that player.
        public static void ServerHandle(long who, VillageNet.Action action, string id, ZPackage pkg, System.Action<string> reply)
        {
            // Invalidated up front so the ById and Mine lookups below don't run on stale cached
            // jobs.
            QuestInfo.Invalidate();
            // A kill report carries an empty id and gets no reply. A killer of 0 is ignored.
            if (action == VillageNet.Action.QuestKill)
            {
                var creature = pkg.ReadString();
                Vector3 p = pkg.ReadVector3();
                long killer = pkg.ReadLong();
                if (killer != 0L) QuestSim.CreditKill(creature, p, killer);
                return;
            }
            if (action == VillageNet.Action.QuestPost) { QuestSim.Post(true); reply("Living World: new jobs posted."); return; }
            if (action == VillageNet.Action.TreasuryTake || action == VillageNet.Action.SetTaxRate)
            { Treasury(who, action, id, pkg, reply); return; }

            // Every action below this point needs an existing job.
            QuestInfo q = QuestInfo.ById(id);
            if (q == null) { reply("Living World: that job is gone."); return; }
            switch (action)
            {
                case VillageNet.Action.QuestAccept:
                {
                    bool shared = pkg.ReadBool();
                    // Only an Open job can be taken, so two players can't both accept the same
                    // one.
                    if (q.State != QuestState.Open) { reply("Living World: someone already took that job."); break; }
                    if (QuestInfo.Mine(who).Count >= MaxActive) { reply(string.Format("Living World: you already have {0} jobs. Finish or drop one first.", MaxActive)); break; }
                    q.State = QuestState.Active;
                    q.Shared = shared;
                    // Accepting makes the taker the only player on the job.
                    q.Players.Clear(); q.Players.Add(who);
                    Save(q);
                    reply("Living World: job taken" + (shared ? " (shared: friends can join from the job list, F6)" : "") + ": " + q.Title + ".");
                    break;
                }
                case VillageNet.Action.QuestJoin:
                    if (q.State != QuestState.Active || !q.Shared) { reply("Living World: that job isn't open to join."); break; }
                    // A player already on the job is ignored without a reply.
                    if (q.Has(who)) break;
                    if (QuestInfo.Mine(who).Count >= MaxActive) { reply(string.Format("Living World: you already have {0} jobs.", MaxActive)); break; }
                    q.Players.Add(who);
                    Save(q);
                    reply("Living World: you joined: " + q.Title + ".");
                    break;
                case VillageNet.Action.QuestDeliver:
                {
                    // Zero or negative counts are dropped with no reply and no refund.
                    int n = pkg.ReadInt();
                    if (n <= 0) break;
                    // When the job can't take goods, the whole amount n is handed straight back.
                    if (q.Type != QuestType.Deliver || q.State != QuestState.Active || !q.Has(who))
                    { reply(Give(q.Item, n, "They don't need that any more.")); break; }
                    // Caps the delivery at what is still missing. For example, Count 10, Progress
                    // 7 and n 5 give take 3, so Progress reaches 10, the job becomes Done, and 2
                    // pieces go back.
                    int take = Mathf.Min(n, q.Count - q.Progress);
                    q.Progress += take;
                    if (!q.Helped.Contains(who)) q.Helped.Add(who);
                    if (q.Progress >= q.Count) q.State = QuestState.Done;
                    // Only the accepted pieces reach the giver; Stock does nothing for village
                    // jobs.
                    QuestSim.Stock(q, take);
                    Save(q);
                    // The extra goes back to the player.
                    if (n > take) reply(Give(q.Item, n - take, "They had enough; here's the rest back."));
                    reply(q.State == QuestState.Done ? "Living World: job done: " + q.Title + ". Claim your reward." : string.Format("Living World: delivered {0} ({1}/{2}).", take, q.Progress, q.Count));
                    break;
                }
                case VillageNet.Action.QuestRescued:
                    if (q.Type != QuestType.Rescue || q.State != QuestState.Active) break;
                    // Progress and Count are forced to 1 so the finished job reads 1/1.
                    q.State = QuestState.Done; q.Progress = q.Count = 1;
                    Save(q);
                    QuestSim.RescueHome(q);
                    reply("Living World: the lost villager is home. Claim your reward from " + q.GiverName + ".");
                    break;
                case VillageNet.Action.QuestClaim:
                    // CanClaim decides whether payment is allowed; the reply only tells an earlier
                    // payment apart from an unfinished job.
                    if (!q.CanClaim(who)) { reply(q.Claimed.Contains(who) ? "Living World: you've already been paid for that." : "Living World: that job isn't finished."); break; }
                    q.Claimed.Add(who);
                    Save(q);
                    // Claimed is updated before Reward runs, so the log line there already counts
                    // this player.
                    QuestSim.Reward(q, who);
                    // Coins are paid through a give reply, which HandleNotice turns into items for
                    // the player.
                    if (q.Coins > 0) reply(Give("Coins", q.Coins, string.Format("Reward: {0} coins", q.Coins)));
                    else reply("Living World: thank you! " + q.RewardText + ".");
                    break;
                case VillageNet.Action.QuestAbandon:
                    if (!q.Has(who) || q.State != QuestState.Active) break;
                    q.Players.Remove(who);
                    // When the last player leaves, the job goes back to Open and unshared, and the
                    // helper list is emptied.
                    if (q.Players.Count == 0) { q.State = QuestState.Open; q.Shared = false; q.Helped.Clear(); }
                    Save(q);
                    reply("Living World: you dropped: " + q.Title + ".");
                    break;
            }
        }

        // Treasury: the coins a village's taxes collect. Leaders set the rate; members allowed
        // to use storage take coins out.
        public static string TreasuryKey(string villageId) { return "vtreasury." + villageId; }
        /// <summary>
        /// The tax rate per village is stored as text: 0, 1 or 2.
        /// </summary>
        public static string TaxKey(string villageId) { return "vtax." + villageId; }
        /// <summary>
        /// A missing or unparsable treasury reads as 0.
        /// </summary>
        public static int TreasuryOf(string villageId)
        { int n; int.TryParse(ModData.Get(TreasuryKey(villageId), "0"), NumberStyles.Integer, CultureInfo.InvariantCulture, out n); return n; }
        /// <summary>
        /// Defaults to 1 when unset or unparsable, and is clamped to 0..2 so it can always index
        /// RateNames.
        /// </summary>
        public static int TaxRateOf(string villageId)
        { int n; if (!int.TryParse(ModData.Get(TaxKey(villageId), "1"), NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) return 1; return Mathf.Clamp(n, 0, 2); }

        private static void Treasury(long who, VillageNet.Action action, string id, ZPackage pkg, System.Action<string> reply)
        {
            // For treasury actions, id names a village.
            VillageInfo v = VillageInfo.ById(id);
            if (v == null) { reply("Living World: no such village."); return; }
            if (action == VillageNet.Action.SetTaxRate)
            {
                // The rate is clamped before use, so any value sent is forced into 0..2 and can
                // index RateNames.
                int rate = Mathf.Clamp(pkg.ReadInt(), 0, 2);
                if (!v.IsLeader(who)) { reply("Living World: only the leader sets taxes."); return; }
                ModData.ServerApply(TaxKey(v.Id), rate.ToString(CultureInfo.InvariantCulture));
                reply("Living World: taxes in " + v.Name + " are now " + RateNames[rate].ToLowerInvariant() + ".");
                return;
            }
            // The amount is read before the permission check, so the package is consumed either
            // way.
            int asked = pkg.ReadInt();
            if (!v.Can(who, VillagePerm.Storage)) { reply("Living World: you aren't allowed to take from the treasury."); return; }
            int have = TreasuryOf(v.Id);
            // The amount is clamped to what the treasury holds. For example, 30 held and 50 asked
            // gives 30 taken and 0 left. A negative or zero request ends up as "empty".
            int take = Mathf.Clamp(asked, 0, have);
            if (take <= 0) { reply("Living World: the treasury is empty."); return; }
            ModData.ServerApply(TreasuryKey(v.Id), (have - take).ToString(CultureInfo.InvariantCulture));
            reply(Give("Coins", take, string.Format("Took {0} coins from the treasury", take)));
        }

        /// <summary>
        /// Indexed by tax rate 0..2; used in the reply when the rate changes and in the tax log.
        /// </summary>
        public static readonly string[] RateNames = { "None", "Fair", "Heavy" };
    }
}
