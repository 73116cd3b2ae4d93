/*
 * Meshes the visible liquid inside a cylinder of radius 0.033 and half-height 0.133, measured in
 * vessel units with y along the axis, by clipping it with one plane. Update drives the plane's
 * normal with a damped spring toward the direction opposite gravity, expressed on the vessel's
 * captured axes, then bisects the plane offset until the analytic clipped-volume fraction matches
 * amount. Build clips every side quad and both end discs against that plane and gathers the cut
 * points into a surface cap. AddFace maps each face into the mesh's local space. Rebuilds are
 * skipped while the normal and the fill are effectively unchanged.
 */
namespace Vesper
{
    using System.Collections.Generic;
    using UnityEngine;

    /// <summary>Runtime-meshed liquid for the Regulator: a cylinder clipped by a damped gravity plane with exact volume trimming.</summary>
    internal sealed partial class RegulatorLiquid
    {
        /// <summary>
        /// Sixty-four segments approximate the cylinder, and lower and upper hold its end rings.
        /// </summary>
        private const int Sides = 64;
        private const float Radius = 0.033f;
        private const float HalfHeight = 0.133f;
        private readonly Mesh mesh;
        private readonly Transform vessel;
        /// <summary>
        /// The caller's axes are scaled by unit and stored in the vessel's local space, so they
        /// follow its later rotation and scale and map vessel-unit points to mesh coordinates.
        /// </summary>
        private readonly Vector3 localRight;
        private readonly Vector3 localUp;
        private readonly Vector3 localForward;
        private readonly Vector3[] lower = new Vector3[Sides];
        private readonly Vector3[] upper = new Vector3[Sides];
        private readonly Vector3[] quad = new Vector3[4];
        /// <summary>
        /// poly is scratch space for each face, while cap gathers the cut points from every face
        /// during one Build.
        /// </summary>
        private readonly List<Vector3> poly = new List<Vector3>(Sides * 5 / 8);
        private readonly List<Vector3> cap = new List<Vector3>(Sides);
        private readonly List<Vector3> vertices = new List<Vector3>(Sides * 8);
        private readonly List<Vector3> smoothNormals = new List<Vector3>(Sides * 8);
        private readonly List<int> indices = new List<int>(900);
        /// <summary>
        /// lean and velocity are the spring state; normal and distance define the plane n·p =
        /// distance, with liquid wherever n·p is smaller.
        /// </summary>
        private Vector3 lean = Vector3.up;
        private Vector3 velocity;
        private Vector3 normal = Vector3.up;
        private float distance;
        /// <summary>
        /// lastFill starts at -1 and lastNormal at zero, so the first Update always builds.
        /// </summary>
        private Vector3 lastNormal;
        private float lastFill = -1f;

        /// <summary>Creates reusable geometry that follows the vessel and captures its scaled local axes.</summary>
        public RegulatorLiquid(
            MeshFilter filter,
            Vector3 right,
            Vector3 up,
            Vector3 forward,
            float unit)
        {
            vessel = filter.transform;
            // InverseTransformVector folds in the vessel's scale, so these vectors need not be
            // unit length.
            localRight = vessel.InverseTransformVector(right * unit);
            localUp = vessel.InverseTransformVector(up * unit);
            localForward = vessel.InverseTransformVector(forward * unit);
            mesh = new Mesh { name = "Regulator liquid (runtime)" };
            mesh.MarkDynamic();
            filter.sharedMesh = mesh;
            for (int i = 0; i < Sides; i++)
            {
                float angle = i * Mathf.PI * 2f / Sides;
                lower[i] = new Vector3(Radius * Mathf.Cos(angle), -HalfHeight, Radius * Mathf.Sin(angle));
                upper[i] = lower[i] + Vector3.up * (HalfHeight * 2f);
            }
        }
        /// <summary>Injects one lateral offcenter impulse.</summary>
        public void Impulse(float degrees)
        {
            // Kicks only the spring's x velocity; 10 degrees adds 0.26, and the total stays within
            // ±3.
            velocity.x = Mathf.Clamp(velocity.x + degrees * .026f, -3f, 3f);
        }

        /// <summary>
        /// Returns the fraction of a unit disk that lies below a chord at normalized height q: -1
        /// gives 0, 0 gives 0.5 and 1 gives 1.
        /// </summary>
        private static float Area(float q)
        {
            q = Mathf.Clamp(q, -1f, 1f);
            return .5f + (Mathf.Asin(q) + q * Mathf.Sqrt(Mathf.Max(0f, 1f - q * q))) / Mathf.PI;
        }

