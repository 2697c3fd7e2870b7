/*
 * Holds one job record and its storage as a single text value, plus static lookups over every
 * stored job. Serialize writes twenty pipe-separated fields tagged "q1", and Parse reads them
 * back, falling back to defaults for numbers that fail to parse. All rebuilds one shared static
 * list from every mod-data key starting with the prefix, at most once per half second. ById, From
 * and Mine filter that list, and Invalidate forces the next call to re-read. The display
 * properties build titles, progress and reward text, looking up names through the game's prefab
 * and localization singletons.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ValheimDynasty.Camps;
using ValheimDynasty.Core;
using ValheimDynasty.Villages;
using UnityEngine;

namespace ValheimDynasty.Quests;

/// <summary>
/// One job, posted by a camp or by your village. Lives as one '|'-separated mod-data
/// string under "quest.&lt;id&gt;".
/// </summary>
internal sealed class QuestInfo
{
    /// <summary>
    /// Each stored key is this prefix followed by Id; All relies on the prefix to pick quest
    /// entries out of all mod data.
    /// </summary>
    public const string KeyPrefix = "quest.";

    public string Id;                      // key without the prefix
    public char GiverKind = 'c';           // 'c' camp, 'v' village
    public string GiverId;                 // CampInfo.Id / VillageInfo.Id
    public QuestType Type;
    public string Item = "";               // item prefab for deliver, creature prefab for hunt
    public int Count;
    public int Progress;
    public int Coins;
    public float Rep;
    public long Posted;                    // day posted
    public long Expires;                   // last day still claimable
    public QuestState State;
    public bool Shared;                    // joinable by others
    public Vector3 Target;
    public string TargetId = "";           // bandits: the camp's id
    /// <summary>
    /// Player ids are kept as lists. Split drops duplicate ids when parsing, so each id appears at
    /// most once after a round trip.
    /// </summary>
    public readonly List<long> Players = new List<long>();
    public readonly List<long> Claimed = new List<long>();
    public readonly List<long> Helped = new List<long>();

    /// <summary>
    /// A negative value marks the cache as stale. Otherwise it holds the Time.time of the last
    /// rebuild.
    /// </summary>
    private static float _cacheTime = -1f;
    private static readonly List<QuestInfo> Cache = new List<QuestInfo>();

    public string Key => KeyPrefix + Id;

    /// <summary>True if the player has taken this job.</summary>
    public bool Has(long pid) => Players.Contains(pid);
    /// <summary>
    /// A player can claim only once: the job must be Done, the player must have taken it, and they
    /// must not have claimed already.
    /// </summary>
    public bool CanClaim(long pid) => State == QuestState.Done && Players.Contains(pid) && !Claimed.Contains(pid);

    public string Serialize()
    {
        CultureInfo c = CultureInfo.InvariantCulture;
        // Writes exactly twenty fields, matching the count Parse checks. Rep and the Target
        // coordinates keep one decimal place at most, so 12.345 is stored as "12.3" and 2.0 as
        // "2"; finer precision is lost on a round trip.
        return string.Join("|",
            "q1", GiverKind.ToString(), GiverId, ((int)Type).ToString(c), Item,
            Count.ToString(c), Progress.ToString(c), Coins.ToString(c), Rep.ToString("0.#", c),
            Posted.ToString(c), Expires.ToString(c), ((int)State).ToString(c), Shared ? "1" : "0",
            Target.x.ToString("0.#", c), Target.y.ToString("0.#", c), Target.z.ToString("0.#", c), TargetId,
            Join(Players), Join(Claimed), Join(Helped));
    }

    /// <summary>
    /// Joins the ids with commas using the invariant culture. An empty list gives an empty field.
    /// </summary>
    private static string Join(List<long> l)
    {
        var c = CultureInfo.InvariantCulture;
        var parts = new string[l.Count];
        for (int i = 0; i < l.Count; i++) parts[i] = l[i].ToString(c);
        return string.Join(",", parts);
    }
    /// <summary>
    /// Empty entries, unparsable entries and repeated ids are skipped, so "5,,7,5,x" fills the list
    /// with 5 and 7.
    /// </summary>
    private static void Split(string s, List<long> into)
    {
        into.Clear();
        var p = s.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var x in p)
            if (long.TryParse(x, NumberStyles.Integer, CultureInfo.InvariantCulture, out long v) && !into.Contains(v)) into.Add(v);
    }

    public static QuestInfo Parse(string id, string s)
    {
        // Returns null for null or empty text, for fewer than twenty fields, or for a tag other
        // than "q1". Fields beyond the twentieth are ignored.
        if (string.IsNullOrEmpty(s)) return null;
        var f = s.Split('|');
        if (f.Length < 20 || f[0] != "q1") return null;
        var c = CultureInfo.InvariantCulture;
        var q = new QuestInfo
        {
            Id = id,
            GiverKind = f[1].Length > 0 ? f[1][0] : 'c',
            GiverId = f[2],
            Type = int.TryParse(f[3], NumberStyles.Integer, c, out int t) ? (QuestType)t : QuestType.Deliver,
            Item = f[4],
            Count = int.TryParse(f[5], NumberStyles.Integer, c, out int n) ? n : 0,
            Progress = int.TryParse(f[6], NumberStyles.Integer, c, out int p) ? p : 0,
            Coins = int.TryParse(f[7], NumberStyles.Integer, c, out int co) ? co : 0,
            Rep = float.TryParse(f[8], NumberStyles.Float, c, out float r) ? r : 0f,
            Posted = long.TryParse(f[9], NumberStyles.Integer, c, out long po) ? po : 0,
            Expires = long.TryParse(f[10], NumberStyles.Integer, c, out long ex) ? ex : 0,
            State = int.TryParse(f[11], NumberStyles.Integer, c, out int st) ? (QuestState)st : QuestState.Open,
            Shared = f[12] == "1",
            Target = new Vector3(
                float.TryParse(f[13], NumberStyles.Float, c, out float x) ? x : 0f,
                float.TryParse(f[14], NumberStyles.Float, c, out float y) ? y : 0f,
                float.TryParse(f[15], NumberStyles.Float, c, out float z) ? z : 0f),
            TargetId = f[16],
        };
        Split(f[17], q.Players);
        Split(f[18], q.Claimed);
        Split(f[19], q.Helped);
        return q;
    }

    public string ItemName
    {
        get
        {
            if (Type == QuestType.Bandits) return "bandits";
            if (Type == QuestType.Rescue) return "lost villager";
            // Hunt jobs name a creature, so they use the scene's prefab table; other jobs use the
            // item database. If the singleton, the prefab or the component is missing, the raw
            // Item string is shown instead.
            var pref = Type == QuestType.Hunt ? ZNetScene.instance?.GetPrefab(Item) : ObjectDB.instance?.GetItemPrefab(Item);
            if (pref == null) return Item;
            if (Type == QuestType.Hunt)
            {
                var ch = pref.GetComponent<Character>();
                return ch != null ? Localization.instance.Localize(ch.m_name) : Item;
            }
            var drop = pref.GetComponent<ItemDrop>();
            return drop != null ? Localization.instance.Localize(drop.m_itemData.m_shared.m_name) : Item;
        }
    }
    public string GiverName
    {
        get
        {
            // Any giver kind other than 'c' is treated as a village.
            if (GiverKind == 'c') { var camp = CampInfo.ById(GiverId); return camp != null ? camp.Name : "a camp"; }
            var v = VillageInfo.ById(GiverId);
            return v != null ? v.Name : "your village";
        }
    }
    public string Title
    {
        get
        {
            switch (Type)
            {
                case QuestType.Deliver: return $"Bring {ItemName} ×{Count} to {GiverName}";
                case QuestType.Hunt: return $"Hunt {Count} {ItemName} for {GiverName}";
                case QuestType.Bandits:
                {
                    // Bandit titles name the target camp from TargetId, not the giver.
                    var camp = CampInfo.ById(TargetId);
                    return $"Kill {Count} bandits at {(camp != null ? camp.Name : "the bandit camp")}";
                }
                case QuestType.Rescue: return "Find a lost villager and bring them home to " + GiverName;
                default: return "A job";
            }
        }
    }
    public string ProgressText => Type == QuestType.Rescue
        ? (State == QuestState.Done ? "brought home" : "not home yet")
        : $"{Progress} / {Count}";
    /// <summary>
    /// Village jobs always show the fixed +15 text, with coins only when positive. Camp jobs show
    /// Rep with no decimals.
    /// </summary>
    public string RewardText => GiverKind == 'v'
        ? "Villagers happier (+15)" + (Coins > 0 ? $", {Coins} coins" : "")
        : $"{Coins} coins, +{Rep:0} standing";

    public static List<QuestInfo> All()
    {
        // Rebuild at most every half second rather than on every access.
        if (_cacheTime >= 0f && Time.time - _cacheTime < 0.5f) return Cache;
        _cacheTime = Time.time;
        Cache.Clear();
        foreach (string key in ModData.Keys())
        {
            if (!key.StartsWith(KeyPrefix)) continue;
            var q = Parse(key.Substring(KeyPrefix.Length), ModData.Get(key));
            if (q != null) Cache.Add(q);
        }
        return Cache;
    }

    /// <summary>Makes the next All() re-read the mod data.</summary>
    public static void Invalidate() => _cacheTime = -1f;
    public static QuestInfo ById(string id)
    {
        foreach (var q in All()) if (q.Id == id) return q;
        return null;
    }
    public static List<QuestInfo> From(char kind, string giverId)
    {
        var list = new List<QuestInfo>();
        foreach (var q in All()) if (q.GiverKind == kind && q.GiverId == giverId) list.Add(q);
        return list;
    }
    public static List<QuestInfo> Mine(long pid)
    {
        var list = new List<QuestInfo>();
        // Active jobs are included, and so are Done jobs that this player can still claim. Failed
        // jobs and already-claimed ones are left out.
        foreach (var q in All()) if (q.Has(pid) && (q.State == QuestState.Active || q.CanClaim(pid))) list.Add(q);
        return list;
    }
}
