/*
 * Runs the main-menu camera montage, the lightning flashes, and the wake sequence that starts a
 * run. While the state is Menu, MenuMontage holds the main camera on a default pose and then plays
 * an ordered list of clips, each moving from a start mark to an end mark. A second camera renders
 * the next clip into a texture shown on a RawImage whose alpha crossfades, and the main camera
 * then takes over that pose. Every pose goes through SetMenuCameraPose, which adds a time-driven
 * sway. StartGame resets run state, stops the menu routines and launches WakeSequence, which eases
 * depth-of-field blur into a cued dialogue opening.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
namespace CysaVik
{
    public sealed partial class WorkshopGameFlow : MonoBehaviour
    {
        /// <summary>
        /// Checks the screen size each call and does work only when it changes. Any change marks
        /// the tutorial guide placement as uncached. When the montage compositor is ready, a render
        /// texture at the new size replaces the old one on the blend camera and the image.
        /// </summary>
        private void UpdateResolutionDependentLayout()
        {
            // Each side is raised to at least MinimumMontageTextureDimension, so a zero-sized or
            // tiny window still gets a usable texture size.
            int targetWidth = Mathf.Max(MinimumMontageTextureDimension, Screen.width);
            int targetHeight = Mathf.Max(MinimumMontageTextureDimension, Screen.height);
            // An unchanged size returns here, so a new texture is not allocated on every frame.
            if (targetWidth == lastObservedScreenWidth && targetHeight == lastObservedScreenHeight)
            {
                return;
            }

            lastObservedScreenWidth = targetWidth;
            lastObservedScreenHeight = targetHeight;
            tutorialGuidePositionCached = false;
            positionedTutorialGuideStep = WorkshopGameFlow.TutorialGuideStep.None;

            if (!menuMontageCompositorReady || mainCamera == null || menuBlendCamera == null || menuMontageImage == null)
            {
                return;
            }

            // If creation fails, the old texture stays in place and keeps rendering at the old
            // size.
            RenderTexture replacementTexture = CreateMenuCameraTexture("Menu Montage Blend", targetWidth, targetHeight);
            if (replacementTexture == null)
            {
                return;
            }

            // The new texture is assigned to both users before the old one is destroyed, so
            // neither the camera nor the image ever points at a destroyed texture.
            RenderTexture retiredTexture = menuCameraTexture;
            menuCameraTexture = replacementTexture;
            menuBlendCamera.targetTexture = replacementTexture;
            menuMontageImage.texture = replacementTexture;
            if (retiredTexture != null)
            {
                // Release frees the GPU surface, and Destroy then removes the texture object
                // itself.
                retiredTexture.Release();
                Destroy(retiredTexture);
            }
        }

        /// <summary>
        /// Only the alpha channel changes, and it is clamped to 0..1. The RGB tint is kept, and a
        /// null image is ignored.
        /// </summary>
        private static void SetMontageImageAlpha(RawImage image, float alpha)
        {
            if (image == null) return;
            Color color = image.color;
            color.a = Mathf.Clamp01(alpha);
            image.color = color;
        }

        /// <summary>
        /// Exits at once when reduced motion is on, no usable montage exists, or the compositor is
        /// not ready. Otherwise it loops for as long as the state stays Menu.
        /// </summary>
        private IEnumerator MenuMontage()
        {
            if (reducedMotion || !HasUsableMenuMontage() || !menuMontageCompositorReady) yield break;

            // Hold the default menu view for the startup delay, then play the
            // configured clips in their saved order.
            yield return IdleDefaultViewForDuration(Mathf.Max(0f, montageStartupDelay));
            if (state != FlowState.Menu)
            {
                yield break;
            }

            // Clips missing either mark are skipped. The shortest duration is taken only over the
            // kept clips, so a skipped clip does not shrink the crossfade.
            List<MenuMontageClip> playableClips = new List<MenuMontageClip>();
            float shortestClipDuration = float.MaxValue;
            foreach (MenuMontageClip clip in menuMontageClips)
            {
                if (clip == null || clip.startMark == null || clip.endMark == null)
                {
                    continue;
                }

                playableClips.Add(clip);
                shortestClipDuration = Mathf.Min(shortestClipDuration, GetMontageClipDuration(clip));
            }

            // With no playable clips, the routine ends after the startup idle and leaves the
            // camera on the default view.
            if (playableClips.Count == 0) yield break;

            // The crossfade is capped to a quarter of the shortest clip so a short
            // clip never spends its whole length fading.
            float crossfadeDuration = Mathf.Min(
                Mathf.Max(0f, montageCrossfadeDuration),
                shortestClipDuration * 0.25f);
            while (state == FlowState.Menu)
            {
                // Start a new lightning flash each loop if none is running.
                if (lightningRoutine == null)
                {
                    // FlashLightning sets lightningRoutine back to null when it finishes. A new
                    // flash therefore starts only after the previous one has completed.
                    lightningRoutine = StartCoroutine(FlashLightning());
                }

                yield return PlayMenuMontageLoop(playableClips, crossfadeDuration);
                if (state != FlowState.Menu)
                {
                    yield break;
                }

                // Idle on the default menu camera for a random pause before the
                // montage restarts from the beginning.
                float minimumPause = Mathf.Max(0f, montageLoopMinimumPause);
                // The maximum is raised to the minimum so the range is never inverted. For
                // example, a minimum of 3 and a maximum of 2 give a fixed 3 s pause.
                float maximumPause = Mathf.Max(minimumPause, montageLoopMaximumPause);
                float restartPause = UnityEngine.Random.Range(minimumPause, maximumPause);
                yield return IdleDefaultViewForDuration(restartPause);
            }
        }

        /// <summary>
        /// Reapplies the default pose on every frame rather than once, because SetMenuCameraPose
        /// derives its sway from the current time. Unscaled time keeps the idle running when
        /// Time.timeScale changes.
        /// </summary>
        private IEnumerator IdleDefaultViewForDuration(float duration)
        {
            if (state != FlowState.Menu || mainCamera == null) yield break;

            float elapsed = 0f;
            float idleDuration = Mathf.Max(0f, duration);
            // A zero-length gap restores the default pose once instead of stalling a frame.
            if (idleDuration <= 0f)
            {
                SetDefaultMenuCameraPose();
                yield break;
            }
            while (elapsed < idleDuration && state == FlowState.Menu)
            {
                // Elapsed is clamped to the duration, so the loop ends on exactly the requested
                // length.
                elapsed = Mathf.Min(idleDuration, elapsed + Time.unscaledDeltaTime);
                SetDefaultMenuCameraPose();
                yield return null;
            }

            // The final pose is applied only while still in the menu, so a state change made
            // during the wait is not overwritten.
            if (state == FlowState.Menu)
            {
                SetDefaultMenuCameraPose();
            }
        }

        private void SetDefaultMenuCameraPose()
        {
            if (mainCamera != null)
            {
                SetMenuCameraPose(
                    mainCamera,
                    menuStartPosition,
                    menuStartRotation,
                    menuStartFieldOfView);
            }
        }

        /// <summary>
        /// The 0.1 s floor keeps the progress division in SetCameraOnMontagePath away from zero.
        /// For example, a panDuration of 0 plays as 0.1 s.
        /// </summary>
        private static float GetMontageClipDuration(MenuMontageClip clip)
        {
            return Mathf.Max(0.1f, clip.panDuration);
        }

        /// <summary>
        /// Plays one pass through the clips. The first clip fades in, each adjacent pair then
        /// crossfades, and the last clip runs to its end. currentClipElapsed carries how far the
        /// clip now on the main camera has already advanced, so each phase resumes that clip's path
        /// where the previous phase left it.
        /// </summary>
        private IEnumerator PlayMenuMontageLoop(List<MenuMontageClip> clips, float crossfadeDuration)
        {
            MenuMontageClip firstClip = clips[0];
            float firstClipDuration = GetMontageClipDuration(firstClip);

            // The first clip fades in over the default view.
            float firstFadeDuration = Mathf.Min(crossfadeDuration, firstClipDuration);
            yield return FadeIntoFirstMontageClip(firstClip, firstClipDuration, firstFadeDuration);
            if (state != FlowState.Menu) yield break;

            // The main camera takes over the first clip at the fade's end time. With a single
            // clip, the for loop is skipped and FinishMontageClip continues from this point.
            float currentClipElapsed = firstFadeDuration;
            for (int clipIndex = 0; clipIndex < clips.Count - 1; clipIndex++)
            {
                MenuMontageClip currentClip = clips[clipIndex];
                MenuMontageClip nextClip = clips[clipIndex + 1];
                yield return TransitionBetweenMontageClips(
                    currentClip,
                    nextClip,
                    currentClipElapsed,
                    crossfadeDuration);
                if (state != FlowState.Menu) yield break;

                // The next clip has already run for two crossfade windows when it
                // becomes the main output.
                currentClipElapsed = crossfadeDuration * 2f;
            }

            MenuMontageClip finalClip = clips[clips.Count - 1];
            yield return FinishMontageClip(finalClip, currentClipElapsed);
        }

        /// <summary>
        /// The blend camera renders the clip into the texture shown by menuMontageImage. Raising
        /// that image's alpha from 0 to 1 reveals the clip over the main camera's default view. The
        /// main camera then copies the blend camera's pose and the overlay is hidden, so the
        /// visible frame does not jump.
        /// </summary>
        private IEnumerator FadeIntoFirstMontageClip(
            MenuMontageClip clip,
            float clipDuration,
            float fadeDuration)
        {
            if (state != FlowState.Menu || mainCamera == null || menuBlendCamera == null) yield break;

            // Position the hidden blend camera on the clip's start mark before showing it.
            menuBlendCamera.transform.SetPositionAndRotation(clip.startMark.position, clip.startMark.rotation);
            menuBlendCamera.fieldOfView = clip.fieldOfView;
            menuBlendCamera.enabled = true;
            // The overlay starts fully transparent, so the newly enabled blend camera does not
            // appear before the fade begins.
            SetMontageImageAlpha(menuMontageImage, 0f);

            float elapsed = 0f;
            while (elapsed < fadeDuration && state == FlowState.Menu)
            {
                elapsed = Mathf.Min(fadeDuration, elapsed + Time.unscaledDeltaTime);

                // Keep the main camera on the default view while the blend camera
                // advances along the new clip and fades in.
                SetDefaultMenuCameraPose();
                SetCameraOnMontagePath(menuBlendCamera, clip, elapsed, clipDuration);
                // The loop body runs only when fadeDuration is above zero, so this division never
                // divides by zero.
                SetMontageImageAlpha(menuMontageImage, elapsed / fadeDuration);
                yield return null;
            }

            if (state == FlowState.Menu)
            {
                // Setting the pose at exactly fadeDuration matches the elapsed time from which
                // PlayMenuMontageLoop resumes this clip on the main camera.
                SetCameraOnMontagePath(menuBlendCamera, clip, fadeDuration, clipDuration);

                // Hand the blend camera's pose over to the main camera.
                mainCamera.transform.SetPositionAndRotation(
                    menuBlendCamera.transform.position,
                    menuBlendCamera.transform.rotation);
                mainCamera.fieldOfView = menuBlendCamera.fieldOfView;
            }

            // This runs even if the state left Menu, so the blend camera and overlay are always
            // switched off when the routine ends.
            menuBlendCamera.enabled = false;
            SetMontageImageAlpha(menuMontageImage, 0f);
        }

        /// <summary>
        /// Runs in three phases. First, the main camera plays the current clip up to
        /// transitionStart. Next, the hidden blend camera pre-rolls the next clip for one window.
        /// Finally, the overlay fades in over a second window. Example: an 8 s clip with a 1 s
        /// crossfade entered at 1 s starts the transition at 6 s. The main camera then covers 6→7
        /// and 7→8, while the next clip covers 0→1 and 1→2, and that clip is handed over at 2 s.
        /// </summary>
        private IEnumerator TransitionBetweenMontageClips(
            MenuMontageClip currentClip,
            MenuMontageClip nextClip,
            float currentClipElapsed,
            float crossfadeDuration)
        {
            if (state != FlowState.Menu || mainCamera == null || menuBlendCamera == null) yield break;

            float currentClipDuration = GetMontageClipDuration(currentClip);
            float nextClipDuration = GetMontageClipDuration(nextClip);

            // Begin the overlap two crossfade windows before the outgoing clip ends,
            // or right away if the clip has already run past that point.
            float transitionStart = Mathf.Max(
                currentClipElapsed,
                currentClipDuration - (crossfadeDuration * 2f));
            // If currentClipElapsed has already reached transitionStart, this loop is skipped and
            // the overlap begins on the same frame.
            while (currentClipElapsed < transitionStart && state == FlowState.Menu)
            {
                currentClipElapsed = Mathf.Min(transitionStart, currentClipElapsed + Time.unscaledDeltaTime);
                SetCameraOnMontagePath(mainCamera, currentClip, currentClipElapsed, currentClipDuration);
                yield return null;
            }
            if (state != FlowState.Menu) yield break;

            // Put the next clip under the hidden blend camera while the current clip
            // stays fully visible for the first window.
            menuBlendCamera.transform.SetPositionAndRotation(nextClip.startMark.position, nextClip.startMark.rotation);
            menuBlendCamera.fieldOfView = nextClip.fieldOfView;
            menuBlendCamera.enabled = true;
            SetMontageImageAlpha(menuMontageImage, 0f);

            float preRollElapsed = 0f;
            // With a zero crossfade, both window loops are skipped and the handoff below places
            // the next clip at its start.
            while (preRollElapsed < crossfadeDuration && state == FlowState.Menu)
            {
                preRollElapsed = Mathf.Min(crossfadeDuration, preRollElapsed + Time.unscaledDeltaTime);
                currentClipElapsed = transitionStart + preRollElapsed;
                SetCameraOnMontagePath(mainCamera, currentClip, currentClipElapsed, currentClipDuration);
                SetCameraOnMontagePath(menuBlendCamera, nextClip, preRollElapsed, nextClipDuration);
                yield return null;
            }
            if (state != FlowState.Menu) yield break;

            // In the second window both clips keep moving while the next clip fades in.
            float fadeElapsed = 0f;
            while (fadeElapsed < crossfadeDuration && state == FlowState.Menu)
            {
                fadeElapsed = Mathf.Min(crossfadeDuration, fadeElapsed + Time.unscaledDeltaTime);
                // The outgoing clip is timed back from its end, so it reaches its end mark exactly
                // when the fade completes.
                currentClipElapsed = (currentClipDuration - crossfadeDuration) + fadeElapsed;
                float nextClipElapsed = crossfadeDuration + fadeElapsed;
                SetCameraOnMontagePath(mainCamera, currentClip, currentClipElapsed, currentClipDuration);
                SetCameraOnMontagePath(menuBlendCamera, nextClip, nextClipElapsed, nextClipDuration);
                // Only reached when crossfadeDuration is above zero, because the loop condition
                // requires it.
                SetMontageImageAlpha(menuMontageImage, fadeElapsed / crossfadeDuration);
                yield return null;
            }

            if (state == FlowState.Menu)
            {
                // Hand the next clip's pose over to the main camera.
                SetCameraOnMontagePath(
                    menuBlendCamera,
                    nextClip,
                    crossfadeDuration * 2f,
                    nextClipDuration);
                mainCamera.transform.SetPositionAndRotation(
                    menuBlendCamera.transform.position,
                    menuBlendCamera.transform.rotation);
                mainCamera.fieldOfView = menuBlendCamera.fieldOfView;
            }

            menuBlendCamera.enabled = false;
            SetMontageImageAlpha(menuMontageImage, 0f);
        }

        /// <summary>
        /// Plays the rest of the final clip on the main camera, starting from the elapsed time
        /// passed in. If that time already meets the duration, only the endpoint pose below is
        /// applied.
        /// </summary>
        private IEnumerator FinishMontageClip(MenuMontageClip clip, float elapsed)
        {
            if (state != FlowState.Menu || mainCamera == null) yield break;
            float duration = GetMontageClipDuration(clip);
            while (elapsed < duration && state == FlowState.Menu)
            {
                elapsed = Mathf.Min(duration, elapsed + Time.unscaledDeltaTime);
                SetCameraOnMontagePath(mainCamera, clip, elapsed, duration);
                yield return null;
            }

            // Leave the menu camera at the clip endpoint.
            if (state == FlowState.Menu)
            {
                SetCameraOnMontagePath(mainCamera, clip, duration, duration);
            }

        }

        /// <summary>
        /// Progress is elapsed/duration clamped to 0..1. Position moves linearly between the marks,
        /// rotation uses a spherical blend, and the field of view stays fixed for the clip.
        /// Example: 2 s into an 8 s clip puts the camera a quarter of the way along. The duration
        /// must be above zero, and callers pass GetMontageClipDuration values to ensure this.
        /// </summary>
        private void SetCameraOnMontagePath(
            Camera camera,
            MenuMontageClip clip,
            float elapsed,
            float duration)
        {
            float progress = Mathf.Clamp01(elapsed / duration);
            Vector3 position = Vector3.Lerp(clip.startMark.position, clip.endMark.position, progress);
            Quaternion rotation = Quaternion.Slerp(
                clip.startMark.rotation,
                clip.endMark.rotation,
                progress);
            SetMenuCameraPose(camera, position, rotation, clip.fieldOfView);
        }

        /// <summary>
        /// The sway depends only on unscaled time, so two cameras given the same base pose in the
        /// same frame get identical sway. This is what keeps the pose copies at handoff seamless.
        /// The position offset is rotated into the pose's local frame, and the small pitch/yaw/roll
        /// in degrees is applied in local space.
        /// </summary>
        private static void SetMenuCameraPose(
            Camera camera,
            Vector3 position,
            Quaternion rotation,
            float fieldOfView)
        {
            // Add a slow, subtle hand-held sway on top of the given pose.
            float t = Time.unscaledTime;
            Vector3 handPositionOffset = new Vector3(
                Mathf.Sin(t * MenuCameraIdlePositionXFrequency) * 0.025f,
                Mathf.Sin(t * MenuCameraIdlePositionYFrequency + 0.8f) * 0.016f,
                Mathf.Sin(t * MenuCameraIdlePositionZFrequency + MenuCameraIdlePositionZPhase) * MenuCameraIdlePositionZ);
            Quaternion organicRotation = Quaternion.Euler(
                Mathf.Sin(t * MenuCameraIdlePitchFrequency + MenuCameraIdlePitchPhase) * 0.16f,
                Mathf.Sin(t * MenuCameraIdleYawFrequency) * 0.32f,
                Mathf.Sin(t * MenuCameraIdleRollFrequency + 2.1f) * 0.08f);

            camera.transform.SetPositionAndRotation(
                position + rotation * handPositionOffset,
                rotation * organicRotation);
            camera.fieldOfView = fieldOfView;
        }

        /// <summary>
        /// Plays three strikes: a full-strength flash, a dim 0.24 flicker, and a random third
        /// flash. The first and third stay lit for 75 ms and the middle one for 45 ms, with gaps
        /// after the first two. The strikes stop early once the state leaves Menu. Clearing
        /// lightningRoutine at the end lets MenuMontage start the next flash.
        /// </summary>
        private IEnumerator FlashLightning()
        {
            lightningActive = true;
            PlayLightningAudio(WorkshopAudioCue.ThunderDistant);
            float peakMultiplier = UnityEngine.Random.Range(
                FailureEyeCloseOneDuration,
                1f);
            // A negative configured intensity is treated as 0, which keeps the light dark without
            // throwing.
            float peakIntensity = Mathf.Max(0f, lightningIntensity) * peakMultiplier;
            for (int strike = 0; strike < 3 && state == FlowState.Menu; strike++)
            {
                float strikePeak = strike == 1
                    ? 0.24f
                    : strike == 0
                        ? 1f
                        : UnityEngine.Random.Range(0.64f, WakeRollStraighteningEnd);
                if (lightningLight != null)
                {
                    lightningLight.intensity = peakIntensity * strikePeak;
                }

                // The skyline strength uses the random multiplier rather than lightningIntensity,
                // so the skyline glow is independent of the light's configured brightness.
                SetSkylineFlashStrength(peakMultiplier * strikePeak);

                // Realtime waits keep the flash timing the same whatever Time.timeScale is.
                yield return new WaitForSecondsRealtime(strike == 1 ? 0.045f : 0.075f);

                if (lightningLight != null) lightningLight.intensity = 0f;
                SetSkylineFlashStrength(0f);
                if (strike < 2)
                {
                    yield return new WaitForSecondsRealtime(
                        strike == 0
                            ? LightningFirstGapDuration
                            : LightningSecondGapDuration);
                }
            }

            lightningActive = false;
            if (lightningLight != null) lightningLight.intensity = 0f;
            SetSkylineFlashStrength(0f);
            // If the coroutine is stopped from outside, this line never runs, which is why
            // StopMenuLightning clears the handle and resets the light itself.
            lightningRoutine = null;
        }

        /// <summary>
        /// Starts a lightning flash during the wake sequence, after an optional delay.
        /// Only one wake flash runs at a time.
        /// </summary>
        private void StartWakeLightning(float delay)
        {
            // A wake flash still running makes later calls do nothing. For example, the flash that
            // WakeSequence requests after WAKE_02 fires only if the eye-opening flash has
            // finished.
            if (wakeLightningRoutine != null || state != FlowState.Waking) return;
            wakeLightningRoutine = StartCoroutine(
                FlashWakeLightning(Mathf.Max(0f, delay)));
        }

        /// <summary>
        /// Follows the same three-strike pattern as the menu flash but is gated on the Waking
        /// state. The handle is cleared both on the early exit after the delay and at the end, so
        /// another wake flash can be started later.
        /// </summary>
        private IEnumerator FlashWakeLightning(float delay)
        {
            if (delay > 0f) yield return new WaitForSecondsRealtime(delay);
            if (state != FlowState.Waking)
            {
                wakeLightningRoutine = null;
                yield break;
            }

            lightningActive = true;
            PlayLightningAudio(WorkshopAudioCue.ThunderDistant);
            float peakMultiplier = UnityEngine.Random.Range(
                FailureEyeCloseOneDuration,
                1f);
            float peakIntensity = Mathf.Max(0f, lightningIntensity) * peakMultiplier;
            for (int strike = 0; strike < 3 && state == FlowState.Waking; strike++)
            {
                float strikePeak = strike == 1
                    ? 0.24f
                    : strike == 0
                        ? 1f
                        : UnityEngine.Random.Range(0.64f, WakeRollStraighteningEnd);
                if (lightningLight != null)
                {
                    lightningLight.intensity = peakIntensity * strikePeak;
                }

                SetSkylineFlashStrength(peakMultiplier * strikePeak);

                yield return new WaitForSecondsRealtime(strike == 1 ? 0.045f : 0.075f);

                if (lightningLight != null) lightningLight.intensity = 0f;
                SetSkylineFlashStrength(0f);
                if (strike < 2)
                {
                    yield return new WaitForSecondsRealtime(
                        strike == 0
                            ? LightningFirstGapDuration
                            : LightningSecondGapDuration);
                }
            }

            lightningActive = false;
            if (lightningLight != null) lightningLight.intensity = 0f;
            SetSkylineFlashStrength(0f);
            wakeLightningRoutine = null;
        }

        /// <summary>
        /// Runs all three strikes regardless of state and uses the near thunder cue. The peak is
        /// scaled by intensityMultiplier, which has a floor of 0.1. Example: a roll of 0.95 with a
        /// multiplier of 2 gives 1.9, so the light can exceed its configured intensity while the
        /// skyline value is clamped to 1.
        /// </summary>
        private IEnumerator FlashEndingLightning(float intensityMultiplier)
        {
            lightningActive = true;
            PlayLightningAudio(WorkshopAudioCue.ThunderNear);
            float peakMultiplier = UnityEngine.Random.Range(0.9f, 1f);
            peakMultiplier *= Mathf.Max(0.1f, intensityMultiplier);
            float peakIntensity = Mathf.Max(0f, lightningIntensity) * peakMultiplier;
            for (int strike = 0; strike < 3; strike++)
            {
                float strikePeak = strike == 1
                    ? 0.24f
                    : strike == 0
                        ? 1f
                        : UnityEngine.Random.Range(TutorialPickupPulseMaximum, 0.96f);
                if (lightningLight != null)
                {
                    lightningLight.intensity = peakIntensity * strikePeak;
                }

                SetSkylineFlashStrength(Mathf.Clamp01(peakMultiplier * strikePeak));

                yield return new WaitForSecondsRealtime(strike == 1 ? 0.045f : 0.075f);

                if (lightningLight != null) lightningLight.intensity = 0f;
                SetSkylineFlashStrength(0f);
                if (strike < 2)
                {
                    yield return new WaitForSecondsRealtime(
                        strike == 0
                            ? LightningFirstGapDuration
                            : LightningSecondGapDuration);
                }
            }

            // Always restore the light and skyline so no flash stays lit.
            lightningActive = false;
            if (lightningLight != null) lightningLight.intensity = 0f;
            SetSkylineFlashStrength(0f);
        }

        /// <summary>
        /// A strength of zero or below puts back the renderer's base property block. A positive
        /// strength overrides the base map and colour to white and sets emission to white times 4 ×
        /// strength. For example, 0.5 yields an emission of 2.
        /// </summary>
        private void SetSkylineFlashStrength(float strength)
        {
            if (skylineFlashRenderer == null || skylineFlashMaterial == null || skylineFlashPropertyBlock == null) return;
            if (strength <= 0f)
            {
                skylineFlashRenderer.SetPropertyBlock(skylineBasePropertyBlock);
                return;
            }

            // Reading the current block first keeps any other per-renderer values before the flash
            // overrides are applied.
            skylineFlashRenderer.GetPropertyBlock(skylineFlashPropertyBlock);
            skylineFlashPropertyBlock.SetTexture(SkylineBaseMapProperty, Texture2D.whiteTexture);
            skylineFlashPropertyBlock.SetColor(SkylineBaseColorProperty, Color.white);
            // The emission map is set only if the material declares it, while the emission colour
            // is always written.
            if (skylineFlashMaterial.HasProperty(SkylineEmissionMapProperty))
            {
                skylineFlashPropertyBlock.SetTexture(SkylineEmissionMapProperty, Texture2D.whiteTexture);
            }
            skylineFlashPropertyBlock.SetColor(SkylineEmissionColorProperty, Color.white * (4f * Mathf.Clamp01(strength)));
            skylineFlashRenderer.SetPropertyBlock(skylineFlashPropertyBlock);
        }

        /// <summary>
        /// Does the cleanup that FlashLightning's tail would have done, because StopCoroutine skips
        /// it. Wake and ending flashes are not stopped here, but they also lose their light and
        /// skyline glow.
        /// </summary>
        private void StopMenuLightning()
        {
            if (lightningRoutine != null)
            {
                StopCoroutine(lightningRoutine);
                lightningRoutine = null;
            }
            lightningActive = false;
            if (lightningLight != null) lightningLight.intensity = 0f;
            SetSkylineFlashStrength(0f);
        }

        /// <summary>
        /// Places the main camera exactly on the stored menu pose, with no sway applied, and points
        /// it back at its original target texture with the blend camera and overlay off.
        /// </summary>
        private void ResetMenuMontageView()
        {
            if (menuBlendCamera != null)
            {
                menuBlendCamera.enabled = false;
            }

            if (mainCamera != null)
            {
                mainCamera.enabled = true;
                mainCamera.targetTexture = originalMainCameraTargetTexture;
                mainCamera.fieldOfView = menuStartFieldOfView;
                mainCamera.transform.SetPositionAndRotation(menuStartPosition, menuStartRotation);
            }
            SetMontageImageAlpha(menuMontageImage, 0f);
        }

        /// <summary>
        /// Returns the main camera to the target texture and enabled state saved in
        /// originalMainCameraTargetTexture and originalMainCameraEnabled. Clearing
        /// menuMontageCompositorReady makes MenuMontage and UpdateResolutionDependentLayout stop
        /// using the blend setup.
        /// </summary>
        private void RestoreMainCameraOutput()
        {
            if (menuBlendCamera != null)
            {
                menuBlendCamera.enabled = false;
            }

            if (mainCamera != null)
            {
                mainCamera.targetTexture = originalMainCameraTargetTexture;
                mainCamera.enabled = originalMainCameraEnabled;
            }
            SetMontageImageAlpha(menuMontageImage, 0f);
            menuMontageCompositorReady = false;
        }

        /// <summary>
        /// Acts only from the Menu state with no transition running. It resets per-run flags, the
        /// timer and camera shake, stops the menu coroutine and lightning, and switches audio to
        /// gameplay.
        /// </summary>
        private void StartGame()
        {
            if (state != FlowState.Menu || transitionRoutine != null) return;
            debugFailureRequested = false;
            ResetDialogueStateForRun();
            openingTutorialActive = true;
            openingAwaitingPickup = false;
            pickupIntroductionStarted = false;
            timerRunning = false;
            // The run time is floored at 1 s, so a zero or negative gameplaySeconds still gives a
            // valid countdown.
            timeRemaining = Mathf.Max(1f, gameplaySeconds);
            pipScreenForcedOff = false;
            pipPowerDownInProgress = false;
            capsulePresentationActive = false;
            capsulePresentationDragging = false;
            cameraShakeElapsed = 0f;
            cameraShakeRemaining = 0f;
            cameraShakeDuration = 0f;
            cameraShakeStrength = 0f;

            RestoreOrganicHeadMotion();
            headMotionBlend = 0f;

            // Stopping the montage directly ends the camera moves now rather than on the montage's
            // next state check.
            if (menuRoutine != null) StopCoroutine(menuRoutine);
            menuRoutine = null;
            StopMenuLightning();

            // Muffle all audio for the wake-in; it is restored later in the wake sequence.
            WorkshopAudioManager.Instance?.BeginWakeAudioMuffle();
            PlayAudio(WorkshopAudioCue.MenuClose);
            PlayAudio(WorkshopAudioCue.WakeStart);
            WorkshopAudioManager.Instance?.CrossfadeMusic(
                WorkshopAudioCue.GameplayMusic,
                0.9f);

            RestoreMainCameraOutput();
            // The state is set before WakeSequence starts, because StartWakeLightning and
            // FlashWakeLightning run only while the state is Waking.
            state = FlowState.Waking;
            cameraTransition = true;
            SetInputOwnership();
            openingRoutine = StartCoroutine(WakeSequence());
        }

        /// <summary>
        /// Sets the camera on the waking mark with the eyes closed and the blur full. It opens the
        /// eyes during WAKE_01, blinks twice during WAKE_02, then either rises to the seated mark
        /// or just refocuses. After that it enters Seated with the timer reset but stopped, plays
        /// cues WAKE_03 to WAKE_08 in order, and waits for the first pickup.
        /// </summary>
        private IEnumerator WakeSequence()
        {
            PlayAudio(WorkshopAudioCue.WakeBreath);
            StartWakeHeartbeatAudio();

            mainCamera.fieldOfView = GameplayCameraFieldOfView;
            SetCameraPose(wakingMark);
            if (reducedMotion)
            {
                // Limit the waking head roll when reduced motion is on.
                Vector3 wakeEuler = mainCamera.transform.eulerAngles;
                // DeltaAngle maps the 0..360 roll into -180..180 so the clamp works in both
                // directions. For example, 350° becomes -10° before it is clamped to
                // ±reducedMotionWakeRoll.
                wakeEuler.z = Mathf.Clamp(Mathf.DeltaAngle(0f, wakeEuler.z), -reducedMotionWakeRoll, reducedMotionWakeRoll);
                mainCamera.transform.rotation = Quaternion.Euler(wakeEuler);
            }

            // Start with the eyes fully closed.
            eyelidAmount = 1f;
            fadeAmount = 0f;

            SetWakeBokehBlur();
            SetMenuDigitalScreensPowered(true);
            if (pipScreen != null)
            {
                pipScreen.ShowFace(Vesper.PipPixelScreen.Mood.Sleepy, false);
            }

            BeginCueNow(
                "WAKE_01",
                Vesper.PipPixelScreen.Mood.Worried);

            yield return OpenWakeEyes();
            yield return WaitForDialogueCue("WAKE_01");
            BeginCueNow(
                "WAKE_02",
                Vesper.PipPixelScreen.Mood.Curious);
            // Each blink leaves a lower blur. The first reopens at 0.8 and the second at 0.72,
            // narrowing the focus step by step before the final refocus.
            yield return Blink(
                reducedMotion ? 0.05f : 0.1f,
                reducedMotion ? 0.08f : 0.22f,
                0.8f);
            yield return Blink(
                reducedMotion ? 0.05f : 0.1f,
                reducedMotion ? 0.08f : 0.22f,
                0.72f);

            // Start restoring the muffled audio, then wait for WAKE_02 to finish.
            WorkshopAudioManager.Instance?.BeginWakeAudioUnmuffle(
                WakeAudioUnmuffleDuration);

            yield return WaitForDialogueCue("WAKE_02");

            // With no delay, this flash lands on the frame after WAKE_02 ends, provided the flash
            // from the eye opening has finished.
            StartWakeLightning(0f);
            if (seatedMark != null)
            {
                yield return RiseAndReclineCamera(true);
            }
            else
            {
                yield return RefocusAfterFinalBlink();
            }
            SetFocusEffect(false);

            cameraTransition = false;
            state = FlowState.Seated;
            currentFace = WorkshopGameFlow.Face.None;
            // The timer is reset again here, so the time spent in the wake sequence is never
            // counted against the run.
            timeRemaining = Mathf.Max(1f, gameplaySeconds);
            timerRunning = false;

            StopWakeHeartbeatAudio();
            PlayAudio(WorkshopAudioCue.WakeRustle);
            UpdateCountdownDisplay();
            if (pipScreen != null)
            {
                pipScreen.ShowFace(Vesper.PipPixelScreen.Mood.Curious, false);
            }

            SetInputOwnership();

            yield return PlayCueAndWait(
                "WAKE_03",
                Vesper.PipPixelScreen.Mood.Excited);
            yield return PlayCueAndWait(
                "WAKE_04",
                Vesper.PipPixelScreen.Mood.Curious);
            yield return PlayCueAndWait(
                "WAKE_05",
                Vesper.PipPixelScreen.Mood.Worried);
            yield return PlayCueAndWait(
                "WAKE_06",
                Vesper.PipPixelScreen.Mood.Curious);
            yield return PlayCueAndWait(
                "WAKE_07",
                Vesper.PipPixelScreen.Mood.Curious);

            // The tutorial step and highlight are set before WAKE_08 plays, so the pickup can
            // already count while the line is spoken.
            tutorialGuideStep = WorkshopGameFlow.TutorialGuideStep.Pickup;
            StartTutorialPickupHighlight();
            openingAwaitingPickup = true;
            yield return PlayCueAndWait(
                "WAKE_08",
                Vesper.PipPixelScreen.Mood.Excited);

            // Wait until the player makes the first pickup or the opening tutorial ends.
            while (openingTutorialActive && (openingAwaitingPickup && !firstPickup))
            {
                yield return null;
            }
            openingAwaitingPickup = false;
            openingRoutine = null;
        }

        /// <summary>
        /// Opens the eyes slowly while the scene fades in and the blur eases off
        /// to the level held for the following blinks.
        /// </summary>
        private IEnumerator OpenWakeEyes()
        {
            float duration = reducedMotion ? 0.18f : WakeSlowEyeOpenDuration;
            float elapsed = 0f;
            eyelidAmount = 1f;
            // This overrides the fadeAmount of 0 set in WakeSequence, so the fade starts fully
            // covered.
            fadeAmount = 1f;
            SetWakeBlurAmount(1f);
            // An early lightning flash during the eye opening.
            StartWakeLightning(duration * 0.22f);

            while (elapsed < duration)
            {
                elapsed = Mathf.Min(
                    duration,
                    elapsed + Time.unscaledDeltaTime);
                float blurProgress = Mathf.Clamp01(elapsed / duration);
                float lidProgress = SmoothProgress(blurProgress);

                eyelidAmount = 1f - lidProgress;

                // The scene fade starts after the first 22% of the opening.
                float lateProgress = Mathf.Clamp01(
                    (blurProgress - 0.22f)
                    / 0.78f);
                fadeAmount = 1f - SmoothProgress(lateProgress);
                SetWakeBlurAmount(Mathf.Lerp(1f, 0.88f, lidProgress));
                yield return null;
            }

            // The end state is set explicitly so the blinks that follow start from exact values.
            eyelidAmount = 0f;
            fadeAmount = 0f;
            SetWakeBlurAmount(0.88f);
        }

        private void SetWakeBokehBlur()
        {
            SetWakeBlurAmount(1f);
        }

        /// <summary>
        /// Stores the clamped blur amount. At or below BoxLampClusterMinimumSpan, it switches back
        /// to Gaussian focus. Above that, it uses bokeh, moving the focus distance from the
        /// camera-to-cube distance (or 2 m) toward 0.1 m and the aperture from 8 to 1. Example: at
        /// 0.88 blur with the cube 3 m away, focus is 0.448 m and the aperture is 1.84.
        /// </summary>
        private void SetWakeBlurAmount(float blurAmount)
        {
            wakeBlurAmount = Mathf.Clamp01(blurAmount);

            if (focusDepthOfField == null)
            {
                return;
            }

            if (wakeBlurAmount <= BoxLampClusterMinimumSpan)
            {
                RestoreGaussianFocusAfterWake();
                return;
            }

            float originalFocusDistance = mainCamera != null && cube != null
                ? Mathf.Max(0.1f, Vector3.Distance(mainCamera.transform.position, CubeWorldCenter))
                : 2f;
            focusDepthOfField.mode.Override(DepthOfFieldMode.Bokeh);
            focusDepthOfField.focusDistance.Override(Mathf.Lerp(originalFocusDistance, 0.1f, wakeBlurAmount));
            focusDepthOfField.aperture.Override(Mathf.Lerp(8f, 1f, wakeBlurAmount));
            focusDepthOfField.focalLength.Override(WakeFocalLength);
            focusDepthOfField.highQualitySampling.Override(true);
            focusDepthOfField.active = true;
            if (mainCamera != null)
            {
                // OR-ing the flag keeps any depth modes that are already enabled while making sure
                // depth is available for the bokeh.
                mainCamera.depthTextureMode |= DepthTextureMode.Depth;
            }
        }

        /// <summary>
        /// Eases the blur from its current value to zero. The final call at 0 makes sure the switch
        /// back to Gaussian focus happens even if the last frame stopped just above the threshold.
        /// </summary>
        private IEnumerator RefocusAfterFinalBlink()
        {
            float duration = reducedMotion ? 0.24f : WakeFinalRefocusDuration;
            float startBlur = wakeBlurAmount;
            float elapsed = 0f;

            while (elapsed < duration)
            {
                elapsed = Mathf.Min(duration, elapsed + Time.unscaledDeltaTime);
                float progress = SmoothProgress(elapsed / duration);
                SetWakeBlurAmount(Mathf.Lerp(startBlur, 0f, progress));
                yield return null;
            }

            SetWakeBlurAmount(0f);
        }

        /// <summary>
        /// Restores the Gaussian settings but leaves the depth-of-field component inactive. The
        /// radius is clamped to the range 0.5 to MenuCameraIdlePositionZPhase.
        /// </summary>
        private void RestoreGaussianFocusAfterWake()
        {
            if (focusDepthOfField == null)
            {
                return;
            }

            focusDepthOfField.mode.Override(DepthOfFieldMode.Gaussian);
            focusDepthOfField.gaussianMaxRadius.Override(
                Mathf.Clamp(backgroundBlurRadius, 0.5f, MenuCameraIdlePositionZPhase));
            focusDepthOfField.gaussianStart.Override(0.2f);
            focusDepthOfField.gaussianEnd.Override(FinaleLightGlitchDuration);
            focusDepthOfField.active = false;
        }

        /// <summary>
        /// Closes the lids fully with blur 1, then reopens them to the given blur, so each blink
        /// can leave a different focus level.
        /// </summary>
        private IEnumerator Blink(float closeDuration, float openDuration, float openBlurAmount)
        {
            yield return AnimateEyelids(1f, closeDuration, 1f);
            yield return AnimateEyelids(0f, openDuration, openBlurAmount);
        }
    }
}
