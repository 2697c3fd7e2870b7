/*
 * Runs the host-side simulation for jobs: a daily pass that expires old jobs, posts new ones and
 * collects seasonal taxes, plus the effects QuestNet calls for kills, deliveries, rescues and
 * claims. Tick is gated on being the host, having loaded data, a valid calendar and the config
 * switch, and runs its stages at most once per in-game day. Every change goes through
 * ModData.ServerApply and is followed by invalidating the QuestInfo or CampInfo cache, so later
 * reads in the same pass see it. New jobs come from New with a unique id and are filled in by Post
 * or MakeCampQuest.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using ValheimDynasty.Camps;
using ValheimDynasty.Core;
using ValheimDynasty.Raids;
using ValheimDynasty.Villages;

namespace ValheimDynasty.Quests
{
    // Living World: posting, day-boundary expiry, kill credit, rewards and taxes.
    // Everything here runs on the host (singleplayer is its own host), so clients just
    // see the postings and expiries.
    internal static class QuestSim
    {
        /// <summary>
        /// A running counter that forms part of each job id. It starts again at 0 whenever the type
        /// is loaded.
        /// </summary>
        private static int _seq;
        /// <summary>
        /// Stores the index of the last season that was taxed.
        /// </summary>
        private const string TaxSeasonKey = "taxseason";

        /// <summary>
        /// Starts at -1 so the first tick of a session always runs; ResetSession puts it back to
        /// -1.
        /// </summary>
        private static long _lastDay = -1L;
        public static void Tick()
        {
            // Host only, once per in-game day.
            if (!GameApi.IsServer || !ModData.IsLoaded || !GameCalendar.Valid || !QuestConfig.Enable.Value) return;
            long day = GameCalendar.Day;
            // Any change of day triggers a pass, a backward jump included, because the test is
            // inequality.
            if (day == _lastDay) return;
            _lastDay = day;

            Safe.Run("Quests.Expire", Expire);
            Safe.Run("Quests.Post", delegate { Post(false); });
            Safe.Run("Quests.Taxes", Taxes);
        }

        public static void ResetSession() { _lastDay = -1L; }

        private static long Today { get { return GameCalendar.Day; } }

        private static void Save(QuestInfo q)
        { ModData.ServerApply(q.Key, q.Serialize()); QuestInfo.Invalidate(); }

        private static void Delete(QuestInfo q)
        { ModData.ServerApply(q.Key, null); QuestInfo.Invalidate(); }

        private static void Expire()
        {
            // Loops over a copy, because Save and Delete invalidate the cache while the loop runs.
            foreach (QuestInfo q in new List<QuestInfo>(QuestInfo.All()))
            {
                // Expires is the last valid day. With Expires 12, an Open job is deleted on day
                // 13.
                if (q.State == QuestState.Open && Today > q.Expires) { Delete(q); continue; }
                // An accepted job not finished in time fails.
                if (q.State == QuestState.Active && Today > q.Expires)
                { q.State = QuestState.Failed; Save(q); DynastyPlugin.Log.LogInfo("Job ran out of time: " + q.Title + "."); continue; }
                // A failed job stays visible for one extra day; with Expires 12 it is deleted on
                // day 14.
                if (q.State == QuestState.Failed && Today > q.Expires + 1L) { Delete(q); continue; }
                // Done jobs stay until everyone has claimed, but never forever.
                if (q.State == QuestState.Done && (q.Claimed.Count >= q.Players.Count || Today > q.Expires + 10L))
                    Delete(q);
                // A job whose camp or village is gone has no home any more.
                if (q.GiverKind == 'c' && CampInfo.ById(q.GiverId) == null) Delete(q);
                // A job already deleted earlier in this pass can be deleted again here; each
                // delete writes null to the same key.
                if (q.GiverKind == 'v' && VillageInfo.ById(q.GiverId) == null) Delete(q);
            }
            QuestInfo.Invalidate();
        }

        // Top up every friendly camp to its capacity and give each village without a job a new one.
        // `force` (a job press) ignores the chance.
        public static void Post(bool force)
        {
            // The seed mixes the day with the frame count, so two posts on the same day usually
            // draw different numbers.
            System.Random rng = new System.Random((int)(Today * 7919L) ^ Time.frameCount);

            foreach (CampInfo c in new List<CampInfo>(CampInfo.All()))
            {
                // Hostile or empty camps never post jobs.
                if (c.Hostile || c.People <= 0) continue;
                // How many are already on the camp's board, open or taken: only the gaps are filled.
                int have = 0;
                foreach (QuestInfo q in QuestInfo.From('c', c.Id))
                    if (q.State == QuestState.Open || q.State == QuestState.Active) have++;
                // Board size is 1 at stage 0, 2 at stages 1 and 2, and 3 from stage 3 up.
                int capacity = 1 + (c.Stage >= 1 ? 1 : 0) + (c.Stage >= 3 ? 1 : 0);
                // Each empty slot is filled on its own 60% chance, unless forced. A stage-3 camp
                // with 1 job can gain 0, 1 or 2.
                for (int need = have; need < capacity; need++)
                {
                    if (!force && rng.NextDouble() > 0.6) continue;
                    // MakeCampQuest returns null when no rescue spot is found, and that slot stays
                    // empty until a later post.
                    QuestInfo q = MakeCampQuest(c, rng);
                    if (q != null) { Save(q); DynastyPlugin.Log.LogInfo(c.Name + " posted a job: " + q.Title + " (" + q.RewardText + ")."); }
                }
            }

            foreach (VillageInfo v in new List<VillageInfo>(VillageInfo.All()))
            {
                int posted = 0;
                foreach (QuestInfo q in QuestInfo.From('v', v.Id))
                {
                    if (q.State == QuestState.Open || q.State == QuestState.Active) posted++;
                }
                if (posted > 0) continue;   // asks for more one at a time
                // A village with no open or active job gets a new one on a 35% chance, or always
                // when forced.
                if (!force && rng.NextDouble() > 0.35) continue;

                // The same index picks from VillageWants and VillageWhy, so the two arrays must
                // keep the same length and order.
                int pick = rng.Next(VillageWants.Length);
                QuestInfo q2 = New('v', v.Id, QuestType.Deliver);
                q2.Item = VillageWants[pick];
                q2.Count = VillageWants[pick] == "CookedMeat" ? 8 : 10;
                q2.Coins = 0; // The day-to-day work pays in standing
                // Village jobs get five days instead of the four that New sets.
                q2.Expires = Today + 5L;
                Save(q2);
                DynastyPlugin.Log.LogInfo(v.Name + "'s villagers ask: " + q2.Title + " (" + VillageWhy[pick] + ").");
            }
            QuestInfo.Invalidate();
        }

        private static QuestInfo New(char kind, string giver, QuestType type)
        {
            QuestInfo q = new QuestInfo();
            // The id is the day, the counter and six hex characters of a Guid. The Guid part keeps
            // ids apart even when the counter repeats after a reload.
            q.Id = Today.ToString(CultureInfo.InvariantCulture) + "-" + (++_seq).ToString(CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N").Substring(0, 6);
            q.GiverKind = kind; q.GiverId = giver; q.Type = type;
            q.Posted = Today;
            q.Expires = Today + 4L;
            q.State = QuestState.Open;
            return q;
        }

        // A camp's work: goods, a hunt, and once there's reason for it, bandits or a lost villager.
        private static QuestInfo MakeCampQuest(CampInfo c, System.Random rng)
        {
            // Deliver and Hunt each appear twice, which weights the draw toward them.
            var kinds = new List<QuestType> { QuestType.Deliver, QuestType.Deliver, QuestType.Hunt, QuestType.Hunt };
            CampInfo bandit = null;
            // Looks for the nearest hostile camp closer than 2500 units; past that, bandit stays
            // null and no bandit job is offered.
            float bd = 2500f;
            foreach (CampInfo o in CampInfo.All())
            {
                if (o.Hostile && Vector3.Distance(o.Center, c.Center) < bd) { bd = Vector3.Distance(o.Center, c.Center); bandit = o; }
            }
            if (bandit != null) kinds.Add(QuestType.Bandits);
            if (c.Stage >= 1) kinds.Add(QuestType.Rescue);
            // One fight job of each kind per camp at a time.
            foreach (QuestInfo x in QuestInfo.From('c', c.Id))
                if (x.State == QuestState.Open || x.State == QuestState.Active)
                {
                    // A second Bandits or Rescue job can't be added while one is open or active.
                    // Deliver and Hunt are never removed, so the list is never empty.
                    if (x.Type == QuestType.Bandits || x.Type == QuestType.Rescue) kinds.RemoveAll(delegate(QuestType k) { return k == x.Type; });
                }
            QuestType type = kinds[rng.Next(kinds.Count)];

            QuestInfo q = New('c', c.Id, type);
            switch (type)
            {
                case QuestType.Deliver:
                    int wi = rng.Next(CampWants.Length);
                    q.Item = CampWants[wi];
                    // The count is 4 plus a roll of 0..3, with the roll tripled for cheap goods.
                    // For example, Flint with value 2 and a roll of 2 gives 10 pieces and a reward
                    // of round(10·2·1.4) = 28 coins.
                    q.Count = 4 + rng.Next(4) * (CampWantValue[wi] >= 3 ? 1 : 3);
                    q.Coins = Mathf.RoundToInt(q.Count * CampWantValue[wi] * 1.4f);
                    q.Rep = 4f;
                    break;
                case QuestType.Hunt:
                    // Black Forest camps hunt Greydwarfs; other camps, or any camp when
                    // WorldGenerator is missing, get the second list.
                    string[] prey = WorldGenerator.instance != null && WorldGenerator.instance.GetBiome(c.Center) == Heightmap.Biome.BlackForest
                        ? new[] { "Greydwarf", "Deer", "Boar" } : new[] { "Boar", "Deer", "Neck" };
                    q.Item = prey[rng.Next(prey.Length)];
                    q.Count = 3 + rng.Next(3);
                    // Greydwarfs pay 7 coins each and other prey 5, so 4 Boar pay 20.
                    q.Coins = q.Count * (q.Item == "Greydwarf" ? 7 : 5);
                    q.Rep = 5f;
                    break;
                case QuestType.Bandits:
                    // bandit is non-null here, because Bandits only enters the list when a hostile
                    // camp was found.
                    q.TargetId = bandit.Id; q.Target = bandit.Center;
                    q.Count = 3;
                    q.Coins = 45;
                    q.Rep = 12f;
                    q.Expires = Today + 6L;
                    break;
                case QuestType.Rescue:
                    // A spot out in the camp's lands, away from any landmark, where the lost villager waits.
                    Vector3 spot;
                    // With no usable spot the whole job is dropped.
                    if (!RescueSpot(c.Center, rng, out spot)) return null;
                    q.Target = spot;
                    q.Count = 1; q.Coins = 30; q.Rep = 12f;
                    q.Expires = Today + 4L;
                    break;
            }
            return q;
        }

        // Dry meadow or forest ground 120-220 m from the camp, clear of landmarks.
        private static bool RescueSpot(Vector3 center, System.Random rng, out Vector3 spot)
        {
            spot = Vector3.zero;
            // Falls back to a water level of 30 when ZoneSystem is absent.
            float waterLevel = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            // Tries up to 40 random points before giving up.
            for (int i = 0; i < 40; i++)
            {
                float angle = (float)(rng.NextDouble() * Math.PI * 2d);
                // The distance is uniform between 120 and 220 units from the centre.
                float dist = 120f + (float)rng.NextDouble() * 100f;
                Vector3 p = center + new Vector3(Mathf.Cos(angle) * dist, 0f, Mathf.Sin(angle) * dist);
                Heightmap.Biome b = WorldGenerator.instance.GetBiome(p);
                if (b != Heightmap.Biome.Meadows && b != Heightmap.Biome.BlackForest) continue;
                p.y = WorldGenerator.instance.GetHeight(p);
                // The point must sit at least 1.5 units above water level.
                if (p.y < waterLevel + 1.5f) continue;   // not in the water
                string ignore;
                // Rejects any point within 10 units of a landmark.
                if (Landmarks.Near(p, 10f, out ignore, 0f)) continue;
                spot = p;
                return true;
            }
            return false;
        }

        // A kill counts for the first matching active job of the killer: a hunt for that creature,
        // or a bandit kill near the bandit camp.
        public static void CreditKill(string creature, Vector3 pos, long killer)
        {
            bool isBandit = creature == BanditPrefab.Name;
            foreach (QuestInfo q in new List<QuestInfo>(QuestInfo.All()))
            {
                if (q.State != QuestState.Active || !q.Has(killer)) continue;
                // A hunt matches on the exact creature name. A bandit kill counts only within 90
                // units of the target camp, measured on the ground plane.
                bool match = (q.Type == QuestType.Hunt && q.Item == creature)
                    || (q.Type == QuestType.Bandits && isBandit && Flat(pos - q.Target) < 90f);
                if (!match) continue;
                q.Progress++;
                if (!q.Helped.Contains(killer)) q.Helped.Add(killer);
                if (q.Progress >= q.Count)
                {
                    q.State = QuestState.Done;
                    DynastyPlugin.Log.LogInfo("Job done: " + q.Title + ".");
                }
                Save(q);
                // One kill credits at most one job, the first match in list order.
                break;
            }
            QuestInfo.Invalidate();
        }

        /// <summary>
        /// Horizontal distance only; a height difference is ignored.
        /// </summary>
        private static float Flat(Vector3 d)
        {
            d.y = 0f;
            return d.magnitude;
        }

        // Goods delivered to a camp feed it (food items) and help it grow.
        public static void Stock(QuestInfo q, int n)
        {
            // Deliveries to villages have no effect here.
            if (q.GiverKind != 'c') return;
            CampInfo c = CampInfo.ById(q.GiverId);
            if (c == null) return;
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(q.Item) : null;
            ItemDrop.ItemData item = prefab != null ? prefab.GetComponent<ItemDrop>().m_itemData : null;
            // Food items add one Food per piece. Every item adds 0.1 Growth per piece, so 10
            // pieces give +1.
            if (item != null && item.m_shared.m_food > 0f) c.Food += n;
            c.Growth += n * 0.1f;
            ModData.ServerApply(c.Key, c.Serialize());
        }

        public static void RescueHome(QuestInfo q)
        {
            CampInfo c = CampInfo.ById(q.GiverId);
            if (c == null) return;
            // Adds one person but never goes past the capacity of the camp's stage, with the stage
            // clamped to 0..3.
            c.People = Mathf.Min(c.People + 1, CampInfo.Capacity[Mathf.Clamp(c.Stage, 0, 3)]);
            ModData.ServerApply(c.Key, c.Serialize());
            CampInfo.Invalidate();
        }

        public static void Reward(QuestInfo q, long who)
        {
            if (q.GiverKind == 'c')
            {
                // A camp remembers who helped it.
                float rep = Mathf.Clamp(CampInfo.Rep(q.GiverId, who) + q.Rep, -100f, 100f);
                // Each helper's standing is kept per camp, clamped to -100..100 and stored with
                // one decimal. For example, 95 plus 12 is saved as 100.
                ModData.ServerApply(CampInfo.RepKey(q.GiverId, who), rep.ToString("0.#", CultureInfo.InvariantCulture));
            }
            else
            {
                // A village is joyful for a few days.
                ModData.ServerApply(JoyKey(q.GiverId), (Today + 3L).ToString(CultureInfo.InvariantCulture));
            }

            // Claimed already includes this player, so the count reads as paid so far.
            DynastyPlugin.Log.LogInfo(string.Format("Reward paid for \"{0}\" to player {1} ({2}/{3} paid).", q.Title, who, q.Claimed.Count, q.Players.Count));
        }

        // A village's joy: the last day it lasts.
        public static string JoyKey(string villageId) { return "vjoy." + villageId; }
        public static bool Joyful(string villageId)
        {
            long until;
            // Joy lasts up to and including the stored day. A reward on day 10 stores 13, so the
            // village is joyful on days 10 to 13. A missing key gives -1, which is never joyful.
            return long.TryParse(ModData.Get(JoyKey(villageId), "-1"), NumberStyles.Integer, CultureInfo.InvariantCulture, out until) && !(GameCalendar.Day > until);
        }

        // Once per season every village pays taxes into its treasury.
        private static void Taxes()
        {
            // Gives one number per year and season, so any season change makes it differ from the
            // stored value.
            long season = GameCalendar.Year * 4L + (int)GameCalendar.Season;
            long last;
            // The first run only records the season, so taxes start with the next season change.
            if (!long.TryParse(ModData.Get(TaxSeasonKey, "-1"), NumberStyles.Integer, CultureInfo.InvariantCulture, out last) || last < 0L)
            {
                ModData.ServerApply(TaxSeasonKey, season.ToString(CultureInfo.InvariantCulture));
                return;
            }
            if (season == last) return;
            // The new season is stored before any village is taxed.
            ModData.ServerApply(TaxSeasonKey, season.ToString(CultureInfo.InvariantCulture));
            foreach (VillageInfo v in VillageInfo.All())
            {
                Safe.Run("Quests.TaxVillage", delegate { CollectTax(v); });
            }
        }

        // A steady coin rate per villager by the tax rate, times their mood.
        public static int CollectTax(VillageInfo v)
        {
            // Reads the village's stats record, where field 2 is the head count and field 3 the
            // mood. A missing record means 0 people and therefore no tax.
            string[] st = (ModData.Get("vstats." + v.Id, "") ?? "").Split('|');
            int people = 0;
            float mood = 60f;
            if (st.Length >= 3) int.TryParse(st[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out people);
            // Mood defaults to 60 when absent or unparsable.
            if (st.Length >= 4) float.TryParse(st[3], NumberStyles.Float, CultureInfo.InvariantCulture, out mood);
            int rate = QuestNet.TaxRateOf(v.Id);
            int per;
            if (rate == 0) per = 0;
            else if (rate == 1) per = QuestConfig.TaxFair.Value;
            else per = QuestConfig.TaxHeavy.Value;
            // Mood scales the tax as mood/70, clamped to 0.4..1.2. For example, 12 people at 2
            // coins each with mood 70 pay 24. At mood 20 the factor becomes 0.4, giving round(9.6)
            // = 10.
            int add = Mathf.RoundToInt(people * per * Mathf.Clamp(mood / 70f, 0.4f, 1.2f));
            // Nothing is written or logged when the result is zero, for example at rate 0.
            if (add <= 0) return 0;
            int total = QuestNet.TreasuryOf(v.Id) + add;
            ModData.ServerApply(QuestNet.TreasuryKey(v.Id), total.ToString(CultureInfo.InvariantCulture));
            DynastyPlugin.Log.LogInfo(string.Format("Taxes: {0} villagers of {1} paid {2} coins (rate {3}, mood {4:0}). Treasury {5}.",
                people, v.Name, add, QuestNet.RateNames[rate], mood, total));
            return add;
        }

        // The goods a camp asks for, with a rough coin value per piece.
        private static readonly string[] CampWants = { "Flint", "LeatherScraps", "DeerHide", "Resin", "Feathers", "Mushroom", "Raspberry", "CookedMeat", "Honey", "BoneFragments" };
        /// <summary>
        /// CampWantValue is indexed in step with CampWants, so the two arrays must stay the same
        /// length and order.
        /// </summary>
        private static readonly int[] CampWantValue = { 2, 2, 3, 2, 2, 2, 1, 4, 4, 2 };
        private static readonly string[] VillageWants = { "CookedMeat", "Flint", "LeatherScraps", "Resin", "DeerHide", "Mushroom" };
        /// <summary>
        /// VillageWhy is indexed in step with VillageWants, so the two arrays must stay the same
        /// length and order.
        /// </summary>
        private static readonly string[] VillageWhy = { "for the stores", "for tools", "for warmer clothes", "for torches", "for bedding", "for the cook" };
    }
}
