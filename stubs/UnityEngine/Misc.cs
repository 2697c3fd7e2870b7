// Stand-in for UnityEngine's smaller parts: Debug, Random, Screen, Cursor, Camera, Canvas, UI text, Rigidbody, Renderer, Sprite.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) => System.Console.WriteLine(message);
        public static void LogWarning(object message) => System.Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => System.Console.WriteLine("Error: " + message);
        public static void LogException(Exception e) => System.Console.WriteLine("Exception: " + e);
    }

    /// <summary>Xorshift128, seeded from the clock at start or by InitState.</summary>
    public static class Random
    {
        private static uint _x, _y, _z, _w;

        static Random() => InitState(Environment.TickCount);

        public static void InitState(int seed)
        {
            _x = (uint)seed;
            _y = _x * 1812433253u + 1u;
            _z = _y * 1812433253u + 1u;
            _w = _z * 1812433253u + 1u;
        }

        private static uint Next()
        {
            uint t = _x ^ (_x << 11);
            _x = _y;
            _y = _z;
            _z = _w;
            return _w = _w ^ (_w >> 19) ^ t ^ (t >> 8);
        }

        /// <summary>Uniform in [0, 1], both ends included.</summary>
        public static float value => (Next() & 0x7FFFFF) / (float)0x7FFFFF;

        public static float Range(float min, float max) => min + (max - min) * value;

        public static int Range(int min, int max) => max <= min ? min : min + (int)(Next() % (uint)(max - min));

        public static Vector3 insideUnitSphere
        {
            get
            {
                Vector3 v;
                do
                {
                    v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                }
                while (v.sqrMagnitude > 1f);
                return v;
            }
        }

        public static Vector2 insideUnitCircle
        {
            get
            {
                Vector2 v;
                do
                {
                    v = new Vector2(Range(-1f, 1f), Range(-1f, 1f));
                }
                while (v.sqrMagnitude > 1f);
                return v;
            }
        }
    }

    public static class Screen
    {
        /// <summary>
        /// Width and height are fixed at 1920 by 1080 in this stub, while Unity reports the size of
        /// the actual window or display.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public enum CursorLockMode
    {
        None,
        Locked,
        Confined
    }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;

        public static Camera main
        {
            get
            {
                // With no enabled camera tagged MainCamera, this stub falls back to the first
                // enabled camera it finds, while Unity returns null.
                Camera first = null;
                foreach (Object o in Engine.Find(typeof(Camera)))
                {
                    var c = (Camera)o;
                    if (c.enabled && c.CompareTag("MainCamera"))
                    {
                        return c;
                    }
                    first ??= c.enabled ? c : null;
                }
                return first;
            }
        }

        /// <summary>Perspective projection to pixels (origin bottom-left); z is the depth in front of the camera.</summary>
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            float f = Screen.height / 2f / Mathf.Tan(fieldOfView * Mathf.Deg2Rad / 2f);
            float z = Mathf.Abs(local.z) < 1E-06f ? 1E-06f : local.z;
            return new Vector3(Screen.width / 2f + local.x / z * f, Screen.height / 2f + local.y / z * f, local.z);
        }
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay,
        ScreenSpaceCamera,
        WorldSpace
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
    }

    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 p) => cam == null ? new Vector2(p.x, p.y) : (Vector2)cam.WorldToScreenPoint(p);
    }

    public class Rigidbody : Component
    {
        /// <summary>
        /// Velocity is only stored in this stub; nothing moves the body by it, while Unity's
        /// physics step moves the body.
        /// </summary>
        public Vector3 velocity { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public RigidbodyConstraints constraints { get; set; }
    }

    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0,
        FreezeRotation = 112,
        FreezeAll = 126
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        /// <summary>
        /// isVisible here is true whenever the renderer is enabled and its object is active, while
        /// in Unity it is true only when some camera actually renders the object.
        /// </summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }

    public class Sprite : Object { }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.MonoBehaviour
    {
        public string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;

        public UnityEngine.RectTransform rectTransform => transform as UnityEngine.RectTransform ?? gameObject.AddComponent<UnityEngine.RectTransform>();

        /// <summary>Local bounds of the text, from an average glyph width of half the font size.</summary>
        public UnityEngine.Bounds textBounds => new UnityEngine.Bounds(
            new UnityEngine.Vector3(text.Length * fontSize * 0.25f, 0f, 0f), new UnityEngine.Vector3(text.Length * fontSize * 0.5f, fontSize, 0f));
    }
}
