/*
 * Draws the hunger, thirst and energy bars and the seasons text line with Unity's immediate-mode
 * GUI, and does work only on Repaint events. Each call derives a scale from screen height and
 * picks a position. That position comes either from Valheim's health bar, read through reflection
 * and converted from canvas world space to GUI coordinates, or from the configured offsets. The
 * season line is then stacked above the three bars. The health RectTransform, canvas and label
 * style are cached in static fields across calls, and one corner buffer is shared by all screen
 * conversions.
 */
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using ValheimDynasty.Core;
using ValheimDynasty.Seasons;

namespace ValheimDynasty.Needs
{
    // Hunger, thirst and energy bars, anchored next to Valheim's health bar.
    internal static class NeedsHud
    {
        /// <summary>
        /// Both members are looked up once by reflection. If a lookup fails, the result is null:
        /// IsHudHidden then reports false, and TryHealthRect returns false so manual placement is
        /// used.
        /// </summary>
        private static readonly MethodInfo HudHidden =
            AccessTools.Method(typeof(Hud), "IsUserHidden");
        private static readonly FieldInfo HealthRootField =
            AccessTools.Field(typeof(Hud), "m_healthBarRoot");
        /// <summary>
        /// A scratch buffer shared by every conversion. GetWorldCorners fills it bottom-left,
        /// top-left, top-right, bottom-right, so indices 0 and 2 are opposite corners.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];
        private static readonly Color HungerColor = new Color(0.86f, 0.55f, 0.22f);
        private static readonly Color ThirstColor = new Color(0.27f, 0.58f, 0.92f);
        private static readonly Color EnergyColor = new Color(0.9f, 0.82f, 0.3f);
        private static readonly Color Back = new Color(0f, 0f, 0f, 0.55f);

        private static GUIStyle _label;
        private static RectTransform _health;
        /// <summary>
        /// Set from whichever element is converted first and then reused for all later conversions.
        /// </summary>
        private static Canvas _canvas;

        public static void Draw()
        {
            // OnGUI also runs for layout and input events, and drawing only on Repaint avoids
            // repeating the same work for those events.
            if (Event.current == null || Event.current.type != EventType.Repaint)
            {
                return;
            }
            if (Player.m_localPlayer == null || Player.m_localPlayer.IsDead() || Hud.instance == null || IsHudHidden())
            {
                return;
            }
            bool showNeeds = NeedsConfig.ShowBars.Value && NeedsConfig.Enable.Value && NeedsModule.State != null;
            bool showSeasons = SeasonsModule.ShowHud;
            if (!showNeeds && !showSeasons)
            {
                return;
            }

            // At 1440p s is 1.333. At 720p the raw 0.667 is raised to 0.75 so the bars stay
            // readable.
            float s = Mathf.Max(0.75f, Screen.height / 1080f);
            float width = 200f * s;
            float barHeight = 19f * s;
            float barGap = 5f * s;
            int bars = showNeeds ? 3 : 0;
            // At s = 1 with all three bars, this is 3×19 + 2×5 = 67 pixels. With needs hidden, it
            // is 0.
            float barsTotal = bars * barHeight + (bars > 0 ? (bars - 1) * barGap : 0f);

            Rect health;
            float x, top;
            // Falls back to manual placement when anchoring is off, or when the health rect is
            // unavailable because the field is missing, the bar is inactive or its size is
            // degenerate.
            if (NeedsConfig.AnchorToHealthBar.Value && TryHealthRect(out health))
            {
                // Anchor to the right of the widest of the health bar, its label
                // and the guardian power display.
                float right = health.xMax;
                Hud h = Hud.instance;
                right = Mathf.Max(right, TextRight(h.m_healthText));
                if (h.m_gpRoot != null && h.m_gpRoot.gameObject.activeInHierarchy)
                {
                    right = Mathf.Max(right, ScreenRect(h.m_gpRoot).xMax);
                    right = Mathf.Max(right, TextRight(h.m_gpName));
                    right = Mathf.Max(right, TextRight(h.m_gpCooldown));
                }
                x = right + NeedsConfig.AnchorGap.Value * s;
                // GUI y grows downward, so yMax is the health bar's bottom edge. The stack's
                // bottom lines up with it and grows upward.
                top = health.yMax;
            }
            else
            {
                x = NeedsConfig.BarsX.Value * s;
                // At 1080p with the default offset of 250, top = 1080 − 250 + 67 = 897 and barsTop
                // = 830. The offset therefore measures from the screen bottom to the top of the
                // bar stack.
                top = Screen.height - NeedsConfig.BarsBottomOffset.Value * s + barsTotal;
            }
            float barsTop = top - barsTotal;

            // GUI.skin can only be read during OnGUI, so the style is built lazily on the first
            // draw.
            if (_label == null)
            {
                _label = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleLeft,
                    fontStyle = FontStyle.Bold,
                    wordWrap = false,
                };
            }
            // Set on every call so that a change in resolution resizes the text.
            _label.fontSize = Mathf.RoundToInt(14f * s);

