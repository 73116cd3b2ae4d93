/*
 * Runs the workshop's timed camera and cube transitions as Unity coroutines and routes pointer
 * input while the cube is in hand. The wake-up routines animate eyelids, blur, fade and the camera
 * rising to the seated mark. The pickup, face-alignment and return-to-desk routines move camera
 * and cube over unscaled time using the shared quintic easing. Each camera or cube loop runs only
 * while the flow state it was started under still holds, and it holds without advancing while
 * isPaused. Input handlers choose a pointer capture mode on press and keep routing to it until
 * release, when FocusFace starts AlignCubeToFace in transitionRoutine.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace CysaVik
{
    public sealed partial class WorkshopGameFlow
    {
        private IEnumerator AnimateEyelids(float target, float duration, float targetBlurAmount)
        {
            // Starting values are captured so the animation blends from wherever eyelids and blur
            // currently are, even if an earlier animation stopped midway.
            float start = eyelidAmount;
            float startBlur = wakeBlurAmount;
            float elapsed = 0f;
            while (elapsed < duration)
            {
                // Clamping makes the last step land exactly on duration, so progress reaches 1.
                // Unscaled time keeps the animation running while Time.timeScale is zero. A zero
                // or negative duration skips the loop and snaps straight to the targets.
                elapsed = Mathf.Min(duration, elapsed + Time.unscaledDeltaTime);
                float progress = SmoothProgress(elapsed / duration);
                eyelidAmount = Mathf.Lerp(start, target, progress);
                SetWakeBlurAmount(Mathf.Lerp(startBlur, targetBlurAmount, progress));
                yield return null;
            }
            eyelidAmount = target;
            SetWakeBlurAmount(targetBlurAmount);
        }

        private IEnumerator PipBootSequence()
        {
            if (pipScreen == null) yield break;
            // Four power-on stages, 0 to 3 inclusive, each followed by a realtime wait: 4 × 0.45 =
            // 1.8 s normally, or 4 × 0.08 = 0.32 s with reduced motion.
            for (int stage = 0; stage <= 3; stage++)
            {
                pipScreen.ShowPowerOn(stage);
                yield return new WaitForSecondsRealtime(reducedMotion ? 0.08f : 0.45f);
            }
        }

        private IEnumerator FadeTo(float target, float duration)
        {
            float start = fadeAmount;
            float elapsed = 0f;
            while (elapsed < duration)
            {
                // Unlike AnimateEyelids, elapsed is not clamped here, so Clamp01 keeps the
                // overshooting final frame from passing the target. The fade is linear, with no
                // easing.
                elapsed += Time.unscaledDeltaTime;
                fadeAmount = Mathf.Lerp(start, target, Mathf.Clamp01(elapsed / duration));
                yield return null;
            }
            fadeAmount = target;
        }

        /// <summary>
        /// Because input is clamped, callers can pass phases below 0 or above 1 and get 0 or 1; the
        /// delayed recline phase and the roll phase rely on this.
        /// </summary>
        private static float SmoothProgress(float progress)
        {
            // Ease in without launching, out without snapping; preserves zero first derivative at both ends.
            float p = Mathf.Clamp01(progress);
            // Quintic 6p⁵ − 15p⁴ + 10p³. For example, p = 0.25 gives about 0.104, p = 0.5 gives
            // exactly 0.5, and p = 0.75 gives about 0.896.
            return p * p * p * (p * (p * 6f - 15f) + 10f);
        }

        private IEnumerator RiseAndReclineCamera(bool refocusDuringTransition)
        {
            Vector3 startPosition = mainCamera.transform.position;
            Quaternion startRotation = mainCamera.transform.rotation;
            Vector3 endPosition = seatedMark.position;
            Quaternion endRotation = seatedMark.rotation;
            Vector3 startEuler = startRotation.eulerAngles;
            Vector3 endEuler = endRotation.eulerAngles;
            // DeltaAngle maps the Euler z into −180..180, so 350° becomes −10° and roll blends the
            // short way.
            float startRoll = Mathf.DeltaAngle(0f, startEuler.z);
            float endRoll = Mathf.DeltaAngle(0f, endEuler.z);
            // Unity applies Euler z first, so post-multiplying by the inverse roll about local
            // forward strips roll exactly. Slerp then handles only yaw and pitch, and roll is
            // blended on its own schedule.
            Quaternion unrolledStart = startRotation * Quaternion.AngleAxis(-startRoll, Vector3.forward);
            Quaternion unrolledEnd = endRotation * Quaternion.AngleAxis(-endRoll, Vector3.forward);
            // Reduced motion uses ReducedWakeDuration. Otherwise wakeRiseDuration is used, but it
            // is never allowed to be shorter than the reduced duration.
            float duration = reducedMotion ? ReducedWakeDuration : Mathf.Max(ReducedWakeDuration, wakeRiseDuration);
            // Negative heights are treated as zero. Reduced motion keeps 30% of the lift, so 0.2
            // becomes 0.06.
            float lift = Mathf.Max(0f, wakeLiftHeight) * (reducedMotion ? 0.3f : 1f);
            // The clamp keeps 1 − delay at 0.2 or more, so the recline-phase division below can
            // never divide by zero.
            float delay = Mathf.Clamp(wakeReclineDelay, 0.1f, 0.8f);
            float startBlur = wakeBlurAmount;
            float elapsed = 0f;
            // If something moves the flow out of Waking, the loop stops and the camera is left
            // where it is, with no final snap.
            while (elapsed < duration && state == FlowState.Waking)
            {
                // While paused, elapsed does not advance, so the motion resumes from the same
                // point.
                if (isPaused) { yield return null; continue; }
                elapsed = Mathf.Min(duration, elapsed + Time.unscaledDeltaTime);
                float progress = elapsed / duration;
                // Rise first; only a small overlap makes the body feel connected.
                float risePhase = SmoothProgress(progress);
                // Example with delay 0.3: at progress 0.3 or less the phase clamps to 0. At
                // progress 0.65 it is 0.35 / 0.7 = 0.5, which eases to 0.5. Horizontal travel
                // therefore starts late and still ends at progress 1.
                float reclinePhase = SmoothProgress((progress - delay) / (1f - delay));
                Vector3 position = Vector3.Lerp(startPosition, endPosition, reclinePhase);
                // Height follows the earlier rise phase instead of the recline phase. The sine
                // term adds lift that peaks at risePhase 0.5 and is zero at both ends, so the
                // camera briefly rises above the straight path.
                position.y = Mathf.Lerp(startPosition.y, endPosition.y, risePhase)
                    + lift * Mathf.Sin(Mathf.PI * risePhase);

                Quaternion orientation = Quaternion.Slerp(unrolledStart, unrolledEnd, risePhase);
                // Roll has its own timeline and is complete once progress reaches
                // WakeRollStraighteningEnd. After that, the clamp inside SmoothProgress holds it
                // at 1.
                float rollPhase = SmoothProgress(progress / WakeRollStraighteningEnd);
                float roll = Mathf.LerpAngle(startRoll, endRoll, rollPhase);

                mainCamera.transform.SetPositionAndRotation(
                    position,
                    orientation * Quaternion.AngleAxis(roll, Vector3.forward));
                // Blur is driven here only when asked; otherwise it is left at whatever the caller
                // set.
                if (refocusDuringTransition) SetWakeBlurAmount(Mathf.Lerp(startBlur, 0f, risePhase));
                yield return null;
            }
            if (state == FlowState.Waking)
            {
                // Applies the mark's exact pose instead of the recomposed unrolled orientation
                // plus roll.
                mainCamera.transform.SetPositionAndRotation(endPosition, endRotation);
                if (refocusDuringTransition) SetWakeBlurAmount(0f);
            }
        }

        private void SetCameraPose(Transform mark)
        {
            // Does nothing if either the mark or the camera is missing.
            if (mark != null && mainCamera != null) mainCamera.transform.SetPositionAndRotation(mark.position, mark.rotation);
        }

        private void HandlePickupInput()
        {
            Vector2 pointerPosition;
            bool pointerStarted, pointerEnded;
            // Nothing happens on a frame where ReadPointer reports no usable pointer.
            if (!ReadPointer(out pointerPosition, out pointerStarted, out pointerEnded, false)) return;
            // Only a fresh press that is not over the interface and hits the cube starts a pickup.
            if (pointerStarted && !PointerOverInterface(pointerPosition)
                && HitAnyCube(pointerPosition))
            {
                PlayAudio(WorkshopAudioCue.CubePickup);
                ClearPointerCapture();
                ClearTutorialPickupHighlight();
                tutorialGuideStep = TutorialGuideStep.None;
                // Pickup interrupts the opening sequence, its wait for a pickup, and any active
                // dialogue.
                if (openingRoutine != null)
                {
                    StopCoroutine(openingRoutine);
                    openingRoutine = null;
                }
                openingAwaitingPickup = false;
                StopActiveDialogue();
                freeRotationBlend = 1f;
                RefreshCubeGeometry();
                // State must be Inspecting before PickupCube starts, because that loop exits as
                // soon as the state is anything else.
                state = FlowState.Inspecting;
                cameraTransition = true;
                SetFocusEffect(true);
                SetInputOwnership();
                if (cubeOrbit != null) cubeOrbit.SetExternalRotationControl(false);
                // firstPickup latches, so PICKUP_01 plays only on the first pickup. PickupCube
                // also reads it to decide whether to start the introduction.
                if (!firstPickup)
                {
                    firstPickup = true;
                    BeginCueNow("PICKUP_01", Vesper.PipPixelScreen.Mood.Surprised);
                }
                transitionRoutine = StartCoroutine(PickupCube());
            }
        }

        private IEnumerator PickupCube()
        {
            Vector3 startCenter = CubeWorldCenter;
            Quaternion startRotation = cube.rotation;
            Vector3 startCameraPosition = mainCamera.transform.position;
            Vector3 heldCameraPosition;
            // The held target is computed once from the starting rotation. startRotation is passed
            // every frame, so the cube keeps its orientation throughout the lift.
            Vector3 heldCenter = GetHeldCenter(startRotation, false, out heldCameraPosition);
            float duration = reducedMotion ? 0.24f : 0.62f;
            float elapsed = 0f;
            while (elapsed < duration && state == FlowState.Inspecting)
            {
                if (isPaused) { yield return null; continue; }
                elapsed = Mathf.Min(duration, elapsed + Time.unscaledDeltaTime);
                float progress = SmoothProgress(elapsed / duration);
                RefreshCubeGeometry();
                // The camera follows an arc upward by PickupCameraArcHeight × sin(π·progress),
                // which is zero at both ends.
                mainCamera.transform.position = Vector3.Lerp(startCameraPosition, heldCameraPosition, progress)
                    + Vector3.up * (PickupCameraArcHeight * Mathf.Sin(Mathf.PI * progress));
                Vector3 center = Vector3.Lerp(startCenter, heldCenter, progress)
                    + Vector3.up * (Mathf.Max(0f, pickupArcHeight) * Mathf.Sin(Mathf.PI * progress));
                // Table clearance grows from 0 to heldTableClearance along the same eased
                // progress.
                PlaceCubeAtCenter(center, startRotation, heldTableClearance * progress);
                yield return null;
            }
            // If another transition changed the state, this routine quits without snapping and
            // leaves that transition in charge.
            if (state != FlowState.Inspecting) yield break;
            RefreshCubeGeometry();
            mainCamera.transform.position = heldCameraPosition;
            PlaceCubeAtCenter(heldCenter, startRotation, heldTableClearance);
            // Cleared before FocusFace so its StopCoroutine call does not target this coroutine;
            // FocusFace then stores the alignment coroutine here.
            transitionRoutine = null;
            // Snaps to whichever face already points most toward the camera at the cube's current
            // rotation.
            FocusFace(NearestFace(cube.rotation));
            // The pickup introduction is started at most once, and only after the first pickup has
            // completed.
            if (firstPickup && !pickupIntroductionStarted)
            {
                pickupIntroductionStarted = true;
                pickupDialogueRoutine = StartCoroutine(PickupIntroductionSequence());
            }
        }

        private bool TryBeginPaperErasing()
        {
            // During the opening tutorial, erasing is only allowed at the Paper step.
            if (openingTutorialActive && tutorialGuideStep != TutorialGuideStep.Paper) return false;
            // Erasing needs the Calculator face focused, with no pointer held or captured and the
            // paper idle.
            if (state != FlowState.FaceFocused || currentFace != Face.Calculator || writingPaper == null
                || heldPointer || pointerCapture != PointerCapture.None || IsPointerHeld()
                || writingPaper.IsWriting || writingPaper.IsErasing) return false;
            Vector2 erasingPosition;
            bool erasingStarted, erasingEnded;
            // Only a press that began this frame can start erasing.
            if (!ReadPointer(out erasingPosition, out erasingStarted, out erasingEnded, true) || !erasingStarted) return false;
            // readMouse is set before the attempt and stays set even if TryBeginErasing refuses.
            writingPaper.readMouse = true;
            if (!writingPaper.TryBeginErasing(erasingPosition)) return false;
            // The calculator drops its pointer and stops reading the mouse, so the same press does
            // not also drive it.
            if (calculator != null)
            {
                calculator.CancelPointer();
                calculator.readMouse = false;
            }
            heldPointer = true;
            pointerCapture = PointerCapture.ErasingPaper;
            pointerDown = pointerLast = erasingPosition;
            pointerDragging = false;
            // Frame flags give the pointer to the writing paper and withhold it from the puzzles.
            writingPointerFrameAllowed = true;
            puzzlePointerFrameAllowed = false;
            return true;
        }

        private void HandlePaperErasingInput()
        {
            Vector2 pointerPosition;
            bool pointerStarted, pointerEnded;
            // A lost pointer, a state change or a face change all cancel the stroke.
            if (!ReadPointer(out pointerPosition, out pointerStarted, out pointerEnded, true)) { CancelInspectionPointer(); return; }
            if (writingPaper == null || state != FlowState.FaceFocused
                || currentFace != Face.Calculator)
            { CancelInspectionPointer(); return; }
            // These are reasserted every frame because other input paths may change them.
            writingPaper.readMouse = true;
            writingPointerFrameAllowed = true;
            puzzlePointerFrameAllowed = false;
            if (pointerEnded)
            {
                // An interrupted stroke must not paint a straight line to wherever the
                // release happened to occur, and a later click must not draw one back.
                writingPaper.ContinueErasing(pointerPosition);
                writingPaper.CancelErasing();
                ResetRouterPointer();
                writingPointerFrameAllowed = false;
                return;
            }
            // If the pointer is no longer held and no release event arrived, the stroke is
            // cancelled rather than finished.
            if (!IsPointerHeld(true))
            {
                CancelInspectionPointer();
                return;
            }
            writingPaper.ContinueErasing(pointerPosition);
            pointerLast = pointerPosition;
        }

        private void HandleInspectionInput()
        {
            // An erase in progress takes priority over every other route.
            if (pointerCapture == PointerCapture.ErasingPaper)
            {
                HandlePaperErasingInput();
                return;
            }
            if (TryBeginPaperErasing()) return;
            // At the tutorial's Rotation step only orbiting is allowed; face controls are skipped.
            if (openingTutorialActive && tutorialGuideStep == TutorialGuideStep.Rotation)
            {
                HandleOrbitInput();
                return;
            }
            // HandleOrbitInput returns true when it consumed the frame. A false return means the
            // press was refused and falls through to face controls.
            if (pointerCapture == PointerCapture.Orbit || (!heldPointer && !IsPointerHeld()))
            {
                if (HandleOrbitInput()) return;
            }
            Vector2 pointerPosition;
            bool pointerStarted, pointerEnded;
            if (!ReadPointer(out pointerPosition, out pointerStarted, out pointerEnded, false)) { CancelInspectionPointer(); return; }
            if (pointerStarted)
            {
                // A press is ignored if something already holds the pointer, if it is over the
                // interface, or if it misses the cube.
                if (heldPointer || IsPointerHeld(true) || PointerOverInterface(pointerPosition)
                    || !HitAnyCube(pointerPosition)) return;
                // The FINAL_DIALS cue plays once, on a press on the Sanctum face after all panels
                // are solved and the final task has been presented.
                if (state == FlowState.FaceFocused && currentFace == Face.Sanctum
                    && AllPanelsSolved() && finalTaskPresented && !finalDialsCuePlayed
                    && HitFace(pointerPosition) == Face.Sanctum)
                {
                    finalDialsCuePlayed = true;
                    QueueDialogueCue("FINAL_DIALS", Vesper.PipPixelScreen.Mood.Curious,
                        135, 0f, Face.Sanctum, true);
                }
                // A press on an unsolved, released maze resumes suspended tilting and consumes the
                // press.
                if (mazeTiltSuspended && currentFace == Face.GravityMaze && maze != null
                    && maze.IsReleased && !maze.IsSolved
                    && HitFace(pointerPosition) == Face.GravityMaze)
                {
                    BeginMazeTilting();
                    return;
                }
                heldPointer = true;
                pointerDown = pointerLast = pointerPosition;
                // The face under the press is stored so the release can be checked against it.
                pointerDownFace = HitFace(pointerPosition);
                pointerCapture = PointerCapture.FaceControls;
                // Writing can start only on the Calculator face, and during the tutorial only at
                // the Paper step.
                if (state == FlowState.FaceFocused && currentFace == Face.Calculator
                    && writingPaper != null
                    && (!openingTutorialActive || tutorialGuideStep == TutorialGuideStep.Paper))
                {
                    writingPaper.readMouse = true;
                    if (writingPaper.TryBeginWriting(pointerPosition))
                    {
                        pointerCapture = PointerCapture.WritingPaper;
                        if (calculator != null)
                        {
                            calculator.CancelPointer();
                            calculator.readMouse = false;
                        }
                    }
                }
            }
            if (!heldPointer) return;
            // Press over one puzzle and continue over another, or during a nested wheel drag,
            // still belongs to the captured control. Do not route a live drag to the receiver
            // hidden behind it, and do not treat drag movement as browsing the cube.
            if (pointerCapture == PointerCapture.FaceControls)
            {
                // Capture is upgraded once a nested control starts dragging, so later frames stay
                // routed to it.
                if (pressure != null && pressure.IsDragging) pointerCapture = PointerCapture.PressureWheel;
                else if (writingPaper != null && writingPaper.IsWriting)
                    pointerCapture = PointerCapture.WritingPaper;
            }
            writingPointerFrameAllowed = pointerCapture == PointerCapture.WritingPaper;
            // Puzzles receive the pointer only while a face is focused and the paper is not
            // writing.
            puzzlePointerFrameAllowed = state == FlowState.FaceFocused && !writingPointerFrameAllowed;
            pointerLast = pointerPosition;
            // A pointer that is no longer held without a release event is treated as cancelled.
            if (!pointerEnded && !IsPointerHeld()) { CancelInspectionPointer(); return; }
            if (!pointerEnded) return;
            if (pointerCapture == PointerCapture.WritingPaper && writingPaper != null)
            {
                // The last writing segment is extended to the release point before the router is
                // reset.
                writingPaper.ContinueWriting(pointerPosition);
            }
            Face releaseFace = HitFace(pointerPosition);
            // Require release on the pressed puzzle.
            bool confirm = state == FlowState.Inspecting && pointerDownFace != Face.None
                && releaseFace == pointerDownFace;
            ResetRouterPointer();
            if (confirm) FocusFace(releaseFace);
        }

        private bool HandleOrbitInput()
        {
            // Outside the tutorial's Rotation step, input is swallowed by returning true, so the
            // caller does no further routing.
            if (openingTutorialActive && tutorialGuideStep != TutorialGuideStep.Rotation) return true;
            Vector2 pointerPosition;
            bool pointerStarted, pointerEnded;
            if (!ReadPointer(out pointerPosition, out pointerStarted, out pointerEnded, true)) { CancelInspectionPointer(); return true; }
            if (pointerStarted)
            {
                // The press is refused, returning false, if another control is busy or the press
                // misses the cube.
                if (heldPointer || IsPointerHeld()
                    || (pressure != null && pressure.IsDragging)
                    || (writingPaper != null && writingPaper.IsWriting)
                    || PointerOverInterface(pointerPosition) || !HitAnyCube(pointerPosition)) return false;
                // Puzzle pointers are cancelled before orbit takes capture, so no puzzle keeps a
                // stale press.
                CancelPuzzlePointers();
                heldPointer = true;
                pointerCapture = PointerCapture.Orbit;
                pointerDown = pointerLast = pointerPosition;
                pointerDragging = false;
                // The rotation at press time is recorded for the tutorial's rotation check on
                // release.
                tutorialRotationStart = cube != null ? cube.rotation : Quaternion.identity;
                RefreshCubeGeometry();
                orbitGeometryRadius = cubeGeometryRadius + 0.015f;
                orbitStartCenter = CubeWorldCenter;
                orbitStartCameraPosition = mainCamera.transform.position;
                orbitHeldCenter = GetHeldCenter(cube.rotation, false,
                    out orbitHeldCameraPosition);
                // Orbiting drops any focused face back to Inspecting and gives rotation control to
                // cubeOrbit.
                freeRotationBlend = 0f;
                state = FlowState.Inspecting;
                if (cubeOrbit != null) cubeOrbit.SetExternalRotationControl(true);
            }
            if (pointerCapture != PointerCapture.Orbit) return false;
            if (!pointerDragging)
            {
                Vector2 delta = pointerPosition - pointerDown;
                // The drag threshold is 36 squared pixels, which is 6 pixels. A move of (4, 4)
                // gives 32 and does not count; a move of (5, 4) gives 41 and starts a drag.
                if (delta.sqrMagnitude >= 36f)
                {
                    pointerDragging = true;
                    // Resetting pointerLast to the press point makes the first drag delta include
                    // the whole movement past the threshold.
                    pointerLast = pointerDown;
                    PlayAudio(WorkshopAudioCue.CubeFaceTurn);
                }
            }
            if (pointerDragging)
            {
                Vector2 delta = pointerPosition - pointerLast;
                // Without cubeOrbit, the fallback turns 0.25° per pixel about the camera's up and
                // right axes, but only once freeRotationBlend has reached 1.
                if (cubeOrbit != null) cubeOrbit.Rotate(delta, mainCamera);
                else if (freeRotationBlend >= 1f)
                    cube.rotation = Quaternion.AngleAxis(-delta.x * 0.25f, mainCamera.transform.up)
                        * Quaternion.AngleAxis(delta.y * 0.25f, mainCamera.transform.right) * cube.rotation;
            }
            pointerLast = pointerPosition;
            if (pointerEnded)
            {
                // With cubeOrbit, the rotation it is heading toward is used instead of the current
                // one.
                Quaternion released = cubeOrbit != null ? cubeOrbit.TargetRotation : cube.rotation;
                Face releasedNearest = NearestFace(released);
                // The tutorial counts a rotation only if the cube turned at least 24° from its
                // rotation at press time.
                if (openingTutorialActive && tutorialGuideStep == TutorialGuideStep.Rotation
                    && Quaternion.Angle(tutorialRotationStart, released) >= 24f)
                    tutorialRotationObserved = true;
                ResetRouterPointer();
                // Every release, including a click without a drag, snaps to the nearest face.
                FocusFace(releasedNearest);
            }
            else if (!IsPointerHeld(true)) CancelInspectionPointer();
            return true;
        }

        private Face NearestFace(Quaternion rotation)
        {
            // Scores each face by how closely its target's forward, carried into the candidate
            // rotation, points toward the camera. Faces without a target are skipped, the result
            // is None if none qualify, and a tie keeps the earlier face in FaceOrder.
            Vector3 towardPip = (mainCamera.transform.position - CubeWorldCenter).normalized;
            Face best = Face.None;
            float bestDot = float.NegativeInfinity;
            Quaternion inverse = Quaternion.Inverse(cube.rotation);
            foreach (Face face in FaceOrder)
            {
                if (!faceTargets.TryGetValue(face, out Transform target) || target == null) continue;
                // Converting to cube-local space first lets any hypothetical rotation be tested,
                // not just the current one.
                Vector3 current = inverse * target.forward;
                float score = Vector3.Dot(rotation * current, towardPip);
                if (score <= bestDot) continue;
                bestDot = score;
                best = face;
            }
            return best;
        }

        private void FocusFace(Face face)
        {
            // An unknown or missing face, including None, leaves everything unchanged.
            if (!faceTargets.TryGetValue(face, out Transform target) || target == null) return;
            Face previousFace = currentFace;
            // Explicit face changes outrank ordinary discovery chatter.
            if (previousFace != Face.None && previousFace != face && !successStarted
                && !failureStarted)
            {
                reactionQueue.RemoveAll(reaction => reaction.priority < 200);
                StopActiveDialogue();
            }
            ClearHoveredFaceControls();
            ClearPointerCapture();
            currentFace = face;
            // Per-face timers and maze trackers restart, so stuck and fast-movement measurements
            // begin fresh on each focus.
            faceFocusStartedAt = Time.unscaledTime;
            pressurePreviousFill = pressure != null ? pressure.Fill : 0f;
            mazeFastElapsed = 0f;
            mazeStuckElapsed = 0f;
            if (mazeBall != null) mazeBallLastPosition = mazeBall.position;
            mazeLastProgressAt = Time.unscaledTime;
            mazeTiltSuspended = false;
            state = FlowState.FaceFocused;
            cameraTransition = true;
            SetFocusEffect(true);
            SetInputOwnership();
            // Discovery cues are suppressed during the tutorial. A first visit queues the face's
            // discovery cue. Returning to the Calculator from another face after some puzzle
            // progress queues RETURN_PIP.
            if (!openingTutorialActive)
            {
                if (discoveredFaces.Add(face))
                    QueueFaceDiscovery(face);
                else if (face == Face.Calculator && previousFace != Face.Calculator
                    && HasPuzzleProgress())
                    QueueDialogueCue("RETURN_PIP", Vesper.PipPixelScreen.Mood.Happy,
                        10, 90f, Face.Calculator);
            }
            if (cubeOrbit != null) cubeOrbit.SetExternalRotationControl(false);
            // Any running pickup or alignment is stopped, so only one alignment drives the cube.
            if (transitionRoutine != null) StopCoroutine(transitionRoutine);
            transitionRoutine = StartCoroutine(AlignCubeToFace(face));
        }

        private IEnumerator AlignCubeToFace(Face face)
        {
            if (!faceTargets.TryGetValue(face, out Transform target) || target == null) yield break;
            PlayAudio(WorkshopAudioCue.CubeFaceSnap);
            Vector3 startCenter = CubeWorldCenter;
            Quaternion startRotation = cube.rotation;
            // The face target's rotation expressed in the cube's local space.
            Quaternion faceLocal = Quaternion.Inverse(cube.rotation) * target.rotation;
            // A rotation looking back toward the camera, with the camera's up.
            Quaternion cameraRotation = Quaternion.LookRotation(-mainCamera.transform.forward, mainCamera.transform.up);
            // Chosen so that desired × faceLocal equals cameraRotation, which puts the face target
            // facing the camera with its up matching the camera's up.
            Quaternion desiredCubeRotation = cameraRotation * Quaternion.Inverse(faceLocal);
            RefreshCubeGeometry();
            // The orbit radius only grows here; it is never reduced.
            orbitGeometryRadius = Mathf.Max(orbitGeometryRadius, cubeGeometryRadius + 0.015f);
            Vector3 startCameraPosition = mainCamera.transform.position;
            Vector3 heldCameraPosition;
            lockedHeldCenter = GetHeldCenter(desiredCubeRotation, true, out heldCameraPosition);
            float duration = reducedMotion ? 0.24f : Mathf.Max(0.24f, faceLockDuration);
            float elapsed = 0f;
            while (elapsed < duration && state == FlowState.FaceFocused)
            {
                if (isPaused) { yield return null; continue; }
                elapsed = Mathf.Min(duration, elapsed + Time.unscaledDeltaTime);
                float progress = SmoothProgress(elapsed / duration);

                Quaternion rotation = Quaternion.Slerp(startRotation, desiredCubeRotation, progress);
                RefreshCubeGeometry();
                // The camera's arc follows its own up axis rather than world up, unlike the pickup
                // arc.
                mainCamera.transform.position = Vector3.Lerp(startCameraPosition, heldCameraPosition, progress)
                    + mainCamera.transform.up * (FocusCameraArcHeight * Mathf.Sin(Mathf.PI * progress));
                Vector3 center = Vector3.Lerp(startCenter, lockedHeldCenter, progress);
                // Clearance stays at its full held value for the whole alignment.
                PlaceCubeAtCenter(center, rotation, heldTableClearance);
                yield return null;
            }
            if (state != FlowState.FaceFocused) yield break;
            RefreshCubeGeometry();
            mainCamera.transform.position = heldCameraPosition;
            PlaceCubeAtCenter(lockedHeldCenter, desiredCubeRotation,
                heldTableClearance);
            // Re-read from the cube, so the stored center is the placed one rather than the
            // requested one.
            lockedHeldCenter = CubeWorldCenter;
            // Syncing the orbit target stops cubeOrbit from pulling the cube back toward an older
            // rotation.
            if (cubeOrbit != null) cubeOrbit.SetTargetRotation(cube.rotation);
            // Only once the motion is done are cameraTransition cleared and input ownership
            // recomputed.
            cameraTransition = false;
            transitionRoutine = null;
            SetInputOwnership();
        }

        private void QueueFaceDiscovery(Face face)
        {
            // Returns early during the tutorial. The Calculator has no case, so it gets no
            // discovery cue.
            if (openingTutorialActive) return;
            switch (face)
            {
                case Face.PowerRouting:
                    QueueDialogueCue("ROUTING_ENTER", Vesper.PipPixelScreen.Mood.Curious, 135, 0f, face, true);
                    // The routing timestamp is recorded between the two routing cues.
                    routingStartQueuedAt = Time.unscaledTime;
                    QueueDialogueCue("ROUTING_START", Vesper.PipPixelScreen.Mood.Curious, 135, 0f, face, true);
                    break;
                case Face.PressureRegulator:
                    QueueDialogueCue("PRESSURE_ENTER", Vesper.PipPixelScreen.Mood.Curious, 135, 0f, face, true);
                    break;
                case Face.OpticalIndex:
                    QueueDialogueCue("OPTICS_ENTER", Vesper.PipPixelScreen.Mood.Curious, 135, 0f, face, true);
                    break;
                case Face.GravityMaze:
                    QueueDialogueCue("MAZE_ENTER", Vesper.PipPixelScreen.Mood.Excited, 135, 0f, face, true);
                    break;
                case Face.Sanctum:
                    // FINAL_EARLY plays only if the Sanctum is reached before every panel is
                    // solved.
                    if (!AllPanelsSolved() && !finalEarlyCuePlayed)
                    {
                        // One early remark only; nothing repeats if curiosity returns here.
                        finalEarlyCuePlayed = true;
                        QueueDialogueCue("FINAL_EARLY", Vesper.PipPixelScreen.Mood.Curious, 135, 0f, face, true);
                    }
                    break;
            }
        }

        private void ReturnToSeated()
        {
            ClearPointerCapture();
            if (transitionRoutine != null) StopCoroutine(transitionRoutine);
            // State becomes Seated before ReturnCubeToDesk starts, since that loop runs only while
            // Seated. Any pickup or alignment loop also exits because the state is no longer
            // theirs.
            state = FlowState.Seated;
            currentFace = Face.None;
            cameraTransition = true;
            SetFocusEffect(false);
            SetInputOwnership();
            if (cubeOrbit != null) cubeOrbit.SetExternalRotationControl(false);
            PlayAudio(WorkshopAudioCue.CubeDrop);
            transitionRoutine = StartCoroutine(ReturnCubeToDesk());
        }

        private IEnumerator ReturnCubeToDesk()
        {
            Vector3 startCenter = CubeWorldCenter;
            // The rest center is the rest position plus the center offset rotated by the rest
            // rotation.
            Vector3 restCenter = cubeRestPosition + cubeRestRotation * cubeCenterOffset;
            Quaternion startRotation = cube.rotation;
            Vector3 startCameraPosition = mainCamera.transform.position;
            Quaternion startCameraRotation = mainCamera.transform.rotation;
            // Without a seated mark, the camera keeps its current pose.
            Vector3 seatedCameraPosition = seatedMark != null ? seatedMark.position : startCameraPosition;
            Quaternion seatedCameraRotation = seatedMark != null ? seatedMark.rotation : startCameraRotation;
            float duration = reducedMotion ? 0.24f : 0.58f;
            float elapsed = 0f;
            while (elapsed < duration && state == FlowState.Seated)
            {
                if (isPaused) { yield return null; continue; }
                elapsed = Mathf.Min(duration, elapsed + Time.unscaledDeltaTime);
                float progress = SmoothProgress(elapsed / duration);
                Quaternion rotation = Quaternion.Slerp(startRotation, cubeRestRotation, progress);
                Vector3 center = Vector3.Lerp(startCenter, restCenter, progress);
                mainCamera.transform.SetPositionAndRotation(
                    Vector3.Lerp(startCameraPosition, seatedCameraPosition, progress)
                    + Vector3.up * (PickupCameraArcHeight * Mathf.Sin(Mathf.PI * progress)),
                    Quaternion.Slerp(startCameraRotation, seatedCameraRotation, progress));
                center += Vector3.up * (Mathf.Max(0f, pickupArcHeight) * Mathf.Sin(Mathf.PI * progress));
                RefreshCubeGeometry();
                // Clearance shrinks from the held value to 0 as the cube lands.
                PlaceCubeAtCenter(center, rotation, heldTableClearance * (1f - progress));
                // Syncing transforms lets physics queries in the same frame see the moved
                // colliders.
                Physics.SyncTransforms();
                yield return null;
            }
            if (state != FlowState.Seated) yield break;
            // Rest scale is restored only once the motion has completed.
            cube.localScale = cubeRestScale;
            RefreshCubeGeometry();
            PlaceCubeAtCenter(restCenter, cubeRestRotation, 0f);
            mainCamera.transform.SetPositionAndRotation(seatedCameraPosition, seatedCameraRotation);
            // The orbit target is synced to the resting rotation, so later orbiting starts from
            // the cube's actual pose.
            if (cubeOrbit != null) cubeOrbit.SetTargetRotation(cube.rotation);
            cameraTransition = false;
            transitionRoutine = null;
            Physics.SyncTransforms();
            SetInputOwnership();
        }
    }
}
