/*
 * Runs a three-lever routing puzzle. Awake finds the assembly's child transforms by name, adds hit
 * colliders to the levers and the confirm button, and draws a random sequence of three distinct
 * 3-bit targets. Each lever owns one bit of mask: ReadPointer turns mouse drags into bit changes
 * and Toggle flips a bit directly. Submit compares mask with the current stage's target, advancing
 * on a match and redrawing the whole sequence on a miss. Each frame, Update reads the pointer,
 * then lights the hovered or pressed controls, then calls Advance. Advance eases the levers,
 * presses the confirm button, animates the stage lamps and, once every stage passes, swings the
 * register open.
 */
using System.Collections.Generic;
using CysaVik;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;

namespace Vesper
{
    [DisallowMultipleComponent]
    public sealed class VesperRouting : MonoBehaviour
    {
        /// <summary>
        /// When false, new presses and hover are ignored, but a press already held keeps being
        /// tracked until release, because Update still calls ReadPointer while pressed is set.
        /// </summary>
        public bool readMouse = true;
        /// <summary>
        /// Hit and BeginLeverDrag fall back to Camera.main when this is left unassigned.
        /// </summary>
        public Camera inputCamera;
        /// <summary>
        /// Invoked once, from Submit, on the call that completes the last stage.
        /// </summary>
        public UnityEvent onSolved = new UnityEvent();
        public UnityEvent onFailed = new UnityEvent();

        private readonly Transform[] levers = new Transform[3];
        private readonly Quaternion[] upperRest = new Quaternion[3];
        private readonly Renderer[] high = new Renderer[3];
        private readonly Renderer[] low = new Renderer[3];
        private readonly Renderer[] lamps = new Renderer[3];
        private readonly Renderer[][] leverRenderers = new Renderer[3][];
        /// <summary>
        /// Target mask for each stage. Values come from 1 to 6, so neither all levers up nor all
        /// levers down is ever a target, and the three values are distinct.
        /// </summary>
        private readonly int[] sequence = new int[3];
        private readonly PointerRaycastBuffer pointerRaycastBuffer = new PointerRaycastBuffer();
        /// <summary>
        /// Remaining highlight time per control: indices 0 to 2 are levers and index 3 is the
        /// confirm button, matching the command values in commands.
        /// </summary>
        private readonly float[] controlPulseRemaining = new float[4];
        /// <summary>
        /// Seconds since the detent wobble started, per lever; zero means no wobble is running.
        /// </summary>
        private readonly float[] leverKickTime = new float[3];
        private readonly float[] leverKickDirection = new float[3];
        /// <summary>
        /// Materials cloned by PrepareControlRenderers; OnDestroy destroys them.
        /// </summary>
        private readonly List<Material> runtimeFeedbackMaterials = new List<Material>();
        /// <summary>
        /// Maps each added hit collider to its command: lever index 0 to 2, or ConfirmCommand for
        /// the button. Each lever has two entries, tip and grip.
        /// </summary>
        private readonly Dictionary<Collider, int> commands = new Dictionary<Collider, int>();
        private Renderer[] confirmRenderers;
        /// <summary>
        /// One bit per lever, bit i for lever i. A set bit holds the lever at its rest angle and a
        /// clear bit holds it thrown by LeverThrowDegrees; 7 means all three at rest.
        /// </summary>
        private int mask = 7;
        /// <summary>
        /// Command indices as in commands, with -1 meaning none.
        /// </summary>
        private int pressed = -1, hovered = -1;
        private MaterialPropertyBlock resultFlashBlock;
        private MaterialPropertyBlock controlFeedbackBlock;
        private PipPixelScreen display;
        private Transform panel, hinge, test;
        private Quaternion closed;
        private Vector3 up, outward, leverAxis, hingeAxis, testRest;
        private int completed;
        private const float RegisterOpenDuration = 0.72f;
        private const float RegisterOpenAngle = 106.0f;
        private float openElapsed;
        private bool dragged;
        /// <summary>
        /// Seconds the confirm button stays visually pressed after Submit, counted down in Advance.
        /// </summary>
        private float pulse;
        private float testPressStrength;
        private float testPressVelocity;
        /// <summary>
        /// ConfirmPressTravel scaled by the assembly size measured in Awake.
        /// </summary>
        private float confirmPressTravel;
        private bool resultFlashActive;
        private float resultFlashRemaining;
        private Color resultFlashColor;
        private static readonly int BaseColorProperty = Shader.PropertyToID("_BaseColor");
        private static readonly int LegacyColorProperty = Shader.PropertyToID("_Color");
        private static readonly int EmissionColorProperty = Shader.PropertyToID("_EmissionColor");
        private static readonly Color WrongRouteColor = new Color(1.0f, 0.035f, 0.015f, 1.0f);
        private static readonly Color IdleRouteColor = new Color(0.06f, 0.28f, 0.78f, 1.0f);
        private static readonly Color CorrectRouteColor = new Color(0.035f, 1.0f, 0.12f, 1.0f);
        private static readonly Color ControlFeedbackColor = new Color(0.08f, 0.80f, 1.0f, 1.0f);
        private static readonly Color ControlHoverColor = new Color(0.72f, 0.78f, 0.82f, 1.0f);
        private static readonly Color RedTipHoverColor = new Color(1.0f, 0.58f, 0.38f, 1.0f);
        private static readonly Color RedTipPressColor = new Color(1.0f, 0.12f, 0.025f, 1.0f);

