/*
 * Handles the workshop's puzzle outcome events and runs the victory ending. Pressure and optics
 * failures record a failed attempt and queue a reaction cue, and a maze release freezes the maze
 * simulation and may start tilting. A vault unlock shuts gameplay down and starts a chain of
 * coroutines: it blacks out the workshop, waits for the vault to open, lifts the capsule out in
 * front of the camera for drag-to-rotate inspection, closes the hatch while spinning the cube,
 * sets the cube on the desk, then fades out and restarts. Shared flags such as successStarted,
 * cameraTransition and currentFace block re-entry and are followed by SetInputOwnership. Debug
 * entry points force either ending or shorten the countdown, and a tutorial coroutine steps
 * through guided tasks before the timer starts.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;
using TMPro;
using Vesper;

namespace CysaVik
{
    public sealed partial class WorkshopGameFlow : MonoBehaviour
    {
        /// <summary>
        /// Called when the pressure puzzle overheats: records a failed attempt and replaces any
        /// pending overheat warning with the failure cue.
        /// </summary>
        private void OnPressureOverheated()
        {
            // The warning is disarmed and removed from both the queue and the active line, so a
            // stale hot warning cannot play after the failure has been announced.
            pressureHotCueArmed = false;
            reactionQueue.RemoveAll(reaction => reaction.key == "PRESSURE_HOT");

            if (activeReactionKey == "PRESSURE_HOT")
                StopActiveDialogue();

            TriggerJuicyFeedback(new Color(1f, 0.22f, PickupCameraArcHeight), 0.88f, 0.42f);
            RegisterUnsuccessfulAttempt();
            QueueFailureCue("PRESSURE_FAIL", PipPixelScreen.Mood.Surprised, Face.PressureRegulator);
        }

        private void OnOpticsMissed()
        {
            TriggerJuicyFeedback(new Color(1f, HeldViewportCenterOffset, 0.025f), 0.62f, PauseCameraMotionScale);
            RegisterUnsuccessfulAttempt();

            // The counter is read before it is incremented, so the lines alternate: a count of 0
            // plays OPTICS_FAIL_A, 1 plays OPTICS_FAIL_B, and 2 plays A again.
            string cue = opticsFailureCount++ % 2 == 0
                ? "OPTICS_FAIL_A" : "OPTICS_FAIL_B";
            QueueFailureCue(cue, PipPixelScreen.Mood.Curious, Face.OpticalIndex);
        }

        /// <summary>
        /// Runs when the maze ball is released. It restarts the fast and stuck timers and the
        /// last-progress timestamp from this moment, then freezes the simulation.
        /// </summary>
        private void OnMazeReleased()
        {
            PlayAudio(WorkshopAudioCue.MazeGate);
            TriggerJuicyFeedback(new Color(0.30f, 0.88f, 1f), 0.42f, 0.3f);
            mazeFastElapsed = 0f;
            mazeStuckElapsed = 0f;
            // The timestamp uses the unscaled clock, like the other timing in this flow, so
            // time-scale changes do not skew it.
            mazeLastProgressAt = Time.unscaledTime;

            if (mazeBall != null)
                mazeBallLastPosition = mazeBall.position;

            if (maze != null)
                maze.SetSimulationPaused(true);

            // Tilting only begins while the player is looking at the gravity maze face and nothing
            // else is in progress (no pause, camera move or ending). Otherwise the simulation
            // simply stays paused.
            if (!isPaused && !cameraTransition && !successStarted
                && state == FlowState.FaceFocused
                && currentFace == Face.GravityMaze)
            {
                BeginMazeTilting();
            }

            // Two lines are queued one after the other for the gravity maze face, with identical
            // remaining arguments.
            QueueDialogueCue("MAZE_RELEASE", PipPixelScreen.Mood.Curious,
                135, 0f, Face.GravityMaze, true, null);
            QueueDialogueCue("MAZE_FOLLOWUP", PipPixelScreen.Mood.Curious,
                135, 0f, Face.GravityMaze, true, null);
        }

        /// <summary>
        /// Entry point of the win path. The early return means a second unlock event, or one that
        /// arrives after a failure has started, does nothing.
        /// </summary>
        private void OnVaultUnlockStarted()
        {
            if (successStarted || failureStarted) return;
            // Dialogue, the clue coroutine and the tutorial flags are cleared first, so none of
            // them can start lines or hold input during the ending.
            ClearQueuedAndActiveDialogue();

            if (clueDialogueRoutine != null)
            {
                StopCoroutine(clueDialogueRoutine);
                clueDialogueRoutine = null;
            }

            openingTutorialActive = false;
            openingAwaitingPickup = false;

            // Puzzle audio is stopped and the maze frozen so gameplay sounds do not overlap the
            // victory stinger and music.
            if (pressure != null) pressure.StopPuzzleAudioForEnding();
            if (optics != null) optics.StopPuzzleAudioForEnding();
            if (maze != null) maze.SetSimulationPaused(true);

            TriggerJuicyFeedback(new Color(0.20f, 1f, 0.42f), 1f, 0.55f);
            // SetCubeDownForEnding reads successStarted later to choose the rest rotation over a
            // face-facing one.
            successStarted = true;
            PlayAudio(WorkshopAudioCue.SuccessStinger);
            WorkshopAudioManager.Instance?.CrossfadeMusic(
                WorkshopAudioCue.EndingVictoryMusic, 1.2f);
            timerRunning = false;
            // vaultOpened is cleared here and set true only by OnVaultOpened, which
            // WinEndingSequence waits on.
            vaultOpened = false;
            currentFace = Face.None;
            ClearPointerCapture();
            // cameraTransition is raised before SetInputOwnership runs, and the vault stops
            // reading the mouse, so the player cannot drive the cube or vault during the ending.
            cameraTransition = true;
            SetInputOwnership();

            if (vault != null) vault.readMouse = false;

            // Any earlier ending coroutine is stopped, so only one ending sequence runs at a time.
            if (endingRoutine != null) StopCoroutine(endingRoutine);
            endingRoutine = StartCoroutine(WinEndingSequence());
        }

        /// <summary>
        /// Runs the scripted victory step by step. Each step waits for the previous one, including
        /// dialogue cues finishing, so reordering steps changes what overlaps on screen and in
        /// audio.
        /// </summary>
        private IEnumerator WinEndingSequence()
        {
            reactionQueue.Clear();
            StopActiveDialogue();

            yield return GlitchThenBlackoutWorkshop();
            yield return FlashEndingLightning(1.2f);

            // The vault is only authorized to open after the blackout and lightning. The loop
            // below then polls until OnVaultOpened has fired; a null vault skips that wait.
            if (vault != null)
                vault.SetOpeningAuthorized(true);

            BeginCueNow("FINAL_OPEN", PipPixelScreen.Mood.Surprised);
            yield return RampBoxLampLights();

            while (vault != null && !vaultOpened)
                yield return null;

            yield return WaitForDialogueCue("FINAL_OPEN");
            yield return new WaitForSecondsRealtime(0.55f);

            // With a capsule, it is extracted and shown with two reveal lines, and the extraction
            // also starts the vault closing. Without a capsule, the vault is closed here instead.
            if (capsule != null)
            {
                yield return ExtractCapsuleInFrontOfCamera();
                PlayAudio(WorkshopAudioCue.CapsuleReveal);
                BeginCueNow("WIN_REVEAL_01", PipPixelScreen.Mood.Surprised);
                yield return WaitForDialogueCue("WIN_REVEAL_01");
                BeginCueNow("WIN_REVEAL_02", PipPixelScreen.Mood.Curious);
                yield return WaitForDialogueCue("WIN_REVEAL_02");
            }
            else if (vault != null && vault.IsOpen)
            {
                StartCoroutine(CloseVaultAfterDelay());
            }

            // Whichever branch started the close, the cube is not moved until the hatch is neither
            // open nor closing.
            if (vault != null)
            {
                while (vault.IsOpen || vault.IsClosing) yield return null;
            }

            yield return SetCubeDownForEnding(EndingCubeSetDownDuration);
            BeginFinaleGreenFlashing();
            WorkshopAudioManager.Instance?.CrossfadeMusic(
                WorkshopAudioCue.EndingResolveMusic, WakeSlowEyeOpenDuration);
            PlayAudio(WorkshopAudioCue.EndingResolve);

            if (pipScreen != null)
                pipScreen.ShowFace(PipPixelScreen.Mood.Excited, false);

            // The presentation target starts at the pivot's current rotation so drag input begins
            // without a snap. With no pivot, presentation stays off.
            capsulePresentationTargetRotation = capsulePivot != null
                ? capsulePivot.rotation
                : Quaternion.identity;
            capsulePresentationActive = capsulePivot != null;
            BeginCueNow("WIN_SECURED", PipPixelScreen.Mood.Worried);
            yield return WaitForDialogueCue("WIN_SECURED");
            BeginCueNow("WIN_FRIEND", PipPixelScreen.Mood.Happy);
            // WIN_FRIEND gets at least seven real-time seconds of inspection; if the line runs
            // longer, the wait below covers the rest.
            float presentationElapsed = 0f;
            while (presentationElapsed < 7f)
            {
                presentationElapsed += Time.unscaledDeltaTime;
                yield return null;
            }
            yield return WaitForDialogueCue("WIN_FRIEND");
            capsulePresentationActive = false;
            capsulePresentationDragging = false;
            StopCapsuleSpinAudio();

            // After fading to black, the scene switches to the blackout Success state. The fade,
            // eyelid and blur values are zeroed while the screen is hidden, and a second FadeTo
            // covers the screen again before RestartGame.
            yield return FadeTo(1f, 1.15f);
            StartEndingAudioFadeOut();
            SetWorkshopBlackout();
            state = FlowState.Success;
            cameraTransition = false;
            currentFace = Face.None;
            fadeAmount = 0f;
            eyelidAmount = 0f;
            SetWakeBlurAmount(0f);
            ClearQueuedAndActiveDialogue();

            if (pipScreen != null)
                pipScreen.ShowFace(PipPixelScreen.Mood.Excited, false);

            SetInputOwnership();

            yield return new WaitForSecondsRealtime(7f);
            yield return FadeTo(1f, 1f);
            // This flag is set just before RestartGame so that restart can follow the post-victory
            // path.
            returnToMenuAfterVictory = true;
            RestartGame();
        }

        /// <summary>
        /// Carries the cube from its current pose to its desk spot while moving the camera to the
        /// seated mark over duration seconds. It exits at once if the cube or camera is missing.
        /// </summary>
        private IEnumerator SetCubeDownForEnding(float duration)
        {
            if (cube == null || mainCamera == null) yield break;
            // Geometry is cached on first use and refreshed otherwise, so CubeWorldCenter matches
            // the current pose and scale.
            if (!geometryReady) CacheCubeGeometry();
            else RefreshCubeGeometry();

            cameraTransition = true;
            currentFace = Face.None;
            // External rotation control is handed back so the orbit script holds no external
            // control while the scripted move runs.
            if (cubeOrbit != null) cubeOrbit.SetExternalRotationControl(false);
            cube.localScale = cubeRestScale;

            Vector3 sourceCenter = CubeWorldCenter;
            Quaternion sourceCubeRotation = cube.rotation;
            Vector3 sourceCameraPosition = mainCamera.transform.position;
            Quaternion sourceCameraRotation = mainCamera.transform.rotation;
            // Without a seated mark, the camera keeps its current pose.
            Vector3 targetCameraPosition = seatedMark != null
                ? seatedMark.position : sourceCameraPosition;
            Quaternion targetCameraRotation = seatedMark != null
                ? seatedMark.rotation : sourceCameraRotation;

            Vector3 deskCenter = cubeRestPosition
                + cubeRestRotation * (Vector3)cubeCenterOffset;
            // On a win the cube returns to its rest rotation; on a debug failure the Sanctum face
            // turns toward the seat; otherwise the Calculator face does.
            Quaternion deskRotation = successStarted
                ? cubeRestRotation
                : debugFailureRequested
                    ? GetFaceFacingRotation(Face.Sanctum, targetCameraPosition)
                    : GetFaceFacingRotation(Face.Calculator, targetCameraPosition);

            yield return MoveCubeForEnding(
                sourceCenter, deskCenter, sourceCubeRotation, deskRotation,
                sourceCameraPosition, sourceCameraRotation,
                targetCameraPosition, targetCameraRotation,
                GameplayCameraFieldOfView, duration);

            // The final pose is applied again after the tween. The orbit target is then set to it
            // so the orbit script does not pull the cube elsewhere.
            PlaceCubeAtCenter(deskCenter, deskRotation, 0f);
            PlayAudio(WorkshopAudioCue.CubeDrop);
            mainCamera.transform.SetPositionAndRotation(
                targetCameraPosition, targetCameraRotation);
            mainCamera.fieldOfView = GameplayCameraFieldOfView;
            if (capsulePivot != null)
            {
                capsulePivot.position = GetCapsuleCameraAnchor(
                    targetCameraPosition, targetCameraRotation);
            }
            if (cubeOrbit != null) cubeOrbit.SetTargetRotation(cube.rotation);
            cameraTransition = false;
            // SyncTransforms pushes the moved transforms to physics at once, so queries made this
            // frame see the new cube pose.
            Physics.SyncTransforms();
            SetInputOwnership();
        }

        /// <summary>
        /// Waits 0.24 s, then closes the vault only if it is still open. Opening authorization is
        /// revoked before the close starts, and the cube spins while the hatch shuts.
        /// </summary>
        private IEnumerator CloseVaultAfterDelay()
        {
            yield return new WaitForSecondsRealtime(0.24f);
            if (vault == null || !vault.IsOpen) yield break;
            vault.SetOpeningAuthorized(false);
            vault.BeginClosingForEnding();
            yield return SpinCubeLeftDuringHatchClose();
        }

        /// <summary>
        /// Turns the cube one full turn about world up over 1.8 s of eased progress. It pivots
        /// about the cube's geometric center rather than its transform origin.
        /// </summary>
        private IEnumerator SpinCubeLeftDuringHatchClose()
        {
            if (cube == null) yield break;
            if (!geometryReady) CacheCubeGeometry();
            else RefreshCubeGeometry();

            Vector3 boxCenter = CubeWorldCenter;
            Quaternion startingRotation = cube.rotation;
            float elapsed = 0f;
            while (elapsed < 1.8f)
            {
                elapsed = Mathf.Min(
                    1.8f,
                    elapsed + Time.unscaledDeltaTime);
                float eased = SmoothProgress(
                    elapsed / 1.8f);
                Quaternion rotation = Quaternion.AngleAxis(
                    360f * eased, Vector3.up) * startingRotation;
                // The origin sits at the center minus the rotated center offset, which keeps the
                // center fixed. Example: offset (0.1,0,0) at 90° yaw rotates to (0,0,-0.1), so the
                // origin moves to center + (0,0,0.1).
                cube.SetPositionAndRotation(
                    boxCenter - rotation * (Vector3)cubeCenterOffset,
                    rotation);
                yield return null;
            }

            // The 360° end pose is applied explicitly so the result does not depend on the easing
            // curve's value at 1; it equals the starting orientation.
            Quaternion finalRotation = Quaternion.AngleAxis(360f, Vector3.up)
                * startingRotation;
            cube.SetPositionAndRotation(
                boxCenter - finalRotation * (Vector3)cubeCenterOffset,
                finalRotation);
            if (cubeOrbit != null)
                cubeOrbit.SetTargetRotation(finalRotation);
            Physics.SyncTransforms();
        }

        /// <summary>
        /// Interpolates cube center and rotation, camera pose and field of view with one shared
        /// eased factor, so cube and camera arrive together.
        /// </summary>
        private IEnumerator MoveCubeForEnding(
            Vector3 startCenter,
            Vector3 targetCenter,
            Quaternion startCubeRotation,
            Quaternion targetCubeRotation,
            Vector3 startCameraPosition,
            Quaternion startCameraRotation,
            Vector3 targetCameraPosition,
            Quaternion targetCameraRotation,
            float targetFieldOfView,
            float duration)
        {
            float startFieldOfView = mainCamera.fieldOfView;
            float elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed = Mathf.Min(duration, elapsed + Time.unscaledDeltaTime);
                // The divisor is at least OrganicHeadHorizontalAmplitude, so a zero duration
                // cannot divide by zero. If duration is below that floor, progress stays under 1
                // and the assignments after the loop place everything at the targets.
                float eased = SmoothProgress(
                    elapsed / Mathf.Max(OrganicHeadHorizontalAmplitude, duration));
                Quaternion cubeRotation = Quaternion.Slerp(
                    startCubeRotation, targetCubeRotation, eased);
                // The hop is 0.045 × sin(eased × π): 0 at both ends and a peak of 0.045 units at
                // eased 0.5.
                Vector3 center = Vector3.Lerp(
                    startCenter, targetCenter, eased)
                    + Vector3.up * (0.045f * Mathf.Sin(eased * Mathf.PI));
                PlaceCubeAtCenter(center, cubeRotation, 0f);
                mainCamera.transform.SetPositionAndRotation(
                    Vector3.Lerp(startCameraPosition, targetCameraPosition, eased),
                    Quaternion.Slerp(startCameraRotation, targetCameraRotation, eased));
                mainCamera.fieldOfView = Mathf.Lerp(
                    startFieldOfView, targetFieldOfView, eased);
                // The capsule pivot follows the camera each frame so it stays at the viewing
                // anchor during the move.
                if (capsulePivot != null)
                {
                    capsulePivot.position = GetCapsuleCameraAnchor(
                        mainCamera.transform.position,
                        mainCamera.transform.rotation);
                }
                yield return null;
            }

            PlaceCubeAtCenter(targetCenter, targetCubeRotation, 0f);
            mainCamera.transform.SetPositionAndRotation(
                targetCameraPosition, targetCameraRotation);
            mainCamera.fieldOfView = targetFieldOfView;
            if (capsulePivot != null)
            {
                capsulePivot.position = GetCapsuleCameraAnchor(
                    targetCameraPosition, targetCameraRotation);
            }
            Physics.SyncTransforms();
        }

        /// <summary>
        /// Returns the cube rotation that turns the given face toward a position, in yaw only. It
        /// falls back to the rest rotation when the cube, camera or face target is missing.
        /// </summary>
        private Quaternion GetFaceFacingRotation(
            Face face, Vector3 playerPosition)
        {
            if (cube == null || mainCamera == null
                || !faceTargets.TryGetValue(face, out Transform target)
                || target == null)
            {
                return cubeRestRotation;
            }

            // The offset is flattened onto the ground plane. If the position is almost straight
            // above the cube center, the camera's flattened backward vector is used, and world
            // forward as a last resort.
            Vector3 playerOffset = Vector3.ProjectOnPlane(
                playerPosition - CubeWorldCenter, Vector3.up);
            if (playerOffset.sqrMagnitude < 9.999999e-09f)
            {
                playerOffset = Vector3.ProjectOnPlane(
                    -mainCamera.transform.forward, Vector3.up);
            }
            if (playerOffset.sqrMagnitude < 9.999999e-09f) playerOffset = Vector3.forward;

            // The cube orbit script works in face-local space. This finds the
            // same face-local correction used by the pickup view, then aims it
            // at the player's seat instead of toward the camera's current yaw.
            Quaternion faceToCube = Quaternion.Inverse(cube.rotation)
                * target.rotation;
            // LookRotation gives the rotation the face should have; multiplying by the inverse
            // face-to-cube offset turns that into the cube rotation that places the face there.
            return Quaternion.LookRotation(
                playerOffset.normalized, Vector3.up)
                * Quaternion.Inverse(faceToCube);
        }

        /// <summary>
        /// Lifts the capsule, pushes it out through the Sanctum face, reparents it under a new
        /// pivot at its render center, and glides that pivot to the camera anchor. It uses cube and
        /// mainCamera without null checks.
        /// </summary>
        private IEnumerator ExtractCapsuleInFrontOfCamera()
        {
            Vector3 capsuleRest = capsule.position;
            Quaternion startRotation = capsule.rotation;
            // Lift height scales with the cube's vertical world scale, floored at 0.1; for
            // example, a scale of 2 gives a 0.2-unit lift.
            Vector3 lifted = capsuleRest +
                Vector3.up * (0.1f
                    * Mathf.Max(0.1f, cube.lossyScale.y));
            yield return MoveCapsule(
                capsuleRest, lifted, startRotation, startRotation,
                CapsuleLiftDuration);

            // Detaching with world position kept preserves the capsule's pose as it leaves the
            // cube hierarchy.
            capsule.SetParent(null, true);
            Transform sanctum;
            float horizontalScale = Mathf.Max(0.1f, cube.lossyScale.x);
            Transform sanctumFace = faceTargets.TryGetValue(
                Face.Sanctum, out sanctum) ? sanctum : null;
            // Without a Sanctum face target, the capsule moves along the direction from the cube
            // toward the camera.
            Vector3 throughFaceVector = sanctumFace != null
                    ? sanctumFace.forward
                    : (mainCamera.transform.position - cube.position).normalized;
            Vector3 throughFace = lifted + throughFaceVector.normalized
                * (WakeFadeOutDuration * horizontalScale);
            yield return MoveCapsule(
                lifted, throughFace, startRotation, startRotation, 0.62f);

            var capsuleRenderer = capsule.GetComponent<Renderer>();
            Vector3 capsuleCenter = capsuleRenderer != null
                ? capsuleRenderer.bounds.center : capsule.position;
            // The pivot sits at the renderer's bounds center so later drags spin the capsule about
            // its visible middle rather than its transform origin.
            capsulePivot = new GameObject(
                "Extracted capsule rotation center").transform;
            capsulePivot.SetPositionAndRotation(
                capsuleCenter, capsule.rotation);
            capsule.SetParent(capsulePivot, true);

            Vector3 targetAnchor = GetCapsuleCameraAnchor(
                mainCamera.transform.position, mainCamera.transform.rotation);
            Quaternion upright = capsulePivot.rotation;
            // The vault starts closing in parallel while the pivot glides toward the camera.
            if (vault != null && vault.IsOpen)
                StartCoroutine(CloseVaultAfterDelay());
            yield return MoveTransform(
                capsulePivot, capsulePivot.position, targetAnchor,
                upright, upright, 0.62f);
            // The presentation target is synced to the final pivot rotation so input smoothing
            // starts at rest.
            capsulePresentationTargetRotation = capsulePivot.rotation;
        }

        /// <summary>
        /// The anchor is 0.72 units along the camera's forward axis and 0.045 units down along its
        /// up axis.
        /// </summary>
        private Vector3 GetCapsuleCameraAnchor(
            Vector3 cameraPosition, Quaternion cameraRotation)
        {
            return cameraPosition + cameraRotation * Vector3.forward * 0.72f
                - cameraRotation * Vector3.up * 0.045f;
        }

        /// <summary>
        /// Per-frame drag-to-rotate for the presented capsule. Drags only change a target rotation,
        /// and the pivot eases toward that target even on frames with no pointer reading.
        /// </summary>
        private void HandleCapsulePresentationInput()
        {
            if (capsulePivot == null || mainCamera == null) return;

            if (ReadPointer(out Vector2 pointer, out bool pressed,
                    out bool released, true))
            {
                // Presses over UI elements do not start a drag.
                if (pressed && !PointerOverInterface(pointer))
                {
                    capsulePresentationDragging = true;
                    capsulePointerLast = pointer;
                    PlayAudio(WorkshopAudioCue.CapsuleRattle);
                    StartCapsuleSpinAudio();
                }
                if (capsulePresentationDragging
                    && IsPointerHeld(true))
                {
                    Vector2 delta = pointer - capsulePointerLast;
                    capsulePointerLast = pointer;
                    // Horizontal motion turns the capsule about the camera's up axis and vertical
                    // motion about its right axis, at 0.24° per pointer unit. A 100-unit rightward
                    // drag turns the target −24° about camera up.
                    capsulePresentationTargetRotation =
                        Quaternion.AngleAxis(-delta.x * 0.24f,
                            mainCamera.transform.up)
                        * Quaternion.AngleAxis(delta.y * 0.24f,
                            mainCamera.transform.right)
                        * capsulePresentationTargetRotation;
                }
                // Releasing, or losing the hold, ends the drag; the spin audio stop and the rattle
                // play only if a drag was active.
                if (released || !IsPointerHeld(true))
                {
                    if (capsulePresentationDragging)
                    {
                        StopCapsuleSpinAudio();
                        PlayAudio(WorkshopAudioCue.CapsuleRattle);
                    }
                    capsulePresentationDragging = false;
                }
            }

            // Frame-rate-independent smoothing. At 60 fps, dt ≈ 0.0167 gives 1 − e^(−0.3) ≈ 0.26,
            // so the pivot covers about a quarter of the remaining angle each frame.
            float smoothing = 1f - Mathf.Exp(
                -18f * Time.unscaledDeltaTime);
            capsulePivot.rotation = Quaternion.Slerp(
                capsulePivot.rotation,
                capsulePresentationTargetRotation,
                smoothing);
        }

        /// <summary>
        /// Debug-only: whether the active timer can jump directly to 00:01.
        /// </summary>
        public bool CanDebugSkipTimerToOneSecond
        {
            // True only while the countdown runs in live play: not paused, no ending started, and
            // not in the menu, waking, success or timeout states.
            get
            {
                return timerRunning
                    && !isPaused
                    && !successStarted
                    && !failureStarted
                    && state != FlowState.Menu
                    && state != FlowState.Waking
                    && state != FlowState.Success
                    && state != FlowState.TimeExpired;
            }
        }

        /// <summary>Jumps the active countdown to 00:01 for debug acceleration.</summary>
        public void DebugSkipTimerToOneSecond()
        {
            if (!CanDebugSkipTimerToOneSecond) return;

            // Development-only debug acceleration may skip the opening
            // tutorial entirely, so do not leave its coroutine or highlight
            // behind after the countdown has completed.
            if (pickupDialogueRoutine != null) StopCoroutine(pickupDialogueRoutine);
            if (openingRoutine != null) StopCoroutine(openingRoutine);
            pickupDialogueRoutine = null;
            openingRoutine = null;
            ClearTutorialPickupHighlight();
            tutorialGuideStep = TutorialGuideStep.None;
            openingTutorialActive = false;
            openingAwaitingPickup = false;

            ClearQueuedAndActiveDialogue();
            // timerRunning stays true, so the normal countdown continues from the one second just
            // shown.
            timeRemaining = 1f;
            UpdateCountdownDisplay();
            SetInputOwnership();
        }

        /// <summary>Development-only: dispara el final de victoria sin resolver los puzzles.</summary>
        public void DebugTriggerWin()
        {
            // Ignored once either ending has begun or completed.
            if (successStarted || failureStarted || state == FlowState.Success || state == FlowState.TimeExpired) return;
            // With a vault, it is unlocked through its debug entry with opening unauthorized,
            // matching the normal ending where WinEndingSequence grants authorization later.
            // Without a vault, the win path is entered directly.
            PrepareDebugEnding(true);
            if (vault != null)
            {
                vault.SetOpeningAuthorized(false);
                vault.DebugUnlockForEnding();
            }
            else
            {
                OnVaultUnlockStarted();
            }
        }

        /// <summary>Escena única de depuración para revisar el tiempo agotado sin resolver puzzles.</summary>
        public void DebugTriggerFailure()
        {
            // Passing false sets debugFailureRequested, which SetCubeDownForEnding reads to face
            // the Sanctum rather than the Calculator.
            if (successStarted || failureStarted || state == FlowState.Success || state == FlowState.TimeExpired) return;
            PrepareDebugEnding(false);
            EnterTimeout();
        }

        /// <summary>
        /// Forces a consistent seated state from any point, menu and wake-up included. It restores
        /// normal time and audio, stops the menu, lightning and transition routines, seats the
        /// camera, and places the cube for the requested ending.
        /// </summary>
        private void PrepareDebugEnding(bool winCloseUp)
        {
            debugFailureRequested = !winCloseUp;
            StopTimeScaleTransition();
            Time.timeScale = 1f;
            AudioListener.pause = false;
            isPaused = false;
            timerRunning = false;
            if (menuRoutine != null) StopCoroutine(menuRoutine);
            menuRoutine = null;
            StopMenuLightning();
            if (wakeLightningRoutine != null) StopCoroutine(wakeLightningRoutine);
            wakeLightningRoutine = null;
            lightningActive = false;
            if (lightningLight != null) lightningLight.intensity = 0f;
            SetSkylineFlashStrength(0f);

            if (transitionRoutine != null) StopCoroutine(transitionRoutine);
            transitionRoutine = null;
            // Camera output is restored only when leaving the menu or waking states.
            if (state == FlowState.Menu || state == FlowState.Waking)
                RestoreMainCameraOutput();

            state = FlowState.Seated;
            cameraTransition = false;
            currentFace = Face.None;
            if (mainCamera != null)
            {
                mainCamera.enabled = true;
                mainCamera.fieldOfView = GameplayCameraFieldOfView;
                SetCameraPose(seatedMark);
            }
            SetMenuDigitalScreensPowered(true);
            SetFocusEffect(false);

            if (cube != null)
            {
                if (!geometryReady) CacheCubeGeometry();
                cube.localScale = cubeRestScale;
                RefreshCubeGeometry();

                Vector3 eyePosition = mainCamera != null
                    ? mainCamera.transform.position
                    : cube.position + Vector3.forward;
                // For the win close-up, the rotation points the Sanctum face back along the
                // camera's forward axis, which is toward the camera.
                if (winCloseUp && mainCamera != null
                    && faceTargets.TryGetValue(Face.Sanctum, out Transform target)
                    && target != null)
                {
                    Quaternion faceToCube = Quaternion.Inverse(cube.rotation) * target.rotation;
                    Quaternion oppositeCloseUp = Quaternion.LookRotation(
                        -mainCamera.transform.forward, mainCamera.transform.up) * Quaternion.Inverse(faceToCube);
                    // The orbit radius is raised to at least the cube's geometry radius plus
                    // 0.015.
                    orbitGeometryRadius = Mathf.Max(orbitGeometryRadius,
                        cubeGeometryRadius + 0.015f);
                    // GetHeldCenter also returns a camera position, which is applied before the
                    // cube is placed.
                    lockedHeldCenter = GetHeldCenter(oppositeCloseUp, true,
                        out Vector3 supportedCameraPosition);
                    mainCamera.transform.position = supportedCameraPosition;
                    PlaceCubeAtCenter(lockedHeldCenter, oppositeCloseUp,
                        heldTableClearance);
                    // The locked center is read back from the placed cube so it matches the actual
                    // center after table clearance.
                    lockedHeldCenter = CubeWorldCenter;
                    state = FlowState.FaceFocused;
                    currentFace = Face.Sanctum;
                    SetFocusEffect(true);
                }
                else
                {
                    // For the failure case, the cube rests at its desk spot with the Sanctum face
                    // turned toward the eye position.
                    Quaternion facingRotation = GetFaceFacingRotation(Face.Sanctum, eyePosition);
                    Vector3 deskCenter = cubeRestPosition
                        + cubeRestRotation * (Vector3)cubeCenterOffset;
                    PlaceCubeAtCenter(deskCenter, facingRotation, 0f);
                    state = FlowState.Seated;
                    currentFace = Face.None;
                }

                // The orbit script gets control back with its target set to the new rotation, so
                // it holds this pose.
                if (cubeOrbit != null)
                {
                    cubeOrbit.SetExternalRotationControl(false);
                    cubeOrbit.SetTargetRotation(cube.rotation);
                }
            }

            fadeAmount = 0f;
            eyelidAmount = 0f;
            SetWakeBlurAmount(0f);
            ClearPointerCapture();
            Physics.SyncTransforms();
            SetInputOwnership();
            RefreshPresentation();
        }

        /// <summary>
        /// Sets the flag that WinEndingSequence polls before continuing past the vault opening.
        /// </summary>
        private void OnVaultOpened()
        {
            vaultOpened = true;
        }

        private IEnumerator MoveCapsule(Vector3 from, Vector3 to,
            Quaternion fromRotation, Quaternion toRotation, float duration)
        {
            yield return MoveTransform(capsule, from, to,
                fromRotation, toRotation, duration);
        }

        /// <summary>
        /// Eased move of any transform using the same divisor floor as MoveCubeForEnding. The
        /// assignment after the loop guarantees the exact end pose.
        /// </summary>
        private IEnumerator MoveTransform(Transform target,
            Vector3 from, Vector3 to,
            Quaternion fromRotation, Quaternion toRotation, float duration)
        {
            float elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed = Mathf.Min(duration, elapsed + Time.unscaledDeltaTime);
                float eased = SmoothProgress(elapsed / Mathf.Max(OrganicHeadHorizontalAmplitude, duration));
                target.SetPositionAndRotation(
                    Vector3.Lerp(from, to, eased),
                    Quaternion.Slerp(fromRotation, toRotation, eased));
                yield return null;
            }
            target.SetPositionAndRotation(to, toRotation);
        }

        /// <summary>
        /// Runs the guided opening: intro lines, then calculator, paper (stroke, erase and finish)
        /// and rotation steps, each waiting on flags set by player actions. Every wait ends early,
        /// and the routine exits, once openingTutorialActive is cleared.
        /// </summary>
        private IEnumerator PickupIntroductionSequence()
        {
            yield return WaitForDialogueCue("PICKUP_01");
            yield return PlayCueAndWait("PICKUP_02", PipPixelScreen.Mood.Happy);
            yield return PlayCueAndWait("PICKUP_03", PipPixelScreen.Mood.Excited);
            yield return PlayCueAndWait("PICKUP_04", PipPixelScreen.Mood.Happy);
            yield return PlayCueAndWait("INTRO_02", PipPixelScreen.Mood.Curious);
            yield return PlayCueAndWait("INTRO_03", PipPixelScreen.Mood.Curious);
            tutorialCalculatorObserved = false;
            tutorialGuideStep = TutorialGuideStep.Calculator;
            BeginCueNow("TUTORIAL_CALCULATOR", PipPixelScreen.Mood.Curious);
            while (openingTutorialActive && !tutorialCalculatorObserved) yield return null;
            // The loop above also stops when the tutorial is cancelled, so this check keeps a
            // cancelled tutorial from continuing into later steps.
            if (!openingTutorialActive) yield break;
            yield return WaitForDialogueCue("TUTORIAL_CALCULATOR");

            paperStrokeObserved = false;
            tutorialEraseObserved = false;
            tutorialPaperFinishRequested = false;
            tutorialGuideStep = TutorialGuideStep.Paper;
            BeginCueNow("TUTORIAL_DRAW", PipPixelScreen.Mood.Curious);
            while (openingTutorialActive && (!paperStrokeObserved
                || !tutorialEraseObserved || !tutorialPaperFinishRequested)) yield return null;
            if (!openingTutorialActive) yield break;
            yield return WaitForDialogueCue("TUTORIAL_DRAW");
            yield return WaitForDialogueCue("PAPER_01");

            tutorialRotationObserved = false;
            tutorialGuideStep = TutorialGuideStep.Rotation;
            BeginCueNow("TUTORIAL_ROTATE", PipPixelScreen.Mood.Curious);
            while (openingTutorialActive && !tutorialRotationObserved) yield return null;
            if (!openingTutorialActive) yield break;
            yield return WaitForDialogueCue("TUTORIAL_ROTATE");

            // Either exit the current face or land on the calculator escape.
            while (openingTutorialActive && cameraTransition) yield return null;
            if (!openingTutorialActive) yield break;
            // If a face is still focused once the camera settles, it waits briefly, then focuses
            // the calculator and waits for that transition as well.
            if (currentFace != Face.None)
            {
                yield return new WaitForSecondsRealtime(0.45f);
                if (!openingTutorialActive) yield break;
                FocusFace(Face.Calculator);
                while (openingTutorialActive && cameraTransition) yield return null;
                if (!openingTutorialActive) yield break;
            }

            tutorialGuideStep = TutorialGuideStep.None;
            openingTutorialActive = false;
            openingAwaitingPickup = false;
            // The timer is filled but held while INTRO_07 plays, then refilled and started, so
            // that line's duration is not counted. The value is at least one second;
            // gameplaySeconds of 0 gives 1.
            timeRemaining = Mathf.Max(1f, gameplaySeconds);
            timerRunning = false;
            UpdateCountdownDisplay();
            yield return PlayCueAndWait("INTRO_07", PipPixelScreen.Mood.Worried);
            timeRemaining = Mathf.Max(1f, gameplaySeconds);
            timerRunning = true;
            UpdateCountdownDisplay();
            yield return PlayCueAndWait("INTRO_08", PipPixelScreen.Mood.Worried);
            yield return PlayCueAndWait("GOOD_LUCK", PipPixelScreen.Mood.Excited);
            yield return PlayCueAndWait("INTRO_01", PipPixelScreen.Mood.Curious);
            // Clearing both handles marks the opening as finished, so later stop calls find
            // nothing to stop.
            pickupDialogueRoutine = null;
            openingRoutine = null;
        }
    }
}
