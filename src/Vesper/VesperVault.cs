/*
 * Drives a six-dial combination hatch built from named child transforms: Awake indexes every
 * descendant by name, derives the hinge, dial and button axes from marker nodes, and registers the
 * up, down and confirm caps as clickable controls. Each frame Update turns mouse presses on those
 * caps into StepDial calls, which change digits and dial angle targets; Advance then rotates the
 * dials toward their targets and, once an unlock has begun, retracts the bolt and swings the hatch
 * open. A matching code unlocks only while ProgressionReady is true, and the hatch moves only
 * while opening is authorized. If all six dials are stepped without a match and then left idle
 * briefly, the dials flash red and spin back to zero. Control caps glow through per-slot property
 * blocks on runtime material copies that are restored on destroy, and an ending sequence can close
 * the hatch, after which the vault takes no more input.
 */
using System.Collections.Generic;
using CysaVik;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;

namespace Vesper
{
    /// <summary>
    /// Must sit on the root whose descendants include the named hatch, dial and control nodes;
    /// Awake disables the component when no HatchPivot is found.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class VesperVault : MonoBehaviour
    {
        /// <summary>
        /// When false, Update skips ReadPointer, so the dials change only through StepDial, Confirm
        /// or the ending methods called from outside.
        /// </summary>
        public bool readMouse = true;
        /// <summary>
        /// Ray source for picking caps; when null, Hit falls back to Camera.main and picks nothing
        /// if that is also missing.
        /// </summary>
        public Camera inputCamera;
        public UnityEvent onOpened = new UnityEvent();
        public UnityEvent onUnlockStarted = new UnityEvent();
        public UnityEvent onIncorrectCode = new UnityEvent();

        /// <summary>
        /// Per-dial state indexed 0 to 5: rests hold each dial's closed local rotation, current and
        /// target are accumulated angles in degrees about dialAxis, and digits holds the 0-9 value
        /// shown. Targets grow by 36 degrees per step and are never wrapped, so a dial keeps
        /// turning in the direction it was stepped.
        /// </summary>
        private readonly Transform[] dials = new Transform[6];
        private readonly Quaternion[] rests = new Quaternion[6];
        private readonly float[] current = new float[6];
        private readonly float[] target = new float[6];
        private readonly int[] digits = new int[6];
        /// <summary>
        /// Maps each clickable cap to its command: +n steps dial n up, -n steps it down, and 0
        /// confirms. restPositions keeps each cap's unpressed local position for ReleaseCap.
        /// </summary>
        private readonly Dictionary<Transform,int> controls = new Dictionary<Transform,int>();
        private readonly Dictionary<Transform,Vector3> restPositions = new Dictionary<Transform,Vector3>();
        /// <summary>
        /// Every descendant by name; with duplicate names, the later visit in the depth-first walk
        /// wins.
        /// </summary>
        private readonly Dictionary<string,Transform> nodes = new Dictionary<string,Transform>();
        private readonly List<DialFlashTarget> dialFlashTargets = new List<DialFlashTarget>();
        private readonly Dictionary<Transform, Renderer[]> controlRenderers = new Dictionary<Transform, Renderer[]>();
        /// <summary>
        /// Seconds left in each cap's click glow, counting down from ControlFeedbackPulseDuration
        /// to zero.
        /// </summary>
        private readonly Dictionary<Transform, float> controlPulseRemaining = new Dictionary<Transform, float>();
        /// <summary>
        /// Shared material arrays as they were before PrepareControlMaterials swapped in
        /// emission-enabled copies; OnDestroy restores them.
        /// </summary>
        private readonly Dictionary<Renderer, Material[]> originalControlMaterials = new Dictionary<Renderer, Material[]>();
        private readonly PointerRaycastBuffer pointerRaycastBuffer = new PointerRaycastBuffer();
        private readonly List<Material> runtimeControlMaterials = new List<Material>();
        /// <summary>
        /// held is the cap pressed and visually sunk, and hovered is the cap under the idle
        /// pointer; hovered stays null while a cap is held.
        /// </summary>
        private Transform hinge, bolt, held, hovered;
        private Quaternion closedRotation;
        private Vector3 openAxis, dialAxis, boltStart, boltEnd, buttonNormal;
        private Transform panel;
        private MaterialPropertyBlock dialFlashBlock, controlFeedbackBlock;
        /// <summary>
        /// releasing marks an accepted unlock in progress; cancelled marks a press that drifted too
        /// far to count as a click.
        /// </summary>
        private bool releasing, opened, cancelled;
        /// <summary>
        /// attemptPending arms the wrong-code timer and failureResetting blocks input during the
        /// flash. endingClosed is set after the closing animation and is never cleared here, so it
        /// locks the vault for good.
        /// </summary>
        private bool attemptPending, failureResetting, endingClosed;
        private bool vaultWheelLoopActive;
        /// <summary>
        /// Bit n is set when dial n has been stepped since the last match, failure or debug unlock;
        /// all six bits set (63) arms the wrong-code check.
        /// </summary>
        private int touchedDialMask;
        /// <summary>
        /// While false, an accepted unlock stays in its releasing state with the bolt and hatch
        /// held still.
        /// </summary>
        private bool openingAuthorized = true;
        public bool ProgressionReady { get; private set; }
        public bool IsOpen => opened;
        public bool IsClosing { get; private set; }
        private Vector2 down;
        /// <summary>
        /// elapsed times the opening sequence and closingElapsed the closing one; keyTravel is how
        /// far a pressed cap sinks.
        /// </summary>
        private float elapsed, closingElapsed, keyTravel, wrongAttemptIdle, failureFeedbackElapsed;
        private float vaultWheelLoopIdleElapsed;
        private const float VaultWheelLoopIdleSeconds = 0.45f;
        private const float VaultAudioLoopFadeSeconds = 0.12f;
        private const float VaultBoltDuration = 0.2f;
        private const float HatchOpenDuration = 1.65f;
        private const float HatchCloseDuration = 0.9f;
        private const float HatchOpenAngle = 106f;
        private const float WrongAttemptIdleSeconds = 0.65f;
        private const float WrongFeedbackDuration = 1.2f;
        private const float WrongDialFlashFrequency = 6f;
        private const float UnlockDialSpeed = 360f;
        private const float VaultButtonPressDepthFraction = 0.12f;
        private const float ControlFeedbackPulseDuration = 0.34f;
        /// <summary>
        /// Cap glow colours: pale blue for hover, press and click pulses, and green on every cap
        /// once the hatch is open.
        /// </summary>
        private static readonly Color ControlFeedbackColor = new Color(0.72f, 0.88f, 0.92f, 1f);
        private static readonly Color CompletionFeedbackColor = new Color(0.03f, 1f, 0.10f, 1f);
        private static readonly int BaseColorProperty = Shader.PropertyToID("_BaseColor");
        private static readonly int LegacyColorProperty = Shader.PropertyToID("_Color");
        private static readonly int EmissionColorProperty = Shader.PropertyToID("_EmissionColor");
        private static readonly Color WrongCodeColor = new Color(1f, 0.06f, 0.035f, 1f);

        /// <summary>
        /// Also confirms at once if the dials already show the code, so a code entered while
        /// progression was not ready unlocks as soon as it becomes ready.
        /// </summary>
        public void SetProgressionReady(bool ready)
        {
            ProgressionReady = ready;
            if (ProgressionReady && DigitsMatchCode())
                Confirm();
        }

        public void SetOpeningAuthorized(bool authorized) { openingAuthorized = authorized; }

        /// <summary>
        /// Sets every digit to the code and each target to digit times 36 degrees (a 4 gives 144),
        /// then calls TryBeginUnlock directly, skipping the ProgressionReady check in Confirm. Only
        /// the targets change, so the dials rotate to those angles before Advance lets the bolt and
        /// hatch move.
        /// </summary>
        public void DebugUnlockForEnding()
        {
            if (IsClosing || endingClosed) return;
            for (int index = 0; index < digits.Length; index++)
            {
                digits[index] = "458292"[index] - '0';
                target[index] = digits[index] * 36f;
            }
            attemptPending = false;
            touchedDialMask = 0;
            TryBeginUnlock();
        }

        /// <summary>
        /// Works only from the fully open state and starts the closing animation in Advance;
        /// pointer input stops because Update checks IsClosing.
        /// </summary>
        public void BeginClosingForEnding()
        {
            if (!opened || IsClosing || endingClosed) return;
            IsClosing = true;
            closingElapsed = 0f;
            attemptPending = false;
            StopVaultWheelLoop();
            PlayAudio(WorkshopAudioCue.VaultDoorClose);
            CancelPointer();
        }

        /// <summary>
        /// Compares each dial's digit with the matching character of the code string, converted to
        /// a number by subtracting '0'.
        /// </summary>
        private bool DigitsMatchCode()
        {
            for (int index = 0; index < digits.Length; index++)
                if (digits[index] != "458292"[index] - '0') return false;
            return true;
        }

        /// <summary>
        /// HatchPivot is checked, and the component disables itself when it is missing. The other
        /// required names (HatchRight, HatchOutward, MovingHatch, the dial markers, Dial_1 to 6,
        /// VaultUp_ and VaultDown_1 to 6) are read with the indexer, which throws if a name is
        /// absent. LatchBolt with BoltRetracted, and VaultConfirm, are optional.
        /// </summary>
        private void Awake()
        {
            // Recreates any event left null so later Invoke calls need no null check.
            if (onOpened == null) onOpened = new UnityEvent();
            if (onUnlockStarted == null) onUnlockStarted = new UnityEvent();
            if (onIncorrectCode == null) onIncorrectCode = new UnityEvent();
            for (int i=0;i<transform.childCount;i++) RegisterTree(transform.GetChild(i));
            dialFlashBlock = new MaterialPropertyBlock();
            controlFeedbackBlock = new MaterialPropertyBlock();
            if (!nodes.TryGetValue("HatchPivot", out hinge)) { Debug.LogError("Attach VesperVault to the assembled calculator cube.", this); enabled=false; return; }
            closedRotation=hinge.localRotation;
            var parent = hinge.parent;
            // The hinge axis is the cross product of the vectors from the hinge to the HatchRight
            // and HatchOutward markers, all taken in the hinge parent's space, which is the space
            // localRotation uses.
            Vector3 side = parent.InverseTransformPoint(nodes["HatchRight"].position)-hinge.localPosition;
            Vector3 outward = parent.InverseTransformPoint(nodes["HatchOutward"].position)-hinge.localPosition;
            openAxis = Vector3.Cross(side,outward).normalized;
            panel=nodes["MovingHatch"];
            // Dial markers are measured in MovingHatch space: dials turn about the normal of the
            // plane through the zero and one markers, and caps sink against the zero direction
            // when pressed.
            Vector3 axisPoint=panel.InverseTransformPoint(nodes["DialAxisCenter"].position);
            Vector3 zero=panel.InverseTransformPoint(nodes["DialZeroNormal"].position)-axisPoint;
            Vector3 one=panel.InverseTransformPoint(nodes["DialOneNormal"].position)-axisPoint;
            dialAxis=Vector3.Cross(one,zero).normalized; buttonNormal=zero.normalized;
            // Without both bolt nodes the bolt is skipped; boltEnd is converted into the bolt
            // parent's space so it can be assigned as localPosition.
            if (nodes.TryGetValue("LatchBolt", out bolt)&&nodes.TryGetValue("BoltRetracted", out Transform end)) { boltStart=bolt.localPosition; boltEnd=bolt.parent.InverseTransformPoint(end.position); }
            else bolt=null;
            // A pressed cap sinks by 12 percent of the spacing between the first two up caps; with
            // 0.05 units between them, it sinks 0.006.
            keyTravel = Vector3.Distance(nodes["VaultUp_1"].localPosition, nodes["VaultUp_2"].localPosition) * VaultButtonPressDepthFraction;
            for (int i=0;i<6;i++)
            {
                dials[i]=nodes["Dial_"+(i+1)]; rests[i]=dials[i].localRotation;
                CacheDialFlashTargets(dials[i]);
                // Up caps get commands 1 to 6 and down caps -1 to -6, so the sign gives the
                // direction and the magnitude minus one gives the dial index.
                AddControl(nodes["VaultUp_"+(i+1)], i+1); AddControl(nodes["VaultDown_"+(i+1)], -i-1);
            }
            if (nodes.TryGetValue("VaultConfirm", out Transform confirm)) AddControl(confirm, 0);
        }

        /// <summary>
        /// Records every renderer slot under a dial that has _BaseColor (else _Color) and/or
        /// _EmissionColor, with its original values, so ApplyDialFlash can blend from them; slots
        /// with none of these are skipped.
        /// </summary>
        private void CacheDialFlashTargets(Transform dial)
        {
            foreach (Renderer renderer in dial.GetComponentsInChildren<Renderer>(true))
            {
                Material[] materials = renderer.sharedMaterials;
                for (int materialIndex = 0; materialIndex < materials.Length; materialIndex++)
                {
                    Material material = materials[materialIndex];
                    if (material == null) continue;
                    int colorProperty = material.HasProperty(BaseColorProperty)
                        ? BaseColorProperty : material.HasProperty(LegacyColorProperty) ? LegacyColorProperty : -1;
                    bool hasEmission = material.HasProperty(EmissionColorProperty);
                    if (colorProperty < 0 && !hasEmission) continue;
                    dialFlashTargets.Add(new DialFlashTarget
                    {
                        renderer = renderer,
                        materialIndex = materialIndex,
                        colorProperty = colorProperty,
                        originalColor = colorProperty >= 0 ? material.GetColor(colorProperty) : Color.white,
                        hasEmission = hasEmission,
                        originalEmission = hasEmission ? material.GetColor(EmissionColorProperty) : Color.black
                    });
                }
            }
        }

        /// <summary>
        /// Depth-first walk that adds this transform and all its descendants to nodes.
        /// </summary>
        private void RegisterTree(Transform node) { nodes[node.name]=node; foreach(Transform child in node) RegisterTree(child); }
        /// <summary>
        /// Registers a cap for picking and glow. A cap without a collider gets a BoxCollider sized
        /// to its mesh bounds, which requires a MeshFilter, so that Hit's raycast can reach it.
        /// </summary>
        private void AddControl(Transform cap,int command)
        {
            controls[cap]=command; restPositions[cap]=cap.localPosition;
            var renderers = cap.GetComponentsInChildren<Renderer>(true);
            controlRenderers[cap] = renderers;
            controlPulseRemaining[cap] = 0f;
            for (int renderIndex = 0; renderIndex < renderers.Length; renderIndex++)
                PrepareControlMaterials(renderers[renderIndex]);
            if (cap.GetComponent<Collider>()==null) { var bounds=cap.GetComponent<MeshFilter>().sharedMesh.bounds; var col=cap.gameObject.AddComponent<BoxCollider>(); col.center=bounds.center; col.size=bounds.size; }
        }

        /// <summary>
        /// Emission from a property block depends on the _EMISSION keyword in Unity's standard lit
        /// shaders, so each slot with an emission property but the keyword off is replaced by a
        /// copy with the keyword enabled and emission black. Slots that already have the keyword
        /// keep the shared material, and the renderer is recorded for restore only when something
        /// was swapped.
        /// </summary>
        private void PrepareControlMaterials(Renderer renderer)
        {
            if (renderer == null) return;
            Material[] original = renderer.sharedMaterials;
            Material[] prepared = (Material[])original.Clone();
            bool changed = false;
            for (int index = 0; index < prepared.Length; index++)
            {
                Material source = prepared[index];
                if (source == null || !source.HasProperty(EmissionColorProperty)) continue;
                if (source.IsKeywordEnabled("_EMISSION")) continue;
                var instance = new Material(source) { name = source.name + " (sanctum control feedback)" };
                instance.EnableKeyword("_EMISSION");
                instance.SetColor(EmissionColorProperty, Color.black);
                prepared[index] = instance;
                runtimeControlMaterials.Add(instance);
                changed = true;
            }
            if (!changed) return;
            originalControlMaterials[renderer] = original;
            renderer.sharedMaterials = prepared;
        }

        /// <summary>
        /// Ignored during an unlock, a wrong-code reset or the ending, for an index outside 0-5, or
        /// for a zero direction. Only the sign of direction counts: the digit wraps with +10 before
        /// the modulo, so 9 stepped up gives 0 and 0 stepped down gives 9, while the target angle
        /// moves 36 degrees without wrapping.
        /// </summary>
        public void StepDial(int position,int direction)
        {
            if (releasing || failureResetting || IsClosing || endingClosed || position<0||position>=6||direction==0) return;
            // Each step restarts the wheel loop's idle timer, so the loop keeps playing while
            // stepping continues.
            StartVaultWheelLoop();
            vaultWheelLoopIdleElapsed = 0f;
            PlayAudio(WorkshopAudioCue.VaultLock);
            int sign=direction>0?1:-1;
            digits[position]=(digits[position]+sign+10)%10;
            target[position]+=sign*36f;
            touchedDialMask |= 1 << position;
            // A match confirms at once, so a wrong-entry check only arms after all six dials have
            // been stepped without matching.
            if (DigitsMatchCode()) { attemptPending=false; touchedDialMask=0; Confirm(); }
            else if (touchedDialMask == (1 << digits.Length) - 1) { attemptPending=true; wrongAttemptIdle=0f; }
        }

        /// <summary>
        /// Starts the loop once per burst of stepping; Update stops it after
        /// VaultWheelLoopIdleSeconds without a step.
        /// </summary>
        private void StartVaultWheelLoop()
        {
            if (vaultWheelLoopActive) return;
            vaultWheelLoopActive = true;
            vaultWheelLoopIdleElapsed = 0f;
            WorkshopAudioManager audio = WorkshopAudioManager.Instance;
            if (audio != null) audio.StartLoop(VaultWheelLoopKey, WorkshopAudioCue.VaultWheelLoop, VaultAudioLoopFadeSeconds);
        }

        private void StopVaultWheelLoop()
        {
            if (!vaultWheelLoopActive) return;
            WorkshopAudioManager audio = WorkshopAudioManager.Instance;
            if (audio != null) audio.StopLoop(VaultWheelLoopKey, VaultAudioLoopFadeSeconds);
            vaultWheelLoopActive = false;
            vaultWheelLoopIdleElapsed = 0f;
        }

        private void PlayAudio(WorkshopAudioCue cue)
        {
            WorkshopAudioManager audio = WorkshopAudioManager.Instance;
            if (audio != null) audio.PlayOneShotAtPosition(cue, transform.position);
        }

        /// <summary>
        /// Including the instance ID gives each vault its own loop, so one vault's stop does not
        /// end another's sound.
        /// </summary>
        private string VaultWheelLoopKey { get { return "vesper-vault-wheel-" + GetInstanceID(); } }

        /// <summary>
        /// Starts the unlock only from a closed, idle state with the dials showing the code. It
        /// sets releasing, which blocks further input, and Advance then carries out the bolt and
        /// hatch motion.
        /// </summary>
        private bool TryBeginUnlock()
        {
            if (releasing || opened || IsClosing || endingClosed || !DigitsMatchCode()) return false;
            releasing=true;
            StopVaultWheelLoop();
            PlayAudio(WorkshopAudioCue.VaultUnlock);
            onUnlockStarted.Invoke();
            return true;
        }

        /// <summary>
        /// Entry point for the confirm cap; returns false and does nothing until ProgressionReady
        /// is set.
        /// </summary>
        public bool Confirm() => ProgressionReady && TryBeginUnlock();
        /// <summary>
        /// Order each frame: pointer input (only while no unlock, reset or ending is running), cap
        /// glow, the wheel-loop idle stop, the wrong-code idle timer, then dial and hatch motion in
        /// Advance.
        /// </summary>
        private void Update()
        {
            if(readMouse&&!releasing&&!failureResetting&&!IsClosing&&!endingClosed) ReadPointer(); else hovered=null;
            UpdateControlFeedback(Time.deltaTime);
            if (vaultWheelLoopActive)
            {
                vaultWheelLoopIdleElapsed += Time.deltaTime;
                if (vaultWheelLoopIdleElapsed >= VaultWheelLoopIdleSeconds) StopVaultWheelLoop();
            }
            // Once all six dials have been stepped without a match, 0.65 seconds with no further
            // step starts the wrong-code feedback; each step in the meantime restarts this timer.
            if (attemptPending && !releasing && !failureResetting)
            {
                wrongAttemptIdle += Time.deltaTime;
                if (wrongAttemptIdle >= WrongAttemptIdleSeconds) BeginWrongCodeFeedback();
            }
            Advance(Time.deltaTime);
        }

        /// <summary>
        /// Computes one glow level per cap, in priority order: 1 for every cap once the hatch is
        /// open, 1 for the held cap, 0.48 for the hovered cap, and otherwise the fraction of the
        /// click pulse left (0.17 seconds of 0.34 gives 0.5). Base colour blends toward the glow
        /// colour by up to 68 percent, and emission is the glow colour times the level times 1.8,
        /// or times 9 once open.
        /// </summary>
        private void UpdateControlFeedback(float deltaTime)
        {
            foreach (Transform cap in controls.Keys)
            {
                float remaining = Mathf.Max(0f, controlPulseRemaining[cap] - deltaTime);
                controlPulseRemaining[cap] = remaining;
                bool completed = opened;
                float feedback = completed ? 1f
                    : held == cap ? 1f
                    : hovered == cap ? 0.48f
                    : remaining / ControlFeedbackPulseDuration;
                Color feedbackColor = completed ? CompletionFeedbackColor : ControlFeedbackColor;
                float emissionScale = completed ? 9f : 1.8f;
                foreach (Renderer renderer in controlRenderers[cap])
                {
                    if (renderer == null) continue;
                    Material[] materials = renderer.sharedMaterials;
                    for (int materialIndex = 0; materialIndex < materials.Length; materialIndex++)
                    {
                        Material material = materials[materialIndex];
                        if (material == null) continue;
                        // A level of zero clears the slot's property block so the material shows
                        // unmodified.
                        if (feedback <= 0f)
                        {
                            renderer.SetPropertyBlock(null, materialIndex);
                            continue;
                        }
                        controlFeedbackBlock.Clear();
                        renderer.GetPropertyBlock(controlFeedbackBlock, materialIndex);
                        int colorProperty = material.HasProperty(BaseColorProperty) ? BaseColorProperty
                            : material.HasProperty(LegacyColorProperty) ? LegacyColorProperty : -1;
                        if (colorProperty >= 0)
                            controlFeedbackBlock.SetColor(colorProperty, Color.Lerp(material.GetColor(colorProperty), feedbackColor, feedback * 0.68f));
                        if (material.HasProperty(EmissionColorProperty))
                            controlFeedbackBlock.SetColor(EmissionColorProperty, feedbackColor * (feedback * emissionScale));
                        renderer.SetPropertyBlock(controlFeedbackBlock, materialIndex);
                    }
                }
            }
        }

        /// <summary>
        /// Starts a full-length glow pulse on a registered cap; UpdateControlFeedback counts it
        /// down.
        /// </summary>
        private void PulseControl(Transform cap)
        {
            if (cap != null && controlPulseRemaining.ContainsKey(cap))
                controlPulseRemaining[cap] = ControlFeedbackPulseDuration;
        }

        /// <summary>
        /// Resets the entry: digits go to zero, and each target goes to the multiple of 360 degrees
        /// nearest the dial's current angle. A dial at 500 degrees turns back to 360 and one at 560
        /// turns on to 720; both show 0. The touched mask is cleared later, in
        /// FinishWrongCodeFeedback.
        /// </summary>
        private void BeginWrongCodeFeedback()
        {
            attemptPending = false;
            failureResetting = true;
            wrongAttemptIdle = 0f;
            failureFeedbackElapsed = 0f;
            PlayAudio(WorkshopAudioCue.VaultLock);
            PlayAudio(WorkshopAudioCue.VaultWrongCode);
            for (int index = 0; index < digits.Length; index++)
            {
                digits[index] = 0;
                target[index] = Mathf.Round(current[index] / UnlockDialSpeed) * UnlockDialSpeed;
            }
            onIncorrectCode.Invoke();
        }

        /// <summary>
        /// Flash strength fades linearly to zero over 1.2 seconds while pulsing at 6 Hz between 0.1
        /// and 1 of that envelope; it starts at 0.55.
        /// </summary>
        private void UpdateWrongCodeFeedback(float deltaTime)
        {
            failureFeedbackElapsed += deltaTime;
            float progress = Mathf.Clamp01(failureFeedbackElapsed / WrongFeedbackDuration);
            float strength = (1f - progress) * (0.55f + 0.45f * Mathf.Sin(failureFeedbackElapsed * WrongDialFlashFrequency * Mathf.PI * 2f));
            ApplyDialFlash(strength);
        }

        /// <summary>
        /// Blends each recorded slot's original colour and emission toward red, with emission
        /// reaching at most 45 percent of it; a strength of zero or less removes the blocks
        /// instead.
        /// </summary>
        private void ApplyDialFlash(float strength)
        {
            if (dialFlashBlock == null) return;
            for (int index = 0; index < dialFlashTargets.Count; index++)
            {
                DialFlashTarget target = dialFlashTargets[index];
                if (target.renderer == null) continue;
                if (strength <= 0f)
                {
                    target.renderer.SetPropertyBlock(null, target.materialIndex);
                    continue;
                }
                target.renderer.GetPropertyBlock(dialFlashBlock, target.materialIndex);
                if (target.colorProperty >= 0)
                    dialFlashBlock.SetColor(target.colorProperty, Color.Lerp(target.originalColor, WrongCodeColor, strength));
                if (target.hasEmission)
                    dialFlashBlock.SetColor(EmissionColorProperty, Color.Lerp(target.originalEmission, WrongCodeColor * 0.45f, strength));
                target.renderer.SetPropertyBlock(dialFlashBlock, target.materialIndex);
            }
        }

        /// <summary>
        /// Snaps every dial to its target, removes the flash and re-enables input. Advance calls it
        /// once the dials have settled and the flash has run its 1.2 seconds; OnDisable calls it
        /// mid-flash.
        /// </summary>
        private void FinishWrongCodeFeedback()
        {
            for (int index = 0; index < current.Length; index++)
            {
                current[index] = target[index];
                dials[index].localRotation = Quaternion.AngleAxis(current[index], dialAxis) * rests[index];
            }
            ApplyDialFlash(0f);
            touchedDialMask = 0;
            failureResetting = false;
            failureFeedbackElapsed = 0f;
        }

        /// <summary>
        /// One renderer material slot under a dial, with the colour property it uses (-1 when none)
        /// and its original colour and emission.
        /// </summary>
        private sealed class DialFlashTarget
        {
            public Renderer renderer;
            public int materialIndex;
            public int colorProperty;
            public Color originalColor;
            public bool hasEmission;
            public Color originalEmission;
        }

        /// <summary>
        /// Dials turn toward their targets at 360 degrees per second; MoveTowards lands exactly on
        /// the target, so complete is true only once every dial has arrived. The wrong-code reset
        /// and the closing animation each take over the frame and return early.
        /// </summary>
        private void Advance(float dt)
        {
            bool complete=true;
            for(int i=0;i<dials.Length;i++) { current[i]=Mathf.MoveTowards(current[i],target[i],UnlockDialSpeed*dt); dials[i].localRotation=Quaternion.AngleAxis(current[i],dialAxis)*rests[i]; complete &= current[i]==target[i]; }
            if (failureResetting) { UpdateWrongCodeFeedback(dt); if (complete && failureFeedbackElapsed >= WrongFeedbackDuration) FinishWrongCodeFeedback(); return; }
            // Closing runs over 0.9 seconds: the bolt slides back out and the hatch eases from 106
            // degrees to closed. At the end both snap to the closed pose and endingClosed is set.
            if (IsClosing) {
                closingElapsed+=dt; float c=Mathf.Clamp01(closingElapsed/HatchCloseDuration), lidc=Mathf.SmoothStep(0,1,c);
                if(bolt!=null) bolt.localPosition=Vector3.Lerp(boltEnd,boltStart,lidc);
                hinge.localRotation=Quaternion.AngleAxis(Mathf.Lerp(HatchOpenAngle,0,lidc),openAxis)*closedRotation;
                if(c>=1) { if(bolt!=null) bolt.localPosition=boltStart; hinge.localRotation=closedRotation; opened=false; IsClosing=false; endingClosed=true; }
                return;
            }
            // Opening waits until the dials have finished turning, an unlock is running, the hatch
            // is not yet open and opening is authorized.
            if(!complete||!releasing||opened||!openingAuthorized) return;
            elapsed+=dt;
            // SmoothStep clamps its input, so the bolt reaches boltEnd after 0.2 seconds and then
            // holds.
            if(bolt!=null) bolt.localPosition=Vector3.Lerp(boltStart,boltEnd,Mathf.SmoothStep(0,1,elapsed/VaultBoltDuration));
            // The hatch swings only after the bolt: progress starts at elapsed 0.2 and reaches 1
            // at 1.85, easing the angle up to 106 degrees.
            float progress=Mathf.Clamp01((elapsed-VaultBoltDuration)/HatchOpenDuration), lid=HatchOpenAngle*Mathf.SmoothStep(0,1,progress);
            hinge.localRotation=Quaternion.AngleAxis(lid,openAxis)*closedRotation;
            // Setting opened stops later frames at the check above, so the open sound and onOpened
            // run once.
            if(elapsed>=0.2f+HatchOpenDuration) { opened=true; PlayAudio(WorkshopAudioCue.VaultDoorOpen); onOpened.Invoke(); }
        }

        /// <summary>
        /// A press sinks the cap under the pointer and records where it started. Moving 6 pixels or
        /// more (squared distance 36) cancels it, and a release counts only if the press was not
        /// cancelled and the pointer is still over the same cap. The local releasing here means the
        /// mouse button was released this frame.
        /// </summary>
        private void ReadPointer()
        {
            if(Mouse.current==null) { hovered=null; return; }
            Vector2 position=Mouse.current.position.ReadValue();
            bool pressing=Mouse.current.leftButton.wasPressedThisFrame, releasing=Mouse.current.leftButton.wasReleasedThisFrame;
            Transform previousHovered = hovered;
            hovered=held==null?Hit(position):null;
            // Plays the hover sound only when the pointer moves onto a different cap.
            if (hovered != null && hovered != previousHovered) PlayAudio(WorkshopAudioCue.CubeInteractableHover);
            if(pressing) { ReleaseCap(); held=Hit(position); down=position; cancelled=false; if(held!=null) held.localPosition=restPositions[held]-buttonNormal*keyTravel; }
            if(held==null) return;
            if((position-down).sqrMagnitude>=36) cancelled=true;
            if(!releasing) return;
            Transform released=held; int command=controls[released]; ReleaseCap();
            if(!cancelled&&Hit(position)==released)
            {
                PlayAudio(WorkshopAudioCue.CubeInteractableClick);
                PulseControl(released);
                // Command 0 confirms; otherwise a command such as -3 steps dial index 2 down.
                if(command==0) Confirm(); else StepDial(Mathf.Abs(command)-1,command);
            }
        }

        /// <summary>
        /// Returns the nearest hit whose collider sits on a registered cap's own transform; hits on
        /// other colliders are skipped rather than blocking, and triggers are ignored.
        /// </summary>
        private Transform Hit(Vector2 pos)
        {
            Camera cam=inputCamera!=null?inputCamera:Camera.main; if(cam==null) return null;
            Ray ray=cam.ScreenPointToRay(pos);
            int count=pointerRaycastBuffer.Cast(ray, Mathf.Infinity, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            float closest=float.PositiveInfinity;
            Transform hit=null;
            for(int i=0;i<count;i++)
            {
                RaycastHit candidate=pointerRaycastBuffer[i];
                if(candidate.collider==null||candidate.distance>=closest) continue;
                Transform transform=candidate.collider.transform; if(!controls.ContainsKey(transform)) continue;
                closest=candidate.distance; hit=transform;
            }
            return hit;
        }

        /// <summary>
        /// Returns the held cap to its rest position.
        /// </summary>
        private void ReleaseCap() { if(held!=null) held.localPosition=restPositions[held]; held=null; }
        /// <summary>
        /// Lets outside code drop any press or hover in progress without triggering a command.
        /// </summary>
        public void CancelPointer() { cancelled=false; down=Vector2.zero; hovered=null; ReleaseCap(); }

        /// <summary>
        /// Stops the loop, releases caps, finishes or clears the dial flash, and removes property
        /// blocks from every cap slot, so nothing is left half-applied while disabled.
        /// </summary>
        private void OnDisable()
        {
            StopVaultWheelLoop();
            CancelPointer();
            if (failureResetting) FinishWrongCodeFeedback();
            else ApplyDialFlash(0f);
            foreach (KeyValuePair<Transform, Renderer[]> entry in controlRenderers)
            {
                Renderer[] renderers = entry.Value;
                for (int index = 0; index < renderers.Length; index++)
                    if (renderers[index] != null)
                        for (int slot = 0; slot < renderers[index].sharedMaterials.Length; slot++) renderers[index].SetPropertyBlock(null, slot);
            }
        }

        /// <summary>
        /// Puts the original shared materials back on swapped renderers and destroys the runtime
        /// copies made in PrepareControlMaterials.
        /// </summary>
        private void OnDestroy()
        {
            foreach (KeyValuePair<Renderer, Material[]> entry in originalControlMaterials)
                if (entry.Key != null) entry.Key.sharedMaterials = entry.Value;
            for (int index = 0; index < runtimeControlMaterials.Count; index++)
                if (runtimeControlMaterials[index] != null) Destroy(runtimeControlMaterials[index]);
            runtimeControlMaterials.Clear();
        }
    }
}