        /// <summary>
        /// down is the screen position where the current press began; leverDragDirection and
        /// leverDragDistance are the on-screen path and pixel length of a full throw.
        /// </summary>
        private Vector2 down, leverDragDirection;
        private float leverDragDistance;
        private float leverStartAngle, leverDragAngle;
        private float leverLength;
        private const float PointerDeadzonePixels = 6.0f, MinimumLeverThrowPixels = 48.0f;
        private const float LeverThrowDegrees = 90.0f, LeverCommitThresholdDegrees = 55.0f;
        private const float LeverHandleLength = 0.219f;
        private const int ConfirmCommand = 3;
        private const float LeverDetentImpulseDegrees = 11.0f, LeverDetentDecay = 11.0f;
        private const float LeverDetentFrequency = 25.0f, LeverDetentDuration = 0.42f;
        private const float LeverSettleResponse = 18.0f;
        private const float ResultFlashDuration = 0.78f;
        private const float ControlPulseDuration = 0.32f;
        private const float ConfirmPressTravel = 0.015f;
        private const float ConfirmPressEaseIn = 0.035f;
        private const float ConfirmPressEaseOut = 0.095f;

        /// <summary>
        /// True once all three stages are matched; completed never exceeds sequence.Length because
        /// Submit returns early when solved.
        /// </summary>
        public bool IsSolved => completed == sequence.Length;
        public int CompletedStages => completed;
        /// <summary>
        /// Indexes every child transform by name, including inactive ones, and a later duplicate
        /// name overwrites an earlier one. Only the two names checked first disable the component
        /// when missing; the other lookups use the indexer and throw KeyNotFoundException if
        /// absent.
        /// </summary>
        private void Awake()
        {
            resultFlashBlock = new MaterialPropertyBlock();
            controlFeedbackBlock = new MaterialPropertyBlock();
            var named = new Dictionary<string, Transform>();
            foreach (var transform in GetComponentsInChildren<Transform>(true))
                named[transform.name] = transform;
            if (!named.TryGetValue("PuzzleA", out panel) || !named.TryGetValue("RegisterPivotA", out hinge))
            { Debug.LogError("Attach VesperRouting to the cube containing the Puzzle A assembly.", this); enabled = false; return; }
            // A_LocalUp and A_LocalOut serve as direction markers, and only their local positions
            // matter. hingeAxis is perpendicular to both, and leverAxis is perpendicular to the
            // rest tip direction (up + outward) and the thrown tip direction (outward - up).
            up = named["A_LocalUp"].localPosition.normalized; outward = named["A_LocalOut"].localPosition.normalized;
            hingeAxis = Vector3.Cross(up, outward).normalized; leverAxis = Vector3.Cross((up + outward).normalized, (outward - up).normalized).normalized;
            closed = hinge.localRotation;
            test = named["RouteTest"];
            confirmRenderers = PrepareControlRenderers(test.GetComponentsInChildren<Renderer>(true));
            testRest = test.localPosition;
            // Sizes assume A_LocalUp sits 0.1 units from its parent; at 0.2 the scale is 2, so
            // leverLength becomes 0.438 and the button travel becomes 0.03.
            float controlScale = named["A_LocalUp"].localPosition.magnitude / 0.1f;
            leverLength = LeverHandleLength * controlScale;
            confirmPressTravel = ConfirmPressTravel * controlScale;

            for (int i = 0; i < levers.Length; i++)
            {
                int n = i + 1;
                levers[i] = named["LeverA_" + n];
                upperRest[i] = levers[i].localRotation;
                leverRenderers[i] = PrepareControlRenderers(levers[i].GetComponentsInChildren<Renderer>(true), true);
                high[i] = named["RouteHigh_" + n].GetComponent<Renderer>();
                low[i] = named["RouteLow_" + n].GetComponent<Renderer>();
                lamps[i] = named["RouteStage_" + n].GetComponent<Renderer>();
                // Handle tip at its visible red notch, plus a separate grip hit, all
                // parented to the animated handle.
                var tip = new GameObject("Handle hit " + n); tip.transform.SetParent(panel, false);
                // Colliders are placed in panel space first so the offsets use up and outward
                // directly; reparenting with world position kept then makes them follow the
                // lever's rotation.
                tip.transform.localPosition = levers[i].localPosition + (up + outward).normalized * (0.127f * controlScale);
                // Turns the capsule's Y axis, its default length axis, along the handle.
                tip.transform.localRotation = Quaternion.FromToRotation(Vector3.up, (up + outward).normalized);
                var capsule = tip.AddComponent<CapsuleCollider>(); capsule.radius = 0.020f * controlScale; capsule.height = 0.225f * controlScale;
                // Both the tip capsule and the grip sphere map to the same lever index, so either
                // one starts a drag.
                commands.Add(capsule, i); tip.transform.SetParent(levers[i], true);
                var grip = new GameObject("Grip hit " + n); grip.transform.SetParent(panel, false);
                grip.transform.localPosition = levers[i].localPosition + (up + outward).normalized * (LeverHandleLength * controlScale);
                grip.AddComponent<SphereCollider>().radius = 0.0415f * controlScale;
                commands.Add(grip.GetComponent<SphereCollider>(), i); grip.transform.SetParent(levers[i], true);
            }
            // The button collider matches the mesh's local bounds, so it follows the button's
            // scale and press travel.
            var button = test.gameObject.AddComponent<BoxCollider>();
            var bounds = test.GetComponent<MeshFilter>().sharedMesh.bounds;
            button.center = bounds.center; button.size = bounds.size;
            commands.Add(button, ConfirmCommand);
            // Reuses an existing PipPixelScreen on A_PixelScreen or adds one.
            var screen = named["A_PixelScreen"]; display = screen.GetComponent<PipPixelScreen>(); if (display == null) display = screen.gameObject.AddComponent<PipPixelScreen>();
            // -1 matches no target value, so the first draw has no restriction.
            BeginAttempt(-1);
        }