            if (showSeasons)
            {
                // The season line sits one bar height plus one gap above the stack, or above top
                // itself when the needs bars are hidden.
                float y = (bars > 0 ? barsTop : top) - barHeight - barGap;
                Text(new Rect(x + 2f, y, width * 1.5f, barHeight), SeasonsModule.HudText, Color.white);
            }
            if (showNeeds)
            {
                NeedsState needs = NeedsModule.State;
                float low = NeedsConfig.LowThreshold.Value;
                // Each bar steps down by barHeight + barGap, so at s = 1 the three bars start at
                // barsTop, +24 and +48.
                Bar(x, barsTop, width, barHeight, "Hunger", needs.Hunger, HungerColor, low);
                Bar(x, barsTop + barHeight + barGap, width, barHeight, "Thirst", needs.Thirst, ThirstColor, low);
                Bar(x, barsTop + 2 * (barHeight + barGap), width, barHeight, "Energy", needs.Energy, EnergyColor, low);
            }
        }

        // World corners of a UI rect mapped to GUI screen space (y measured
        // from the top, which is what GUI.Label takes).
        private static Rect ScreenRect(RectTransform t)
        {
            // Camera is null for overlay canvases, as WorldToScreenPoint expects. Taking the min
            // and max of both corners keeps the rect valid even if the mapped corners come out
            // swapped.
            t.GetWorldCorners(Corners);
            if (_canvas == null)
            {
                _canvas = t.GetComponentInParent<Canvas>();
            }
            Camera cam = _canvas != null && _canvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? _canvas.worldCamera
                : null;
            Vector2 bl = RectTransformUtility.WorldToScreenPoint(cam, Corners[0]);
            Vector2 tr = RectTransformUtility.WorldToScreenPoint(cam, Corners[2]);
            return Rect.MinMaxRect(Mathf.Min(bl.x, tr.x), Screen.height - Mathf.Max(bl.y, tr.y),
                Mathf.Max(bl.x, tr.x), Screen.height - Mathf.Min(bl.y, tr.y));
        }

        // Screen x of the end of whatever a text element is showing right now.
        private static float TextRight(TMP_Text t)
        {
            // Returning 0 makes hidden or empty text lose every Mathf.Max comparison against the
            // health bar's right edge.
            if (t == null || !t.gameObject.activeInHierarchy || string.IsNullOrEmpty(t.text))
            {
                return 0f;
            }
            Bounds b = t.textBounds;
            // If the measured text has almost no width, the element's whole rect edge is used
            // instead.
            if (b.size.x <= 0.01f)
            {
                return ScreenRect(t.rectTransform).xMax;
            }
            // Takes the right edge of the text bounds at their vertical centre, in the text's
            // local space, and moves it to world space.
            Vector3 right = t.rectTransform.TransformPoint(new Vector3(b.max.x, b.center.y, 0f));
            if (_canvas == null)
            {
                _canvas = t.GetComponentInParent<Canvas>();
            }
            Camera cam = _canvas != null && _canvas.renderMode != RenderMode.ScreenSpaceOverlay ? _canvas.worldCamera : null;
            return RectTransformUtility.WorldToScreenPoint(cam, right).x;
        }

