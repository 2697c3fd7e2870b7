// Stand-in for the Unity engine's player loop: object registry, frames, magic methods, destroy, Instantiate and prefabs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public static class Engine
    {
        private static readonly List<GameObject> _objects = new List<GameObject>();
        private static readonly List<Object> _pendingDestroy = new List<Object>();
        private static readonly Dictionary<(System.Type, string), MethodInfo> _methods = new Dictionary<(System.Type, string), MethodInfo>();
        private static readonly HashSet<System.Type> _stopTypes = new HashSet<System.Type>
        {
            typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform)
        };

        /// <summary>Ground height at (x, z); raycasts hit it. The game stand-in sets it.</summary>
        public static Func<float, float, float> GroundHeight = (x, z) => 0f;

        public static IReadOnlyList<string> Screen => GUI.Lines;

        public static void Frame(float dt)
        {
            Time.Advance(dt);
            Input.NextFrame();
            foreach (Component c in Live())
            {
                if (!c._started && !c._destroyed)
                {
                    c._started = true;
                    Call(c, "Start");
                }
            }
            // Update, FixedUpdate and LateUpdate each run once per frame, in that order. Unity
            // runs FixedUpdate zero or more times per frame on a fixed timestep, and does so
            // before Update.
            foreach (string phase in new[] { "Update", "FixedUpdate", "LateUpdate" })
            {
                foreach (Component c in Live().Where(c => c._started))
                {
                    Call(c, phase);
                }
            }
            // Coroutines that yielded null or WaitForSeconds resume here, after LateUpdate. In
            // Unity they resume after Update and before LateUpdate, so here LateUpdate sees their
            // changes one frame later.
            Coroutines.Tick(false);
            GUI.BeginPass();
            // OnGUI runs once per frame here. Unity calls it several times a frame: at least once
            // for layout and once for repaint, and once more for each input event.
            foreach (Component c in Live())
            {
                Call(c, "OnGUI");
            }
            GUI.EndPass();
            Coroutines.Tick(true);
            foreach (Object o in _pendingDestroy.ToList())
            {
                _pendingDestroy.Remove(o);
                DestroyNow(o);
            }
        }

        public static void HoldKeys(params KeyCode[] keys) => Input.Hold(keys);

        public static void Click(string label, int nth = 1) => GUI.QueueClick(label, nth);

        public static bool ControlDrawn(string label) => GUI.Drawn(label);

        public static void Type(string label, string text) => GUI.QueueType(label, text);

        public static void Quit()
        {
            foreach (Component c in Live())
            {
                Call(c, "OnApplicationQuit");
            }
            foreach (GameObject g in _objects.Where(g => g.transform.parent == null).ToList())
            {
                DestroyNow(g);
            }
            _pendingDestroy.Clear();
            Coroutines.Clear();
            GUI.Clear();
            Input.Clear();
            Time.LevelLoaded();
        }

        public static GameObject NewPrefab(string name) => new GameObject(name, true);

        public static GameObject ClonePrefab(GameObject prefab, string newName)
        {
            GameObject copy = CloneTree(prefab, true);
            copy.name = newName;
            return copy;
        }

        /// <summary>Bumped whenever objects, components or active states change, so callers can cache lookups.</summary>
        internal static int Version;

        internal static void Register(GameObject g)
        {
            _objects.Add(g);
            Version++;
        }

        private static IEnumerable<Component> Live()
        {
            foreach (GameObject g in _objects.ToList())
            {
                if (!g.InScene || !g.activeInHierarchy)
                {
                    continue;
                }
                foreach (Component c in g._components.ToList())
                {
                    if (c is MonoBehaviour b && b.enabled && b._awoken && !b._destroyed && !g._destroyed && g.activeInHierarchy)
                    {
                        yield return c;
                    }
                }
            }
        }

        /// <summary>Live objects of a type (GameObjects or components) on active scene objects.</summary>
        internal static IEnumerable<Object> Find(System.Type type)
        {
            foreach (GameObject g in _objects.ToList())
            {
                if (!g.InScene || !g.activeInHierarchy)
                {
                    continue;
                }
                if (type.IsInstanceOfType(g))
                {
                    yield return g;
                }
                foreach (Component c in g._components.Where(type.IsInstanceOfType).ToList())
                {
                    yield return c;
                }
            }
        }

        /// <summary>Runs the parameterless method of that name (private or public, inherited) if the type has one.</summary>
        internal static void Call(object target, string method)
        {
            System.Type type = target.GetType();
            if (!_methods.TryGetValue((type, method), out MethodInfo m))
            {
                for (System.Type t = type; t != null && m == null; t = t.BaseType)
                {
                    m = t.GetMethod(method, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                        null, System.Type.EmptyTypes, null);
                }
                _methods[(type, method)] = m;
            }
            try
            {
                // The method's return value is dropped, so a Start declared as IEnumerator never
                // runs its body here. Unity runs such a Start as a coroutine.
                m?.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }

        internal static void Added(Component c)
        {
            if (c.gameObject.InScene && c.gameObject.activeInHierarchy)
            {
                Wake(c);
            }
        }

        private static void Wake(Component c)
        {
            Call(c, "Awake");
            c._awoken = true;
            if (c is Behaviour b && b.enabled && !c._destroyed)
            {
                Call(c, "OnEnable");
            }
        }

        internal static void ActiveChanged(GameObject g, bool nowActive)
        {
            Version++;
            if (!g.InScene || g.activeInHierarchy != nowActive)
            {
                return;
            }
            foreach (Component c in g._components.ToList())
            {
                if (nowActive && !c._awoken)
                {
                    Wake(c);
                }
                else if (c._awoken && c is Behaviour b && b.enabled)
                {
                    Call(c, nowActive ? "OnEnable" : "OnDisable");
                }
            }
            foreach (Transform child in g.transform._children.ToList())
            {
                ActiveChanged(child.gameObject, nowActive);
            }
        }

        internal static void ScheduleDestroy(Object target) => _pendingDestroy.Add(target);

        internal static void DestroyNow(Object target)
        {
            if (target._destroyed)
            {
                return;
            }
            if (target is GameObject g)
            {
                foreach (Transform child in g.transform._children.ToList())
                {
                    DestroyNow(child.gameObject);
                }
                foreach (Component c in g._components.ToList())
                {
                    Unhook(c);
                }
                g.transform.parent?._children.Remove(g.transform);
                g._destroyed = true;
                _objects.Remove(g);
                Version++;
            }
            else if (target is Transform t)
            {
                DestroyNow(t.gameObject);
            }
            else if (target is Component c)
            {
                Unhook(c);
                c.gameObject._components.Remove(c);
                Version++;
            }
            else
            {
                Call(target, "OnDestroy");
                target._destroyed = true;
            }
        }

        private static void Unhook(Component c)
        {
            if (c._awoken && c.gameObject.InScene)
            {
                if (c is Behaviour b && b.enabled && c.gameObject.activeInHierarchy)
                {
                    Call(c, "OnDisable");
                }
                Call(c, "OnDestroy");
            }
            c._destroyed = true;
        }

        internal static Object Clone(Object original, Vector3 position, Quaternion rotation)
        {
            GameObject source = original as GameObject ?? ((Component)original).gameObject;
            GameObject copy = CloneTree(source, false);
            copy.name = source.name + "(Clone)";
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            if (copy.activeInHierarchy)
            {
                WakeTree(copy);
            }
            return original is GameObject ? copy : copy._components[source._components.IndexOf((Component)original)];
        }

        private static void WakeTree(GameObject g)
        {
            foreach (Component c in g._components.ToList())
            {
                if (!c._awoken && !c._destroyed && g.activeInHierarchy)
                {
                    Wake(c);
                }
            }
            foreach (Transform child in g.transform._children.ToList())
            {
                if (child.gameObject.activeSelf)
                {
                    WakeTree(child.gameObject);
                }
            }
        }

        /// <summary>Copies a GameObject tree (as a prefab when asPrefab): components' fields are copied, references inside the tree remapped.</summary>
        private static GameObject CloneTree(GameObject source, bool asPrefab)
        {
            var map = new Dictionary<object, object>();
            GameObject copy = CopyObjects(source, null, map);
            copy._prefab = asPrefab;
            Version++;
            foreach (var pair in map.ToList())
            {
                if (pair.Key is Component from && !(from is Transform))
                {
                    CopyFields(from, pair.Value, from.GetType(), map);
                    if (from is Behaviour b)
                    {
                        ((Behaviour)pair.Value).enabled = b.enabled;
                    }
                }
            }
            return copy;
        }

        private static GameObject CopyObjects(GameObject source, Transform parent, Dictionary<object, object> map)
        {
            var copy = new GameObject(source.name, true) { tag = source.tag, layer = source.layer };
            if (!source.activeSelf)
            {
                copy.SetActive(false);
            }
            copy.hideFlags = source.hideFlags;
            if (source.transform is RectTransform rt)
            {
                copy.ReplaceTransform(new RectTransform { rect = rt.rect });
            }
            Transform t = copy.transform;
            t.localPosition = source.transform.localPosition;
            t.localRotation = source.transform.localRotation;
            t.localScale = source.transform.localScale;
            if (parent != null)
            {
                t.SetParent(parent, false);
                copy._prefab = false;
            }
            map[source] = copy;
            map[source.transform] = t;
            foreach (Component c in source._components.Where(c => !(c is Transform) && !c._destroyed))
            {
                var cc = (Component)RuntimeHelpers.GetUninitializedObject(c.GetType());
                cc._id = Object.NewId();
                copy.Attach(cc);
                map[c] = cc;
            }
            foreach (Transform child in source.transform._children.ToList())
            {
                CopyObjects(child.gameObject, t, map);
            }
            return copy;
        }

        private static void CopyFields(object from, object to, System.Type type, Dictionary<object, object> map)
        {
            for (System.Type t = type; t != null && !_stopTypes.Contains(t) && t != typeof(object); t = t.BaseType)
            {
                // Every instance field except delegates is copied, including private fields and
                // fields of types Unity cannot serialize. Unity's Instantiate copies only
                // serialized fields, so on a Unity copy the other fields keep what their
                // initializers give.
                foreach (FieldInfo f in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (!typeof(Delegate).IsAssignableFrom(f.FieldType))
                    {
                        f.SetValue(to, CopyValue(f.GetValue(from), map));
                    }
                }
            }
        }

        // Arrays, lists and [Serializable] classes are copied (as Unity does); other references are shared.
        private static object CopyValue(object v, Dictionary<object, object> map)
        {
            if (v == null || v is string || v.GetType().IsValueType)
            {
                return v;
            }
            if (map.TryGetValue(v, out object mapped))
            {
                return mapped;
            }
            System.Type type = v.GetType();
            if (v is Object || v is Delegate)
            {
                return v;
            }
            if (v is Array a)
            {
                var copy = (Array)a.Clone();
                map[v] = copy;
                for (int i = 0; i < copy.Length; i++)
                {
                    copy.SetValue(CopyValue(a.GetValue(i), map), i);
                }
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                map[v] = list;
                foreach (object o in (IList)v)
                {
                    list.Add(CopyValue(o, map));
                }
                return list;
            }
            if (v is IEnumerable && type.IsGenericType && type.Namespace == "System.Collections.Generic")
            {
                // A dictionary, set, queue or other generic collection becomes a new collection
                // holding the same entries, and those entries are not copied. Unity serializes
                // none of these, so its copy keeps what the field initializer made.
                return map[v] = Activator.CreateInstance(type, v);
            }
            if (type.IsDefined(typeof(SerializableAttribute), false) && !type.FullName.StartsWith("System", StringComparison.Ordinal))
            {
                object copy = RuntimeHelpers.GetUninitializedObject(type);
                map[v] = copy;
                CopyFields(v, copy, type, map);
                return copy;
            }
            return v;
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float fixedDeltaTime { get; private set; }
        public static int frameCount { get; private set; }

        /// <summary>Seconds of stand-in time (the frames' deltas added up), not the wall clock.</summary>
        public static float realtimeSinceStartup => time;
        public static float timeSinceLevelLoad => time - _levelStart;
        private static float _levelStart;

        /// <summary>Leaving the world loads the menu scene: level time starts again.</summary>
        internal static void LevelLoaded() => _levelStart = time;

        internal static void Advance(float dt)
        {
            deltaTime = dt;
            // fixedDeltaTime follows each frame's delta here. In Unity it is a set timestep, 0.02
            // seconds by default, whatever the frame length.
            fixedDeltaTime = dt;
            time += dt;
            frameCount++;
        }
    }
}
