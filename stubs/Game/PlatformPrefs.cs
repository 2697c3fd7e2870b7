// Stand-in for the game's PlatformPrefs: the player's saved settings by key (kept for the session).
using System.Collections.Generic;

public static class PlatformPrefs
{
    private static readonly Dictionary<string, string> Values = new Dictionary<string, string>();

    public static bool GetBool(string key, bool defaultValue = false) => Values.TryGetValue(key, out string value) ? value == "1" : defaultValue;

    public static void SetBool(string key, bool value) => Values[key] = value ? "1" : "0";
}
