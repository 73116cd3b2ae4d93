/*
 * Runs a pressure-dial puzzle in which the player drags a wheel with the mouse to set a pressure
 * from 0 to 1, which drives a needle across a 244-degree scale. The goal is to hold the needle
 * inside a moving target band until Fill reaches 1. Time spent outside the band builds Heat, and
 * full heat forces a cooldown that resets the round. Awake finds named child transforms, derives
 * the dial's axes from their positions, and builds the band mesh and liquid. Each frame, Update
 * calls ReadPointer, then Advance, then UpdateVisualFeedback, and all three share Pressure,
 * Target, HalfWidth, Fill, Heat, cooldown and running. Solving stops the build audio, spins the
 * gears and opens the hatch, and StopPuzzleAudioForEnding silences every loop for good.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;

namespace Vesper
{
    [DisallowMultipleComponent]
    public sealed class VesperPressure : MonoBehaviour
    {
        /// <summary>
        /// AnimateHatch eases the hatch open by 106 degrees over 0.72 seconds once the puzzle is
        /// solved.
        /// </summary>
        private const float HatchOpenDuration = 0.72f;
        private const float HatchOpenAngle = 106f;
        /// <summary>
        /// The instance ID is appended to each of these prefixes (see the key properties below), so
        /// two puzzles in one scene start and stop separate audio loops.
        /// </summary>
        private const string PressureCycleLoopKeyPrefix = "vesper-pressure-build-";
        private const string LiquidProgressLoopKeyPrefix = "vesper-pressure-liquid-progress-";
        private const string CogSpinLoopKeyPrefix = "vesper-pressure-cog-spin-";
        private const float PressureCycleLoopFadeDuration = 0.08f;
        private const float LiquidProgressLoopFadeDuration = 0.12f;
        private const float CogSpinLoopFadeDuration = 0.18f;
        /// <summary>
        /// One full wheel turn covers the whole pressure range, so TurnWheel divides degrees by
        /// 360. For example, a 90 degree drag changes pressure by 0.25.
        /// </summary>
        private const float FullTurnDegrees = 360f;
        /// <summary>
        /// Pressure 0 maps to -122 degrees, 0.5 to 0 (straight up) and 1 to +122 degrees.
        /// </summary>
        private const float ScaleHalfAngleDegrees = 122f;
        /// <summary>
        /// These widths are in pressure units and apply on each side of Target. The window shrinks
        /// from 0.16 wide at empty fill to 0.048 wide at full fill.
        /// </summary>
        private const float InitialTargetHalfWidth = 0.08f;
        private const float MinimumTargetHalfWidth = 0.024f;
        /// <summary>
        /// The target takes 4 seconds to move from one end to the other. The 0.1 hold fraction
        /// keeps it parked for 0.4 seconds on each side of an endpoint, which is 0.8 seconds per
        /// turnaround.
        /// </summary>
        private const float TargetHalfCycleSeconds = 4f;
        private const float TargetEndpointHoldFraction = 0.1f;
        /// <summary>
        /// These sizes are in dial radii, because bx, by and bz already carry the dial radius.
        /// </summary>
        private const float BandInnerRadius = 0.177f;
        private const float BandOuterRadius = 0.189f;
        private const float BandHalfDepth = 0.0015f;
        /// <summary>
        /// This factor is multiplied by the squared wheel-to-needle distance, so the dead zone's
        /// radius is about 0.077 of that distance. Pointer hits closer to the hub than this give no
        /// direction.
        /// </summary>
        private const float WheelHubDeadzoneSquared = 0.006f;
        /// <summary>
        /// DragWheel discards any frame-to-frame step larger than this but still stores the new
        /// direction, so the next frame measures from there.
        /// </summary>
        private const float MaximumPointerStepDegrees = 120f;
        private const float WheelPressDepth = 0.006f;
        private const float ControlPulseDuration = 0.3f;
        private const float OverheatFlashDuration = 0.9f;

        /// <summary>
        /// Colour feedback uses _BaseColor when a material has it and falls back to _Color
        /// otherwise.
        /// </summary>
        private static readonly int BaseColorProperty = Shader.PropertyToID("_BaseColor");
        private static readonly int LegacyColorProperty = Shader.PropertyToID("_Color");
        private static readonly int EmissionColorProperty = Shader.PropertyToID("_EmissionColor");
        private static readonly Color WheelFeedbackColor = new(0.08f, 0.82f, 1f);
        private static readonly Color ControlHoverColor = new(0.72f, 0.78f, 0.82f);
        private static readonly Color OverheatColor = new(1f, 0.025f, 0.008f);
        private static readonly Color LiquidBaseColor = new(0.08f, 0.72f, 0.68f, 0.52f);
        private static readonly Color LiquidEmissionColor = new(0.025f, 0.48f, 0.48f);
        private const float LiquidBaseAlpha = 0.52f;
        private const float LiquidSmoothness = 0.64f;
        private const float LiquidBlendMode = 0f; // Alpha, used with Queue 3000.
        private const float LiquidSurfaceMode = 1f; // Transparent.
        private const float LiquidZWrite = 0f;
        private const float LiquidMetallic = 0f;
        private const float LiquidEnvironmentReflections = 0.25f;
        private const float LiquidSpecularHighlights = 1f;
        private static readonly int LiquidSurfaceProperty = Shader.PropertyToID("_Surface");
        private static readonly int LiquidBlendProperty = Shader.PropertyToID("_Blend");
        private static readonly int LiquidSrcBlendProperty = Shader.PropertyToID("_SrcBlend");
        private static readonly int LiquidDstBlendProperty = Shader.PropertyToID("_DstBlend");
        private static readonly int LiquidSrcBlendAlphaProperty = Shader.PropertyToID("_SrcBlendAlpha");
        private static readonly int LiquidDstBlendAlphaProperty = Shader.PropertyToID("_DstBlendAlpha");
        private static readonly int LiquidZWriteProperty = Shader.PropertyToID("_ZWrite");
        private static readonly int LiquidSmoothnessProperty = Shader.PropertyToID("_Smoothness");
        private static readonly int LiquidMetallicProperty = Shader.PropertyToID("_Metallic");
        private static readonly int LiquidEnvironmentProperty = Shader.PropertyToID("_EnvironmentReflections");
        private static readonly int LiquidSpecularProperty = Shader.PropertyToID("_SpecularHighlights");
        /// <summary>
        /// One copy of the liquid material, made in ConfigureLiquidMaterial, is placed in every
        /// non-null liquid slot and destroyed in OnDestroy.
        /// </summary>
        private Material liquidRuntimeMaterial;

        /// <summary>
        /// When this is unset, ReadPointer falls back to Camera.main.
        /// </summary>
        public Camera inputCamera;
        private Transform wheel, needle, hinge, panel, band;
        /// <summary>
        /// These rest rotations are captured in Awake, and every animated rotation is applied on
        /// top of them. The authored pose therefore means pressure 0.5 and a closed lid.
        /// </summary>
        private Quaternion wheelRest, needleZero, lidRest;
        /// <summary>
        /// Axes are kept in parent-local space so they stay correct if the puzzle cube moves. bx,
        /// by and bz are the dial's side, up and normal directions scaled by the dial radius and
        /// expressed in the band's local space.
        /// </summary>
        private Vector3 wheelAxis, needleAxis, lidAxis, faceNormal, bx, by, bz;
        private Vector3 lastPointer, wheelFeedbackNormal, wheelRestPosition;
        private float clock, cooldown, lidOpenElapsed, overheatFlashRemaining;
        /// <summary>
        /// running becomes true on the first turn or drag. Until then Fill and Heat do not change
        /// and the target stays at 0.5.
        /// </summary>
        private bool running, hasPointerDirection;
        /// <summary>
        /// Each audio flag records that its loop was started, which makes repeated Start or Stop
        /// calls no-ops. finaleStarted blocks any restart.
        /// </summary>
        private bool pressureCycleAudioActive, liquidProgressAudioActive, cogSpinAudioActive, finaleStarted;
        private Collider wheelHit;
        private RegulatorLiquid liquid;
        private Mesh sector;
        private const int Segments = 28;
        /// <summary>
        /// This holds Segments + 1 = 29 rings of 4 vertices, 116 in total. Each ring is a
        /// rectangular cross-section ordered inner-front, outer-front, outer-back, inner-back.
        /// </summary>
        private readonly Vector3[] arcVerts = new Vector3[28 * 4 + 4];
        public UnityEvent onStabilized = new();
        public UnityEvent onOverheated = new();
        /// <summary>
        /// Pressure starts at 0.5, which matches the wheel's rest rotation.
        /// </summary>
        public float Pressure { get; private set; } = .5f;
        public float Target { get; private set; } = .5f;
        public float HalfWidth { get; private set; } = .08f;
        public bool IsDragging { get; private set; }
        public bool IsSolved { get; private set; }
        public bool IsCooling => cooldown > 0f;
        public float Fill { get; private set; }
        public float Heat { get; private set; }
        private Renderer hotLens;
        private Renderer[] wheelRenderers;
        private bool wheelHovered;
        /// <summary>
        /// drawnTarget starts at -1, so the first Advance always sees a change and records the
        /// drawn values.
        /// </summary>
        private float drawnTarget = -1f, drawnWidth;
        private float wheelFeedbackPulse;
        private MaterialPropertyBlock wheelFeedbackBlock;
        private MaterialPropertyBlock heatFeedbackBlock;
        /// <summary>
        /// These are the optional lamps B_Heat1 to B_Heat4; any slot may stay null.
        /// </summary>
        private readonly Renderer[] heatCells = new Renderer[4];
        private Transform driveGear, pinion;
        private CompletionFilament.Indicator indicator;

        private string PressureCycleLoopKey => PressureCycleLoopKeyPrefix + GetInstanceID();
        private string LiquidProgressLoopKey => LiquidProgressLoopKeyPrefix + GetInstanceID();
        private string CogSpinLoopKey => CogSpinLoopKeyPrefix + GetInstanceID();

        private void Awake()
        {
            // Maps child names to transforms, inactive ones included. When two children share a
            // name, the one visited later wins.
            var n = new Dictionary<string, Transform>();
            foreach (var t in GetComponentsInChildren<Transform>(true))
                n[t.name] = t;
            // Only the wheel and hinge are checked here. B_Needle, B_TargetBand, B_GaugeBody and
            // B_Liquid are read with the indexer below, so the hierarchy must contain them too.
            if ((!n.TryGetValue("B_Wheel", out wheel)) || !n.TryGetValue("B_RegisterHinge", out hinge))
            {
                Debug.LogError("Place VesperPressure on the cube containing Puzzle B.", this);
                enabled = false;
                return;
            }
            // The wheel's parent serves as the panel, and the face normal, wheel axis and pointer
            // directions are all stored in its space.
            panel = wheel.parent;
            needle = n["B_Needle"]; band = n["B_TargetBand"];
            wheelRenderers = wheel.GetComponentsInChildren<Renderer>(true);
            wheelRestPosition = wheel.localPosition;
            wheelFeedbackBlock = new MaterialPropertyBlock();
            heatFeedbackBlock = new MaterialPropertyBlock();
            // Builds the dial frame. The normal points from the gauge body to the needle, and up
            // is the wheel-to-needle offset flattened into the face plane. The needle sits 0.22
            // dial radii from the wheel, which fixes scaleRadius.
            var body = n["B_GaugeBody"];
            var normal = (needle.position - body.position).normalized;
            var tilt = Vector3.ProjectOnPlane(needle.position - wheel.position, normal);
            var scaleRadius = tilt.magnitude / .22f;
            var up = tilt.normalized;
            var right = -normal;
            var side = Vector3.Cross(up, right).normalized;
            // Because up lies in the face plane, up × (normal × up) works out to the face normal
            // itself, so the wheel and needle both rotate about the face normal.
            var pivot = Vector3.Cross(up, side);
            faceNormal = panel.InverseTransformDirection(normal);
            wheelFeedbackNormal = faceNormal.normalized;
            wheelAxis = panel.InverseTransformDirection(pivot).normalized;
            needleAxis = needle.parent.InverseTransformDirection(pivot).normalized;
            // The lid hinge axis is up × normal, which lies in the face plane at right angles to
            // up.
            lidAxis = hinge.parent.InverseTransformDirection(Vector3.Cross(up, normal)).normalized;
            wheelRest = wheel.localRotation; lidRest = hinge.localRotation;
            // This measures the signed angle from the needle's current pointing direction to dial
            // up. Pre-rotating by it gives needleZero, the straight-up pose that ScaleAngle(0.5) =
            // 0 leaves untouched.
            var needleAngle = Vector3.SignedAngle(Vector3.ProjectOnPlane(needle.TransformDirection(Vector3.up), normal).normalized, up, pivot);
            needleZero = Quaternion.AngleAxis(needleAngle, needleAxis) * needle.localRotation;
            // InverseTransformVector undoes the band's own scale, so band-local vertices land at
            // the intended size in dial radii.
            bx = band.InverseTransformVector(side * scaleRadius);
            by = band.InverseTransformVector(up * scaleRadius);
            bz = band.InverseTransformVector(normal * scaleRadius);
            // If the wheel has no collider, a box sized to its mesh bounds is added so HitWheel
            // has something to hit. This path requires a MeshFilter on the wheel.
            wheelHit = wheel.GetComponent<Collider>();
            if (wheelHit == null)
            {
                var c = wheel.gameObject.AddComponent<BoxCollider>();
                var b = wheel.GetComponent<MeshFilter>().sharedMesh.bounds; c.center = b.center; c.size = b.size; wheelHit = c;
            }
            for (var i = 0; i < 4; i++)
                if (n.TryGetValue("B_Heat" + (i + 1), out var cell)) heatCells[i] = cell.GetComponent<Renderer>();
            // The gears are optional, and they spin only when both are found.
            n.TryGetValue("B_DriveGear", out driveGear); n.TryGetValue("B_Pinion", out pinion);
            if (n.TryGetValue("B_SignalCoil", out var coil))
                indicator = CompletionFilament.Create(coil);
            if (n.TryGetValue("B_HotLens", out var lens)) hotLens = lens.GetComponent<Renderer>();
            var mesh = n["B_Liquid"].GetComponent<MeshFilter>(); ConfigureLiquidMaterial(n["B_Liquid"].GetComponent<Renderer>());
            var bounds = mesh.sharedMesh.bounds; var min = float.PositiveInfinity;
            // Visits the 8 corners of the mesh bounds, with bits 0, 1 and 2 of i choosing minus or
            // plus on x, y and z (i = 5 gives +x, -y, +z). It keeps the lowest height of any
            // corner, measured along up from the liquid's pivot.
            for (var i = 0; i < 8; i++) { var local = Vector3.Scale(bounds.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)); var world = mesh.transform.TransformPoint(bounds.center + local); min = Mathf.Min(min, Vector3.Dot(world - mesh.transform.position, up)); }
            // The pivot is moved to 0.133 dial radii above that lowest point, so the runtime
            // liquid (0.133 radii either side of its pivot) rests on the mesh's original bottom.
            mesh.transform.position += up * (min + .133f * scaleRadius);
            // The liquid receives the dial frame and radius. Advance sends it a level each frame,
            // and TurnWheel sends it impulses.
            liquid = new RegulatorLiquid(mesh, side, up, right, scaleRadius);
            // This mesh replaces the band's shared mesh and is marked dynamic because DrawBand
            // rewrites its vertices whenever the target or width changes.
            sector = new Mesh { name = "Variable pressure band" };
            sector.MarkDynamic();
            band.GetComponent<MeshFilter>().sharedMesh = sector;
            // Vertices must exist before SetTriangles, because the indices refer to all 116 of
            // them.
            DrawBand(); SetBandTriangles();
            // Advance(0) applies the starting pose without moving any timer.
            Advance(0);
        }

        /// <summary>
        /// Turns the first non-null material into a transparent alpha-blended copy (source alpha,
        /// one minus source alpha) with emission, and puts that same copy in every non-null slot.
        /// Null slots stay null, and shadows are switched off.
        /// </summary>
        private void ConfigureLiquidMaterial(Renderer renderer)
        {
            if (renderer == null) return;
            var materials = renderer.sharedMaterials;
            for (var slot = 0; slot < materials.Length; slot++)
            {
                var material = materials[slot];
                if (material == null) continue;
                if (liquidRuntimeMaterial == null)
                {
                    liquidRuntimeMaterial = new Material(material) { name = material.name + " (pressure shimmer)" };
                    // Keywords and the RenderType tag are set alongside the float properties
                    // because the float values alone do not select the transparent shader variant.
                    liquidRuntimeMaterial.SetOverrideTag("RenderType", "Transparent");
                    liquidRuntimeMaterial.SetFloat(LiquidSurfaceProperty, LiquidSurfaceMode);
                    liquidRuntimeMaterial.SetFloat(LiquidBlendProperty, LiquidBlendMode);
                    liquidRuntimeMaterial.SetFloat(LiquidSrcBlendProperty, (float)BlendMode.SrcAlpha);
                    liquidRuntimeMaterial.SetFloat(LiquidDstBlendProperty, (float)BlendMode.OneMinusSrcAlpha);
                    liquidRuntimeMaterial.SetFloat(LiquidSrcBlendAlphaProperty, (float)BlendMode.One);
                    liquidRuntimeMaterial.SetFloat(LiquidDstBlendAlphaProperty, (float)BlendMode.OneMinusSrcAlpha);
                    liquidRuntimeMaterial.SetFloat(LiquidZWriteProperty, LiquidZWrite);
                    liquidRuntimeMaterial.SetFloat(LiquidSmoothnessProperty, LiquidSmoothness);
                    liquidRuntimeMaterial.SetFloat(LiquidMetallicProperty, LiquidMetallic);
                    liquidRuntimeMaterial.SetFloat(LiquidEnvironmentProperty, LiquidEnvironmentReflections);
                    liquidRuntimeMaterial.SetFloat(LiquidSpecularProperty, LiquidSpecularHighlights);
                    if (liquidRuntimeMaterial.HasProperty(BaseColorProperty))
                        liquidRuntimeMaterial.SetColor(BaseColorProperty, LiquidBaseColor);
                    if (liquidRuntimeMaterial.HasProperty(EmissionColorProperty))
                        liquidRuntimeMaterial.SetColor(EmissionColorProperty, LiquidEmissionColor);
                    liquidRuntimeMaterial.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                    liquidRuntimeMaterial.EnableKeyword("_EMISSION");
                    liquidRuntimeMaterial.DisableKeyword("_ALPHATEST_ON");
                    liquidRuntimeMaterial.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                    liquidRuntimeMaterial.DisableKeyword("_ALPHAMODULATE_ON");
                    liquidRuntimeMaterial.renderQueue = (int)RenderQueue.Transparent;
                }
                materials[slot] = liquidRuntimeMaterial;
            }
            // sharedMaterials returns a copy of the array, so the edited array must be assigned
            // back.
            renderer.sharedMaterials = materials;
            renderer.receiveShadows = false;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
        }

        /// <summary>
        /// Joins each ring to the next with four quads, one per cross-section side, using 24
        /// indices per segment. The % 4 wraps side 3 back to vertex 0; for example, i = 0, j = 3
        /// gives (3, 0, 7) and (0, 4, 7). Ring 0 (vertices 0 to 3) and ring 28 (vertices 112 to
        /// 115) are then capped.
        /// </summary>
        private void SetBandTriangles()
        {
            var triangles = new List<int>(Segments * 24 + 12);
            for (var i = 0; i < Segments; i++)
                for (var j = 0; j < 4; j++)
                {
                    var a = i * 4 + j; var b = i * 4 + (j + 1) % 4;
                    triangles.Add(a); triangles.Add(b); triangles.Add(a + 4);
                    triangles.Add(b); triangles.Add(b + 4); triangles.Add(a + 4);
                }
            triangles.AddRange(new[] { 0, 2, 1, 0, 3, 2, 112, 113, 114, 112, 114, 115 });
            sector.SetTriangles(triangles, 0);
            sector.RecalculateNormals(); sector.RecalculateBounds();
        }

        /// <summary>
        /// Mathf.Lerp clamps its input, so pressure 0.25 gives -61 degrees and values outside 0 to
        /// 1 stop at ±122 degrees.
        /// </summary>
        private static float ScaleAngle(float pressure) => Mathf.Lerp(-ScaleHalfAngleDegrees, ScaleHalfAngleDegrees, pressure);

        private void DrawBand()
        {
            // The band is clipped to the scale rather than shifted. For example, Target 0.03 with
            // HalfWidth 0.08 gives a band from 0 to 0.11.
            var a = Mathf.Max(0, Target - HalfWidth); var b = Mathf.Min(1, Target + HalfWidth);
            for (var i = 0; i <= Segments; i++)
            {
                var t = Mathf.Lerp(a, b, i / (float)Segments);
                var angle = ScaleAngle(t) * Mathf.Deg2Rad;
                // An angle of 0 points along by (dial up), and positive angles swing toward bx.
                var outward = bx * Mathf.Sin(angle) + by * Mathf.Cos(angle);
                var j = i * 4;
                arcVerts[j] = outward * BandInnerRadius + bz * BandHalfDepth; arcVerts[j + 1] = outward * BandOuterRadius + bz * BandHalfDepth;
                arcVerts[j + 2] = outward * BandOuterRadius - bz * BandHalfDepth; arcVerts[j + 3] = outward * BandInnerRadius - bz * BandHalfDepth;
            }
            sector.SetVertices(arcVerts);
        }

        public void TurnWheel(float degrees)
        {
            // Input is ignored after solving, during cooldown, and for NaN or infinite steps.
            // Every accepted call sets running, so the target starts moving.
            if (IsSolved || IsCooling || float.IsNaN(degrees) || float.IsInfinity(degrees)) return;
            StartPressureCycleAudio();
            running = true; wheelFeedbackPulse = .16f;
            var before = Pressure;
            // The impulse is the change actually applied, in degrees. For example, at pressure
            // 0.95 a 36 degree turn clamps to 1 and sends an impulse of 18, not 36.
            Pressure = Mathf.Clamp01(Pressure + degrees / FullTurnDegrees);
            liquid.Impulse((Pressure - before) * FullTurnDegrees);
        }

        private void StartPressureCycleAudio()
        {
            // The flag is set even when no audio manager exists, so the matching Stop clears it
            // and calls StopLoop only if a manager is present.
            if (finaleStarted || pressureCycleAudioActive) return;
            pressureCycleAudioActive = true;
            var audio = CysaVik.WorkshopAudioManager.Instance;
            if (audio != null)
                audio.StartLoopAtPosition(PressureCycleLoopKey, CysaVik.WorkshopAudioCue.PressureBuildLoop,
                    transform.position, PressureCycleLoopFadeDuration);
        }

        private void StopPressureCycleAudio()
        {
            if (!pressureCycleAudioActive) return;
            var audio = CysaVik.WorkshopAudioManager.Instance;
            if (audio != null) audio.StopLoop(PressureCycleLoopKey, PressureCycleLoopFadeDuration);
            pressureCycleAudioActive = false;
        }

        private void StartLiquidProgressAudio()
        {
            if (finaleStarted || liquidProgressAudioActive) return;
            liquidProgressAudioActive = true;
            var audio = CysaVik.WorkshopAudioManager.Instance;
            if (audio != null)
                audio.StartLoopAtPosition(LiquidProgressLoopKey, CysaVik.WorkshopAudioCue.PressureLiquidProgressLoop,
                    transform.position, LiquidProgressLoopFadeDuration);
        }

        private void StopLiquidProgressAudio()
        {
            if (!liquidProgressAudioActive) return;
            var audio = CysaVik.WorkshopAudioManager.Instance;
            if (audio != null) audio.StopLoop(LiquidProgressLoopKey, LiquidProgressLoopFadeDuration);
            liquidProgressAudioActive = false;
        }

        private void StartCogSpinAudio()
        {
            if (finaleStarted || cogSpinAudioActive) return;
            cogSpinAudioActive = true;
            var audio = CysaVik.WorkshopAudioManager.Instance;
            if (audio != null)
                audio.StartLoopAtPosition(CogSpinLoopKey, CysaVik.WorkshopAudioCue.PressureCogSpinLoop,
                    transform.position, CogSpinLoopFadeDuration);
        }

        private void StopCogSpinAudio()
        {
            if (!cogSpinAudioActive) return;
            var audio = CysaVik.WorkshopAudioManager.Instance;
            if (audio != null) audio.StopLoop(CogSpinLoopKey, CogSpinLoopFadeDuration);
            cogSpinAudioActive = false;
        }

        public void StopPuzzleAudioForEnding()
        {
            // finaleStarted is set before the stops, so every later Start call returns early,
            // including the cog audio in Advance.
            finaleStarted = true;
            StopPressureCycleAudio();
            StopLiquidProgressAudio();
            StopCogSpinAudio();
        }

        private void PlayAudio(CysaVik.WorkshopAudioCue cue)
        {
            var audio = CysaVik.WorkshopAudioManager.Instance;
            if (audio != null) audio.PlayOneShotAtPosition(cue, transform.position);
        }

        /// <summary>
        /// This only stores the flag, which UpdateVisualFeedback reads to choose the hover
        /// strength.
        /// </summary>
        private void SetWheelHovered(bool value)
        {
            wheelHovered = value;
        }

        private void Advance(float dt)
        {
            // The indicator keeps pulsing as offline every frame until the puzzle is solved.
            if (!IsSolved) CompletionFilament.PulseOffline(indicator, Time.unscaledTime, .6f);
            if (IsCooling)
            {
                cooldown = Mathf.Max(0, cooldown - dt);
                // When cooldown ends, heat, clock and running reset and pressure returns to 0.5.
                // Fill was already zeroed at overheat, so the next round starts fresh with the
                // target parked.
                if (!IsCooling) { Heat = 0; running = false; clock = 0; Pressure = .5f; }
            }
            if (running && !IsCooling && !IsSolved)
            {
                clock += dt;
                // At clock 0 the phase is 0.5, so the target starts at the centre. It reaches
                // phase 1 at 2 seconds and phase 0 at 6 seconds.
                var phase = Mathf.PingPong(.5f + clock / TargetHalfCycleSeconds, 1f);
                // InverseLerp clamps, so phases below 0.1 or above 0.9 hold the target at an end.
                // For example, clock 1 gives phase 0.75, travel 0.8125 and Target ≈ 0.908 after
                // SmoothStep.
                var travel = Mathf.InverseLerp(TargetEndpointHoldFraction, 1f - TargetEndpointHoldFraction, phase);
                Target = Mathf.SmoothStep(0, 1, travel);
                // Fill 0.5 gives a half width of 0.052.
                HalfWidth = Mathf.Lerp(InitialTargetHalfWidth, MinimumTargetHalfWidth, Mathf.SmoothStep(0, 1, Fill));
                var inside = Mathf.Abs(Pressure - Target) <= HalfWidth;
                var previousFill = Fill;
                // Inside the band, Fill rises 0.16 per second, so filling from empty takes 6.25
                // seconds; outside, it falls 0.043 per second.
                Fill = Mathf.Clamp01(Fill + dt * (inside ? .16f : -.043f));
                // The progress loop plays only while Fill is actually rising and below full. It
                // stops when Fill falls, is held at 0, or reaches 1.
                if (Fill > previousFill && Fill < 1)
                    StartLiquidProgressAudio();
                else
                    StopLiquidProgressAudio();
                // Heat falls 0.33 per second inside the band and rises 0.235 per second outside,
                // so going from cold to overheated takes about 4.3 seconds.
                Heat = Mathf.Clamp01(Heat + dt * (inside ? -.33f : .235f));
                // Solving is checked first, so if Fill and Heat both reach 1 in the same frame,
                // the puzzle counts as solved.
                if (Fill >= 1)
                {
                    IsSolved = true;
                    IsDragging = false;
                    CompletionFilament.Set(indicator, true);
                    StopPressureCycleAudio();
                    StopLiquidProgressAudio();
                    PlayAudio(CysaVik.WorkshopAudioCue.PressureRelease);
                    onStabilized.Invoke();
                }
                else if (Heat >= 1)
                {
                    // Heat stays at 1 throughout the 1.8 second cooldown, which keeps every heat
                    // cell and the hot lens lit until the reset.
                    cooldown = 1.8f;
                    Fill = 0;
                    IsDragging = false;
                    running = false;
                    overheatFlashRemaining = OverheatFlashDuration;
                    StopPressureCycleAudio();
                    StopLiquidProgressAudio();
                    PlayAudio(CysaVik.WorkshopAudioCue.SteamBurst);
                    onOverheated.Invoke();
                }
            }
            // Before the first input and after a cooldown, the target is parked at the centre with
            // the widest window.
            if (!running && !IsCooling && !IsSolved) { Target = .5f; HalfWidth = InitialTargetHalfWidth; }

            // The wheel turns a full 360 degrees across the pressure range (pressure 0 is -180
            // degrees, 1 is +180) while the needle covers 244 degrees.
            wheel.localRotation = Quaternion.AngleAxis(FullTurnDegrees * (Pressure - .5f), wheelAxis) * wheelRest;
            needle.localRotation = Quaternion.AngleAxis(ScaleAngle(Pressure), needleAxis) * needleZero;
            // The band mesh is rebuilt only when the target or width has moved by more than 1e-5.
            if (Mathf.Abs(Target - drawnTarget) > 1e-5f || Mathf.Abs(HalfWidth - drawnWidth) > 1e-5f)
            { DrawBand(); sector.RecalculateNormals(); sector.RecalculateBounds(); drawnTarget = Target; drawnWidth = HalfWidth; }
            for (var i = 0; i < 4; i++)
                if (heatCells[i] != null) heatCells[i].enabled = Heat > (i + 0.2f) / 4f;
            if (hotLens != null) hotLens.enabled = IsCooling || Heat > .75f;
            // Fill from 0 to 1 maps to a liquid level from 0.035 to 0.965.
            liquid.Update(dt, Mathf.Lerp(.035f, .965f, Fill));
            if (!finaleStarted && IsSolved && driveGear != null && pinion != null)
            {
                StartCogSpinAudio();
                var axis = panel.TransformDirection(faceNormal);
                // The drive gear turns 32 degrees per second and the pinion turns 53.33 degrees
                // per second in the opposite direction. The gears stop once finaleStarted is set.
                driveGear.Rotate(axis, 8 * 360 / 90f * dt, Space.World);
                pinion.Rotate(axis, -53.333332f * dt, Space.World);
            }
            if (IsSolved) AnimateHatch(dt);
        }

        private void AnimateHatch(float deltaTime)
        {
            // Elapsed time is capped at the duration, so the hatch stops exactly at 106 degrees.
            // The factor below is smoothstep, so halfway through the hatch is at 53 degrees.
            lidOpenElapsed = Mathf.Min(HatchOpenDuration, lidOpenElapsed + deltaTime);
            var normalizedTime = lidOpenElapsed / HatchOpenDuration;
            var openAmount = HatchOpenAngle * (normalizedTime * normalizedTime * (3f - 2f * normalizedTime));
            hinge.localRotation = Quaternion.AngleAxis(openAmount, lidAxis) * lidRest;
        }

        private readonly PointerRaycastBuffer pointerRaycastBuffer = new();

        private bool HitWheel(Ray ray)
        {
            // Rays that are parallel to the face or come from behind it never count as hitting the
            // wheel.
            if (Vector3.Dot(ray.direction, panel.TransformDirection(faceNormal)) >= 0f) return false;
            var total = pointerRaycastBuffer.Cast(ray, float.PositiveInfinity,
                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            var nearest = float.PositiveInfinity;
            var accepted = false;
            // Returns true when any hit from the cast belongs to the wheel's collider; hits on
            // other colliders are skipped.
            for (var i = 0; i < total; i++)
            {
                var hit = pointerRaycastBuffer[i];
                if (hit.collider != wheelHit || hit.distance >= nearest) continue;
                nearest = hit.distance;
                accepted = true;
            }
            return accepted;
        }

        public bool BeginWheelDrag(Ray r)
        {
            // A drag already in progress reports success without restarting.
            if (IsDragging) return true;
            if (IsSolved || IsCooling || !HitWheel(r)) return false;
            // If the press lands inside the hub dead zone, there is no starting direction, and the
            // first valid drag frame only records one.
            hasPointerDirection = DirectionOnWheel(r, out lastPointer);
            IsDragging = true;
            StartPressureCycleAudio();
            running = true;
            wheelFeedbackPulse = .16f;
            return true;
        }
        public void DragWheel(Ray r)
        {
            if (!IsDragging) return;
            // Leaving the dead zone or face plane drops the stored direction, so the next valid
            // frame re-anchors rather than jumping.
            if (!DirectionOnWheel(r, out var d)) { hasPointerDirection = false; return; }
            if (hasPointerDirection)
            {
                // lastPointer, d and wheelAxis are all in panel space. For example, moving the
                // pointer a quarter turn around the hub gives ±90 degrees, which changes pressure
                // by 0.25.
                var angle = Vector3.SignedAngle(lastPointer, d, wheelAxis);
                if (Mathf.Abs(angle) <= MaximumPointerStepDegrees) TurnWheel(angle);
            }
            lastPointer = d;
            hasPointerDirection = true;
        }

        public void EndWheelDrag()
        {
            // This can be called without an active drag; it then only clears the direction and
            // stops the build loop. The release pulse is set only when a drag actually ends.
            if (IsDragging) wheelFeedbackPulse = ControlPulseDuration;
            IsDragging = false;
            hasPointerDirection = false;
            StopPressureCycleAudio();
        }

        /// <summary>
        /// Intersects the ray with the face plane through the wheel centre and returns the unit
        /// offset from the centre in panel space. Hits inside the hub dead zone return false.
        /// </summary>
        private bool DirectionOnWheel(Ray r, out Vector3 dir)
        {
            var normal = panel.TransformDirection(faceNormal);
            dir = Vector3.zero; if (Vector3.Dot(r.direction, normal) >= 0) return false;
            var plane = new Plane(normal, wheel.position);
            if (!plane.Raycast(r, out var distance)) return false;
            var d = r.GetPoint(distance) - wheel.position;
            if (d.sqrMagnitude < (wheel.position - needle.position).sqrMagnitude * WheelHubDeadzoneSquared) return false;
            dir = panel.InverseTransformDirection(d).normalized; return true;
        }
        /// <summary>
        /// When this is false, the mouse can still continue a drag that is already active but
        /// cannot hover over the wheel or start a new drag.
        /// </summary>
        public bool readMouse = true;

        private void ReadPointer()
        {
            if (!readMouse && !IsDragging)
            {
                SetWheelHovered(false);
                return;
            }
            var cam = inputCamera != null ? inputCamera : Camera.main;
            if (Mouse.current is not { } m) { hasPointerDirection = false; SetWheelHovered(false); return; }
            var mousePosition = m.position.ReadValue();
            var pressedThisFrame = m.leftButton.wasPressedThisFrame;
            var releasedThisFrame = m.leftButton.wasReleasedThisFrame;
            var isPressed = m.leftButton.isPressed;
            // Without a camera no ray can be built, so only a release, or a button no longer held,
            // is acted on, and it ends the drag.
            if (cam == null)
            {
                hasPointerDirection = false;
                SetWheelHovered(false);
                if (releasedThisFrame || !isPressed) EndWheelDrag();
                return;
            }
            var ray = cam.ScreenPointToRay(mousePosition);
            // Hover is shown only when a drag could start right now.
            SetWheelHovered(readMouse && !isPressed && !IsDragging && !IsSolved && !IsCooling && HitWheel(ray));
            if (pressedThisFrame && readMouse) BeginWheelDrag(ray);
            if (!IsDragging) return;
            if (releasedThisFrame)
            {
                // On the release frame the last movement is applied before the drag ends, so the
                // final bit of motion is not lost.
                DragWheel(ray);
                EndWheelDrag();
                wheelFeedbackPulse = ControlPulseDuration;
                return;
            }
            // A button found up without a release event also ends the drag.
            if (!isPressed) { EndWheelDrag(); return; }
            DragWheel(ray);
        }

        private void UpdateVisualFeedback(float deltaTime)
        {
            wheelFeedbackPulse = Mathf.Max(0f, wheelFeedbackPulse - deltaTime);
            overheatFlashRemaining = Mathf.Max(0f, overheatFlashRemaining - deltaTime);
            // Strength is 1 while dragging, 0.55 on hover, and otherwise the remaining pulse
            // fraction. For example, the 0.16 pulse from TurnWheel gives about 0.53.
            var active = IsDragging || wheelFeedbackPulse > 0f;
            var strength = IsDragging ? 1f : wheelHovered ? .55f : wheelFeedbackPulse > 0f ?
                wheelFeedbackPulse / ControlPulseDuration : 0f;
            var color = active ? WheelFeedbackColor : ControlHoverColor;
            // Dragging sinks the wheel the full 0.006. Otherwise it sinks 0.65 × strength of that,
            // so hovering sinks it about 0.0021.
            wheel.localPosition = wheelRestPosition - wheelFeedbackNormal * (WheelPressDepth *
                (IsDragging ? 1f : strength * .65f));

            for (var i = 0; i < wheelRenderers.Length; i++)
                SetRendererFeedback(wheelRenderers[i], wheelFeedbackBlock, color, strength,
                    active ? 2.8f : .72f);
            // The overheat flash fades linearly from 1 to 0 over 0.9 seconds. The heat cells and
            // lens share one block because each slot clears and refills it before use.
            var overheatStrength = overheatFlashRemaining > 0f ?
                overheatFlashRemaining / OverheatFlashDuration : 0f;
            for (var i = 0; i < heatCells.Length; i++)
                SetRendererFeedback(heatCells[i], heatFeedbackBlock, OverheatColor,
                    overheatStrength, 4.8f);
            SetRendererFeedback(hotLens, heatFeedbackBlock, OverheatColor, overheatStrength, 5.2f);
        }

        /// <summary>
        /// Works per material slot. A strength of 0 removes the slot's block so the plain material
        /// shows. Otherwise the existing block is read, the colour is blended toward the feedback
        /// colour by up to 78 %, and emission is set to colour × strength × emissionStrength.
        /// </summary>
        private void SetRendererFeedback(
            Renderer renderer, MaterialPropertyBlock block, Color color, float strength,
            float emissionStrength)
        {
            if (renderer == null) return;
            var materials = renderer.sharedMaterials;
            for (var slot = 0; slot < materials.Length; slot++)
            {
                var material = materials[slot];
                if (material == null) continue;
                if (strength <= 0f)
                {
                    renderer.SetPropertyBlock(null, slot);
                    continue;
                }
                block.Clear();
                renderer.GetPropertyBlock(block, slot);
                var colorProperty = material.HasProperty(BaseColorProperty) ? BaseColorProperty :
                    material.HasProperty(LegacyColorProperty) ? LegacyColorProperty : -1;
                if (colorProperty >= 0)
                    block.SetColor(colorProperty, Color.Lerp(material.GetColor(colorProperty), color,
                        strength * .78f));
                if (material.HasProperty(EmissionColorProperty))
                    block.SetColor(EmissionColorProperty, color * (strength * emissionStrength));
                renderer.SetPropertyBlock(block, slot);
            }
        }

        /// <summary>
        /// Input runs first so Advance uses this frame's pressure, and the visuals then reflect the
        /// result.
        /// </summary>
        private void Update() { ReadPointer(); Advance(Time.deltaTime); UpdateVisualFeedback(Time.deltaTime); }
        public void CancelPointer() { EndWheelDrag(); }
        /// <summary>
        /// Stops every loop, ends any drag, and puts the wheel back at rest with all property
        /// blocks removed, so a disabled puzzle is not left pressed or tinted.
        /// </summary>
        private void OnDisable()
        {
            StopPressureCycleAudio();
            StopLiquidProgressAudio();
            StopCogSpinAudio();
            CancelPointer();
            SetWheelHovered(false);
            if (wheel != null) wheel.localPosition = wheelRestPosition;
            if (wheelRenderers != null)
                for (var i = 0; i < wheelRenderers.Length; i++)
                    ClearRendererFeedback(wheelRenderers[i]);
            for (var i = 0; i < heatCells.Length; i++)
                ClearRendererFeedback(heatCells[i]);
            ClearRendererFeedback(hotLens);
        }

        private void ClearRendererFeedback(Renderer renderer)
        {
            if (renderer == null) return;
            var materials = renderer.sharedMaterials;
            for (var slot = 0; slot < materials.Length; slot++)
                renderer.SetPropertyBlock(null, slot);
        }

        /// <summary>
        /// Ending the drag when focus is lost or the app pauses keeps a release that happens
        /// outside the window from leaving the wheel stuck dragging.
        /// </summary>
        private void OnApplicationFocus(bool hasFocus) { if (!hasFocus) CancelPointer(); }
        private void OnApplicationPause(bool paused) { if (paused) CancelPointer(); }
        /// <summary>
        /// Releases the objects created at runtime in Awake: the indicator, the band mesh, the
        /// liquid and the material copy.
        /// </summary>
        private void OnDestroy()
        {
            CompletionFilament.Destroy(indicator);
            if (sector != null) Destroy(sector);
            liquid?.Dispose();
            if (liquidRuntimeMaterial != null) Destroy(liquidRuntimeMaterial);
        }
    }
}