        // The health bar's rect in screen pixels (top-left origin, ready to
        // feed GUI.Label).
        private static bool TryHealthRect(out Rect rect)
        {
            rect = default;
            if (HealthRootField == null)
            {
                return false;
            }
            if (_health == null)
            {
                // The field may hold either a RectTransform or a GameObject, and both are
                // accepted. _health is cached only once found, so a failed lookup is retried on
                // the next draw.
                object root = Safe.Get<object>("NeedsHud.HealthRoot", () => HealthRootField.GetValue(Hud.instance), null);
                _health = root as RectTransform ?? (root as GameObject)?.GetComponent<RectTransform>();
                if (_health == null)
                {
                    return false;
                }
            }
            if (!_health.gameObject.activeInHierarchy)
            {
                return false;
            }
            _health.GetWorldCorners(Corners);
            // World corners of a HUD rect (y up) mapped to screen pixels and
            // flipped to GUI space (y from the top).
            if (_canvas == null)
            {
                _canvas = _health.GetComponentInParent<Canvas>();
            }
            Camera cam = _canvas != null && _canvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? _canvas.worldCamera : null;
            Vector2 bl = RectTransformUtility.WorldToScreenPoint(cam, Corners[0]);
            Vector2 tr = RectTransformUtility.WorldToScreenPoint(cam, Corners[2]);
            float l = Mathf.Min(bl.x, tr.x), r = Mathf.Max(bl.x, tr.x);
            float b = Mathf.Min(bl.y, tr.y), t = Mathf.Max(bl.y, tr.y);
            rect = Rect.MinMaxRect(l, Screen.height - t, r, Screen.height - b);
            // Rects one pixel or smaller are rejected so the caller falls back to manual
            // placement.
            return rect.width > 1f && rect.height > 1f;
        }

        /// <summary>
        /// Draws a dark background one pixel larger on every side, then a coloured fill whose width
        /// is value / NeedsState.Max clamped to 0–1, then the name and rounded value on top.
        /// </summary>
        private static void Bar(float x, float y, float w, float h, string name, float value, Color color, float low)
        {
            Color saved = GUI.color;
            GUI.color = Back;
            GUI.DrawTexture(new Rect(x - 1f, y - 1f, w + 2f, h + 2f), Texture2D.whiteTexture);
            // Below the threshold, alpha swings between 0.55 and 1 with |sin(3t)|, which repeats
            // about every 1.05 seconds of real time.
            float alpha = value < low ? 0.55f + 0.45f * Mathf.Abs(Mathf.Sin(Time.realtimeSinceStartup * 3f)) : 1f;
            GUI.color = new Color(color.r, color.g, color.b, alpha);
            GUI.DrawTexture(new Rect(x, y, w * Mathf.Clamp01(value / NeedsState.Max), h), Texture2D.whiteTexture);
            // GUI.color is restored so the label and later drawing are not tinted with the bar
            // colour.
            GUI.color = saved;
            Text(new Rect(x + 6f, y, w, h), name + "  " + Mathf.RoundToInt(value) + "%", Color.white);
        }

        /// <summary>
        /// Draws a near-black copy one pixel down and right as a shadow, then the text itself, and
        /// restores GUI.color afterwards.
        /// </summary>
        private static void Text(Rect r, string text, Color color)
        {
            Color saved = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.9f);
            GUI.Label(new Rect(r.x + 1f, r.y + 1f, r.width, r.height), text, _label);
            GUI.color = color;
            GUI.Label(r, text, _label);
            GUI.color = saved;
        }

        private static bool IsHudHidden()
        {
            // Invoke is called with a null target, so the method is used only when it is static.
            return HudHidden != null && HudHidden.IsStatic && Safe.Get("NeedsHud.IsUserHidden",
                () => (bool)HudHidden.Invoke(null, null), false);
        }
    }
}
