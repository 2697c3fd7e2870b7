/*
 * Bends Valheim weather and crop health to the current season through two Harmony postfixes that
 * are attached at runtime. Apply patches EnvMan.GetAvailableEnvironments and Plant.UpdateHealth
 * when they are found, then resolves the plant status enum values that the crop postfix compares
 * against. The crop postfix does nothing until Apply has run, because _tooCold stays null before
 * then. The weather postfix reads the biome from the original's first argument and asks
 * SeasonsModule for the season's WeatherTable. It then builds EnvEntry lists from EnvSetup objects
 * that are looked up by name and cached. Reflection handles are resolved once into static fields,
 * and each path returns early when one of them is missing.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using ValheimDynasty.Core;

namespace ValheimDynasty.Seasons
{
    /// <summary>
    /// Small, version-tolerant Valheim patches: EnvMan.GetAvailableEnvironments (season
    /// weather + winter cold) and Plant.UpdateHealth (crops stop growing in winter).
    /// Everything degrades to vanilla behaviour when the game internals aren't found.
    /// </summary>
    internal static class SeasonPatches
    {
        /// <summary>
        /// Counts every weather postfix call, including those that exit early; the shown code never
        /// resets it.
        /// </summary>
        public static int Calls;

        public static void Apply(Harmony harmony)
        {
            Patch(harmony, typeof(EnvMan), "GetAvailableEnvironments", nameof(GetAvailableEnvironments_Postfix));
            Patch(harmony, typeof(Plant), "UpdateHealth", nameof(Plant_UpdateHealth_Postfix));

            // Resolve the PlantStatus values we want, tolerating Valheim renames.
            if (PlantStatus != null && PlantStatus.FieldType.IsEnum)
            {
                _healthy = SafeEnum(PlantStatus.FieldType, "Healthy");
                // If neither name exists, _tooCold stays null and the crop postfix returns at its
                // handle check. A missing "Healthy" leaves _healthy null, and then no boxed status
                // ever equals it.
                _tooCold = SafeEnum(PlantStatus.FieldType, "TooCold") ?? SafeEnum(PlantStatus.FieldType, "WrongBiome");
            }
        }

        // ------------------------------------------------------------------ weather

        private static readonly MethodInfo GetEnvMethod = AccessTools.Method(typeof(EnvMan), "GetEnv", new[] { typeof(string) });
        /// <summary>
        /// When the field is absent this is null, and entries are added without their resolved
        /// EnvSetup.
        /// </summary>
        private static readonly FieldInfo EnvEntryEnv = AccessTools.Field(typeof(EnvEntry), "m_env");
        /// <summary>
        /// A diagnostic string for the outcome of the latest postfix call; it reads "none" until
        /// the first call.
        /// </summary>
        public static string LastResult = "none";
        /// <summary>
        /// A log line is written only when LastResult differs from the last logged text, so
        /// repeated identical calls stay quiet.
        /// </summary>
        private static string _lastLogged;

        [HarmonyPostfix]
        private static void GetAvailableEnvironments_Postfix(object[] __args, ref List<EnvEntry> __result)
        {
            Calls++;
            if (!SeasonsModule.Active) { LastResult = "inactive"; return; }
            if (__args == null || __args.Length == 0) { LastResult = "no args"; return; }
            if (!TryGetBiome(__args[0], out Heightmap.Biome biome))
            {
                LastResult = "no biome in " + (__args[0]?.GetType().Name ?? "null");
                return;
            }
            if (!SeasonsModule.AppliesTo(biome)) { LastResult = "biome " + biome + " not seasonal"; return; }

            SeasonsModule.WeatherTable table = SeasonsModule.CurrentWeather();
            // A null table means the season's spec is empty or has no usable pairs, so the vanilla
            // list stays.
            if (table == null) { LastResult = GameCalendar.Season + ": vanilla weather"; return; }
            if (EnvMan.instance == null) { LastResult = "no EnvMan"; return; }

            var result = new List<EnvEntry>(table.Names.Count);
            // Names and Weights are parallel lists, and index i pairs them. With
            // "Snow:4,Twilight_Snow:2,SnowStorm:1" and SnowStorm unknown, the result has two
            // options weighted 4 and 2.
            for (int i = 0; i < table.Names.Count; i++)
            {
                EnvSetup env = Env(table.Names[i]);
                if (env == null) continue;
                var entry = new EnvEntry { m_environment = table.Names[i], m_weight = table.Weights[i] };
                EnvEntryEnv?.SetValue(entry, env);
                result.Add(entry);
            }
            // If every name was unknown, the vanilla list is kept rather than replaced with an
            // empty one, yet LastResult still reports 0 options.
            if (result.Count > 0) __result = result;

            LastResult = $"{GameCalendar.Season} {biome}: {result.Count} options";
            if (LastResult != _lastLogged) { _lastLogged = LastResult; DynastyPlugin.Log.LogInfo("Seasons weather: " + LastResult); }
        }

        // ---------------------------------------------------------------- cold weather

        private static readonly FieldInfo EnvName = AccessTools.Field(typeof(EnvSetup), "m_name");
        private static readonly FieldInfo EnvCold = AccessTools.Field(typeof(EnvSetup), "m_isCold");
        private static readonly FieldInfo EnvFreezing = AccessTools.Field(typeof(EnvSetup), "m_isFreezing");
        private static readonly FieldInfo EnvFreezingAtNight = AccessTools.Field(typeof(EnvSetup), "m_isFreezingAtNight");
        /// <summary>
        /// MemberwiseClone makes a shallow copy, so reference-type fields of the clone point at the
        /// same objects as the original.
        /// </summary>
        private static readonly MethodInfo CloneMethod = AccessTools.Method(typeof(object), "MemberwiseClone");
        /// <summary>
        /// Holds base environments under their own names and mild copies under "VD_Mild_"-prefixed
        /// keys; the shown code never removes entries.
        /// </summary>
        private static readonly Dictionary<string, EnvSetup> EnvCache = new Dictionary<string, EnvSetup>();
        /// <summary>
        /// Missing names are never cached, so the lookup is retried on each call, but the warning
        /// is logged only once per name.
        /// </summary>
        private static readonly HashSet<string> MissingEnvs = new HashSet<string>();

        /// <summary>
        /// Only Snow and Twilight_Snow get a mild copy, and only in winter with MildWinterDays on;
        /// SnowStorm and all other weathers keep their vanilla flags.
        /// </summary>
        private static EnvSetup Env(string name)
        {
            EnvSetup env = BaseEnv(name);
            if (env == null) return null;
            if (!SeasonsConfig.MildWinterDays.Value || GameCalendar.Season != Season.Winter) return env;
            if (!(name == "Snow" || name == "Twilight_Snow")) return env;
            return MildCopy(name, env);
        }

        /// <summary>
        /// For "Snow" the key is "VD_Mild_Snow", and the copy is also renamed to that key so it is
        /// told apart from the original. If any handle is missing or the clone fails, the source is
        /// returned and winter snow keeps its vanilla flags.
        /// </summary>
        private static EnvSetup MildCopy(string name, EnvSetup source)
        {
            string key = "VD_Mild_" + name;
            if (EnvCache.TryGetValue(key, out EnvSetup cached) && cached != null) return cached;
            if (CloneMethod == null || EnvCold == null || EnvFreezing == null || EnvFreezingAtNight == null) return source;
            EnvSetup copy = Safe.Get("Seasons.MildCopy", () => CloneMethod.Invoke(source, null) as EnvSetup);
            if (copy == null) return source;
            EnvName?.SetValue(copy, key);
            EnvCold.SetValue(copy, true);
            EnvFreezing.SetValue(copy, false);
            EnvFreezingAtNight.SetValue(copy, true);
            EnvCache[key] = copy;
            return copy;
        }

        public static string DescribeEnv(EnvSetup env)
        {
            if (env == null) return "none";
            // A flag whose field handle is null interpolates as empty text.
            return $"{env.m_name} (cold {EnvCold?.GetValue(env)}, freezing {EnvFreezing?.GetValue(env)}, freezing at night {EnvFreezingAtNight?.GetValue(env)})";
        }

        private static EnvSetup BaseEnv(string name)
        {
            if (EnvCache.TryGetValue(name, out EnvSetup cached) && cached != null) return cached;
            if (GetEnvMethod == null) return null;
            // GetEnv is invoked on the live EnvMan.instance; successful results are cached by name
            // at the end.
            EnvSetup env = Safe.Get("Seasons.GetEnv", () => GetEnvMethod.Invoke(EnvMan.instance, new object[] { name }) as EnvSetup);
            if (env == null)
            {
                if (MissingEnvs.Add(name))
                    DynastyPlugin.Log.LogWarning($"Seasons: weather '{name}' doesn't exist in this Valheim version; skipped.");
                return null;
            }
            EnvCache[name] = env;
            return env;
        }

        // --------------------------------------------------------------- crops and frost

        private static object _healthy;
        private static object _tooCold;
        private static readonly FieldInfo PlantStatus = AccessTools.Field(typeof(Plant), "m_status");
        private static readonly FieldInfo PlantNeedsCultivated = AccessTools.Field(typeof(Plant), "m_needCultivatedGround");
        private static readonly FieldInfo PlantDestroyIfCantGrow = AccessTools.Field(typeof(Plant), "m_destroyIfCantGrow");
        private static readonly FieldInfo PlantNView = AccessTools.Field(typeof(Plant), "m_nview");

        [HarmonyPostfix]
        private static void Plant_UpdateHealth_Postfix(Plant __instance)
        {
            if (!SeasonsModule.Active || !SeasonsConfig.CropsNeedSeason.Value) return;
            if (GameCalendar.Season != Season.Winter) return;
            if (PlantStatus == null || _tooCold == null || PlantNeedsCultivated == null) return;
            if (!(PlantNeedsCultivated.GetValue(__instance) is bool needs && needs)) return;
            if (!object.Equals(PlantStatus.GetValue(__instance), _healthy)) return;

            PlantStatus.SetValue(__instance, _tooCold);

            // After the grace period, cold crops die.
            if (SeasonsConfig.FrostKillsCrops.Value && PlantDestroyIfCantGrow != null &&
                GameCalendar.DayOfSeason > SeasonsConfig.FrostGraceDays.Value && IsOwner(__instance))
            {
                PlantDestroyIfCantGrow.SetValue(__instance, true);
            }
        }

        /// <summary>
        /// Returns false when the ZNetView handle or value is missing or the view is not valid.
        /// </summary>
        private static bool IsOwner(Plant plant)
        {
            var nview = PlantNView?.GetValue(plant) as ZNetView;
            return nview != null && nview.IsValid() && nview.IsOwner();
        }

        // -------------------------------------------------------------------- helpers

        // Accepts either a Heightmap.Biome or another argument type holding one. We search
        // by declared type and cache the member per argument type, so this keeps working
        // across Valheim versions.
        private static readonly Dictionary<Type, MemberInfo> BiomeMembers = new Dictionary<Type, MemberInfo>();

        /// <summary>
        /// Searches fields first and then non-indexed properties, taking the first member declared
        /// as Heightmap.Biome. A failed search is cached as null, so the scan and its warning
        /// happen once per argument type.
        /// </summary>
        private static bool TryGetBiome(object arg, out Heightmap.Biome biome)
        {
            biome = default;
            if (arg == null) return false;
            if (arg is Heightmap.Biome direct) { biome = direct; return true; }

            Type t = arg.GetType();
            if (!BiomeMembers.TryGetValue(t, out MemberInfo member))
            {
                member = null;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                    if (f.FieldType == typeof(Heightmap.Biome)) { member = f; break; }
                if (member == null)
                    foreach (PropertyInfo p in t.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                        if (p.PropertyType == typeof(Heightmap.Biome) && p.GetIndexParameters().Length == 0) { member = p; break; }
                BiomeMembers[t] = member;
                if (member == null) DynastyPlugin.Log.LogWarning($"Seasons: can't find a biome in {t.Name}; seasonal weather is off.");
            }
            if (member == null) return false;
            object value = member is FieldInfo fi ? fi.GetValue(arg) : ((PropertyInfo)member).GetValue(arg, null);
            if (!(value is Heightmap.Biome b)) return false;
            biome = b;
            return true;
        }

        /// <summary>
        /// Enum.Parse here is case-sensitive; an undefined name yields null instead of throwing.
        /// </summary>
        private static object SafeEnum(Type t, string name)
        {
            try { return Enum.Parse(t, name); } catch (Exception) { return null; }
        }

        private static void Patch(Harmony harmony, Type type, string methodName, string patchName)
        {
            try
            {
                // Looked up by name alone with no parameter types.
                MethodInfo original = AccessTools.Method(type, methodName);
                if (original == null)
                {
                    DynastyPlugin.Log.LogWarning($"Seasons patch skipped: {type.Name}.{methodName} not found.");
                    return;
                }
                harmony.Patch(original,
                    prefix: null,
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(SeasonPatches), patchName)));
            }
            catch (Exception ex)
            {
                // The exception is reported and not rethrown, so a failure on one patch does not
                // stop the next Apply call from patching.
                Safe.Report($"Seasons patch {type.Name}.{methodName}", ex);
            }
        }
    }
}
