using UnityEngine;

namespace ValheimDynasty.Core
{
    internal static class UiTex
    {
        // A 1x1 solid-colour texture: GUI styles need a texture for every state's background.
        public static Texture2D Solid(Color c)
        {
            var t = new Texture2D(1, 1);
            // HideAndDontSave keeps the texture through scene unloads, so it lives until it is
            // destroyed explicitly.
            t.hideFlags = HideFlags.HideAndDontSave;
            t.SetPixel(0, 0, c);
            t.Apply();
            return t;
        }

        // GUIStyle references can survive a scene change; a style whose texture was
        // destroyed has to be rebuilt.
        public static bool Lost(GUIStyle s) { return s == null || s.normal.background == null; }
    }
}
