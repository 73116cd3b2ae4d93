/*
 * Wires the workshop scene to the puzzle cube, runs the per-frame game flow, and highlights cube
 * controls. Awake looks up the main camera, the cube, its puzzle components and scene marks, then
 * hands the camera to each puzzle and subscribes to their events. Start begins the menu, or jumps
 * straight into play on a retry. Update runs presentation work every frame, but sends pointer
 * input to the handler for the current FlowState only when the game is not paused, not in the
 * menu, and not in a transition or ending. Hover and tutorial highlights share one technique:
 * record each material's color, pulse it through MaterialPropertyBlocks, then restore the saved
 * block.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Vesper;

namespace CysaVik
{
    public sealed partial class WorkshopGameFlow : MonoBehaviour
    {
        void Awake()
        {
            // Created before any early return below, so the block exists even when setup is cut
            // short.
            endingEmissionBlock = new MaterialPropertyBlock();
            mainCamera = Camera.main;
            // The camera's original target texture and enabled flag are stored before anything in
            // this component changes them, so they can be put back later.
            if (mainCamera != null)
            {
                originalMainCameraTargetTexture = mainCamera.targetTexture;
                originalMainCameraEnabled = mainCamera.enabled;
            }
            cube = GameObject.Find("PIP Puzzle Cube")?.transform;
            // Without the camera or the cube nothing else can be wired, so the component turns
            // itself off rather than failing with null references every frame.
            if (mainCamera == null || cube == null)
            {
                Debug.LogError("WorkshopGameFlow requires the scene Main Camera and PIP Puzzle Cube.", this);
                enabled = false;
                return;
            }
            // The camera pose as the scene was authored is kept as the menu's starting pose.
            menuStartPosition = mainCamera.transform.position;
            menuStartRotation = mainCamera.transform.rotation;
            menuStartFieldOfView = mainCamera.fieldOfView;
            wakingMark = FindTransform("Camera marks/Desk - waking");
            seatedMark = FindTransform("Camera marks/Desk - seated");
            ResolveMenuMontageClips();
            pipCube = cube.Find("PipCube");
            if (pipCube == null)
            {
                Debug.LogError("PIP Puzzle Cube is missing its PipCube child.", this);
                enabled = false;
                return;
            }
            calculator = cube.GetComponent<VesperCalculator>();
            cubeOrbit = cube.GetComponent<VesperCubeOrbit>();
            routing = cube.GetComponent<VesperRouting>();
            pressure = cube.GetComponent<VesperPressure>();
            optics = cube.GetComponent<VesperOptics>();
            maze = cube.GetComponent<VesperLabyrinth>();
            vault = cube.GetComponent<VesperVault>();
            // Takes the first descendant named "D_Ball" in hierarchy order, inactive ones
            // included; its starting position seeds the last-known ball position.
            if (maze != null)
            {
                foreach (Transform descendant in maze.GetComponentsInChildren<Transform>(true))
                {
                    if (descendant.name == "D_Ball")
                    {
                        mazeBall = descendant;
                        mazeBallLastPosition = descendant.position;
                        break;
                    }
                }
            }
            pipScreen = pipCube.Find("Frame/PIP_PixelScreen")?.GetComponent<PipPixelScreen>();
            if (pipScreen != null)
            {
                // Turns the face layout on for the screen at Frame/PIP_PixelScreen only, before
                // CacheMenuDigitalScreens gathers every screen under the cube.
                pipScreen.SetFaceLayoutEnabled(true);
            }
            CacheMenuDigitalScreens();
            // Binds the paper here without enabling it; Start binds it again and enables it.
            BindWritingPaper(false);
            Transform workshop = FindTransform("Keeper's Workshop/KeepersWorkshop");
            if (workshop != null)
            {
                clockHour = workshop.Find("Timer_Hour");
                clockMinute = workshop.Find("Timer_Minute");
            }
            // Each hand's twelve o'clock rotation is read once from its rest pose, so it must be
            // taken before UpdateLocalClockHands first turns the hands.
            if (clockHour != null) { hourTwelveRotation = GetClockTwelveRotation(clockHour); }
            if (clockMinute != null) { minuteTwelveRotation = GetClockTwelveRotation(clockMinute); }
            UpdateLocalClockHands();
            capsule = pipCube.Find("Frame/Specimen capsule • lift out");
            // The cube's rest pose is captured before any of the setup calls below can move it.
            cubeRestPosition = cube.position;
            cubeRestRotation = cube.rotation;
            cubeRestScale = cube.localScale;
            SetupFaceTargets();
            SetupFocusEffect();
            SetupMenuLighting();
            CacheEndingLighting();
            CacheWorkshopEmissions();
            CacheCapsuleEmissions();
            CacheBoxLampEmission();
            CreateBoxLampLights();
            // Stored volume defaults to 0.8 and is clamped to 0–1, so a bad stored value such as
            // 1.7 becomes 1. Reduced motion counts as on for any non-zero stored int.
            masterVolume = Mathf.Clamp01(PlayerPrefs.GetFloat(VolumePreference, 0.8f));
            reducedMotion = PlayerPrefs.GetInt(MotionPreference, 0) != 0;
            ApplyMasterVolume();
            SetupPresentation();
            SetupJuiceFeedback();
            SetupMenuMontageCompositor();
            CacheFaceInteractableControls();
            // Every puzzle face reads pointer rays through the same main camera; components that
            // are absent are skipped.
            if (calculator != null) { calculator.inputCamera = mainCamera; }
            if (cubeOrbit != null) { cubeOrbit.viewCamera = mainCamera; }
            if (routing != null) { routing.inputCamera = mainCamera; }
            if (pressure != null) { pressure.inputCamera = mainCamera; }
            if (optics != null) { optics.inputCamera = mainCamera; }
            if (maze != null) { maze.inputCamera = mainCamera; }
            if (vault != null) { vault.inputCamera = mainCamera; }
            if (routing != null)
            {
                routing.onSolved.AddListener(OnRoutingSolved);
                routing.onFailed.AddListener(OnRoutingFailed);
            }
            if (pressure != null)
            {
                pressure.onStabilized.AddListener(OnPressureSolved);
                pressure.onOverheated.AddListener(OnPressureOverheated);
            }
            if (optics != null)
            {
                optics.onSolved.AddListener(OnOpticsSolved);
                optics.onMissed.AddListener(OnOpticsMissed);
            }
            if (maze != null)
            {
                maze.onSolved.AddListener(OnMazeSolved);
                maze.onReleased.AddListener(OnMazeReleased);
            }
            if (vault != null)
            {
                // Opening is withheld before any listener is attached, so the vault cannot open
                // until the flow allows it.
                vault.SetOpeningAuthorized(false);
                vault.onUnlockStarted.AddListener(OnVaultUnlockStarted);
                vault.onOpened.AddListener(OnVaultOpened);
                vault.onIncorrectCode.AddListener(OnVaultIncorrectCode);
            }
            if (calculator != null)
            {
                calculator.onInvalidInput.AddListener(OnCalculatorInvalid);
            }
            // Runs last, after every component has its camera and listeners, so the first input
            // ownership is set on a fully wired scene.
            SetInputOwnership();
        }

        void Start()
        {
            // The victory flag is copied and cleared here, so it is consumed by exactly one Start.
            // The screen starts fully faded (1) and fades back to 0 at the end of this method.
            bool returningFromVictory = returnToMenuAfterVictory;
            if (returningFromVictory) { returnToMenuAfterVictory = false; fadeAmount = 1f; }
            // Second binding pass: by now the paper is bound and its component is switched on.
            BindWritingPaper(true);
            ApplyMasterVolume();
            CacheCubeGeometry();
            // The warning also fires when HasUsableMenuMontage returns false, even if both marks
            // exist.
            if (wakingMark == null || seatedMark == null || !HasUsableMenuMontage())
            {
                Debug.LogWarning("One or more camera marks are missing; fallback camera poses will be used.", this);
            }
            SetMenuDigitalScreensPowered(false);
            // With reduced motion no montage coroutine starts and menuRoutine stays null.
            menuRoutine = reducedMotion ? null : StartCoroutine(MenuMontage());
            RefreshPresentation();
            // Menu open sound and menu music play only on a normal entry; a retry skips them.
            if (!retryIntoGameplay)
            {
                PlayAudio(WorkshopAudioCue.MenuOpen);
                WorkshopAudioManager.Instance?.CrossfadeMusic(
                    WorkshopAudioCue.MenuMusic, 0.8f);
            }
            // A retry clears its flag and starts the game at once. The early return also skips the
            // victory fade-in below.
            if (retryIntoGameplay)
            {
                retryIntoGameplay = false;
                StartGame();
                return;
            }
            if (returningFromVictory)
            {
                StartCoroutine(FadeTo(0f, 1f));
            }
        }

        void BindWritingPaper(bool enableComponent = true)
        {
            // Looks only under OpticalAssembly/PAPER. If that object or its component is missing,
            // writingPaper stays null and nothing else is touched; Update tries again each frame.
            writingPaper = pipCube.Find(
                "OpticalAssembly/PAPER")?.GetComponent<VesperWritingPaper>();
            if (writingPaper == null) { return; }
            writingPaper.inputCamera = mainCamera;
            // readMouse is switched off here, so the paper gets its pointer input some other way
            // than reading the mouse itself.
            writingPaper.readMouse = false;
            if (enableComponent) { writingPaper.enabled = true; }
        }

        void CacheMenuDigitalScreens()
        {
            // Rebuilt from scratch each call. Inactive screens are included, and Contains keeps a
            // screen from being added twice.
            menuDigitalScreens.Clear();
            foreach (PipPixelScreen screen in pipCube.GetComponentsInChildren<PipPixelScreen>(true))
            {
                if (screen != null && !menuDigitalScreens.Contains(screen))
                {
                    menuDigitalScreens.Add(screen);
                }
            }
            // Newly cached screens start unpowered.
            SetMenuDigitalScreensPowered(false);
        }

        void SetMenuDigitalScreensPowered(bool powered)
        {
            // Each screen is cleared before its power is set, so powering on shows an empty
            // display. Null entries are skipped.
            foreach (PipPixelScreen screen in menuDigitalScreens)
            {
                if (screen == null) { continue; }
                screen.ClearDisplay();
                screen.SetPowerLevel(powered ? 1f : 0f);
            }
        }

        void Update()
        {
            // This call runs before the enabled check, so if it turns the component off, the rest
            // of the frame is skipped.
            RestoreOrganicHeadMotion();
            if (!enabled) { return; }
            UpdateResolutionDependentLayout();
            UpdateLocalClockHands();
            // Both pointer-allowed flags are reset at the start of every frame; later code in the
            // frame may set them again.
            puzzlePointerFrameAllowed = false;
            writingPointerFrameAllowed = false;
            // Keeps retrying the paper binding every frame until the paper is found.
            if (writingPaper == null) { BindWritingPaper(true); }
            HandleKeyboard();
            ObservePlayerActivity();
            if (capsulePresentationActive && !isPaused) { HandleCapsulePresentationInput(); }
            // Gameplay feedback uses unscaled time. While paused, presentation instead uses scaled
            // Time.deltaTime; otherwise it matches gameplay.
            float gameplayDeltaTime = Time.unscaledDeltaTime;
            float presentationDeltaTime = isPaused ? Time.deltaTime : gameplayDeltaTime;
            bool menuIsInteractive = state == FlowState.Menu;
            UpdateMenuLighting(presentationDeltaTime, menuIsInteractive);
            UpdateEndingGreenLighting();
            UpdateMenuScreen(presentationDeltaTime, menuIsInteractive);
            UpdateMenuControlFeedback(gameplayDeltaTime);
            UpdateJuicyFeedback(presentationDeltaTime);
            UpdateTutorialPickupHighlight();
            // Paused and menu frames refresh presentation and the paper's focus response, drop any
            // hover highlight, and return before the timer and input run.
            if (isPaused)
            {
                RefreshPresentation();
                UpdatePaperFocusResponse(false);
                ClearHoveredFaceControls();
                return;
            }
            if (menuIsInteractive)
            {
                RefreshPresentation();
                UpdatePaperFocusResponse(false);
                ClearHoveredFaceControls();
                return;
            }
            // The countdown uses scaled Time.deltaTime and is clamped at zero. With 0.01 s left
            // and a 0.016 s frame, timeRemaining becomes 0 and EnterTimeout is called.
            if (timerRunning)
            {
                timeRemaining = Mathf.Max(0f, timeRemaining - Time.deltaTime);
                CheckTimeWarnings();
                if (timeRemaining <= 0f) { EnterTimeout(); }
            }
            bool pointerIsSuppressed = UpdatePointerSuppression();
            // During the opening tutorial this is the one dialogue case in which pointer input
            // still goes through: the WAKE_08 line while seated.
            bool keeperWakeSelectsKeepers = dialogueActive
                && activeReactionKey == "WAKE_08"
                && state == FlowState.Seated;
            bool tutorialPickupAllowed = TutorialInteractionAllowed();
            // Input is handled only when UpdatePointerSuppression returns true, no camera
            // transition or success/failure sequence is running, and either no opening-tutorial
            // dialogue is active or one of the two tutorial exceptions holds. Each state has its
            // own input handler.
            if (pointerIsSuppressed
                && (!openingTutorialActive || !dialogueActive || keeperWakeSelectsKeepers
                    || tutorialPickupAllowed)
                && !cameraTransition && !successStarted && !failureStarted)
            {
                if (state == FlowState.Seated) { HandlePickupInput(); }
                else if (state == FlowState.Inspecting || state == FlowState.FaceFocused)
                {
                    HandleInspectionInput();
                }
                else if (state == FlowState.MazeTilting) { HandleMazeTiltInput(); }
            }
            // Maze tilting starts by itself once the maze face is focused and the ball is released
            // but not solved, unless tilting was suspended or dialogue or a camera move is
            // running.
            if (!dialogueActive && !cameraTransition && !mazeTiltSuspended
                && state == FlowState.FaceFocused && currentFace == Face.GravityMaze
                && maze != null && maze.IsReleased && !maze.IsSolved)
            {
                BeginMazeTilting();
            }
            // Runs after input and tilting, so SetInputOwnership and the dialogue updates see this
            // frame's state changes.
            UpdatePaperFocusResponse(true);
            SetInputOwnership();
            UpdatePipGaze();
            UpdateDialogue();
            UpdateDialogueSignals();
            UpdateIdleDialogue();
            RefreshPresentation();
        }

        void HandleKeyboard()
        {
            // All keyboard input, including Escape, is ignored while the opening tutorial's
            // dialogue is showing.
            if (dialogueActive && openingTutorialActive) { return; }
            Keyboard keyboard = Keyboard.current;
            if (keyboard == null) { return; }
            // Escape resumes if paused; otherwise it steps back one level or pauses.
            if (keyboard.escapeKey.wasPressedThisFrame)
            {
                if (isPaused) { ResumeGame(); }
                else { HandleBackOrPause(); }
            }
            bool spacePressed = keyboard.spaceKey.wasPressedThisFrame;
            bool enterPressed = keyboard.enterKey.wasPressedThisFrame;
            bool hintPressed = keyboard.hKey.wasPressedThisFrame;
            // In the menu, Enter or Space starts the game and returns, so an H press in the same
            // frame is not handled.
            if (state == FlowState.Menu && (enterPressed || spacePressed))
            {
                StartGame();
                return;
            }
            if (hintPressed)
            {
                RequestContextHint();
            }
        }

        void HandleBackOrPause()
        {
            // Escape does nothing once a success or failure sequence has started.
            if (successStarted || failureStarted) { return; }
            // Tilting is stopped before the transition check, so Escape can end tilting even while
            // the camera is moving.
            if (state == FlowState.MazeTilting)
            {
                StopMazeTilting();
                return;
            }
            if (cameraTransition) { return; }
            if (state == FlowState.FaceFocused)
            {
                ReturnToSeated();
                return;
            }
            if (state == FlowState.Inspecting)
            {
                ReturnToSeated();
                return;
            }
            // Escape pauses only from the seated view; focused and inspecting views first return
            // to seated.
            if (state == FlowState.Seated)
            {
                PauseGame();
            }
        }

        void SetupFaceTargets()
        {
            // Each face is tied to a child of PipCube by name; a missing child stores null, which
            // the loop below reports.
            faceTargets[Face.Calculator] = pipCube.Find("VesperCalculator");
            faceTargets[Face.PowerRouting] = pipCube.Find("PuzzleA");
            faceTargets[Face.PressureRegulator] = pipCube.Find("RegulatorAssembly");
            faceTargets[Face.OpticalIndex] = pipCube.Find("OpticalAssembly");
            faceTargets[Face.GravityMaze] = pipCube.Find("MazeAssembly");
            faceTargets[Face.Sanctum] = pipCube.Find("VaultAssembly");
            foreach (Face face in FaceOrder)
            {
                Transform target;
                // A face with no assembly is logged and gets no selection volume, so it never
                // appears in faceVolumes.
                if (!faceTargets.TryGetValue(face, out target) || target == null)
                {
                    Debug.LogError("Missing face assembly for " + face + ".", this);
                    continue;
                }
                // The volume takes the assembly's position and rotation. It is a thin trigger box,
                // 0.96 × 0.96 across and 0.055 deep, shifted 0.006 along local z.
                GameObject volume = new GameObject("Face selection volume - " + face);
                volume.transform.SetParent(target, false);
                volume.transform.localPosition = Vector3.zero;
                volume.transform.localRotation = Quaternion.identity;
                BoxCollider collider = volume.AddComponent<BoxCollider>();
                collider.isTrigger = true;
                collider.size = new Vector3(0.96f, 0.96f, 0.055f);
                collider.center = new Vector3(0f, 0f, 0.006f);
                // Maps each generated collider back to its face.
                faceVolumes[collider] = face;
            }
        }


        void CacheFaceInteractableControls()
        {
            // Faces without a target get no list, so HitInteractableControl returns null for them.
            foreach (Face face in FaceOrder)
            {
                Transform target;
                if (!faceTargets.TryGetValue(face, out target) || target == null) { continue; }
                List<Transform> controls = new List<Transform>();
                Transform[] descendants = target.GetComponentsInChildren<Transform>(true);
                for (int i = 0; i < descendants.Length; i++)
                {
                    Transform transform = descendants[i];
                    string name = transform.name;
                    bool interactableControl = false;
                    // Controls are picked by exact name or by an ordinal prefix per face, such as
                    // "Key_" plus PAPER on the calculator. Inactive descendants are included.
                    switch (face)
                    {
                        case Face.Calculator:
                            interactableControl = name.StartsWith("Key_", StringComparison.Ordinal)
                                || name == "PAPER";
                            break;
                        case Face.PowerRouting:
                            interactableControl = name.StartsWith("LeverA_", StringComparison.Ordinal)
                                || name == "RouteTest";
                            break;
                        case Face.PressureRegulator:
                            interactableControl = name == "B_Wheel";
                            break;
                        case Face.OpticalIndex:
                            interactableControl = name == "C_FocusKey";
                            break;
                        case Face.GravityMaze:
                            interactableControl = name == "D_Release";
                            break;
                        case Face.Sanctum:
                            interactableControl = name.StartsWith("VaultUp_", StringComparison.Ordinal)
                                || name.StartsWith("VaultDown_", StringComparison.Ordinal)
                                || name == "VaultConfirm";
                            break;
                    }
                    // A named control counts only if it or a child has a Renderer, since
                    // highlighting works through renderers.
                    if (!interactableControl || transform.GetComponentInChildren<Renderer>(true) == null)
                    {
                        continue;
                    }
                    controls.Add(transform);
                }
                faceInteractableControls[face] = controls;
            }
        }

        void UpdateHoveredFaceControls()
        {
            Vector2 position;
            bool pressed;
            bool held;
            // Hover is shown only while inspecting, with the pointer readable, not held, not
            // orbiting and not over UI. In any other case the highlight is cleared.
            if (state != FlowState.Inspecting || pointerCapture == PointerCapture.Orbit
                || IsPointerHeld(true) || cameraTransition || isPaused || mainCamera == null
                || !ReadPointer(out position, out pressed, out held, true)
                || PointerOverInterface(position))
            {
                ClearHoveredFaceControls();
                return;
            }

            Face face = HitFace(position);
            Transform control = face != Face.None ? HitInteractableControl(position, face) : null;
            // The highlight is rebuilt only when the face or control under the pointer changes, so
            // hovering one control keeps its saved original blocks.
            if (face != hoveredControlFace || control != hoveredControl)
            {
                ClearHoveredFaceControls();
                if (face != Face.None && control != null)
                {
                    hoveredControlFace = face;
                    hoveredControl = control;
                    BeginHoverFaceControls(control);
                    // Calculator and pressure regulator controls get the highlight but no hover
                    // sound; all other faces play it at the control's position.
                    switch (face)
                    {
                        case Face.Calculator:
                        case Face.PressureRegulator:
                            break;
                        default:
                            PlayAudioAtPosition(WorkshopAudioCue.CubeInteractableHover,
                                control.position);
                            break;
                    }
                }
            }
            UpdateHoverFaceVisuals();
        }

        Transform HitInteractableControl(Vector2 position, Face face)
        {
            List<Transform> controls;
            if (!faceInteractableControls.TryGetValue(face, out controls)) { return null; }
            Ray ray = mainCamera.ScreenPointToRay(position);
            // Casts up to 100 units and ignores trigger colliders, so the face selection volumes
            // never block a control hit.
            int hitCount = pointerRaycastBuffer.Cast(ray, 100f, Physics.DefaultRaycastLayers,
                QueryTriggerInteraction.Ignore);
            float nearest = Mathf.Infinity;
            Transform selected = null;
            // Hits are not assumed to be in order. The nearest hit whose collider is a control or
            // a descendant of one wins, and farther hits are skipped early.
            for (int i = 0; i < hitCount; i++)
            {
                RaycastHit hit = pointerRaycastBuffer[i];
                if (hit.collider == null || hit.distance >= nearest) { continue; }
                Transform transform = hit.collider.transform;
                for (int controlIndex = 0; controlIndex < controls.Count; controlIndex++)
                {
                    Transform control = controls[controlIndex];
                    if (control == null) { continue; }
                    if (transform != control && !transform.IsChildOf(control)) { continue; }
                    nearest = hit.distance;
                    selected = control;
                    break;
                }
            }
            return selected;
        }

        void BeginHoverFaceControls(Transform control)
        {
            activeHoverRenderers.Clear();
            if (control == null) { return; }
            // Reads sharedMaterials and changes only property blocks, so material assets are not
            // altered or duplicated.
            Renderer[] renderers = control.GetComponentsInChildren<Renderer>(true);
            for (int rendererIndex = 0; rendererIndex < renderers.Length; rendererIndex++)
            {
                Renderer renderer = renderers[rendererIndex];
                if (renderer == null) { continue; }
                Material[] materials = renderer.sharedMaterials;
                for (int materialIndex = 0; materialIndex < materials.Length; materialIndex++)
                {
                    Material material = materials[materialIndex];
                    if (material == null) { continue; }
                    // Prefers the base color property and falls back to the legacy one. -1 marks
                    // no color property, and a slot with neither color nor emission is skipped.
                    int colorProperty = material.HasProperty(HoverBaseColorProperty)
                        ? HoverBaseColorProperty
                        : material.HasProperty(HoverLegacyColorProperty)
                            ? HoverLegacyColorProperty : -1;
                    bool hasEmission = material.HasProperty(HoverEmissionColorProperty);
                    if (colorProperty < 0 && !hasEmission) { continue; }
                    HoverRendererState state = new HoverRendererState
                    {
                        renderer = renderer,
                        materialIndex = materialIndex,
                        colorProperty = colorProperty,
                        emissionProperty = hasEmission ? HoverEmissionColorProperty : -1,
                        materialColor = colorProperty >= 0
                            ? material.GetColor(colorProperty) : Color.white,
                        materialEmission = hasEmission
                            ? material.GetColor(HoverEmissionColorProperty) : Color.black,
                        originalBlock = new MaterialPropertyBlock(),
                        workingBlock = new MaterialPropertyBlock()
                    };
                    // The renderer's current block for this slot is saved so clearing can restore
                    // it exactly.
                    renderer.GetPropertyBlock(state.originalBlock, materialIndex);
                    activeHoverRenderers.Add(state);
                }
            }
        }

        void UpdateHoverFaceVisuals()
        {
            if (activeHoverRenderers.Count == 0) { return; }
            // The pulse swings between 0.18 and 0.34 with a period of about 1.96 s (2π / 3.2). At
            // pulse 0.34, color is 34% of the way from the material color to HoverControlColor.
            float pulse = 0.18f + 0.16f * (0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 3.2f));
            for (int i = 0; i < activeHoverRenderers.Count; i++)
            {
                HoverRendererState state = activeHoverRenderers[i];
                if (state.renderer == null) { continue; }
                // The live block is read back first, so other properties already set on the
                // renderer are kept and only color and emission are overwritten.
                state.renderer.GetPropertyBlock(state.workingBlock, state.materialIndex);
                if (state.colorProperty >= 0)
                {
                    state.workingBlock.SetColor(state.colorProperty,
                        Color.Lerp(state.materialColor, HoverControlColor, pulse));
                }
                if (state.emissionProperty >= 0)
                {
                    // Emission is added on top of the material's own emission, scaled by the pulse
                    // and PauseCameraMotionScale.
                    Color emission = state.materialEmission
                        + HoverControlColor * (pulse * PauseCameraMotionScale);
                    state.workingBlock.SetColor(state.emissionProperty, emission);
                }
                state.renderer.SetPropertyBlock(state.workingBlock, state.materialIndex);
            }
        }

        void ClearHoveredFaceControls()
        {
            for (int i = 0; i < activeHoverRenderers.Count; i++)
            {
                HoverRendererState state = activeHoverRenderers[i];
                if (state.renderer != null)
                {
                    // Puts back each saved block. Resetting the hovered face and control lets the
                    // next hover start fresh.
                    state.renderer.SetPropertyBlock(state.originalBlock, state.materialIndex);
                }
            }
            activeHoverRenderers.Clear();
            hoveredControlFace = Face.None;
            hoveredControl = null;
        }

        void StartTutorialPickupHighlight()
        {
            // Clears any earlier highlight first, so blocks saved from a previous pass are
            // restored before new originals are recorded.
            ClearTutorialPickupHighlight();
            // Cube renderers are cached on demand if Start has not cached them yet.
            if (cubeRenderers == null && cube != null) { CacheCubeGeometry(); }
            if (cubeRenderers == null) { return; }
            for (int rendererIndex = 0; rendererIndex < cubeRenderers.Length; rendererIndex++)
            {
                Renderer renderer = cubeRenderers[rendererIndex];
                if (renderer == null) { continue; }
                Material[] materials = renderer.sharedMaterials;
                for (int materialIndex = 0; materialIndex < materials.Length; materialIndex++)
                {
                    Material material = materials[materialIndex];
                    if (material == null) { continue; }
                    int colorProperty = material.HasProperty(HoverBaseColorProperty)
                        ? HoverBaseColorProperty
                        : material.HasProperty(HoverLegacyColorProperty)
                            ? HoverLegacyColorProperty : -1;
                    bool hasEmission = material.HasProperty(HoverEmissionColorProperty);
                    if (colorProperty < 0 && !hasEmission) { continue; }
                    HoverRendererState state = new HoverRendererState
                    {
                        renderer = renderer,
                        materialIndex = materialIndex,
                        colorProperty = colorProperty,
                        emissionProperty = hasEmission ? HoverEmissionColorProperty : -1,
                        materialColor = colorProperty >= 0
                            ? material.GetColor(colorProperty) : Color.white,
                        materialEmission = hasEmission
                            ? material.GetColor(HoverEmissionColorProperty) : Color.black,
                        originalBlock = new MaterialPropertyBlock(),
                        workingBlock = new MaterialPropertyBlock()
                    };
                    renderer.GetPropertyBlock(state.originalBlock, materialIndex);
                    tutorialPickupRenderers.Add(state);
                }
            }
            // If no material qualified, the pulse stays inactive, and
            // UpdateTutorialPickupHighlight tries to start it again next frame.
            tutorialPickupPulseActive = tutorialPickupRenderers.Count > 0;
        }

        void UpdateTutorialPickupHighlight()
        {
            // The pickup flash shows only on the tutorial's pickup step while seated and unpaused;
            // in any other case, leftover highlight state is cleared.
            bool highlightRequested = openingTutorialActive
                && tutorialGuideStep == TutorialGuideStep.Pickup
                && state == FlowState.Seated
                && !isPaused;
            if (!highlightRequested)
            {
                if (tutorialPickupPulseActive || tutorialPickupRenderers.Count > 0)
                {
                    ClearTutorialPickupHighlight();
                }
                return;
            }
            if (!tutorialPickupPulseActive) { StartTutorialPickupHighlight(); }
            if (!tutorialPickupPulseActive) { return; }
            // The pulse runs from 0.42 up to 0.42 plus PauseCameraMotionScale, on the same 3.2
            // rad/s sine as the hover pulse.
            float pulse = 0.42f + PauseCameraMotionScale
                * (0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 3.2f));
            for (int i = 0; i < tutorialPickupRenderers.Count; i++)
            {
                HoverRendererState state = tutorialPickupRenderers[i];
                if (state.renderer == null) { continue; }
                state.renderer.GetPropertyBlock(state.workingBlock, state.materialIndex);
                if (state.colorProperty >= 0)
                {
                    state.workingBlock.SetColor(state.colorProperty,
                        Color.Lerp(state.materialColor, TutorialPickupFlashColor, pulse));
                }
                if (state.emissionProperty >= 0)
                {
                    // Flash emission is added at 55% of the pulse strength.
                    Color emission = state.materialEmission
                        + TutorialPickupFlashColor * (pulse * 0.55f);
                    state.workingBlock.SetColor(state.emissionProperty, emission);
                }
                state.renderer.SetPropertyBlock(state.workingBlock, state.materialIndex);
            }
        }

        void ClearTutorialPickupHighlight()
        {
            for (int i = 0; i < tutorialPickupRenderers.Count; i++)
            {
                HoverRendererState state = tutorialPickupRenderers[i];
                if (state.renderer != null)
                {
                    state.renderer.SetPropertyBlock(state.originalBlock, state.materialIndex);
                }
            }
            // Clearing both the list and the active flag lets the next pickup step record fresh
            // originals.
            tutorialPickupRenderers.Clear();
            tutorialPickupPulseActive = false;
        }

        Transform FindTransform(string path)
        {
            // GameObject.Find sees only active objects. The fallback finds the first path segment
            // as an object, then resolves the rest with Transform.Find, which can reach inactive
            // children. For "Camera marks/Desk - waking" it finds "Camera marks", then its child
            // "Desk - waking".
            GameObject direct = GameObject.Find(path);
            if (direct != null) { return direct.transform; }
            int separator = path.IndexOf('/');
            // A path with no slash has no fallback, so a failed direct lookup returns null.
            if (separator < 0) { return null; }
            GameObject parent = GameObject.Find(path.Substring(0, separator));
            return parent != null ? parent.transform.Find(path.Substring(separator + 1)) : null;
        }

        void SetupSkylineFlash()
        {
            Transform skyline = FindTransform(SkylineTransformPath);
            skylineFlashRenderer = skyline != null ? skyline.GetComponent<Renderer>() : null;
            skylineFlashMaterial = skylineFlashRenderer != null
                ? skylineFlashRenderer.sharedMaterial : null;
            // The skyline flash is used only if the material has all three properties; otherwise
            // both fields are nulled so later code treats the skyline as absent.
            if (skylineFlashRenderer == null || skylineFlashMaterial == null
                || !skylineFlashMaterial.HasProperty(SkylineBaseMapProperty)
                || !skylineFlashMaterial.HasProperty(SkylineBaseColorProperty)
                || !skylineFlashMaterial.HasProperty(SkylineEmissionColorProperty))
            {
                skylineFlashRenderer = null;
                skylineFlashMaterial = null;
                return;
            }
            skylineBasePropertyBlock = new MaterialPropertyBlock();
            skylineFlashPropertyBlock = new MaterialPropertyBlock();
            // The renderer's existing block is kept as the base so the flash can be undone.
            skylineFlashRenderer.GetPropertyBlock(skylineBasePropertyBlock);
        }
    }
}
