using UnityEngine;
using UnityEngine.Rendering;

namespace Zalratix.World
{
    /// <summary>
    /// One chunk's mesh, MeshRenderer, MeshFilter and MeshCollider, positioned at the chunk's world origin.
    /// </summary>
    /// <remarks>
    /// The renderer's per-slot material array is assigned once at creation; each rebuild rewrites the same mesh.
    /// </remarks>
    public sealed class ChunkView
    {
        private readonly Mesh _mesh;
        private readonly MeshFilter _filter;
        private readonly MeshCollider _collider;

        public bool IsEmpty { get; private set; } = true;

        private ChunkView(GameObject owner, Mesh mesh, MeshFilter filter, MeshCollider collider)
        {
            GameObject = owner;
            _mesh = mesh;
            _filter = filter;
            _collider = collider;
        }

        public GameObject GameObject { get; }

        public static ChunkView Create(Transform parent, string name, Vector3 localPosition, Material[] materials)
        {
            var go = new GameObject(name);
            // Passing false keeps the local values set next rather than keeping a world pose.
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = Vector3.one;

            var mesh = new Mesh { name = name };
            // The mesh is rewritten in place on every rebuild, so mark it dynamic.
            mesh.MarkDynamic();

            var filter = go.AddComponent<MeshFilter>();
            filter.sharedMesh = mesh;

            var renderer = go.AddComponent<MeshRenderer>();
            // Slot k draws sub-mesh k, so the array should follow ChunkMeshData's sub-mesh order.
            renderer.sharedMaterials = materials;

            var collider = go.AddComponent<MeshCollider>();

            return new ChunkView(go, mesh, filter, collider);
        }

        /// <summary>
        /// Prepares a pooled, idle instance for use at another coordinate.
        /// </summary>
        public void Reuse(string name, Vector3 localPosition)
        {
            GameObject.name = name;
            GameObject.transform.localPosition = localPosition;
            // Reuse only sets the name, position and active state; the caller must Apply new
            // geometry.
            GameObject.SetActive(true);
        }

        public void Apply(ChunkMeshData data)
        {
            data.ApplyTo(_mesh);
            // The filter is pointed at the same mesh again each time; the mesh object itself never
            // changes.
            _filter.sharedMesh = _mesh;
            IsEmpty = data.IsEmpty;

            // Reassigning the collider's mesh makes it pick up the rebuilt geometry; an empty chunk gets none.
            _collider.sharedMesh = null;
            if (!data.IsEmpty) _collider.sharedMesh = _mesh;
        }

        /// <summary>
        /// Empties and deactivates the instance without destroying it, so it can be reused later.
        /// </summary>
        public void Release()
        {
            // The collider is cleared as well as the mesh, so an idle instance keeps no collision
            // shape.
            _mesh.Clear();
            _collider.sharedMesh = null;
            IsEmpty = true;
            GameObject.SetActive(false);
        }
    }
}
