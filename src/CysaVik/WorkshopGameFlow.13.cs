/*
 * Holds the workshop controller's audio helpers, settings popup and volume handling, exit and
 * restart actions, teardown hooks, Inspector tuning fields, working-state collections and small
 * nested record types. Looping sounds are started and stopped through
 * WorkshopAudioManager.Instance, and each loop has a bool guard so a repeated start or stop does
 * nothing. Volume goes from SetMasterVolume into PlayerPrefs and then to ApplyMasterVolume, which
 * updates either the audio manager or the global AudioListener, then the settings slider and
 * label. OnDisable and OnDestroy put back process-wide Unity state such as Time.timeScale, lights,
 * property blocks and camera targets, because that state outlives this component. The static
 * constructor fills the face order, the dialogue line table and cached shader property IDs once
 * per type load.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Haven;
using Vesper;

namespace CysaVik
{
    public sealed partial class WorkshopGameFlow : MonoBehaviour
    {
        /// <summary>
        /// Named integer ranks for dialogue, ordered Optional (10) &lt; FailureSupport &lt; Hint
        /// &lt; TimeWarning &lt; Progress &lt; Clue &lt; PuzzleComplete &lt; Instruction &lt;
        /// Pickup &lt; Ending (200), with uneven gaps between neighbours.
        /// </summary>
        private static class DialoguePriority
        {
            public const int Optional = 10;
            public const int FailureSupport = 45;
            public const int Hint = 65;
            public const int TimeWarning = 80;
            public const int Progress = 95;
            public const int Clue = 110;
            public const int PuzzleComplete = 120;
            public const int Instruction = 135;
            public const int Pickup = 145;
            public const int Ending = 200;
        }

        /// <summary>
        /// The strike sound plays at once, while the thunder goes to a coroutine, so the thunder
        /// always starts at least 0.1 seconds after the flash.
        /// </summary>
        private void PlayLightningAudio(WorkshopAudioCue thunderCue)
        {
            PlayAudio(WorkshopAudioCue.LightningStrike);
            StartCoroutine(PlayDelayedLightningThunder(thunderCue));
        }

        /// <summary>Thunder is intentionally separated from its flash so it reads as distance.</summary>
        private IEnumerator PlayDelayedLightningThunder(WorkshopAudioCue thunderCue)
        {
            // WaitForSecondsRealtime ignores Time.timeScale, so the thunder still arrives while
            // the game is paused or slowed. A fresh delay between 0.1 and 0.3 seconds is drawn for
            // each strike.
            yield return new WaitForSecondsRealtime(UnityEngine.Random.Range(0.1f, 0.3f));
            PlayAudio(thunderCue);
        }

        /// <summary>Starts the heartbeat loop once; repeated calls are ignored.</summary>
        private void StartWakeHeartbeatAudio()
        {
            // The flag is set even when no audio manager instance exists, so once it is set, later
            // starts are skipped until StopWakeHeartbeatAudio clears it.
            if (wakeHeartbeatActive) return;
            wakeHeartbeatActive = true;
            WorkshopAudioManager.Instance?.StartLoop(WakeHeartbeatLoopKey, WorkshopAudioCue.WakeHeartbeatLoop, 0.18f);
        }

        private void StopWakeHeartbeatAudio()
        {
            // This mirrors the start guard: a stop with no matching start does nothing, and it
            // uses the same loop key and 0.18 argument as the start call.
            if (!wakeHeartbeatActive) return;
            wakeHeartbeatActive = false;
            WorkshopAudioManager.Instance?.StopLoop(WakeHeartbeatLoopKey, 0.18f);
        }

        private void StartCapsuleSpinAudio()
        {
            // Same guarded pattern as the heartbeat, but with its own key and flag, so the two
            // loops are tracked independently and can run at the same time.
            if (capsuleSpinAudioActive) return;
            capsuleSpinAudioActive = true;
            WorkshopAudioManager.Instance?.StartLoop(CapsuleSpinLoopKey, WorkshopAudioCue.CapsuleSpinLoop, 0.18f);
        }

        private void StopCapsuleSpinAudio()
        {
            if (!capsuleSpinAudioActive) return;
            capsuleSpinAudioActive = false;
            WorkshopAudioManager.Instance?.StopLoop(CapsuleSpinLoopKey, 0.18f);
        }

        private void ToggleSettingsPopup()
        {
            // The popup can only be toggled from the main menu or while paused. If the popup
            // reference is missing, the call returns early and the open flag stays as it was.
            if (settingsPopup == null || (state != FlowState.Menu && !isPaused)) return;
            settingsPopupOpen = !settingsPopupOpen;
            PlayAudio(settingsPopupOpen ? WorkshopAudioCue.MenuOpen : WorkshopAudioCue.MenuClose);
            // The layout is refreshed before the popup is activated, so the popup is already
            // positioned when it first becomes visible.
            UpdateSettingsPopupLayout();
            SetUIActive(settingsPopup, settingsPopupOpen);
        }

        private void SetMasterVolume(float volume)
        {
            // Clamp01 keeps the stored value between 0 and 1 before it is written out; for
            // example, 1.3 is stored as 1 and -0.2 as 0.
            masterVolume = Mathf.Clamp01(volume);
            PlayerPrefs.SetFloat(VolumePreference, masterVolume);
            // PlayerPrefs.Save writes the value right away, so the chosen level is kept on disk
            // without waiting for a normal shutdown.
            PlayerPrefs.Save();
            ApplyMasterVolume();
        }

        /// <summary>Prefer explicit AudioManager busses; AudioListener is retained only as defensive fallback.</summary>
        private void ApplyMasterVolume()
        {
            // When the manager exists, volume is applied through its busses and the listener is
            // pinned to 1 so the level is not applied twice. With 0.5 on both, the effective level
            // would drop to 0.25. Without a manager, the global listener carries the whole level.
            var audio = WorkshopAudioManager.Instance;
            if (audio != null)
            {
                audio.SetMasterVolume(masterVolume);
                AudioListener.volume = 1f;
            }
            else
                AudioListener.volume = masterVolume;
            // SetValueWithoutNotify moves the slider without firing its onValueChanged callbacks,
            // so this refresh does not re-enter any handler attached to the slider.
            if (masterVolumeSlider != null) masterVolumeSlider.SetValueWithoutNotify(masterVolume);
            if (volumeValueText != null)
                volumeValueText.text = Mathf.RoundToInt(masterVolume * 100f) + "%";
        }

        // Explicit exit is accepted during every state, including final success/credits.
        private void ExitGame()
        {
            // Application.Quit is ignored in the Unity Editor, so the exit message and the
            // presentation refresh still give visible feedback wherever the process keeps running.
            Application.Quit();
            exitMessage = "Exit requested.";
            RefreshPresentation();
        }

        // Reloads the active bootstrap scene. No cached references survive across the reload.
        private void RestartGame()
        {
            // Time.timeScale and AudioListener.pause are global and survive a scene load, so both
            // are reset before reloading. The time-scale transition is stopped first so that the
            // value of 1 set here is the one that remains.
            StopTimeScaleTransition();
            Time.timeScale = 1f;
            AudioListener.pause = false;
            ClearPointerCapture();
            // The scene is reloaded by the active scene's build index, so it must be listed in the
            // build settings; a scene outside the build has index -1.
            SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex);
        }

        // Writes the last in-memory volume even if the application exits without restart/destroy.
        private void OnApplicationQuit()
        {
            // Uses the same preference key as SetMasterVolume, so the value held in memory at quit
            // overwrites whatever was saved before.
            PlayerPrefs.SetFloat(VolumePreference, masterVolume);
            PlayerPrefs.Save();
        }

        // Restores shared Unity state when the component/scene is disabled by a loader.
        private void OnDisable()
        {
            // Teardown order: dialogue and audio effects stop first, then the global time scale is
            // restored, then routines that drive lights are stopped before their lights are reset,
            // and the interaction highlights are cleared last.
            StopActiveDialogue();
            WorkshopAudioManager.Instance?.StopWakeAudioMuffle();
            WorkshopAudioManager.Instance?.StopUnconsciousEndingAudio();
            RestoreOrganicHeadMotion();
            StopTimeScaleTransition();
            Time.timeScale = 1f;
            StopPauseLightning();
            // The ending coroutine is stopped and its handle cleared, so a later re-enable finds
            // no ending routine recorded as running.
            if (endingRoutine != null)
            {
                StopCoroutine(endingRoutine);
                endingRoutine = null;
            }
            // Ending lighting is restored only while the override flag is set, so lights that
            // never entered the ending state are left alone.
            if (endingLightingOverride) RestoreEndingLighting();
            // Every box lamp is set to zero intensity; slots of the fixed three-element array that
            // were never filled are skipped.
            foreach (var lamp in boxLampLights)
            {
                if (lamp != null) lamp.intensity = 0f;
            }
            // Puts the saved property block back on its material slot, which undoes any emission
            // values written through blocks on that renderer.
            if (boxLampEmission != null && boxLampEmission.renderer != null)
                boxLampEmission.renderer.SetPropertyBlock(boxLampEmission.originalBlock, boxLampEmission.materialIndex);
            // The lightning flag, the lightning light and the skyline flash are reset only when
            // the wake lightning routine was still stored; otherwise they keep their current
            // values.
            if (wakeLightningRoutine != null)
            {
                StopCoroutine(wakeLightningRoutine);
                wakeLightningRoutine = null;
                lightningActive = false;
                if (lightningLight != null) lightningLight.intensity = 0f;
                SetSkylineFlashStrength(0f);
            }
            // Removes hover and tutorial pickup highlights and returns the maze glass to its
            // unreadable setting before the component stops updating.
            ClearHoveredFaceControls();
            ClearTutorialPickupHighlight();
            SetMazeGlassReadable(false);
        }

        private void OnDestroy()
        {
            // Repeats the maze glass and time-scale resets from OnDisable and also unpauses
            // AudioListener, which OnDisable leaves unchanged.
            SetMazeGlassReadable(false);
            StopTimeScaleTransition();
            Time.timeScale = 1f;
            AudioListener.pause = false;
            // Camera restoration runs only when a menu render texture exists. The main camera gets
            // back its saved target texture and enabled state, the blend camera's GameObject is
            // destroyed, and the texture is released.
            if (menuCameraTexture != null)
            {
                if (mainCamera != null)
                {
                    mainCamera.targetTexture = originalMainCameraTargetTexture;
                    mainCamera.enabled = originalMainCameraEnabled;
                }
                if (menuBlendCamera != null) Destroy(menuBlendCamera.gameObject);
                ReleaseMenuCameraTexture();
            }
            // The profile, sprites and textures are destroyed explicitly. Each is null-checked
            // because any of them may never have been assigned.
            if (focusProfile != null) Destroy(focusProfile);
            if (eyelidTopSprite != null) Destroy(eyelidTopSprite);
            if (eyelidBottomSprite != null) Destroy(eyelidBottomSprite);
            if (eyelidTopTexture != null) Destroy(eyelidTopTexture);
            if (eyelidBottomTexture != null) Destroy(eyelidBottomTexture);
        }

        [Header("Editable title and timing")]
        public string gameTitle = "The Keeper's Workshop";

        /// <summary>
        /// The default of 900 seconds is a 15-minute countdown; Min(1) keeps Inspector edits at one
        /// second or more.
        /// </summary>
        [Tooltip("The countdown on PIP's calculator screen. The workshop hands show your machine's local time instead.")]
        [Min(1f)] public float gameplaySeconds = 900f;

        [Header("Menu montage — edit the clip list and camera marks here")]
        [Min(0f)] public float montageStartupDelay = 9f;

        /// <summary>
        /// The minimum and maximum pause bounds default to 8.5 and 14.5 seconds. Their attributes
        /// do not check that the minimum stays below the maximum.
        /// </summary>
        [Tooltip("These pauses are spent on the default Main Camera view only; montage clips play continuously.")]
        [Min(0f)] public float montageLoopMinimumPause = 8.5f;
        [Tooltip("These pauses are spent on the default Main Camera view only; montage clips play continuously.")]
        [Min(0f)] public float montageLoopMaximumPause = 14.5f;
        [Min(0.1f)] public float montageCrossfadeDuration = 0.9f;

        /// <summary>
        /// Default clip list: three named shots, then a return clip with returnToDefaultView set
        /// and a 30 field of view. This initializer leaves startMark and endMark unset on every
        /// clip.
        /// </summary>
        public MenuMontageClip[] menuMontageClips = new MenuMontageClip[]
        {
            new MenuMontageClip { clipName = "Poster wall", panDuration = 3.8f },
            new MenuMontageClip { clipName = "Desk table", panDuration = 3.6f },
            new MenuMontageClip { clipName = "Astronomical window", panDuration = 3.6f },
            new MenuMontageClip { clipName = "Return to default view", returnToDefaultView = true, panDuration = 3.6f, fieldOfView = 30f }
        };

        /// <summary>
        /// Serializable so Unity shows and saves each clip inside the menuMontageClips array.
        /// panDuration is held at 0.1 or more and fieldOfView between 5 and 60, but only for
        /// Inspector edits.
        /// </summary>
        [Serializable]
        public sealed class MenuMontageClip
        {
            public string clipName = "Poster wall";
            public Transform startMark;
            public Transform endMark;

            [Min(0.1f)] public float panDuration = 3.8f;
            [Range(5f, 60f)] public float fieldOfView = 28f;

            [Tooltip("Set this for the final clip to travel back to the Main Camera's authored menu pose.")]
            public bool returnToDefaultView;
        }

        /// <summary>
        /// None is -1, so the six real faces run from 0 (Calculator) to 5 (Sanctum), the same order
        /// FaceOrder uses.
        /// </summary>
        private enum Face { None = -1, Calculator, PowerRouting, PressureRegulator, OpticalIndex, GravityMaze, Sanctum }

        /// <summary>
        /// FlowState covers the whole run, from menu through waking, seated play, inspection, face
        /// focus and maze tilting to the success and time-expired outcomes. PointerCapture names
        /// what the current drag is bound to.
        /// </summary>
        private enum FlowState { Menu, Waking, Seated, Inspecting, FaceFocused, MazeTilting, Success, TimeExpired }
        private enum PointerCapture { None, FaceControls, Orbit, PressureWheel, WritingPaper, ErasingPaper, MazeTilt }

        /// <summary>
        /// Pickup is 1 here but 6 in PipTutorialGuidePreviewStep, so the numeric values of the two
        /// enums agree only for None; for example, Calculator is 2 here and 1 there.
        /// </summary>
        private enum TutorialGuideStep
        {
            None,
            Pickup,
            Calculator,
            Paper,
            Rotation,
            MazeRelease,
            MazeTilt
        }

        /// <summary>
        /// A fraction of the viewport, kept between 0.55 and 0.9 by its Range attribute.
        /// </summary>
        [Range(0.55f, 0.9f)] public float inspectionViewportFill = 0.88f;

        [Tooltip("Extra free-orbit distance, limited at runtime to 0.015 world units; never expands to fit animated lids or effects.")]
        [Min(0f)] public float freeRotationDistancePadding = 0.015f;

        /// <summary>Lift along the room's up axis when releasing a held cube onto the table.</summary>
        [Min(0f)] public float heldTableClearance = 0.035f;

        /// <summary>Peak lift of the arched pickup/release path above the straight start-to-target line.</summary>
        [Min(0f)] public float pickupArcHeight = 0.18f;

        /// <summary>Safety depth kept in front of the nearer control plane.</summary>
        [Min(0f)] public float heldNearClipPadding = 0.06f;

        /// <summary>Additional gap retained between the background volume and the cube's nearest point.</summary>
        [Min(0f)] public float focusDepthPadding = 0.09f;

        /// <summary>
        /// The Min and Range attributes on these fields only constrain Inspector input; values
        /// assigned from code are not clamped by them.
        /// </summary>
        [Min(0.01f)] public float backgroundBlurDepthRange = 0.65f;

        [Min(0.05f)] public float faceLockDuration = 0.42f;

        [Range(5f, 60f)] public float mazeTiltLimit = 35f;

        /// <summary>Entry and release duration for the ball-in-hole maze camera/board transition.</summary>
        [Tooltip("Duration of the camera/board transition into and out of the overhead maze view.")]
        [Min(0.1f)] public float mazeViewTransitionDuration = 0.7f;

        /// <summary>Gaussian DoF radius. The scene must also start focus behind rear cube geometry.</summary>
        [Tooltip("Gaussian blur radius; the blur still begins behind the cube's rearmost geometry.")]
        [Range(0.5f, 1.5f)] public float backgroundBlurRadius = 1.2f;

        /// <summary>
        /// wakeRiseDuration covers only the lift of wakeLiftHeight. wakeReclineDelay is bounded to
        /// 0.1–0.8 seconds and reducedMotionWakeRoll to 0–30.
        /// </summary>
        [Header("Wake — lift first, then recline to the seated mark")]
        /// <summary>Duration of the slight table lift; the later seated-mark swim is separate.</summary>
        [Min(0.1f)] public float wakeRiseDuration = 4.2f;

        /// <summary>Small vertical emergence before the seated mark takes over.</summary>
        [Min(0f)] public float wakeLiftHeight = 0.26f;

        /// <summary>How long after unblinking the cube begins the slow seated recline.</summary>
        [Range(0.1f, 0.8f)] public float wakeReclineDelay = 0.38f;

        [Range(0f, 30f)] public float reducedMotionWakeRoll = 12f;

        /// <summary>
        /// Both maps start empty. faceVolumes lets a collider hit be turned back into the Face it
        /// belongs to, and faceTargets gives the Transform recorded for each face.
        /// </summary>
        private readonly Dictionary<Face, Transform> faceTargets = new Dictionary<Face, Transform>();
        private readonly Dictionary<Collider, Face> faceVolumes = new Dictionary<Collider, Face>();

        /// <summary>
        /// Hover and pickup lists hold HoverRendererState snapshots, so every highlighted renderer
        /// slot can be returned to its original property block.
        /// </summary>
        private readonly Dictionary<Face, List<Transform>> faceInteractableControls = new Dictionary<Face, List<Transform>>();
        private readonly List<HoverRendererState> activeHoverRenderers = new List<HoverRendererState>();
        private readonly List<HoverRendererState> tutorialPickupRenderers = new List<HoverRendererState>();
        /// <summary>
        /// discoveredFaces is a set, so marking the same face as discovered again has no effect.
        /// </summary>
        private readonly HashSet<Face> discoveredFaces = new HashSet<Face>();
        /// <summary>
        /// Dialogue bookkeeping keyed by cue strings: reactionDebounce stores a time per key,
        /// reactionQueue holds pending Reaction entries in list order, and firedDialogueCues
        /// remembers keys that were already used.
        /// </summary>
        private readonly Dictionary<string, float> reactionDebounce = new Dictionary<string, float>();
        private readonly List<Reaction> reactionQueue = new List<Reaction>();
        private readonly HashSet<string> firedDialogueCues = new HashSet<string>();
        private readonly List<float> recentFailureTimes = new List<float>();
        private readonly Queue<int> clueRevealQueue = new Queue<int>();
        /// <summary>
        /// solvedPanels and panelRevealReadyAt are parallel four-slot arrays indexed 0 to 3, so the
        /// same index refers to the same panel in both.
        /// </summary>
        private readonly bool[] solvedPanels = new bool[4];
        private readonly float[] panelRevealReadyAt = new float[4];
        private Face currentFace = Face.None;

        private readonly PointerRaycastBuffer pointerRaycastBuffer = new PointerRaycastBuffer();
        private readonly List<PipPixelScreen> menuDigitalScreens = new List<PipPixelScreen>();
        private readonly Vector3[] tutorialScreenCorners = new Vector3[4];
        /// <summary>
        /// -1 never equals a real screen size, so the first comparison against the current width
        /// and height always counts as a change.
        /// </summary>
        private int lastObservedScreenWidth = -1;
        private int lastObservedScreenHeight = -1;

        private readonly List<MenuLightState> menuLights = new List<MenuLightState>();
        private float screenPulseLevel = 0.08f;
        private float menuScreenPower = 0.32f;
        private readonly Dictionary<Selectable, MenuControlFeedback> menuControlFeedback =
            new Dictionary<Selectable, MenuControlFeedback>();
        private bool pressureHotCueArmed = true;
        private Quaternion tutorialRotationStart = Quaternion.identity;
        /// <summary>
        /// -1 matches no value of Time.frameCount, which starts at 0, so no frame counts as blocked
        /// at startup.
        /// </summary>
        private int pointerBlockedFrame = -1;
        private Face pointerDownFace = Face.None;
        private readonly List<Vector3> cubeGeometryOffsets = new List<Vector3>();
        private readonly List<Vector3> cubeCoreOffsets = new List<Vector3>();

        /// <summary>
        /// The blur and rotation blend both start at 1, their full value, until runtime code
        /// changes them.
        /// </summary>
        private float freeRotationBlend = 1f;
        private Face hoveredControlFace = Face.None;
        private float wakeBlurAmount = 1f;
        /// <summary>
        /// The in-memory master volume, 0.8 by default; this is the value OnApplicationQuit writes
        /// to PlayerPrefs.
        /// </summary>
        private float masterVolume = 0.8f;
        private string subtitle = string.Empty;
        private string exitMessage = string.Empty;
        private string activeReactionKey = string.Empty;
        private Face activeReactionRequiredFace = Face.None;
        /// <summary>
        /// -1 means no idle variant has been chosen yet. The -1000 timestamps lie far in the past,
        /// so any elapsed time measured from them starts out at about 1000 seconds or more.
        /// </summary>
        private int lastIdleVariant = -1;
        private float lastIdleCueTime = -1000f;
        private float routingStartQueuedAt = -1000f;
        private readonly List<EndingLightState> endingLights = new List<EndingLightState>();
        private readonly List<EndingEmissionState> roomEmissionStates = new List<EndingEmissionState>();
        private readonly List<EndingEmissionState> capsuleEmissionStates = new List<EndingEmissionState>();
        /// <summary>
        /// boxLampLights and boxLampLightIntensities are parallel three-slot arrays, and each
        /// stored intensity defaults to 4.
        /// </summary>
        private readonly Light[] boxLampLights = new Light[3];
        private readonly float[] boxLampLightIntensities = { 4f, 4f, 4f };

        /// <summary>
        /// The static constructor runs once, before the type is first used, and fills static tables
        /// shared by every instance.
        /// </summary>
        static WorkshopGameFlow()
        {
            // Lists the six faces other than None in declaration order.
            FaceOrder = new[]
            {
                Face.Calculator,
                Face.PowerRouting,
                Face.PressureRegulator,
                Face.OpticalIndex,
                Face.GravityMaze,
                Face.Sanctum
            };

            // Dialogue text keyed by cue ID. The collection initializer calls Add, so a duplicate
            // key would throw while the type loads and fail the static constructor. INTRO_08 and
            // TIME_HALF store a literal {minutesRemaining} token in their text.
            DialogueTextMap = new Dictionary<string, string>
            {
                { "WAKE_01", "Hey, do you hear me?" },
                { "WAKE_02", "Hello?" },
                { "WAKE_03", "Oh! Thank goodness. You're alive!" },
                { "WAKE_04", "Your vitals are... hmm. That's a lot of red." },
                { "WAKE_05", "The decay's getting to you. We need to get you help." },
                { "WAKE_06", "There's a living plant inside this box. It might be our last chance at a cure." },
                { "WAKE_07", "I can't open it myself. They gave me a calculator and absolutely no hands." },
                { "WAKE_08", "But I can help YOU open it. Pick me up!" },
                { "PICKUP_01", "Whoa! Hi! You're cute up close." },
                { "PICKUP_02", "For a human, I mean. Very... symmetrical. Mostly." },
                { "PICKUP_03", "Oh! I forgot the important bit. I'm PIP! Your personal calculator friend!" },
                { "PICKUP_04", "The friend part is new. I'm quite excited about it." },
                { "INTRO_01", "Inspect the sides of the box. Each puzzle opens a panel with a clue inside." },
                { "INTRO_02", "If we don't get it open, the world might explode." },
                { "INTRO_03", "Sorry. Wrong disaster. The plants are dying. Still very bad." },
                { "INTRO_04", "Need to work something out? Use the calculator buttons below my face." },
                { "INTRO_05", "And you can write on the paper above me. Hold the left mouse button and scribble!" },
                { "INTRO_06", "Try it! A number. A reminder. A flattering portrait of me." },
                { "PAPER_01", "Beautiful. I'm assuming that's important." },
                { "INTRO_07", "One more thing. See the timer above my eyes?" },
                { "INTRO_08", "I estimate you've got about {minutesRemaining} minutes left." },
                { "INTRO_09", "Sorry. I wish that number were bigger." },
                { "INTRO_10", "Okay. You bring the hands. I'll bring the brains. And the moral support." },
                { "TUTORIAL_CALCULATOR", "I can help you with the sums. Enter the numbers and operations, then finish the equation to reveal your answer." },
                { "TUTORIAL_DRAW", "Hover over the paper and start drawing on it! You can also erase!" },
                { "TUTORIAL_ROTATE", "Hold and drag me gently to look at the other sides." },
                { "GOOD_LUCK", "GOOD LUCK!!" },
                { "PRESSURE_ENTER", "Hmm. Shiny wheel. Important-looking needle. I'd start with the wheel." },
                { "PRESSURE_HINT", "Keep the needle inside the moving band. See? The liquid rises while they're lined up." },
                { "PRESSURE_PROGRESS", "That's it! Steady hands. Mine would be shaking. If I had any." },
                { "PRESSURE_HOT", "Getting a little toasty. Follow the band!" },
                { "PRESSURE_FAIL", "Pfft! Steam. Very dramatic. Let it cool, then try again." },
                { "PRESSURE_SOLVED", "YAY! You did it! Expert wheel person!" },
                { "OPTICS_ENTER", "Ooh, a spinning thing! And a button. Excellent combination." },
                { "OPTICS_HINT", "Press when the moving marker lines up with the target." },
                { "OPTICS_HIT_1", "One! Oh, it's getting faster. Show-off." },
                { "OPTICS_HIT_2", "Two! One more. You've got this." },
                { "OPTICS_FAIL_A", "Almost! Let it come around again." },
                { "OPTICS_FAIL_B", "The button's fine. Time was in the wrong place." },
                { "OPTICS_SOLVED", "Three! Perfect! I only blinked twice." },
                { "ROUTING_ENTER", "Ooh. Looks like a slot machine. Terrible place to keep a cure." },
                { "ROUTING_START", "Try the CONFIRM button below the levers. Watch what the screen does." },
                { "ROUTING_HINT", "Watch the pattern, adjust the levers, then press CONFIRM to check them." },
                { "ROUTING_STAGE_1", "One connection! We are extremely qualified electricians." },
                { "ROUTING_STAGE_2", "Two! Watch for the next pattern." },
                { "ROUTING_FAIL_A", "That wasn't it. Watch the feedback. We'll try again." },
                { "ROUTING_FAIL_B", "Hmm. The electricity has notes." },
                { "ROUTING_SOLVED", "Connected! All that, and you didn't even lick a wire. Proud of you." },
                { "MAZE_ENTER", "Whoa. A tiny maze! Press RELEASE to let the ball out." },
                { "MAZE_RELEASE", "Gently tilt the box to roll it through the maze. Little movements!" },
                { "MAZE_FOLLOWUP", "I can't work out the path from here. This one's yours." },
                { "MAZE_FAST", "Whoa, easy! I'm a calculator, not a cocktail shaker." },
                { "MAZE_STUCK", "Try tipping it back a little, then sideways. Small moves." },
                { "MAZE_SOLVED", "It's in! You navigated! I provided emotional beeping." },
                { "CLUE_FIRST", "Oh! There's our clue. And... yes. Homework." },
                { "CLUE_HELP", "Work out the equation. Use my buttons, then write the answer next to its panel letter." },
                { "CLUE_NEXT_A", "Another clue! Keep the letter with the answer. Future us will appreciate it." },
                { "CLUE_NEXT_B", "More numbers! Finally, someone appreciates my talents." },
                { "ALL_SOLVED", "All four! You did it!" },
                { "FINAL_TASK", "Now the Sanctum. Use your four answers with the formula engraved on the door." },
                { "FINAL_HELP", "Add A and B. Add C and D. Multiply those two totals." },
                { "FINAL_DIALS", "Put the result into the six number drums. Carefully. They're very particular." },
                { "FINAL_EARLY", "Big lock. Big secret. Let's collect the four panel clues first." },
                { "FINAL_WRONG_A", "The lock says no. Let's check the sums and the panel letters." },
                { "FINAL_WRONG_B", "Rude door. All right, let's check our work." },
                { "FINAL_OPEN", "That was it. Listen... it's opening." },
                { "CALC_FIRST", "Arithmetic! I was built for this. Literally." },
                { "CALC_ERROR", "That one doesn't compute. My face is fine. My maths is confused." },
                { "CALC_REPEATED_ERROR", "Want to clear that and try again? We can take it one step at a time." },
                { "IDLE_A", "Still here. Still rooting for you. Metaphorically." },
                { "IDLE_B", "I tried thinking outside the box. Very difficult from in here." },
                { "IDLE_C", "You're doing well. That's an observation, not a calculation." },
                { "RETURN_PIP", "Oh, hi again. Need my enormous mathematical brain?" },
                { "FAILURE_SUPPORT", "Hey. You're allowed to get it wrong. I'm still on your side." },
                { "TIME_HALF", "About {minutesRemaining} minutes left. How are you holding up?" },
                { "TIME_FIVE", "Five minutes. We can still do this. One thing at a time." },
                { "TIME_ONE", "One minute. I'm here. Keep going." },
                { "TIME_TEN", "Stay with me. Just a little longer." },
                { "WIN_REVEAL_01", "Oh... it's really alive." },
                { "WIN_REVEAL_02", "One little plant. That's a lot of world to carry." },
                { "WIN_SECURED", "You got it. We have a chance now." },
                { "WIN_FRIEND", "Personal calculator... and your friend. That part's official now." },
                { "LOSE_01", "Hey... hey, stay with me." },
                { "LOSE_02", "Can you hear me?" },
                { "LOSE_03", "You don't have to say anything. I'm right here." },
                { "LOSE_04", "Mister...?" }
            };

            // Shader.PropertyToID turns each name into an int ID once, so later property-block
            // calls avoid string lookups. The _Surface, _Blend, _SrcBlend, _DstBlend and _ZWrite
            // IDs match the URP Lit settings that switch a material between opaque and
            // transparent.
            GlassSmoothnessProperty = Shader.PropertyToID("_Smoothness");
            GlassMetallicProperty = Shader.PropertyToID("_Metallic");
            // _BaseColor is the URP colour name and _Color the built-in pipeline's, so both IDs
            // are cached to support either kind of material.
            GlassBaseColorProperty = Shader.PropertyToID("_BaseColor");
            GlassLegacyColorProperty = Shader.PropertyToID("_Color");
            GlassSurfaceProperty = Shader.PropertyToID("_Surface");
            GlassBlendProperty = Shader.PropertyToID("_Blend");
            GlassSourceBlendProperty = Shader.PropertyToID("_SrcBlend");
            GlassDestinationBlendProperty = Shader.PropertyToID("_DstBlend");
            GlassZWriteProperty = Shader.PropertyToID("_ZWrite");
            GlassReflectionsProperty = Shader.PropertyToID("_EnvironmentReflections");
            GlassSpecularProperty = Shader.PropertyToID("_SpecularHighlights");

            // Outline colour and width IDs for the tutorial highlight, followed by its text and
            // flash colours.
            TutorialOutlineColorProperty = Shader.PropertyToID("_OutlineColor");
            TutorialOutlineWidthProperty = Shader.PropertyToID("_OutlineWidth");
            TutorialTextColor = new Color(0.96f, 0.93f, FailureEyeCloseOneDuration, 1f);
            TutorialPickupFlashColor = new Color(0.76f, 0.78f, 0.8f, 1f);

            // PropertyToID returns the same ID for the same name, so these hover fields equal the
            // glass and ending IDs for _BaseColor, _Color and _EmissionColor.
            HoverBaseColorProperty = Shader.PropertyToID("_BaseColor");
            HoverLegacyColorProperty = Shader.PropertyToID("_Color");
            HoverEmissionColorProperty = Shader.PropertyToID("_EmissionColor");
            HoverControlColor = new Color(FailureEyeOpenOneDuration, 0.72f, 0.75f, 1f);

            FinaleGreen = new Color(HeldViewportCenterOffset, 1f, 0.22f, 1f);
            EndingEmissionColorProperty = Shader.PropertyToID("_EmissionColor");

            // Skyline IDs cover both the base and emission textures and colours.
            SkylineBaseMapProperty = Shader.PropertyToID("_BaseMap");
            SkylineBaseColorProperty = Shader.PropertyToID("_BaseColor");
            SkylineEmissionMapProperty = Shader.PropertyToID("_EmissionMap");
            SkylineEmissionColorProperty = Shader.PropertyToID("_EmissionColor");
        }

        /// <summary>
        /// A snapshot of one renderer material slot. originalBlock is the block to put back,
        /// workingBlock is the one that gets edited, and the colour fields keep the material's own
        /// values.
        /// </summary>
        private sealed class HoverRendererState
        {
            public Renderer renderer;
            public int materialIndex;
            public int colorProperty;
            public int emissionProperty;
            public Color materialColor;
            public Color materialEmission;
            public MaterialPropertyBlock originalBlock;
            public MaterialPropertyBlock workingBlock;
        }

        /// <summary>
        /// One dialogue entry: key is the cue, text the line and priority its rank. requiredFace
        /// defaults to None and cancelWhenSolved to false unless they are set.
        /// </summary>
        private sealed class Reaction
        {
            public string key;
            public string text;
            public PipPixelScreen.Mood mood;
            public int priority;
            public float duration;
            public bool cancelWhenSolved;
            public Face requiredFace = Face.None;
        }

        /// <summary>
        /// Per-light record holding separate intensities for the menu and for gameplay, plus the
        /// timing fields of its current pulse.
        /// </summary>
        private sealed class MenuLightState
        {
            public Light light;
            public float gameplayIntensity;
            public float menuIntensity;
            public float nextPulse;
            public float pulseStart;
            public float pulseDuration;
            public float pulseStrength;
        }

        /// <summary>
        /// Saved values for putting a light back after the ending. lampDriverWasEnabled records
        /// whether its WorkshopLamp component was on.
        /// </summary>
        private sealed class EndingLightState
        {
            public Light light;
            public float originalIntensity;
            public Color originalColor;
            public bool originallyEnabled;
            public bool isWindowLight;
            public WorkshopLamp lampDriver;
            public bool lampDriverWasEnabled;
        }

        /// <summary>
        /// Per-slot emission record: originalBlock is the block to reapply on materialIndex, and
        /// emissionProperty is the ID being changed.
        /// </summary>
        private sealed class EndingEmissionState
        {
            public Renderer renderer;
            public int materialIndex;
            public int emissionProperty;
            public MaterialPropertyBlock originalBlock;
            public float phase;
        }

        /// <summary>
        /// graphics and originalColors are parallel arrays that pair index for index. baseScale is
        /// the resting scale, and hovered and pressed hold the current pointer state for the
        /// control.
        /// </summary>
        private sealed class MenuControlFeedback
        {
            public Selectable selectable;
            public RectTransform rectTransform;
            public Graphic[] graphics;
            public Color[] originalColors;
            public Vector3 baseScale;
            public Vector3 scaleVelocity;
            public bool hovered;
            public bool pressed;
            public float pulseRemaining;
            public float tintStrength;
        }
    }
}
