/*
 * Pausing and resuming, the pause-only lightning, pointer cancellation and per-frame input routing
 * for the puzzle cube, plus screen hit tests and the eyelid fade sprites. ResumeGame leans on the
 * other pieces: it stops the lightning, starts a real-time fade of Time.timeScale, then calls
 * ClearPointerCapture before SetInputOwnership. That order matters because SetInputOwnership reads
 * the pointerBlockedFrame and suppressPointerUntilRelease values that ClearPointerCapture writes.
 * Focus loss and application pause use the same cancel-then-reassign sequence. The coroutine
 * handles pauseTimeScaleRoutine and pauseLightningRoutine are cleared when their routines end, so
 * the stop helpers can tell whether anything is still running.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;
using Vesper;

namespace CysaVik
{
    public sealed partial class WorkshopGameFlow : MonoBehaviour
    {
        /// <summary>
        /// Does nothing unless paused. AudioListener is unpaused at once, while the time scale
        /// eases back over the fade. Clearing pointer capture before reassigning ownership blocks
        /// puzzle input for the rest of this frame, and for as long as a button stays held, so the
        /// click that closed the menu never reaches a puzzle.
        /// </summary>
        private void ResumeGame()
        {
            if (!isPaused) return;
            PlayAudio(WorkshopAudioCue.MenuClose);
            StopPauseLightning();
            isPaused = false;
            TransitionTimeScale(1f);
            AudioListener.pause = false;
            ClearPointerCapture();
            SetInputOwnership();
        }
        private void TransitionTimeScale(float targetTimeScale)
        {
            // Cancelling first means only one fade ever writes Time.timeScale. A fade that is
            // replaced midway starts the new one from the in-between value it left behind.
            StopTimeScaleTransition();
            pauseTimeScaleRoutine = StartCoroutine(AnimateTimeScale(targetTimeScale));
        }
        private void StopTimeScaleTransition()
        {
            if (pauseTimeScaleRoutine == null) return;
            StopCoroutine(pauseTimeScaleRoutine);
            pauseTimeScaleRoutine = null;
        }
        private IEnumerator AnimateTimeScale(float targetTimeScale)
        {
            float startTimeScale = Time.timeScale;
            float startPauseBlend = pauseTransitionBlend;
            // The blend target follows the direction of the fade: any target below 1 counts as
            // pausing (blend 1), and 1 or above counts as resuming (blend 0).
            float targetPauseBlend = targetTimeScale < 1f ? 1f : 0f;
            const float duration = 2.10f;
            float elapsed = 0f;
            while (elapsed < duration)
            {
                // Real time drives the fade so it cannot stall with Time.timeScale.
                elapsed = Mathf.Min(duration, elapsed + Time.unscaledDeltaTime);
                // Example: halfway through the 2.10 s fade, elapsed is 1.05, so normalized is
                // SmoothProgress(0.5), and that one value drives both the time scale and the pause
                // blend.
                float normalized = SmoothProgress(elapsed / duration);
                Time.timeScale = Mathf.Lerp(startTimeScale, targetTimeScale, normalized);
                pauseTransitionBlend = Mathf.Lerp(startPauseBlend, targetPauseBlend, normalized);
                yield return null;
            }
            // Assigning the exact targets after the loop means the end values do not depend on
            // what SmoothProgress returns at 1. Clearing the handle lets StopTimeScaleTransition
            // treat a finished fade as a no-op.
            Time.timeScale = targetTimeScale;
            pauseTransitionBlend = targetPauseBlend;
            pauseTimeScaleRoutine = null;
        }

        private IEnumerator PauseLightningLoop()
        {
            while (isPaused)
            {
                // Each burst waits a random 3.20 to PauseLightningMaximumDelay seconds, and it
                // rechecks isPaused after the wait because a resume can land during it.
                float delay = Random.Range(3.20f, PauseLightningMaximumDelay);
                yield return new WaitForSeconds(delay);
                if (!isPaused) break;

                lightningActive = true;
                PlayLightningAudio(WorkshopAudioCue.ThunderDistant);
                float peakMultiplier = Random.Range(0.76f, 1.00f);
                // A negative lightningIntensity is clamped to 0. Example: intensity 2 and
                // multiplier 0.8 give a peak of 1.6, so the dim second strike at 0.24 reaches
                // 0.384 light and 0.192 skyline strength.
                float peakIntensity = Mathf.Max(0f, lightningIntensity) * peakMultiplier;

                // One generated observation: primary light, a strongly reduced
                // gap light, then a second softer light rather than a metronome.
                for (int strike = 0; strike < 3 && isPaused; strike++)
                {
                    // Strike 0 runs at full strength, strike 1 is the short 0.045 s dim flicker,
                    // and strike 2 takes a random 0.64 to 0.92.
                    float strength = strike == 1 ? 0.24f :
                        strike == 0 ? 1f : Random.Range(0.64f, 0.92f);
                    float duration = strike == 1 ? 0.045f : 0.075f;
                    yield return AnimatePauseLightningPulse(
                        peakIntensity * strength, peakMultiplier * strength, duration);
                    // Gaps follow only the first two strikes, and none follows once the game is
                    // unpaused.
                    if (strike >= 2 || !isPaused) continue;
                    float gap = strike == 0 ? LightningFirstGapDuration : LightningSecondGapDuration;
                    yield return new WaitForSeconds(gap);
                }

                // Each burst ends fully dark so the light never holds a partial value between
                // bursts.
                lightningActive = false;
                if (lightningLight != null) lightningLight.intensity = 0f;
                SetSkylineFlashStrength(0f);
            }
            // This reset is reached only when the loop exits by itself after a resume, and it also
            // clears the handle so a later pause can start a fresh loop.
            lightningActive = false;
            if (lightningLight != null) lightningLight.intensity = 0f;
            SetSkylineFlashStrength(0f);
            pauseLightningRoutine = null;
        }
        private IEnumerator AnimatePauseLightningPulse(
            float peakIntensity, float skylineStrength, float duration)
        {
            float elapsed = 0f;
            while (elapsed < duration && isPaused)
            {
                // This pulse uses scaled Time.deltaTime, unlike the time-scale fade.
                elapsed = Mathf.Min(duration, elapsed + Time.deltaTime);
                // The divisor is the larger of duration and BoxLampClusterMinimumSpan, so when
                // that floor exceeds duration, normalized stops short of 1 and the pulse is cut
                // off partway through its envelope.
                float normalized = Mathf.Clamp01(elapsed / Mathf.Max(BoxLampClusterMinimumSpan, duration));
                float attack = SmoothProgress(Mathf.Clamp01(normalized / 0.18f));
                float decay = 1f - SmoothProgress(Mathf.Clamp01((normalized - 0.18f) / FailureEyeCloseOneDuration));
                // Attack rises over the first 0.18 of normalized time. Decay begins at 0.18 and
                // spreads over FailureEyeCloseOneDuration normalized units. Taking the minimum
                // gives a single rise-then-fall shape.
                float envelope = Mathf.Min(attack, decay);
                if (lightningLight != null) lightningLight.intensity = peakIntensity * envelope;
                SetSkylineFlashStrength(Mathf.Clamp01(skylineStrength * envelope));
                yield return null;
            }
            // The light is zeroed after the loop because unpausing can end it at any point in the
            // envelope.
            if (lightningLight != null) lightningLight.intensity = 0f;
            SetSkylineFlashStrength(0f);
        }
        private void StopPauseLightning()
        {
            // StopCoroutine skips the loop's own cleanup, so the darkening is repeated below
            // whether or not a loop was running.
            if (pauseLightningRoutine != null)
            {
                StopCoroutine(pauseLightningRoutine);
                pauseLightningRoutine = null;
            }
            lightningActive = false;
            if (lightningLight != null) lightningLight.intensity = 0f;
            SetSkylineFlashStrength(0f);
        }
        private void OnApplicationFocus(bool hasFocus)
        {
            // Only losing focus acts here. Regaining focus leaves the game paused until the player
            // resumes.
            if (hasFocus) return;
            ClearPointerCapture();
            // Menu, Success and TimeExpired are never auto-paused. In those states, and when
            // already paused, only input ownership is recomputed after the pointer is cleared.
            if (!isPaused && state != FlowState.Menu && state != FlowState.Success &&
                state != FlowState.TimeExpired) PauseGame();
            else SetInputOwnership();
        }
        private void OnApplicationPause(bool pause)
        {
            // Same rule as focus loss, applied when the application is paused.
            if (!pause) return;
            ClearPointerCapture();
            if (!isPaused && state != FlowState.Menu && state != FlowState.Success &&
                state != FlowState.TimeExpired) PauseGame();
            else SetInputOwnership();
        }
        private void ResetRouterPointer()
        {
            // This resets only the router's own drag state. Puzzle components are cancelled
            // separately in CancelPuzzlePointers.
            heldPointer = false;
            pointerDragging = false;
            pointerCapture = PointerCapture.None;
            pointerDownFace = Face.None;
            pointerDown = pointerLast = Vector2.zero;
        }
        private void CancelPuzzlePointers()
        {
            // Each puzzle reference is checked on its own because any of them may be unassigned.
            if (calculator != null) calculator.CancelPointer();
            if (routing != null) routing.CancelPointer();
            if (pressure != null) pressure.CancelPointer();
            if (optics != null) optics.CancelPointer();
            if (maze != null) maze.CancelPointer();
            if (vault != null) vault.CancelPointer();
            if (writingPaper != null)
            {
                // Both writing and erasing are cancelled, since the paper can be in either mode
                // when capture is lost.
                writingPaper.CancelWriting();
                writingPaper.CancelErasing();
            }
        }
        private void ClearPointerCapture()
        {
            ResetRouterPointer();
            puzzlePointerFrameAllowed = false;
            writingPointerFrameAllowed = false;
            // Maze tilt inputs are zeroed so an interrupted tilt does not keep steering the maze.
            mazePitch = mazeRoll = 0f;
            // If either button is still held, input stays suppressed until it is released, so a
            // press that spans the interruption is never read as a new press.
            suppressPointerUntilRelease = IsPointerHeld() || IsPointerHeld(true);
            pointerBlockedFrame = Time.frameCount;
            CancelPuzzlePointers();
            if (cubeOrbit != null) cubeOrbit.CancelPointer();
        }
        private void CancelInspectionPointer()
        {
            // The capture mode is read first because ClearPointerCapture resets it to None.
            bool wasOrbiting = pointerCapture == PointerCapture.Orbit;
            ClearPointerCapture();
            // An orbit drag interrupted while inspecting snaps focus to the nearest face, so the
            // cube is not left between faces.
            if (wasOrbiting && !isPaused && !cameraTransition && state == FlowState.Inspecting)
                FocusFace(NearestFace(cube.rotation));
        }

        private bool UpdatePointerSuppression()
        {
            // While waiting for release this returns false even on the frame both buttons come up,
            // so input resumes on the next frame.
            if (suppressPointerUntilRelease)
            {
                // Only releasing the original pointer ends this suppression.
                if (!IsPointerHeld(false) && !IsPointerHeld(true))
                    suppressPointerUntilRelease = false;
                return false;
            }
            // Example: blocked at frame 100 with nothing held, this returns false during frame 100
            // and true from frame 101.
            return Time.frameCount > pointerBlockedFrame;
        }
        private void SetInputOwnership()
        {
            bool tutorialPuzzle = TutorialInteractionAllowed();
            // Face input requires the FaceFocused state with no pause, transition, success,
            // failure or pending suppression. While the opening tutorial's dialogue is showing,
            // TutorialInteractionAllowed must also be true.
            bool rawFaceInput = !isPaused &&
                (!openingTutorialActive || !dialogueActive || tutorialPuzzle) && !cameraTransition && !successStarted &&
                !failureStarted && !suppressPointerUntilRelease &&
                Time.frameCount > pointerBlockedFrame && state == FlowState.FaceFocused;
            // Puzzles are cut off while the paper holds the pointer or a stroke is in progress, so
            // a single stroke never drives both.
            bool puzzleInput = rawFaceInput && pointerCapture != PointerCapture.WritingPaper &&
                pointerCapture != PointerCapture.ErasingPaper &&
                (writingPaper == null || !writingPaper.IsWriting);
            bool calculatorStep = openingTutorialActive && tutorialGuideStep == TutorialGuideStep.Calculator;
            bool paperStep = openingTutorialActive && tutorialGuideStep == TutorialGuideStep.Paper;
            if (calculator != null)
                calculator.readMouse = puzzleInput && currentFace == Face.Calculator &&
                    (!openingTutorialActive || calculatorStep);
            // Routing, pressure and optics stay locked for the whole opening tutorial. The
            // calculator unlocks only at the Calculator step, while the maze and vault have no
            // tutorial gate.
            if (routing != null) routing.readMouse = puzzleInput && currentFace == Face.PowerRouting && !openingTutorialActive;
            if (pressure != null) pressure.readMouse = puzzleInput && currentFace == Face.PressureRegulator && !openingTutorialActive;
            if (optics != null) optics.readMouse = puzzleInput && currentFace == Face.OpticalIndex && !openingTutorialActive;
            if (maze != null)
            {
                maze.readMouse = puzzleInput && currentFace == Face.GravityMaze;
                // Pausing always freezes the maze. Otherwise an unsolved maze freezes on failure,
                // time expiry or success, and a released ball also freezes outside MazeTilting,
                // during a camera transition or while tilting is suspended.
                bool freezeMaze = isPaused || (!maze.IsSolved &&
                    (failureStarted || state == FlowState.TimeExpired || successStarted ||
                    (maze.IsReleased && (state != FlowState.MazeTilting || cameraTransition || mazeTiltSuspended))));
                // The simulation is told only when the frozen state actually changes.
                if (maze.IsSimulationPaused != freezeMaze) maze.SetSimulationPaused(freezeMaze);
            }
            if (vault != null) vault.readMouse = puzzleInput && currentFace == Face.Sanctum;
            // Orbit mouse control is switched off on every pass.
            if (cubeOrbit != null) cubeOrbit.mouseControl = false;
            if (writingPaper != null)
            {
                // The paper also needs writingPointerFrameAllowed, which ClearPointerCapture
                // resets to false.
                bool paperInput = rawFaceInput && currentFace == Face.Calculator &&
                    (!openingTutorialActive || paperStep) && writingPointerFrameAllowed;
                writingPaper.readMouse = paperInput;
                // A stroke in progress is cancelled when paper input is lost, so it does not
                // resume later from a stale point.
                if (!paperInput && writingPaper.IsWriting) writingPaper.CancelWriting();
            }
        }
        private void HandleInspectionState(bool active)
        {
            if (cubeOrbit != null) cubeOrbit.SetExternalRotationControl(active);
        }

        private bool ReadPointer(out Vector2 position, out bool pressed, out bool released,
            bool orbitButton = false)
        {
            Mouse mouse = Mouse.current;
            // With no mouse connected, all outputs are zeroed and false is returned, so callers
            // must check the result before using position.
            if (mouse == null)
            {
                position = Vector2.zero;
                pressed = false;
                released = false;
                return false;
            }
            position = mouse.position.ReadValue();
            // orbitButton switches every read from the left button to the right.
            pressed = orbitButton ? mouse.rightButton.wasPressedThisFrame : mouse.leftButton.wasPressedThisFrame;
            released = orbitButton ? mouse.rightButton.wasReleasedThisFrame : mouse.leftButton.wasReleasedThisFrame;
            return true;
        }
        private bool IsPointerHeld(bool orbitButton = false)
        {
            Mouse mouse = Mouse.current;
            return mouse != null && (orbitButton ? mouse.rightButton.isPressed : mouse.leftButton.isPressed);
        }
        private bool HitAnyCube(Vector2 position)
        {
            Ray ray = mainCamera.ScreenPointToRay(position);
            int count = pointerRaycastBuffer.Cast(ray, 100f, Physics.DefaultRaycastLayers,
                QueryTriggerInteraction.Collide);
            float nearestCube = float.PositiveInfinity;
            float nearestOther = float.PositiveInfinity;
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = pointerRaycastBuffer[i];
                if (hit.collider == null) continue;
                // Any collider on the cube or one of its descendants counts as a cube hit. Every
                // other collider along the ray can occlude it.
                bool cubeCollider = hit.collider.transform == cube || hit.collider.transform.IsChildOf(cube);
                if (cubeCollider) nearestCube = Mathf.Min(nearestCube, hit.distance);
                else nearestOther = Mathf.Min(nearestOther, hit.distance);
            }
            // Renderer bounds are world-axis boxes, so enabled visible parts with no collider
            // still register as hits, slightly generously.
            foreach (Renderer face in cube.GetComponentsInChildren<Renderer>(false))
            {
                if (face == null || !face.enabled || !face.gameObject.activeInHierarchy) continue;
                if (!face.bounds.IntersectRay(ray, out float entry)) continue;
                nearestCube = Mathf.Min(nearestCube, entry);
            }
            // A strict comparison means a ray that hits nothing returns false, since both
            // distances stay infinite. Example: cube bounds at 4.2 against a wall collider at 3.0
            // also give false.
            return nearestCube < nearestOther;
        }
        private Face HitFace(Vector2 position)
        {
            Ray ray = mainCamera.ScreenPointToRay(position);
            int count = pointerRaycastBuffer.Cast(ray, 100f, Physics.DefaultRaycastLayers,
                QueryTriggerInteraction.Collide);
            float nearest = float.PositiveInfinity;
            Face result = Face.None;
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = pointerRaycastBuffer[i];
                if (hit.collider == null) continue;
                // Only colliders registered in faceVolumes count, and other geometry never blocks
                // them. The closest registered face wins, and Face.None is returned when there is
                // no such hit.
                if (faceVolumes.TryGetValue(hit.collider, out Face face) && hit.distance < nearest)
                {
                    nearest = hit.distance;
                    result = face;
                }
            }
            return result;
        }
        private bool PointerOverInterface(Vector2 position)
        {
            // In these states the whole screen counts as interface, which blocks every world
            // click.
            if (state == FlowState.Menu || isPaused || state == FlowState.Success || state == FlowState.TimeExpired)
                return true;
            if (EventSystem.current != null && EventSystem.current.IsPointerOverGameObject()) return true;
            // Input positions count up from the bottom of the screen, so the y value is flipped to
            // measure down from the top.
            float guiY = Screen.height - position.y;
            var hudCanvas = gameplayHud != null ? gameplayHud.GetComponentInParent<Canvas>() : null;
            float scale = hudCanvas != null ? Mathf.Max(OrganicHeadHorizontalAmplitude, hudCanvas.scaleFactor) : 1f;
            // The top-left 124×62 and top-right 208×82 regions are scaled by the HUD canvas
            // factor, which is floored by OrganicHeadHorizontalAmplitude. Example: at scale 1 on a
            // 1080-high screen, position (100, 1050) gives guiY 30, which lands in the left
            // region.
            if (position.x < 124f * scale && guiY < 62f * scale) return true;
            if (position.x > Screen.width - 208f * scale && guiY < 82f * scale) return true;
            return false;
        }
        private T GetUIComponent<T>(string path) where T : Component
        {
            Transform t = FindTransform(path);
            // Returns null if the path is not found or the component is missing.
            return t != null ? t.GetComponent<T>() : null;
        }
        private void SetupSoftEyelidGradients()
        {
            // The textures come back through out parameters so they are kept alongside the
            // sprites. Both sprites are built even when an image is unassigned.
            eyelidTopSprite = CreateEyelidGradientSprite(true, out eyelidTopTexture);
            eyelidBottomSprite = CreateEyelidGradientSprite(false, out eyelidBottomTexture);
            if (eyelidTopImage != null)
            {
                eyelidTopImage.type = Image.Type.Simple;
                eyelidTopImage.preserveAspect = false;
                eyelidTopImage.color = Color.black;
                eyelidTopImage.sprite = eyelidTopSprite;
                // With raycasting off, the full-screen lids never block UI pointer events.
                eyelidTopImage.raycastTarget = false;
            }
            if (eyelidBottomImage != null)
            {
                eyelidBottomImage.type = Image.Type.Simple;
                eyelidBottomImage.preserveAspect = false;
                eyelidBottomImage.color = Color.black;
                eyelidBottomImage.sprite = eyelidBottomSprite;
                eyelidBottomImage.raycastTarget = false;
            }
        }

        private Sprite CreateEyelidGradientSprite(bool upperLid, out Texture2D texture)
        {
            const int resolution = 128;
            // This is a linear-space, non-mipmapped 128×128 texture, clamped so the edges do not
            // wrap.
            texture = new Texture2D(resolution, resolution, TextureFormat.RGBA32, false, true)
            {
                name = upperLid ? "Wake eyelid upper soft edge" : "Wake eyelid lower soft edge",
                // Bilinear (not Point) so the baked gradient is sampled
                // smoothly instead of into visible slats when the full-screen
                // image is scaled up to the display.
                filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp
            };
            var pixels = new Color32[resolution * resolution];
            for (int y = 0; y < resolution; y++)
            {
                float normalizedRow = y / (float)(resolution - 1);
                // The outer loop runs across the width of the texture. The curve is 0 at the
                // middle column and 1 at the sides, so the fade starts at 0.012 in the center and
                // 0.055 at the edges.
                float centeral = normalizedRow * 2f - 1f;
                float curve = centeral * centeral;
                float edge = Mathf.Lerp(0.012f, 0.055f, curve);
                for (int x = 0; x < resolution; x++)
                {
                    float inwardProgress = (upperLid ? x / (float)(resolution - 1) : 1f - x / (float)(resolution - 1));
                    // Example: in the middle column, an inwardProgress of 0.092 gives
                    // SmoothProgress(0.5), so alpha sits between the 0.88 floor and 1. Every pixel
                    // is at least 0.88 opaque.
                    float blend = SmoothProgress(Mathf.Clamp01((inwardProgress - edge) / 0.160f));
                    float alpha = Mathf.Lerp(0.88f, 1f, blend);
                    // SetPixels32 stores rows bottom-up, with index y·width+x. Writing
                    // x·resolution+y swaps the axes, so inwardProgress runs vertically: the upper
                    // lid rises from 0.88 at the bottom to full at the top, and the lower lid runs
                    // the other way.
                    pixels[x * resolution + y] = new Color32(0, 0, 0, (byte)Mathf.RoundToInt(alpha * 255f));
                }
            }
            texture.SetPixels32(pixels);
            // Uploading without mipmaps and marking the texture non-readable frees the CPU copy,
            // after which the pixels can no longer be read or written.
            texture.Apply(false, true);
            return Sprite.Create(texture, new Rect(0f, 0f, resolution, resolution),
                new Vector2(0.5f, 0.5f), 100f);
        }
    }
}
