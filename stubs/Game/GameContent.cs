// Stand-in for the game's prefab assets: reads the embedded content.txt and makes every prefab, item, piece and recipe it lists.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;

public static class GameContent
{
    public static readonly List<GameObject> Prefabs = new List<GameObject>();
    public static readonly List<GameObject> Items = new List<GameObject>();
    public static readonly List<Recipe> Recipes = new List<Recipe>();
    public static readonly List<StatusEffect> StatusEffects = new List<StatusEffect>();
    private static readonly Dictionary<string, GameObject> ByName = new Dictionary<string, GameObject>();
    private static readonly Dictionary<string, PieceTable> Tables = new Dictionary<string, PieceTable>();
    private static readonly List<Action> Links = new List<Action>();

    /// <summary>
    /// Build makes every prefab, item, piece table, recipe and status effect at run time from the
    /// text lines of the embedded content.txt, whereas the game's prefabs are authored assets. It
    /// returns early once a first prefab exists. Cross references queued in Links run only after
    /// every line is read, so a line may name a prefab defined further down the file.
    /// </summary>
    public static void Build()
    {
        if (Prefabs.Count > 0 && Prefabs[0] != null)
        {
            return;
        }
        Prefabs.Clear();
        Items.Clear();
        Recipes.Clear();
        StatusEffects.Clear();
        ByName.Clear();
        Tables.Clear();
        using (Stream s = typeof(GameContent).Assembly.GetManifestResourceStream("content.txt"))
        using (var reader = new StreamReader(s))
        {
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length > 0 && !line.StartsWith("#"))
                {
                    Read(line);
                }
            }
        }
        foreach (Action link in Links)
        {
            link();
        }
        Links.Clear();
    }

    private static void Read(string line)
    {
        string[] parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        string kind = parts[0];
        string name = parts[1];
        var a = new Dictionary<string, string>();
        for (int i = 2; i < parts.Length; i++)
        {
            int eq = parts[i].IndexOf('=');
            a[eq < 0 ? parts[i] : parts[i].Substring(0, eq)] = eq < 0 ? "1" : parts[i].Substring(eq + 1);
        }
        if (kind == "recipe")
        {
            Links.Add(() => AddRecipe(name, a));
            return;
        }
        GameObject go = Engine.NewPrefab(name);
        ByName[name] = go;
        Prefabs.Add(go);
        if (kind != "terrain")
        {
            go.AddComponent<ZNetView>().m_persistent = kind != "player";
        }
        switch (kind)
        {
            case "item": MakeItem(go, a); break;
            case "piece": MakePiece(go, a); break;
            case "plant": MakePlant(go, a); break;
            case "terrain": MakeTerrain(go, a); break;
            case "pickable": MakePickable(go, a); break;
            case "tree": MakeTree(go, a); break;
            case "log": MakeLog(go, a); break;
            case "rock": MakeRock(go, a, false); break;
            case "rock5": MakeRock(go, a, true); break;
            case "stump": MakeStump(go, a); break;
            case "creature": MakeCreature(go, a); break;
            case "player": Unarmed(go.AddComponent<Player>(), a).m_health = Num(a, "health", 25f); Collide(go, a, "character", new Vector3(0.8f, 1.8f, 0.8f)); break;
            default: throw new InvalidDataException("content.txt: unknown kind " + kind);
        }
        foreach (string type in Str(a, "with", "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
        {
            Type t = typeof(GameContent).Assembly.GetType(type) ?? typeof(GameContent).Assembly.GetType("UnityEngine." + type);
            if (t == null)
            {
                throw new InvalidDataException("content.txt: no component type " + type);
            }
            go.AddComponent(t);
        }
    }

    private static void MakeItem(GameObject go, Dictionary<string, string> a)
    {
        ItemDrop drop = go.AddComponent<ItemDrop>();
        ItemDrop.ItemData data = drop.m_itemData;
        ItemDrop.ItemData.SharedData s = data.m_shared;
        data.m_dropPrefab = go;
        s.m_name = Str(a, "name", "$item_" + go.name.ToLowerInvariant());
        s.m_itemType = Enum<ItemDrop.ItemData.ItemType>(Str(a, "type", "Material"));
        s.m_maxStackSize = Int(a, "stack", 1);
        s.m_maxQuality = Int(a, "quality", 1);
        s.m_weight = Num(a, "weight", 1f);
        s.m_value = Int(a, "value", 0);
        s.m_food = Num(a, "food", 0f);
        s.m_foodStamina = Num(a, "stamina", 0f);
        s.m_foodRegen = Num(a, "regen", 0f);
        s.m_foodBurnTime = Num(a, "burn", 0f);
        s.m_armor = Num(a, "armor", 0f);
        s.m_armorPerLevel = Num(a, "armorlvl", 0f);
        s.m_blockPower = Num(a, "block", 0f);
        s.m_useDurability = a.ContainsKey("durability");
        s.m_maxDurability = Num(a, "durability", 100f);
        s.m_useDurabilityDrain = Num(a, "drain", 1f);
        data.m_durability = s.m_maxDurability;
        s.m_toolTier = Int(a, "tier", 0);
        s.m_skillType = Enum<Skills.SkillType>(Str(a, "skill", "None"));
        s.m_ammoType = Str(a, "ammo", "");
        s.m_aiAttackRange = Num(a, "range", 2f);
        s.m_aiAttackInterval = Num(a, "interval", 2f);
        s.m_damages = Damages(Str(a, "dmg", ""));
        if (a.ContainsKey("pieces"))
        {
            s.m_buildPieces = Table(a["pieces"]);
        }
        if (a.ContainsKey("effect"))
        {
            // The consume effect is a bare SE_Stats that carries only its name, unlike the status
            // effects of the game's consumables, which come with their own settings.
            StatusEffect se = ScriptableObject.CreateInstance<SE_Stats>();
            se.name = a["effect"];
            StatusEffects.Add(se);
            s.m_consumeStatusEffect = se;
        }
        Collide(go, a, "item", new Vector3(0.4f, 0.4f, 0.4f));
        Items.Add(go);
    }

    private static Piece AddPiece(GameObject go, Dictionary<string, string> a)
    {
        Piece p = go.AddComponent<Piece>();
        p.m_name = Str(a, "name", "$piece_" + go.name.ToLowerInvariant());
        p.m_category = Enum<Piece.PieceCategory>(Str(a, "cat", "Misc"));
        p.m_cultivatedGroundOnly = a.ContainsKey("cultivated");
        Links.Add(() => p.m_resources = Reqs(Str(a, "res", "")));
        if (a.ContainsKey("station"))
        {
            Links.Add(() => p.m_craftingStation = Get(a["station"]).GetComponent<CraftingStation>());
        }
        if (a.ContainsKey("tool"))
        {
            Table(a["tool"]).m_pieces.Add(go);
        }
        return p;
    }

    private static void MakePiece(GameObject go, Dictionary<string, string> a)
    {
        Piece piece = AddPiece(go, a);
        if (a.ContainsKey("health"))
        {
            go.AddComponent<WearNTear>().m_health = Num(a, "health", 100f);
        }
        if (a.ContainsKey("container"))
        {
            string[] wh = a["container"].Split('x');
            Container c = go.AddComponent<Container>();
            c.m_name = piece.m_name;
            c.m_width = int.Parse(wh[0]);
            c.m_height = int.Parse(wh[1]);
        }
        if (a.ContainsKey("fire"))
        {
            string[] f = a["fire"].Split(':');
            Fireplace fire = go.AddComponent<Fireplace>();
            fire.m_name = piece.m_name;
            fire.m_maxFuel = Float(f[1]);
            fire.m_secPerFuel = Float(f[2]);
            fire.m_startFuel = f.Length > 3 ? Float(f[3]) : 1f;
            fire.m_infiniteFuel = a.ContainsKey("infinite");
            Links.Add(() => fire.m_fuelItem = Item(f[0]));
        }
        if (a.ContainsKey("bed"))
        {
            go.AddComponent<Bed>();
        }
        if (a.ContainsKey("door"))
        {
            go.AddComponent<Door>().m_name = piece.m_name;
        }
        if (a.ContainsKey("craft"))
        {
            string[] c = a["craft"].Split(':');
            CraftingStation station = go.AddComponent<CraftingStation>();
            station.m_name = c[0];
            station.m_rangeBuild = Float(c[1]);
        }
        if (a.ContainsKey("ext"))
        {
            StationExtension ext = go.AddComponent<StationExtension>();
            Links.Add(() => ext.m_craftingStation = Get(a["ext"]).GetComponent<CraftingStation>());
        }
        if (a.ContainsKey("smelter"))
        {
            MakeSmelter(go, piece, a);
        }
        if (a.ContainsKey("cook"))
        {
            CookingStation cook = go.AddComponent<CookingStation>();
            cook.m_name = piece.m_name;
            cook.m_slots = Int(a, "slots", 2);
            Links.Add(() =>
            {
                foreach (string conv in a["cook"].Split(','))
                {
                    string[] ft = conv.Split('>', ':');
                    cook.m_conversion.Add(new CookingStation.ItemConversion { m_from = Item(ft[0]), m_to = Item(ft[1]), m_cookTime = Float(ft[2]) });
                }
            });
        }
        Collide(go, a, "piece", Vector3.one);
    }

    /// smelter=FUEL:maxFuel:maxOre:fuelPerProduct:secPerProduct (FUEL "-" for none), conv=Ore>Product,...
    private static void MakeSmelter(GameObject go, Piece piece, Dictionary<string, string> a)
    {
        string[] f = a["smelter"].Split(':');
        Smelter smelter = go.AddComponent<Smelter>();
        smelter.m_name = piece.m_name;
        smelter.m_maxFuel = int.Parse(f[1]);
        smelter.m_maxOre = int.Parse(f[2]);
        smelter.m_fuelPerProduct = int.Parse(f[3]);
        smelter.m_secPerProduct = Float(f[4]);
        Links.Add(() =>
        {
            smelter.m_fuelItem = f[0] == "-" ? null : Item(f[0]);
            foreach (string conv in Str(a, "conv", "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] ft = conv.Split('>');
                smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = Item(ft[0]), m_to = Item(ft[1]) });
            }
        });
    }

    private static void MakePlant(GameObject go, Dictionary<string, string> a)
    {
        Piece piece = AddPiece(go, a);
        Plant plant = go.AddComponent<Plant>();
        plant.m_name = piece.m_name;
        plant.m_growTime = Num(a, "time", 3000f);
        plant.m_growTimeMax = Num(a, "max", plant.m_growTime);
        plant.m_growRadius = Num(a, "radius", 0.5f);
        plant.m_needCultivatedGround = a.ContainsKey("cultivated");
        foreach (string b in Str(a, "biome", "").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
        {
            plant.m_biome |= Enum<Heightmap.Biome>(b);
        }
        Links.Add(() => plant.m_grownPrefabs = Array.ConvertAll(a["grown"].Split('|'), Get));
        Collide(go, a, "piece_nonsolid", new Vector3(0.3f, 0.5f, 0.3f));
    }

    private static void MakeTerrain(GameObject go, Dictionary<string, string> a)
    {
        AddPiece(go, a);
        TerrainOp op = go.AddComponent<TerrainOp>();
        op.m_settings.m_level = a.ContainsKey("level");
        op.m_settings.m_levelRadius = Num(a, "levelr", 2f);
        op.m_settings.m_paintCleared = a.ContainsKey("paint");
        op.m_settings.m_paintType = Enum<TerrainOp.PaintType>(Str(a, "paint", "Dirt"));
        op.m_settings.m_paintRadius = Num(a, "paintr", 2f);
    }

    private static void MakePickable(GameObject go, Dictionary<string, string> a)
    {
        Pickable p = go.AddComponent<Pickable>();
        p.m_amount = Int(a, "amount", 1);
        p.m_respawnTimeMinutes = Num(a, "respawn", 0f);
        p.m_overrideName = Str(a, "name", "");
        Links.Add(() => p.m_itemPrefab = Get(a["item"]));
        Collide(go, a, "piece_nonsolid", new Vector3(0.8f, 0.8f, 0.8f));
    }

    private static void MakeTree(GameObject go, Dictionary<string, string> a)
    {
        TreeBase tree = go.AddComponent<TreeBase>();
        tree.m_name = Str(a, "name", go.name);
        tree.m_health = Num(a, "health", 50f);
        tree.m_minToolTier = Int(a, "tier", 0);
        tree.m_dropWhenDestroyed = Drops(Str(a, "drops", ""));
        Links.Add(() =>
        {
            tree.m_logPrefab = a.ContainsKey("log") ? Get(a["log"]) : null;
            tree.m_stubPrefab = a.ContainsKey("stub") ? Get(a["stub"]) : null;
        });
        Collide(go, a, "static_solid", new Vector3(1f, 8f, 1f));
    }

    private static void MakeLog(GameObject go, Dictionary<string, string> a)
    {
        TreeLog log = go.AddComponent<TreeLog>();
        log.m_name = Str(a, "name", go.name);
        log.m_health = Num(a, "health", 60f);
        log.m_minToolTier = Int(a, "tier", 0);
        log.m_dropWhenDestroyed = Drops(Str(a, "drops", ""));
        if (a.ContainsKey("sub"))
        {
            string[] sub = a["sub"].Split(':');
            // Sub log points are only a count here, an array of null Transforms of the given
            // length, whereas the game's logs hold child transforms that mark where each smaller
            // log appears.
            log.m_subLogPoints = new Transform[int.Parse(sub[1])];
            Links.Add(() => log.m_subLogPrefab = Get(sub[0]));
        }
        Collide(go, a, "Default", new Vector3(1f, 1f, 6f));
    }

    private static void MakeRock(GameObject go, Dictionary<string, string> a, bool five)
    {
        if (five)
        {
            MineRock5 rock = go.AddComponent<MineRock5>();
            rock.m_name = Str(a, "name", go.name);
            rock.m_health = Num(a, "health", 100f);
            rock.m_minToolTier = Int(a, "tier", 0);
            rock.m_dropItems = Drops(Str(a, "drops", ""));
        }
        else
        {
            MineRock rock = go.AddComponent<MineRock>();
            rock.m_name = Str(a, "name", go.name);
            rock.m_health = Num(a, "health", 100f);
            rock.m_minToolTier = Int(a, "tier", 0);
            rock.m_dropItems = Drops(Str(a, "drops", ""));
        }
        Collide(go, a, "static_solid", new Vector3(3f, 2f, 3f));
    }

    private static void MakeStump(GameObject go, Dictionary<string, string> a)
    {
        Destructible d = go.AddComponent<Destructible>();
        d.m_name = Str(a, "name", "");
        d.m_health = Num(a, "health", 20f);
        d.m_minToolTier = Int(a, "tier", 0);
        d.m_destructibleType = Enum<DestructibleType>(Str(a, "type", "Tree"));
        go.AddComponent<DropOnDestroyed>().m_dropWhenDestroyed = Drops(Str(a, "drops", ""));
        Collide(go, a, "static_solid", new Vector3(1f, 1f, 1f));
    }

    private static void MakeCreature(GameObject go, Dictionary<string, string> a)
    {
        Character c = a.ContainsKey("humanoid") ? Unarmed(go.AddComponent<Humanoid>(), a) : go.AddComponent<Character>();
        c.m_name = Str(a, "name", go.name);
        c.m_health = Num(a, "health", 10f);
        c.m_faction = Enum<Character.Faction>(Str(a, "faction", "AnimalsVeg"));
        if (Str(a, "ai", "Monster") == "Animal")
        {
            go.AddComponent<AnimalAI>();
        }
        else
        {
            go.AddComponent<MonsterAI>();
        }
        CharacterDrop drops = go.AddComponent<CharacterDrop>();
        Links.Add(() =>
        {
            foreach (string d in Str(a, "drops", "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] f = d.Split(':');
                drops.m_drops.Add(new CharacterDrop.Drop { m_prefab = Get(f[0]), m_amountMin = int.Parse(f[1]), m_amountMax = int.Parse(f[2]), m_chance = Float(f[3]) });
            }
        });
        Collide(go, a, "character", new Vector3(0.8f, 1.6f, 0.8f));
    }

    private static Humanoid Unarmed(Humanoid h, Dictionary<string, string> a)
    {
        if (a.ContainsKey("unarmed"))
        {
            Links.Add(() => h.m_unarmedWeapon = Item(a["unarmed"]));
        }
        return h;
    }

    /// recipe ITEM res=Wood:5,Stone:2 station=piece_workbench level=1 amount=1
    private static void AddRecipe(string item, Dictionary<string, string> a)
    {
        Recipe r = ScriptableObject.CreateInstance<Recipe>();
        r.name = "Recipe_" + item;
        r.m_item = Item(item);
        r.m_amount = Int(a, "amount", 1);
        r.m_minStationLevel = Int(a, "level", 1);
        r.m_resources = Reqs(Str(a, "res", ""));
        r.m_craftingStation = a.ContainsKey("station") ? Get(a["station"]).GetComponent<CraftingStation>() : null;
        Recipes.Add(r);
    }

    private static void Collide(GameObject go, Dictionary<string, string> a, string layer, Vector3 size)
    {
        // Each object gets a single BoxCollider resting on its origin, sized by size= or by the
        // default passed in, rather than the colliders shaped to each model that the game's
        // prefabs carry.
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.size = a.ContainsKey("size") ? Vec(a["size"]) : size;
        box.center = new Vector3(0f, box.size.y * 0.5f, 0f);
        go.layer = LayerMask.NameToLayer(Str(a, "layer", layer));
    }

    private static PieceTable Table(string tool)
    {
        PieceTable table;
        if (!Tables.TryGetValue(tool, out table))
        {
            table = Engine.NewPrefab("_" + tool + "PieceTable").AddComponent<PieceTable>();
            Tables[tool] = table;
        }
        return table;
    }

    /// Wood:10,Resin:4 (a third field 0 means not recovered when taken down)
    private static Piece.Requirement[] Reqs(string text)
    {
        var list = new List<Piece.Requirement>();
        foreach (string r in text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string[] f = r.Split(':');
            list.Add(new Piece.Requirement { m_resItem = Item(f[0]), m_amount = int.Parse(f[1]), m_recover = f.Length < 3 || f[2] != "0" });
        }
        return list.ToArray();
    }

    /// Wood:2:3,Resin:1:2 — every entry drops once, a stack between its min and max.
    private static DropTable Drops(string text)
    {
        var table = new DropTable { m_oneOfEach = true };
        foreach (string d in text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string[] f = d.Split(':');
            string item = f[0];
            var data = new DropTable.DropData { m_stackMin = int.Parse(f[1]), m_stackMax = int.Parse(f[2]), m_weight = 1f };
            table.m_drops.Add(data);
            int index = table.m_drops.Count - 1;
            Links.Add(() =>
            {
                DropTable.DropData linked = table.m_drops[index];
                linked.m_item = Get(item);
                table.m_drops[index] = linked;
            });
        }
        table.m_dropMin = table.m_dropMax = table.m_drops.Count;
        return table;
    }

    /// chop:15,slash:10 sets m_chop and m_slash of the damage.
    private static HitData.DamageTypes Damages(string text)
    {
        object boxed = Activator.CreateInstance(typeof(HitData.DamageTypes));
        foreach (string d in text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string[] f = d.Split(':');
            FieldInfo field = typeof(HitData.DamageTypes).GetField("m_" + f[0]);
            if (field == null)
            {
                throw new InvalidDataException("content.txt: no damage type " + f[0]);
            }
            field.SetValue(boxed, Float(f[1]));
        }
        return (HitData.DamageTypes)boxed;
    }

    private static GameObject Get(string name)
    {
        GameObject go;
        if (!ByName.TryGetValue(name, out go))
        {
            throw new InvalidDataException("content.txt: no prefab " + name);
        }
        return go;
    }

    private static ItemDrop Item(string name)
    {
        ItemDrop drop = Get(name).GetComponent<ItemDrop>();
        if (drop == null)
        {
            throw new InvalidDataException("content.txt: " + name + " is not an item");
        }
        return drop;
    }

    private static T Enum<T>(string text) where T : struct
    {
        return (T)System.Enum.Parse(typeof(T), text, true);
    }

    private static string Str(Dictionary<string, string> a, string key, string fallback)
    {
        string v;
        return a.TryGetValue(key, out v) ? v : fallback;
    }

    private static int Int(Dictionary<string, string> a, string key, int fallback)
    {
        return a.ContainsKey(key) ? int.Parse(a[key], CultureInfo.InvariantCulture) : fallback;
    }

    private static float Num(Dictionary<string, string> a, string key, float fallback)
    {
        return a.ContainsKey(key) ? Float(a[key]) : fallback;
    }

    private static float Float(string text)
    {
        return float.Parse(text, CultureInfo.InvariantCulture);
    }

    private static Vector3 Vec(string text)
    {
        string[] f = text.Split(',');
        return new Vector3(Float(f[0]), Float(f[1]), Float(f[2]));
    }
}
