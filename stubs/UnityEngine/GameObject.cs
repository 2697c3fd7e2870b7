// Stand-in for UnityEngine's GameObject: a named, active-or-not holder of components with a transform.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        internal bool _prefab;
        private bool _active = true;

        public GameObject(string name) : this(name, false) { }

        internal GameObject(string name, bool prefab)
        {
            this.name = name;
            _prefab = prefab;
            transform = new Transform();
            Attach(transform);
            Engine.Register(this);
        }

        public Transform transform { get; private set; }
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        internal bool IsPrefab => transform.root.gameObject._prefab;
        internal bool InScene => !_destroyed && !IsPrefab;

        /// <summary>
        /// A plain string comparison, so a tag that is not defined just gives false here, unlike
        /// Unity, which reports an error for it.
        /// </summary>
        public bool CompareTag(string t) => tag == t;

        public void SetActive(bool value)
        {
            if (_active == value)
            {
                return;
            }
            bool was = activeInHierarchy;
            _active = value;
            if (was != activeInHierarchy)
            {
                Engine.ActiveChanged(this, !was);
            }
        }

        internal void Attach(Component c)
        {
            c.gameObject = this;
            _components.Add(c);
            Engine.Version++;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (!type.IsInstanceOfType(transform))
                {
                    ReplaceTransform((Transform)Activator.CreateInstance(type));
                }
                return transform;
            }
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            Engine.Added(c);
            return c;
        }

        internal void ReplaceTransform(Transform t)
        {
            Transform old = transform;
            t.localPosition = old.localPosition;
            t.localRotation = old.localRotation;
            t.localScale = old.localScale;
            t.gameObject = this;
            _components[_components.IndexOf(old)] = t;
            transform = t;
            Transform p = old.parent;
            if (p != null)
            {
                p._children[p._children.IndexOf(old)] = t;
                t._parent = p;
            }
            foreach (Transform child in old._children)
            {
                child._parent = t;
                t._children.Add(child);
            }
            old._destroyed = true;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type) => _components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c._destroyed);

        public T[] GetComponents<T>() => _components.Where(c => !c._destroyed).OfType<T>().ToArray();

        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>(false).FirstOrDefault();

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> into)
        {
            if (!includeInactive && !go.activeInHierarchy)
            {
                return;
            }
            into.AddRange(go.GetComponents<T>());
            foreach (Transform child in go.transform._children.ToArray())
            {
                Collect(child.gameObject, includeInactive, into);
            }
        }

        public T GetComponentInParent<T>()
        {
            // Every object up the chain is checked whether it is active or not, unlike Unity,
            // whose default skips inactive objects.
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null)
                {
                    return c;
                }
            }
            return default;
        }
    }
}
