// Stand-in for Unity's object model (UnityEngine.Object, GameObject, Component, Transform), which
// can't be had here. It does the plain work that the mod relies on: the hierarchy, components,
// Awake when a component becomes active, Instantiate as a deep copy and Unity's "== null" for
// destroyed objects. There is no scene, renderer or frame loop: the host sets Time and calls
// Start and Update itself.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum Space { World, Self }

    public class Object
    {
        private string m_name = "";
        internal bool m_destroyed;

        public virtual string name { get { return m_name; } set { m_name = value; } }

        private static bool IsNull(Object o) { return o is null || o.m_destroyed; }

        public static bool operator ==(Object a, Object b) { return IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return !IsNull(o); }
        public override bool Equals(object other) { return ReferenceEquals(this, other); }
        public override int GetHashCode() { return RuntimeHelpers.GetHashCode(this); }
        /// <summary>
        /// Unity's ToString adds the object's type in parentheses after the name; this stub gives
        /// the name alone.
        /// </summary>
        public override string ToString() { return name; }

        // Unity destroys at the end of the frame; without a frame loop it happens at once.
        public static void Destroy(Object obj)
        {
            if (IsNull(obj)) return;
            if (obj is GameObject go)
            {
                go.transform.Attach(null);
                // No OnDisable or OnDestroy is called on the behaviours destroyed here, unlike
                // Unity, which calls both.
                foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
                {
                    t.gameObject.m_destroyed = true;
                    foreach (Component c in t.gameObject.m_components) c.m_destroyed = true;
                }
            }
            else if (obj is Component comp && !(comp is Transform))
            {
                comp.gameObject.m_components.Remove(comp);
            }
            // A Transform passed in is marked destroyed while its object keeps returning it from
            // transform, whereas Unity refuses to destroy a Transform and logs an error.
            obj.m_destroyed = true;
        }

        public static T Instantiate<T>(T original) where T : Object { return Instantiate(original, null); }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return (T)Clone(original, parent, null, Quaternion.identity);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)Clone(original, null, position, rotation);
        }

        private static Object Clone(Object original, Transform parent, Vector3? position, Quaternion rotation)
        {
            Component sourceComponent = original as Component;
            GameObject source = sourceComponent != null ? sourceComponent.gameObject : original as GameObject;
            // Unity can also clone a ScriptableObject or another asset; in this stub only game
            // objects and components can be cloned, and anything else throws.
            if (source == null) throw new NotSupportedException("The stand-in clones game objects and their components only.");

            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject copy = CopyHierarchy(source, map);
            copy.name = source.name + "(Clone)";
            // References between objects of the copied hierarchy are pointed at their copies, as
            // Unity does; references to anything outside it stay as they are. Other field values
            // are copied as they are, so a list or plain class held by a component is shared.
            foreach (Object made in map.Values)
            {
                if (made is Component c && !(c is Transform)) RemapFields(c, map);
            }
            copy.transform.Attach(parent);
            if (position.HasValue)
            {
                copy.transform.position = position.Value;
                copy.transform.rotation = rotation;
            }
            copy.Awaken();
            return sourceComponent != null ? map[sourceComponent] : copy;
        }

        private static GameObject CopyHierarchy(GameObject source, Dictionary<Object, Object> map)
        {
            GameObject copy = new GameObject(source.name);
            copy.layer = source.layer;
            copy.m_active = source.m_active;
            Transform from = source.transform, to = copy.transform;
            to.localPosition = from.localPosition;
            to.localRotation = from.localRotation;
            to.localScale = from.localScale;
            map[source] = copy;
            map[from] = to;
            foreach (Component c in source.m_components)
            {
                if (c is Transform) continue;
                // MemberwiseClone copies every field, private and non-serialized ones too. Unity
                // clones through serialization instead, so in Unity such fields start at their
                // defaults, and serialized lists and serializable classes become fresh copies
                // rather than shared ones.
                Component made = (Component)c.MemberwiseClone();
                made.m_gameObject = copy;
                made.m_awoken = false;
                copy.m_components.Add(made);
                map[c] = made;
            }
            foreach (Transform child in from.m_children)
            {
                CopyHierarchy(child.gameObject, map).transform.Attach(to);
            }
            return copy;
        }

        private static void RemapFields(Component target, Dictionary<Object, Object> map)
        {
            // Only fields holding an Object or an Object array are pointed at the copies. A List
            // of Objects keeps pointing into the original hierarchy, where Unity would remap it.
            for (Type t = target.GetType(); t != typeof(Component); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = f.GetValue(target);
                    if (value is Object o && map.TryGetValue(o, out Object mapped))
                    {
                        f.SetValue(target, mapped);
                    }
                    else if (value is Object[] array)
                    {
                        Object[] copied = (Object[])array.Clone();
                        for (int i = 0; i < copied.Length; i++)
                        {
                            if (copied[i] is Object item && map.TryGetValue(item, out Object m)) copied[i] = m;
                        }
                        f.SetValue(target, copied);
                    }
                }
            }
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Unity's CreateInstance also runs Awake and OnEnable on the new object; this stub only
        /// constructs it.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() { return new T(); }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_active = true;
        public int layer;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            Transform t = new Transform();
            t.m_gameObject = this;
            m_components.Add(t);
        }

        public Transform transform { get { return (Transform)m_components[0]; } }
        public GameObject gameObject { get { return this; } }
        public bool activeSelf { get { return m_active; } }
        public bool activeInHierarchy { get { return m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }

        public void SetActive(bool value)
        {
            m_active = value;
            Awaken();
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T c = new T();
            c.m_gameObject = this;
            m_components.Add(c);
            Awaken();
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_components)
            {
                if (c is T found && !c.m_destroyed) return found;
            }
            return default(T);
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default(T);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (Component c in go.m_components)
            {
                if (c is T item && !c.m_destroyed) found.Add(item);
            }
            foreach (Transform child in go.transform.m_children) Collect(child.gameObject, includeInactive, found);
        }

        // Calls a message method such as Start or Update, public or not, on each behaviour of this
        // object, as the engine does.
        public void SendMessage(string methodName)
        {
            // Disabled behaviours are called too, so an Update sent by the host reaches a
            // behaviour that Unity's frame loop would skip. A method that no behaviour has is
            // ignored silently, while Unity by default logs an error for a message with no
            // receiver.
            foreach (Component c in m_components.ToArray())
            {
                if (c is MonoBehaviour && !c.m_destroyed) Call(c, methodName);
            }
        }

        // The same on this object and every active descendant.
        public void BroadcastMessage(string methodName)
        {
            if (!activeInHierarchy) return;
            SendMessage(methodName);
            foreach (Transform child in transform.m_children.ToArray()) child.gameObject.BroadcastMessage(methodName);
        }

        // Unity runs Awake once per behaviour, when its object is first active in the hierarchy.
        internal void Awaken()
        {
            if (!activeInHierarchy) return;
            // Only Awake is run here; OnEnable, which Unity calls right after it, is never called.
            foreach (Component c in m_components.ToArray())
            {
                if (c.m_awoken || !(c is MonoBehaviour)) continue;
                c.m_awoken = true;
                Call(c, "Awake");
            }
            foreach (Transform child in transform.m_children.ToArray()) child.gameObject.Awaken();
        }

        private static void Call(Component target, string method)
        {
            for (Type t = target.GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null)
                {
                    m.Invoke(target, null);
                    return;
                }
            }
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        internal bool m_awoken;

        public GameObject gameObject { get { return m_gameObject; } }
        public Transform transform { get { return m_gameObject.transform; } }
        public override string name { get { return m_gameObject.name; } set { m_gameObject.name = value; } }

        public T GetComponent<T>() { return m_gameObject.GetComponent<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return m_gameObject.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return m_gameObject.GetComponentsInChildren<T>(includeInactive); }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting this only stores the flag; Unity would also call OnEnable or OnDisable.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();

        public Vector3 localPosition { get; set; } = Vector3.zero;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get { return m_parent; } }
        public int childCount { get { return m_children.Count; } }
        public Transform GetChild(int index) { return m_children[index]; }

        public Vector3 position
        {
            get { return m_parent == null ? localPosition : m_parent.TransformPoint(localPosition); }
            set { localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return m_parent == null ? localRotation : m_parent.rotation * localRotation; }
            set { localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value; }
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 local = localPosition + localRotation * Vector3.Scale(localScale, point);
            return m_parent == null ? local : m_parent.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 local = m_parent == null ? point : m_parent.InverseTransformPoint(point);
            Vector3 v = Quaternion.Inverse(localRotation) * (local - localPosition);
            return new Vector3(v.x / localScale.x, v.y / localScale.y, v.z / localScale.z);
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            Attach(newParent);
            // Only position and rotation are kept. localScale is left as it is, where Unity would
            // adjust it so that the world scale stays the same under the new parent.
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
            }
            gameObject.Awaken();
        }

        internal void Attach(Transform newParent)
        {
            if (m_parent != null) m_parent.m_children.Remove(this);
            m_parent = newParent;
            if (newParent != null) newParent.m_children.Add(this);
        }

        // Finds a child by name, or a descendant by a path such as "a/b".
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                current = current.m_children.Find(c => c.name == part);
                if (current == null) return null;
            }
            return current;
        }

        public void Rotate(Vector3 eulers, Space relativeTo = Space.Self)
        {
            Quaternion q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) localRotation = localRotation * q;
            else rotation = q * rotation;
        }

        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo = Space.Self)
        {
            Rotate(new Vector3(xAngle, yAngle, zAngle), relativeTo);
        }
    }
}