        /// <summary>
        /// Draws three distinct targets without replacement from 1 to 6 and resets progress.
        /// Setting mask back to 7 sends all levers to rest through Advance.
        /// </summary>
        private void BeginAttempt(int previous)
        {
            completed = 0; mask = 0b111;
            var colours = new List<int> { 1, 2, 3, 4, 5, 6 };
            for (int i = 0; i < sequence.Length; i++)
            {
                int pick = Random.Range(0, colours.Count);
                while (i == 0 && colours[pick] == previous) pick = Random.Range(0, colours.Count);
                sequence[i] = colours[pick]; colours.RemoveAt(pick);
            }
            RefreshClue();
        }

        private void RefreshClue()
        {
            // Once solved, completed equals 3 and sequence[completed] would be out of range, so
            // the final mask is shown instead.
            int required = IsSolved ? mask : sequence[completed];
            display.ShowRouting(required, completed);
            // The high and low route renderers stay hidden; only the stage lamps carry state.
            for (int i = 0; i < 3; i++) { if (high[i]) high[i].enabled = false; if (low[i]) low[i].enabled = false; lamps[i].enabled = true; }
        }

        /// <summary>
        /// Flips one lever's bit without a drag, with the same sound, highlight and wobble as a
        /// committed drag. Calls while solved or with a channel outside 0 to 2 are ignored.
        /// </summary>
        public void Toggle(int channel)
        {
            if (IsSolved || channel < 0 || channel >= 3) return;
            mask ^= 1 << channel;
            PlayAudio(WorkshopAudioCue.PowerLeverPull); controlPulseRemaining[channel] = ControlPulseDuration;
            // A newly cleared bit means the lever is heading to its thrown angle, so the wobble
            // kicks positive; a newly set bit kicks negative.
            StartLeverDetentKick(channel, (mask & (1 << channel)) == 0 ? 1.0f : -1.0f);
        }
        /// <summary>
        /// Returns true only when the current stage matched. A miss redraws the whole sequence, so
        /// a mismatch on stage two or three throws away earlier progress.
        /// </summary>
        public bool Submit()
        {
            if (IsSolved) return false;
            PlayAudio(WorkshopAudioCue.CubeInteractableClick);
            CancelPointer(); pulse = 0.28f;
            controlPulseRemaining[ConfirmCommand] = ControlPulseDuration;
            if (mask != sequence[completed])
            {
                // Passes the failed target so the new first stage differs from it.
                BeginAttempt(sequence[completed]);
                StartResultFlash(WrongRouteColor);
                PlayAudio(WorkshopAudioCue.RouteFail);
                onFailed.Invoke(); return false;
            }
            // mask is not reset between stages, so the levers stay where they are for the next
            // target.
            completed++; RefreshClue();
            StartResultFlash(CorrectRouteColor);
            if (IsSolved)
            {
                PlayAudio(WorkshopAudioCue.RouteComplete);
                onSolved.Invoke();
            }
            else PlayAudio(WorkshopAudioCue.RouteNodeConnect);
            return true;
        }
        private void Update()
        {
            // Order matters: pointer state is settled first so the highlight and lever animation
            // below use this frame's press and hover.
            if ((readMouse || pressed >= 0) && !IsSolved) ReadPointer(); else hovered = -1;
            UpdateControlFeedback();
            Advance(Time.deltaTime);
        }
        private void Advance(float dt)
        {
            // A lever being dragged is posed by DragLever instead; all other levers, and a pressed
            // lever not yet dragged, ease toward their bit's angle.
            for (int i = 0; i < 3; i++) if (pressed != i || !dragged)
            {
                float angle = (mask & (1 << i)) == 0 ? LeverThrowDegrees : 0.0f;
                // Detent wobble adds a decaying sine to the target angle: at about 0.063 s the
                // sine peaks and the offset is about 11 × 0.50 ≈ 5.5 degrees; after 0.42 s the
                // wobble stops.
                if (leverKickTime[i] > 0.0f)
                {
                    leverKickTime[i] += dt;
                    if (leverKickTime[i] >= LeverDetentDuration) leverKickTime[i] = 0.0f;
                    else angle += leverKickDirection[i] * LeverDetentImpulseDegrees
                        * Mathf.Sin(leverKickTime[i] * LeverDetentFrequency) * Mathf.Exp(-leverKickTime[i] * LeverDetentDecay);
                }
                var target = Quaternion.AngleAxis(angle, leverAxis) * upperRest[i];
                // Frame-rate independent easing: at 60 fps, 1 - e^(-0.3) ≈ 0.26 of the remaining
                // rotation is covered each frame.
                var responseT = 1.0f - Mathf.Exp(-LeverSettleResponse * dt);
                levers[i].localRotation = Quaternion.Slerp(levers[i].localRotation, target, responseT);
            }
            if (IsSolved) AnimateRegister(dt);
            pulse = Mathf.Max(0, pulse - dt);
            UpdateResultFlash(dt);
            if (!resultFlashActive) UpdateIdleLamps();
            // The button stays down while Submit's pulse runs or while it is held without being
            // dragged off.
            bool targetPressed = pulse > 0.0f || (pressed == ConfirmCommand && !dragged);
            // Eases in over 0.035 s and out over 0.095 s, so the press is quicker than the return.
            testPressStrength = Mathf.SmoothDamp(testPressStrength, targetPressed ? 1.0f : 0.0f, ref testPressVelocity,
                targetPressed ? ConfirmPressEaseIn : ConfirmPressEaseOut, Mathf.Infinity, dt);
            test.localPosition = testRest - outward * (confirmPressTravel * testPressStrength);
        }
        /// <summary>
        /// Opens the register once, over RegisterOpenDuration, with smoothstep easing; at 0.36 s, t
        /// is 0.5 and the hinge sits at 53 degrees. openElapsed is never reset, so later frames
        /// hold it fully open.
        /// </summary>
        private void AnimateRegister(float deltaTime)
        {
            openElapsed = Mathf.Min(RegisterOpenDuration, openElapsed + deltaTime);
            float t = openElapsed / RegisterOpenDuration;
            float eased = RegisterOpenAngle * Mathf.SmoothStep(0.0f, 1.0f, t);
            hinge.localRotation = Quaternion.AngleAxis(eased, hingeAxis) * closed;
        }
        private void StartLeverDetentKick(int channel, float direction)
        {
            // Any value above zero arms the wobble in Advance; zero would read as idle.
            leverKickTime[channel] = 0.0001f;
            leverKickDirection[channel] = direction;
        }
        private void StartResultFlash(Color color)
        {
            resultFlashColor = color;
            resultFlashRemaining = ResultFlashDuration;
            resultFlashActive = true;
        }
        /// <summary>
        /// While a flash runs, Advance skips the idle lamp animation. When it ends, the lamp
        /// overrides are cleared and RefreshClue runs again.
        /// </summary>
        private void UpdateResultFlash(float deltaTime)
        {
            if (!resultFlashActive) return;
            resultFlashRemaining = Mathf.Max(0.0f, resultFlashRemaining - deltaTime);
            if (resultFlashRemaining <= 0.0f)
            {
                foreach (var lamp in lamps) ClearLampFeedback(lamp);
                resultFlashActive = false;
                RefreshClue();
                return;
            }
            float elapsed = 1.0f - resultFlashRemaining / ResultFlashDuration;
            // |sin| over four half-turns gives four blinks across the flash, each ranging from
            // 0.40 to 1.0 brightness.
            float pulse = Mathf.Lerp(0.40f, 1.0f, Mathf.Abs(Mathf.Sin(elapsed * Mathf.PI * 4.0f)));
            // Fades over the last 0.22 s; with 0.11 s left, brightness is halved.
            pulse *= Mathf.Clamp01(resultFlashRemaining / 0.22f);
            for (int lampIndex = 0; lampIndex < lamps.Length; lampIndex++)
            {
                var lamp = lamps[lampIndex];
                if (lamp == null) continue;
                lamp.enabled = true;
                // HDR emission is deliberately the dominant cue so the result reads at a glance.
                SetLampFeedback(lamp, resultFlashColor * pulse, resultFlashColor * (pulse * 4.8f));
            }
        }
        /// <summary>
        /// Lamps for completed stages glow green with strong emission, while the others stay dim
        /// blue with a brief sweep. Unscaled time keeps the sweep running when the time scale is
        /// zero.
        /// </summary>
        private void UpdateIdleLamps()
        {
            float unscaledTime = Time.unscaledTime;
            for (int lampIndex = 0; lampIndex < lamps.Length; lampIndex++)
            {
                var lamp = lamps[lampIndex];
                if (lamp == null) continue;
                lamp.enabled = true;
                // The eighth power turns the sine into short peaks; emission ranges from 0.12 to
                // 0.40, and each lamp is offset by 1.7 radians.
                float sweep = 0.12f + Mathf.Pow(Mathf.Abs(Mathf.Sin(unscaledTime * 2.1f + lampIndex * 1.7f)), 8.0f) * 0.28f;
                bool placed = lampIndex < completed;
                Color color = placed ? CorrectRouteColor : IdleRouteColor * 0.22f;
                float emission = placed ? 9.0f : sweep;
                SetLampFeedback(lamp, color, color * emission);
            }
        }
        // Per-renderer property blocks leave the shared materials untouched.
        private void SetLampFeedback(Renderer lamp, Color color, Color emission)
        {
            if (lamp == null) return;
            // One property block per material slot, so every submesh of a lamp gets the same
            // override.
            var materials = lamp.sharedMaterials;
            for (int i = 0; i < materials.Length; i++)
            {
                var material = materials[i];
                if (material == null) continue;
                resultFlashBlock.Clear();
                // Reads the slot's existing overrides first, so properties set elsewhere are kept
                // and only colour and emission are replaced.
                lamp.GetPropertyBlock(resultFlashBlock, i);
                // Prefers _BaseColor, falls back to _Color, and skips the colour when neither
                // exists; emission is set only where the shader has _EmissionColor.
                int colorProperty = material.HasProperty(BaseColorProperty) ? BaseColorProperty
                    : material.HasProperty(LegacyColorProperty) ? LegacyColorProperty : -1;
                if (colorProperty >= 0) resultFlashBlock.SetColor(colorProperty, color);
                if (material.HasProperty(EmissionColorProperty)) resultFlashBlock.SetColor(EmissionColorProperty, emission);
                lamp.SetPropertyBlock(resultFlashBlock, i);
            }
        }
        /// <summary>
        /// Passing null removes each slot's override, restoring the shared material's own colours.
        /// </summary>
        private void ClearLampFeedback(Renderer lamp)
        {
            if (lamp == null) return;
            var materials = lamp.sharedMaterials;
            for (int i = 0; i < materials.Length; i++) lamp.SetPropertyBlock(null, i);
        }