        /// <summary>
        /// Antiderivative of Area, with Integral(-1) = 0 and Integral(1) = 1; outside ±1 it
        /// continues as 0 or q, matching Area's flat values there.
        /// </summary>
        private static float Integral(float q)
        {
            if (q <= -1f) return 0f;
            if (q >= 1f) return q;
            float root = Mathf.Sqrt(Mathf.Max(0f, 1f - q * q));
            return q * .5f + (q * Mathf.Asin(q) + root - root * root * root / 3f) / Mathf.PI;
        }

        /// <summary>
        /// Averages Area over the axial slices: axial and lateral are the cosine and sine of the
        /// tilt, and a and b are the chord heights at the two ends, so the mean is the integral
        /// difference over b - a; near-upright planes use the linear ratio, and near-sideways
        /// planes use one disk slice.
        /// </summary>
        private static float VolumeFraction(float h, float axial, float lateral)
        {
            float ax = HalfHeight * axial, la = Radius * lateral;
            if (la < 1e-5f) return Mathf.Clamp01((h + ax) / (2f * ax));
            if (ax < 2e-5f) return Area(h / la);
            float a = (h - ax) / la, b = (h + ax) / la;
            return Mathf.Clamp01((Integral(b) - Integral(a)) / (b - a));
        }

        /// <summary>Integrates physical gravity, then rebuilds the clipped geometry only after visible motion or fill changes.</summary>
        public void Update(float dt, float amount)
        {
            var world = Physics.gravity;
            // Unit vector opposite gravity, or world up when gravity is near zero; target
            // expresses it on the vessel's right, up and forward axes.
            var down = world.sqrMagnitude > 1e-4f ? -world.normalized : Vector3.up;
            var target = new Vector3(
                Vector3.Dot(down, vessel.TransformVector(localRight).normalized),
                Vector3.Dot(down, vessel.TransformVector(localUp).normalized),
                Vector3.Dot(down, vessel.TransformVector(localForward).normalized));
            // Caps frame time at 0.12 s and integrates in substeps of at most 1/90 s; 0.05 s runs
            // four full steps and one of about 0.0056 s.
            float remaining = Mathf.Min(dt, .12f);
            while (remaining > 1e-5f)
            {
                float step = Mathf.Min(remaining, 1f / 90f);

                // A slowly rolling second-order surface keeps the plane trim smooth between debounced flow updates.
                velocity += ((target - lean) * 39f - velocity * 7.8f) * step;
                lean += velocity * step;
                remaining -= step;
            }

            normal = lean.sqrMagnitude > 1e-4f
                ? lean.normalized
                : target.normalized;
            // Skips the bisection and rebuild unless the normal moved or the fill changed by at
            // least 0.00005.
            if ((normal - lastNormal).sqrMagnitude < 1e-9f && Mathf.Abs(amount - lastFill) < .00005f) return;
            lastNormal = normal;
            lastFill = amount;

            // Find the cylindrical plane distance whose exact clipped volume matches the telemetry percentage.
            float a = Mathf.Abs(normal.y);
            // Only the tilt matters for a round cylinder: a = |n.y|, c is its sine, and ±(H a + R
            // c) bounds where the plane can touch the cylinder.
            float c = Mathf.Sqrt(Mathf.Max(0f, 1f - a * a));
            float high = HalfHeight * a + Radius * c, low = -high;
            // Sixteen halvings shrink the bracket 65536-fold, leaving about 4e-6 when upright; a
            // fill of 0 collapses to the low bound (empty) and a fill of 1 or more to the high
            // bound (full).
            for (int i = 0; i < 16; i++)
            {
                float candidate = (low + high) * .5f;
                if (VolumeFraction(candidate, a, c) < amount) low = candidate;
                else high = candidate;
            }

            distance = (high + low) * .5f;
            Build();
        }
        private void ClipFace(Vector3[] loop, Vector3 outward, bool smoothSide = false)
        {
            poly.Clear();
            var previous = loop[loop.Length - 1];
            // Starting from the last point includes the closing edge.
            float previousDistance = Vector3.Dot(normal, previous) - distance;

            // Sutherland-Hodgman retains each face's below-plane polygon; exact cut edges close it.
            foreach (var point in loop)
            {
                float pointDistance = Vector3.Dot(normal, point) - distance;
                if ((previousDistance < 0f) != (pointDistance < 0f))
                {
                    // The crossing lies at t = d_prev / (d_prev - d), where the signed distance is
                    // zero.
                    var edge = Vector3.LerpUnclamped(previous, point, previousDistance / (previousDistance - pointDistance));
                    poly.Add(edge);
                    // Neighbouring faces share edges and produce the same cut point, so cap keeps
                    // points closer than 1e-6 only once.
                    bool duplicate = false;
                    for (int i = 0; i < cap.Count; i++)
                        if ((cap[i] - edge).sqrMagnitude < 1e-12f)
                        {
                            duplicate = true;
                            break;
                        }

                    if (!duplicate) cap.Add(edge);
                }

                // Points exactly on the plane count as outside the liquid.
                if (pointDistance < 0f) poly.Add(point);
                previous = point;
                previousDistance = pointDistance;
            }

            AddFace(poly, outward, smoothSide);
        }

