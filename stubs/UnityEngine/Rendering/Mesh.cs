// Stand-in for the Unity engine (not the engine): mesh data with submeshes, bounds and normals computed from the vertices.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private Vector3[] vertexData = new Vector3[0];
        private Vector3[] normalData = new Vector3[0];
        private Vector2[] uvData = new Vector2[0];
        private Color[] colorData = new Color[0];
        private int[][] submeshes = { new int[0] };
        private Bounds meshBounds;

        public Mesh()
        {
        }

        public Vector3[] vertices
        {
            get { return (Vector3[])vertexData.Clone(); }
            set { SetVertexData((Vector3[])value.Clone()); }
        }

        internal Vector3[] normals
        {
            get { return (Vector3[])normalData.Clone(); }
            set { normalData = (Vector3[])value.Clone(); }
        }

        public Vector2[] uv
        {
            get { return (Vector2[])uvData.Clone(); }
            set { uvData = (Vector2[])value.Clone(); }
        }

        public Color[] colors
        {
            get { return (Color[])colorData.Clone(); }
            set { colorData = (Color[])value.Clone(); }
        }

        public int[] triangles
        {
            get
            {
                List<int> all = new List<int>();
                foreach (int[] indices in submeshes) all.AddRange(indices);
                return all.ToArray();
            }
            set
            {
                submeshes = new[] { (int[])value.Clone() };
                RecalculateBounds();
            }
        }

        public int subMeshCount
        {
            get { return submeshes.Length; }
            set
            {
                int[][] next = new int[value][];
                for (int i = 0; i < value; i++) next[i] = i < submeshes.Length ? submeshes[i] : new int[0];
                submeshes = next;
            }
        }

        public Bounds bounds
        {
            get { return meshBounds; }
            set { meshBounds = value; }
        }

        public bool isReadable
        {
            // Always true in this stub, whereas Unity gives false for a mesh that is not marked
            // readable.
            get { return true; }
        }

        public void MarkDynamic()
        {
        }

        public void Clear()
        {
            vertexData = new Vector3[0];
            normalData = new Vector3[0];
            uvData = new Vector2[0];
            colorData = new Color[0];
            submeshes = new[] { new int[0] };
            meshBounds = new Bounds();
        }

        public void SetVertices(List<Vector3> inVertices)
        {
            SetVertexData(inVertices.ToArray());
        }

        public void SetVertices(Vector3[] inVertices)
        {
            SetVertexData((Vector3[])inVertices.Clone());
        }

        public void SetNormals(List<Vector3> inNormals)
        {
            normalData = inNormals.ToArray();
        }

        public MeshTopology GetTopology(int submesh)
        {
            // Always Triangles, whatever submesh is passed; Unity returns the topology each
            // submesh was set with.
            return MeshTopology.Triangles;
        }

        public int[] GetTriangles(int submesh)
        {
            return (int[])submeshes[submesh].Clone();
        }

        public void SetTriangles(List<int> triangles, int submesh)
        {
            int[][] next = (int[][])submeshes.Clone();
            // Indices are stored without checking them against the vertex count, whereas Unity
            // rejects triangles that point at vertices out of range.
            next[submesh] = triangles.ToArray();
            submeshes = next;
            RecalculateBounds();
        }

        public void RecalculateBounds()
        {
            if (vertexData.Length == 0)
            {
                meshBounds = new Bounds();
                return;
            }
            Vector3 min = vertexData[0], max = vertexData[0];
            foreach (Vector3 v in vertexData)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }
            meshBounds = new Bounds((min + max) * 0.5f, max - min);
        }

        public void RecalculateNormals()
        {
            Vector3[] sums = new Vector3[vertexData.Length];
            foreach (int[] indices in submeshes)
            {
                for (int i = 0; i + 2 < indices.Length; i += 3)
                {
                    int a = indices[i], b = indices[i + 1], c = indices[i + 2];
                    Vector3 weighted = Vector3.Cross(vertexData[b] - vertexData[a], vertexData[c] - vertexData[a]);
                    sums[a] += weighted;
                    sums[b] += weighted;
                    sums[c] += weighted;
                }
            }
            for (int i = 0; i < sums.Length; i++) sums[i] = sums[i].normalized;
            normalData = sums;
        }

        private void SetVertexData(Vector3[] data)
        {
            if (data.Length != vertexData.Length)
            {
                if (normalData.Length > 0) System.Array.Resize(ref normalData, data.Length);
                if (uvData.Length > 0) System.Array.Resize(ref uvData, data.Length);
                if (colorData.Length > 0) System.Array.Resize(ref colorData, data.Length);
            }
            vertexData = data;
        }
    }
}
