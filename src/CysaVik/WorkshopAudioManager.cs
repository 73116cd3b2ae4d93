/*
 * Plays the workshop's sounds through one persistent object that owns fixed pools of child
 * AudioSources: twenty one-shot voices, fourteen keyed loop voices, two music voices and one
 * dedicated chatter source. Callers name a WorkshopAudioCue, and GetClip and GetCueVolume map it
 * to an inspector clip and a per-cue volume. Each source's volume is master × cue volume × caller
 * scale, and loops and music are also multiplied by a fade envelope. Update runs on unscaled time:
 * it advances fades, the wind-gust timer and the two muffle ramps, then re-applies volumes and
 * low-pass filters to every active voice. Awake must build the pools first; until then every play,
 * loop, music and muffle method returns false or does nothing.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Audio;

namespace CysaVik
{
    /// <summary>
    /// Persistent Workshop audio service with a central master volume.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class WorkshopAudioManager : MonoBehaviour
    {
        /// <summary>
        /// Size of the round-robin one-shot pool. When all twenty sources are playing at once,
        /// GetNextOneShotVoice steals the voice under its cursor, which cuts that earlier sound off
        /// mid-play.
        /// </summary>
        private const int OneShotSourceCount = 20;
        /// <summary>
        /// Loop voices 0 to 11 are open to every loop cue. FindInactiveLoopVoice keeps the
        /// remaining two of the fourteen (indexes 12 and 13) for the unconscious heartbeat and
        /// breathing loops, so busy gameplay loops cannot leave the ending without voices.
        /// </summary>
        private const int StandardLoopSourceCount = 12;
        private const int LoopSourceCount = 14;
        /// <summary>
        /// Two music voices let CrossfadeMusic fade one out while the other fades in. The index
        /// arithmetic 1 - i in CrossfadeMusic depends on there being exactly two.
        /// </summary>
        private const int MusicSourceCount = 2;
        private const float DefaultLoopFadeDuration = 0.25f;
        /// <summary>
        /// Fade-in time Awake gives the wind and rain beds, so they rise over one and a half
        /// seconds instead of starting at full level.
        /// </summary>
        private const float WeatherLoopFadeDuration = 1.5f;
        /// <summary>
        /// Bounds in unscaled seconds for the random wait between wind gusts. Each new wait is
        /// drawn uniformly from this range; a draw of 31.4, for example, plays the next gust about
        /// 31 real seconds later, even while the time scale is zero.
        /// </summary>
        private const float MinimumWindGustInterval = 20f;
        private const float MaximumWindGustInterval = 45f;
        /// <summary>
        /// Cutoffs in Hz for the unconscious-ending muffle. 22000 leaves the audible band nearly
        /// untouched and is also the ceiling that every filter calculation in this class starts
        /// from; the ramp lerps it down to 600.
        /// </summary>
        private const float UnconsciousEndingMuffleStartCutoff = 22000f;
        private const float UnconsciousEndingMuffleTargetCutoff = 600f;
        private const float WakeMuffleStartCutoff = 22000f;
        /// <summary>
        /// The wake muffle holds sound at 720 Hz and opens it back toward 22000 Hz during the
        /// unmuffle ramp; the ramp code lerps to UnconsciousEndingMuffleStartCutoff, which holds
        /// the same number.
        /// </summary>
        private const float WakeMuffleTargetCutoff = 720f;
        /// <summary>
        /// Fade-in used for the breathing loop. It is independent of the heartbeat ramp duration
        /// that the caller passes to BeginUnconsciousEndingAudio.
        /// </summary>
        private const float UnconsciousBreathingFadeDuration = 1.5f;
        /// <summary>
        /// Random pause range, in real seconds, between idle chatter clips. A drawn pause that is
        /// at least as long as the time left ends the chatter instead of waiting.
        /// </summary>
        private const float PipChatterMinimumPauseSeconds = 0.12f;
        private const float PipChatterMaximumPauseSeconds = 0.42f;
        /// <summary>
        /// Fixed keys under which the manager itself starts the ambience and ending loops. Code
        /// that stops or restarts these loops must use the same strings, because FindLoopVoice
        /// compares keys ordinally, so case matters.
        /// </summary>
        private const string WorkshopRoomToneLoopKey = "WorkshopRoomTone";
        private const string ExteriorWindLoopKey = "ExteriorWindLoop";
        private const string ExteriorRainLoopKey = "ExteriorRainLoop";
        private const string UnconsciousHeartbeatLoopKey = "UnconsciousHeartbeatLoop";
        private const string UnconsciousBreathingLoopKey = "UnconsciousBreathingLoop";

        /// <summary>
        /// Scales every source this manager drives, PIP chatter included. It is kept in 0..1 by the
        /// Range attribute, by OnValidate and by SetMasterVolume.
        /// </summary>
        [SerializeField]
        [Tooltip("Master linear volume applied to every sound played by this manager.")]
        [Range(0f, 1f)] private float masterVolume = 1f;
        /// <summary>
        /// Per-cue linear volumes. GetCueVolume returns one of these for each cue, and Update
        /// multiplies it into every active voice each frame, so inspector edits during play reach
        /// sounds that are already playing.
        /// </summary>
        [SerializeField]
        [InspectorName("Menu Hover Volume")]
        [Range(0f, 1f)] private float menuHoverVolume = 1f;
        [SerializeField]
        [InspectorName("Cube Interactable Hover Volume")]
        [Range(0f, 1f)] private float interactableHoverVolume = 1f;
        [SerializeField]
        [InspectorName("Cube Interactable Click Volume")]
        [Range(0f, 1f)] private float cubeInteractableClickVolume = 1f;
        [SerializeField]
        [InspectorName("Menu Select Volume")]
        [Range(0f, 1f)] private float menuSelectVolume = 1f;
        [SerializeField]
        [InspectorName("Menu Back Volume")]
        [Range(0f, 1f)] private float menuBackVolume = 1f;
        [SerializeField]
        [InspectorName("Menu Open Volume")]
        [Range(0f, 1f)] private float menuOpenVolume = 1f;
        [SerializeField]
        [InspectorName("Menu Close Volume")]
        [Range(0f, 1f)] private float menuCloseVolume = 1f;

        [SerializeField]
        [InspectorName("Workshop Room Tone Volume")]
        [Range(0f, 1f)] private float workshopRoomToneVolume = 1f;

        [SerializeField]
        [InspectorName("Exterior Wind Loop Volume")]
        [Range(0f, 1f)] private float exteriorWindLoopVolume = 1f;
        [SerializeField]
        [InspectorName("Exterior Rain Loop Volume")]
        [Range(0f, 1f)] private float exteriorRainLoopVolume = 1f;
        [SerializeField]
        [InspectorName("Wind Gust Volume")]
        [Range(0f, 1f)] private float windGustVolume = 1f;
        /// <summary>
        /// Used only for the cues listed in IsMuffledExteriorCue. It is combined with the ending
        /// and wake muffles by taking the lowest cutoff, so a stronger muffle can push exterior
        /// sound below this value but never above it.
        /// </summary>
        [SerializeField]
        [Range(500f, 2000f)]
        [InspectorName("Exterior Muffle Cutoff")]
        [Tooltip("Low-pass cutoff in Hz for exterior weather, lightning, and thunder heard from indoors. Lower values sound more muffled.")]
        private float exteriorMuffleCutoffFrequency = 1200f;

        [SerializeField]
        [InspectorName("Clock Tick Volume")]
        [Range(0f, 1f)] private float clockTickVolume = 1f;
        [SerializeField]
        [InspectorName("Clock Hour Chime Volume")]
        [Range(0f, 1f)] private float clockHourChimeVolume = 1f;

        [SerializeField]
        [InspectorName("Lamp Flicker Volume")]
        [Range(0f, 1f)] private float lampFlickerVolume = 1f;
        /// <summary>
        /// Used only for LampFlickerStart. The pitch is drawn from 1 ± this value, so the default
        /// 0.08 gives a pitch between 0.92 and 1.08 for each flicker.
        /// </summary>
        [SerializeField]
        [Range(0f, 0.5f)]
        [InspectorName("Lamp Flicker Pitch Variation")]
        [Tooltip("Random pitch offset around 1.0 for each lamp flicker playback.")]
        private float lampFlickerPitchVariation = 0.08f;
        /// <summary>
        /// Volume multiplier drawn from 1 ± this value for each flicker. For example, 0.10 gives
        /// 0.9 to 1.1 times the usual level, and the product is floored at zero before it reaches
        /// the source.
        /// </summary>
        [SerializeField]
        [Range(0f, 0.5f)]
        [InspectorName("Lamp Flicker Volume Variation")]
        [Tooltip("Random volume offset around the configured lamp flicker volume for each playback.")]
        private float lampFlickerVolumeVariation = 0.10f;
        [SerializeField]
        [InspectorName("Lightning Strike Volume")]
        [Range(0f, 1f)] private float lightningStrikeVolume = 1f;
        [SerializeField]
        [InspectorName("Thunder Volume")]
        [Range(0f, 1f)] private float thunderVolume = 1f;
        /// <summary>
        /// Applied to both ThunderNear and ThunderDistant. PlayOneShotInternal converts it to a
        /// sample offset using the clip's sample rate and clamps it to the clip's last sample, so a
        /// long offset on a short clip starts at the clip's end.
        /// </summary>
        [SerializeField]
        [Range(0f, 2f)]
        [InspectorName("Thunder Clip Start Offset")]
        [Tooltip("Skip this many seconds from the start of the thunder clip to reach its main hit sooner.")]
        private float thunderClipLeadInSeconds = 0.6f;

        [SerializeField]
        [InspectorName("Cube Pickup Volume")]
        [Range(0f, 1f)] private float cubePickupVolume = 1f;
        [SerializeField]
        [InspectorName("Cube Set-Down Volume")]
        [Range(0f, 1f)] private float cubeDropVolume = 1f;
        [SerializeField]
        [InspectorName("Cube Face Turn Volume")]
        [Range(0f, 1f)] private float cubeFaceTurnVolume = 1f;
        /// <summary>
        /// Measured in seconds, not as a fraction of the clip. PlayOneShotInternal multiplies it by
        /// the clip's sample rate, so 0.49 on a 48000 Hz clip starts at sample 23520.
        /// </summary>
        [SerializeField]
        [Range(0f, 1f)]
        [InspectorName("Cube Face Turn Start Offset")]
        [Tooltip("Skips the quiet buildup so the clip's main turn transient begins with the swipe.")]
        private float cubeFaceTurnStartOffset = 0.49f;
        [SerializeField]
        [InspectorName("Cube Face Snap Volume")]
        [Range(0f, 1f)] private float cubeFaceSnapVolume = 1f;
        /// <summary>
        /// Also in seconds. At 44100 Hz the default 0.18 starts the snap clip at sample 7938.
        /// </summary>
        [SerializeField]
        [Range(0f, 1f)]
        [InspectorName("Cube Face Snap Start Offset")]
        [Tooltip("Skips the quiet opening and starts at the snap transient.")]
        private float cubeFaceSnapStartOffset = 0.18f;

        [SerializeField]
        [InspectorName("Capsule Rattle Volume")]
        [Range(0f, 1f)] private float capsuleRattleVolume = 1f;
        [SerializeField]
        [InspectorName("Capsule Spin Loop Volume")]
        [Range(0f, 1f)] private float capsuleSpinLoopVolume = 1f;
        [SerializeField]
        [InspectorName("Capsule Reveal Volume")]
        [Range(0f, 1f)] private float capsuleRevealVolume = 1f;

        [SerializeField]
        [InspectorName("Calculator Key Press Volume")]
        [Range(0f, 1f)] private float calculatorKeyPressVolume = 1f;
        [SerializeField]
        [InspectorName("Calculator Clear Volume")]
        [Range(0f, 1f)] private float calculatorClearVolume = 1f;
        [SerializeField]
        [InspectorName("Calculator Result Volume")]
        [Range(0f, 1f)] private float calculatorResultVolume = 1f;
        [SerializeField]
        [InspectorName("Calculator Error Volume")]
        [Range(0f, 1f)] private float calculatorErrorVolume = 1f;
        [SerializeField]
        [InspectorName("Pencil Write Loop Volume")]
        [Range(0f, 1f)] private float pencilWriteLoopVolume = 1f;
        [SerializeField]
        [InspectorName("Pencil Erase Volume")]
        [Range(0f, 1f)] private float pencilEraseVolume = 1f;

        [SerializeField]
        [InspectorName("Switch Toggle Volume")]
        [Range(0f, 1f)] private float switchToggleVolume = 1f;
        [SerializeField]
        [InspectorName("Lever Pull Volume")]
        [Range(0f, 1f)] private float powerLeverPullVolume = 1f;
        /// <summary>
        /// Seconds skipped at the start of the PowerLeverPull clip. It uses the same sample
        /// conversion and clamp as the thunder and cube-face offsets.
        /// </summary>
        [SerializeField]
        [Range(0f, 1f)]
        [InspectorName("Lever Pull Start Offset")]
        [Tooltip("Skips the quiet opening of the lever-pull clip.")]
        private float powerLeverPullStartOffset = 0.28f;
        [SerializeField]
        [InspectorName("Route Node Connect Volume")]
        [Range(0f, 1f)] private float routeNodeConnectVolume = 1f;
        [SerializeField]
        [InspectorName("Route Complete Volume")]
        [Range(0f, 1f)] private float routeCompleteVolume = 1f;
        [SerializeField]
        [InspectorName("Route Fail Volume")]
        [Range(0f, 1f)] private float routeFailVolume = 1f;

        /// <summary>
        /// Shared by two cues: GetClip and GetCueVolume map both ValveTurn and PressureBuildLoop to
        /// the valve clip and to this volume.
        /// </summary>
        [SerializeField]
        [InspectorName("Valve Spin Loop Volume")]
        [Range(0f, 1f)] private float valveTurnVolume = 1f;
        [SerializeField]
        [InspectorName("Liquid Progress Loop Volume")]
        [Range(0f, 1f)] private float pressureLiquidProgressLoopVolume = 1f;
        [SerializeField]
        [InspectorName("Cog Spin Loop Volume")]
        [Range(0f, 1f)] private float pressureCogSpinLoopVolume = 1f;
        [SerializeField]
        [InspectorName("Pressure Release Volume")]
        [Range(0f, 1f)] private float pressureReleaseVolume = 1f;
        [SerializeField]
        [InspectorName("Steam Burst Volume")]
        [Range(0f, 1f)] private float steamBurstVolume = 1f;

        [SerializeField]
        [InspectorName("Focus Button Press Volume")]
        [Range(0f, 1f)] private float lensFocusVolume = 1f;
        [SerializeField]
        [InspectorName("Missed Timing Volume")]
        [Range(0f, 1f)] private float beamBlockedVolume = 1f;
        [SerializeField]
        [InspectorName("Correct Timing Hit Volume")]
        [Range(0f, 1f)] private float beamReflectVolume = 1f;
        [SerializeField]
        [InspectorName("Puzzle Solved Volume")]
        [Range(0f, 1f)] private float crystalResonateVolume = 1f;
        [SerializeField]
        [InspectorName("Dial Spinning Loop Volume")]
        [Range(0f, 1f)] private float opticalDialSpinLoopVolume = 1f;

        [SerializeField]
        [InspectorName("Maze Gate Volume")]
        [Range(0f, 1f)] private float mazeGateVolume = 1f;
        [SerializeField]
        [InspectorName("Release Button Press Volume")]
        [Range(0f, 1f)] private float mazeReleaseButtonPressVolume = 1f;
        [SerializeField]
        [InspectorName("Ball Rolling Loop Volume")]
        [Range(0f, 1f)] private float mazeBallRollingLoopVolume = 1f;
        [SerializeField]
        [InspectorName("Ball Wall Impact Volume")]
        [Range(0f, 1f)] private float mazeBallWallImpactVolume = 1f;
        [SerializeField]
        [InspectorName("Maze Solve Volume")]
        [Range(0f, 1f)] private float mazeSolveVolume = 1f;

        [SerializeField]
        [InspectorName("Vault Wheel Loop Volume")]
        [Range(0f, 1f)] private float vaultWheelLoopVolume = 1f;
        [SerializeField]
        [InspectorName("Vault Lock Volume")]
        [Range(0f, 1f)] private float vaultLockVolume = 1f;
        [SerializeField]
        [InspectorName("Vault Unlock Volume")]
        [Range(0f, 1f)] private float vaultUnlockVolume = 1f;
        [SerializeField]
        [InspectorName("Wrong Code Volume")]
        [Range(0f, 1f)] private float vaultWrongCodeVolume = 1f;
        [SerializeField]
        [InspectorName("Vault Door Open Volume")]
        [Range(0f, 1f)] private float vaultDoorOpenVolume = 1f;
        [SerializeField]
        [InspectorName("Vault Door Close Volume")]
        [Range(0f, 1f)] private float vaultDoorCloseVolume = 1f;

        [SerializeField]
        [InspectorName("Wake Start Volume")]
        [Range(0f, 1f)] private float wakeStartVolume = 1f;
        [SerializeField]
        [InspectorName("Wake Breath Volume")]
        [Range(0f, 1f)] private float wakeBreathVolume = 1f;
        [SerializeField]
        [InspectorName("Wake Rustle Volume")]
        [Range(0f, 1f)] private float wakeRustleVolume = 1f;
        [SerializeField]
        [InspectorName("Wake Heartbeat Loop Volume")]
        [Range(0f, 1f)] private float wakeHeartbeatLoopVolume = 1f;
        
        /// <summary>
        /// Applied directly to the chatter source as masterVolume × this value. It bypasses
        /// GetCueVolume, since chatter clips are played without a cue.
        /// </summary>
        [Header("PIP Dialogue")]
        [SerializeField]
        [Range(0f, 1f)]
        [InspectorName("PIP Chatter Volume")]
        [Tooltip("Volume for short robot sound clips played at the start of PIP subtitles.")]
        private float pipChatterVolume = 0.7f;

        /// <summary>
        /// Volumes for the two ending loops. They are started by BeginUnconsciousEndingAudio on the
        /// reserved loop voices.
        /// </summary>
        [SerializeField]
        [InspectorName("Unconscious Heartbeat Loop Volume")]
        [Range(0f, 1f)] private float unconsciousHeartbeatLoopVolume = 1f;
        [SerializeField]
        [InspectorName("Unconscious Breathing Loop Volume")]
        [Range(0f, 1f)] private float unconsciousBreathingLoopVolume = 1f;

        [SerializeField]
        [InspectorName("Success Stinger Volume")]
        [Range(0f, 1f)] private float successStingerVolume = 1f;
        [SerializeField]
        [InspectorName("Failure Stinger Volume")]
        [Range(0f, 1f)] private float failureStingerVolume = 1f;
        [SerializeField]
        [InspectorName("Objective Complete Volume")]
        [Range(0f, 1f)] private float objectiveCompleteVolume = 1f;
        [SerializeField]
        [InspectorName("Ending Resolve Volume")]
        [Range(0f, 1f)] private float endingResolveVolume = 1f;

        /// <summary>
        /// Music volumes are multiplied by the crossfade envelope. For example, a voice halfway
        /// through fading in (envelope 0.5), with this set to 0.8 and master at 1, plays at 0.4.
        /// </summary>
        [SerializeField]
        [InspectorName("Menu Music Volume")]
        [Range(0f, 1f)] private float menuMusicVolume = 1f;
        [SerializeField]
        [InspectorName("Gameplay Music Volume")]
        [Range(0f, 1f)] private float gameplayMusicVolume = 1f;
        [SerializeField]
        [InspectorName("Ending Victory Music Volume")]
        [Range(0f, 1f)] private float endingVictoryMusicVolume = 1f;
        [SerializeField]
        [InspectorName("Ending Failure Music Volume")]
        [Range(0f, 1f)] private float endingFailureMusicVolume = 1f;
        [SerializeField]
        [InspectorName("Ending Resolve Music Volume")]
        [Range(0f, 1f)] private float endingResolveMusicVolume = 1f;

        /// <summary>
        /// Clip slots. GetClip returns one of these for each cue; when a cue's slot is empty, every
        /// play call for that cue returns false, so an unassigned sound stays silent.
        /// </summary>
        [Header("UI")]
        [SerializeField]
        [InspectorName("Menu Hover")]
        [Tooltip("Plays when the pointer enters a registered menu control.")]
        private AudioClip menuHoverClip;
        [Header("Cube Interactables")]
        [SerializeField]
        [InspectorName("Cube Interactable Hover")]
        [Tooltip("Plays when a highlighted interactable on the cube becomes hovered.")]
        private AudioClip interactableHoverClip;
        [SerializeField]
        [InspectorName("Cube Interactable Click")]
        [Tooltip("Generic press sound for clickable controls on all cube faces.")]
        private AudioClip cubeInteractableClickClip;
        [Header("UI")]
        [SerializeField]
        [InspectorName("Menu Select")]
        [Tooltip("Plays when a registered menu control is selected.")]
        private AudioClip menuSelectClip;
        [SerializeField]
        [InspectorName("Menu Back")]
        [Tooltip("Plays when the player backs out of a menu or settings panel.")]
        private AudioClip menuBackClip;
        [SerializeField]
        [InspectorName("Menu Open")]
        [Tooltip("Plays when a menu or settings panel opens.")]
        private AudioClip menuOpenClip;
        [SerializeField]
        [InspectorName("Menu Close")]
        [Tooltip("Plays when a menu or settings panel closes.")]
        private AudioClip menuCloseClip;

        /// <summary>
        /// Awake always tries to start this loop, with a one-second fade. StartLoop returns false
        /// when the slot is empty, so nothing plays.
        /// </summary>
        [Header("Workshop Ambience")]
        [SerializeField]
        [InspectorName("Workshop Room Tone")]
        [Tooltip("Continuous non-spatial room-background loop; auto-starts when the persistent audio manager initializes and only plays when assigned.")]
        private AudioClip workshopRoomToneClip;

        /// <summary>
        /// Assigning either weather bed also enables the gust timer in UpdateWindGustScheduling.
        /// The beds themselves are started only in Awake, so a bed assigned later during play
        /// enables gusts but is not started.
        /// </summary>
        [Header("Exterior Weather — Through the Window")]
        [SerializeField]
        [InspectorName("Exterior Wind Loop")]
        [Tooltip("Exterior wind heard through the workshop window; auto-starts gently when assigned.")]
        private AudioClip exteriorWindLoopClip;
        [SerializeField]
        [InspectorName("Exterior Rain Loop")]
        [Tooltip("Exterior rain heard through the workshop window; auto-starts gently when assigned.")]
        private AudioClip exteriorRainLoopClip;
        [SerializeField]
        [InspectorName("Wind Gust")]
        [Tooltip("An occasional exterior wind gust; plays at randomized intervals only while a wind or rain bed loop is assigned.")]
        private AudioClip windGustClip;

        [Header("Clock")]
        [SerializeField]
        [InspectorName("Clock Tick")]
        [Tooltip("Plays whenever the accelerated clock display advances by one minute, about once per real second.")]
        private AudioClip clockTickClip;
        [SerializeField]
        [InspectorName("Clock Hour Chime")]
        [Tooltip("Plays when the accelerated clock display advances through each 60th displayed minute.")]
        private AudioClip clockHourChimeClip;

        [Header("Lighting & Storm")]
        [SerializeField]
        [InspectorName("Lamp Flicker")]
        [Tooltip("Plays once when a workshop lamp begins each brief visual light dip.")]
        private AudioClip lampFlickerClip;
        [SerializeField]
        [InspectorName("Lightning Strike")]
        [Tooltip("Plays when a lightning flash begins in the menu, wake sequence, pause, or ending.")]
        private AudioClip lightningStrikeClip;
        /// <summary>
        /// One clip serves both ThunderNear and ThunderDistant; the two cues share volume, lead-in,
        /// 2D playback and the exterior muffle.
        /// </summary>
        [SerializeField]
        [InspectorName("Thunder")]
        [Tooltip("Plays for the delayed thunder event after either a near or distant lightning flash.")]
        private AudioClip thunderClip;

        [Header("Cube")]
        [SerializeField]
        [InspectorName("Cube Pickup")]
        [Tooltip("Plays when the player picks up the cube from the desk.")]
        private AudioClip cubePickupClip;
        /// <summary>
        /// Serves both CubeDrop and CubePlace, with one shared volume.
        /// </summary>
        [SerializeField]
        [InspectorName("Cube Set-Down")]
        [Tooltip("Plays when the cube starts moving back to the desk.")]
        private AudioClip cubeDropClip;
        [SerializeField]
        [InspectorName("Cube Face Turn")]
        [Tooltip("Plays once when a right-button swipe begins rotating the cube.")]
        private AudioClip cubeFaceTurnClip;
        [SerializeField]
        [InspectorName("Cube Face Snap")]
        [Tooltip("Plays as soon as the cube starts aligning to a selected face.")]
        private AudioClip cubeFaceSnapClip;

        [Header("Capsule")]
        [SerializeField]
        [InspectorName("Capsule Rattle")]
        [Tooltip("Plays when the capsule rattles during its presentation interaction.")]
        private AudioClip capsuleRattleClip;
        [SerializeField]
        [InspectorName("Capsule Spin Loop")]
        [Tooltip("Loops while the player rotates the extracted capsule with a right-button drag.")]
        private AudioClip capsuleSpinLoopClip;
        [SerializeField]
        [InspectorName("Capsule Reveal")]
        [Tooltip("Plays when the extracted capsule is revealed after the vault opens.")]
        private AudioClip capsuleRevealClip;

        [Header("Calculator & Paper")]
        [SerializeField]
        [InspectorName("Calculator Key Press")]
        [Tooltip("Plays when a regular calculator key is pressed.")]
        private AudioClip calculatorKeyPressClip;
        [SerializeField]
        [InspectorName("Calculator Clear")]
        [Tooltip("Plays when the calculator Clear control is pressed.")]
        private AudioClip calculatorClearClip;
        [SerializeField]
        [InspectorName("Calculator Result")]
        [Tooltip("Plays when Equals successfully evaluates a calculator expression.")]
        private AudioClip calculatorResultClip;
        [SerializeField]
        [InspectorName("Calculator Error")]
        [Tooltip("Plays when a calculator expression is invalid or evaluates incorrectly.")]
        private AudioClip calculatorErrorClip;
        [SerializeField]
        [InspectorName("Pencil Write Loop")]
        [Tooltip("Loops while a captured left-button writing gesture is active on visible paper.")]
        private AudioClip pencilWriteLoopClip;
        [SerializeField]
        [InspectorName("Pencil Erase")]
        [Tooltip("Plays when a right-button press successfully starts erasing visible paper.")]
        private AudioClip pencilEraseClip;

        [Header("Power Routing")]
        [SerializeField]
        [InspectorName("Switch Toggle")]
        [Tooltip("Legacy sound cue for toggled power-routing switches.")]
        private AudioClip switchToggleClip;
        [SerializeField]
        [InspectorName("Lever Pull")]
        [Tooltip("Plays when the player completes a pull on a power-routing lever.")]
        private AudioClip powerLeverPullClip;
        [SerializeField]
        [InspectorName("Route Node Connect")]
        [Tooltip("Plays when two power-routing nodes connect.")]
        private AudioClip routeNodeConnectClip;
        [SerializeField]
        [InspectorName("Route Complete")]
        [Tooltip("Plays when the power route is completed successfully.")]
        private AudioClip routeCompleteClip;
        [SerializeField]
        [InspectorName("Route Fail")]
        [Tooltip("Plays when the power-routing attempt fails.")]
        private AudioClip routeFailClip;

        [Header("Pressure Regulator")]
        [SerializeField]
        [InspectorName("Valve Spin Loop")]
        [Tooltip("Loops while the pressure-regulator wheel is held and turning.")]
        private AudioClip valveTurnClip;
        [SerializeField]
        [InspectorName("Liquid Progress Loop")]
        [Tooltip("Loops only while a well-timed valve adjustment is actively increasing the liquid fill in the tube.")]
        private AudioClip pressureLiquidProgressLoopClip;
        [SerializeField]
        [InspectorName("Cog Spin Loop")]
        [Tooltip("Loops while the pressure-regulator cogs spin after the regulator is solved.")]
        private AudioClip pressureCogSpinLoopClip;
        [SerializeField]
        [InspectorName("Pressure Release")]
        [Tooltip("Plays when pressure is released by the regulator.")]
        private AudioClip pressureReleaseClip;
        [SerializeField]
        [InspectorName("Steam Burst")]
        [Tooltip("Plays when the pressure regulator releases a steam burst.")]
        private AudioClip steamBurstClip;

        [Header("Optical Index")]
        [SerializeField]
        [InspectorName("Focus Button Press")]
        [Tooltip("Plays every time you press the optical focus button, whether the timing is right or wrong.")]
        private AudioClip lensFocusClip;
        [SerializeField]
        [InspectorName("Missed Timing")]
        [Tooltip("Plays when you press the focus button at the wrong time.")]
        private AudioClip beamBlockedClip;
        [SerializeField]
        [InspectorName("Correct Timing Hit")]
        [Tooltip("Plays when you press the focus button at the right time.")]
        private AudioClip beamReflectClip;
        [SerializeField]
        [InspectorName("Puzzle Solved")]
        [Tooltip("Plays when the final correct timing hit solves the Optical Index puzzle.")]
        private AudioClip crystalResonateClip;
        [SerializeField]
        [InspectorName("Dial Spinning Loop")]
        [Tooltip("Loops while the indicator dial rotates; stops when the puzzle is solved or disabled.")]
        private AudioClip opticalDialSpinLoopClip;

        [Header("Gravity Maze")]
        [SerializeField]
        [InspectorName("Maze Gate")]
        [Tooltip("Plays when a gravity-maze gate is released or moved.")]
        private AudioClip mazeGateClip;
        [SerializeField]
        [InspectorName("Release Button Press")]
        [Tooltip("Plays when you press Release to start the gravity-maze mini-game.")]
        private AudioClip mazeReleaseButtonPressClip;
        [SerializeField]
        [InspectorName("Ball Rolling Loop")]
        [Tooltip("Loops only while the maze ball is actively rolling.")]
        private AudioClip mazeBallRollingLoopClip;
        [SerializeField]
        [InspectorName("Ball Wall Impact")]
        [Tooltip("Plays when the maze ball strikes a wall.")]
        private AudioClip mazeBallWallImpactClip;
        [SerializeField]
        [InspectorName("Maze Solve")]
        [Tooltip("Plays when the gravity maze is solved.")]
        private AudioClip mazeSolveClip;

        [Header("Sanctum Vault")]
        [SerializeField]
        [InspectorName("Vault Wheel Loop")]
        [Tooltip("Loops while the player turns the vault wheel.")]
        private AudioClip vaultWheelLoopClip;
        [SerializeField]
        [InspectorName("Vault Lock")]
        [Tooltip("Plays when a vault lock engages.")]
        private AudioClip vaultLockClip;
        [SerializeField]
        [InspectorName("Vault Unlock")]
        [Tooltip("Plays when the vault unlocks.")]
        private AudioClip vaultUnlockClip;
        [SerializeField]
        [InspectorName("Wrong Code")]
        [Tooltip("Plays when an incorrect Sanctum code is submitted.")]
        private AudioClip vaultWrongCodeClip;
        [SerializeField]
        [InspectorName("Vault Door Open")]
        [Tooltip("Plays when the vault door opens.")]
        private AudioClip vaultDoorOpenClip;
        [SerializeField]
        [InspectorName("Vault Door Close")]
        [Tooltip("Plays when the vault door closes.")]
        private AudioClip vaultDoorCloseClip;

        [Header("Wake")]
        [SerializeField]
        [InspectorName("Wake Start")]
        [Tooltip("Plays when a new game begins the wake sequence.")]
        private AudioClip wakeStartClip;
        [SerializeField]
        [InspectorName("Wake Breath")]
        [Tooltip("Plays during the opening breath of the wake sequence.")]
        private AudioClip wakeBreathClip;
        [SerializeField]
        [InspectorName("Wake Rustle")]
        [Tooltip("Plays when the player finishes waking and sits up.")]
        private AudioClip wakeRustleClip;
        [SerializeField]
        [InspectorName("Wake Heartbeat Loop")]
        [Tooltip("Loops through the wake sequence and stops when the player is seated.")]
        private AudioClip wakeHeartbeatLoopClip;

        /// <summary>
        /// These two loops are excluded from the ending muffle in ApplyCueFilter, but the wake
        /// muffle still filters them while it is active.
        /// </summary>
        [Header("Unconscious Ending")]
        [SerializeField]
        [InspectorName("Unconscious Heartbeat Loop")]
        [Tooltip("Loops beneath the unconscious ending and is not affected by the ending muffle.")]
        private AudioClip unconsciousHeartbeatLoopClip;
        [SerializeField]
        [InspectorName("Unconscious Breathing Loop")]
        [Tooltip("Loops beneath the unconscious ending and is not affected by the ending muffle.")]
        private AudioClip unconsciousBreathingLoopClip;

        [Header("Outcomes")]
        [SerializeField]
        [InspectorName("Success Stinger")]
        [Tooltip("Plays when the correct vault code starts the success ending.")]
        private AudioClip successStingerClip;
        [SerializeField]
        [InspectorName("Failure Stinger")]
        [Tooltip("Plays when the gameplay timer reaches zero and the timeout ending begins.")]
        private AudioClip failureStingerClip;
        [SerializeField]
        [InspectorName("Objective Complete")]
        [Tooltip("Plays when the workshop objective manager marks a face complete.")]
        private AudioClip objectiveCompleteClip;
        [SerializeField]
        [InspectorName("Ending Resolve")]
        [Tooltip("Plays after the extracted capsule has been presented, when the resolve ending begins.")]
        private AudioClip endingResolveClip;

        /// <summary>
        /// Played only through CrossfadeMusic on the two music voices. ApplyCueFilter disables the
        /// low-pass on music cues, so music is never muffled.
        /// </summary>
        [Header("Music")]
        [SerializeField]
        [InspectorName("Menu Music")]
        [Tooltip("Crossfades in when the menu initializes, unless the game is retrying directly into gameplay.")]
        private AudioClip menuMusicClip;
        [SerializeField]
        [InspectorName("Gameplay Music")]
        [Tooltip("Crossfades in when starting the game begins the wake sequence.")]
        private AudioClip gameplayMusicClip;
        [SerializeField]
        [InspectorName("Ending Victory Music")]
        [Tooltip("Crossfades in for the correct-code victory ending.")]
        private AudioClip endingVictoryMusicClip;
        [SerializeField]
        [InspectorName("Ending Failure Music")]
        [Tooltip("Crossfades in for the timer-expired failure ending.")]
        private AudioClip endingFailureMusicClip;
        [SerializeField]
        [InspectorName("Ending Resolve Music")]
        [Tooltip("Crossfades in for the capsule resolve ending.")]
        private AudioClip endingResolveMusicClip;

        /// <summary>
        /// The single live manager. Awake claims it and destroys later copies; OnDestroy releases
        /// it only if it still points here.
        /// </summary>
        private static WorkshopAudioManager instance;
        /// <summary>
        /// The pools start empty, so Update and the refresh loops iterate over nothing until
        /// InitializeRuntime fills them.
        /// </summary>
        private OneShotVoice[] oneShotVoices = Array.Empty<OneShotVoice>();
        private FadeVoice[] loopVoices = Array.Empty<FadeVoice>();
        private FadeVoice[] musicVoices = Array.Empty<FadeVoice>();
        /// <summary>
        /// A dedicated source outside the pools, so chatter never takes a one-shot voice and
        /// StopPipChatter leaves every other sound alone.
        /// </summary>
        private AudioSource pipChatterSource;
        /// <summary>
        /// Handle of the running PlayPipChatterForDuration coroutine, if any. StopPipChatter stops
        /// it before new chatter starts.
        /// </summary>
        private Coroutine pipChatterRoutine;
        /// <summary>
        /// Round-robin cursor into oneShotVoices; GetNextOneShotVoice starts its search here.
        /// </summary>
        private int nextOneShotVoice;
        /// <summary>
        /// Index of the music voice last faded in, or -1 before any music and after StopMusic. It
        /// is consulted only when no music voice is active.
        /// </summary>
        private int currentMusicVoice = -1;
        /// <summary>
        /// Unscaled seconds until the next gust. It means something only while
        /// windGustSchedulingActive is true.
        /// </summary>
        private float windGustCountdown;
        private bool windGustSchedulingActive;
        /// <summary>
        /// Unconscious-ending muffle state. Once active, it stays on until
        /// StopUnconsciousEndingAudio; elapsed climbs to duration and then holds the cutoff at its
        /// 600 Hz target.
        /// </summary>
        private bool unconsciousEndingMuffleActive;
        private float unconsciousEndingMuffleElapsed;
        private float unconsciousEndingMuffleDuration;
        /// <summary>
        /// The wake muffle has two phases. While active and not ramping, it holds the cutoff at 720
        /// Hz; while active and ramping, it opens over wakeAudioMuffleDuration, after which Update
        /// switches it off.
        /// </summary>
        private bool wakeAudioMuffleActive;
        private bool wakeAudioMuffleRamping;
        private float wakeAudioMuffleElapsed;
        private float wakeAudioMuffleDuration;
        /// <summary>
        /// Set at the end of InitializeRuntime. Every play, loop, music and muffle entry point
        /// checks it before touching a source.
        /// </summary>
        private bool initialized;
        
        public static WorkshopAudioManager Instance => instance;

        /// <summary>
        /// Unity calls this when the component is added or reset in the inspector; it restores full
        /// master volume.
        /// </summary>
        private void Reset()
        {
            masterVolume = 1f;
        }

        /// <summary>
        /// Runs in the editor whenever a serialized value changes. It clamps the fields whose
        /// ranges matter to playback, then pushes the new volumes and filters to playing voices;
        /// before initialization, RefreshActiveVolumes returns at once.
        /// </summary>
        private void OnValidate()
        {
            masterVolume = Mathf.Clamp01(masterVolume);
            exteriorMuffleCutoffFrequency = Mathf.Clamp(exteriorMuffleCutoffFrequency, 500f, 2000f);
            lampFlickerPitchVariation = Mathf.Clamp(lampFlickerPitchVariation, 0f, 0.5f);
            lampFlickerVolumeVariation = Mathf.Clamp(lampFlickerVolumeVariation, 0f, 0.5f);
            thunderClipLeadInSeconds = Mathf.Clamp(thunderClipLeadInSeconds, 0f, 2f);
            cubeFaceTurnStartOffset = Mathf.Clamp(cubeFaceTurnStartOffset, 0f, 1f);
            cubeFaceSnapStartOffset = Mathf.Clamp(cubeFaceSnapStartOffset, 0f, 1f);
            powerLeverPullStartOffset = Mathf.Clamp(powerLeverPullStartOffset, 0f, 1f);
            RefreshActiveVolumes();
        }

        private void Awake()
        {
            // Any later copy destroys its whole GameObject and returns before initializing, so the
            // first manager keeps its pools and the sounds it is playing.
            if (instance != null && instance != this)
            {
                Destroy(gameObject);
                return;
            }

            instance = this;

            // DontDestroyOnLoad only works on root GameObjects, so a parented manager is detached
            // first while keeping its world position.
            if (transform.parent != null)
            {
                transform.SetParent(null, true);
            }

            DontDestroyOnLoad(gameObject);
            // The pools must exist before any StartLoop call, since StartLoop returns false while
            // initialized is false.
            InitializeRuntime();
            // Room tone fades in over one second. If its clip is unassigned, StartLoop simply
            // returns false.
            StartLoop(WorkshopRoomToneLoopKey, WorkshopAudioCue.WorkshopRoomTone, 1f);

            // Weather beds start only if assigned at this moment, each fading in over 1.5 s on a
            // 2D loop voice.
            if (exteriorWindLoopClip != null)
            {
                StartLoop(ExteriorWindLoopKey, WorkshopAudioCue.WeatherWindLoop, WeatherLoopFadeDuration);
            }

            if (exteriorRainLoopClip != null)
            {
                StartLoop(ExteriorRainLoopKey, WorkshopAudioCue.WeatherRainLoop, WeatherLoopFadeDuration);
            }
        }

        private void OnDestroy()
        {
            // Only the registered instance clears the static field, so a destroyed duplicate
            // cannot null out the live manager.
            if (instance == this)
            {
                instance = null;
            }
        }

        private void Update()
        {
            // Skips everything for a copy that was destroyed in Awake before it initialized.
            if (!initialized)
            {
                return;
            }

            // Unscaled time keeps fades, gusts, muffle ramps and filter updates moving while the
            // game is paused with a time scale of zero.
            float realDeltaTime = Time.unscaledDeltaTime;
            UpdateWindGustScheduling(realDeltaTime);

            // The ending muffle clamps elapsed at duration and stays active afterwards. With a
            // zero duration this step is skipped, and the filter code treats the muffle as already
            // at its full 600 Hz.
            if (unconsciousEndingMuffleActive && unconsciousEndingMuffleDuration > 0f)
            {
                unconsciousEndingMuffleElapsed = Mathf.Min(
                    unconsciousEndingMuffleDuration,
                    unconsciousEndingMuffleElapsed + realDeltaTime);
            }

            // When the unmuffle ramp completes, the wake muffle switches off completely, so the
            // next filter refresh disables the low-pass instead of leaving it at 22000 Hz.
            if (wakeAudioMuffleActive && wakeAudioMuffleRamping)
            {
                wakeAudioMuffleElapsed = Mathf.Min(
                    wakeAudioMuffleDuration,
                    wakeAudioMuffleElapsed + realDeltaTime);

                if (wakeAudioMuffleDuration <= 0f ||
                    wakeAudioMuffleElapsed >= wakeAudioMuffleDuration)
                {
                    wakeAudioMuffleActive = false;
                    wakeAudioMuffleRamping = false;
                    wakeAudioMuffleElapsed = 0f;
                    wakeAudioMuffleDuration = 0f;
                }
            }

            // One-shots that finished since the last frame are marked inactive and their filter is
            // disabled. Those still playing get their volume recomputed, so master or per-cue
            // changes apply mid-sound.
            for (int i = 0; i < oneShotVoices.Length; i++)
            {
                OneShotVoice voice = oneShotVoices[i];
                if (!voice.active || voice.source == null)
                {
                    continue;
                }

                if (!voice.source.isPlaying)
                {
                    voice.active = false;
                    DisableLowPassFilter(voice.source);
                    continue;
                }

                voice.source.volume = masterVolume * GetCueVolume(voice.cue) * voice.volume;
            }

            // Loop voices clear their key when a fade-out completes, so FindLoopVoice stops
            // matching them. Music voices have no key to clear.
            UpdateFadingVoices(loopVoices, realDeltaTime, true);
            UpdateFadingVoices(musicVoices, realDeltaTime, false);
            // Chatter volume and muffle are reapplied every frame, so master changes and muffle
            // ramps reach a clip already in progress.
            if (pipChatterSource != null)
            {
                pipChatterSource.volume = masterVolume * pipChatterVolume;
                ApplyPipChatterMuffle();
            }
            // Filters are re-applied every frame because the muffle cutoffs move along their
            // ramps. A filter set once at play time would stay frozen at its starting cutoff.
            RefreshActiveCueFilters();
        }

        /// <summary>
        /// Plays at the manager's own position. 3D cues played this way sound from wherever the
        /// manager's object sits, while 2D cues ignore position.
        /// </summary>
        public bool PlayOneShot(WorkshopAudioCue cue)
        {
            return PlayOneShotInternal(cue, transform.position, 1f);
        }

        public bool PlayOneShotAtPosition(WorkshopAudioCue cue, Vector3 position)
        {
            return PlayOneShotInternal(cue, position, 1f);
        }

        /// <summary>
        /// volumeScale multiplies the cue volume and is floored at zero; values above 1 are not
        /// clamped here.
        /// </summary>
        public bool PlayOneShotAtPosition(WorkshopAudioCue cue, Vector3 position, float volumeScale)
        {
            return PlayOneShotInternal(cue, position, volumeScale);
        }

        /// <summary>
        /// Loops started this way sound from the manager's position. StartLoopAtPosition describes
        /// how keys are matched to voices.
        /// </summary>
        public bool StartLoop(string key, WorkshopAudioCue cue, float fadeDuration = 0.25f)
        {
            return StartLoopAtPosition(key, cue, transform.position, fadeDuration);
        }

        /// <summary>
        /// A key names one logical loop. Calling again with the same key, cue and clip keeps the
        /// voice and fades it back to full from its current envelope, even mid fade-out, without
        /// restarting the clip. The same key with a different cue or clip takes over that voice and
        /// restarts it. A new key claims a free voice from the range FindInactiveLoopVoice allows.
        /// Returns false for an empty key, a cue that is not a loop cue, an unassigned clip or when
        /// no voice is free.
        /// </summary>
        public bool StartLoopAtPosition(string key, WorkshopAudioCue cue, Vector3 position, float fadeDuration = 0.25f)
        {
            if (!initialized || string.IsNullOrEmpty(key) || !IsLoopCue(cue))
            {
                return false;
            }

            AudioClip clip = GetClip(cue);
            if (clip == null)
            {
                return false;
            }

            FadeVoice voice = FindLoopVoice(key);
            // Reuse path: only the position, filter and fade target change, and the source keeps
            // playing from its current sample.
            if (voice != null && voice.cue == cue && voice.clip == clip && voice.source != null)
            {
                voice.source.transform.position = position;
                ApplyCueFilter(voice.source, cue);
                BeginFade(voice, 1f, fadeDuration);
                return true;
            }

            if (voice == null)
            {
                voice = FindInactiveLoopVoice(cue);
            }

            if (voice == null || voice.source == null)
            {
                return false;
            }

            // Reached only when the key matched a voice playing a different cue or clip. That
            // sound is cut immediately, with no fade, before the voice is reassigned.
            if (voice.active)
            {
                voice.source.Stop();
            }

            voice.key = key;
            voice.cue = cue;
            voice.clip = clip;
            voice.volume = 1f;

            voice.source.clip = clip;
            voice.source.loop = true;
            voice.source.pitch = 1f;
            // 2D cues play at equal level wherever they are placed; all other loops are fully 3D
            // at the given position.
            voice.source.spatialBlend = IsTwoDimensionalCue(cue) ? 0f : 1f;
            voice.source.transform.position = position;
            ApplyCueFilter(voice.source, cue);
            // The envelope starts at zero and BeginFade targets one, so the volume set before Play
            // is zero unless the fade duration is zero. For example, with master 0.8 and cue
            // volume 0.5, halfway through a 0.25 s fade the source plays at 0.8 × 0.5 × 1 × 0.5 =
            // 0.2.
            voice.envelope = 0f;
            voice.active = true;

            BeginFade(voice, 1f, fadeDuration);
            voice.source.volume = masterVolume * GetCueVolume(voice.cue) * voice.volume * voice.envelope;
            voice.source.Play();
            return true;
        }

        /// <summary>
        /// Fades the keyed loop to silence. The voice stays active and keyed until
        /// UpdateFadingVoices sees its envelope reach zero, so a StartLoop with the same key during
        /// the fade reverses it. A fade of zero or less stops and frees the voice immediately.
        /// Returns false if no active voice holds the key.
        /// </summary>
        public bool StopLoop(string key, float fadeDuration = 0.25f)
        {
            if (!initialized || string.IsNullOrEmpty(key))
            {
                return false;
            }

            FadeVoice voice = FindLoopVoice(key);
            if (voice == null)
            {
                return false;
            }

            BeginFade(voice, 0f, fadeDuration);
            if (voice.fadeDuration <= 0f)
            {
                StopVoice(voice, true);
            }

            return true;
        }

        /// <summary>
        /// Fades the loudest active music voice out while the other of the two voices fades in from
        /// silence, both over the same duration. Asking for the cue that is already playing or
        /// fading in returns true and changes nothing. If that cue is fading out, it starts again
        /// from the beginning of the clip on a voice rather than reversing the fade.
        /// </summary>
        public bool CrossfadeMusic(WorkshopAudioCue cue, float fadeDuration = 1f)
        {
            if (!initialized || !IsMusicCue(cue))
            {
                return false;
            }

            AudioClip clip = GetClip(cue);
            if (clip == null)
            {
                return false;
            }

            // Returns the active voice with the highest envelope, or -1 when no music voice is
            // active.
            int loudestVoice = FindLoudestMusicVoice();
            if (loudestVoice >= 0)
            {
                FadeVoice currentVoice = musicVoices[loudestVoice];
                if (currentVoice.cue == cue && currentVoice.clip == clip && currentVoice.fadeTo >= 1f)
                {
                    return true;
                }
            }

            // For example, if voice 0 is loudest, the new music goes to voice 1. With no active
            // voice, the slot after the one last used is chosen: currentMusicVoice 1 gives 0, and
            // -1 (at start or after StopMusic) also gives 0.
            int nextVoice = loudestVoice < 0
                ? (currentMusicVoice < 0 ? 0 : 1 - currentMusicVoice)
                : 1 - loudestVoice;

            FadeVoice destinationVoice = musicVoices[nextVoice];
            // If the destination voice is still fading out earlier music, that music is cut
            // immediately so the voice can take the new clip; only the loudest voice gets a smooth
            // fade-out.
            if (destinationVoice.active)
            {
                StopVoice(destinationVoice, false);
            }

            if (loudestVoice >= 0)
            {
                BeginFade(musicVoices[loudestVoice], 0f, fadeDuration);
            }

            // Music voices carry no key, sit at the manager's origin and stay 2D. ApplyCueFilter
            // never muffles a music cue, so this call only disables a leftover filter.
            destinationVoice.key = null;
            destinationVoice.cue = cue;
            destinationVoice.clip = clip;
            destinationVoice.volume = 1f;
            destinationVoice.source.clip = clip;
            destinationVoice.source.loop = true;
            destinationVoice.source.pitch = 1f;
            destinationVoice.source.spatialBlend = 0f;
            destinationVoice.source.transform.localPosition = Vector3.zero;
            ApplyCueFilter(destinationVoice.source, cue);
            destinationVoice.envelope = 0f;
            destinationVoice.active = true;

            BeginFade(destinationVoice, 1f, fadeDuration);
            destinationVoice.source.volume = masterVolume * GetCueVolume(destinationVoice.cue)
                * destinationVoice.volume * destinationVoice.envelope;
            destinationVoice.source.Play();
            // Remembered so that a later crossfade with no active music alternates voices.
            currentMusicVoice = nextVoice;
            return true;
        }

        /// <summary>
        /// Fades every active music voice to zero. Each voice is freed by UpdateFadingVoices when
        /// its envelope reaches zero, or at once when fadeDuration is zero or less. Resetting
        /// currentMusicVoice makes the next crossfade after the fades finish pick voice 0.
        /// </summary>
        public void StopMusic(float fadeDuration = 1f)
        {
            if (!initialized)
            {
                return;
            }

            currentMusicVoice = -1;
            for (int i = 0; i < musicVoices.Length; i++)
            {
                FadeVoice voice = musicVoices[i];
                if (!voice.active)
                {
                    continue;
                }

                BeginFade(voice, 0f, fadeDuration);
                if (voice.fadeDuration <= 0f)
                {
                    StopVoice(voice, false);
                }
            }
        }

        /// <summary>
        /// Starts the ending muffle ramp only on the first call. Later calls while it is active
        /// leave its progress alone but still start the two ending loops, which StartLoop fades
        /// back to full if they are already playing. A negative ramp duration becomes zero, which
        /// muffles fully at once. Filters are refreshed right away, without waiting for Update.
        /// </summary>
        public void BeginUnconsciousEndingAudio(
            float muffleRampDuration,
            float heartbeatRampDuration)
        {
            if (!initialized)
            {
                return;
            }

            if (!unconsciousEndingMuffleActive)
            {
                unconsciousEndingMuffleActive = true;
                unconsciousEndingMuffleElapsed = 0f;
                unconsciousEndingMuffleDuration = Mathf.Max(0f, muffleRampDuration);
            }

            // The heartbeat uses the caller's ramp, and breathing always uses the fixed 1.5 s
            // fade. Both look in the reserved loop voices first.
            StartLoop(UnconsciousHeartbeatLoopKey, WorkshopAudioCue.UnconsciousHeartbeatLoop, heartbeatRampDuration);
            StartLoop(UnconsciousBreathingLoopKey, WorkshopAudioCue.UnconsciousBreathingLoop, UnconsciousBreathingFadeDuration);
            RefreshActiveCueFilters();
        }

        /// <summary>
        /// Cuts both ending loops with no fade and clears the muffle, then refreshes filters so
        /// sounds open up at once. Exterior cues keep their own cutoff.
        /// </summary>
        public void StopUnconsciousEndingAudio()
        {
            if (!initialized)
            {
                return;
            }

            StopLoop(UnconsciousHeartbeatLoopKey, 0f);
            StopLoop(UnconsciousBreathingLoopKey, 0f);
            unconsciousEndingMuffleActive = false;
            unconsciousEndingMuffleElapsed = 0f;
            unconsciousEndingMuffleDuration = 0f;
            RefreshActiveCueFilters();
        }

        /// <summary>
        /// Holds all non-music sound, chatter included, at the 720 Hz wake cutoff until
        /// BeginWakeAudioUnmuffle or StopWakeAudioMuffle is called. Calling it again restarts the
        /// hold and cancels any unmuffle ramp in progress.
        /// </summary>
        public void BeginWakeAudioMuffle()
        {
            if (!initialized)
            {
                return;
            }

            wakeAudioMuffleActive = true;
            wakeAudioMuffleRamping = false;
            wakeAudioMuffleElapsed = 0f;
            wakeAudioMuffleDuration = 0f;
            RefreshActiveCueFilters();
            ApplyPipChatterMuffle();
        }

        /// <summary>
        /// Opens the wake muffle from 720 Hz back toward 22000 Hz over rampDuration unscaled
        /// seconds, and Update ends the muffle when the ramp finishes. The call is ignored when no
        /// wake muffle is active; a zero or negative ramp ends it immediately. For example, 0.5 s
        /// into a 2 s ramp the position is 0.25, giving 720 + 0.25 × 21280 = 6040 Hz.
        /// </summary>
        public void BeginWakeAudioUnmuffle(float rampDuration)
        {
            if (!initialized || !wakeAudioMuffleActive)
            {
                return;
            }

            wakeAudioMuffleDuration = Mathf.Max(0f, rampDuration);
            wakeAudioMuffleElapsed = 0f;
            wakeAudioMuffleRamping = wakeAudioMuffleDuration > 0f;

            if (!wakeAudioMuffleRamping)
            {
                wakeAudioMuffleActive = false;
            }

            RefreshActiveCueFilters();
            ApplyPipChatterMuffle();
        }

        /// <summary>
        /// Ends the wake muffle immediately, with no ramp, whether it was holding or opening.
        /// </summary>
        public void StopWakeAudioMuffle()
        {
            if (!initialized)
            {
                return;
            }

            wakeAudioMuffleActive = false;
            wakeAudioMuffleRamping = false;
            wakeAudioMuffleElapsed = 0f;
            wakeAudioMuffleDuration = 0f;
            RefreshActiveCueFilters();
            ApplyPipChatterMuffle();
        }

        /// <summary>
        /// Clamps to 0..1, so 1.3 becomes 1 and -0.2 becomes 0, then applies the value to every
        /// active voice and the chatter source at once.
        /// </summary>
        public void SetMasterVolume(float volume)
        {
            masterVolume = Mathf.Clamp01(volume);
            RefreshActiveVolumes();
        }

        public float GetMasterVolume()
        {
            return masterVolume;
        }

        /// <summary>
        /// Plays a registered Resources robot-chatter clip, replacing any chatter already in progress.
        /// </summary>
        public bool PlayPipChatter(string dialogueId)
        {
            // Passing no clip makes the two-argument overload look the clip up under Resources.
            return PlayPipChatter(dialogueId, null);
        }

        /// <summary>
        /// Plays a dialogue-owned clip if one is supplied, falling back to a matching Resources chatter clip.
        /// </summary>
        public bool PlayPipChatter(string dialogueId, AudioClip audioClip)
        {
            // The id is required even when a clip is supplied. Without a clip it becomes the
            // Resources path, so an id of Intro loads PipDialogue/Intro.
            if (!initialized || string.IsNullOrWhiteSpace(dialogueId) || pipChatterSource == null)
            {
                return false;
            }

            AudioClip chatterClip = audioClip != null
                ? audioClip
                : Resources.Load<AudioClip>("PipDialogue/" + dialogueId);

            if (chatterClip == null)
            {
                return false;
            }

            // Current chatter, including a running duration coroutine, is stopped only after a
            // clip is confirmed, so a failed lookup leaves the current chatter playing.
            StopPipChatter();
            PlayPipChatterClip(chatterClip);
            return true;
        }

        /// <summary>
        /// Plays an optional intro chatter clip followed by random IDLE chatter until the caller's duration
        /// expires. PIP idle sounds can be interrupted by the next subtitle.
        /// </summary>
        public bool PlayPipChatter(string dialogueId, float duration, AudioClip audioClip = null)
        {
            // A positive duration is required. The intro clip is optional as long as at least one
            // idle clip loads.
            if (!initialized || string.IsNullOrWhiteSpace(dialogueId) || pipChatterSource == null || duration <= 0f)
            {
                return false;
            }

            AudioClip cueClip = audioClip != null
                ? audioClip
                : Resources.Load<AudioClip>("PipDialogue/" + dialogueId);
            // Idle clips are loaded from fixed Resources paths on each call. Missing ones stay
            // null, and GetNextPipIdleClip skips them.
            AudioClip[] idleClips =
            {
                Resources.Load<AudioClip>("PipDialogue/IDLE_A"),
                Resources.Load<AudioClip>("PipDialogue/IDLE_B"),
                Resources.Load<AudioClip>("PipDialogue/IDLE_C")
            };
            bool hasIdleClip = false;
            for (int i = 0; i < idleClips.Length; i++)
            {
                if (idleClips[i] != null)
                {
                    hasIdleClip = true;
                    break;
                }
            }

            // With nothing to play at all, the method returns false without interrupting chatter
            // already in progress.
            if (cueClip == null && !hasIdleClip)
            {
                return false;
            }

            StopPipChatter();
            // The coroutine runs on this manager, so it stops if the manager's GameObject is
            // deactivated or destroyed. Its handle is kept so StopPipChatter can end it early.
            pipChatterRoutine = StartCoroutine(
                PlayPipChatterForDuration(cueClip, idleClips, duration));
            return true;
        }

        /// <summary>
        /// Stops the dedicated PIP chatter source without affecting workshop SFX or music.
        /// </summary>
        public void StopPipChatter()
        {
            if (pipChatterRoutine != null)
            {
                // Stopping the coroutine first keeps it from starting another idle clip after the
                // source has been silenced.
                StopCoroutine(pipChatterRoutine);
                pipChatterRoutine = null;
            }

            if (pipChatterSource == null)
            {
                return;
            }

            pipChatterSource.Stop();
            // Clearing the clip and disabling the filter returns the source to the same idle state
            // that the coroutine's own cleanup leaves.
            pipChatterSource.clip = null;
            DisableLowPassFilter(pipChatterSource);
        }

        /// <summary>
        /// Runs a timeline against realtimeSinceStartup, ignoring time scale: the intro clip, then
        /// repeated pause-and-idle-clip rounds until the duration elapses. When the deadline
        /// passes, the final Stop cuts any clip still sounding. For example, with duration 3, a 1.2
        /// s intro, a 0.3 s pause and a 0.8 s idle clip: the idle plays from 1.5 to 2.3, a 0.2 s
        /// pause runs to 2.5, and the next idle is stopped at 3.0.
        /// </summary>
        private IEnumerator PlayPipChatterForDuration(
            AudioClip cueClip,
            AudioClip[] idleClips,
            float duration)
        {
            float startTime = Time.realtimeSinceStartup;

            // Without an intro clip, idle chatter starts with a pause from time zero.
            if (cueClip != null)
            {
                PlayPipChatterClip(cueClip);
                yield return WaitForPipChatterClipOrDeadline(startTime, duration);
            }

            // Tracked only within this call, so the first idle of a new call may repeat the last
            // idle of the previous one.
            AudioClip previousIdleClip = null;
            while (Time.realtimeSinceStartup - startTime < duration)
            {
                AudioClip idleClip = GetNextPipIdleClip(idleClips, previousIdleClip);
                // A null result means no idle clip loaded; any intro has already played, so the
                // chatter simply ends.
                if (idleClip == null)
                {
                    break;
                }

                float remainingSeconds = duration - (Time.realtimeSinceStartup - startTime);
                float pauseSeconds = UnityEngine.Random.Range(
                    PipChatterMinimumPauseSeconds,
                    PipChatterMaximumPauseSeconds);
                // A pause that would reach or pass the deadline ends the chatter instead. For
                // example, 0.3 s left with a 0.35 s pause draws no further clip.
                if (remainingSeconds <= pauseSeconds)
                {
                    break;
                }

                yield return new WaitForSecondsRealtime(pauseSeconds);

                // Rechecked after the wait, because the real time after a frame-based wait can
                // already be past the deadline.
                if (Time.realtimeSinceStartup - startTime >= duration)
                {
                    break;
                }

                PlayPipChatterClip(idleClip);
                previousIdleClip = idleClip;
                yield return WaitForPipChatterClipOrDeadline(startTime, duration);
            }

            // Final cleanup runs whether the loop ended at the deadline or for lack of an idle
            // clip. A coroutine stopped through StopPipChatter never reaches this point, so
            // StopPipChatter does the same cleanup itself.
            if (pipChatterSource != null)
            {
                pipChatterSource.Stop();
                pipChatterSource.clip = null;
                DisableLowPassFilter(pipChatterSource);
            }

            pipChatterRoutine = null;
        }

        /// <summary>
        /// Polls once per frame and returns when the clip ends, the source is gone or the deadline
        /// passes, whichever comes first.
        /// </summary>
        private IEnumerator WaitForPipChatterClipOrDeadline(float startTime, float duration)
        {
            while (pipChatterSource != null &&
                pipChatterSource.isPlaying &&
                Time.realtimeSinceStartup - startTime < duration)
            {
                yield return null;
            }
        }

        private AudioClip GetNextPipIdleClip(AudioClip[] idleClips, AudioClip previousClip)
        {
            int availableCount = 0;
            for (int i = 0; i < idleClips.Length; i++)
            {
                if (idleClips[i] != null)
                {
                    availableCount++;
                }
            }

            // With two or more idle clips loaded, the previous one is excluded, so within one call
            // the same idle never plays twice in a row. With only one loaded, it repeats.
            bool avoidRepeatingPrevious = availableCount > 1;
            int candidateCount = 0;
            for (int i = 0; i < idleClips.Length; i++)
            {
                if (idleClips[i] != null &&
                    (!avoidRepeatingPrevious || idleClips[i] != previousClip))
                {
                    candidateCount++;
                }
            }

            if (candidateCount == 0)
            {
                return null;
            }

            // The integer Random.Range excludes its upper bound, so the draw is a valid candidate
            // index; the second pass counts down through the candidates to reach it. For example,
            // with A, B and C loaded and B played last, the candidates are A and C, and a draw of
            // 1 returns C.
            int selectedCandidate = UnityEngine.Random.Range(0, candidateCount);
            for (int i = 0; i < idleClips.Length; i++)
            {
                if (idleClips[i] == null ||
                    avoidRepeatingPrevious && idleClips[i] == previousClip)
                {
                    continue;
                }

                if (selectedCandidate-- == 0)
                {
                    return idleClips[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Chatter always plays once, at normal pitch. The muffle is applied right after Play so a
        /// wake or ending muffle covers the clip from its start.
        /// </summary>
        private void PlayPipChatterClip(AudioClip clip)
        {
            pipChatterSource.clip = clip;
            pipChatterSource.loop = false;
            pipChatterSource.pitch = 1f;
            pipChatterSource.volume = masterVolume * pipChatterVolume;
            pipChatterSource.Play();
            ApplyPipChatterMuffle();
        }

        /// <summary>
        /// Picks a voice, cuts whatever it was playing, then sets the clip, pitch, start sample,
        /// spatial blend, position, filter and volume before playing. Returns false before touching
        /// any voice if the manager is not initialized or the cue has no clip.
        /// </summary>
        private bool PlayOneShotInternal(WorkshopAudioCue cue, Vector3 position, float volumeScale)
        {
            if (!initialized)
            {
                return false;
            }

            AudioClip clip = GetClip(cue);
            if (clip == null)
            {
                return false;
            }

            OneShotVoice voice = GetNextOneShotVoice();
            if (voice == null || voice.source == null)
            {
                return false;
            }

            // The source can only be playing here when every voice was busy and
            // GetNextOneShotVoice stole this one.
            if (voice.source.isPlaying)
            {
                voice.source.Stop();
            }

            // Update reads this cue every frame to recompute the voice's volume and filter for as
            // long as it plays.
            voice.cue = cue;
            float pitch = 1f;
            float volumeMultiplier = 1f;

            // Only lamp flickers get random pitch and volume; every other cue plays at pitch 1
            // with no extra multiplier.
            if (cue == WorkshopAudioCue.LampFlickerStart)
            {
                pitch = UnityEngine.Random.Range(
                    1f - lampFlickerPitchVariation,
                    1f + lampFlickerPitchVariation);
                volumeMultiplier = UnityEngine.Random.Range(
                    1f - lampFlickerVolumeVariation,
                    1f + lampFlickerVolumeVariation);
            }

            // The floor at zero keeps a negative caller scale, or a variation wider than 1, from
            // reaching the source as a negative volume.
            voice.volume = Mathf.Max(0f, volumeScale * volumeMultiplier);
            voice.active = true;
            voice.source.clip = clip;
            voice.source.loop = false;
            voice.source.pitch = pitch;

            // Only four cues start partway into their clips; every other cue begins at sample 0.
            bool isThunderCue = cue == WorkshopAudioCue.ThunderNear ||
                cue == WorkshopAudioCue.ThunderDistant;
            float leadInSeconds = 0f;
            if (isThunderCue)
            {
                leadInSeconds = thunderClipLeadInSeconds;
            }
            else if (cue == WorkshopAudioCue.CubeFaceTurn)
            {
                leadInSeconds = cubeFaceTurnStartOffset;
            }
            else if (cue == WorkshopAudioCue.CubeFaceSnap)
            {
                leadInSeconds = cubeFaceSnapStartOffset;
            }
            else if (cue == WorkshopAudioCue.PowerLeverPull)
            {
                leadInSeconds = powerLeverPullStartOffset;
            }

            // For example, a 0.6 s thunder lead-in on a 44100 Hz clip gives sample 26460. If the
            // clip is only 0.5 s (22050 samples), the start clamps to 22049, its last sample.
            // Max(0, …) keeps the upper bound valid for an empty clip.
            int startSampleFrame = Mathf.Clamp(
                Mathf.RoundToInt(leadInSeconds * clip.frequency),
                0,
                Mathf.Max(0, clip.samples - 1));
            voice.source.timeSamples = startSampleFrame;
            voice.source.spatialBlend = IsTwoDimensionalCue(cue) ? 0f : 1f;
            voice.source.transform.position = position;
            ApplyCueFilter(voice.source, cue);
            // For example, with master 0.5, cue volume 0.8 and scale 1, the source plays at 0.4;
            // Update keeps recomputing this while the sound plays.
            voice.source.volume = masterVolume * GetCueVolume(cue) * voice.volume;
            voice.source.Play();
            return true;
        }

        /// <summary>
        /// Gusts run only while a gust clip and at least one weather bed clip are assigned;
        /// otherwise the timer is cleared, so re-enabling starts a fresh wait. On the first
        /// eligible frame it only draws a 20 to 45 s wait and plays nothing. After that, each gust
        /// plays as a 2D one-shot and draws the next wait. Gusts follow clip assignment, not
        /// whether the bed loops are playing.
        /// </summary>
        private void UpdateWindGustScheduling(float deltaTime)
        {
            if (windGustClip == null ||
                (exteriorWindLoopClip == null && exteriorRainLoopClip == null))
            {
                windGustCountdown = 0f;
                windGustSchedulingActive = false;
                return;
            }

            if (!windGustSchedulingActive)
            {
                windGustCountdown = UnityEngine.Random.Range(MinimumWindGustInterval, MaximumWindGustInterval);
                windGustSchedulingActive = true;
                return;
            }

            windGustCountdown -= deltaTime;
            if (windGustCountdown > 0f)
            {
                return;
            }

            // Goes through the normal one-shot path, so the gust is subject to the exterior muffle
            // and fails quietly if no voice is found.
            PlayOneShot(WorkshopAudioCue.WeatherWindGust);
            windGustCountdown = UnityEngine.Random.Range(MinimumWindGustInterval, MaximumWindGustInterval);
        }

        /// <summary>
        /// Sounds heard through the window. These are filtered at exteriorMuffleCutoffFrequency in
        /// addition to any ending or wake muffle.
        /// </summary>
        private bool IsMuffledExteriorCue(WorkshopAudioCue cue)
        {
            return cue == WorkshopAudioCue.WeatherWindLoop
                || cue == WorkshopAudioCue.WeatherRainLoop
                || cue == WorkshopAudioCue.WeatherWindGust
                || cue == WorkshopAudioCue.LightningStrike
                || cue == WorkshopAudioCue.ThunderNear
                || cue == WorkshopAudioCue.ThunderDistant;
        }

        /// <summary>
        /// Uses the same cutoff math as ApplyCueFilter, without the exterior term: chatter follows
        /// the ending and wake muffles and takes whichever cutoff is lower. With neither muffle
        /// active the filter is disabled; a null source is handled inside DisableLowPassFilter.
        /// </summary>
        private void ApplyPipChatterMuffle()
        {
            if (pipChatterSource == null || (!unconsciousEndingMuffleActive && !wakeAudioMuffleActive))
            {
                DisableLowPassFilter(pipChatterSource);
                return;
            }

            float mufflePosition = 0f;

            if (unconsciousEndingMuffleActive)
            {
                // A zero ramp duration counts as fully muffled; otherwise the position is elapsed
                // over duration, clamped to 0..1.
                mufflePosition = unconsciousEndingMuffleDuration <= 0f
                    ? 1f
                    : Mathf.Clamp01(unconsciousEndingMuffleElapsed / unconsciousEndingMuffleDuration);
            }

            float cutoffFrequency = UnconsciousEndingMuffleStartCutoff;
            if (unconsciousEndingMuffleActive)
            {
                float unconsciousCutoff = Mathf.Lerp(
                    UnconsciousEndingMuffleStartCutoff,
                    UnconsciousEndingMuffleTargetCutoff,
                    mufflePosition);
                cutoffFrequency = Mathf.Min(cutoffFrequency, unconsciousCutoff);
            }
            // The wake position is 0 while the muffle is holding, which keeps the cutoff at 720
            // Hz; it rises only during the unmuffle ramp.
            if (wakeAudioMuffleActive)
            {
                float wakeMufflePosition = wakeAudioMuffleRamping && wakeAudioMuffleDuration > 0f
                    ? Mathf.Clamp01(wakeAudioMuffleElapsed / wakeAudioMuffleDuration)
                    : 0f;
                float wakeCutoff = Mathf.Lerp(
                    WakeMuffleTargetCutoff,
                    UnconsciousEndingMuffleStartCutoff,
                    wakeMufflePosition);
                cutoffFrequency = Mathf.Min(cutoffFrequency, wakeCutoff);
            }
            // The filter component is added the first time a source needs one; after that it is
            // only enabled and disabled, never removed.
            AudioLowPassFilter lowPassFilter = pipChatterSource.GetComponent<AudioLowPassFilter>();
            if (lowPassFilter == null)
            {
                lowPassFilter = pipChatterSource.gameObject.AddComponent<AudioLowPassFilter>();
            }

            lowPassFilter.cutoffFrequency = cutoffFrequency;
            lowPassFilter.enabled = true;
        }

        /// <summary>
        /// Combines up to three low-pass requirements by taking the lowest cutoff, starting from
        /// 22000 Hz: the inspector cutoff for exterior cues, the ending ramp for everything except
        /// music and the two ending loops, and the wake muffle for everything except music. For
        /// example, thunder at 1200 Hz while the ending ramp is at 16650 Hz stays at 1200, and
        /// drops to 600 once the ramp reaches 600.
        /// </summary>
        private void ApplyCueFilter(AudioSource source, WorkshopAudioCue cue)
        {
            if (source == null)
            {
                return;
            }

            bool exteriorMuffled = IsMuffledExteriorCue(cue);
            bool endingMuffled = unconsciousEndingMuffleActive && !IsMusicCue(cue)
                && cue != WorkshopAudioCue.UnconsciousHeartbeatLoop
                && cue != WorkshopAudioCue.UnconsciousBreathingLoop;
            bool wakeMuffled = wakeAudioMuffleActive && !IsMusicCue(cue);

            if (!exteriorMuffled && !endingMuffled && !wakeMuffled)
            {
                DisableLowPassFilter(source);
                return;
            }

            float cutoffFrequency = UnconsciousEndingMuffleStartCutoff;

            if (exteriorMuffled)
            {
                cutoffFrequency = Mathf.Min(cutoffFrequency, exteriorMuffleCutoffFrequency);
            }

            if (endingMuffled)
            {
                // A zero duration jumps straight to 600 Hz. For example, 1 s into a 4 s ramp the
                // position is 0.25, giving 22000 − 0.25 × 21400 = 16650 Hz.
                float mufflePosition = unconsciousEndingMuffleDuration <= 0f
                    ? 1f
                    : Mathf.Clamp01(unconsciousEndingMuffleElapsed / unconsciousEndingMuffleDuration);

                float unconsciousCutoff = Mathf.Lerp(
                    UnconsciousEndingMuffleStartCutoff,
                    UnconsciousEndingMuffleTargetCutoff,
                    mufflePosition);

                cutoffFrequency = Mathf.Min(cutoffFrequency, unconsciousCutoff);
            }

            if (wakeMuffled)
            {
                // Same wake curve as for chatter: 720 Hz while holding, rising linearly to 22000
                // Hz across the unmuffle ramp.
                float mufflePosition = wakeAudioMuffleRamping && wakeAudioMuffleDuration > 0f
                    ? Mathf.Clamp01(wakeAudioMuffleElapsed / wakeAudioMuffleDuration)
                    : 0f;
                float wakeCutoff = Mathf.Lerp(
                    WakeMuffleTargetCutoff,
                    UnconsciousEndingMuffleStartCutoff,
                    mufflePosition);
                cutoffFrequency = Mathf.Min(cutoffFrequency, wakeCutoff);
            }
            AudioLowPassFilter lowPassFilter = source.GetComponent<AudioLowPassFilter>();
            if (lowPassFilter == null)
            {
                lowPassFilter = source.gameObject.AddComponent<AudioLowPassFilter>();
            }

            lowPassFilter.cutoffFrequency = cutoffFrequency;
            lowPassFilter.enabled = true;
        }

        /// <summary>
        /// One-shots are refreshed only while actually playing; finished ones are left for Update
        /// to deactivate and unfilter.
        /// </summary>
        private void RefreshActiveCueFilters()
        {
            for (int i = 0; i < oneShotVoices.Length; i++)
            {
                OneShotVoice voice = oneShotVoices[i];
                if (voice.active && voice.source != null && voice.source.isPlaying)
                {
                    ApplyCueFilter(voice.source, voice.cue);
                }
            }

            RefreshCueFilters(loopVoices);
            RefreshCueFilters(musicVoices);
        }

        /// <summary>
        /// Covers every active loop or music voice, including ones still fading out, so a fading
        /// sound keeps tracking the muffle.
        /// </summary>
        private void RefreshCueFilters(FadeVoice[] voices)
        {
            for (int i = 0; i < voices.Length; i++)
            {
                FadeVoice voice = voices[i];
                if (voice.active && voice.source != null)
                {
                    ApplyCueFilter(voice.source, voice.cue);
                }
            }
        }

        /// <summary>
        /// Disables rather than destroys the filter, so the same component is reused the next time
        /// a muffle applies. Sources that never had a filter are left unchanged.
        /// </summary>
        private void DisableLowPassFilter(AudioSource source)
        {
            if (source == null)
            {
                return;
            }

            AudioLowPassFilter lowPassFilter = source.GetComponent<AudioLowPassFilter>();
            if (lowPassFilter != null)
            {
                lowPassFilter.enabled = false;
            }
        }

        /// <summary>
        /// Builds all 37 child sources once: 20 one-shot, 14 loop, 2 music and 1 chatter.
        /// initialized is set last, so nothing plays through half-built pools.
        /// </summary>
        private void InitializeRuntime()
        {
            oneShotVoices = new OneShotVoice[OneShotSourceCount];
            for (int i = 0; i < oneShotVoices.Length; i++)
            {
                oneShotVoices[i] = new OneShotVoice
                {
                    source = CreateSource("One Shot " + i)
                };
            }

            loopVoices = new FadeVoice[LoopSourceCount];
            for (int i = 0; i < loopVoices.Length; i++)
            {
                loopVoices[i] = new FadeVoice
                {
                    source = CreateSource("Loop " + i)
                };
            }

            musicVoices = new FadeVoice[MusicSourceCount];
            for (int i = 0; i < musicVoices.Length; i++)
            {
                musicVoices[i] = new FadeVoice
                {
                    source = CreateSource("Music " + i)
                };
            }

            pipChatterSource = CreateSource("PIP Dialogue Chatter");

            initialized = true;
        }

        /// <summary>
        /// Each source starts 2D, non-looping, silent on awake and without Doppler; the play
        /// methods then set spatialBlend per cue. Parenting without keeping world position puts it
        /// at the manager's origin, and it is destroyed along with the manager.
        /// </summary>
        private AudioSource CreateSource(string objectName)
        {
            GameObject sourceObject = new GameObject(objectName);
            sourceObject.transform.SetParent(transform, false);

            AudioSource source = sourceObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = false;
            source.volume = 1f;
            source.pitch = 1f;
            source.spatialBlend = 0f;
            source.dopplerLevel = 0f;
            return source;
        }

        /// <summary>
        /// Several cues share a clip: ThunderNear and ThunderDistant, CubeDrop and CubePlace, and
        /// ValveTurn and PressureBuildLoop. Cues without a case here, such as MenuError or the Ui
        /// cues, return null, so any play call for them returns false.
        /// </summary>
        private AudioClip GetClip(WorkshopAudioCue cue)
        {
            switch (cue)
            {
                case WorkshopAudioCue.MenuHover: return menuHoverClip;
                case WorkshopAudioCue.CubeInteractableHover: return interactableHoverClip;
                case WorkshopAudioCue.CubeInteractableClick: return cubeInteractableClickClip;
                case WorkshopAudioCue.MenuSelect: return menuSelectClip;
                case WorkshopAudioCue.MenuBack: return menuBackClip;
                case WorkshopAudioCue.MenuOpen: return menuOpenClip;
                case WorkshopAudioCue.MenuClose: return menuCloseClip;
                case WorkshopAudioCue.WorkshopRoomTone: return workshopRoomToneClip;
                case WorkshopAudioCue.WeatherWindLoop: return exteriorWindLoopClip;
                case WorkshopAudioCue.WeatherRainLoop: return exteriorRainLoopClip;
                case WorkshopAudioCue.WeatherWindGust: return windGustClip;
                case WorkshopAudioCue.ClockTick: return clockTickClip;
                case WorkshopAudioCue.ClockHourChime: return clockHourChimeClip;
                case WorkshopAudioCue.LampFlickerStart: return lampFlickerClip;
                case WorkshopAudioCue.LightningStrike: return lightningStrikeClip;
                case WorkshopAudioCue.ThunderNear:
                case WorkshopAudioCue.ThunderDistant: return thunderClip;
                case WorkshopAudioCue.CubePickup: return cubePickupClip;
                case WorkshopAudioCue.CubeDrop:
                case WorkshopAudioCue.CubePlace: return cubeDropClip;
                case WorkshopAudioCue.CubeFaceTurn: return cubeFaceTurnClip;
                case WorkshopAudioCue.CubeFaceSnap: return cubeFaceSnapClip;
                case WorkshopAudioCue.CapsuleRattle: return capsuleRattleClip;
                case WorkshopAudioCue.CapsuleSpinLoop: return capsuleSpinLoopClip;
                case WorkshopAudioCue.CapsuleReveal: return capsuleRevealClip;
                case WorkshopAudioCue.CalculatorKeyPress: return calculatorKeyPressClip;
                case WorkshopAudioCue.CalculatorClear: return calculatorClearClip;
                case WorkshopAudioCue.CalculatorResult: return calculatorResultClip;
                case WorkshopAudioCue.CalculatorError: return calculatorErrorClip;
                case WorkshopAudioCue.PencilWriteLoop: return pencilWriteLoopClip;
                case WorkshopAudioCue.PencilErase: return pencilEraseClip;
                case WorkshopAudioCue.SwitchToggle: return switchToggleClip;
                case WorkshopAudioCue.PowerLeverPull: return powerLeverPullClip;
                case WorkshopAudioCue.RouteNodeConnect: return routeNodeConnectClip;
                case WorkshopAudioCue.RouteComplete: return routeCompleteClip;
                case WorkshopAudioCue.RouteFail: return routeFailClip;
                case WorkshopAudioCue.ValveTurn: return valveTurnClip;
                case WorkshopAudioCue.PressureBuildLoop: return valveTurnClip;
                case WorkshopAudioCue.PressureLiquidProgressLoop: return pressureLiquidProgressLoopClip;
                case WorkshopAudioCue.PressureCogSpinLoop: return pressureCogSpinLoopClip;
                case WorkshopAudioCue.PressureRelease: return pressureReleaseClip;
                case WorkshopAudioCue.SteamBurst: return steamBurstClip;
                case WorkshopAudioCue.LensFocus: return lensFocusClip;
                case WorkshopAudioCue.BeamBlocked: return beamBlockedClip;
                case WorkshopAudioCue.BeamReflect: return beamReflectClip;
                case WorkshopAudioCue.CrystalResonate: return crystalResonateClip;
                case WorkshopAudioCue.OpticalDialSpinLoop: return opticalDialSpinLoopClip;
                case WorkshopAudioCue.MazeGate: return mazeGateClip;
                case WorkshopAudioCue.MazeReleaseButtonPress: return mazeReleaseButtonPressClip;
                case WorkshopAudioCue.MazeBallRollingLoop: return mazeBallRollingLoopClip;
                case WorkshopAudioCue.MazeBallWallImpact: return mazeBallWallImpactClip;
                case WorkshopAudioCue.MazeSolve: return mazeSolveClip;
                case WorkshopAudioCue.VaultWheelLoop: return vaultWheelLoopClip;
                case WorkshopAudioCue.VaultLock: return vaultLockClip;
                case WorkshopAudioCue.VaultUnlock: return vaultUnlockClip;
                case WorkshopAudioCue.VaultWrongCode: return vaultWrongCodeClip;
                case WorkshopAudioCue.VaultDoorOpen: return vaultDoorOpenClip;
                case WorkshopAudioCue.VaultDoorClose: return vaultDoorCloseClip;
                case WorkshopAudioCue.WakeStart: return wakeStartClip;
                case WorkshopAudioCue.WakeBreath: return wakeBreathClip;
                case WorkshopAudioCue.WakeRustle: return wakeRustleClip;
                case WorkshopAudioCue.WakeHeartbeatLoop: return wakeHeartbeatLoopClip;
                case WorkshopAudioCue.UnconsciousHeartbeatLoop: return unconsciousHeartbeatLoopClip;
                case WorkshopAudioCue.UnconsciousBreathingLoop: return unconsciousBreathingLoopClip;
                case WorkshopAudioCue.SuccessStinger: return successStingerClip;
                case WorkshopAudioCue.FailureStinger: return failureStingerClip;
                case WorkshopAudioCue.ObjectiveComplete: return objectiveCompleteClip;
                case WorkshopAudioCue.EndingResolve: return endingResolveClip;
                case WorkshopAudioCue.MenuMusic: return menuMusicClip;
                case WorkshopAudioCue.GameplayMusic: return gameplayMusicClip;
                case WorkshopAudioCue.EndingVictoryMusic: return endingVictoryMusicClip;
                case WorkshopAudioCue.EndingFailureMusic: return endingFailureMusicClip;
                case WorkshopAudioCue.EndingResolveMusic: return endingResolveMusicClip;
                default: return null;
            }
        }

        /// <summary>
        /// Mirrors GetClip case for case; cues without a case fall back to full volume 1.
        /// </summary>
        private float GetCueVolume(WorkshopAudioCue cue)
        {
            switch (cue)
            {
                case WorkshopAudioCue.MenuHover: return menuHoverVolume;
                case WorkshopAudioCue.CubeInteractableHover: return interactableHoverVolume;
                case WorkshopAudioCue.CubeInteractableClick: return cubeInteractableClickVolume;
                case WorkshopAudioCue.MenuSelect: return menuSelectVolume;
                case WorkshopAudioCue.MenuBack: return menuBackVolume;
                case WorkshopAudioCue.MenuOpen: return menuOpenVolume;
                case WorkshopAudioCue.MenuClose: return menuCloseVolume;
                case WorkshopAudioCue.WorkshopRoomTone: return workshopRoomToneVolume;
                case WorkshopAudioCue.WeatherWindLoop: return exteriorWindLoopVolume;
                case WorkshopAudioCue.WeatherRainLoop: return exteriorRainLoopVolume;
                case WorkshopAudioCue.WeatherWindGust: return windGustVolume;
                case WorkshopAudioCue.ClockTick: return clockTickVolume;
                case WorkshopAudioCue.ClockHourChime: return clockHourChimeVolume;
                case WorkshopAudioCue.LampFlickerStart: return lampFlickerVolume;
                case WorkshopAudioCue.LightningStrike: return lightningStrikeVolume;
                case WorkshopAudioCue.ThunderNear:
                case WorkshopAudioCue.ThunderDistant: return thunderVolume;
                case WorkshopAudioCue.CubePickup: return cubePickupVolume;
                case WorkshopAudioCue.CubeDrop:
                case WorkshopAudioCue.CubePlace: return cubeDropVolume;
                case WorkshopAudioCue.CubeFaceTurn: return cubeFaceTurnVolume;
                case WorkshopAudioCue.CubeFaceSnap: return cubeFaceSnapVolume;
                case WorkshopAudioCue.CapsuleRattle: return capsuleRattleVolume;
                case WorkshopAudioCue.CapsuleSpinLoop: return capsuleSpinLoopVolume;
                case WorkshopAudioCue.CapsuleReveal: return capsuleRevealVolume;
                case WorkshopAudioCue.CalculatorKeyPress: return calculatorKeyPressVolume;
                case WorkshopAudioCue.CalculatorClear: return calculatorClearVolume;
                case WorkshopAudioCue.CalculatorResult: return calculatorResultVolume;
                case WorkshopAudioCue.CalculatorError: return calculatorErrorVolume;
                case WorkshopAudioCue.PencilWriteLoop: return pencilWriteLoopVolume;
                case WorkshopAudioCue.PencilErase: return pencilEraseVolume;
                case WorkshopAudioCue.SwitchToggle: return switchToggleVolume;
                case WorkshopAudioCue.PowerLeverPull: return powerLeverPullVolume;
                case WorkshopAudioCue.RouteNodeConnect: return routeNodeConnectVolume;
                case WorkshopAudioCue.RouteComplete: return routeCompleteVolume;
                case WorkshopAudioCue.RouteFail: return routeFailVolume;
                case WorkshopAudioCue.ValveTurn: return valveTurnVolume;
                case WorkshopAudioCue.PressureBuildLoop: return valveTurnVolume;
                case WorkshopAudioCue.PressureLiquidProgressLoop: return pressureLiquidProgressLoopVolume;
                case WorkshopAudioCue.PressureCogSpinLoop: return pressureCogSpinLoopVolume;
                case WorkshopAudioCue.PressureRelease: return pressureReleaseVolume;
                case WorkshopAudioCue.SteamBurst: return steamBurstVolume;
                case WorkshopAudioCue.LensFocus: return lensFocusVolume;
                case WorkshopAudioCue.BeamBlocked: return beamBlockedVolume;
                case WorkshopAudioCue.BeamReflect: return beamReflectVolume;
                case WorkshopAudioCue.CrystalResonate: return crystalResonateVolume;
                case WorkshopAudioCue.OpticalDialSpinLoop: return opticalDialSpinLoopVolume;
                case WorkshopAudioCue.MazeGate: return mazeGateVolume;
                case WorkshopAudioCue.MazeReleaseButtonPress: return mazeReleaseButtonPressVolume;
                case WorkshopAudioCue.MazeBallRollingLoop: return mazeBallRollingLoopVolume;
                case WorkshopAudioCue.MazeBallWallImpact: return mazeBallWallImpactVolume;
                case WorkshopAudioCue.MazeSolve: return mazeSolveVolume;
                case WorkshopAudioCue.VaultWheelLoop: return vaultWheelLoopVolume;
                case WorkshopAudioCue.VaultLock: return vaultLockVolume;
                case WorkshopAudioCue.VaultUnlock: return vaultUnlockVolume;
                case WorkshopAudioCue.VaultWrongCode: return vaultWrongCodeVolume;
                case WorkshopAudioCue.VaultDoorOpen: return vaultDoorOpenVolume;
                case WorkshopAudioCue.VaultDoorClose: return vaultDoorCloseVolume;
                case WorkshopAudioCue.WakeStart: return wakeStartVolume;
                case WorkshopAudioCue.WakeBreath: return wakeBreathVolume;
                case WorkshopAudioCue.WakeRustle: return wakeRustleVolume;
                case WorkshopAudioCue.WakeHeartbeatLoop: return wakeHeartbeatLoopVolume;
                case WorkshopAudioCue.UnconsciousHeartbeatLoop: return unconsciousHeartbeatLoopVolume;
                case WorkshopAudioCue.UnconsciousBreathingLoop: return unconsciousBreathingLoopVolume;
                case WorkshopAudioCue.SuccessStinger: return successStingerVolume;
                case WorkshopAudioCue.FailureStinger: return failureStingerVolume;
                case WorkshopAudioCue.ObjectiveComplete: return objectiveCompleteVolume;
                case WorkshopAudioCue.EndingResolve: return endingResolveVolume;
                case WorkshopAudioCue.MenuMusic: return menuMusicVolume;
                case WorkshopAudioCue.GameplayMusic: return gameplayMusicVolume;
                case WorkshopAudioCue.EndingVictoryMusic: return endingVictoryMusicVolume;
                case WorkshopAudioCue.EndingFailureMusic: return endingFailureMusicVolume;
                case WorkshopAudioCue.EndingResolveMusic: return endingResolveMusicVolume;
                default: return 1f;
            }
        }

        /// <summary>
        /// Only these cues can be started with StartLoop. Any other cue, ValveTurn included, is
        /// rejected and can only play as a one-shot; music cues are excluded so they go through
        /// CrossfadeMusic.
        /// </summary>
        private bool IsLoopCue(WorkshopAudioCue cue)
        {
            return cue == WorkshopAudioCue.WorkshopRoomTone
                || cue == WorkshopAudioCue.PencilWriteLoop
                || cue == WorkshopAudioCue.PressureBuildLoop
                || cue == WorkshopAudioCue.VaultWheelLoop
                || cue == WorkshopAudioCue.CapsuleSpinLoop
                || cue == WorkshopAudioCue.WakeHeartbeatLoop
                || cue == WorkshopAudioCue.WeatherWindLoop
                || cue == WorkshopAudioCue.WeatherRainLoop
                || cue == WorkshopAudioCue.PressureLiquidProgressLoop
                || cue == WorkshopAudioCue.PressureCogSpinLoop
                || cue == WorkshopAudioCue.OpticalDialSpinLoop
                || cue == WorkshopAudioCue.MazeBallRollingLoop
                || cue == WorkshopAudioCue.UnconsciousHeartbeatLoop
                || cue == WorkshopAudioCue.UnconsciousBreathingLoop;
        }

        /// <summary>
        /// Gates CrossfadeMusic, and ApplyCueFilter uses it to exempt music from the ending and
        /// wake muffles.
        /// </summary>
        private bool IsMusicCue(WorkshopAudioCue cue)
        {
            return cue == WorkshopAudioCue.MenuMusic
                || cue == WorkshopAudioCue.GameplayMusic
                || cue == WorkshopAudioCue.EndingVictoryMusic
                || cue == WorkshopAudioCue.EndingFailureMusic
                || cue == WorkshopAudioCue.EndingResolveMusic;
        }

        /// <summary>
        /// 2D cues (spatialBlend 0) play at equal level wherever they are placed; every other cue
        /// is fully 3D at the position it is given.
        /// </summary>
        private bool IsTwoDimensionalCue(WorkshopAudioCue cue)
        {
            switch (cue)
            {
                case WorkshopAudioCue.MenuHover:
                case WorkshopAudioCue.MenuSelect:
                case WorkshopAudioCue.MenuBack:
                case WorkshopAudioCue.MenuOpen:
                case WorkshopAudioCue.MenuClose:
                case WorkshopAudioCue.MenuError:
                case WorkshopAudioCue.UiConfirm:
                case WorkshopAudioCue.UiCancel:
                case WorkshopAudioCue.UiFocus:
                case WorkshopAudioCue.UiNotification:
                case WorkshopAudioCue.WorkshopRoomTone:
                case WorkshopAudioCue.LightningStrike:
                case WorkshopAudioCue.ThunderNear:
                case WorkshopAudioCue.ThunderDistant:
                case WorkshopAudioCue.MenuMusic:
                case WorkshopAudioCue.GameplayMusic:
                case WorkshopAudioCue.EndingVictoryMusic:
                case WorkshopAudioCue.EndingFailureMusic:
                case WorkshopAudioCue.EndingResolveMusic:
                case WorkshopAudioCue.WeatherWindLoop:
                case WorkshopAudioCue.WeatherRainLoop:
                case WorkshopAudioCue.WeatherWindGust:
                case WorkshopAudioCue.UnconsciousHeartbeatLoop:
                case WorkshopAudioCue.UnconsciousBreathingLoop:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Only active voices match, so a freed voice's leftover key can never be found. The
        /// ordinal comparison makes keys case-sensitive.
        /// </summary>
        private FadeVoice FindLoopVoice(string key)
        {
            for (int i = 0; i < loopVoices.Length; i++)
            {
                FadeVoice voice = loopVoices[i];
                if (voice.active && string.Equals(voice.key, key, StringComparison.Ordinal))
                {
                    return voice;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the first inactive voice in array order, or null when all are active.
        /// </summary>
        private FadeVoice FindInactiveVoice(FadeVoice[] voices)
        {
            for (int i = 0; i < voices.Length; i++)
            {
                if (!voices[i].active)
                {
                    return voices[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Ending loops look in the reserved slots 12 and 13 first, then fall back to any free slot
        /// from 0 to 13; all other loops see only slots 0 to 11. For example, with slots 0 to 11
        /// busy, a pencil loop gets null and StartLoop returns false, while the heartbeat still
        /// finds slot 12.
        /// </summary>
        private FadeVoice FindInactiveLoopVoice(WorkshopAudioCue cue)
        {
            bool isUnconsciousEndingLoop = cue == WorkshopAudioCue.UnconsciousHeartbeatLoop
                || cue == WorkshopAudioCue.UnconsciousBreathingLoop;

            if (isUnconsciousEndingLoop)
            {
                for (int i = StandardLoopSourceCount; i < loopVoices.Length; i++)
                {
                    if (!loopVoices[i].active)
                    {
                        return loopVoices[i];
                    }
                }
            }

            int endExclusive = isUnconsciousEndingLoop ? loopVoices.Length : StandardLoopSourceCount;

            for (int i = 0; i < endExclusive; i++)
            {
                if (!loopVoices[i].active)
                {
                    return loopVoices[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Searches from the cursor for the first voice that is not playing and moves the cursor
        /// just past it. For example, with the cursor at 5, voices 5 to 7 playing and 8 free, it
        /// returns 8 and sets the cursor to 9. It checks isPlaying rather than active, so a voice
        /// that has finished but is not yet cleaned up can be reused.
        /// </summary>
        private OneShotVoice GetNextOneShotVoice()
        {
            if (oneShotVoices.Length == 0)
            {
                return null;
            }

            int start = nextOneShotVoice;
            for (int i = 0; i < oneShotVoices.Length; i++)
            {
                int index = (start + i) % oneShotVoices.Length;
                if (oneShotVoices[index].source == null || !oneShotVoices[index].source.isPlaying)
                {
                    nextOneShotVoice = (index + 1) % oneShotVoices.Length;
                    return oneShotVoices[index];
                }
            }

            // Every voice is busy, so the voice at the cursor is stolen and the cursor advances by
            // one; the caller stops it before reuse.
            OneShotVoice reused = oneShotVoices[start];
            nextOneShotVoice = (start + 1) % oneShotVoices.Length;
            return reused;
        }

        /// <summary>
        /// Fades always start from the current envelope, so a reversal mid-fade is continuous; for
        /// example, a loop fading out at 0.6 that is restarted fades from 0.6 to 1. A zero or
        /// negative duration jumps the envelope straight to the target.
        /// </summary>
        private void BeginFade(FadeVoice voice, float target, float duration)
        {
            voice.fadeFrom = voice.envelope;
            voice.fadeTo = target;
            voice.fadeElapsed = 0f;
            voice.fadeDuration = Mathf.Max(0f, duration);

            if (voice.fadeDuration <= 0f)
            {
                voice.envelope = target;
            }
        }

        /// <summary>
        /// Advances each active voice's fade, applies its volume and frees voices that have fully
        /// faded out. The clearLoopKey argument is true for loops and false for music.
        /// </summary>
        private void UpdateFadingVoices(FadeVoice[] voices, float deltaTime, bool clearLoopKey)
        {
            for (int i = 0; i < voices.Length; i++)
            {
                FadeVoice voice = voices[i];
                if (!voice.active || voice.source == null)
                {
                    continue;
                }

                AdvanceFade(voice, deltaTime);
                voice.source.volume = masterVolume * GetCueVolume(voice.cue) * voice.volume * voice.envelope;

                // A voice is freed only when both the target and the envelope are zero, so a voice
                // fading in from zero is not freed on its first frame.
                if (voice.fadeTo <= 0f && voice.envelope <= 0f)
                {
                    StopVoice(voice, clearLoopKey);
                }
            }
        }

        /// <summary>
        /// The fade is linear in unscaled time, and elapsed is clamped so t never exceeds 1. For
        /// example, a fade from 0 to 1 over 0.25 s reads 0.4 after 0.1 s.
        /// </summary>
        private void AdvanceFade(FadeVoice voice, float deltaTime)
        {
            if (voice.fadeDuration <= 0f)
            {
                voice.envelope = voice.fadeTo;
                return;
            }

            voice.fadeElapsed = Mathf.Min(voice.fadeDuration, voice.fadeElapsed + deltaTime);
            float t = voice.fadeElapsed / voice.fadeDuration;
            voice.envelope = Mathf.Lerp(voice.fadeFrom, voice.fadeTo, t);
        }

        /// <summary>
        /// Frees the voice for reuse: it stops the source, drops the clip, disables the filter and
        /// marks the voice inactive. Loop voices also drop their key; music calls pass false, which
        /// changes nothing, since music keys are null.
        /// </summary>
        private void StopVoice(FadeVoice voice, bool clearLoopKey)
        {
            if (voice.source != null)
            {
                voice.source.Stop();
                voice.source.clip = null;
                DisableLowPassFilter(voice.source);
            }

            voice.active = false;
            voice.clip = null;
            if (clearLoopKey)
            {
                voice.key = null;
            }
        }

        /// <summary>
        /// Ties go to the lower index, since only a strictly larger envelope replaces the current
        /// pick; an active voice at envelope zero still beats the starting -1.
        /// </summary>
        private int FindLoudestMusicVoice()
        {
            int result = -1;
            float loudest = -1f;

            for (int i = 0; i < musicVoices.Length; i++)
            {
                FadeVoice voice = musicVoices[i];
                if (!voice.active || voice.envelope <= loudest)
                {
                    continue;
                }

                loudest = voice.envelope;
                result = i;
            }

            return result;
        }

        /// <summary>
        /// Called from SetMasterVolume and OnValidate so volume and filter changes take effect
        /// without waiting for Update. It does nothing before initialization, which includes edit
        /// mode.
        /// </summary>
        private void RefreshActiveVolumes()
        {
            if (!initialized)
            {
                return;
            }

            for (int i = 0; i < oneShotVoices.Length; i++)
            {
                OneShotVoice voice = oneShotVoices[i];
                if (voice.active && voice.source != null)
                {
                    voice.source.volume = masterVolume * GetCueVolume(voice.cue) * voice.volume;
                    ApplyCueFilter(voice.source, voice.cue);
                }
            }

            RefreshFadingVolumes(loopVoices);
            RefreshFadingVolumes(musicVoices);
            if (pipChatterSource != null)
            {
                pipChatterSource.volume = masterVolume * pipChatterVolume;
            }
        }

        private void RefreshFadingVolumes(FadeVoice[] voices)
        {
            for (int i = 0; i < voices.Length; i++)
            {
                FadeVoice voice = voices[i];
                if (voice.active && voice.source != null)
                {
                    voice.source.volume = masterVolume * GetCueVolume(voice.cue) * voice.volume * voice.envelope;
                    ApplyCueFilter(voice.source, voice.cue);
                }
            }
        }

        /// <summary>
        /// Pool entry for a non-looping sound. active is set on play and cleared by Update once the
        /// source stops. volume holds the caller's scale times any flicker variation, and it is
        /// multiplied by master and cue volume again every frame.
        /// </summary>
        private sealed class OneShotVoice
        {
            public AudioSource source;
            public WorkshopAudioCue cue;
            public float volume;
            public bool active;
        }

        /// <summary>
        /// Pool entry for loops and music. key names a loop and is null for music. clip is kept so
        /// StartLoop and CrossfadeMusic can tell whether the requested sound is already on this
        /// voice. envelope is the 0..1 fade level, moving from fadeFrom to fadeTo over
        /// fadeDuration.
        /// </summary>
        private sealed class FadeVoice
        {
            public AudioSource source;
            public string key;
            public WorkshopAudioCue cue;
            public AudioClip clip;
            public float volume;
            public float envelope;
            public float fadeFrom;
            public float fadeTo;
            public float fadeElapsed;
            public float fadeDuration;
            public bool active;
        }
    }
}
