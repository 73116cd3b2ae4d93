/*
 * Gives menu controls animated hover, press and release feedback, drives the impact "juice"
 * (camera shake, a screen flash and a spark burst), and rebuilds which UI panels and texts are
 * visible for the current flow state. RegisterMenuControlFeedback fills the menuControlFeedback
 * dictionary and hooks EventTrigger callbacks that flip each entry's hovered and pressed flags;
 * UpdateMenuControlFeedback then eases scale and tint toward those flags every frame.
 * TriggerJuicyFeedback only sets timers, colors and strengths, and UpdateJuicyFeedback counts them
 * down. SetupJuiceFeedback has to run first, or the flash and spark parts are skipped by their
 * null checks. RefreshPresentation finishes by calling UpdateTutorialGuidePresentation for the
 * click-icon guide.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;
using Vesper;

namespace CysaVik
{
    public sealed partial class WorkshopGameFlow : MonoBehaviour
    {
        /// <summary>
        /// Registers a control once, keyed by the Selectable itself. Colors are captured at this
        /// moment as the resting colors, so registering while a graphic is already tinted makes
        /// that tint permanent.
        /// </summary>
        private void RegisterMenuControlFeedback(Selectable selectable, params Graphic[] graphics)
        {
            if (selectable == null || menuControlFeedback.ContainsKey(selectable)) return;
            // Turning off Unity's built-in transition stops its own color tint from fighting the
            // manual tint applied in UpdateMenuControlFeedback.
            selectable.transition = Selectable.Transition.None;; RectTransform rect;
            Slider sliderTarget = selectable as Slider;
            // A slider scales its target graphic, usually the handle, instead of the whole slider.
            // Any other control scales its own RectTransform, and without one it is left
            // unregistered.
            rect = sliderTarget != null && sliderTarget.targetGraphic != null ? sliderTarget.targetGraphic.rectTransform : selectable.GetComponent<RectTransform>();
            if (rect == null) return;
            var uniqueGraphics = new List<Graphic>();
            // Nulls and duplicates are dropped so each graphic is tinted once and has exactly one
            // matching entry in originalColors.
            if (graphics != null) for (int i = 0; i < graphics.Length; ++i) if (graphics[i] != null && !uniqueGraphics.Contains(graphics[i])) uniqueGraphics.Add(graphics[i]);
            Graphic[] actualGraphics = uniqueGraphics.ToArray();
            Color[] originals = new Color[actualGraphics.Length]; for (int i = 0; i < actualGraphics.Length; ++i) originals[i] = actualGraphics[i].color;
            // baseScale is the resting size. Later scaling multiplies it, so a control authored at
            // 0.8 stays relative to 0.8.
            menuControlFeedback.Add(selectable, new MenuControlFeedback { selectable = selectable, rectTransform = rect, graphics = actualGraphics, originalColors = originals, baseScale = rect.localScale });
            var trigger = selectable.GetComponent<EventTrigger>();
            // An existing EventTrigger is reused and its triggers list is made non-null before
            // AddMenuPointerEvent appends to it.
            if (trigger == null) trigger = selectable.gameObject.AddComponent<EventTrigger>(); if (trigger.triggers == null) trigger.triggers = new List<EventTrigger.Entry>();
            AddMenuPointerEvent(trigger, EventTriggerType.PointerEnter, data => SetMenuControlHovered(selectable, true));
            AddMenuPointerEvent(trigger, EventTriggerType.PointerExit, data => SetMenuControlHovered(selectable, false));
            AddMenuPointerEvent(trigger, EventTriggerType.PointerDown, data => SetMenuControlPressed(selectable, true));
            AddMenuPointerEvent(trigger, EventTriggerType.PointerUp, data => SetMenuControlPressed(selectable, false));
            AddMenuPointerEvent(trigger, EventTriggerType.PointerClick, data => PlayMenuControlSelect(selectable));
            // Select and Deselect are mapped to hover so keyboard or gamepad focus looks and
            // sounds the same as the mouse pointer.
            AddMenuPointerEvent(trigger, EventTriggerType.Select, data => SetMenuControlHovered(selectable, true));
            AddMenuPointerEvent(trigger, EventTriggerType.Deselect, data => SetMenuControlHovered(selectable, false));
            AddMenuPointerEvent(trigger, EventTriggerType.Submit, data => PlayMenuControlSelect(selectable));
            // Cancel only plays the back sound; it does not change the feedback state.
            AddMenuPointerEvent(trigger, EventTriggerType.Cancel, data => PlayAudio(WorkshopAudioCue.MenuBack));
        }
        /// <summary>
        /// Each call appends a new entry, even if the trigger already has one for that event type.
        /// </summary>
        private static void AddMenuPointerEvent(EventTrigger eventTrigger, EventTriggerType eventType, UnityAction<BaseEventData> callback)
        {
            var entry = new EventTrigger.Entry{ eventID = eventType }; entry.callback.AddListener(callback); eventTrigger.triggers.Add(entry);
        }
        private void SetMenuControlHovered(Selectable selectable, bool hovered)
        {
            MenuControlFeedback feedback; if (selectable == null || !menuControlFeedback.TryGetValue(selectable, out feedback)) return;
            // Hover is refused while the camera is being orbited or a pointer is held, so dragging
            // across menu controls neither highlights them nor plays sounds.
            bool cameraControlActive = pointerCapture == PointerCapture.Orbit || IsPointerHeld(true);
            bool actualHover = hovered && selectable.gameObject.activeInHierarchy && selectable.isActiveAndEnabled && !cameraControlActive && selectable.IsInteractable();
            // The hover sound plays only on a false-to-true change. A Select that follows a
            // PointerEnter on the same control therefore plays it once.
            bool hoverStarted = actualHover && !feedback.hovered; feedback.hovered = actualHover; if (hoverStarted) PlayAudio(WorkshopAudioCue.MenuHover);
        }
        private void SetMenuControlPressed(Selectable selectable, bool pressed)
        {
            MenuControlFeedback feedback; if (selectable == null || !menuControlFeedback.TryGetValue(selectable, out feedback)) return;
            // Release starts a 0.32 s pulse only for an interactable control. The pressed flag is
            // cleared whatever the control's state.
            feedback.pressed = pressed; if (!pressed && feedback.selectable.IsInteractable()) feedback.pulseRemaining = 0.32f;
        }
        /// <summary>
        /// Runs every frame over all registered controls. Entries whose selectable or rect has been
        /// destroyed are skipped but stay in the dictionary.
        /// </summary>
        private void UpdateMenuControlFeedback(float deltaTime)
        {
            foreach (var feedback in menuControlFeedback.Values)
            {
                if (feedback.rectTransform == null || feedback.selectable == null) continue;
                feedback.pulseRemaining = Mathf.Max(0f, feedback.pulseRemaining - deltaTime);
                // The pulse is a half sine over 0.32 s. At 0.16 s remaining, progress is 0.5 and
                // pulse is sin(0.5π) = 1, so the target scale gains its full extra 0.075.
                float progress = 1f - feedback.pulseRemaining / 0.32f;
                float pulse = feedback.pulseRemaining > 0f ? Mathf.Sin(Mathf.Clamp01(progress) * Mathf.PI) : 0f;
                // The priority is pressed, then hovered, then rest at 1.
                float targetScale = feedback.pressed ? MenuButtonPressScale : feedback.hovered ? MenuButtonHoverScale : 1f;
                Vector3 pulsedScale = feedback.baseScale * (targetScale + 0.075f * pulse);
                // SmoothDamp with 0.07 s smoothing eases toward the target, and scaleVelocity is
                // kept in the entry between frames.
                feedback.rectTransform.localScale = Vector3.SmoothDamp(feedback.rectTransform.localScale, pulsedScale, ref feedback.scaleVelocity, 0.07f, Mathf.Infinity, deltaTime);
                float targetTint = feedback.pressed ? 0.42f : feedback.hovered ? MenuControlHoverTint : 0f;
                // After release, the pulse can raise the tint up to MenuControlHoverTint even when
                // the pointer is no longer over the control.
                if (!feedback.pressed && feedback.pulseRemaining > 0f) targetTint = Mathf.Max(targetTint, MenuControlHoverTint * pulse);
                feedback.tintStrength = Mathf.MoveTowards(feedback.tintStrength, targetTint, MenuControlTintSpeed * deltaTime);
                for (int i = 0; i < feedback.graphics.Length; ++i)
                {
                    Graphic graphic = feedback.graphics[i]; if (graphic == null) continue;
                    // A pressed control fades toward black and any other toward white. A
                    // tintStrength of 0 gives back the captured original colors exactly.
                    Color overlay = feedback.pressed ? Color.black : Color.white;
                    graphic.color = Color.Lerp(feedback.originalColors[i], overlay, feedback.tintStrength);
                }
            }
        }
        /// <summary>
        /// Builds the flash overlay and the spark particle system at runtime. The overlay is
        /// skipped if it is not found at the expected hierarchy path.
        /// </summary>
        private void SetupJuiceFeedback()
        {
            Transform flash = FindTransform("Workshop Cinematic Overlay/Lightning Flash");
            if (flash != null)
            {
                juiceFlashImage = flash.GetComponent<Image>();
                juiceFlashCanvasGroup = flash.GetComponent<CanvasGroup>();
                if (juiceFlashCanvasGroup == null) juiceFlashCanvasGroup = flash.gameObject.AddComponent<CanvasGroup>();
                // The overlay starts invisible, ignores raycasts and is deactivated, so it never
                // catches clicks meant for the UI beneath it.
                juiceFlashCanvasGroup.alpha = 0f;
                juiceFlashCanvasGroup.blocksRaycasts = false;
                juiceFlashCanvasGroup.interactable = false;
                if (juiceFlashImage != null) juiceFlashImage.raycastTarget = false;
                flash.gameObject.SetActive(false);
            }

            // The spark object is parented to this component with worldPositionStays set to false.
            var particleObject = new GameObject("PIP impact sparks (runtime)");
            particleObject.transform.SetParent(transform, false);
            juiceParticles = particleObject.AddComponent<ParticleSystem>();
            var main = juiceParticles.main;
            main.loop = false;
            main.playOnAwake = false;
            // World simulation space keeps sparks where they spawned even if this object later
            // moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.35f, 0.75f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.12f, 0.48f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.008f, 0.018f);
            main.startColor = Color.white;
            var emission = juiceParticles.emission;
            // Emission is off, so sparks appear only through the explicit Emit call in
            // TriggerJuicyFeedback.
            emission.enabled = false;
            var shape = juiceParticles.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.025f;
            var colorOverLifetime = juiceParticles.colorOverLifetime;
            colorOverLifetime.enabled = true;
            var colorGradient = new Gradient();
            // White throughout, with alpha fading from 0.95 to 0, so each spark's visible color
            // comes from the start color it is emitted with.
            colorGradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0.95f, 0f), new GradientAlphaKey(0f, 1f) });
            colorOverLifetime.color = colorGradient;
            var sizeOverLifetime = juiceParticles.sizeOverLifetime;
            sizeOverLifetime.enabled = true;
            // Each spark starts at 1.3 times its size, settles to 1 by 22% of its life and shrinks
            // to nothing at the end.
            var sizeCurve = new AnimationCurve(
                new Keyframe(0f, 1.3f),
                new Keyframe(0.22f, 1f),
                new Keyframe(1f, 0f));
            sizeOverLifetime.size = new ParticleSystem.MinMaxCurve(1f, sizeCurve);

            var renderer = juiceParticles.GetComponent<ParticleSystemRenderer>();
            // The Universal Render Pipeline unlit particle shader is tried first, then the
            // built-in one. If neither is found, the renderer keeps whatever material it already
            // had.
            Shader particleShader = Shader.Find("Universal Render Pipeline/Particles/Unlit");
            if (particleShader == null) particleShader = Shader.Find("Particles/Standard Unlit");
            if (renderer != null && particleShader != null)
            {
                juiceParticleMaterial = new Material(particleShader);
                juiceParticleMaterial.name = "PIP impact sparks (runtime)";
                // Both color property names are set when present, because the two shaders name
                // their tint differently.
                if (juiceParticleMaterial.HasProperty("_BaseColor")) juiceParticleMaterial.SetColor("_BaseColor", Color.white);
                if (juiceParticleMaterial.HasProperty("_Color")) juiceParticleMaterial.SetColor("_Color", Color.white);
                renderer.sharedMaterial = juiceParticleMaterial;
            }
        }
        /// <summary>
        /// Shake is merged, not replaced. With 0.5 s already set and a new 0.32 s hit, the duration
        /// stays 0.5 s but the countdown and elapsed time restart, and strength keeps the larger
        /// value.
        /// </summary>
        private void TriggerJuicyFeedback(Color color, float strength, float duration = 0.32f)
        {
            cameraShakeDuration = Mathf.Max(cameraShakeDuration, duration);
            cameraShakeRemaining = cameraShakeDuration;
            cameraShakeElapsed = 0f;
            cameraShakeStrength = Mathf.Max(cameraShakeStrength, strength);

            juiceFlashColor = color;
            // The flash lasts duration times TutorialPickupPulseMaximum, but never less than 0.08
            // s. It starts at alpha 0.32.
            juiceFlashDuration = Mathf.Max(0.08f, duration * TutorialPickupPulseMaximum);
            juiceFlashRemaining = juiceFlashDuration;
            if (juiceFlashImage != null) juiceFlashImage.color = color;
            if (juiceFlashCanvasGroup != null) juiceFlashCanvasGroup.alpha = 0.32f;
            Transform flash = juiceFlashCanvasGroup != null ? juiceFlashCanvasGroup.transform : null;
            if (flash != null) flash.gameObject.SetActive(true);

            if (juiceParticles != null && cube != null)
            {
                // Sparks burst from the cube's world center and only when a cube exists. A flash
                // and shake still happen without one.
                juiceParticles.transform.position = CubeWorldCenter;
                var emitParams = new ParticleSystem.EmitParams
                {
                    startColor = color,
                    startSize = UnityEngine.Random.Range(0.009f, 0.018f),
                    startLifetime = UnityEngine.Random.Range(0.35f, 0.72f)
                };
                // EmitParams overrides the main module's ranges. Size and lifetime are rolled once
                // per call, so every spark in a burst shares them. A strength above 0.55 gives 28
                // sparks, and exactly 0.55 gives 16.
                juiceParticles.Emit(emitParams, strength > 0.55f ? 28 : 16);
            }
        }
        /// <summary>
        /// Uses unscaled time so shake and flash still finish while time is scaled down or paused.
        /// </summary>
        private void UpdateJuicyFeedback(float unscaledDeltaTime)
        {
            if (cameraShakeRemaining > 0f)
            {
                cameraShakeRemaining = Mathf.Max(0f, cameraShakeRemaining - unscaledDeltaTime);
                cameraShakeElapsed += unscaledDeltaTime;
                if (cameraShakeRemaining <= 0f)
                {
                    // Zeroing strength when the shake ends lets the Mathf.Max in
                    // TriggerJuicyFeedback start fresh next time.
                    cameraShakeStrength = 0f;
                }
            }
            if (juiceFlashRemaining > 0f)
            {
                juiceFlashRemaining = Mathf.Max(0f, juiceFlashRemaining - unscaledDeltaTime);
                if (juiceFlashCanvasGroup != null)
                {
                    float progress = juiceFlashRemaining / Mathf.Max(OrganicHeadHorizontalAmplitude, juiceFlashDuration);
                    // Progress falls from 1 to 0. The pulse swings between 0.45 and 1 with three
                    // bumps over the flash, and alpha never exceeds 0.32.
                    float pulse = 0.45f + 0.55f * Mathf.Abs(Mathf.Sin((1.0f - progress) * Mathf.PI * 3f));
                    juiceFlashCanvasGroup.alpha = progress * pulse * 0.32f;
                }
            }
            else if (juiceFlashCanvasGroup != null)
            {
                // Once the timer has reached 0, every later frame takes this branch, which keeps
                // the overlay hidden and inactive.
                juiceFlashCanvasGroup.alpha = 0f;
                juiceFlashCanvasGroup.gameObject.SetActive(false);
            }
        }
        /// <summary>
        /// The retry flag is set before RestartGame runs, and it is the only difference from
        /// ReturnToMainMenu.
        /// </summary>
        private void RetryGame()
        {
            retryIntoGameplay = true;
            RestartGame();
        }
        private void ReturnToMainMenu() { retryIntoGameplay = false; RestartGame(); }
        /// <summary>
        /// The choice is saved as 1 or 0 under MotionPreference straight away.
        /// </summary>
        private void SetReducedMotion(bool enabled)
        {
            reducedMotion = enabled;
            PlayerPrefs.SetInt(MotionPreference, reducedMotion ? 1 : 0); PlayerPrefs.Save();
            // Turning reduced motion on stops a running menu montage and resets its lightning and
            // view. Turning it off restarts the montage only while on the menu and none is
            // running.
            if (reducedMotion && menuRoutine != null)
            {
                StopCoroutine(menuRoutine); menuRoutine = null;
                StopMenuLightning();
                ResetMenuMontageView();
            }
            else if (!reducedMotion && state == FlowState.Menu && menuRoutine == null)
            {
                menuRoutine = StartCoroutine(MenuMontage());
            }
        }
        /// <summary>
        /// Recomputes visibility for every screen from state, isPaused, dialogue and tutorial
        /// flags, so it can be called after any change of those.
        /// </summary>
        private void RefreshPresentation()
        {
            bool interactingWithMenu = state == FlowState.Menu; bool completed = state == FlowState.Success || state == FlowState.TimeExpired;
            bool hasPausableWorkshop = state != FlowState.Menu && state != FlowState.Waking && !completed; bool showDialoguePresentation = dialogueActive && state == FlowState.Waking && !isPaused;
            // The settings popup is forced closed outside the menu and pause screen. Only that
            // assignment is conditional, so UpdateSettingsPopupLayout runs every time.
            if (!interactingWithMenu && !isPaused) settingsPopupOpen = false; UpdateSettingsPopupLayout();
            // The navigation hint panel is always hidden here, even though its texts are still
            // filled in below.
            SetUIActive(menuScreen, interactingWithMenu); SetUIActive(settingsPopup, (interactingWithMenu || isPaused) && settingsPopupOpen); SetUIActive(gameplayHud, hasPausableWorkshop || showDialoguePresentation); SetUIActive(pauseScreen, isPaused); SetUIActive(endingScreen, completed); SetUIActive(navigationHintPanel, false);
            // Dialogue shows in the workshop or while waking. The opening tutorial's skippable
            // dialogue shows only after waking, and only that case shows the skip button.
            bool finalDialogue = dialogueActive && !interactingWithMenu && !completed && !isPaused && (hasPausableWorkshop || state == FlowState.Waking); bool skippableOpening = openingTutorialActive && state != FlowState.Waking && !interactingWithMenu && !completed && !isPaused;
            SetUIActive(dialoguePanel, finalDialogue || skippableOpening); SetUIActive(dialogueSkipButton != null ? dialogueSkipButton.gameObject : null, skippableOpening);
            if (subtitleText != null) { SetText(subtitleText, subtitle); subtitleText.gameObject.SetActive(finalDialogue); }
            UpdateTutorialGuidePresentation();
            if (pauseButton != null) pauseButton.gameObject.SetActive(hasPausableWorkshop && !completed);
            // The restart and menu buttons on the ending screen appear only when time has expired,
            // not on success.
            bool failed = state == FlowState.TimeExpired; SetUIActive(endingRestartButton != null ? endingRestartButton.gameObject : null, failed); SetUIActive(endingMenuButton != null ? endingMenuButton.gameObject : null, failed);
            SetText(gameTitleText, gameTitle); SetText(menuStoryText, "THE WORLD IS LOSING ITS GREEN.\nONE LIVING SEED REMAINS."); SetText(standbyStatusText, menuScreenPower > 0.5f ? "PIP  /  STIRRING" : "PIP  /  ASLEEP"); SetText(volumeValueText, Mathf.RoundToInt(masterVolume * 100f) + "%");
            if (exitStatusText != null) { exitStatusText.text = exitMessage; exitStatusText.gameObject.SetActive(!string.IsNullOrEmpty(exitMessage)); }
            UpdateCountdownDisplay(); string hintTitle, hintBody; GetNavigationHint(out hintTitle, out hintBody); SetText(navigationHintTitleText, hintTitle); SetText(navigationHintBodyText, hintBody);
            SetText(endingTitleText, state == FlowState.Success ? "THANK YOU FOR PLAYING" : "YOU FAILED"); SetText(endingBodyText, string.Empty);
            if (endingScreenImage != null) endingScreenImage.color = Color.black;
            if (fadeGroup != null) { fadeGroup.alpha = Mathf.Clamp01(fadeAmount); fadeGroup.interactable = false; fadeGroup.blocksRaycasts = false; }
            // Each eyelid gets half the screen height scaled by eyelidAmount, then divided by the
            // larger of the canvas scale factor and OrganicHeadHorizontalAmplitude. With a
            // 1080-pixel screen, amount 1 and scale factor 2 as the larger, each lid is 270 units
            // and together they cover the view.
            if (eyelidTop != null && eyelidBottom != null) { Canvas canvas = menuScreen != null ? menuScreen.GetComponentInParent<Canvas>() : null; float scale = canvas != null ? canvas.scaleFactor : 1f; float height = Screen.height * 0.5f * Mathf.Clamp01(eyelidAmount) / Mathf.Max(OrganicHeadHorizontalAmplitude, scale); eyelidTop.sizeDelta = new Vector2(0f, height); eyelidBottom.sizeDelta = new Vector2(0f, height); }
        }

        /// <summary>
        /// Chooses one guide step and then sets the texts, icons, finish button and position for
        /// it.
        /// </summary>
        private void UpdateTutorialGuidePresentation()
        {
            TutorialGuideStep guideStep = TutorialGuideStep.None;
            bool previewGuide = false;
            // Source priority: a catalog preview step while not paused, then the opening
            // tutorial's step, then a tilt hint on an unsolved, released gravity maze during play.
            if (pipDialogueCueCatalog != null && pipDialogueCueCatalog.previewGuideInPlayMode && !isPaused)
            {
                guideStep = ConvertPreviewGuideStep(pipDialogueCueCatalog.previewGuideStep);
                previewGuide = guideStep != TutorialGuideStep.None;
            }
            else if (openingTutorialActive)
                guideStep = tutorialGuideStep;
            else if (!isPaused && state != FlowState.Menu && state != FlowState.Success && state != FlowState.TimeExpired
                     && currentFace == Face.GravityMaze && maze != null && !maze.IsSolved)
                guideStep = maze.IsReleased ? TutorialGuideStep.MazeTilt : TutorialGuideStep.None;

            bool active = guideStep != TutorialGuideStep.None && tutorialGuideRoot != null && !isPaused;
            SetUIActive(tutorialGuideRoot, active);
            if (tutorialGuideCanvasGroup != null) tutorialGuideCanvasGroup.alpha = active ? 1f : 0f;
            // Clearing the cached position and layout steps makes the next activation lay out and
            // place the guide again.
            if (!active)
            {
                tutorialGuidePositionCached = false;
                positionedTutorialGuideStep = TutorialGuideStep.None;
                configuredTutorialGuideLayoutStep = TutorialGuideStep.None;
                return;
            }

            ConfigureTutorialGuideLayout(guideStep);

            string topText = string.Empty;
            string leftCaption = string.Empty;
            string rightCaption = string.Empty;
            bool leftVisible = false;
            bool rightVisible = false;

            switch (guideStep)
            {
                case TutorialGuideStep.Pickup:
                    leftCaption = "PICK UP"; leftVisible = true;
                    break;
                case TutorialGuideStep.Calculator:
                    topText = "Use my calculator to work out a sum."; leftVisible = true;
                    break;
                case TutorialGuideStep.Paper:
                    leftCaption = "DRAW"; rightCaption = "ERASE"; leftVisible = true; rightVisible = true;
                    break;
                case TutorialGuideStep.Rotation:
                    rightCaption = "ROTATE"; rightVisible = true;
                    break;
                case TutorialGuideStep.MazeTilt:
                    leftCaption = "ROTATE"; leftVisible = true;
                    break;
            }

            SetText(tutorialGuideText, topText);
            SetText(tutorialLeftCaption, leftCaption);
            SetText(tutorialRightCaption, rightCaption);
            // Restore the white click icons on every refresh.
            if (tutorialLeftClickIcon != null) tutorialLeftClickIcon.color = Color.white;
            if (tutorialRightClickIcon != null) tutorialRightClickIcon.color = Color.white;
            SetUIActive(tutorialLeftClickIcon != null ? tutorialLeftClickIcon.gameObject : null, leftVisible);
            SetUIActive(tutorialRightClickIcon != null ? tutorialRightClickIcon.gameObject : null, rightVisible);
            // A caption is shown only when its side is visible and the text is not blank, so the
            // Calculator step shows a left icon with no caption.
            SetUIActive(tutorialLeftCaption != null ? tutorialLeftCaption.gameObject : null, leftVisible && !string.IsNullOrWhiteSpace(leftCaption));
            SetUIActive(tutorialRightCaption != null ? tutorialRightCaption.gameObject : null, rightVisible && !string.IsNullOrWhiteSpace(rightCaption));
            bool finishRequired = guideStep == TutorialGuideStep.Paper;
            // The finish button shows on any Paper step but works only in the real opening
            // tutorial, not a preview, and only after both a stroke and an erase have been seen.
            // Otherwise its text is drawn grey.
            bool canFinishDrawing = finishRequired && !previewGuide && openingTutorialActive && tutorialGuideStep == TutorialGuideStep.Paper && paperStrokeObserved && tutorialEraseObserved;
            SetUIActive(tutorialFinishDrawingButton != null ? tutorialFinishDrawingButton.gameObject : null, finishRequired);
            if (tutorialGuideCanvasGroup != null)
            {
                // The guide only blocks input while the sketch-completion button can be used.
                tutorialGuideCanvasGroup.interactable = canFinishDrawing;
                tutorialGuideCanvasGroup.blocksRaycasts = canFinishDrawing;
            }
            if (tutorialFinishDrawingButton != null)
            {
                tutorialFinishDrawingButton.interactable = canFinishDrawing;
                if (tutorialFinishDrawingText != null)
                    tutorialFinishDrawingText.color = canFinishDrawing ? TutorialTextColor : new Color(0.58f, 0.6f, 0.62f, 1f);
            }
            PositionTutorialGuide(guideStep);
        }
    }
}
