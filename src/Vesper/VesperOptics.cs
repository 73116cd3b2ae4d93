/*
 * Runs a three-hit timing puzzle in which an indicator rotor spins around a press axis and the
 * player clicks a focus key when the rotor lines up with a target. Awake finds child transforms by
 * name, derives the press and hinge axes and caches rest poses. Each frame, Update calls Advance
 * to spin the rotor, ease the target to its next angle, fade feedback and open the hatch once
 * solved, then reads the mouse. Pressing the key records the angular error at that moment, and a
 * release without dragging passes that error to Evaluate, which either flashes a miss or lights a
 * lamp and moves the target. A spin audio loop plays until the puzzle is solved or the ending
 * starts.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;

namespace Vesper
{
    /// <summary>Directly controls the optical sweep and optical-counter focus puzzle rig.</summary>
    [DisallowMultipleComponent]
    public sealed class VesperOptics : MonoBehaviour
    {
        /// <summary>
        /// Camera used to build pointer rays; when it is null, Hit falls back to Camera.main.
        /// </summary>
        public Camera inputCamera;
        /// <summary>
        /// When false, new presses and hover are ignored, but a press already held still resolves
        /// on release because Update only returns early when nothing is held.
        /// </summary>
        public bool readMouse = true;
        /// <summary>
        /// onSolved fires once, when the third hit lands; onMissed fires on every attempt outside
        /// the tolerance.
        /// </summary>
        public UnityEvent onSolved = new UnityEvent(), onMissed = new UnityEvent();

        /// <summary>
        /// The target starts at 135 degrees, and each move to a new angle eases over 0.65 seconds.
        /// </summary>
        const float InitialTargetAngle = 135f, TargetRelocationDuration = 0.65f;
        /// <summary>
        /// After a hit, the new target is placed 85 to 260 degrees ahead of the indicator in its
        /// direction of spin, so it cannot land right on the indicator.
        /// </summary>
        const float MinimumTargetOffset = 85f, MaximumTargetOffset = 260f;
        const float FullTurnDegrees = 360f;

        /// <summary>
        /// Indicator speed in degrees per second grows with each hit: 70, then 100, then 130.
        /// </summary>
        const float InitialIndicatorSpeed = 70f, IndicatorSpeedPerHit = 30f;
        /// <summary>
        /// Hit tolerance in degrees shrinks with each hit: 12, then 10, then 8.
        /// </summary>
        const float InitialHitTolerance = 12f, HitToleranceReduction = 2f;
        const float FocusPulseDuration = 0.26f, FocusPressDepth = 0.009f;
        /// <summary>
        /// Pointer movement of 6 pixels or more since the press counts as a drag and voids the
        /// click.
        /// </summary>
        const float PointerDeadzonePixels = 6f;

        /// <summary>
        /// Property IDs are looked up once; color writes prefer _BaseColor and fall back to _Color.
        /// </summary>
        static readonly int BaseColorProperty = Shader.PropertyToID("_BaseColor"),
            LegacyColorProperty = Shader.PropertyToID("_Color"),
            EmissionColorProperty = Shader.PropertyToID("_EmissionColor");

        /// <summary>
        /// The key is suffixed with the instance ID so that several rigs keep separate loops.
        /// </summary>
        const string OpticalDialLoopKeyPrefix = "vesper-optical-dial-spin-";
        const float OpticalDialLoopFadeDuration = 0.16f;

        /// <summary>
        /// opticalDialLoopActive holds whether StartLoopAtPosition reported success, which stops
        /// the loop from being restarted every frame; finaleStarted is never cleared once set.
        /// </summary>
        bool opticalDialLoopActive, finaleStarted;
        string OpticalDialLoopKey => OpticalDialLoopKeyPrefix + GetInstanceID();

        /// <summary>
        /// Hands the indicator built in Awake back to CompletionFilament.
        /// </summary>
        void OnDestroy() => CompletionFilament.Destroy(indicator);

        /// <summary>
        /// Start angle, end angle and elapsed time of the eased target move run by Advance.
        /// </summary>
        float relocationStartAngle, relocationEndAngle, relocationTime;
        public float TargetAngle { get; private set; } = InitialTargetAngle;

        /// <summary>
        /// cap is the pressable key, and panel is the rotor's parent, the space in which axis is
        /// expressed.
        /// </summary>
        Transform rotor, target, cap, hinge, panel;
        Quaternion rotorRest, targetRest, hingeRest;
        Vector3 axis, hingeAxis, capRest;
        const float HatchOpenDuration = 0.72f;
        const float HatchOpenAngle = 106f;
        Collider capHit;

        /// <summary>
        /// travel is the press depth in local units, pulse the time left on the press animation,
        /// openElapsed the hatch timer, and pressError the angular error captured at mouse-down.
        /// </summary>
        float travel, pulse, openElapsed, pressError;
        float missFlashRemaining;
        float feedbackPulseRemaining;
        /// <summary>
        /// held means the mouse-down landed on the key and has not been released or cancelled;
        /// dragged means the pointer has since left the deadzone.
        /// </summary>
        bool held, dragged;
        Renderer targetRenderer, capRenderer;
        /// <summary>
        /// feedbackBlock serves the target's miss flash; controlFeedbackBlock is shared by the
        /// lamps and the key.
        /// </summary>
        MaterialPropertyBlock feedbackBlock, controlFeedbackBlock;
        bool hovered;
        const float MissFlashDuration = 0.52f;
        static readonly Color MissColor = new Color(1f, 0.025f, 0.01f, 1f);
        static readonly Color ControlColor = new Color(0.08f, 0.82f, 1f, 1f);
        static readonly Color ControlHoverColor = new Color(0.72f, 0.78f, 0.82f, 1f);
        static readonly Color CompleteHitColor = new Color(0.04f, 1f, 0.12f, 1f);
        Vector2 start;

        readonly PointerRaycastBuffer pointerRaycastBuffer = new PointerRaycastBuffer();
        CompletionFilament.Indicator indicator;
        /// <summary>
        /// One lamp per hit, hidden until lit; nothing in this class turns a lamp off again.
        /// </summary>
        readonly Renderer[] lamps = new Renderer[3];
        public int Hits { get; private set; }
        /// <summary>
        /// Evaluate returns early once this is true, so Hits never goes past 3.
        /// </summary>
        public bool IsSolved => Hits == 3;
        public float IndicatorAngle { get; private set; }
        public bool IsTargetRelocating { get; private set; }

        void Awake()
        {
            // If two children share a name, the last one visited wins.
            var map = new Dictionary<string, Transform>();
            foreach (var t in GetComponentsInChildren<Transform>(true)) map[t.name] = t;

            // Rotor and focus are required, and without them the component disables itself;
            // C_Target, C_RegisterHinge, C_Bed and C_Hit1 to C_Hit3 are read with the indexer and
            // throw if they are missing.
            if (!map.TryGetValue("C_Rotor", out rotor) || !map.TryGetValue("C_Focus", out cap))
            {
                enabled = false;
                return;
            }

            target = map["C_Target"];
            hinge = map["C_RegisterHinge"];
            panel = rotor.parent;
            // An optional C_FocusKey becomes the pressed part in place of C_Focus, though the
            // press direction below still uses C_Focus.
            if (map.TryGetValue("C_FocusKey", out var key)) cap = key;

            targetRenderer = target.GetComponentInChildren<Renderer>(true);
            feedbackBlock = new MaterialPropertyBlock();
            controlFeedbackBlock = new MaterialPropertyBlock();
            // The press direction points from the bed toward the focus, and axis is that direction
            // in panel space. It serves both as the spin axis and, negated, as the direction in
            // which the key is pushed in.
            var pressDirection = (map["C_Focus"].position - map["C_Bed"].position).normalized;
            axis = panel.InverseTransformDirection(pressDirection).normalized;
            // The hinge axis is perpendicular to both the press direction and the hinge-to-bed
            // direction flattened onto the press plane, expressed in the hinge's parent space.
            var pivotToBed = Vector3.ProjectOnPlane(map["C_Bed"].position - hinge.position, pressDirection).normalized;
            hingeAxis = hinge.parent.InverseTransformDirection(Vector3.Cross(pivotToBed, pressDirection)).normalized;
            rotorRest = rotor.localRotation;
            targetRest = target.localRotation;
            hingeRest = hinge.localRotation;
            capRenderer = cap.GetComponentInChildren<Renderer>(true);
            capRest = cap.localPosition;
            // Converts the world press depth into panel-local units.
            travel = FocusPressDepth * panel.InverseTransformVector(pressDirection).magnitude;

            capHit = cap.GetComponent<Collider>();
            // Without a collider, a box is fitted to the mesh bounds, which requires a MeshFilter
            // on the key.
            if (capHit == null)
            {
                var c = cap.gameObject.AddComponent<BoxCollider>();
                var b = cap.GetComponent<MeshFilter>().sharedMesh.bounds;
                c.center = b.center;
                c.size = b.size;
                capHit = c;
            }

            for (int i = 0; i < 3; i++)
            {
                lamps[i] = map["C_Hit" + (i + 1)].GetComponent<Renderer>();
                lamps[i].enabled = false;
            }

            // The completion indicator is optional and stays null without C_SignalCoil.
            if (map.TryGetValue("C_SignalCoil", out var signal)) indicator = CompletionFilament.Create(signal);
            // A zero step applies the initial poses without moving time on.
            Advance(0);
        }

        void Advance(float dt)
        {
            if (!IsSolved) CompletionFilament.PulseOffline(indicator, Time.unscaledTime, 1.7f);
            // The indicator freezes once solved. Example: at one hit the speed is 100, so dt 0.02
            // adds 2 degrees, wrapped into 0 to 360.
            if (!IsSolved) IndicatorAngle = Mathf.Repeat(IndicatorAngle +
                dt * (InitialIndicatorSpeed + IndicatorSpeedPerHit * Hits), FullTurnDegrees);
            if (IsTargetRelocating)
            {
                // LerpAngle takes the short way round; from 350 to 20 it passes through 0 instead
                // of sweeping back 330 degrees.
                relocationTime = Mathf.Min(TargetRelocationDuration, relocationTime + dt);
                var progress = Mathf.SmoothStep(0f, 1f, relocationTime / TargetRelocationDuration);
                TargetAngle = Mathf.Repeat(
                    Mathf.LerpAngle(relocationStartAngle, relocationEndAngle, progress),
                    FullTurnDegrees);
                if (relocationTime >= TargetRelocationDuration)
                {
                    // Snaps to the exact end angle so no interpolation error is left behind.
                    TargetAngle = relocationEndAngle;
                    IsTargetRelocating = false;
                }
            }

            // Both rotations are applied on top of the rest poses, around the same axis.
            rotor.localRotation = Quaternion.AngleAxis(IndicatorAngle, axis) * rotorRest;
            target.localRotation = Quaternion.AngleAxis(TargetAngle, axis) * targetRest;
            UpdateMissFlash(dt);
            pulse = Mathf.Max(0f, pulse - dt);
            feedbackPulseRemaining = Mathf.Max(0f, feedbackPulseRemaining - dt);
            // The key stays pushed in while a press pulse is running or while it is held without
            // dragging.
            cap.localPosition = capRest - axis * (pulse > 0f || (held && !dragged) ? travel : 0f);
            if (IsSolved) AnimateHatch(dt);
        }

        void AnimateHatch(float deltaTime)
        {
            // The hatch swings 106 degrees over 0.72 seconds, then the clamp keeps it at full
            // open.
            openElapsed = Mathf.Min(HatchOpenDuration, openElapsed + deltaTime);
            var progress = openElapsed / HatchOpenDuration;
            var angle = HatchOpenAngle * Mathf.SmoothStep(0f, 1f, progress);
            hinge.localRotation = Quaternion.AngleAxis(angle, hingeAxis) * hingeRest;
        }

        void UpdateMissFlash(float deltaTime)
        {
            if (missFlashRemaining <= 0f || targetRenderer == null) return;

            missFlashRemaining = Mathf.Max(0f, missFlashRemaining - deltaTime);
            if (missFlashRemaining <= 0f)
            {
                // Clearing the block restores the material's own look once the flash ends.
                targetRenderer.SetPropertyBlock(null);
                return;
            }

            var material = targetRenderer.sharedMaterial;
            if (material == null) return;
            var urgency = Mathf.Clamp01(missFlashRemaining / MissFlashDuration);
            // Urgency decays linearly from 1 to 0 and a sine flicker scales it by 0.55 to 1.
            // Halfway through (0.26 s left), urgency is 0.5 and the sine term is about 1, so flash
            // is about 0.5.
            var flash = urgency * (0.55f + 0.45f * Mathf.Abs(Mathf.Sin((MissFlashDuration - missFlashRemaining) * 18f)));
            feedbackBlock.Clear();
            // -1 marks a material with neither color property, and no tint is written for it.
            var colorProperty = material.HasProperty(BaseColorProperty) ? BaseColorProperty : material.HasProperty(LegacyColorProperty) ? LegacyColorProperty : -1;
            if (colorProperty >= 0)
                feedbackBlock.SetColor(colorProperty, Color.Lerp(material.GetColor(colorProperty), MissColor, flash));
            if (material.HasProperty(EmissionColorProperty))
                feedbackBlock.SetColor(EmissionColorProperty, MissColor * (flash * 3.5f));
            targetRenderer.SetPropertyBlock(feedbackBlock);
        }

        void SetHitLamp(int index)
        {
            var lamp = lamps[index];
            if (lamp == null) return;
            lamp.enabled = true;
            var materials = lamp.sharedMaterials;
            for (var materialIndex = 0; materialIndex < materials.Length; materialIndex++)
            {
                var material = materials[materialIndex];
                if (material == null) continue;
                controlFeedbackBlock.Clear();
                // Reads the slot's existing block first so other values already set on it are
                // kept.
                lamp.GetPropertyBlock(controlFeedbackBlock, materialIndex);
                var colorProperty = material.HasProperty(BaseColorProperty)
                    ? BaseColorProperty
                    : material.HasProperty(LegacyColorProperty) ? LegacyColorProperty : -1;
                if (colorProperty >= 0) controlFeedbackBlock.SetColor(colorProperty, CompleteHitColor);
                if (material.HasProperty(EmissionColorProperty))
                    controlFeedbackBlock.SetColor(EmissionColorProperty, CompleteHitColor * 9f);
                lamp.SetPropertyBlock(controlFeedbackBlock, materialIndex);
            }
        }

        void UpdateControlFeedback()
        {
            if (capRenderer == null) return;
            var active = held || feedbackPulseRemaining > 0f;
            // Priority is held (1), then hover (0.58), then the fading press pulse, which falls
            // from 1 to 0 over 0.26 seconds.
            var emphasis = held ? 1f : hovered ? 0.58f : feedbackPulseRemaining > 0f ? feedbackPulseRemaining / FocusPulseDuration : 0f;
            var color = active ? ControlColor : ControlHoverColor;
            var emissionScale = active ? 2.6f : 0.72f;
            var materials = capRenderer.sharedMaterials;
            for (var materialIndex = 0; materialIndex < materials.Length; materialIndex++)
            {
                var material = materials[materialIndex];
                if (material == null) continue;
                // At zero emphasis the slot's block is cleared, so an idle key shows its plain
                // material.
                if (emphasis <= 0f)
                {
                    capRenderer.SetPropertyBlock(null, materialIndex);
                    continue;
                }

                controlFeedbackBlock.Clear();
                capRenderer.GetPropertyBlock(controlFeedbackBlock, materialIndex);
                var colorProperty = material.HasProperty(BaseColorProperty)
                    ? BaseColorProperty
                    : material.HasProperty(LegacyColorProperty) ? LegacyColorProperty : -1;
                if (colorProperty >= 0)
                    controlFeedbackBlock.SetColor(colorProperty, Color.Lerp(material.GetColor(colorProperty), color, emphasis * 0.76f));
                if (material.HasProperty(EmissionColorProperty))
                    controlFeedbackBlock.SetColor(EmissionColorProperty, color * (emphasis * emissionScale));
                capRenderer.SetPropertyBlock(controlFeedbackBlock, materialIndex);
            }
        }

        /// <summary>Attempt the optical focus sweep.</summary>
        public bool PressFocus() => Evaluate(Mathf.Abs(Mathf.DeltaAngle(IndicatorAngle, TargetAngle)));

        /// <summary>Evaluate a pre-measured optical-counter focus attempt.</summary>
        bool Evaluate(float error)
        {
            // While solved or while the target is moving, attempts are rejected silently, with no
            // pulse or sound.
            if (IsSolved || IsTargetRelocating) return false;
            pulse = FocusPulseDuration;
            feedbackPulseRemaining = FocusPulseDuration;
            PlayAudio(CysaVik.WorkshopAudioCue.CubeInteractableClick);
            PlayAudio(CysaVik.WorkshopAudioCue.LensFocus);
            // Example: with one hit the tolerance is 10, so an error of 10 hits and 10.5 misses.
            if (error > InitialHitTolerance - HitToleranceReduction * Hits)
            {
                missFlashRemaining = MissFlashDuration;
                PlayAudio(CysaVik.WorkshopAudioCue.BeamBlocked);
                onMissed.Invoke();
                return false;
            }

            // The lamp index is the count before the increment, so the lamps light in order 0, 1
            // and 2.
            var lamp = Hits++;
            SetHitLamp(lamp);
            PlayAudio(CysaVik.WorkshopAudioCue.BeamReflect);
            CancelPointer();
            if (IsSolved)
            {
                CompletionFilament.Set(indicator, true);
                PlayAudio(CysaVik.WorkshopAudioCue.CrystalResonate);
                StopDialSpinAudio();
                onSolved.Invoke();
            }
            else
            {
                relocationStartAngle = TargetAngle;
                // Example: indicator at 300 plus an offset of 100 gives 400, which wraps to 40.
                relocationEndAngle = Mathf.Repeat(
                    IndicatorAngle + Random.Range(MinimumTargetOffset, MaximumTargetOffset),
                    FullTurnDegrees);
                relocationTime = 0f;
                IsTargetRelocating = true;
            }
            return true;
        }

        bool Hit(Vector2 point)
        {
            var camera = inputCamera != null ? inputCamera : Camera.main;
            if (camera == null) return false;
            var ray = camera.ScreenPointToRay(point);
            // Rays must travel against the press direction, meaning from the key side toward the
            // bed; rays from behind the panel are rejected.
            if (Vector3.Dot(ray.direction, panel.TransformDirection(axis)) >= 0f) return false;
            var hitCount = pointerRaycastBuffer.Cast(
                ray, Mathf.Infinity, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            var nearest = Mathf.Infinity;
            var found = false;
            // Returns true if any hit in the buffer is on the key's collider; hits on other
            // colliders are skipped.
            for (var hitIndex = 0; hitIndex < hitCount; hitIndex++)
            {
                var rayHit = pointerRaycastBuffer[hitIndex];
                if (rayHit.collider != capHit || rayHit.distance >= nearest) continue;
                nearest = rayHit.distance;
                found = true;
            }
            return found;
        }

        void Update()
        {
            // Advance runs before input, so an error measured at press time uses this frame's
            // angles.
            Advance(Time.deltaTime);
            UpdateDialSpinAudio();
            // While solved or relocating, any press is dropped and hover cleared, but feedback
            // still updates so the glow can fade out.
            if (IsSolved || IsTargetRelocating) { if (held) CancelPointer(); SetHovered(false); UpdateControlFeedback(); return; }
            if (!readMouse && !held) { SetHovered(false); UpdateControlFeedback(); return; }
            // With no mouse device present, pointer state is reset each frame.
            if (Mouse.current == null) { CancelPointer(); SetHovered(false); UpdateControlFeedback(); return; }

            var point = Mouse.current.position.ReadValue();
            var press = Mouse.current.leftButton.wasPressedThisFrame;
            var release = Mouse.current.leftButton.wasReleasedThisFrame;
            var holdButton = Mouse.current.leftButton.isPressed;

            if (press && readMouse)
            {
                // Only a press that lands on the key starts a hold. The error is captured now, so
                // the outcome depends on alignment at mouse-down rather than at release.
                held = Hit(point);
                dragged = false;
                start = point;
                pressError = Mathf.Abs(Mathf.DeltaAngle(IndicatorAngle, TargetAngle));
            }
            // Hover is shown only while nothing is held.
            SetHovered(readMouse && !held && Hit(point));

            if (held)
            {
                // If the button is up with no release event this frame, the press is dropped
                // instead of evaluated.
                if (!holdButton && !release) { CancelPointer(); UpdateControlFeedback(); return; }
                // A long optical-counter focus can legitimately hold the mouse
                // button for seconds. Time alone must not cancel that attempt.
                if ((start - point).sqrMagnitude >= PointerDeadzonePixels * PointerDeadzonePixels) dragged = true;
                if (release)
                {
                    held = false;
                    // Scores the press-time error, and only if the release is still over the key
                    // and the pointer did not drag.
                    if (!dragged && Hit(point)) Evaluate(pressError);
                }
            }
            UpdateControlFeedback();
        }

        void SetHovered(bool value)
        {
            // The hover cue plays only on the change from not hovered to hovered.
            if (value && !hovered) PlayAudio(CysaVik.WorkshopAudioCue.CubeInteractableHover);
            hovered = value;
        }

        void PlayAudio(CysaVik.WorkshopAudioCue cue)
        {
            var audio = CysaVik.WorkshopAudioManager.Instance;
            // Without an audio manager, cues are skipped silently.
            if (audio != null) audio.PlayOneShotAtPosition(cue, transform.position);
        }

        void UpdateDialSpinAudio()
        {
            // While unsolved, a loop that failed to start is tried again on the next frame.
            if (finaleStarted || IsSolved) { StopDialSpinAudio(); return; }
            if (opticalDialLoopActive) return;
            var audio = CysaVik.WorkshopAudioManager.Instance;
            if (audio != null)
                opticalDialLoopActive = audio.StartLoopAtPosition(
                    OpticalDialLoopKey, CysaVik.WorkshopAudioCue.OpticalDialSpinLoop,
                    transform.position, OpticalDialLoopFadeDuration);
        }

        void StopDialSpinAudio()
        {
            if (!opticalDialLoopActive) return;
            var audio = CysaVik.WorkshopAudioManager.Instance;
            if (audio != null) audio.StopLoop(OpticalDialLoopKey, OpticalDialLoopFadeDuration);
            opticalDialLoopActive = false;
        }

        public void StopPuzzleAudioForEnding()
        {
            // Latches for good, so UpdateDialSpinAudio never restarts the loop after the ending
            // begins.
            finaleStarted = true;
            StopDialSpinAudio();
        }

        public void CancelPointer()
        {
            held = dragged = false;
            SetHovered(false);
            start = Vector2.zero;
            // Returns the key to rest at once; Advance may push it in again while a press pulse
            // remains.
            if (cap != null) cap.localPosition = capRest;
        }

        void OnDisable()
        {
            StopDialSpinAudio();
            CancelPointer();
            // Clears the renderer property blocks so the target and key go back to their plain
            // materials.
            if (targetRenderer != null) targetRenderer.SetPropertyBlock(null);
            if (capRenderer != null) capRenderer.SetPropertyBlock(null);
        }

        /// <summary>
        /// Losing focus or pausing drops the press so a release missed in the meantime cannot
        /// trigger an attempt.
        /// </summary>
        void OnApplicationFocus(bool hasFocus) { if (!hasFocus) CancelPointer(); }
        void OnApplicationPause(bool paused) { if (paused) CancelPointer(); }
    }
}