        /// <summary>
        /// Returns the same array it receives. With the flag off, as for the confirm button,
        /// nothing is changed.
        /// </summary>
        private Renderer[] PrepareControlRenderers(Renderer[] renderers, bool enableLeverTipEmission = false)
        {
            // Red lever tips without emission get their own material instance with
            // emission enabled, so the feedback can light them.
            for (int rendererIndex = 0; rendererIndex < renderers.Length; rendererIndex++)
            {
                var renderer = renderers[rendererIndex];
                if (renderer == null) continue;
                // The array is edited locally and written back only when a slot was replaced.
                var materials = renderer.sharedMaterials;
                bool replacedMaterial = false;
                for (int materialIndex = 0; materialIndex < materials.Length; materialIndex++)
                {
                    var material = materials[materialIndex];
                    if (material == null) continue;
                    if (enableLeverTipEmission && IsRedTipMaterial(material)
                        && material.HasProperty(EmissionColorProperty)
                        && !material.IsKeywordEnabled("_EMISSION"))
                    {
                        // The clone keeps every setting of the source material except emission,
                        // and it is used by this renderer only.
                        var feedbackMaterial = new Material(material);
                        feedbackMaterial.name = material.name + " (routing feedback)";
                        feedbackMaterial.EnableKeyword("_EMISSION");
                        // Emission starts dark; hover and press feedback drive it.
                        if (feedbackMaterial.HasProperty(EmissionColorProperty))
                            feedbackMaterial.SetColor(EmissionColorProperty, Color.black);
                        materials[materialIndex] = feedbackMaterial;
                        runtimeFeedbackMaterials.Add(feedbackMaterial);
                        replacedMaterial = true;
                    }
                }
                if (replacedMaterial) renderer.sharedMaterials = materials;
            }
            return renderers;
        }