        private void AddFace(List<Vector3> polygon, Vector3 normal, bool smooth)
        {
            // Faces entirely above the plane yield fewer than three points and add nothing.
            if (polygon.Count < 3) return;
            int start = vertices.Count;
            var area = Vector3.zero;
            for (int i = 0; i < polygon.Count; i++)
            {
                var point = polygon[i];
                // Points are in vessel units (y along the axis); the mesh holds them on the
                // vessel's scaled local axes, and normals through the inverse transpose of those.
                vertices.Add(localRight * point.x + localUp * point.y + localForward * point.z);
                // Side faces use the radial direction for rounded shading, while the ends and the
                // cap use the flat face normal.
                var face = smooth ? new Vector3(point.x, 0f, point.z) : normal;
                // The axis-pair cross products form the cofactor of the axis matrix, a scaled
                // inverse transpose, and normalizing removes the scale.
                smoothNormals.Add((Vector3.Cross(localUp, localForward) * face.x
                    + Vector3.Cross(localForward, localRight) * face.y
                    + Vector3.Cross(localRight, localUp) * face.z).normalized);
                // The summed fan cross products give twice the polygon's area vector.
                if (i > 1) area += Vector3.Cross(polygon[i - 1] - polygon[0], point - polygon[0]);
            }

            // Loops arrive turning either way, so each fan triangle is wound to face normal.
            bool flip = Vector3.Dot(area, normal) < 0f;
            for (int i = 2; i < polygon.Count; i++)
            {
                indices.Add(start);
                indices.Add(start + (flip ? i : i - 1));
                indices.Add(start + (flip ? i - 1 : i));
            }
        }

        private void Build()
        {
            vertices.Clear();
            smoothNormals.Clear();
            indices.Clear();
            cap.Clear();
            for (int i = 0; i < Sides; i++)
            {
                int next = (i + 1) % Sides;
                quad[0] = lower[i];
                quad[1] = lower[next];
                quad[2] = upper[next];
                quad[3] = upper[i];
                // The side quad's normal points from the axis through the middle of its lower
                // edge.
                var outward = new Vector3(lower[i].x + lower[next].x, 0f, lower[i].z + lower[next].z).normalized;
                ClipFace(quad, outward, true);
            }

            ClipFace(lower, Vector3.down, false);
            ClipFace(upper, Vector3.up, false);
            if (cap.Count >= 3)
            {
                var center = Vector3.zero;
                foreach (var point in cap) center += point;
                center /= cap.Count;
                // Picks a reference axis away from the normal so that the cross product stays well
                // defined.
                var tangent = Vector3.Cross(
                    normal,
                    Mathf.Abs(normal.y) > .9f ? Vector3.right : Vector3.up).normalized;
                var bitangent = Vector3.Cross(normal, tangent);

                // Sort the cut points by angle around their centroid on the surface plane.
                for (int i = 1; i < cap.Count; i++)
                {
                    // Insertion sort by angle, recomputing each neighbour's angle; the plane's cut
                    // through a convex cylinder makes this order a closed loop.
                    var point = cap[i];
                    var direction = point - center;
                    float angle = Mathf.Atan2(Vector3.Dot(direction, bitangent), Vector3.Dot(direction, tangent));
                    int j = i;
                    while (j > 0)
                    {
                        direction = cap[j - 1] - center;
                        if (Mathf.Atan2(Vector3.Dot(direction, bitangent), Vector3.Dot(direction, tangent)) <= angle) break;
                        cap[j] = cap[j - 1];
                        j--;
                    }

                    cap[j] = point;
                }

                AddFace(cap, normal, false);
            }

            // Clearing first keeps old triangles from indexing past the new vertex list while it
            // is replaced.
            mesh.Clear();
            mesh.SetVertices(vertices);
            mesh.SetTriangles(indices, 0);
            mesh.SetNormals(smoothNormals);
            mesh.RecalculateBounds();
        }

        /// <summary>Destroys this session's mesh.</summary>
        public void Dispose()
        {
            // Object.Destroy takes effect at the end of the current frame.
            if (mesh != null) Object.Destroy(mesh);
        }
    }
}
