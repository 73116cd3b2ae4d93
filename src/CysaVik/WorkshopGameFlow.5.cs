/*
 * Runs the gravity-maze tilt mode, the workshop wall clock, the countdown and its spoken time
 * warnings, the timeout ending, and the dialogue that follows solved panels and failed attempts.
 * Entering tilt mode saves the current camera and cube pose and moves both over a coroutine so the
 * maze glass faces a camera looking straight down. Leaving tilt mode runs the same coroutine back
 * to that saved pose. While tilt mode is active, pointer drags become clamped pitch and roll
 * values, and the glass materials are swapped for translucent copies, which are destroyed on exit.
 * Solve callbacks feed a queue that one coroutine drains into clue dialogue, and then into the
 * final-task cue once every panel is solved.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Vesper;

namespace CysaVik
{
    public sealed partial class WorkshopGameFlow : MonoBehaviour
    {
        /// <summary>
        /// Does nothing unless the maze is released and unsolved and a gravity-maze face target
        /// exists. The pose saved here is what StopMazeTilting returns to.
        /// </summary>
        private void BeginMazeTilting()
        {
            if (maze == null || !maze.IsReleased || maze.IsSolved || !faceTargets.TryGetValue(Face.GravityMaze, out Transform glassTarget) || glassTarget == null) return;
            ClearPointerCapture();
            // Stops any running transition so two coroutines never drive the camera and cube at
            // once.
            if (transitionRoutine != null) StopCoroutine(transitionRoutine);

            mazeReturnCameraPosition = mainCamera.transform.position;
            mazeReturnCameraRotation = mainCamera.transform.rotation;
            mazeReturnHeldCenter = CubeWorldCenter;
            mazeReturnHeldRotation = cube.rotation;
            // Lets StopMazeTilting tell a saved pose apart from none and fall back to the current
            // pose.
            mazeReturnPoseAvailable = true;

            state = FlowState.MazeTilting;
            mazeTiltSuspended = false;
            // cameraTransition stays true until TransitionMazeView finishes. Tilt starts level,
            // and the simulation is held while the view moves.
            cameraTransition = true;
            mazePitch = mazeRoll = 0f;
            maze.SetSimulationPaused(true);

            RefreshCubeGeometry();
            // The orbit radius is kept at least 0.015 larger than the cube's geometry radius.
            orbitGeometryRadius = Mathf.Max(orbitGeometryRadius, cubeGeometryRadius + 0.015f);
            mazeHeldCenter = cubeRestPosition + cubeRestRotation * cubeCenterOffset;
            // Lifts the held centre so the cube's lowest point clears the table. The minimum
            // height is rest bottom plus heldTableClearance plus the orbit radius.
            mazeHeldCenter.y = Mathf.Max(mazeHeldCenter.y, cubeRestBottom + heldTableClearance + orbitGeometryRadius);

            // The camera's heading flattened onto the horizontal plane. If the camera looked
            // straight up or down, the projection is near zero and world forward is used instead.
            Vector3 maintainedForward = Vector3.ProjectOnPlane(mazeReturnCameraRotation * Vector3.forward, Vector3.up).normalized;
            if (maintainedForward.sqrMagnitude < 0.0001f) maintainedForward = Vector3.forward;
            // The camera looks straight down with screen-up along that heading, so the player's
            // left and right stay where they were.
            Quaternion fixedCameraRotation = Quaternion.LookRotation(Vector3.down, maintainedForward);
            // Glass normal in cube-local space. The floor-to-glass direction replaces it when both
            // children exist and are more than 0.0001 apart (squared 1e-8).
            Vector3 glassLocalForward = Quaternion.Inverse(cube.rotation) * glassTarget.forward;
            Transform mazeFloorReference = glassTarget.Find("D_Floor");
            Transform mazeGlassReference = glassTarget.Find("D_Glass");
            if (mazeFloorReference != null && mazeGlassReference != null)
            {
                Vector3 thicknessDirection = mazeGlassReference.position - mazeFloorReference.position;
                if (thicknessDirection.sqrMagnitude > 0.00000001f)
                    glassLocalForward = Quaternion.Inverse(cube.rotation) * thicknessDirection.normalized;
            }
            // glassFrame maps local forward and up onto the glass normal and glass up. Multiplying
            // by its inverse turns the cube so the glass normal points world up and glass up
            // follows the camera heading.
            Quaternion glassFrame = Quaternion.LookRotation(glassLocalForward,
                Quaternion.Inverse(cube.rotation) * glassTarget.up);
            mazeBaseRotation = Quaternion.LookRotation(Vector3.up, maintainedForward) *
                               Quaternion.Inverse(glassFrame);
            float fixedDistance = GetFixedMazeViewDistance(fixedCameraRotation, glassTarget);
            // The camera backs off along its own view direction by fixedDistance from the held
            // centre, shifted by the view-centre offset.
            Vector3 fixedCameraPosition = mazeHeldCenter - fixedCameraRotation * Vector3.forward * fixedDistance - GetViewCenterOffset(fixedCameraRotation, fixedDistance);

            SetMazeGlassReadable(true);
            // Orbit rotation control is released during the move and handed back by
            // TransitionMazeView once entering finishes.
            if (cubeOrbit != null) cubeOrbit.SetExternalRotationControl(false);
            SetInputOwnership();
            transitionRoutine = StartCoroutine(TransitionMazeView(fixedCameraPosition, fixedCameraRotation, mazeHeldCenter, mazeBaseRotation, true));
        }

        /// <summary>
        /// Eases camera and cube from their current poses to the targets. The move takes at least
        /// 0.24 s, or exactly 0.24 s with reduced motion, and uses unscaled time. Paused frames do
        /// not advance it.
        /// </summary>
        private IEnumerator TransitionMazeView(Vector3 cameraPosition, Quaternion cameraRotation, Vector3 heldCenter, Quaternion heldRotation, bool entering)
        {
            Vector3 startCameraPosition = mainCamera.transform.position;
            Quaternion startCameraRotation = mainCamera.transform.rotation;
            Vector3 startCenter = CubeWorldCenter;
            Quaternion startRotation = cube.rotation;
            float duration = reducedMotion ? 0.24f : Mathf.Max(0.24f, mazeViewTransitionDuration);
            float elapsed = 0f;

            while (elapsed < duration)
            {
                if (isPaused)
                {
                    yield return null;
                    continue;
                }

                // Clamping elapsed makes the last loop frame sample progress exactly 1.
                elapsed = Mathf.Min(duration, elapsed + Time.unscaledDeltaTime);
                float t = SmoothProgress(elapsed / duration);
                mainCamera.transform.SetPositionAndRotation(Vector3.Lerp(startCameraPosition, cameraPosition, t), Quaternion.Slerp(startCameraRotation, cameraRotation, t));
                PlaceCubeAtCenter(Vector3.Lerp(startCenter, heldCenter, t), Quaternion.Slerp(startRotation, heldRotation, t), heldTableClearance);
                // Pushes the moved transform to physics so queries before the next simulation step
                // see the cube where it is drawn.
                Physics.SyncTransforms();
                yield return null;
            }

            mainCamera.transform.SetPositionAndRotation(cameraPosition, cameraRotation);
            PlaceCubeAtCenter(heldCenter, heldRotation, heldTableClearance);
            // Stores the centre read back after placement, not the requested one. Entering updates
            // the maze centre and leaving updates the locked centre.
            if (entering) mazeHeldCenter = CubeWorldCenter;
            else lockedHeldCenter = CubeWorldCenter;
            if (cubeOrbit != null)
            {
                // On entry the orbit gets external rotation control. In both directions its target
                // is synced to the cube so it does not pull the cube back.
                cubeOrbit.SetExternalRotationControl(entering);
                cubeOrbit.SetTargetRotation(cube.rotation);
            }
            cameraTransition = false;
            transitionRoutine = null;
            // Re-evaluated after cameraTransition is cleared, so input follows the finished state.
            SetInputOwnership();
        }

        /// <summary>
        /// A press on the maze face, not over interface, captures the pointer. Movement counts only
        /// after 6 pixels (36 squared). Each frame's drag delta adds 0.22 per pixel, x to roll and
        /// y to pitch, clamped to ±mazeTiltLimit. For example, 50 px right adds 11 to roll.
        /// Releasing, or losing the pointer, levels the maze to zero.
        /// </summary>
        private void HandleMazeTiltInput()
        {
            if (!ReadPointer(out Vector2 position, out bool pressed, out bool released, false))
            {
                ClearPointerCapture();
                mazePitch = mazeRoll = 0f;
                return;
            }

            if (pressed && !PointerOverInterface(position) && HitFace(position) == Face.GravityMaze)
            {
                heldPointer = true;
                pointerCapture = PointerCapture.MazeTilt;
                pointerDown = pointerLast = position;
                pointerDragging = false;
            }
            if (!heldPointer) return;

            Vector2 sincePress = position - pointerDown;
            if (sincePress.sqrMagnitude >= 36f)
            {
                // On the frame dragging starts, the delta is measured from the press point, so the
                // dead-zone distance is not lost.
                if (!pointerDragging) pointerLast = pointerDown;
                pointerDragging = true;
            }

            if (pointerDragging && pointerCapture == PointerCapture.MazeTilt)
            {
                Vector2 pointerDelta = position - pointerLast;
                mazeRoll = Mathf.Clamp(mazeRoll + pointerDelta.x * 0.22f, -mazeTiltLimit, mazeTiltLimit);
                mazePitch = Mathf.Clamp(mazePitch + pointerDelta.y * 0.22f, -mazeTiltLimit, mazeTiltLimit);
            }

            // Updated every frame, even before dragging, so each delta covers only one frame.
            pointerLast = position;
            if (released || !IsPointerHeld(false))
            {
                ResetRouterPointer();
                mazePitch = mazeRoll = 0f;
            }
        }

        // Renders the existing D_Glass panel translucently and without reflections
        // so the inner maze stays readable while tilting.
        private void SetMazeGlassReadable(bool readable)
        {
            // Copies are built once and reused until readable is false. The renderer's original
            // sharedMaterials are kept for restoring.
            if (readable)
            {
                // Found lazily under pipCube and cached. If it is missing, the readable path does
                // nothing.
                if (mazeGlassRenderer == null)
                    mazeGlassRenderer = pipCube.Find("MazeAssembly/D_Glass")?.GetComponent<Renderer>();
                if (mazeGlassRenderer == null) return;
                if (mazeGlassInteractionMaterials == null)
                {
                    mazeGlassOriginalMaterials = mazeGlassRenderer.sharedMaterials;
                    Shader unlitGlass = Shader.Find(MazeGlassUnlitShaderName);
                    mazeGlassInteractionMaterials = new Material[mazeGlassOriginalMaterials.Length];
                    for (int i = 0; i < mazeGlassOriginalMaterials.Length; i++)
                    {
                        Material source = mazeGlassOriginalMaterials[i];
                        if (source == null) continue;
                        bool usingUnlitGlass = unlitGlass != null;
                        // A material made from the unlit shader starts from that shader's
                        // defaults. A copy of the source keeps the source's values. Null source
                        // slots stay null in the copy array.
                        Material gameplayMaterial = usingUnlitGlass ? new Material(unlitGlass) : new Material(source);
                        gameplayMaterial.name = source.name + " (maze interaction)";
                        // DontSave keeps these runtime materials out of saved scenes. They are
                        // destroyed explicitly on exit.
                        gameplayMaterial.hideFlags = HideFlags.DontSave;
                        ConfigureMazeGlassMaterial(gameplayMaterial, usingUnlitGlass);
                        mazeGlassInteractionMaterials[i] = gameplayMaterial;
                    }
                }
                if (mazeGlassOriginalMaterials != null && mazeGlassInteractionMaterials != null)
                    mazeGlassRenderer.sharedMaterials = mazeGlassInteractionMaterials;
            }
            else if (mazeGlassRenderer != null && mazeGlassOriginalMaterials != null)
            {
                mazeGlassRenderer.sharedMaterials = mazeGlassOriginalMaterials;
            }
            // Runs even when no renderer was found. After it, the next readable call re-reads the
            // originals from the renderer.
            if (!readable)
            {
                DestroyMazeGlassInteractionMaterials();
                mazeGlassOriginalMaterials = null;
            }
        }

        /// <summary>
        /// Each float is written only if the shader declares it, so one routine fits different
        /// shaders. Keywords, the render-type tag and the queue are set unconditionally. The result
        /// is alpha-blended with no depth write and no smoothness, metallic, reflection or specular
        /// response.
        /// </summary>
        private static void ConfigureMazeGlassMaterial(Material material, bool unlit)
        {
            if (material == null) return;
            if (material.HasProperty(GlassSurfaceProperty))
                material.SetFloat(GlassSurfaceProperty, 1f);
            if (material.HasProperty(GlassBlendProperty))
                material.SetFloat(GlassBlendProperty, 0f);
            if (material.HasProperty(GlassSourceBlendProperty))
                material.SetFloat(GlassSourceBlendProperty, 5f); // Unity BlendMode.SrcAlpha
            if (material.HasProperty(GlassDestinationBlendProperty))
                material.SetFloat(GlassDestinationBlendProperty, 10f); // BlendMode.OneMinusSrcAlpha
            if (material.HasProperty(GlassZWriteProperty))
                material.SetFloat(GlassZWriteProperty, 0f);
            if (material.HasProperty(GlassSmoothnessProperty))
                material.SetFloat(GlassSmoothnessProperty, 0f);
            if (material.HasProperty(GlassMetallicProperty))
                material.SetFloat(GlassMetallicProperty, 0f);
            if (material.HasProperty(GlassReflectionsProperty))
                material.SetFloat(GlassReflectionsProperty, 0f);
            if (material.HasProperty(GlassSpecularProperty))
                material.SetFloat(GlassSpecularProperty, 0f);
            material.EnableKeyword(TransparentSurfaceKeyword);
            material.DisableKeyword("_ALPHATEST_ON");
            material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            material.DisableKeyword("_ALPHAMODULATE_ON");
            material.EnableKeyword(EnvironmentReflectionsOffKeyword);
            material.EnableKeyword(SpecularHighlightsOffKeyword);
            material.SetOverrideTag(MazeGlassRenderTypeTag, MazeGlassTransparentRenderType);
            // The transparent queue draws after opaque geometry, so the maze behind the glass
            // stays visible.
            material.renderQueue = (int)RenderQueue.Transparent;
            // Base colour is preferred over the legacy colour. -1 means neither exists and the
            // tint is left alone.
            int tintProperty = material.HasProperty(GlassBaseColorProperty) ? GlassBaseColorProperty : material.HasProperty(GlassLegacyColorProperty) ? GlassLegacyColorProperty : -1;
            if (tintProperty >= 0)
            {
                Color tint = material.GetColor(tintProperty);
                // Unlit glass gets a fixed pale blue at alpha 0.045. A copied material keeps its
                // own colour at alpha 0.025.
                if (unlit) tint = new Color(0.78f, 0.87f, 0.91f, tint.a);
                tint.a = unlit ? 0.045f : 0.025f;
                material.SetColor(tintProperty, tint);
            }
        }

        private void DestroyMazeGlassInteractionMaterials()
        {
            if (mazeGlassInteractionMaterials == null) return;
            // Destroy is deferred to the end of the frame. The array is dropped so the next entry
            // builds fresh copies.
            foreach (Material material in mazeGlassInteractionMaterials) if (material != null) Destroy(material);
            mazeGlassInteractionMaterials = null;
        }

        /// <summary>
        /// Undoes tilt mode. It restores the glass, keeps an unsolved maze paused, marks tilting
        /// suspended and returns to face focus on the maze. It then moves back to the saved pose
        /// with entering false, so orbit rotation control stays off afterward.
        /// </summary>
        private void StopMazeTilting()
        {
            SetMazeGlassReadable(false);
            ClearPointerCapture();
            if (transitionRoutine != null) StopCoroutine(transitionRoutine);
            if (maze != null && !maze.IsSolved) maze.SetSimulationPaused(true);
            mazeTiltSuspended = true;
            mazePitch = mazeRoll = 0f;
            state = FlowState.FaceFocused;
            currentFace = Face.GravityMaze;
            cameraTransition = true;
            if (cubeOrbit != null) cubeOrbit.SetExternalRotationControl(false);
            SetInputOwnership();
            Vector3 returnPosition = mazeReturnPoseAvailable ? mazeReturnCameraPosition : mainCamera.transform.position;
            Quaternion returnRotation = mazeReturnPoseAvailable ? mazeReturnCameraRotation : mainCamera.transform.rotation;
            Vector3 heldPosition = mazeReturnPoseAvailable ? mazeReturnHeldCenter : CubeWorldCenter;
            Quaternion heldOrientation = mazeReturnPoseAvailable ? mazeReturnHeldRotation : cube.rotation;
            transitionRoutine = StartCoroutine(TransitionMazeView(returnPosition, returnRotation, heldPosition, heldOrientation, false));
        }

        /// <summary>
        /// The hand turns about its local x axis. Parent-local up is projected onto the plane of
        /// that axis, and the signed angle from the hand's forward to it gives the rotation that
        /// points the hand at twelve.
        /// </summary>
        private static Quaternion GetClockTwelveRotation(Transform hand)
        {
            Vector3 axis = hand.localRotation * Vector3.right;
            Vector3 currentForward = hand.localRotation * Vector3.forward;
            Vector3 twelveForward = Vector3.ProjectOnPlane(Vector3.up, axis).normalized;
            float angle = Vector3.SignedAngle(currentForward, twelveForward, axis);
            return Quaternion.AngleAxis(angle, axis) * hand.localRotation;
        }

        /// <summary>
        /// The first call reads local system time as minutes since midnight and snaps the hands.
        /// Later, each accumulated second advances the shown time by one minute, with a tick sound
        /// and a chime on whole hours. Example: 14:30 is 870 minutes, so the minute hand is at
        /// 5220° (180°, pointing at six) and the hour hand at 435° (75°, half past two).
        /// </summary>
        private void UpdateLocalClockHands()
        {
            if (clockHour == null && clockMinute == null) return;
            if (!localClockInitialized)
            {
                System.DateTime now = System.DateTime.Now;
                clockDisplayMinute = now.Hour * 60 + now.Minute;
                localClockInitialized = true;
                // 360/60 is 6° per minute for the minute hand, and 360/720 is 0.5° per minute for
                // the hour hand.
                ApplyClockHandRotations((float)(clockDisplayMinute * 360.0 / 60.0), (float)(clockDisplayMinute * 360.0 / 720.0));
                return;
            }

            const float clockTickInterval = 1f;
            // Scaled time while paused, unscaled time otherwise.
            clockTickTimer += isPaused ? Time.deltaTime : Time.unscaledDeltaTime;
            // A loop rather than an if, so a long frame catches up every tick it covered.
            while (clockTickTimer >= clockTickInterval)
            {
                clockTickTimer -= clockTickInterval;
                clockDisplayMinute++;
                clockHasAdvanced = true;
                PlayAudio(WorkshopAudioCue.ClockTick);
                if (clockDisplayMinute % 60 == 0) PlayAudio(WorkshopAudioCue.ClockHourChime);
            }

            const float hourStepDegrees = 6f;
            const float minuteStepDegrees = 0.5f;
            const float tickMotion = 0.22f;
            // For 0.22 s after each tick the hands trail the new angle by (1 − settle) of one
            // step, then ease into it. Example: 0.11 s after a tick, settle is 0.5 and the minute
            // hand is 3° behind. Before the first tick there is no lag.
            float settle = clockHasAdvanced ? Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(clockTickTimer / tickMotion)) : 1f;
            float minuteAngle = (float)(clockDisplayMinute * hourStepDegrees);
            float hourAngle = (float)(clockDisplayMinute * minuteStepDegrees);
            if (clockHasAdvanced)
            {
                minuteAngle -= hourStepDegrees * (1f - settle);
                hourAngle -= minuteStepDegrees * (1f - settle);
            }
            ApplyClockHandRotations(minuteAngle, hourAngle);
        }

        private void ApplyClockHandRotations(float minuteDegrees, float hourDegrees)
        {
            // The negative angle about local x turns the hand from its twelve-o'clock rotation.
            if (clockMinute != null)
                clockMinute.localRotation = minuteTwelveRotation * Quaternion.AngleAxis(-minuteDegrees, Vector3.right);
            if (clockHour != null)
                clockHour.localRotation = hourTwelveRotation * Quaternion.AngleAxis(-hourDegrees, Vector3.right);
        }

        private void UpdateCountdownDisplay()
        {
            if (pipScreen == null) return;
            bool countdownHidden = state == FlowState.Menu || state == FlowState.Waking;
            // Rounded up, so 12.1 s shows 13. Negative values show 0. Hidden during Menu and
            // Waking.
            pipScreen.SetCountdown(Mathf.CeilToInt(Mathf.Max(0f, timeRemaining)), !countdownHidden);
        }

        /// <summary>
        /// Rebuilds last frame's remaining time by adding scaled deltaTime, so each warning fires
        /// on the frame the timer crosses its mark. A fixed warning is skipped when half time falls
        /// within 5 s of it. Example: 600 s of play gives half time 300, so only TIME_HALF plays at
        /// five minutes. Only TIME_HALF is also guarded by firedDialogueCues.
        /// </summary>
        private void CheckTimeWarnings()
        {
            float previous = timeRemaining + Time.deltaTime;
            float halfGame = gameplaySeconds * 0.5f;
            bool fiveWarning = Mathf.Abs(halfGame - 300f) <= 5f;
            bool oneWarning = Mathf.Abs(halfGame - 60f) <= 5f;
            bool tenWarning = Mathf.Abs(halfGame - 10f) <= 5f;

            if (previous > halfGame && timeRemaining <= halfGame && !firedDialogueCues.Contains("TIME_HALF"))
            {
                // Minutes rounded up, at least 1. For example, 450 s left reads as 8.
                int half = Mathf.Max(1, Mathf.CeilToInt(timeRemaining / 60f));
                QueueDialogueCue("TIME_HALF", PipPixelScreen.Mood.Worried, 80, 0f, Face.None,
                    true, "About " + half + " minutes left. How are you holding up?");
            }
            if (gameplaySeconds > 300f && !fiveWarning && previous > 300f && timeRemaining <= 300f)
                QueueDialogueCue("TIME_FIVE", PipPixelScreen.Mood.Worried, 80, 0f, Face.None, true, null);
            if (gameplaySeconds > 60f && !oneWarning && previous > 60f && timeRemaining <= 60f)
                QueueDialogueCue("TIME_ONE", PipPixelScreen.Mood.Worried, 80, 0f, Face.None, true, null);
            if (gameplaySeconds > 10f && !tenWarning && previous > 10f && timeRemaining <= 10f)
                QueueDialogueCue("TIME_TEN", PipPixelScreen.Mood.Worried, 80, 0f, Face.None, true, null);
        }

        /// <summary>
        /// Runs once: it returns if an ending is already under way or finished. It clears dialogue,
        /// tutorial, timer, maze glass, input and focus, blacks out the workshop, and replaces any
        /// ending coroutine with the failure sequence.
        /// </summary>
        private void EnterTimeout()
        {
            if (state == FlowState.TimeExpired || state == FlowState.Success || failureStarted || successStarted) return;
            failureStarted = true;
            ClearQueuedAndActiveDialogue();
            openingTutorialActive = false;
            openingAwaitingPickup = false;
            PlayAudio(WorkshopAudioCue.FailureStinger);
            WorkshopAudioManager.Instance?.CrossfadeMusic(WorkshopAudioCue.EndingFailureMusic, 1.2f);
            timerRunning = false;
            timeRemaining = 0f;
            UpdateCountdownDisplay();
            SetMazeGlassReadable(false);
            currentFace = Face.None;
            cameraTransition = true;
            ClearPointerCapture();
            SetInputOwnership();
            SetFocusEffect(false);
            pipScreenForcedOff = false;
            pipPowerDownInProgress = false;
            capsulePresentationActive = false;
            capsulePresentationDragging = false;
            SetWorkshopBlackout();
            if (endingRoutine != null) StopCoroutine(endingRoutine);
            endingRoutine = StartCoroutine(FailureEndingSequence());
        }

        /// <summary>
        /// A scripted sequence of lightning, cube set-down and heartbeat audio, then four dialogue
        /// cues, each awaited, with eyelid blinks between them. The head tilt and the screen
        /// power-off run alongside without being awaited. The final eye close, audio fade and fade
        /// to black come before the state becomes TimeExpired and the overlay values return to
        /// zero.
        /// </summary>
        private IEnumerator FailureEndingSequence()
        {
            reactionQueue.Clear();
            StopActiveDialogue();
            subtitle = string.Empty;
            eyelidAmount = 0f;
            fadeAmount = 0f;
            SetWakeBlurAmount(0f);
            if (pipScreen != null)
                pipScreen.ShowFace(PipPixelScreen.Mood.Surprised, true);

            yield return FlashEndingLightning(1.92f);
            yield return SetCubeDownForEnding(EndingCubeSetDownDuration);

            WorkshopAudioManager.Instance?.BeginUnconsciousEndingAudio(8f, FailureHeartbeatRampDuration);
            cameraTransition = true;
            StartCoroutine(TiltHeadBackForFailure(FailureHeadTiltDuration));
            BeginCueNow("LOSE_01", PipPixelScreen.Mood.Surprised);
            yield return WaitForDialogueCue("LOSE_01");

            BeginCueNow("LOSE_02", PipPixelScreen.Mood.Worried);
            yield return AnimateEyelids(1f, FailureEyeCloseOneDuration, 0.3f);
            yield return AnimateEyelids(0.12f, FailureEyeOpenOneDuration, 0.3f);
            yield return WaitForDialogueCue("LOSE_02");

            BeginCueNow("LOSE_03", PipPixelScreen.Mood.Sad);
            yield return AnimateEyelids(1f, FailureEyeCloseTwoDuration, 0.58f);
            yield return AnimateEyelids(0.08f, 0.62f, 0.58f);
            yield return AnimateEyelids(1f, FailureEyeCloseThreeDuration, FailureBlurStepThree);
            yield return AnimateEyelids(FailureEyeReopenThreeAmount, FailureEyeOpenThreeDuration, FailureBlurStepThree);
            yield return WaitForDialogueCue("LOSE_03");

            BeginCueNow("LOSE_04", PipPixelScreen.Mood.Sad);
            yield return WaitForDialogueCue("LOSE_04");
            StartCoroutine(PowerOffPipAfterDelay());
            yield return AnimateEyelids(1f, FailureEyeFinalCloseDuration, 1f);
            StartEndingAudioFadeOut();
            yield return FadeTo(1f, 0.9f);

            state = FlowState.TimeExpired;
            cameraTransition = false;
            fadeAmount = 0f;
            eyelidAmount = 0f;
            SetWakeBlurAmount(0f);
            ClearQueuedAndActiveDialogue();
            pipScreenForcedOff = true;
            pipPowerDownInProgress = false;
            endingRoutine = null;
        }

        private void StartEndingAudioFadeOut()
        {
            // Restarts rather than stacking, so only one coroutine writes AudioListener.volume.
            if (endingAudioFadeRoutine != null) StopCoroutine(endingAudioFadeRoutine);
            endingAudioFadeRoutine = StartCoroutine(FadeAudioListenerToSilence(1.2f));
        }

        /// <summary>
        /// Eases the global listener volume from its current value to exactly 0 on unscaled time.
        /// Nothing in this method raises it again.
        /// </summary>
        private IEnumerator FadeAudioListenerToSilence(float duration)
        {
            float startingVolume = AudioListener.volume;
            float elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed = Mathf.Min(duration, elapsed + Time.unscaledDeltaTime);
                float progress = Mathf.Clamp01(elapsed / Mathf.Max(OrganicHeadHorizontalAmplitude, duration));
                AudioListener.volume = Mathf.Lerp(startingVolume, 0f, SmoothProgress(progress));
                yield return null;
            }
            AudioListener.volume = 0f;
            endingAudioFadeRoutine = null;
        }

        /// <summary>
        /// Pulls the camera 0.07 back and 0.0196 up in its own frame. It pitches the view 30°
        /// upward, since a negative turn about x tilts up in Unity.
        /// </summary>
        private IEnumerator TiltHeadBackForFailure(float duration)
        {
            if (mainCamera == null) yield break;
            Vector3 startPosition = mainCamera.transform.position;
            Quaternion startRotation = mainCamera.transform.rotation;
            Vector3 targetPosition = startPosition
                                     - startRotation * Vector3.forward * 0.07f
                                     + startRotation * Vector3.up * 0.0196f;
            Quaternion targetRotation = startRotation * Quaternion.AngleAxis(-30f, Vector3.right);
            float elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed = Mathf.Min(duration, elapsed + Time.unscaledDeltaTime);
                float progress = Mathf.Clamp01(elapsed / Mathf.Max(OrganicHeadHorizontalAmplitude, duration));
                mainCamera.transform.SetPositionAndRotation(
                    Vector3.Lerp(startPosition, targetPosition, SmoothProgress(progress)),
                    Quaternion.Slerp(startRotation, targetRotation, SmoothProgress(progress)));
                yield return null;
            }
            mainCamera.transform.SetPositionAndRotation(targetPosition, targetRotation);
        }

        /// <summary>
        /// Waits 0.9 real seconds. pipPowerDownInProgress is true only while the glitch runs.
        /// Afterward the screen is forced off and menu power is zeroed.
        /// </summary>
        private IEnumerator PowerOffPipAfterDelay()
        {
            yield return new WaitForSecondsRealtime(0.9f);
            if (pipScreen != null)
            {
                pipPowerDownInProgress = true;
                yield return pipScreen.GlitchPowerOff(0.85f);
            }
            pipPowerDownInProgress = false;
            pipScreenForcedOff = true;
            menuScreenPower = 0f;
        }

        /// <summary>
        /// Each solve callback passes its fixed slot in solvedPanels (0 to 3), its success cue and
        /// its face.
        /// </summary>
        private void OnRoutingSolved()
        {
            MarkPanelSolved(0, "ROUTING_SOLVED", Face.PowerRouting);
        }

        private void OnPressureSolved()
        {
            MarkPanelSolved(1, "PRESSURE_SOLVED", Face.PressureRegulator);
        }

        private void OnOpticsSolved()
        {
            MarkPanelSolved(2, "OPTICS_SOLVED", Face.OpticalIndex);
        }

        private void OnMazeSolved()
        {
            MarkPanelSolved(3, "MAZE_SOLVED", Face.GravityMaze);
            // A maze solve also leaves tilt mode if it is active.
            if (state == FlowState.MazeTilting) StopMazeTilting();
        }

        /// <summary>
        /// Ignores out-of-range indexes and panels already solved, so repeat callbacks are
        /// harmless. The clue for this panel becomes eligible 0.72 s later. If the clue coroutine
        /// is already running, it picks the new index up from the queue.
        /// </summary>
        private void MarkPanelSolved(int index, string successCueId, Face face)
        {
            if (index < 0 || index >= solvedPanels.Length || solvedPanels[index]) return;
            solvedPanels[index] = true;
            PlayAudio(WorkshopAudioCue.ObjectiveComplete);
            TriggerJuicyFeedback(new Color(0.16f, 1f, 0.42f, 1f), TutorialPickupPulseMaximum, WakeFadeOutDuration);
            QueueDialogueCue(successCueId, PipPixelScreen.Mood.Excited, 120, 0f, Face.None, true, null);
            panelRevealReadyAt[index] = Time.unscaledTime + 0.72f;
            clueRevealQueue.Enqueue(index);
            if (clueDialogueRoutine == null) clueDialogueRoutine = StartCoroutine(PlayPanelClueSequence());
        }

        /// <summary>
        /// Plays panel clues in the order the panels were solved, each after its reveal time. The
        /// first gets CLUE_FIRST then CLUE_HELP, and later ones alternate. It stops as soon as
        /// either ending begins. Once the queue is empty with every panel solved, ALL_SOLVED and
        /// then FINAL_TASK play once, and then the vault is marked ready.
        /// </summary>
        private IEnumerator PlayPanelClueSequence()
        {
            while (clueRevealQueue.Count > 0 && !failureStarted && !successStarted)
            {
                int index = clueRevealQueue.Dequeue();
                while (Time.unscaledTime < panelRevealReadyAt[index] && !failureStarted && !successStarted)
                    yield return null;
                if (failureStarted || successStarted) break;

                bool firstClue = !firstClueExplained;
                // Post-increment: variants 0, 1, 2 give A, B, A.
                string guidance = firstClue ? "CLUE_FIRST" : ((laterClueVariant++ % 2) == 0 ? "CLUE_NEXT_A" : "CLUE_NEXT_B");
                QueueDialogueCue(guidance, PipPixelScreen.Mood.Curious, 110, 0f, Face.None, true, null);
                yield return WaitForDialogueCue(guidance);
                if (failureStarted || successStarted) break;
                if (firstClue)
                {
                    firstClueExplained = true;
                    QueueDialogueCue("CLUE_HELP", PipPixelScreen.Mood.Curious, 135, 0f, Face.None, true, null);
                    yield return WaitForDialogueCue("CLUE_HELP");
                }
            }

            if (!failureStarted && !successStarted && AllPanelsSolved() && !allSolvedCueQueued)
            {
                allSolvedCueQueued = true;
                QueueDialogueCue("ALL_SOLVED", PipPixelScreen.Mood.Excited, 120, 0f, Face.None, true, null);
                yield return WaitForDialogueCue("ALL_SOLVED");
                if (!failureStarted && !successStarted)
                {
                    QueueDialogueCue("FINAL_TASK", PipPixelScreen.Mood.Curious, 135, 0f, Face.None, true, null);
                    yield return WaitForDialogueCue("FINAL_TASK");
                    finalTaskPresented = true;
                    if (vault != null) vault.SetProgressionReady(true);
                }
            }
            // Cleared on every exit path, including breaks, so the next solve starts a new
            // coroutine.
            clueDialogueRoutine = null;
        }

        private bool AllPanelsSolved()
        {
            // An empty array counts as all solved.
            for (int i = 0; i < solvedPanels.Length; i++) if (!solvedPanels[i]) return false;
            return true;
        }

        private void OnVaultIncorrectCode()
        {
            TriggerJuicyFeedback(new Color(1f, 0.08f, PickupCameraArcHeight, 1f), 1f, 0.44f);
            RegisterUnsuccessfulAttempt();
            // Alternates A and B, starting with A.
            string id = vaultFailureCount++ % 2 == 0 ? "FINAL_WRONG_A" : "FINAL_WRONG_B";
            QueueFailureCue(id, PipPixelScreen.Mood.Worried, Face.Sanctum);
        }

        private void OnCalculatorInvalid()
        {
            calculatorInvalidInputPending = true;
            TriggerJuicyFeedback(new Color(1f, 0.08f, PickupCameraArcHeight, 1f), 0.72f, 0.32f);
            RegisterUnsuccessfulAttempt();
            // Only the first calculator error uses CALC_ERROR. Every later one uses
            // CALC_REPEATED_ERROR.
            string id = calculatorErrorCount++ == 0 ? "CALC_ERROR" : "CALC_REPEATED_ERROR";
            QueueFailureCue(id, PipPixelScreen.Mood.Curious, Face.Calculator);
        }

        private void OnRoutingFailed()
        {
            TriggerJuicyFeedback(new Color(1f, 0.08f, PickupCameraArcHeight, 1f), 0.78f, HoverPulseMaximum);
            RegisterUnsuccessfulAttempt();
            // True only for the first routing failure, within MenuControlTintSpeed seconds of
            // ROUTING_START being queued, while that cue is pending or playing.
            bool firstEntryGuidanceStillRelevant = routingFailureCount == 0
                && Time.unscaledTime - routingStartQueuedAt <= MenuControlTintSpeed
                && (IsCuePending("ROUTING_START") || activeReactionKey == "ROUTING_START");
            routingFailureCount++;
            // The count still rises, so the next failure is the second: count 2 picks
            // ROUTING_FAIL_B. Unsuppressed, odd counts give A and even counts give B.
            if (firstEntryGuidanceStillRelevant) return;
            string id = routingFailureCount % 2 == 1 ? "ROUTING_FAIL_A" : "ROUTING_FAIL_B";
            QueueFailureCue(id, PipPixelScreen.Mood.Worried, Face.PowerRouting);
        }

    }
}