        /// <summary>
        /// A material counts as red if its name contains Carnelian, or if its colour's red channel
        /// exceeds 1.35 times both green and blue. For example, (0.8, 0.2, 0.1) passes, while (0.5,
        /// 0.4, 0.1) fails because 0.5 is below 0.54.
        /// </summary>
        private static bool IsRedTipMaterial(Material material)
        {
            if (material == null) return false;
            if (material.name.IndexOf("Carnelian", System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
            int colorProperty = material.HasProperty(BaseColorProperty) ? BaseColorProperty
                : material.HasProperty(LegacyColorProperty) ? LegacyColorProperty : -1;
            if (colorProperty < 0) return false;
            Color color = material.GetColor(colorProperty);
            return color.r > color.g * 1.35f && color.r > color.b * 1.35f;
        }

        /// <summary>
        /// Highlight strength per control: 1 while pressed, else the remaining pulse fraction (0.5
        /// at 0.16 s after a commit), else 0.58 while only hovered. Everything goes dark once
        /// solved.
        /// </summary>
        private void UpdateControlFeedback()
        {
            float dt = Time.deltaTime;
            for (int i = 0; i < leverRenderers.Length; i++)
            {
                controlPulseRemaining[i] = Mathf.Max(0.0f, controlPulseRemaining[i] - dt);
                float pulseStrength = controlPulseRemaining[i] / ControlPulseDuration;
                bool active = pressed == i || pulseStrength > 0.0f;
                float strength = IsSolved ? 0.0f : active ? Mathf.Max(pressed == i ? 1.0f : 0.0f, pulseStrength)
                    : hovered == i ? 0.58f : 0.0f;
                SetControlFeedback(leverRenderers[i], strength, !active && hovered == i);
            }
            controlPulseRemaining[ConfirmCommand] = Mathf.Max(0.0f, controlPulseRemaining[ConfirmCommand] - dt);
            float confirmPulse = controlPulseRemaining[ConfirmCommand] / ControlPulseDuration;
            bool confirmActive = pressed == ConfirmCommand || confirmPulse > 0.0f;
            float confirmStrength = IsSolved ? 0.0f : confirmActive ? Mathf.Max(pressed == ConfirmCommand ? 1.0f : 0.0f, confirmPulse)
                : hovered == ConfirmCommand ? 0.58f : 0.0f;
            SetControlFeedback(confirmRenderers, confirmStrength, !confirmActive && hovered == ConfirmCommand);
        }
        private void SetControlFeedback(Renderer[] renderers, float strength, bool hoverOnly)
        {
            if (renderers == null) return;
            for (int i = 0; i < renderers.Length; i++) SetControlFeedback(renderers[i], strength, hoverOnly);
        }
        /// <summary>
        /// Blends the material's colour toward the feedback colour and drives emission. For
        /// example, hovering a non-red part at 0.58 lerps the colour by 0.44 and sets emission to
        /// 0.377 times ControlHoverColor.
        /// </summary>
        private void SetControlFeedback(Renderer renderer, float strength, bool hoverOnly)
        {
            if (renderer == null) return;
            var materials = renderer.sharedMaterials;
            for (int i = 0; i < materials.Length; i++)
            {
                var material = materials[i];
                if (material == null) continue;
                // Near-zero strength removes the override entirely, so idle controls show their
                // plain materials.
                if (strength <= 0.001f) { renderer.SetPropertyBlock(null, i); continue; }
                bool redTip = IsRedTipMaterial(material);
                Color color = redTip
                    ? (hoverOnly ? RedTipHoverColor : RedTipPressColor)
                    : (hoverOnly ? ControlHoverColor : ControlFeedbackColor);
                controlFeedbackBlock.Clear();
                renderer.GetPropertyBlock(controlFeedbackBlock, i);
                int colorProperty = material.HasProperty(BaseColorProperty) ? BaseColorProperty
                    : material.HasProperty(LegacyColorProperty) ? LegacyColorProperty : -1;
                if (colorProperty >= 0)
                    controlFeedbackBlock.SetColor(colorProperty, Color.Lerp(material.GetColor(colorProperty), color, strength * (redTip ? 0.92f : 0.76f)));
                if (material.HasProperty(EmissionColorProperty)) controlFeedbackBlock.SetColor(EmissionColorProperty,
                    color * (strength * (redTip ? 7.0f : hoverOnly ? 0.65f : 3.2f)));
                renderer.SetPropertyBlock(controlFeedbackBlock, i);
            }
        }
        /// <summary>
        /// Returns the command of the nearest hit collider listed in commands, or -1. Colliders not
        /// in commands are skipped without updating the nearest distance, so they never block a
        /// control behind them.
        /// </summary>
        private int Hit(Vector2 point)
        {
            var camera = inputCamera != null ? inputCamera : Camera.main;
            if (camera == null) return -1;
            var ray = camera.ScreenPointToRay(point);
            // Rays that do not point into the panel's front face, as when viewing it from behind
            // or edge-on, hit nothing.
            if (Vector3.Dot(ray.direction, panel.TransformDirection(outward)) >= 0.0f) return -1;
            // Pick the nearest command collider among the buffered hits, skipping the Ignore Raycast layer.
            int count = pointerRaycastBuffer.Cast(ray, Mathf.Infinity, ~(1 << 2), QueryTriggerInteraction.Ignore);
            float nearest = Mathf.Infinity;
            int result = -1;
            for (int i = 0; i < count; i++)
            {
                var hit = pointerRaycastBuffer[i];
                if (hit.distance >= nearest || !commands.TryGetValue(hit.collider, out int command)) continue;
                nearest = hit.distance;
                result = command;
            }
            return result;
        }
        /// <summary>
        /// Measures how the handle tip moves on screen from rest to thrown, so a drag in that
        /// screen direction raises the angle toward 90 and the opposite direction lowers it.
        /// leverStartAngle follows the bit: 90 when clear, 0 when set.
        /// </summary>
        private void BeginLeverDrag(int channel)
        {
            leverStartAngle = (mask & (1 << channel)) == 0 ? 90.0f : 0.0f;
            leverDragAngle = leverStartAngle;
            var camera = inputCamera != null ? inputCamera : Camera.main;
            var local = levers[channel].localPosition;
            var restTip = panel.TransformPoint(local + (up + outward).normalized * leverLength);
            var heldTip = panel.TransformPoint(local + (outward - up).normalized * leverLength);
            var restScreen = (Vector2)camera.WorldToScreenPoint(restTip);
            var delta = (Vector2)camera.WorldToScreenPoint(heldTip) - restScreen;
            // If the two tips project within a pixel of each other, dragging straight down on
            // screen is used instead.
            leverDragDirection = delta.sqrMagnitude > 1.0f ? delta.normalized : Vector2.down;
            // A full throw needs at least 48 pixels even when the lever looks small on screen.
            leverDragDistance = Mathf.Max(MinimumLeverThrowPixels, delta.magnitude);
        }
        /// <summary>
        /// Nothing moves until the press has travelled more than 6 pixels along the throw
        /// direction; after that the 6 pixels are subtracted. For example, with a 120-pixel throw,
        /// starting at 0 and moving 66 pixels gives 60 / 120 × 90 = 45 degrees.
        /// </summary>
        private void DragLever(Vector2 point)
        {
            float travel = Vector2.Dot(point - down, leverDragDirection);
            if (Mathf.Abs(travel) <= PointerDeadzonePixels && !dragged) return;
            dragged = true;
            float usefulTravel = Mathf.Sign(travel) * Mathf.Max(0.0f, Mathf.Abs(travel) - PointerDeadzonePixels);
            leverDragAngle = Mathf.Clamp(leverStartAngle + usefulTravel / leverDragDistance * LeverThrowDegrees,
                0.0f, LeverThrowDegrees);
            // Written directly rather than eased, and Advance leaves this lever alone while
            // dragged is set.
            levers[pressed].localRotation = Quaternion.AngleAxis(leverDragAngle, leverAxis) * upperRest[pressed];
        }
        /// <summary>
        /// Hover is refreshed every call; a press is captured on the down edge, tracked while held,
        /// and resolved on release. The local down is the button state, while this.down is the
        /// press start position.
        /// </summary>
        private void ReadPointer()
        {
            var mouse = Mouse.current;
            if (mouse == null) { hovered = -1; CancelPointer(); return; }
            var point = mouse.position.ReadValue();
            bool pressedNow = mouse.leftButton.wasPressedThisFrame;
            bool releasedNow = mouse.leftButton.wasReleasedThisFrame;
            bool down = mouse.leftButton.isPressed;
            // With readMouse off, a held press keeps tracking but hover is forced to none.
            int nextHovered = readMouse ? Hit(point) : -1;
            // The hover sound plays only on entering a control, not while resting on it.
            if (nextHovered >= 0 && nextHovered != hovered) PlayAudio(WorkshopAudioCue.CubeInteractableHover);
            hovered = nextHovered;
            // Mouse input is isolated in ReadPointer; command and drag arbitration below is agnostic of input hardware.
            if (pressedNow && readMouse)
            {
                pressed = Hit(point);
                this.down = point;
                dragged = false;
                if (pressed >= 0 && pressed < 3) BeginLeverDrag(pressed);
            }
            // Returns early with no press in progress.
            if (pressed < 0) return;
            // If the button is up without a release event, do not leave the lever latched.
            if (!down && !releasedNow) { CancelPointer(); return; }
            // For the button, moving beyond the deadzone marks it dragged, which cancels the
            // submit on release.
            if (pressed < 3) DragLever(point);
            else if ((point - this.down).sqrMagnitude >= PointerDeadzonePixels * PointerDeadzonePixels) dragged = true;
            if (!releasedNow) return;
            // Press state is copied before CancelPointer resets it.
            int command = pressed;
            bool releaseDragged = dragged;
            float releaseAngle = leverDragAngle;
            float releaseStartAngle = leverStartAngle;
            CancelPointer();
            // The button submits only if it was not dragged and the release is still over it.
            if (command == ConfirmCommand)
            { if (!releaseDragged && Hit(point) == command) Submit(); }
            else if (releaseDragged && Mathf.Abs(releaseAngle - releaseStartAngle) >= LeverCommitThresholdDegrees)
            {
                // A throw of at least 55 degrees commits. Raising the angle clears the bit, so the
                // lever settles thrown; lowering it sets the bit. For example, 0 to 60 clears the
                // bit, while 0 to 40 changes nothing and Advance swings the lever back.
                if (releaseAngle > releaseStartAngle) mask &= ~(1 << command); else mask |= 1 << command;
                PlayAudio(WorkshopAudioCue.PowerLeverPull); controlPulseRemaining[command] = ControlPulseDuration;
                StartLeverDetentKick(command, releaseAngle > releaseStartAngle ? 1.0f : -1.0f);
            }
        }
        /// <summary>
        /// Sounds play only while a WorkshopAudioManager instance exists, at this object's
        /// position.
        /// </summary>
        private void PlayAudio(WorkshopAudioCue cue)
        {
            var manager = WorkshopAudioManager.Instance;
            if (manager != null) manager.PlayOneShotAtPosition(cue, transform.position);
        }
        /// <summary>
        /// Also clears the drag flag, so on the next frame Advance eases any released lever back
        /// toward its bit's angle.
        /// </summary>
        public void CancelPointer() { pressed = -1; hovered = -1; dragged = false; down = Vector2.zero; }
        /// <summary>
        /// Drops the press and restores every control, the button and the lamps to their unmodified
        /// look, so nothing stays lit while the component is off.
        /// </summary>
        private void OnDisable()
        {
            CancelPointer(); hovered = -1;
            for (int i = 0; i < leverRenderers.Length; i++) SetControlFeedback(leverRenderers[i], 0.0f, false);
            SetControlFeedback(confirmRenderers, 0.0f, false);
            testPressStrength = 0.0f; if (test != null) test.localPosition = testRest;
            foreach (var lamp in lamps) ClearLampFeedback(lamp);
            resultFlashActive = false; resultFlashRemaining = 0.0f;
        }

        /// <summary>
        /// Destroys only the clones that PrepareControlRenderers made; the renderers keep referring
        /// to them.
        /// </summary>
        private void OnDestroy()
        {
            for (int i = 0; i < runtimeFeedbackMaterials.Count; i++)
                if (runtimeFeedbackMaterials[i] != null) Destroy(runtimeFeedbackMaterials[i]);
            runtimeFeedbackMaterials.Clear();
        }

        // Losing focus or pausing can swallow the mouse release, so drop any held control.
        private void OnApplicationFocus(bool hasFocus) { if (!hasFocus) CancelPointer(); }
        private void OnApplicationPause(bool paused) { if (paused) CancelPointer(); }
    }
}
