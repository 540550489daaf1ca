// Stand-in for Unity's UnityEngine.Object: names, the destroyed-equals-null rule, Instantiate,
// Destroy and the scene queries. Only the members this project calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }

    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        private static int _nextInstanceId = 1;
        private readonly int _instanceId = _nextInstanceId++;

        /// <summary>Set once the object is destroyed; it then compares equal to null.</summary>
        internal bool IsDestroyed;

        public virtual string name { get; set; } = string.Empty;

        public int GetInstanceID() => _instanceId;

        public override string ToString() => $"{name} ({GetType().Name})";

        public override bool Equals(object other) => ReferenceEquals(this, other) || (other == null && IsDestroyed);

        public override int GetHashCode() => _instanceId;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.IsDestroyed;
            bool bNull = ReferenceEquals(b, null) || b.IsDestroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object value) => value != null;

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, null, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, null, null, parent);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Clone(original, position, rotation, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            (T)Clone(original, position, rotation, parent);

        /// <summary>Destroyed at the end of the frame, as Unity does.</summary>
        public static void Destroy(Object target)
        {
            if (target != null) PlayerLoop.QueueDestroy(target);
        }

        public static void DestroyImmediate(Object target)
        {
            if (target != null) PlayerLoop.DestroyNow(target);
        }

        /// <summary>
        /// The body is empty, whereas Unity moves the object into a separate DontDestroyOnLoad
        /// scene, which its gameObject.scene then reports.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            // One scene for the whole run: nothing is unloaded, so there is nothing to keep.
        }

        public static T FindFirstObjectByType<T>() where T : Object
        {
            foreach (T found in Find<T>(false)) return found;
            return null;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);

        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object
        {
            var list = new List<T>(Find<T>(inactive == FindObjectsInactive.Include));
            if (sortMode == FindObjectsSortMode.InstanceID) list.Sort((a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
            return list.ToArray();
        }

        private static IEnumerable<T> Find<T>(bool includeInactive) where T : Object
        {
            foreach (GameObject gameObject in GameObject.All.ToArray())
            {
                if (gameObject.IsDestroyed || (!includeInactive && !gameObject.activeInHierarchy)) continue;
                if (gameObject is T asObject) yield return asObject;
                foreach (Component component in gameObject.Components)
                {
                    if (component is T match && !component.IsDestroyed) yield return match;
                }
            }
        }

        private static Object Clone(Object original, Vector3? position, Quaternion? rotation, Transform parent)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is ScriptableObject asset)
            {
                var copy = (ScriptableObject)Activator.CreateInstance(asset.GetType(), true);
                CopySerializedFields(asset, copy, new Dictionary<Object, Object>());
                copy.name = asset.name + "(Clone)";
                return copy;
            }

            GameObject source = original is Component component ? component.gameObject : (GameObject)original;
            var map = new Dictionary<Object, Object>();
            GameObject clone = CloneTree(source, map);
            clone.name = source.name + "(Clone)";
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (pair.Key is Component from && !(from is Transform)) CopySerializedFields(from, pair.Value, map);
            }

            Transform transform = clone.transform;
            transform.SetParent(parent, false);
            if (position.HasValue) transform.SetPositionAndRotation(position.Value, rotation ?? Quaternion.identity);
            PlayerLoop.Activate(clone);
            return map[original];
        }

        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var clone = new GameObject(source.name, source.activeSelf, building: true) { layer = source.layer, tag = source.tag };
            map[source] = clone;
            map[source.transform] = clone.transform;
            clone.transform.localPosition = source.transform.localPosition;
            clone.transform.localRotation = source.transform.localRotation;
            clone.transform.localScale = source.transform.localScale;
            foreach (Component component in source.Components)
            {
                if (component is Transform || component.IsDestroyed) continue;
                map[component] = clone.AttachClone(component);
            }

            foreach (Transform child in source.transform.Children)
            {
                GameObject childClone = CloneTree(child.gameObject, map);
                childClone.transform.SetParent(clone.transform, false);
            }

            clone.FinishBuilding();
            return clone;
        }

        /// <summary>Copies what Unity serializes: public and [SerializeField] fields.</summary>
        internal static void CopySerializedFields(object from, object to, Dictionary<Object, Object> map)
        {
            for (Type type = from.GetType(); type != null && type != typeof(Object); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!IsSerialized(field)) continue;
                    field.SetValue(to, CopyValue(field.GetValue(from), map));
                }
            }
        }

        private static bool IsSerialized(FieldInfo field) =>
            !field.IsInitOnly && !field.IsNotSerialized && !typeof(Delegate).IsAssignableFrom(field.FieldType)
            && (field.IsPublic || field.IsDefined(typeof(SerializeField), true));

        private static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                // A null field stays null in the copy, whereas Unity's serialization gives a null
                // string as an empty string and a null [Serializable] class as a new default
                // instance.
                case null:
                    return null;
                case Object reference:
                    return map.TryGetValue(reference, out Object mapped) ? mapped : reference;
                case string _:
                    return value;
                case Array array:
                    var copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (int i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map), i);
                    return copy;
            }

            Type type = value.GetType();
            // A struct is kept as it is, so Object references inside it still point into the
            // original hierarchy, whereas Unity remaps references nested in serialized structs to
            // the clones.
            if (type.IsValueType) return value;
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (object item in (IList)value) list.Add(CopyValue(item, map));
                return list;
            }

            if (type.IsSerializable)
            {
                object copy = Activator.CreateInstance(type, true);
                CopySerializedFields(value, copy, map);
                return copy;
            }

            // Any other reference, such as a Dictionary in a public field, is shared with the
            // original here; Unity does not serialize such fields, so its clone keeps what its own
            // field initializers set.
            return value;
        }
    }
}
