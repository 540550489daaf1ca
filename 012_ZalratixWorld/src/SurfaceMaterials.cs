using UnityEngine;

namespace Zalratix.World
{
    /// <summary>
    /// Paints a built-at-runtime piece from a <see cref="SurfaceMaterialSet"/> — by role,
    /// not by slot. Renderers carrying <see cref="KeepOwnMaterial"/> are left alone.
    /// </summary>
    public static class SurfaceMaterials
    {
        public static void Apply(GameObject target, SurfaceMaterialSet set, SurfaceRole role)
        {
            if (target == null || set == null)
            {
                return;
            }
            // A role with no material leaves every renderer unchanged.
            Material material = set.For(role);
            if (material == null)
            {
                return;
            }

            // Passing true also includes inactive children, so pieces that are hidden now get the
            // material too.
            Renderer[] renderers = target.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i].GetComponent<KeepOwnMaterial>() != null)
                {
                    continue;
                }
                // Replaced wholesale, not entry 0 alone. A renderer's shared materials
                // are a sub-mesh -> material map: overwriting only entry 0 would leave
                // every other slot with its old material.
                Material[] materials = new Material[Mathf.Max(1, renderers[i].sharedMaterials.Length)];
                for (int materialSlot = 0; materialSlot < materials.Length; materialSlot++)
                {
                    materials[materialSlot] = material;
                }
                renderers[i].sharedMaterials = materials;
            }
        }
    }
}
