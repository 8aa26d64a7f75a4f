// Stand-in for the Unity engine's object model (not the real engine): objects that read as false
// once destroyed, game objects with components and a transform hierarchy, and Instantiate copying
// a hierarchy with its fields.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }
        public HideFlags hideFlags { get; set; }
        internal bool destroyed;

        public static implicit operator bool(Object exists) => !(exists is null) && !exists.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !a, bNull = !b;
            if (aNull || bNull)
                return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name;

        // A non-GameObject is copied whole; types with owned parts override this.
        protected internal virtual Object CloneObject() => (Object)MemberwiseClone();

        // Called once when the object is destroyed.
        protected internal virtual void OnDestroyed()
        {
        }

        public static void Destroy(Object obj)
        {
            if (obj)
                Engine.PendingDestroys.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!obj)
                return;
            if (obj is GameObject go)
                go.DestroyNow();
            else if (obj is Component component)
                component.DestroyNow();
            else
            {
                obj.destroyed = true;
                obj.OnDestroyed();
            }
        }

        /// <summary>
        /// Does nothing in this stub; in Unity it keeps the object alive when a new scene is
        /// loaded.
        /// </summary>
        public static void DontDestroyOnLoad(Object obj)
        {
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            if (original is GameObject go)
                return (T)(Object)Copier.CopyHierarchy(go, null, false);
            if (original is Component c)
                return (T)(Object)Copier.CopyHierarchy(c.gameObject, null, false).GetComponent(c.GetType());
            var copy = original.CloneObject();
            copy.destroyed = false;
            return (T)copy;
        }

        /// <summary>
        /// The original is cast to GameObject, so passing a component throws InvalidCastException
        /// here, unlike Unity, which copies the component's game object and returns the copied
        /// component.
        /// </summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)(Object)Copier.CopyHierarchy((GameObject)(Object)original, null, false, position, rotation);
        }

        /// <summary>
        /// The same cast as the overload above applies, so only a GameObject original works here,
        /// while Unity also accepts a component.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            return (T)(Object)Copier.CopyHierarchy((GameObject)(Object)original, parent, worldPositionStays);
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool _active = true;
        private int _layer;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.Attach(this);
            Engine.Objects.Add(this);
        }

        public Transform transform { get; }
        public int layer { get => _layer; set => _layer = value; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            _active = value;
            if (activeInHierarchy)
                Engine.AwakeHierarchy(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.Attach(this);
            if (activeInHierarchy)
                Engine.AwakeHierarchy(this);
            return component;
        }

        public Component GetComponent(Type type)
        {
            foreach (var c in components)
                if (c && type.IsInstanceOfType(c))
                    return c;
            return null;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !go.activeInHierarchy)
                return;
            foreach (var c in go.components)
                if (c && c is T t)
                    list.Add(t);
            foreach (var child in go.transform.children.ToArray())
                Collect(child.gameObject, includeInactive, list);
        }

        /// <summary>
        /// Walks up from this transform without checking whether each game object is active;
        /// Unity's GetComponentInParent without includeInactive skips components on inactive game
        /// objects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.gameObject.GetComponent(typeof(T));
                if (found)
                    return (T)(object)found;
            }
            return default;
        }

        internal void DestroyNow()
        {
            if (destroyed)
                return;
            foreach (var child in transform.children.ToArray())
                child.gameObject.DestroyNow();
            foreach (var c in components.ToArray())
                c.DestroyNow();
            destroyed = true;
            transform.SetParent(null, true);
            Engine.Objects.Remove(this);
        }
    }

    public class Component : Object
    {
        internal bool awoken, started;

        public GameObject gameObject { get; private set; }
        public Transform transform => gameObject.transform;

        internal void Attach(GameObject go)
        {
            gameObject = go;
            name = go.name;
            go.components.Add(this);
        }

        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal void DestroyNow()
        {
            if (destroyed)
                return;
            destroyed = true;
            if (awoken)
                Engine.Call(this, "OnDestroy");
            gameObject.components.Remove(this);
            OnDestroyed();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        /// <summary>
        /// Only the one-type constructor exists here; Unity's RequireComponent also takes two or
        /// three types, filling m_Type1 and m_Type2.
        /// </summary>
        public Type m_Type0, m_Type1, m_Type2;

        public RequireComponent(Type type) => m_Type0 = type;
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Vector3 _localPosition;
        private Quaternion _localRotation = Quaternion.identity;
        private Vector3 _localScale = Vector3.one;

        public Transform parent { get; private set; }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Quaternion localRotation { get => _localRotation; set => _localRotation = value; }
        public Vector3 localScale { get => _localScale; set => _localScale = value; }

        public Vector3 lossyScale => parent == null ? _localScale : Vector3.Scale(parent.lossyScale, _localScale);

        public Vector3 position
        {
            get => parent == null ? _localPosition : parent.TransformPoint(_localPosition);
            set => _localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parent == null ? _localRotation : parent.rotation * _localRotation;
            set => _localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 local) => position + rotation * Vector3.Scale(lossyScale, local);

        public Vector3 InverseTransformPoint(Vector3 world)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (world - position);
            Vector3 s = lossyScale;
            return new Vector3(s.x != 0f ? local.x / s.x : 0f, s.y != 0f ? local.y / s.y : 0f, s.z != 0f ? local.z / s.z : 0f);
        }

        public void SetParent(Transform parent) => SetParent(parent, true);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            this.parent?.children.Remove(this);
            this.parent = parent;
            parent?.children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
            }
            if (gameObject.activeInHierarchy)
                Engine.AwakeHierarchy(gameObject);
        }
    }

    // Instantiate's copy: the hierarchy, its components and their fields; references into the
    // copied hierarchy point at the copy, [Serializable] objects, arrays and lists are copied.
    internal static class Copier
    {
        internal static GameObject CopyHierarchy(GameObject original, Transform parent, bool worldPositionStays,
            Vector3? position = null, Quaternion? rotation = null)
        {
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var copy = CopyObjects(original, Engine.Holder.transform, map);
            copy.name = original.name + "(Clone)";
            foreach (var pair in new List<KeyValuePair<object, object>>(map))
                if (pair.Key is Component source && !(source is Transform))
                    CopyFields(source, pair.Value, typeof(Component), map);
            // Placed before it leaves the inactive holder, so Awake sees its place.
            if (position.HasValue)
                copy.transform.position = position.Value;
            if (rotation.HasValue)
                copy.transform.rotation = rotation.Value;
            copy.transform.SetParent(parent, parent == null || worldPositionStays);
            return copy;
        }

        private static GameObject CopyObjects(GameObject original, Transform under, Dictionary<object, object> map)
        {
            var go = new GameObject(original.name) { layer = original.layer };
            go.transform.SetParent(under, false);
            map[original] = go;
            map[original.transform] = go.transform;
            go.transform.localPosition = original.transform.localPosition;
            go.transform.localRotation = original.transform.localRotation;
            go.transform.localScale = original.transform.localScale;
            foreach (var c in original.components)
            {
                if (c is Transform || !c)
                    continue;
                var copy = (Component)RuntimeHelpers.GetUninitializedObject(c.GetType());
                copy.Attach(go);
                map[c] = copy;
            }
            foreach (var child in original.transform.children)
                CopyObjects(child.gameObject, go.transform, map);
            if (!original.activeSelf)
                go.SetActive(false);
            return go;
        }

        /// <summary>
        /// Copies every instance field down to the stop type, private and [NonSerialized] ones
        /// included, and a field holding a non-serializable class keeps the same reference; Unity's
        /// Instantiate copies only the fields it serializes.
        /// </summary>
        private static void CopyFields(object source, object target, Type stopAt, Dictionary<object, object> map)
        {
            for (var type = source.GetType(); type != null && type != stopAt && type != typeof(object); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    field.SetValue(target, CopyValue(field.GetValue(source), map));
            if (source is Object s && target is Object t)
            {
                t.name = s.name;
                t.hideFlags = s.hideFlags;
            }
        }

        private static object CopyValue(object value, Dictionary<object, object> map)
        {
            if (value == null || value is string || value.GetType().IsValueType)
                return value;
            if (map.TryGetValue(value, out var mapped))
                return mapped;
            if (value is Object)
                return value;
            if (value is Array array)
            {
                var copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                map[value] = copy;
                for (int i = 0; i < array.Length; i++)
                    copy.SetValue(CopyValue(array.GetValue(i), map), i);
                return copy;
            }
            if (value is IList list && value.GetType().IsGenericType)
            {
                var copy = (IList)Activator.CreateInstance(value.GetType());
                map[value] = copy;
                foreach (var item in list)
                    copy.Add(CopyValue(item, map));
                return copy;
            }
            if (value.GetType().IsDefined(typeof(SerializableAttribute), false))
            {
                var copy = RuntimeHelpers.GetUninitializedObject(value.GetType());
                map[value] = copy;
                CopyFields(value, copy, typeof(object), map);
                return copy;
            }
            return value;
        }
    }
}
