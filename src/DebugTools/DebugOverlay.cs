/*
 * Shows a status box in the top-left corner while the overlay's config entry is on. HandleInput
 * flips that entry when its key is pressed, and Draw reads it each call, so the toggle and the
 * drawing stay in step through the config alone. Draw rebuilds the text at most every 0.25 seconds
 * of real time, using the role, calendar, world-data, network-sync and module-host state. Between
 * rebuilds it redraws the cached string.
 */
using System.Text;
using UnityEngine;
using ValheimDynasty.Core;
using ValheimDynasty.Net;

namespace ValheimDynasty.DebugTools
{
    /// <summary>
    /// On-screen status, refreshed 4 times a second. (The Calendar.DayChanged event exists for modules to
    /// react to; this overlay just polls what it needs.)
    /// </summary>
    internal static class DebugOverlay
    {
        /// <summary>
        /// Reused for every rebuild and cleared by setting Length to 0, so refreshing doesn't
        /// allocate a new builder.
        /// </summary>
        private static readonly StringBuilder Sb = new StringBuilder(512);
        private static GUIStyle _style;
        private static string _text = string.Empty;
        /// <summary>
        /// Starts at 0, so the first visible Draw builds the text at once.
        /// </summary>
        private static float _nextRefresh;

        public static void HandleInput()
        {
            if (ModConfig.DebugOverlayKey.Value.IsDown())
            {
                // The shown state lives in the config entry, not in this class, so anything else
                // that changes that entry also shows or hides the box.
                ModConfig.DebugOverlayVisible.Value = !ModConfig.DebugOverlayVisible.Value;
            }
        }

        /// <summary>Called from the plugin's OnGUI; does nothing when hidden.</summary>
        public static void Draw(ModuleHost modules)
        {
            if (!ModConfig.DebugOverlayVisible.Value)
            {
                return;
            }

            // Created lazily inside Draw because GUI.skin can only be used during OnGUI. Later
            // calls reuse the same style.
            if (_style == null)
            {
                _style = new GUIStyle(GUI.skin.box)
                {
                    alignment = TextAnchor.UpperLeft,
                    fontSize = 13,
                    wordWrap = false,
                    padding = new RectOffset(10, 10, 8, 8)
                };
                _style.normal.textColor = Color.white;
            }

            // Uses real time, so the text keeps refreshing when game time is paused or scaled. At
            // 60 frames a second, about every 15th Draw rebuilds.
            if (Time.realtimeSinceStartup >= _nextRefresh)
            {
                _nextRefresh = Time.realtimeSinceStartup + 0.25f;
                _text = Build(modules);
            }

            GUIContent content = new GUIContent(_text);
            // Measured from the cached text on every call. Word wrap is off, so the box grows with
            // the longest line and with the number of lines.
            Vector2 size = _style.CalcSize(content);
            GUI.Box(new Rect(12f, 12f, size.x, size.y), content, _style);
        }

        private static string Build(ModuleHost modules)
        {
            Sb.Length = 0;
            Sb.Append(DynastyPlugin.ModName).Append(' ').Append(DynastyPlugin.ModVersion).Append("  (unofficial mod, F8 to hide)\n");
            Sb.Append("Role: ").Append(GameApi.Role).Append('\n');

            if (GameApi.InWorld)
            {
                Sb.Append("Calendar: ").Append(GameCalendar.Describe()).Append('\n');
                Sb.Append("World data: ").Append(ModData.IsLoaded ? ModData.Count + " entries" : "waiting").Append('\n');

                // Inside a world the role is Client, SoloOrHost or DedicatedServer. The else
                // branch covers both server kinds, which show save and send counters.
                if (GameApi.Role == NetRole.Client)
                {
                    Sb.Append("Server sync: ").Append(NetSync.HasSnapshot ? "in sync" : "waiting for server").Append('\n');
                    if (NetSync.LastPingMs >= 0f)
                    {
                        Sb.Append("Last ping: ").Append(NetSync.LastPingMs.ToString("0")).Append(" ms\n");
                    }
                }
                else if (GameApi.IsServer)
                {
                    Sb.Append("Authority: this game (server)\n");
                    Sb.Append("Unsaved changes: ").Append(ModData.IsDirty ? "yes" : "no").Append('\n');
                    Sb.Append("Sent: ").Append(NetSync.SnapshotsSent).Append(" snapshots, ")
                      .Append(NetSync.DeltasSent).Append(" changes; dropped requests: ")
                      .Append(NetSync.RequestsDropped).Append('\n');
                }
            }

            if (modules != null)
            {
                Sb.Append("Modules:");
                foreach (ModuleStatus status in modules.Describe())
                {
                    Sb.Append("\n  ").Append(status.Name).Append(": ").Append(status.State);
                    // Only a faulted module shows its last error. Other states print just the
                    // state name.
                    if (status.State == ModuleState.Faulted && status.LastError != null)
                    {
                        Sb.Append(" (").Append(status.LastError).Append(')');
                    }
                }
            }

            return Sb.ToString();
        }
    }
}
