// Stand-in for the Unity engine's object model: Object, GameObject, Component, Behaviour, Transform, RectTransform.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Models the engine's objects in memory: a destroyed flag makes an Object test false and
    /// compare equal to null, and a GameObject holds its components in a list whose first entry is
    /// always its Transform. Root objects are kept in Engine.s_roots, and changes of activation,
    /// parenting and destruction are reported to Engine. Instantiate copies a whole hierarchy and
    /// then points references among the copies at the new objects.
    /// </summary>
    public class Object
    {
        private static int s_nextId = 1;
        private readonly int m_id = s_nextId++;
        internal bool m_destroyed;

        public virtual string name { get; set; } = string.Empty;

        public override int GetHashCode() { return m_id; }

        public override bool Equals(object other) { return ReferenceEquals(this, other); }

        public override string ToString() { return name + " (" + GetType().Name + ")"; }

        public static implicit operator bool(Object obj) { return !ReferenceEquals(obj, null) && !obj.m_destroyed; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !a, bNull = !b;
            if (aNull || bNull) return aNull == bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }

        public static T Instantiate<T>(T original) where T : Object
        {
            if (original is GameObject go) return GameObject.Clone(go) as T;
            if (original is Component c) return GameObject.Clone(c.gameObject).GetComponent(c.GetType()) as T;
            return (T)original.MemberwiseClone();
        }

        public static void Destroy(Object obj)
        {
            // Destruction happens at once here, unlike Unity, which defers Destroy to the end of
            // the current frame.
            if (!obj) return;
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c) c.gameObject.RemoveComponent(c);
            else obj.m_destroyed = true;
        }

    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        private bool m_activeSelf = true;
        internal bool m_prefab;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Transform t = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            t.gameObject = this;
            m_components.Add(t);
            transform = t;
            Engine.s_roots.Add(this);
            foreach (var type in components)
                if (type != typeof(RectTransform) && type != typeof(Transform)) AddComponent(type);
        }

        public Transform transform { get; private set; }
        public GameObject gameObject { get { return this; } }
        public bool activeSelf { get { return m_activeSelf; } }
        public bool activeInHierarchy { get { return m_activeSelf && !m_destroyed && !m_prefab && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }

        public static GameObject Find(string name)
        {
            foreach (var root in Engine.s_roots.ToList())
            {
                if (!root.activeInHierarchy) continue;
                var found = name.Contains('/') ? root.transform.Find(name) : FindActive(root.transform, name);
                if (found) return found.gameObject;
            }
            return null;
        }

        private static Transform FindActive(Transform t, string name)
        {
            if (!t.gameObject.activeSelf) return null;
            if (t.name == name) return t;
            foreach (var child in t.m_children)
            {
                var found = FindActive(child, name);
                if (found) return found;
            }
            return null;
        }

        public void SetActive(bool value)
        {
            if (value == m_activeSelf) return;
            bool wasActive = activeInHierarchy;
            m_activeSelf = value;
            if (activeInHierarchy != wasActive) Engine.HierarchyActivated(this, activeInHierarchy);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            if (type == typeof(RectTransform))
            {
                if (transform is RectTransform) return transform;
                var rt = new RectTransform();
                rt.TakeOver(transform);
                m_components[0] = rt;
                transform = rt;
                return rt;
            }
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            m_components.Add(component);
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(req.m_Type0) == null) AddComponent(req.m_Type0);
            if (activeInHierarchy && component is Behaviour b) Engine.Awaken(b);
            return component;
        }

        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }

        public Component GetComponent(Type type)
        {
            return m_components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.m_destroyed);
        }

        public T[] GetComponents<T>() { return m_components.OfType<T>().ToArray(); }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var result = new List<T>();
            Collect(transform, includeInactive, result);
            return result.ToArray();
        }

        private static void Collect<T>(Transform t, bool includeInactive, List<T> result)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            result.AddRange(t.gameObject.m_components.OfType<T>());
            foreach (var child in t.m_children) Collect(child, includeInactive, result);
        }

        public void SendMessage(string methodName, object value = null) { Engine.Send(this, methodName, value); }

        internal void RemoveComponent(Component c)
        {
            if (c is Behaviour b) Engine.Retire(b);
            c.m_destroyed = true;
            m_components.Remove(c);
        }

        internal void DestroyTree()
        {
            foreach (var child in transform.m_children.ToList()) child.gameObject.DestroyTree();
            foreach (var c in m_components.ToList())
                if (c is Behaviour b) Engine.Retire(b);
            foreach (var c in m_components) c.m_destroyed = true;
            m_destroyed = true;
            transform.SetParent(null);
            Engine.s_roots.Remove(this);
        }

        // Copies the hierarchy with its components; references among the copied objects point at the copies.
        internal static GameObject Clone(GameObject original)
        {
            var map = new Dictionary<Object, Object>();
            Engine.s_suspended++;
            GameObject copy;
            try
            {
                copy = CloneTree(original, map);
                foreach (var pair in map)
                    if (pair.Value is Component c && !(c is Transform)) Remap(c, map);
            }
            finally { Engine.s_suspended--; }
            copy.name = original.name + "(Clone)";
            if (copy.activeInHierarchy) Engine.HierarchyActivated(copy, true);
            return copy;
        }

        private static GameObject CloneTree(GameObject original, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(original.name);
            if (original.transform is RectTransform) copy.AddComponent(typeof(RectTransform));
            original.transform.CopyTo(copy.transform);
            map[original] = copy;
            map[original.transform] = copy.transform;
            foreach (var c in original.m_components.Skip(1))
            {
                var clone = (Component)c.CloneShallow();
                clone.gameObject = copy;
                clone.m_destroyed = false;
                if (clone is Behaviour b) b.m_awake = b.m_started = b.m_onEnabled = false;
                copy.m_components.Add(clone);
                map[c] = clone;
            }
            foreach (var child in original.transform.m_children)
                CloneTree(child.gameObject, map).transform.SetParent(copy.transform, false);
            copy.m_activeSelf = original.m_activeSelf;
            return copy;
        }

        private static void Remap(Component c, Dictionary<Object, Object> map)
        {
            var fresh = c.GetType().Assembly == typeof(Object).Assembly ? null : Activator.CreateInstance(c.GetType(), true);
            for (var type = c.GetType(); type != null && type != typeof(Component); type = type.BaseType)
            {
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // As in the engine, a script's unserialized fields (private, delegates, dictionaries) start fresh in the copy.
                    if (fresh != null && type.Assembly != typeof(Object).Assembly && (!f.IsPublic && !f.IsDefined(typeof(SerializeField))
                        || typeof(Delegate).IsAssignableFrom(f.FieldType) || typeof(IDictionary).IsAssignableFrom(f.FieldType)))
                    {
                        f.SetValue(c, f.GetValue(fresh));
                        continue;
                    }
                    var value = f.GetValue(c);
                    if (value is Object o && map.TryGetValue(o, out var mapped)) f.SetValue(c, mapped);
                    else if (value is IList list && !(value is Array) && f.FieldType.IsGenericType)
                    {
                        var copy = (IList)Activator.CreateInstance(f.FieldType);
                        foreach (var item in list) copy.Add(item is Object io && map.TryGetValue(io, out var m) ? m : item);
                        f.SetValue(c, copy);
                    }
                    else if (value is Events.UnityEventBase ev)
                        f.SetValue(c, ev.CloneEmpty());
                }
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public Component GetComponent(Type type) { return gameObject.GetComponent(type); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return gameObject.GetComponentsInChildren<T>(includeInactive); }
        public void SendMessage(string methodName, object value = null) { gameObject.SendMessage(methodName, value); }

        internal object CloneShallow() { return MemberwiseClone(); }
    }

    public class Behaviour : Component
    {
        private bool m_enabled = true;
        internal bool m_awake, m_started, m_onEnabled;

        public bool enabled
        {
            get { return m_enabled; }
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (gameObject.activeInHierarchy && m_awake) Engine.SetEnabled(this, value);
            }
        }

        public bool isActiveAndEnabled { get { return m_enabled && gameObject.activeInHierarchy; } }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Transform parent { get { return m_parent; } set { SetParent(value); } }
        public int childCount { get { return m_children.Count; } }

        public Vector3 lossyScale
        {
            get
            {
                // Rotation plays no part: scale multiplies per axis down the parent chain, whereas
                // Unity's lossyScale takes parent rotations into account.
                var s = m_parent == null ? Vector3.one : m_parent.lossyScale;
                return new Vector3(s.x * localScale.x, s.y * localScale.y, s.z * localScale.z);
            }
        }

        public Vector3 position
        {
            get
            {
                // World position here is the parent's position plus local position scaled per
                // axis; unlike the engine, parent rotation is ignored.
                if (m_parent == null) return localPosition;
                var s = m_parent.lossyScale;
                return m_parent.position + new Vector3(localPosition.x * s.x, localPosition.y * s.y, localPosition.z * s.z);
            }
            set
            {
                if (m_parent == null) { localPosition = value; return; }
                var s = m_parent.lossyScale;
                var d = value - m_parent.position;
                localPosition = new Vector3(s.x == 0 ? 0 : d.x / s.x, s.y == 0 ? 0 : d.y / s.y, s.z == 0 ? 0 : d.z / s.z);
            }
        }

        public void SetParent(Transform newParent) { SetParent(newParent, true); }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (newParent == m_parent) return;
            bool wasActive = gameObject.activeInHierarchy;
            var world = position;
            if (m_parent != null) m_parent.m_children.Remove(this);
            else Engine.s_roots.Remove(gameObject);
            m_parent = newParent;
            if (newParent != null) newParent.m_children.Add(this);
            else if (!gameObject.m_destroyed) Engine.s_roots.Add(gameObject);
            // Only world position is kept, while Unity's worldPositionStays also keeps world
            // rotation and scale.
            if (worldPositionStays) position = world;
            if (gameObject.activeInHierarchy != wasActive) Engine.HierarchyActivated(gameObject, !wasActive);
        }

        public Transform GetChild(int index) { return m_children[index]; }

        public Transform Find(string path)
        {
            Transform t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.m_children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public IEnumerator GetEnumerator() { return m_children.ToList().GetEnumerator(); }

        internal virtual void CopyTo(Transform other)
        {
            other.localPosition = localPosition;
            other.localScale = localScale;
            other.localRotation = localRotation;
        }

        internal void TakeOver(Transform old)
        {
            gameObject = old.gameObject;
            old.CopyTo(this);
            m_parent = old.m_parent;
            if (m_parent != null) m_parent.m_children[m_parent.m_children.IndexOf(old)] = this;
            m_children.AddRange(old.m_children);
            foreach (var child in m_children) child.m_parent = this;
        }
    }

    public class RectTransform : Transform
    {
        private Vector2 m_sizeDelta = new Vector2(100, 100);

        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 sizeDelta
        {
            get { return m_sizeDelta; }
            set
            {
                if (m_sizeDelta == value) return;
                m_sizeDelta = value;
                gameObject.SendMessage("OnRectTransformDimensionsChange");
            }
        }

        public Vector2 anchoredPosition
        {
            // Read and written straight through localPosition, whereas in the engine
            // anchoredPosition is measured from the anchor reference point in the parent.
            get { return new Vector2(localPosition.x, localPosition.y); }
            set { localPosition = new Vector3(value.x, value.y, localPosition.z); }
        }

        /// <summary>
        /// Built from sizeDelta and pivot alone, for example size 100x100 with pivot 0.5 gives
        /// (-50, -50, 100, 100); the engine also adds the span between the anchors in the parent's
        /// rect.
        /// </summary>
        public Rect rect { get { return new Rect(-pivot.x * m_sizeDelta.x, -pivot.y * m_sizeDelta.y, m_sizeDelta.x, m_sizeDelta.y); } }

        internal override void CopyTo(Transform other)
        {
            base.CopyTo(other);
            if (other is RectTransform rt)
            {
                rt.m_sizeDelta = m_sizeDelta;
                rt.pivot = pivot;
            }
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class AddComponentMenu : Attribute
    {
        public AddComponentMenu(string menuName) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }
}
