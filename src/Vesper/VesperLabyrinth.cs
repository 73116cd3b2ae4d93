using System.Collections.Generic;
using CysaVik;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;

namespace Vesper
{
    /// <summary>
    /// Gravity maze on the "MazeAssembly" face. Under that face it needs D_Release (the release
    /// button), D_Ball (the marble), D_Floor and D_Glass (the floor and the glass cover; the
    /// floor-to-glass direction is the face normal), D_Exit (the goal), D_RegisterHinge (the
    /// panel that opens once the maze is solved) and any number of walls named D_Wall… . The
    /// extents of the walls, exit, floor and glass come from their BoxCollider, or else their
    /// mesh bounds; the marble's radius from its SphereCollider, or else its renderer bounds.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class VesperLabyrinth : MonoBehaviour
    {
        public Camera inputCamera;
        public bool readMouse = true;
        public UnityEvent onReleased = new UnityEvent();
        public UnityEvent onSolved = new UnityEvent();

        private const float PointerDeadzonePixels = 6.0f;
        /// <summary>A solid ball rolling without slipping accelerates at 5/7 of the slope's pull.</summary>
        private const float RollingFactor = 5.0f / 7.0f;
        private const float RollingResistance = 0.035f, LinearDamping = 0.35f, Restitution = 0.3f;
        private const float MaximumFrameTime = 0.05f, MinimumSubstepTime = 1.0f / 240.0f;
        private const float MaximumStepRadii = 0.4f;
        private const int MaximumSubsteps = 32;
        /// <summary>Speeds in world units per second.</summary>
        private const float WallImpactSpeed = 0.08f, FullImpactSpeed = 0.6f;
        private const float RollingStartSpeed = 0.02f, RollingStopSpeed = 0.01f;
        private const string RollingLoopKeyPrefix = "vesper-maze-ball-roll-";
        private const float RollingLoopFadeDuration = 0.2f;
        private const float HatchOpenDuration = 0.72f;
        private const float HatchOpenAngle = 106.0f;

        private readonly PointerRaycastBuffer pointerRaycastBuffer = new PointerRaycastBuffer();
        private readonly List<Bounds> walls = new List<Bounds>();
        private Transform maze, ball, release, hinge;
        private Collider releaseHit;
        /// <summary>
        /// The maze frame: u and v are the face's local axes spanning the floor, w the local axis
        /// along the floor-to-glass direction and side its sign. Frame coordinates are (u, v,
        /// height above the floor side).
        /// </summary>
        private Vector3 u, v, w;
        private float side;
        private Bounds floor, exit;
        private float radius, lowest, highest, worldPerLocal, hatchOpenElapsed;
        private Vector3 hingeAxis;
        private Quaternion hingeRest;
        private Vector3 position, velocity;
        private bool contact, held, dragged, rollingAudioActive;
        private Vector2 start;

        public bool IsReleased { get; private set; }
        public bool IsSolved { get; private set; }
        public bool IsRunning => IsReleased && !IsSolved;
        public bool IsSimulationPaused { get; private set; }

        private string RollingLoopKey => RollingLoopKeyPrefix + GetInstanceID();

        private void Awake()
        {
            foreach (var t in GetComponentsInChildren<Transform>(true))
                if (t.name == "MazeAssembly") { maze = t; break; }
            // If two parts share a name, the last one visited wins the entry. Walls are gathered
            // separately, so several may share a name.
            var named = new Dictionary<string, Transform>();
            var wallParts = new List<Transform>();
            if (maze != null)
                foreach (var t in maze.GetComponentsInChildren<Transform>(true))
                {
                    named[t.name] = t;
                    if (t.name.StartsWith("D_Wall", System.StringComparison.Ordinal)) wallParts.Add(t);
                }
            if (maze == null || !named.TryGetValue("D_Ball", out ball) || !named.TryGetValue("D_Release", out release)
                || !named.TryGetValue("D_RegisterHinge", out hinge) || !named.ContainsKey("D_Floor") || !named.ContainsKey("D_Glass") || !named.ContainsKey("D_Exit"))
            {
                Debug.LogError("Place VesperLabyrinth on the cube containing the MazeAssembly with its D_ parts.", this);
                enabled = false;
                return;
            }

            // The face-local axis closest to the floor-to-glass direction is the normal; the other
            // two span the floor. Coincident markers fall back to the face's forward.
            var thickness = maze.InverseTransformPoint(named["D_Glass"].position) - maze.InverseTransformPoint(named["D_Floor"].position);
            var normalAxis = Mathf.Abs(thickness.x) > Mathf.Abs(thickness.y) && Mathf.Abs(thickness.x) > Mathf.Abs(thickness.z) ? 0
                : Mathf.Abs(thickness.y) > Mathf.Abs(thickness.z) ? 1 : 2;
            u = Axis(normalAxis + 1); v = Axis(normalAxis + 2); w = Axis(normalAxis);
            side = Vector3.Dot(thickness, w) < 0.0f ? -1.0f : 1.0f;
            worldPerLocal = maze.TransformVector(u).magnitude;
            // The hatch hinges about the axis perpendicular to both the face normal and the
            // hinge-to-floor direction, expressed in the hinge parent's space, so it opens outward.
            var normal = maze.TransformDirection(w * side).normalized;
            var hingeToFloor = Vector3.ProjectOnPlane(named["D_Floor"].position - hinge.position, normal).normalized;
            hingeAxis = hinge.parent.InverseTransformDirection(Vector3.Cross(hingeToFloor, normal)).normalized;
            hingeRest = hinge.localRotation;

            var sphere = ball.GetComponent<SphereCollider>();
            var ballRenderer = ball.GetComponent<Renderer>();
            var scale = ball.lossyScale;
            var worldRadius = sphere != null ? sphere.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z)))
                : ballRenderer != null ? Mathf.Max(ballRenderer.bounds.extents.x, Mathf.Max(ballRenderer.bounds.extents.y, ballRenderer.bounds.extents.z))
                : 0.5f * Mathf.Abs(scale.x);
            radius = worldRadius / worldPerLocal;
            // The marble is moved here, not by the physics engine.
            var body = ball.GetComponent<Rigidbody>();
            if (body != null) { body.isKinematic = true; body.useGravity = false; }

            floor = FrameBounds(named["D_Floor"]);
            var glass = FrameBounds(named["D_Glass"]);
            exit = FrameBounds(named["D_Exit"]);
            foreach (var part in wallParts) walls.Add(FrameBounds(part));
            // The marble's centre stays one radius above the floor's top and below the glass's
            // underside; a gap thinner than the marble pins it halfway.
            lowest = floor.max.z + radius;
            highest = glass.min.z - radius;
            if (lowest > highest) lowest = highest = 0.5f * (lowest + highest);
            position = Frame(ball.position);

            releaseHit = release.GetComponent<Collider>();
            // A release button without a collider gets a box matching its mesh bounds so pointer
            // raycasts can find it.
            var filter = release.GetComponent<MeshFilter>();
            if (releaseHit == null && filter != null && filter.sharedMesh != null)
            {
                var box = release.gameObject.AddComponent<BoxCollider>();
                box.center = filter.sharedMesh.bounds.center;
                box.size = filter.sharedMesh.bounds.size;
                releaseHit = box;
            }
        }

        private static Vector3 Axis(int index)
        {
            index %= 3;
            return index == 0 ? Vector3.right : index == 1 ? Vector3.up : Vector3.forward;
        }

        private Vector3 ToFrame(Vector3 local) => new Vector3(Vector3.Dot(local, u), Vector3.Dot(local, v), side * Vector3.Dot(local, w));
        private Vector3 FromFrame(Vector3 frame) => u * frame.x + v * frame.y + w * (side * frame.z);
        private Vector3 Frame(Vector3 world) => ToFrame(maze.InverseTransformPoint(world));

        /// <summary>
        /// The part's box (BoxCollider, else mesh bounds, else its pivot) in frame coordinates,
        /// enclosing all eight corners so a rotated part gets a conservative box.
        /// </summary>
        private Bounds FrameBounds(Transform part)
        {
            var center = Vector3.zero;
            var size = Vector3.zero;
            var box = part.GetComponent<BoxCollider>();
            var filter = part.GetComponent<MeshFilter>();
            if (box != null) { center = box.center; size = box.size; }
            else if (filter != null && filter.sharedMesh != null) { center = filter.sharedMesh.bounds.center; size = filter.sharedMesh.bounds.size; }
            var result = new Bounds(Frame(part.TransformPoint(center)), Vector3.zero);
            for (var i = 0; i < 8; i++)
            {
                var corner = Vector3.Scale(size * 0.5f, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                result.Encapsulate(Frame(part.TransformPoint(center + corner)));
            }
            return result;
        }

        private void Update()
        {
            ReadPointer();
            var impact = 0.0f;
            if (IsRunning && !IsSimulationPaused) impact = Simulate(Mathf.Min(Time.deltaTime, MaximumFrameTime));
            if (impact >= WallImpactSpeed) PlayAudio(WorkshopAudioCue.MazeBallWallImpact, ball.position, Mathf.Clamp01(impact / FullImpactSpeed));
            UpdateRollingAudio();
            if (IsSolved) AnimateHatch(Time.deltaTime);
        }

        private void AnimateHatch(float deltaTime)
        {
            hatchOpenElapsed = Mathf.Min(HatchOpenDuration, hatchOpenElapsed + deltaTime);
            var angle = HatchOpenAngle * Mathf.SmoothStep(0.0f, 1.0f, hatchOpenElapsed / HatchOpenDuration);
            hinge.localRotation = Quaternion.AngleAxis(angle, hingeAxis) * hingeRest;
        }

        /// <summary>Advances the marble and returns the hardest wall impact speed of the frame.</summary>
        private float Simulate(float deltaTime)
        {
            if (deltaTime <= 0.0f) return 0.0f;
            var gravity = ToFrame(maze.InverseTransformVector(Physics.gravity));
            var slope = new Vector3(gravity.x, gravity.y, 0.0f) * RollingFactor;
            var planar = new Vector3(velocity.x, velocity.y, 0.0f).magnitude;
            // Each substep moves the marble less than 0.4 radii so it cannot pass through a wall.
            var reach = planar * deltaTime + slope.magnitude * deltaTime * deltaTime;
            var steps = Mathf.Clamp(Mathf.Max(Mathf.CeilToInt(reach / (radius * MaximumStepRadii)),
                Mathf.CeilToInt(deltaTime / MinimumSubstepTime)), 1, MaximumSubsteps);
            var dt = deltaTime / steps;
            var impact = 0.0f;
            var reached = false;
            for (var step = 0; step < steps && !reached; step++)
            {
                velocity += slope * dt;
                velocity.z += gravity.z * dt;
                position += velocity * dt;
                // Between floor and glass: the side gravity presses the marble against carries
                // its weight and so its rolling friction.
                var pressure = 0.0f;
                if (position.z <= lowest) { position.z = lowest; velocity.z = Mathf.Max(0.0f, velocity.z); pressure = Mathf.Max(0.0f, -gravity.z); }
                if (position.z >= highest) { position.z = highest; velocity.z = Mathf.Min(0.0f, velocity.z); pressure = Mathf.Max(pressure, gravity.z); }
                contact = pressure > 0.0f;
                var rolling = new Vector3(velocity.x, velocity.y, 0.0f);
                var speed = rolling.magnitude;
                var slowdown = (RollingResistance * pressure + LinearDamping * speed) * dt;
                rolling = speed <= slowdown ? Vector3.zero : rolling * (1.0f - slowdown / speed);
                velocity = new Vector3(rolling.x, rolling.y, velocity.z);
                for (var i = 0; i < walls.Count; i++) impact = Mathf.Max(impact, CollideWall(walls[i]));
                impact = Mathf.Max(impact, ContainOnFloor());
                reached = position.x >= exit.min.x && position.x <= exit.max.x && position.y >= exit.min.y && position.y <= exit.max.y;
            }
            ball.position = maze.TransformPoint(FromFrame(position));
            if (reached) Solve();
            return impact * worldPerLocal;
        }

        private float CollideWall(Bounds wall)
        {
            var closest = new Vector3(Mathf.Clamp(position.x, wall.min.x, wall.max.x), Mathf.Clamp(position.y, wall.min.y, wall.max.y), position.z);
            var offset = position - closest;
            var distance = offset.magnitude;
            if (distance >= radius) return 0.0f;
            if (distance > 1e-6f * radius)
            {
                var outward = offset / distance;
                position = closest + outward * radius;
                return Bounce(outward);
            }
            // The centre is inside the box, so it leaves by the side of least penetration.
            var left = position.x - wall.min.x;
            var right = wall.max.x - position.x;
            var down = position.y - wall.min.y;
            var up = wall.max.y - position.y;
            var least = Mathf.Min(Mathf.Min(left, right), Mathf.Min(down, up));
            if (least == left) { position.x = wall.min.x - radius; return Bounce(new Vector3(-1.0f, 0.0f, 0.0f)); }
            if (least == right) { position.x = wall.max.x + radius; return Bounce(new Vector3(1.0f, 0.0f, 0.0f)); }
            if (least == down) { position.y = wall.min.y - radius; return Bounce(new Vector3(0.0f, -1.0f, 0.0f)); }
            position.y = wall.max.y + radius;
            return Bounce(new Vector3(0.0f, 1.0f, 0.0f));
        }

        /// <summary>The floor's edges hold the marble in even where no wall stands.</summary>
        private float ContainOnFloor()
        {
            var impact = 0.0f;
            if (floor.size.x > 2.0f * radius)
            {
                if (position.x < floor.min.x + radius) { position.x = floor.min.x + radius; impact = Mathf.Max(impact, Bounce(new Vector3(1.0f, 0.0f, 0.0f))); }
                if (position.x > floor.max.x - radius) { position.x = floor.max.x - radius; impact = Mathf.Max(impact, Bounce(new Vector3(-1.0f, 0.0f, 0.0f))); }
            }
            if (floor.size.y > 2.0f * radius)
            {
                if (position.y < floor.min.y + radius) { position.y = floor.min.y + radius; impact = Mathf.Max(impact, Bounce(new Vector3(0.0f, 1.0f, 0.0f))); }
                if (position.y > floor.max.y - radius) { position.y = floor.max.y - radius; impact = Mathf.Max(impact, Bounce(new Vector3(0.0f, -1.0f, 0.0f))); }
            }
            return impact;
        }

        /// <summary>Removes the velocity into the surface, keeping a little as rebound.</summary>
        private float Bounce(Vector3 outward)
        {
            var into = Vector3.Dot(velocity, outward);
            if (into >= 0.0f) return 0.0f;
            velocity -= outward * ((1.0f + Restitution) * into);
            return -into;
        }

        private void Solve()
        {
            IsSolved = true;
            velocity = Vector3.zero;
            StopRollingAudio();
            PlayAudio(WorkshopAudioCue.MazeSolve, ball.position, 1.0f);
            onSolved.Invoke();
        }

        private void Release()
        {
            if (IsReleased) return;
            IsReleased = true;
            velocity = Vector3.zero;
            PlayAudio(WorkshopAudioCue.MazeReleaseButtonPress, release.position, 1.0f);
            onReleased.Invoke();
        }

        /// <summary>Pausing keeps the marble's position and velocity; resuming carries on from them.</summary>
        public void SetSimulationPaused(bool paused)
        {
            IsSimulationPaused = paused;
            if (paused) StopRollingAudio();
        }

        private bool Hit(Vector2 point)
        {
            var camera = inputCamera != null ? inputCamera : Camera.main;
            if (camera == null || releaseHit == null) return false;
            var ray = camera.ScreenPointToRay(point);
            // A ray that does not face against the face normal sees the maze from behind or
            // edge-on, so it is rejected before the raycast.
            if (Vector3.Dot(ray.direction, maze.TransformDirection(w * side)) >= 0.0f) return false;
            var count = pointerRaycastBuffer.Cast(ray, Mathf.Infinity, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            for (var i = 0; i < count; i++)
                if (pointerRaycastBuffer[i].collider == releaseHit) return true;
            return false;
        }

        private void ReadPointer()
        {
            // Once released, the button has no further use. With mouse reading off, a press that
            // started earlier can still finish.
            if (IsReleased) { if (held) CancelPointer(); return; }
            if (!readMouse && !held) return;
            var mouse = Mouse.current;
            if (mouse == null) { CancelPointer(); return; }
            var point = mouse.position.ReadValue();
            var releasedNow = mouse.leftButton.wasReleasedThisFrame;
            if (mouse.leftButton.wasPressedThisFrame && readMouse)
            {
                held = Hit(point);
                dragged = false;
                start = point;
            }
            if (!held) return;
            // The button went up without a release event, for example after focus loss.
            if (!mouse.leftButton.isPressed && !releasedNow) { CancelPointer(); return; }
            if ((point - start).sqrMagnitude >= PointerDeadzonePixels * PointerDeadzonePixels) dragged = true;
            if (!releasedNow) return;
            // A click counts only if the pointer moved less than 6 pixels and is still over the
            // button on release.
            var click = !dragged && Hit(point);
            CancelPointer();
            if (click) Release();
        }

        public void CancelPointer()
        {
            held = dragged = false;
            start = Vector2.zero;
        }

        private void UpdateRollingAudio()
        {
            var speed = new Vector3(velocity.x, velocity.y, 0.0f).magnitude * worldPerLocal;
            var rolling = IsRunning && !IsSimulationPaused && contact && speed >= (rollingAudioActive ? RollingStopSpeed : RollingStartSpeed);
            if (rolling == rollingAudioActive) return;
            if (!rolling) { StopRollingAudio(); return; }
            var audio = WorkshopAudioManager.Instance;
            if (audio != null)
                rollingAudioActive = audio.StartLoopAtPosition(RollingLoopKey, WorkshopAudioCue.MazeBallRollingLoop, ball.position, RollingLoopFadeDuration);
        }

        private void StopRollingAudio()
        {
            if (!rollingAudioActive) return;
            var audio = WorkshopAudioManager.Instance;
            if (audio != null) audio.StopLoop(RollingLoopKey, RollingLoopFadeDuration);
            rollingAudioActive = false;
        }

        private void PlayAudio(WorkshopAudioCue cue, Vector3 at, float volume)
        {
            var audio = WorkshopAudioManager.Instance;
            if (audio != null) audio.PlayOneShotAtPosition(cue, at, volume);
        }

        private void OnDisable()
        {
            StopRollingAudio();
            CancelPointer();
        }

        private void OnApplicationFocus(bool hasFocus) { if (!hasFocus) CancelPointer(); }
        private void OnApplicationPause(bool paused) { if (paused) CancelPointer(); }
    }
}
