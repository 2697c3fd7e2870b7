/*
 * Dev aids installed with Harmony, plus a once-a-second poll of a command file. Apply adds two
 * postfixes. One copies each console line into the BepInEx log. The other forces Valheim's
 * intro-seen preference to true. Both read their config entry on every call, so they stay
 * installed but do nothing while their option is off. Tick, called repeatedly, reads
 * dev_commands.txt under Folders.Root, empties it and runs each remaining line as a console
 * command.
 */
using System;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using ValheimDynasty.Core;

namespace ValheimDynasty.DebugTools
{
    /// <summary>
    /// Dev-only helpers: the console-output log and running console commands from a file (both gated by
    /// ModConfig.DevCommandFile), and the intro-skip toggle (gated by ModConfig.SkipIntro).
    /// </summary>
    internal static class DevCommandFile
    {
        /// <summary>
        /// Each patch has its own try, so a failure in the first doesn't keep the intro patch from
        /// being tried.
        /// </summary>
        public static void Apply(Harmony harmony)
        {
            // Mirror every console message into the log (debugging aid for console-driven changes).
            try
            {
                MethodInfo addString = AccessTools.Method(typeof(Terminal), "AddString", new[] { typeof(string) });
                if (addString != null)
                {
                    harmony.Patch(addString, postfix: new HarmonyMethod(
                        AccessTools.Method(typeof(DevCommandFile), nameof(AddString_Postfix))));
                }
            }
            catch (Exception e)
            {
                Safe.Report("DevCommandFile.Apply", e);
            }

            // The "skip intro" toggle: force Valheim's own "intro already seen" check true while it's on.
            try
            {
                // Looked up by name. If the type isn't found, patched stays 0 and the warning
                // below is logged.
                Type platformPrefs = AccessTools.TypeByName("PlatformPrefs");
                int patched = 0;
                if (platformPrefs != null)
                {
                    // Every declared overload named GetBool that returns bool and takes a string
                    // first is patched. Zero, one or several may match.
                    foreach (MethodInfo method in AccessTools.GetDeclaredMethods(platformPrefs))
                    {
                        if (method.Name != "GetBool" || method.ReturnType != typeof(bool))
                        {
                            continue;
                        }
                        ParameterInfo[] ps = method.GetParameters();
                        if (ps.Length == 0 || ps[0].ParameterType != typeof(string))
                        {
                            continue;
                        }
                        harmony.Patch(method, postfix: new HarmonyMethod(
                            AccessTools.Method(typeof(DevCommandFile), nameof(GetBool_Postfix))));
                        patched++;
                    }
                }

                if (patched == 0)
                {
                    DynastyPlugin.Log.LogWarning("SkipIntro: couldn't find Valheim's intro setting; the intro will play.");
                }
            }
            catch (Exception e)
            {
                Safe.Report("DevCommandFile.SkipIntro", e);
            }
        }

        /// <summary>
        /// __0 is Harmony's binding for the first argument, the preference key. Only that one key
        /// is overridden, and only while SkipIntro is on. Otherwise the game's own result passes
        /// through.
        /// </summary>
        private static void GetBool_Postfix(string __0, ref bool __result)
        {
            if (__0 == "SkipIntroCinematic" && ModConfig.SkipIntro != null && ModConfig.SkipIntro.Value)
            {
                __result = true;
            }
        }

        /// <summary>
        /// This runs for every console line, so the config check keeps the log quiet unless the
        /// option is on.
        /// </summary>
        private static void AddString_Postfix(string text)
        {
            if (ModConfig.DevCommandFile.Value)
            {
                DynastyPlugin.Log.LogInfo("CONSOLE: " + text);
            }
        }

        private static float _next;

        private static string FilePath => Path.Combine(Folders.Root, "dev_commands.txt");

        /// <summary>Reads the file once a second (gated by ModConfig.DevCommandFile) and runs any lines in it.</summary>
        public static void Tick()
        {
            if (!ModConfig.DevCommandFile.Value || Time.realtimeSinceStartup < _next)
            {
                return;
            }
            // Set before the file checks, so a missing or empty file is polled once a second
            // rather than every frame.
            _next = Time.realtimeSinceStartup + 1f;

            string path = FilePath;
            if (!File.Exists(path))
            {
                return;
            }

            string[] lines = File.ReadAllLines(path);
            if (lines.Length == 0)
            {
                return;
            }
            // The file is emptied before any line runs, so the next poll doesn't run the same
            // commands again.
            File.WriteAllText(path, string.Empty);

            foreach (string raw in lines)
            {
                string line = raw.Trim();
                // Blank lines and lines starting with # are skipped, so the file can hold notes.
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                DynastyPlugin.Log.LogInfo("DEV> " + line);
                // With no console, lines are only logged. They have already been removed from the
                // file.
                if (Console.instance != null)
                {
                    Console.instance.TryRunCommand(line, false, true);
                }
            }
        }
    }
}
