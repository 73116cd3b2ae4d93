/*
 * Lets the player draw and erase with the mouse on a sheet mesh, and bends that sheet like thin
 * paper when its transform moves or turns. Awake reads the authored mesh's positions, UVs and red
 * vertex-colour weights, swaps in private copies of the mesh and material, and builds triangle
 * BVHs for the paper and for opaque meshes under the cube root. Pick maps a screen ray to a UV
 * point on the posed sheet and rejects it when cube geometry or another collider is closer.
 * Strokes and erasing stamp capsules into a CPU pixel array that is copied from the paper texture
 * on first use. Each LateUpdate runs the spring in Flex and then uploads dirty pixels; a cancel
 * refuses any new gesture for the rest of that frame.
 */
using System;
using System.Collections.Generic;
using CysaVik;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Vesper
{
    /// <summary>
    /// Pencil surface for the calculator paper readout. Each flex frame is
    /// rebuilt from the authored rest mesh and the current pose, so settling
    /// converges back to that rest mesh.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
    [DefaultExecutionOrder(100)]
    public sealed class VesperWritingPaper : MonoBehaviour
    {
        /// <summary>
        /// With these caps a larger source texture is scaled down uniformly in PrepareCanvas, never
        /// up.
        /// </summary>
        private const int MaximumCanvasWidth = 512;
        private const int MaximumCanvasHeight = 768;
        /// <summary>
        /// Used only when the material has a texture slot but no texture assigned.
        /// </summary>
        private const int DefaultCanvasWidth = 768;
        private const int DefaultCanvasHeight = 1024;
        private const int MaximumBrushRadius = 8;
        private const int EraserRadius = 14;
        /// <summary>
        /// Caps the outer subdivision count per pointer move in ContinueCapturedStroke.
        /// </summary>
        private const int MaximumPointerSamples = 256;
        /// <summary>
        /// Starting size of the physics hit buffer; Pick doubles it while it comes back full.
        /// </summary>
        private const int MaximumBlockerHits = 32;
        /// <summary>
        /// BVH nodes holding more triangles than this are split; nodes at or below it become
        /// leaves.
        /// </summary>
        private const int BvhLeafTriangleCount = 8;
        /// <summary>
        /// Screen-pixel spacing between interpolated pointer samples.
        /// </summary>
        private const float PointerSampleSpacing = 12f;
        /// <summary>
        /// With a zero interval the time check in UploadInk never holds an upload back, so dirty
        /// ink reaches the GPU every LateUpdate.
        /// </summary>
        private const float InkUploadInterval = 0f;
        private const float MaximumFrameTime = 0.1f;
        /// <summary>
        /// A frame longer than this, or one with a non-positive delta, resets the motion baseline
        /// instead of reading as a large acceleration.
        /// </summary>
        private const float MotionDiscontinuityTime = 0.3f;
        /// <summary>
        /// The spring is sub-stepped at 120 Hz no matter what the frame rate is.
        /// </summary>
        private const float SpringStep = 1f / 120f;
        private const float TranslationCoupling = 0.004f;
        private const float TranslationDragCoupling = 0.012f;
        private const float RotationCoupling = 0.001f;
        private const float RotationDragCoupling = 0.01f;
        private const float MaximumAngularAcceleration = 100f;
        /// <summary>
        /// The driven target is held to 75% of the hard limit, leaving room for overshoot before
        /// the clamp in Flex engages.
        /// </summary>
        private const float DrivenFlexFraction = 0.75f;
        private const float MinimumFlexFrequency = 0.5f;
        private const float MinimumFlexDamping = 0.2f;
        private const float MaximumFlexDamping = 1.5f;
        private const float MaximumFlexLimit = 4f;
        private const float MinimumSize = 0.0001f;
        /// <summary>
        /// Vertices whose red weight is at or below this value are pinned: their weight becomes
        /// exactly 0 and they form the anchor.
        /// </summary>
        private const float PinnedWeight = 0.001f;
        private const float TriangleEpsilon = 0.0000001f;
        private const float MinimumRayDistance = 0.00001f;
        private const float OcclusionTolerance = 0.0001f;
        private const float RestAngleThreshold = 0.00001f;
        private const float RestSpeedThreshold = 0.0001f;
        private const float FullCircleDegrees = 360f;
        private const float HalfCircleDegrees = 180f;
        private const string BaseMapProperty = "_BaseMap";
        private const string MainTextureProperty = "_MainTex";
        private const string CullProperty = "_Cull";
        private const string SurfaceProperty = "_Surface";
        private const string RenderTypeTag = "RenderType";
        private const string TransparentRenderType = "Transparent";

        public Color ink = new Color(0.16f, 0.105f, 0.065f, 1f);
        [Range(1, MaximumBrushRadius)] public int brushRadius = 2;
        [Tooltip("Allow writing only while the calculator face is locked. Keep this component enabled for flex.")]
        public bool readMouse = true;
        public Camera inputCamera;
        /// <summary>
        /// The three flex fields are clamped again inside Flex, so script-set values outside these
        /// ranges are still bounded.
        /// </summary>
        [Range(0f, MaximumFlexLimit)] public float maximumFlexDegrees = 1.8f;
        [Range(0.5f, 5f)] public float flexFrequency = 2.2f;
        [Range(0.2f, 1.5f)] public float flexDamping = 0.58f;

        private MeshFilter meshFilter;
        private MeshRenderer sheetRenderer;
        private Mesh originalMesh;
        private Mesh sheet;
        private Material originalMaterial;
        private Material paper;
        private Texture sourceTexture;
        private Texture2D canvas;
        /// <summary>
        /// Working CPU copy of the canvas, indexed row-major as y * width + x.
        /// </summary>
        private Color32[] pixels;
        /// <summary>
        /// Snapshot taken when the canvas is created; erasing copies these pixels back.
        /// </summary>
        private Color32[] pristinePixels;
        /// <summary>
        /// Authored positions; posed holds the current deformed positions written to the sheet and
        /// used by the paper BVH for picking.
        /// </summary>
        private Vector3[] rest;
        private Vector3[] posed;
        private Vector2[] uv;
        /// <summary>
        /// Per-vertex flex weights from the red vertex-colour channel, clamped to 0..1.
        /// </summary>
        private float[] weights;
        private int[] triangles;
        /// <summary>
        /// Built over the rest positions and refit to posed whenever Flex rewrites the mesh.
        /// </summary>
        private TriangleBvh paperAcceleration;
        private List<VisibleBlocker> visibleBlockers = new List<VisibleBlocker>();
        /// <summary>
        /// All in mesh-local space: anchor is the mean of the pinned vertices and lever runs from
        /// it to the weight-averaged vertex centre.
        /// </summary>
        private Vector3 anchor, restCenter, restSize, surfaceNormal, lever;
        private Vector3 previousPosition, previousVelocity, previousAngularVelocity;
        private Quaternion previousRotation;
        /// <summary>
        /// springAngle is a rotation vector (axis times radians) in the transform's rotation frame;
        /// springVelocity is its rate of change.
        /// </summary>
        private Vector3 springAngle, springVelocity;
        /// <summary>
        /// canvasUvMin and canvasUvSize bound every UV0 value; the canvas covers exactly this
        /// rectangle.
        /// </summary>
        private Vector2 textureScale, textureOffset, canvasUvMin, canvasUvSize;
        private Vector2 previousCursor;
        private Vector2 previousUv;
        /// <summary>
        /// Pixel of the previous stamp; only meaningful while hasLast is true.
        /// </summary>
        private Vector2Int last;
        private Transform cubeRoot;
        private readonly List<RaycastResult> interfaceHits = new List<RaycastResult>();
        private bool ready, hasMotionSample, hasVelocitySample, deformed, hasLast, hasCursor, canvasFailed, textureDirty;
        private string textureProperty;
        private Camera capturedCamera;
        /// <summary>
        /// Frame of the last cancel; both Try methods refuse gestures up to and including this
        /// frame.
        /// </summary>
        private int cancelledFrame = -1;
        private float lastInkUploadTime = float.NegativeInfinity;
        private PointerEventData interfacePointer;
        private EventSystem interfaceEventSystem;
        /// <summary>
        /// Grown in place by Pick and kept at its grown size for later calls.
        /// </summary>
        private RaycastHit[] blockerHits = new RaycastHit[MaximumBlockerHits];
        /// <summary>True while a left-button gesture remains captured by the paper.</summary>
        public bool IsWriting { get; private set; }
        /// <summary>
        /// True while an erase gesture started through TryBeginErasing is captured; Update never
        /// starts one.
        /// </summary>
        public bool IsErasing { get; private set; }
        /// <summary>
        /// Validates the authored data and precomputes everything else. Each failed check disables
        /// the component and leaves ready false, which makes every other entry point a no-op.
        /// </summary>
        private void Awake()
        {
            meshFilter = GetComponent<MeshFilter>();
            sheetRenderer = GetComponent<MeshRenderer>();
            // The shared mesh and material are stored before being replaced so OnDestroy can put
            // them back.
            originalMesh = meshFilter.sharedMesh;
            originalMaterial = sheetRenderer.sharedMaterial;
            if (!originalMesh || !originalMesh.isReadable || !originalMaterial)
            {
                Debug.LogWarning("PAPER needs its readable authored mesh and paper material.", this);
                enabled = false;
                return;
            }
            rest = originalMesh.vertices;
            uv = originalMesh.uv;
            Color[] colors = originalMesh.colors;
            triangles = originalMesh.triangles;
            // Every vertex needs a UV and a colour because the red channel carries its flex
            // weight.
            if (rest.Length == 0 || uv.Length != rest.Length || colors.Length != rest.Length || triangles.Length == 0)
            {
                Debug.LogWarning("PAPER needs UV0 and red-channel flex weights with pinned attachment edges.", this);
                enabled = false;
                return;
            }
            paperAcceleration = TriangleBvh.Build(rest, triangles);
            weights = new float[rest.Length];
            posed = (Vector3[])rest.Clone();
            // Example: UVs spanning 0.1..0.9 in u and 0..0.5 in v give canvasUvMin (0.1, 0) and
            // canvasUvSize (0.8, 0.5).
            canvasUvMin = uv[0];
            Vector2 canvasUvMax = uv[0];
            for (int i = 1; i < uv.Length; i++)
            {
                canvasUvMin = Vector2.Min(canvasUvMin, uv[i]);
                canvasUvMax = Vector2.Max(canvasUvMax, uv[i]);
            }

            canvasUvSize = canvasUvMax - canvasUvMin;
            if (canvasUvSize.x <= MinimumSize || canvasUvSize.y <= MinimumSize)
            {
                Debug.LogWarning("PAPER needs a nondegenerate UV0 writing surface.", this);
                enabled = false;
                return;
            }
            int pinnedCount = 0;
            Vector3 weightedCenter = Vector3.zero;
            float weightSum = 0f;
            for (int i = 0; i < rest.Length; i++)
            {
                // The pinned side is independent of the ink color and displayed tint.
                weights[i] = Mathf.Clamp01(colors[i].r);
                // Pinned vertices add to the anchor sum and, with weight 0, add nothing to the
                // weighted centre.
                if (weights[i] <= PinnedWeight) { weights[i] = 0f; anchor += rest[i]; pinnedCount++; }
                weightedCenter += rest[i] * weights[i];
                weightSum += weights[i];
            }
            // Flex needs both an anchor (pinned vertices) and something that can move (nonzero
            // total weight).
            if (pinnedCount == 0 || weightSum <= PinnedWeight)
            {
                Debug.LogWarning("PAPER flex requires both pinned and free vertices.", this);
                enabled = false;
                return;
            }
            anchor /= pinnedCount;
            restCenter = originalMesh.bounds.center;
            restSize = originalMesh.bounds.size;
            lever = weightedCenter / weightSum - anchor;
            // Summing unnormalised cross products gives an area-weighted normal for the whole
            // sheet.
            for (int i = 0; i < triangles.Length; i += 3)
                surfaceNormal += Vector3.Cross(rest[triangles[i + 1]] - rest[triangles[i]], rest[triangles[i + 2]] - rest[triangles[i]]);
            // Falls back to up when the triangle normals cancel out or the sheet has no area.
            surfaceNormal = surfaceNormal.sqrMagnitude > MinimumSize * MinimumSize ? surfaceNormal.normalized : Vector3.up;
            // Blockers are gathered under the orbit's transform if one exists, otherwise under the
            // parent.
            var orbit = GetComponentInParent<VesperCubeOrbit>();
            cubeRoot = orbit ? orbit.transform : transform.parent;
            // The blocker list is built once here, so meshes that appear under the cube root later
            // are never tested.
            CacheVisibleBlockers();

            // The mesh is instanced so deformation never writes into the shared asset; MarkDynamic
            // hints that its vertices change often.
            sheet = Instantiate(originalMesh);
            sheet.name = originalMesh.name + " (writing instance)";
            sheet.MarkDynamic();
            meshFilter.sharedMesh = sheet;
            paper = Instantiate(originalMaterial);
            paper.name = originalMaterial.name + " (writing instance)";
            sheetRenderer.sharedMaterial = paper;
            // Prefers _BaseMap, then _MainTex; without either the ink has no slot to be shown in.
            textureProperty = paper.HasProperty(BaseMapProperty) ? BaseMapProperty : paper.HasProperty(MainTextureProperty) ? MainTextureProperty : null;
            if (textureProperty != null)
            {
                sourceTexture = paper.GetTexture(textureProperty);
                textureScale = paper.GetTextureScale(textureProperty);
                textureOffset = paper.GetTextureOffset(textureProperty);
            }
            else
            {
                textureScale = Vector2.one;
                // canvasFailed blocks all writing and erasing, but flex still works.
                canvasFailed = true;
                Debug.LogWarning("PAPER material needs _BaseMap or _MainTex to display ink.", this);
            }
            // ready is set only after every check has passed and every resource exists.
            ready = true;
            ResetMotionSample();
        }

        /// <summary>
        /// Records the current pose as the baseline. Because hasVelocitySample is cleared, the next
        /// Flex derives a velocity but no acceleration, so a teleport or pause never reads as a
        /// kick.
        /// </summary>
        private void ResetMotionSample()
        {
            if (!ready) return;
            previousPosition = transform.TransformPoint(restCenter);
            previousRotation = transform.rotation;
            previousVelocity = previousAngularVelocity = Vector3.zero;
            hasMotionSample = true;
            hasVelocitySample = false;
        }

        /// <summary>
        /// Derives linear and angular velocity and acceleration from successive transform samples,
        /// turns them into a target bend, integrates a damped spring toward that target, and
        /// rotates each weighted vertex about the anchor by the spring angle.
        /// </summary>
        private void Flex(float deltaTime)
        {
            if (!ready) return;
            if (!hasMotionSample || deltaTime <= 0f || deltaTime > MotionDiscontinuityTime)
            {
                ResetMotionSample();
                return;
            }

            Vector3 center = transform.TransformPoint(restCenter);
            Quaternion rotation = transform.rotation;
            Vector3 velocity = (center - previousPosition) / deltaTime;
            Quaternion delta = rotation * Quaternion.Inverse(previousRotation);
            delta.ToAngleAxis(out float deltaAngle, out Vector3 deltaAxis);
            // ToAngleAxis gives 0..360 degrees; a delta of 350 becomes -10 so the short way round
            // is used.
            if (deltaAngle > HalfCircleDegrees) deltaAngle -= FullCircleDegrees;
            Vector3 angularVelocity = Mathf.Abs(deltaAngle) > RestAngleThreshold
                ? deltaAxis * (deltaAngle * Mathf.Deg2Rad / deltaTime)
                : Vector3.zero;
            // Finite differences; the first frame after a reset has no previous velocity, so
            // acceleration is zero.
            Vector3 acceleration = hasVelocitySample ? (velocity - previousVelocity) / deltaTime : Vector3.zero;
            Vector3 angularAcceleration = hasVelocitySample ? (angularVelocity - previousAngularVelocity) / deltaTime : Vector3.zero;
            previousPosition = center;
            previousRotation = rotation;
            previousVelocity = velocity;
            previousAngularVelocity = angularVelocity;
            hasVelocitySample = true;

            // The mesh is not rewritten while writing, so posed stays fixed and successive picks
            // land on the same surface.
            if (IsWriting)
            {
                // Writing is rigid; the current angle is held until writing ends.
                springVelocity = Vector3.zero;
            }
            else
            {
                Matrix4x4 localToWorld = transform.localToWorldMatrix, worldToLocal = transform.worldToLocalMatrix;
                Quaternion inverseRotation = Quaternion.Inverse(rotation);
                Vector3 localAcceleration = inverseRotation * acceleration;
                // The lever becomes a world vector (carrying scale) and is then expressed in the
                // rotation frame that acceleration uses.
                Vector3 localLever = inverseRotation * localToWorld.MultiplyVector(lever);
                // Sum of the squared world lengths of the bounds extents. Dividing by it makes the
                // same motion bend a scaled-up sheet less.
                float localSizeSquared = Mathf.Max(MinimumSize * MinimumSize, localToWorld.MultiplyVector(Vector3.right * restSize.x).sqrMagnitude + localToWorld.MultiplyVector(Vector3.up * restSize.y).sqrMagnitude + localToWorld.MultiplyVector(Vector3.forward * restSize.z).sqrMagnitude);
                // Project drive torque onto the authored surface's tangent. Small
                // paper hinges without twisting around its normal.
                Vector3 localSurfaceNormal = inverseRotation * worldToLocal.transpose.MultiplyVector(surfaceNormal).normalized;
                // Hertz to radians per second: 2.2 Hz gives about 13.8 rad/s.
                float frequency = Mathf.Max(MinimumFlexFrequency, flexFrequency) * Mathf.PI * 2f;
                // Damping coefficient 2·ζ·ω: with ζ = 0.58 and ω ≈ 13.8, about 16.0.
                float damping = 2f * Mathf.Clamp(flexDamping, MinimumFlexDamping, MaximumFlexDamping) * frequency;
                // Hard limit in radians: 1.8 degrees gives about 0.0314.
                float angularLimit = Mathf.Clamp(maximumFlexDegrees, 0f, MaximumFlexLimit) * Mathf.Deg2Rad;
                // Linear acceleration and velocity act at the lever tip; the negated cross product
                // gives a rotation that opposes them about the anchor.
                Vector3 targetAngle = -Vector3.Cross(localLever, localAcceleration * TranslationCoupling + inverseRotation * velocity * TranslationDragCoupling) / localSizeSquared;
                // Angular acceleration is capped at 100 rad/s² before coupling; both angular terms
                // are also subtracted.
                targetAngle -= inverseRotation * (Vector3.ClampMagnitude(angularAcceleration, MaximumAngularAcceleration) * RotationCoupling + angularVelocity * RotationDragCoupling);
                // With the default 1.8-degree limit, the driven target never exceeds 1.35 degrees.
                targetAngle = Vector3.ClampMagnitude(Vector3.ProjectOnPlane(targetAngle, localSurfaceNormal), angularLimit * DrivenFlexFraction);
                // Example: a 0.02 s frame gives ceil(0.02 × 120) = 3 sub-steps of about 0.0067 s.
                // Frames are capped at 0.1 s of simulated time.
                float step = Mathf.Min(deltaTime, MaximumFrameTime);
                int iterations = Mathf.Max(1, Mathf.CeilToInt(step / SpringStep));
                float stepSize = step / iterations;
                for (int i = 0; i < iterations; i++)
                {
                    // Semi-implicit Euler: velocity is updated first and the new velocity moves
                    // the angle.
                    springVelocity += ((targetAngle - springAngle) * (frequency * frequency) - springVelocity * damping) * stepSize;
                    springAngle += springVelocity * stepSize;
                    // At the hard limit, only the velocity component pointing further outward is
                    // removed; the tangential part survives so the bend can slide along the limit.
                    if (springAngle.magnitude > angularLimit)
                    {
                        springAngle = Vector3.ClampMagnitude(springAngle, angularLimit);
                        // A zero limit leaves no direction to project onto, so all velocity is
                        // dropped.
                        if (angularLimit <= 0f)
                            springVelocity = Vector3.zero;
                        else
                            springVelocity -= Vector3.Project(springVelocity, springAngle.normalized) * (Vector3.Dot(springVelocity, springAngle) > 0f ? 1f : 0f);
                    }
                }
                // Both the angle and the speed must fall below their thresholds before the sheet
                // counts as at rest.
                bool moving = springAngle.sqrMagnitude > RestAngleThreshold * RestAngleThreshold || springVelocity.sqrMagnitude > RestSpeedThreshold * RestSpeedThreshold;
                // At rest the spring is snapped to zero; if the mesh already matches rest, the
                // vertex upload is skipped entirely.
                if (!moving)
                {
                    springVelocity = springAngle = Vector3.zero;
                    if (!deformed) return;
                }
                if (!moving)
                {
                    // Restore the exact authored mesh; a resting frame must not
                    // depend on re-running a trigonometric no-op eight thousand times.
                    Array.Copy(rest, posed, rest.Length);
                }
                else
                {
                    float radians = springAngle.magnitude;
                    // The fallback axis only matters for a zero angle, where any axis gives the
                    // identity rotation.
                    Vector3 axis = springAngle.sqrMagnitude > 0f ? springAngle.normalized : Vector3.right;
                    // Converts the bend, defined in the rotation frame, into a world-space
                    // rotation by conjugating it with the current rotation.
                    Quaternion correction = rotation * Quaternion.AngleAxis(radians * Mathf.Rad2Deg, axis) * inverseRotation;
                    for (int i = 0; i < rest.Length; i++)
                    {
                        // The offset is rotated in world space so non-uniform scale doesn't skew
                        // the bend, then converted back to local space.
                        Vector3 offset = localToWorld.MultiplyVector(rest[i] - anchor);
                        // The weight scales the displacement linearly: weight 0 stays put, weight
                        // 1 gets the full rotation, weight 0.5 moves half the chord.
                        posed[i] = rest[i] + weights[i] * worldToLocal.MultiplyVector(correction * offset - offset);
                    }
                }
                // Refit so Pick traces the same surface that is rendered.
                paperAcceleration.UpdateBounds(posed);
                sheet.vertices = posed;
                sheet.RecalculateNormals();
                sheet.RecalculateBounds();
                // deformed records whether posed now differs from rest, which lets the next
                // resting frame skip work.
                deformed = moving;
            }
        }

        /// <summary>
        /// Collects every readable, opaque triangle submesh under the cube root, except the paper
        /// itself, into per-renderer BVHs in mesh-local space, tagging each triangle with its
        /// material's cull mode.
        /// </summary>
        private void CacheVisibleBlockers()
        {
            if (!cubeRoot) return;
            var filters = cubeRoot.GetComponentsInChildren<MeshFilter>(true);
            for (int f = 0; f < filters.Length; f++)
            {
                var candidateFilter = filters[f];
                if (candidateFilter == meshFilter || !candidateFilter.sharedMesh || !candidateFilter.sharedMesh.isReadable)
                    continue;
                var candidateRenderer = candidateFilter.GetComponent<MeshRenderer>();
                if (!candidateRenderer) continue;
                var mesh = candidateFilter.sharedMesh;
                var materials = candidateRenderer.sharedMaterials;
                var indices = new List<int>();
                var cullModes = new List<int>();
                for (int s = 0; s < mesh.subMeshCount; s++)
                {
                    if (mesh.GetTopology(s) != MeshTopology.Triangles || materials.Length == 0)
                        continue;
                    // Submeshes past the end of the material array use the last material.
                    var material = materials[Mathf.Min(s, materials.Length - 1)];
                    // A positive _Surface value or a Transparent RenderType tag marks the submesh
                    // as see-through, so it is not treated as a blocker.
                    if (!material || (material.HasProperty(SurfaceProperty) && material.GetFloat(SurfaceProperty) > 0f)
                        || material.GetTag(RenderTypeTag, false) == TransparentRenderType)
                        continue;
                    var subIndices = mesh.GetTriangles(s);
                    int cullMode = CullMode(material);
                    for (int i = 0; i < subIndices.Length; i++)
                    {
                        indices.Add(subIndices[i]);
                        // One cull mode is stored per triangle, added at the first index of each
                        // triple.
                        if (i % 3 == 0) cullModes.Add(cullMode);
                    }
                }
                if (indices.Count == 0) continue;
                // The vertex snapshot is taken once; unlike the paper, blocker BVHs are never
                // refit.
                var vertices = mesh.vertices;
                var indexArray = indices.ToArray();
                visibleBlockers.Add(new VisibleBlocker
                {
                    renderer = candidateRenderer,
                    vertices = vertices,
                    acceleration = TriangleBvh.Build(vertices, indexArray, cullModes.ToArray())
                });
            }
        }

        /// <summary>
        /// Returns the material's _Cull value as a UnityEngine.Rendering.CullMode number (Off 0,
        /// Front 1, Back 2).
        /// </summary>
        private static int CullMode(Material material)
        {
            // Materials without a _Cull property are treated as back-face culled.
            if (!material || !material.HasProperty(CullProperty)) return (int)UnityEngine.Rendering.CullMode.Back;
            return Mathf.RoundToInt(material.GetFloat(CullProperty));
        }

        /// <summary>
        /// Ray-triangle test in the Möller–Trumbore form. u weights b and v weights c, and the
        /// distance is in units of the direction vector's length, with cull mode and mirror winding
        /// applied.
        /// </summary>
        private static bool IntersectTriangle(Vector3 origin, Vector3 direction, Vector3 a, Vector3 b, Vector3 c, float maximumDistance, int cullMode, float winding, out float distance, out Vector2 barycentric)
        {
            distance = 0f;
            barycentric = default;
            Vector3 edgeAB = b - a, edgeAC = c - a;
            Vector3 p = Vector3.Cross(direction, edgeAC);
            // Comparing the determinant with |AB|·|p| makes the parallel-ray rejection independent
            // of triangle size.
            float determinant = Vector3.Dot(edgeAB, p), denominator = Mathf.Sqrt(edgeAB.sqrMagnitude * p.sqrMagnitude);
            if (denominator <= 0f || Mathf.Abs(determinant) <= TriangleEpsilon * denominator) return false;
            // winding is -1 under a mirroring transform, which flips which side of each triangle
            // counts as facing.
            float facing = determinant * winding;
            // Back rejects facing <= 0 and Front rejects facing >= 0; Off or -1 accepts both
            // sides.
            if (cullMode == (int)UnityEngine.Rendering.CullMode.Back && facing <= 0f || cullMode == (int)UnityEngine.Rendering.CullMode.Front && facing >= 0f) return false;
            Vector3 t = origin - a;
            float u = Vector3.Dot(t, p) / determinant;
            // The small tolerance accepts hits exactly on edges shared with neighbouring
            // triangles.
            if (u < -TriangleEpsilon || u > 1f + TriangleEpsilon) return false;
            Vector3 q = Vector3.Cross(t, edgeAB);
            float v = Vector3.Dot(direction, q) / determinant;
            if (v < -TriangleEpsilon || u + v > 1f + TriangleEpsilon) return false;
            distance = Vector3.Dot(edgeAC, q) / determinant;
            barycentric = new Vector2(u, v);
            // Rejects hits at or behind the origin and at or beyond maximumDistance; Raycast
            // passes its current nearest here, so only closer hits replace it.
            return distance > MinimumRayDistance && distance < maximumDistance;
        }

        /// <summary>
        /// Returns true if any enabled, active cube mesh has a triangle in front of the paper along
        /// the ray. A cheap world-bounds test first skips renderers whose box is entered at or
        /// beyond the paper.
        /// </summary>
        private bool HasVisibleCubeBlocker(Ray ray, float paperDistance)
        {
            foreach (var blocker in visibleBlockers)
            {
                var candidateRenderer = blocker.renderer;
                if (!candidateRenderer || !candidateRenderer.enabled || !candidateRenderer.gameObject.activeInHierarchy)
                    continue;
                if (!candidateRenderer.bounds.IntersectRay(ray, out float entry) || entry >= paperDistance)
                    continue;
                var transform = candidateRenderer.transform;
                // The ray parameter is preserved by an affine change of space, so the paper's
                // distance can be used as the limit in this mesh's local space.
                Vector3 localOrigin = transform.InverseTransformPoint(ray.origin);
                Vector3 localDirection = transform.InverseTransformVector(ray.direction);
                Matrix4x4 localToWorldMatrix = transform.localToWorldMatrix;
                float winding = Mathf.Sign(localToWorldMatrix.determinant);
                // Override -1 uses the stored per-triangle cull modes; the tolerance stops
                // surfaces at the paper's own depth from blocking it.
                bool hasHit = blocker.acceleration.Raycast(localOrigin, localDirection, blocker.vertices,
                    paperDistance - OcclusionTolerance, -1, winding, out _, out _, out _, out _, out _);
                if (hasHit) return true;
            }
            return false;
        }

        /// <summary>
        /// Traces the ray against the posed paper with the paper material's cull mode and returns
        /// the UV of the nearest hit. The hit is rejected when a cube mesh, or any collider outside
        /// the paper and cube hierarchies, is closer.
        /// </summary>
        private bool Pick(Ray ray, out Vector2 point)
        {
            point = default;
            if (!ready || !sheetRenderer.enabled || !sheetRenderer.bounds.IntersectRay(ray)) return false;
            Vector3 localOrigin = transform.InverseTransformPoint(ray.origin);
            Vector3 localDirection = transform.InverseTransformVector(ray.direction);
            float winding = Mathf.Sign(transform.localToWorldMatrix.determinant);
            if (!paperAcceleration.Raycast(localOrigin, localDirection, posed, float.PositiveInfinity, CullMode(paper), winding, out float distance,
                    out int a, out int b, out int c, out Vector2 local)) return false;

            // Barycentric interpolation: local (0.25, 0.25) gives half of uv[a] plus a quarter
            // each of uv[b] and uv[c].
            point = uv[a] * (1f - local.x - local.y) + uv[b] * local.x + uv[c] * local.y;
            if (HasVisibleCubeBlocker(ray, distance))
                return false;
            // A full buffer may mean hits were dropped, so it doubles (32, 64, 128 and so on) and
            // queries again until there is spare room.
            int hits = Physics.RaycastNonAlloc(ray, blockerHits, distance, Physics.DefaultRaycastLayers,
                QueryTriggerInteraction.Ignore);
            while (hits == blockerHits.Length)
            {
                Array.Resize(ref blockerHits, blockerHits.Length * 2);
                hits = Physics.RaycastNonAlloc(ray, blockerHits, distance, Physics.DefaultRaycastLayers,
                    QueryTriggerInteraction.Ignore);
            }
            for (int hit = 0; hit < hits; hit++)
            {
                var candidate = blockerHits[hit].transform;
                // Colliders on the paper or the cube are skipped here; cube occlusion is decided
                // by the rendered-triangle test above.
                if (candidate == transform || candidate.IsChildOf(transform)) continue;
                if (cubeRoot && (candidate == cubeRoot || candidate.IsChildOf(cubeRoot))) continue;
                // A collider counts only when it is strictly closer than the paper by more than
                // the tolerance.
                if (blockerHits[hit].distance + OcclusionTolerance >= distance) continue;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Creates the canvas on the first stroke. The source region under the mesh's UV rectangle
        /// (with material tiling) is blitted into a temporary render texture and read back. The
        /// material's scale and offset are then remapped so that rectangle spans the whole canvas.
        /// </summary>
        private bool PrepareCanvas()
        {
            if (canvas) return true;
            if (canvasFailed || textureProperty == null) return false;
            int sourceWidth = sourceTexture ? sourceTexture.width : DefaultCanvasWidth;
            int sourceHeight = sourceTexture ? sourceTexture.height : DefaultCanvasHeight;
            // Example: a 1024×1024 source gives scale min(0.5, 0.75) = 0.5, so 512×512; with no
            // texture, 768×1024 gives scale about 0.667, so 512×683.
            float scale = Mathf.Min(1f, Mathf.Min((float)MaximumCanvasWidth / sourceWidth, (float)MaximumCanvasHeight / sourceHeight));
            int width = Mathf.Max(1, Mathf.RoundToInt(sourceWidth * scale)),
                height = Mathf.Max(1, Mathf.RoundToInt(sourceHeight * scale));
            RenderTexture temporary = null, previous = RenderTexture.active;
            try
            {
                temporary = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                // The blit scale and offset pick the source texels that uv × textureScale +
                // textureOffset covers over the UV rectangle.
                Graphics.Blit(sourceTexture ? sourceTexture : Texture2D.whiteTexture, temporary,
                    Vector2.Scale(canvasUvSize, textureScale), Vector2.Scale(canvasUvMin, textureScale) + textureOffset);
                // ReadPixels reads from the active render texture; the previous one is restored in
                // finally.
                RenderTexture.active = temporary;
                canvas = new Texture2D(width, height, TextureFormat.RGBA32, false, false) { name = "PAPER session ink" };
                canvas.wrapMode = TextureWrapMode.Clamp;
                canvas.filterMode = FilterMode.Bilinear;
                canvas.ReadPixels(new Rect(0, 0, width, height), 0, 0, false);
                pixels = canvas.GetPixels32();
                pristinePixels = (Color32[])pixels.Clone();
                canvas.Apply(false, false);
                paper.SetTexture(textureProperty, canvas);
                // Example: min 0.1 and size 0.8 give scale 1.25 and offset -0.125, mapping UV 0.1
                // to 0 and 0.9 to 1.
                paper.SetTextureScale(textureProperty, new Vector2(1f / canvasUvSize.x, 1f / canvasUvSize.y));
                paper.SetTextureOffset(textureProperty, new Vector2(-canvasUvMin.x / canvasUvSize.x, -canvasUvMin.y / canvasUvSize.y));
                return true;
            }
            catch (Exception exception)
            {
                // canvasFailed stops a retry on every stroke; Update then cancels gestures, and
                // both Try methods refuse.
                if (canvas) Destroy(canvas);
                canvas = null;
                pixels = null;
                canvasFailed = true;
                Debug.LogWarning("PAPER ink texture could not be initialized: " + exception.Message, this);
                return false;
            }
            finally
            {
                RenderTexture.active = previous;
                // Release happens whether or not setup succeeded.
                if (temporary) RenderTexture.ReleaseTemporary(temporary);
            }
        }

        /// <summary>
        /// Maps a UV to a canvas pixel and inks a capsule from the previous stamp. Example: a UV
        /// range of 0..1 on a 512-wide canvas maps u = 0.5 to RoundToInt(255.5) = 256.
        /// </summary>
        private void Stroke(Vector2 sample)
        {
            if (!PrepareCanvas()) return;
            Vector2 normalized = new Vector2(
                Mathf.Clamp01((sample.x - canvasUvMin.x) / canvasUvSize.x),
                Mathf.Clamp01((sample.y - canvasUvMin.y) / canvasUvSize.y));
            Vector2Int p = new Vector2Int(Mathf.RoundToInt(normalized.x * (canvas.width - 1)), Mathf.RoundToInt(normalized.y * (canvas.height - 1)));
            // The first sample has no predecessor, so it stamps a dot; a repeat of the same pixel
            // returns before marking the texture dirty.
            if (!hasLast) last = p;
            else if (p == last) return;
            // The radius is clamped to 1..8 even if the field was set out of range from script.
            int r = Mathf.Clamp(brushRadius, 1, MaximumBrushRadius); Color32 color = ink;
            RasterizeSegment(last, p, r, color, false);
            last = p; previousUv = normalized; hasLast = textureDirty = true;
        }

        /// <summary>
        /// For each pixel in the segment's bounding box (clipped to the canvas), finds the nearest
        /// point on the segment and paints the pixel if it lies within the radius. Example: from
        /// (10,10) to (20,10) with radius 2, pixel (15,12) has d² = 4 and is painted; (22,11)
        /// clamps to (20,10), has d² = 5 and is skipped.
        /// </summary>
        private void RasterizeSegment(Vector2Int from, Vector2Int to, int radius, Color32 color, bool erasing)
        {
            int minX = Mathf.Max(0, Mathf.Min(from.x, to.x) - radius), maxX = Mathf.Min(canvas.width - 1, Mathf.Max(from.x, to.x) + radius),
                minY = Mathf.Max(0, Mathf.Min(from.y, to.y) - radius), maxY = Mathf.Min(canvas.height - 1, Mathf.Max(from.y, to.y) + radius);
            float segmentX = to.x - from.x, segmentY = to.y - from.y, lengthSquared = segmentX * segmentX + segmentY * segmentY, radiusSquared = radius * radius;
            for (int y = minY; y <= maxY; y++) for (int x = minX; x <= maxX; x++)
            {
                float px = x - from.x, py = y - from.y;
                // A zero-length segment pins t at 0, which stamps a disc around from.
                float t = lengthSquared > 0f ? Mathf.Clamp01((px * segmentX + py * segmentY) / lengthSquared) : 0f;
                float cx = from.x + segmentX * t, cy = from.y + segmentY * t, dx = x - cx, dy = y - cy;
                if (dx * dx + dy * dy > radiusSquared) continue;
                // Row-major with row 0 at the bottom, matching GetPixels32 order.
                int i = y * canvas.width + x;
                pixels[i] = erasing ? pristinePixels[i] : color;
            }
        }

        /// <summary>
        /// Only hits reported by a GraphicRaycaster count as interface; hits from other raycaster
        /// modules do not block the paper. The PointerEventData is reused until EventSystem.current
        /// changes.
        /// </summary>
        private bool PointerOverInterface(Vector2 position)
        {
            EventSystem eventSystem = EventSystem.current;
            if (eventSystem == null) return false;
            if (interfacePointer == null || interfaceEventSystem != eventSystem)
            {
                interfaceEventSystem = eventSystem;
                interfacePointer = new PointerEventData(eventSystem);
            }
            interfacePointer.Reset();
            interfacePointer.position = position;
            interfaceHits.Clear();
            eventSystem.RaycastAll(interfacePointer, interfaceHits);
            for (int i = 0; i < interfaceHits.Count; i++)
            {
                if (interfaceHits[i].module is GraphicRaycaster)
                    return true;
            }
            return false;
        }

        /// <summary>Tests whether a screen request belongs to the paper without
        /// claiming the mouse. Callers use this to order their shared-resource
        /// ownership without having the physical model introspect readout state.</summary>
        public bool IsPointerOverPaper(Vector2 screenPosition)
        {
            if (!ready || !isActiveAndEnabled || sheetRenderer == null || !sheetRenderer.enabled)
                return false;
            // inputCamera falls back to Camera.main, the same rule Update and both Try methods
            // use.
            Camera camera = inputCamera ? inputCamera : Camera.main;
            return camera != null && camera.isActiveAndEnabled
                && camera.pixelRect.Contains(screenPosition)
                && !PointerOverInterface(screenPosition)
                && Pick(camera.ScreenPointToRay(screenPosition), out _);
        }

        /// <summary>
        /// Needs no IsWriting check: capturedCamera is non-null only between a successful Try call
        /// and the next cancel.
        /// </summary>
        public void ContinueWriting(Vector2 cursor)
        {
            ContinueCapturedStroke(cursor, false);
        }

        private void ContinueCapturedStroke(Vector2 cursor, bool erasing)
        {
            // Subdivide the pointer path so fast motion still leaves a continuous
            // line; samples outside the camera or over the interface break it.
            if (capturedCamera == null || (hasCursor && cursor == previousCursor)) return;
            // With no previous cursor, the move starts at the cursor itself and stamps a single
            // point.
            Vector2 from = hasCursor ? previousCursor : cursor;
            // Example: a 100-pixel move gives ceil(100 / 12) = 9 samples about 11 pixels apart;
            // the cap of 256 widens the spacing on very long jumps.
            int segments = Mathf.Min(MaximumPointerSamples, Mathf.Max(1, Mathf.CeilToInt(Vector2.Distance(from, cursor) / PointerSampleSpacing)));
            // continuousFrom is the last screen position checked. The inner loop re-samples from
            // there, so every stretch between pick attempts is checked against the camera rect and
            // the UI.
            Vector2 continuousFrom = from;
            for (int i = 1; i <= segments; i++)
            {
                Vector2 screenTo = Vector2.Lerp(from, cursor, (float)i / segments);
                int continuousSegments = Mathf.Max(1, Mathf.CeilToInt(Vector2.Distance(
                    continuousFrom, screenTo) / PointerSampleSpacing));
                bool droppedPreviousSegment = false;
                bool droppedTargetPosition = false;
                for (int sub = 1; sub <= continuousSegments; sub++)
                {
                    Vector2 sample = Vector2.Lerp(
                        continuousFrom, screenTo, (float)sub / continuousSegments);
                    bool droppedSample = !capturedCamera.pixelRect.Contains(sample)
                        || PointerOverInterface(sample);
                    droppedPreviousSegment |= droppedSample;
                    if (sub == continuousSegments) droppedTargetPosition = droppedSample;
                }
                // Any dropped sample in the stretch breaks the line, so the next stamp starts a
                // new dot instead of bridging the UI or the screen edge.
                if (droppedPreviousSegment) hasLast = false;
                // If the endpoint is dropped or misses the paper, the line breaks and checking
                // resumes from this point.
                if (droppedTargetPosition || !Pick(capturedCamera.ScreenPointToRay(
                    screenTo), out Vector2 point)) { hasLast = false; continuousFrom = screenTo; continue; }
                if (erasing) Erase(point); else Stroke(point);
                continuousFrom = screenTo;
            }
            previousCursor = cursor;
            hasCursor = true;
        }

        /// <summary>
        /// Works like Stroke but with the fixed eraser radius, restoring pristine pixels instead of
        /// painting ink.
        /// </summary>
        private void Erase(Vector2 sample)
        {
            // The pristine snapshot must exist, since erasing copies from it.
            if (!PrepareCanvas() || pristinePixels == null) return;
            Vector2 normalized = new Vector2(
                Mathf.Clamp01((sample.x - canvasUvMin.x) / canvasUvSize.x),
                Mathf.Clamp01((sample.y - canvasUvMin.y) / canvasUvSize.y));
            Vector2Int p = new Vector2Int(Mathf.RoundToInt(normalized.x * (canvas.width - 1)), Mathf.RoundToInt(normalized.y * (canvas.height - 1)));
            if (!hasLast) last = p;
            else if (p == last) return;
            RasterizeSegment(last, p, EraserRadius, default, true);
            last = p; previousUv = normalized; hasLast = true; textureDirty = true;
        }

        /// <summary>
        /// Drives writing from the left mouse button. Erasing is left entirely to external callers,
        /// and losing focus, pausing time or a failed canvas cancels both gestures.
        /// </summary>
        private void Update()
        {
            if (!ready) return;
            if (!readMouse || !Application.isFocused || Time.timeScale <= 0f || canvasFailed)
            {
                if (IsWriting) CancelWriting();
                if (IsErasing) CancelErasing();
                return;
            }
            // While erasing, the mouse is left alone so left-button writing can't start over an
            // erase.
            if (IsErasing) return;
            var mouse = Mouse.current;
            if (mouse == null) { CancelWriting(); return; }
            bool leftPressed = mouse.leftButton.wasPressedThisFrame;
            bool leftDown = mouse.leftButton.isPressed;
            bool leftReleased = mouse.leftButton.wasReleasedThisFrame;
            bool rightDown = mouse.rightButton.isPressed;
            Vector2 cursor = mouse.position.ReadValue();
            Camera camera = inputCamera ? inputCamera : Camera.main;
            if (!camera || !camera.isActiveAndEnabled) { CancelWriting(); return; }
            // Switching cameras mid-gesture cancels, because later screen positions would refer to
            // a different view.
            if (IsWriting && capturedCamera != camera) { CancelWriting(); return; }
            // Writing starts only on the press frame, and never while the right button is held.
            if (!IsWriting) { if (!leftPressed || rightDown) return; TryBeginWriting(cursor); }
            else if (leftDown || leftReleased) ContinueWriting(cursor);
            // A press and release within one frame stamps one dot and ends the gesture at once.
            if (!leftDown) CancelWriting();
        }

        /// <summary>
        /// Returns the rest bounds grown by the largest tip travel the flex limit allows. A point
        /// at distance r from the anchor that turns by θ moves 2r·sin(θ/2); for example r = 0.2 and
        /// θ = 1.8° give about 0.0063.
        /// </summary>
        public Bounds GetFramingLocalBounds()
        {
            // Before setup, or after failed setup, the renderer's own local bounds are used.
            if (!ready) return GetComponent<MeshRenderer>().localBounds;
            float swing = 0f;
            for (int i = 0; i < rest.Length; i++)
                swing = Mathf.Max(swing, weights[i] * transform.TransformVector(rest[i] - anchor).magnitude);
            float tipDisplacement = 2f * swing * Mathf.Sin(Mathf.Clamp(maximumFlexDegrees, 0f, MaximumFlexLimit) * Mathf.Deg2Rad * 0.5f);
            // Framing bounds must stay in the owner's local cage space—including
            // any inherited scale—so the outward margin has the same meaning as
            // the axis-aligned source bounds.
            var world = transform.worldToLocalMatrix;
            // Each row length of worldToLocal turns a world distance into local units along that
            // axis; for example an inherited uniform scale of 0.5 gives rows of length 2 and
            // doubles the margin.
            Vector3 deformationMargin = new Vector3(new Vector3(world.m00, world.m01, world.m02).magnitude,
                new Vector3(world.m10, world.m11, world.m12).magnitude,
                new Vector3(world.m20, world.m21, world.m22).magnitude) * tipDisplacement;
            Bounds bounds = new Bounds(restCenter, restSize);
            // Expand grows the total size, so each face moves out by half of the amount; doubling
            // makes each face move by the full margin.
            bounds.Expand(deformationMargin * 2f);
            return bounds;
        }

        /// <summary>
        /// Starts a writing gesture if every gate passes and the point hits visible paper. It
        /// captures the camera, stamps the first point and starts a looping sound keyed to this
        /// instance.
        /// </summary>
        public bool TryBeginWriting(Vector2 screenPosition)
        {
            if (!ready || !isActiveAndEnabled || !readMouse || IsWriting || IsErasing || canvasFailed
                || !Application.isFocused || Time.timeScale <= 0f || Time.frameCount <= cancelledFrame)
            { return false; }
            Camera camera = inputCamera ? inputCamera : Camera.main;
            if (!camera || !camera.isActiveAndEnabled || !camera.pixelRect.Contains(screenPosition)
                || PointerOverInterface(screenPosition)
                || !Pick(camera.ScreenPointToRay(screenPosition), out Vector2 point) || !PrepareCanvas())
            { return false; }
            capturedCamera = camera;
            // Zeroing the spring velocity together with Flex's writing branch freezes the current
            // bend for the whole stroke.
            IsWriting = true; springVelocity = Vector3.zero;
            previousCursor = screenPosition; hasCursor = true;
            Stroke(point);
            WorkshopAudioManager audio = WorkshopAudioManager.Instance;
            if (audio != null) audio.StartLoop(PencilWriteLoopKey, WorkshopAudioCue.PencilWriteLoop, 0.25f);
            return true;
        }

        /// <summary>
        /// Same gates as TryBeginWriting, but erases at the first point and plays a one-shot sound
        /// instead of a loop.
        /// </summary>
        public bool TryBeginErasing(Vector2 screenPosition)
        {
            if (!ready || !isActiveAndEnabled || !readMouse || IsWriting || IsErasing || canvasFailed
                || !Application.isFocused || Time.timeScale <= 0f || Time.frameCount <= cancelledFrame)
            { return false; }
            Camera camera = inputCamera ? inputCamera : Camera.main;
            if (!camera || !camera.isActiveAndEnabled || !camera.pixelRect.Contains(screenPosition)
                || PointerOverInterface(screenPosition)
                || !Pick(camera.ScreenPointToRay(screenPosition), out Vector2 point) || !PrepareCanvas())
            { return false; }
            capturedCamera = camera;
            IsErasing = true; springVelocity = Vector3.zero;
            previousCursor = screenPosition; hasCursor = true;
            Erase(point);
            PlayAudio(WorkshopAudioCue.PencilErase);
            return true;
        }

        public void ContinueErasing(Vector2 screenPosition)
        {
            // Also bails out if the captured camera was disabled after the gesture began.
            if (!IsErasing || !ready || !readMouse || capturedCamera == null || !capturedCamera.isActiveAndEnabled) return;
            ContinueCapturedStroke(screenPosition, true);
        }

        /// <summary>
        /// Runs Flex before the upload each frame; the execution order of 100 places these
        /// callbacks after default-order scripts.
        /// </summary>
        private void LateUpdate()
        {
            Flex(Time.deltaTime);
            UploadInk();
        }

        /// <summary>
        /// force is used by cancels and OnDisable so the final marks reach the GPU even
        /// mid-interval.
        /// </summary>
        private void UploadInk(bool force = false)
        {
            if (!textureDirty || !canvas) return;
            if (!force && (IsWriting || IsErasing)
                && Time.unscaledTime - lastInkUploadTime < InkUploadInterval)
            {
                return;
            }

            // The whole pixel array is uploaded each time, not just the changed region.
            canvas.SetPixels32(pixels); canvas.Apply(false, false); textureDirty = false;
            lastInkUploadTime = Time.unscaledTime;
        }

        /// <summary>
        /// Can be called while idle: it still clears the stroke state, stamps cancelledFrame and
        /// forces an upload, and stops the sound only if a stroke was active.
        /// </summary>
        public void CancelWriting()
        {
            bool wasWriting = IsWriting;
            IsWriting = hasLast = hasCursor = false; capturedCamera = null; cancelledFrame = Time.frameCount;
            UploadInk(true);
            if (!wasWriting) return;
            WorkshopAudioManager audio = WorkshopAudioManager.Instance;
            if (audio != null) audio.StopLoop(PencilWriteLoopKey, 0.25f);
        }

        public void CancelErasing()
        {
            // Returns early when idle, so unlike CancelWriting it does not stamp cancelledFrame.
            if (!IsErasing) return;
            IsErasing = hasLast = hasCursor = false; capturedCamera = null; cancelledFrame = Time.frameCount;
            UploadInk(true);
        }

        private string PencilWriteLoopKey
        {
            // The instance ID keeps loops from several paper instances from sharing a key.
            get { return "vesper-pencil-write-" + GetInstanceID(); }
        }

        private void PlayAudio(WorkshopAudioCue cue)
        {
            WorkshopAudioManager audio = WorkshopAudioManager.Instance;
            if (audio != null) audio.PlayOneShotAtPosition(cue, transform.position);
        }

        /// <summary>
        /// On re-enable the baseline is reset so movement that happened while disabled doesn't
        /// register as acceleration; on the first enable Awake has already done this.
        /// </summary>
        private void OnEnable()
        {
            if (ready) ResetMotionSample();
        }

        private void OnDisable()
        {
            CancelWriting();
            CancelErasing();
            UploadInk(true);
            // Clearing hasMotionSample makes the next Flex reset rather than differentiate across
            // the gap.
            hasMotionSample = false;
        }

        private void OnApplicationFocus(bool hasFocus)
        {
            if (hasFocus) return;
            CancelWriting();
            CancelErasing();
            // The baseline is reset so the frame after focus returns doesn't read the gap as
            // motion.
            ResetMotionSample();
        }

        private void OnApplicationPause(bool paused)
        {
            if (!paused) return;
            CancelWriting();
            CancelErasing();
            ResetMotionSample();
        }

        /// <summary>
        /// Restores the shared mesh and material only if they are still this instance's copies,
        /// then destroys the copies and the canvas.
        /// </summary>
        private void OnDestroy()
        {
            CancelWriting();
            CancelErasing();
            if (meshFilter && meshFilter.sharedMesh == sheet) meshFilter.sharedMesh = originalMesh;
            if (sheetRenderer && sheetRenderer.sharedMaterial == paper) sheetRenderer.sharedMaterial = originalMaterial;
            if (sheet) Destroy(sheet);
            if (paper) Destroy(paper);
            if (canvas) Destroy(canvas);
            pixels = pristinePixels = null;
        }

        /// <summary>
        /// A leaf has count &gt; 0 and covers triangles[start..start+count); an interior node has
        /// count 0 and uses left and right.
        /// </summary>
        private struct BvhNode
        {
            public Vector3 minimum, maximum;
            public int left, right, start, count;
        }

        private struct BvhTriangle
        {
            /// <summary>
            /// cullMode is -1 when no per-triangle modes were supplied, which happens for the
            /// paper; Raycast then relies on its override.
            /// </summary>
            public int a, b, c, cullMode;
            public Vector3 minimum, maximum, center;
        }

        private sealed class VisibleBlocker
        {
            public MeshRenderer renderer;
            public Vector3[] vertices;
            public TriangleBvh acceleration;
        }

        /// <summary>Median-split bounding volume hierarchy over a triangle mesh;
        /// raycasts reuse a preallocated traversal stack.</summary>
        private sealed class TriangleBvh
        {
            /// <summary>
            /// Triangles are reordered in place during the build so each leaf covers a contiguous
            /// range.
            /// </summary>
            private readonly BvhTriangle[] triangles;
            private readonly BvhNode[] nodes;
            private readonly int[] traversalStack;
            private int nodeCount;

            private TriangleBvh(BvhTriangle[] triangles)
            {
                this.triangles = triangles;
                // A binary tree over n triangles has fewer than 2n nodes, and the traversal stack
                // can never hold more entries than there are nodes.
                nodes = new BvhNode[Mathf.Max(1, triangles.Length * 2)];
                traversalStack = new int[nodes.Length];
                BuildNode(0, triangles.Length);
            }

            /// <summary>
            /// Returns null when there are no whole triangles. Each stored triangle keeps its
            /// vertex indices, so the same BVH can be traced against rest or posed positions.
            /// </summary>
            public static TriangleBvh Build(Vector3[] vertices, int[] indices, int[] triangleCullModes = null)
            {
                int triangleCount = indices.Length / 3;
                if (triangleCount == 0) return null;
                var stored = new BvhTriangle[triangleCount];
                for (int t = 0; t < triangleCount; t++)
                {
                    int i = t * 3, a = indices[i], b = indices[i + 1], c = indices[i + 2];
                    Vector3 min = Vector3.Min(vertices[a], Vector3.Min(vertices[b], vertices[c]));
                    Vector3 max = Vector3.Max(vertices[a], Vector3.Max(vertices[b], vertices[c]));
                    stored[t] = new BvhTriangle
                    {
                        a = a, b = b, c = c,
                        cullMode = triangleCullModes == null ? -1 : triangleCullModes[t],
                        minimum = min, maximum = max, center = (min + max) * 0.5f
                    };
                }
                return new TriangleBvh(stored);
            }

            /// <summary>
            /// Recursively builds nodes over a triangle range. The parent's index is taken before
            /// its children are built, so every child index is larger than its parent's, which
            /// UpdateBounds relies on.
            /// </summary>
            private int BuildNode(int start, int count)
            {
                int index = nodeCount++;
                BvhNode node = new BvhNode { start = start, count = count, minimum = triangles[start].minimum, maximum = triangles[start].maximum };
                for (int i = start + 1; i < start + count; i++)
                {
                    node.minimum = Vector3.Min(node.minimum, triangles[i].minimum);
                    node.maximum = Vector3.Max(node.maximum, triangles[i].maximum);
                }
                if (count > BvhLeafTriangleCount)
                {
                    Vector3 size = node.maximum - node.minimum;
                    // Splits along the longest axis of the node's bounds, with ties going to x and
                    // then y.
                    int axis = size.x >= size.y && size.x >= size.z ? 0 : size.y >= size.z ? 1 : 2;
                    // Example: 20 triangles from start 0 split at middle 10 into 10 and 10; each
                    // half exceeds 8 and splits again into leaves of 5.
                    int middle = start + count / 2;
                    PartitionByCenter(start, start + count - 1, middle, axis);
                    int left = BuildNode(start, middle - start), right = BuildNode(middle, start + count - middle);
                    node.left = left; node.right = right; node.start = 0; node.count = 0;
                    node.minimum = Vector3.Min(nodes[left].minimum, nodes[right].minimum);
                    node.maximum = Vector3.Max(nodes[left].maximum, nodes[right].maximum);
                }
                nodes[index] = node;
                return index;
            }

            /// <summary>
            /// Partial Hoare quickselect: afterwards the triangle at middle is in sorted position
            /// by centre on the axis, with none greater before it and none smaller after it,
            /// without fully sorting the range.
            /// </summary>
            private void PartitionByCenter(int low, int high, int middle, int axis)
            {
                while (low < high)
                {
                    float pivot = Axis(triangles[(low + high) >> 1].center, axis);
                    int left = low, right = high;
                    while (true)
                    {
                        while (left <= high && Axis(triangles[left].center, axis) < pivot) left++;
                        while (right >= low && Axis(triangles[right].center, axis) > pivot) right--;
                        if (left > right) break;
                        BvhTriangle swap = triangles[left]; triangles[left] = triangles[right]; triangles[right] = swap;
                        left++; right--;
                    }
                    // Continues only in the side that contains middle; if middle lies between
                    // right and left, those elements equal the pivot and the partition is done.
                    if (middle <= right) high = right;
                    else if (middle >= left) low = left;
                    else return;
                }
            }

            private static float Axis(Vector3 value, int axis)
            {
                return axis == 0 ? value.x : axis == 1 ? value.y : value.z;
            }

            /// <summary>
            /// Refits the bounds to new vertex positions without changing the tree. Walking nodes
            /// in reverse visits children before parents because children always have larger
            /// indices.
            /// </summary>
            public void UpdateBounds(Vector3[] vertices)
            {
                for (int t = 0; t < triangles.Length; t++)
                {
                    var triangle = triangles[t];
                    var a = vertices[triangle.a];
                    var b = vertices[triangle.b];
                    var c = vertices[triangle.c];
                    triangle.minimum = Vector3.Min(a, Vector3.Min(b, c));
                    triangle.maximum = Vector3.Max(a, Vector3.Max(b, c));
                    triangle.center = (triangle.minimum + triangle.maximum) * 0.5f;
                    triangles[t] = triangle;
                }
                for (int n = nodeCount - 1; n >= 0; n--)
                {
                    var node = nodes[n];
                    if (node.count > 0)
                    {
                        var first = triangles[node.start];
                        node.minimum = first.minimum;
                        node.maximum = first.maximum;
                        for (int t = node.start + 1; t < node.start + node.count; t++)
                        {
                            node.minimum = Vector3.Min(node.minimum, triangles[t].minimum);
                            node.maximum = Vector3.Max(node.maximum, triangles[t].maximum);
                        }
                    }
                    else
                    {
                        node.minimum = Vector3.Min(nodes[node.left].minimum, nodes[node.right].minimum);
                        node.maximum = Vector3.Max(nodes[node.left].maximum, nodes[node.right].maximum);
                    }
                    nodes[n] = node;
                }
            }

            /// <summary>
            /// Finds the nearest hit closer than maximumDistance, traversing front to back. The
            /// nearer child is pushed last so it is popped first, and nearest shrinks as hits are
            /// found, pruning boxes beyond it.
            /// </summary>
            public bool Raycast(Vector3 origin, Vector3 direction, Vector3[] vertices, float maximumDistance, int overrideCullMode, float winding, out float nearest, out int hitA, out int hitB, out int hitC, out Vector2 hitBarycentric)
            {
                nearest = maximumDistance; hitA = hitB = hitC = -1; hitBarycentric = default;
                if (nodes.Length == 0 || maximumDistance <= MinimumRayDistance || !RayIntersectsBounds(origin, direction, nodes[0].minimum, nodes[0].maximum, maximumDistance, out _)) return false;
                int stackCount = 0; traversalStack[stackCount++] = 0;
                while (stackCount > 0)
                {
                    int index = traversalStack[--stackCount]; var node = nodes[index];
                    // Boxes are re-tested when popped, because nearest may have shrunk since they
                    // were pushed.
                    if (!RayIntersectsBounds(origin, direction, node.minimum, node.maximum, nearest, out _)) continue;
                    if (node.count > 0)
                    {
                        for (int t = node.start; t < node.start + node.count; t++)
                        {
                            var tri = triangles[t];
                            // An override of 0 or more replaces the stored per-triangle mode; -1
                            // uses the stored one.
                            int cullMode = overrideCullMode >= 0 ? overrideCullMode : tri.cullMode;
                            if (VesperWritingPaper.IntersectTriangle(origin, direction, vertices[tri.a], vertices[tri.b], vertices[tri.c], nearest, cullMode, winding, out float d, out Vector2 b)) { nearest = d; hitA = tri.a; hitB = tri.b; hitC = tri.c; hitBarycentric = b; }
                        }
                        continue;
                    }
                    bool leftHit = RayIntersectsBounds(origin, direction, nodes[node.left].minimum, nodes[node.left].maximum, nearest, out float leftDistance);
                    bool rightHit = RayIntersectsBounds(origin, direction, nodes[node.right].minimum, nodes[node.right].maximum, nearest, out float rightDistance);
                    if (leftHit && rightHit)
                    {
                        if (leftDistance <= rightDistance) { traversalStack[stackCount++] = node.right; traversalStack[stackCount++] = node.left; }
                        else { traversalStack[stackCount++] = node.left; traversalStack[stackCount++] = node.right; }
                    }
                    else if (leftHit) traversalStack[stackCount++] = node.left;
                    else if (rightHit) traversalStack[stackCount++] = node.right;
                }
                // hitA stays -1 unless some triangle was accepted.
                return hitA >= 0;
            }

            /// <summary>
            /// Slab test limited to the interval [0, maximumDistance]; the entry distance is 0 when
            /// the origin starts inside the box.
            /// </summary>
            private static bool RayIntersectsBounds(Vector3 origin, Vector3 direction, Vector3 minimum, Vector3 maximum, float maximumDistance, out float entryDistance)
            {
                float near = 0f, far = maximumDistance;
                if (!IntersectBoundsAxis(origin.x, direction.x, minimum.x, maximum.x, ref near, ref far) ||
                    !IntersectBoundsAxis(origin.y, direction.y, minimum.y, maximum.y, ref near, ref far) ||
                    !IntersectBoundsAxis(origin.z, direction.z, minimum.z, maximum.z, ref near, ref far) ||
                    far <= MinimumRayDistance)
                {
                    entryDistance = 0f;
                    return false;
                }
                entryDistance = near;
                return near < maximumDistance;
            }

            private static bool IntersectBoundsAxis(float origin, float direction, float minimum, float maximum, ref float near, ref float far)
            {
                // A ray parallel to this axis hits only if its origin lies inside the slab.
                if (Mathf.Abs(direction) <= 1e-12f)
                    return origin >= minimum && origin <= maximum;
                float inverseDirection = 1f / direction;
                float first = (minimum - origin) * inverseDirection, second = (maximum - origin) * inverseDirection;
                if (first > second) { float swap = first; first = second; second = swap; }
                near = Mathf.Max(near, first);
                far = Mathf.Min(far, second);
                return near <= far;
            }
        }
    }
}
