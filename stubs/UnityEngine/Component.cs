// Stand-in for Unity's Component, Behaviour and MonoBehaviour: components on a GameObject,
// the component queries, and the enabled switch that raises OnEnable and OnDisable.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject != null ? gameObject.name : base.name;
            set { if (gameObject != null) gameObject.name = value; else base.name = value; }
        }

        public string tag => gameObject.tag;

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (Component component in gameObject.Components)
            {
                if (!component.IsDestroyed && type.IsInstanceOfType(component)) return component;
            }

            return null;
        }

        public T[] GetComponents<T>()
        {
            var found = new List<T>();
            foreach (Component component in gameObject.Components)
            {
                if (!component.IsDestroyed && component is T match) found.Add(match);
            }

            return found.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] found = GetComponentsInChildren<T>(includeInactive);
            return found.Length > 0 ? found[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform node, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !node.gameObject.activeInHierarchy) return;
            found.AddRange(node.GetComponents<T>());
            foreach (Transform child in node.Children) Collect(child, includeInactive, found);
        }

        /// <summary>
        /// No active check, so inactive objects are searched too, unlike Unity, which skips them
        /// unless includeInactive is true.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform node = transform; node != null; node = node.parent)
            {
                T found = node.GetComponent<T>();
                if (found != null) return found;
            }

            return default;
        }

        /// <summary>
        /// A plain string comparison, so an undefined tag just gives false, unlike Unity, which
        /// reports an error for a tag that is not defined.
        /// </summary>
        public bool CompareTag(string value) => gameObject.tag == value;
    }

    public class Behaviour : Component
    {
        [SerializeField] private bool m_Enabled = true;

        internal bool Awoken;
        internal bool Started;
        internal bool EnableSent;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                PlayerLoop.EnabledChanged(this);
            }
        }

        public bool isActiveAndEnabled => m_Enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
    }
}
