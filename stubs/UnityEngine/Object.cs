// Stand-in for the Unity engine (not Unity itself): objects, game objects, components, transforms and
// their messages, as far as the game's scripts, the example and the tests use them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        private string m_Name;

        public virtual string name { get { return m_Name; } set { m_Name = value; } }

        public override string ToString() { return name; }
        public override bool Equals(object other) { return ReferenceEquals(this, other) || (other == null && !this); }
        public override int GetHashCode() { return base.GetHashCode(); }

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.destroyed;
            bool bNull = ReferenceEquals(b, null) || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return !ReferenceEquals(o, null) && !o.destroyed; }

        public static T Instantiate<T>(T original) where T : Object
        {
            var go = original as GameObject;
            // Only GameObjects can be cloned here, while Unity's Instantiate also copies
            // components and other objects.
            if (go == null) throw new ArgumentException("Only GameObjects are instantiated by this stand-in");
            var map = new Dictionary<Object, Object>();
            var copy = go.CloneTree(map, null);
            copy.name = go.name + "(Clone)";
            foreach (var pair in map) {
                var component = pair.Value as Component;
                if (component == null || component is Transform) continue;
                for (var type = component.GetType(); type != typeof(Component); type = type.BaseType)
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
                        var value = field.GetValue(component) as Object;
                        Object mapped;
                        if (value != null && map.TryGetValue(value, out mapped)) field.SetValue(component, mapped);
                    }
            }
            foreach (var component in map.Values.OfType<Component>().Where(c => !(c is Transform)).ToList())
                EngineLoop.Enabled(component);
            return copy as T;
        }

        /// <summary>
        /// Destruction takes effect at once and no OnDisable is sent, unlike Unity, which defers
        /// Destroy to the end of the frame and sends OnDisable before OnDestroy.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!obj) return;
            var go = obj as GameObject;
            if (go != null) {
                foreach (Transform child in go.transform.children.ToList()) Destroy(child.gameObject);
                foreach (var component in go.components.ToList()) Destroy(component);
                go.transform.SetParent(null);
                GameObject.all.Remove(go);
            } else if (obj is Component && !(obj is Transform)) {
                var component = (Component)obj;
                EngineLoop.SendMessage(component, "OnDestroy");
                component.gameObject.components.Remove(component);
            }
            obj.destroyed = true;
        }

        public static void DestroyImmediate(Object obj) { Destroy(obj); }

        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (var go in GameObject.all.ToList())
                if (go.activeInHierarchy) {
                    var found = go.GetComponent<T>();
                    if (found != null) return found;
                }
            return null;
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Names the instance after its type, while Unity's CreateInstance leaves the name empty.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() { return new T { name = typeof(T).Name }; }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        private bool m_Active = true;

        public Transform transform { get; private set; }
        public int layer { get; set; }
        public GameObject gameObject { get { return this; } }
        public bool activeSelf { get { return m_Active; } }
        public bool activeInHierarchy { get { return m_Active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            all.Add(this);
        }

        internal GameObject CloneTree(Dictionary<Object, Object> map, Transform parent)
        {
            var copy = new GameObject(name) { m_Active = m_Active, layer = layer };
            map[this] = copy;
            map[transform] = copy.transform;
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            copy.transform.localScale = transform.localScale;
            copy.transform.SetParent(parent, false);
            foreach (var component in components.Where(c => !(c is Transform))) {
                var clone = component.CloneShallow();
                clone.gameObject = copy;
                copy.components.Add(clone);
                map[component] = clone;
            }
            foreach (var child in transform.children) child.gameObject.CloneTree(map, copy.transform);
            return copy;
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            EngineLoop.Enabled(component);
            return component;
        }

        public T GetComponent<T>() { return components.OfType<T>().FirstOrDefault(); }
        public T GetComponentInChildren<T>() { return GetComponentsInChildren<T>(false).FirstOrDefault(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }
        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !m_Active) return;
            found.AddRange(components.OfType<T>());
            foreach (var child in transform.children) child.gameObject.Collect(found, includeInactive);
        }

        /// <summary>
        /// Only sets the flag: no OnEnable, OnDisable or delayed Awake is sent, unlike Unity's
        /// SetActive.
        /// </summary>
        public void SetActive(bool value) { m_Active = value; }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }

        internal virtual Component CloneShallow() { return (Component)MemberwiseClone(); }

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public T GetComponentInChildren<T>() { return gameObject.GetComponentInChildren<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return gameObject.GetComponentsInChildren<T>(includeInactive); }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain field: changing it sends no OnEnable or OnDisable, unlike Unity's enabled
        /// property.
        /// </summary>
        public bool enabled = true;
    }

    public class Transform : Component, System.Collections.IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get; private set; }
        public int childCount { get { return children.Count; } }
        public Transform GetChild(int index) { return children[index]; }
        public System.Collections.IEnumerator GetEnumerator() { return children.ToList().GetEnumerator(); }

        /// <summary>
        /// worldPositionStays is ignored and the local values are always kept, unlike Unity, which
        /// by default adjusts them to keep the world pose.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            if (parent != null) parent.children.Remove(this);
            parent = newParent;
            if (parent != null) parent.children.Add(this);
        }
    }

    public class MonoBehaviour : Behaviour
    {
        public static void print(object message) { Debug.Log(message); }

        public Coroutine StartCoroutine(System.Collections.IEnumerator routine) { return EngineLoop.Start(this, routine); }
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.done = true; }
        public void StopAllCoroutines() { EngineLoop.StopAll(this); }

        /// <summary>As Unity's serializer copies a script: a new instance, with its public fields that are not [NonSerialized].</summary>
        internal override Component CloneShallow()
        {
            var copy = (Component)Activator.CreateInstance(GetType(), true);
            for (var type = GetType(); type != typeof(Component); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                    if (!field.IsNotSerialized && !field.IsInitOnly) field.SetValue(copy, field.GetValue(this));
            return copy;
        }
    }
}
