// Stand-in for the Unity engine (not the engine): renderers and mesh filters holding materials, property blocks and bounds.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        private Material[] slots = new Material[0];
        private HashSet<Material> instances = new HashSet<Material>();
        private PropertySheet rendererBlock;
        private Dictionary<int, PropertySheet> slotBlocks = new Dictionary<int, PropertySheet>();
        internal bool hasLocalBounds;
        internal Bounds localBoundsOverride;

        internal Renderer()
        {
        }

        public bool enabled { get; set; } = true;

        public bool receiveShadows { get; set; } = true;

        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public Material sharedMaterial
        {
            get { return slots.Length > 0 ? slots[0] : null; }
            set
            {
                Material[] next = slots.Length > 0 ? (Material[])slots.Clone() : new Material[1];
                next[0] = value;
                slots = next;
            }
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])slots.Clone(); }
            set { slots = value != null ? (Material[])value.Clone() : new Material[0]; }
        }

        public Material material
        {
            get
            {
                Material shared = sharedMaterial;
                if (shared == null) return null;
                if (instances.Contains(shared)) return shared;
                Material instance = new Material(shared) { name = shared.name + " (Instance)" };
                instances.Add(instance);
                sharedMaterial = instance;
                return instance;
            }
        }

        public Matrix4x4 localToWorldMatrix
        {
            get { return transform.localToWorldMatrix; }
        }

        public Bounds localBounds
        {
            get
            {
                if (hasLocalBounds) return localBoundsOverride;
                MeshFilter filter = GetComponent<MeshFilter>();
                // Bounds come only from an override or a MeshFilter's mesh, so a
                // ParticleSystemRenderer without either reports empty bounds, whereas Unity sizes
                // them from its particles.
                return filter != null && filter.sharedMesh != null ? filter.sharedMesh.bounds : new Bounds();
            }
        }

        public Bounds bounds
        {
            get
            {
                Bounds local = localBounds;
                Matrix4x4 m = localToWorldMatrix;
                Vector3 e = local.extents;
                Vector3 size = new Vector3(
                    Mathf.Abs(m.m00) * e.x + Mathf.Abs(m.m01) * e.y + Mathf.Abs(m.m02) * e.z,
                    Mathf.Abs(m.m10) * e.x + Mathf.Abs(m.m11) * e.y + Mathf.Abs(m.m12) * e.z,
                    Mathf.Abs(m.m20) * e.x + Mathf.Abs(m.m21) * e.y + Mathf.Abs(m.m22) * e.z) * 2f;
                return new Bounds(m.MultiplyPoint3x4(local.center), size);
            }
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            rendererBlock = Copy(properties);
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null) slotBlocks.Remove(materialIndex);
            else slotBlocks[materialIndex] = Copy(properties);
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (rendererBlock == null) properties.Clear();
            else properties.sheet.CopyFrom(rendererBlock);
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (slotBlocks.TryGetValue(materialIndex, out PropertySheet stored)) properties.sheet.CopyFrom(stored);
            else properties.Clear();
        }

        internal PropertySheet GetStoredBlock(int materialIndex)
        {
            return materialIndex < 0 ? rendererBlock : slotBlocks.TryGetValue(materialIndex, out PropertySheet stored) ? stored : null;
        }

        private static PropertySheet Copy(MaterialPropertyBlock properties)
        {
            if (properties == null) return null;
            PropertySheet copy = new PropertySheet();
            copy.CopyFrom(properties.sheet);
            return copy;
        }

        internal override Object CloneObject()
        {
            Renderer copy = (Renderer)base.CloneObject();
            copy.slots = (Material[])slots.Clone();
            copy.instances = new HashSet<Material>();
            copy.slotBlocks = new Dictionary<int, PropertySheet>(slotBlocks);
            return copy;
        }
    }

    public class MeshRenderer : Renderer
    {
        internal MeshRenderer()
        {
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        internal ParticleSystemRenderer()
        {
        }
    }

    public sealed class MeshFilter : Component
    {
        internal MeshFilter()
        {
        }

        public Mesh sharedMesh { get; set; }
    }
}
