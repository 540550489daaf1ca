// Stand-in for Unity's UnityEngine.GameObject: a named object in the one scene, holding a
// Transform and components, active or not. Only the members this project calls.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        /// <summary>Every live object of the scene, in creation order.</summary>
        internal static readonly List<GameObject> All = new List<GameObject>();

        internal readonly List<Component> Components = new List<Component>();
        private bool _activeSelf;
        private bool _building;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name) : this(name, true, false)
        {
        }

        public GameObject(string name, params Type[] components) : this(name, true, true)
        {
            foreach (Type type in components) AddComponent(type);
            FinishBuilding();
            PlayerLoop.Activate(this);
        }

        internal GameObject(string name, bool active, bool building)
        {
            this.name = name;
            _activeSelf = active;
            _building = building;
            Components.Add(new Transform { gameObject = this });
            All.Add(this);
        }

        public Transform transform => (Transform)Components[0];

        public GameObject gameObject => this;

        public int layer { get; set; }

        /// <summary>
        /// Any text is accepted here, unlike Unity, which rejects a tag not defined in the project.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public bool activeSelf => _activeSelf;

        /// <summary>Active itself and under active parents; a part being built is not yet awake.</summary>
        public bool activeInHierarchy =>
            _activeSelf && !_building && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (value == _activeSelf) return;
            bool wasActive = activeInHierarchy;
            _activeSelf = value;
            PlayerLoop.HierarchyChanged(this, wasActive);
        }

        internal void FinishBuilding() => _building = false;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent required in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (Type need in new[] { required.m_Type0, required.m_Type1, required.m_Type2 })
                {
                    if (need != null && GetComponent(need) == null) AddComponent(need);
                }
            }

            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            if (activeInHierarchy) PlayerLoop.Awaken(component);
            return component;
        }

        internal Component AttachClone(Component original)
        {
            var component = (Component)Activator.CreateInstance(original.GetType(), true);
            Attach(component);
            return component;
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            Components.Add(component);
            if (component is Behaviour behaviour) PlayerLoop.Register(behaviour);
        }

        public T GetComponent<T>() => transform.GetComponent<T>();

        public Component GetComponent(Type type) => transform.GetComponent(type);

        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();

        /// <summary>
        /// Every primitive gets a BoxCollider here, unlike Unity, which gives a sphere a
        /// SphereCollider, a capsule a CapsuleCollider and a plane or quad a MeshCollider.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var primitive = new GameObject(type.ToString());
            primitive.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            primitive.AddComponent<MeshRenderer>();
            primitive.AddComponent<BoxCollider>();
            return primitive;
        }
    }
}
