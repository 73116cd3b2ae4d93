/*
 * Turns the cube's modelled calculator face into a working keypad. Awake finds the twenty "Key_"
 * transforms, records their rest positions and per-material colours, and adds box colliders where
 * a key has none. Presses come from the mouse through ReadPointer or from other scripts through
 * PressKey. Each one goes to a CalculatorState, bumps a display revision counter, plays an audio
 * cue and starts a short glow pulse. Every frame, Update eases each key toward its rest or sunk
 * position and tints it, and Refresh shows either a happy face or the expression and readout on
 * the pixel screen.
 */
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem;
using UnityEngine;
using UnityEngine.Events;

namespace Vesper
{
    [DisallowMultipleComponent]
    public sealed class VesperCalculator : MonoBehaviour
    {
        [Tooltip("Defaults to the camera tagged MainCamera.")]
        public Camera inputCamera;
        [Tooltip("Disable when your cube controller calls PressKey after its own click/drag test.")]
        public bool readMouse = true;
        /// <summary>
        /// Compared squared against the pointer's travel since the press, so the default 6 means 36
        /// squared pixels.
        /// </summary>
        [Min(1)] public float dragThresholdPixels = 6;
        public UnityEvent onInvalidInput = new UnityEvent();
        readonly CalculatorState state = new CalculatorState();
        /// <summary>
        /// Keyed by the name after the "Key_" prefix, so "Key_7" is stored as "7". PressKey and
        /// HitKey use the same suffixes.
        /// </summary>
        readonly Dictionary<string,Transform> keys = new Dictionary<string,Transform>();
        readonly Dictionary<string,Vector3> rest = new Dictionary<string,Vector3>();
        /// <summary>
        /// SmoothDamp velocity for each key, carried from frame to frame so the motion stays
        /// continuous.
        /// </summary>
        readonly Dictionary<string, Vector3> keyPositionVelocities = new Dictionary<string, Vector3>();
        /// <summary>
        /// Unscaled time at which a key's glow pulse ends. It starts at 0, meaning no pulse.
        /// </summary>
        readonly Dictionary<string, float> keyPulseEnds = new Dictionary<string, float>();
        /// <summary>
        /// Only filled by PressKey, so a key has no entry until its first press.
        /// </summary>
        readonly Dictionary<string, Color> keyPulseColors = new Dictionary<string, Color>();
        readonly Dictionary<string, List<KeyVisualTarget>> keyVisuals = new Dictionary<string, List<KeyVisualTarget>>();
        static readonly int BaseColorProperty = Shader.PropertyToID("_BaseColor");
        static readonly int LegacyColorProperty = Shader.PropertyToID("_Color");
        static readonly int EmissionColorProperty = Shader.PropertyToID("_EmissionColor");
        static readonly Color KeyGlowColor = new Color(0.35f, 1.0f, 0.68f, 1.0f);
        static readonly Color KeyHoverColor = new Color(0.72f, 0.78f, 0.82f, 1.0f);
        static readonly Color KeyErrorColor = new Color(1.0f, 0.055f, 0.025f, 1.0f);
        /// <summary>
        /// Sink depth as a share of the key pitch: with a pitch of 0.02 a pressed key drops 0.002
        /// units.
        /// </summary>
        const float KeyPressDepthFraction = 0.1f;
        const float KeyGlowDuration = 0.22f;
        const float KeyPressEaseIn = 0.035f;
        const float KeyReleaseEaseOut = 0.085f;
        /// <summary>
        /// normal points, in panel-local space, from ScreenCenter toward ScreenFacing. pitch is the
        /// spacing between keys 7 and 8.
        /// </summary>
        Transform panel, screen; Renderer idleFace; Vector3 normal, up; float pitch;
        MaterialPropertyBlock keyVisualBlock;
        string held, hovered; Vector2 down; bool cancelled;
        /// <summary>
        /// Raised by every accepted key press and by ClearResultDisplayIfUnchanged, so callers can
        /// tell whether the display changed since they read it.
        /// </summary>
        int displayRevision;
        PipPixelScreen display;
        void Awake()
        {
            Transform facing=null;
            foreach (var t in GetComponentsInChildren<Transform>(true))
                if (t.name.StartsWith("Key_", StringComparison.Ordinal)) keys.Add(t.name.Substring(4),t);
                else if(t.name=="Pip_IdleFace")idleFace=t.GetComponent<Renderer>(); else if(t.name=="ScreenCenter")screen=t; else if(t.name=="ScreenFacing")facing=t;
            // Needs exactly twenty keys plus ScreenCenter and ScreenFacing. Otherwise the
            // component disables itself, so Update and input never run against half-built
            // dictionaries.
            if(keys.Count!=20||screen==null||facing==null){Debug.LogError("Place VesperCalculator on the CalculatorCube instance or its VesperCalculator child.",this);enabled=false;return;}
            // The panel is the parent of key 7. normal is worked out in that space so it can be
            // subtracted directly from key localPositions.
            panel=keys["7"].parent;normal=(panel.InverseTransformPoint(facing.position)-panel.InverseTransformPoint(screen.position)).normalized;
            up=(keys["7"].localPosition-keys["4"].localPosition).normalized;pitch=(keys["8"].localPosition-keys["7"].localPosition).magnitude;
            keyVisualBlock=new MaterialPropertyBlock();
            // Every key starts with its rest position, zero velocity, no pulse and cached
            // materials. A key without a collider gets a BoxCollider sized to its mesh bounds so
            // HitKey's raycast can reach it.
            foreach(var pair in keys){Transform key=pair.Value;rest.Add(pair.Key,key.localPosition);keyPositionVelocities.Add(pair.Key,Vector3.zero);keyPulseEnds.Add(pair.Key,0);CacheKeyVisuals(pair.Key,key);if(key.GetComponent<Collider>()==null){Bounds b=key.GetComponent<MeshFilter>().sharedMesh.bounds;BoxCollider c=key.gameObject.AddComponent<BoxCollider>();c.center=b.center;c.size=b.size;}}
            // Makes sure the PIP_PixelScreen child carries a PipPixelScreen. If several match, the
            // last one found is kept.
            foreach (var t in GetComponentsInChildren<Transform>(true)) if (t.name == "PIP_PixelScreen") { display = t.GetComponent<PipPixelScreen>(); if (display == null) display = t.gameObject.AddComponent<PipPixelScreen>(); }
            Refresh();
        }

        /// <summary>
        /// Records every material slot under the key that has _BaseColor (preferred), _Color, or
        /// _EmissionColor. Slots with none of these are skipped. Authored colours come from the
        /// shared materials, so later glow lerps always start from the unmodified values.
        /// </summary>
        void CacheKeyVisuals(string key, Transform keyTransform)
        {
            List<KeyVisualTarget> targets = new List<KeyVisualTarget>();
            foreach (Renderer renderer in keyTransform.GetComponentsInChildren<Renderer>(true))
            {
                Material[] materials = renderer.sharedMaterials;
                for (int slot = 0; slot < materials.Length; slot++)
                {
                    Material material = materials[slot];
                    if (material == null) continue;
                    int colorProperty = material.HasProperty(BaseColorProperty) ? BaseColorProperty : material.HasProperty(LegacyColorProperty) ? LegacyColorProperty : -1;
                    bool hasEmission = material.HasProperty(EmissionColorProperty);
                    if (colorProperty < 0 && !hasEmission) continue;
                    targets.Add(new KeyVisualTarget { renderer = renderer, materialIndex = slot, colorProperty = colorProperty, originalColor = colorProperty >= 0 ? material.GetColor(colorProperty) : Color.white, hasEmission = hasEmission, originalEmission = hasEmission ? material.GetColor(EmissionColorProperty) : Color.black });
                }
            }
            keyVisuals.Add(key, targets);
        }

        public PipPixelScreen Display => display;
        public bool HasPendingExpression
        {
            get { return state.Expression.Length > 0 && !state.IsEvaluated; }
        }

        public bool HasDisplayContent
        {
            get { return state.Expression.Length > 0; }
        }

        public bool HasEvaluatedResult
        {
            get { return state.IsEvaluated; }
        }

        public int DisplayRevision
        {
            get { return displayRevision; }
        }

        public void RefreshDisplay()
        {
            Refresh();
        }

        /// <summary>
        /// Clears an evaluated result only if nothing was pressed since the caller read
        /// DisplayRevision. For example, the caller reads 5, a key press makes it 6, and a call
        /// with 5 returns false and leaves the display alone. The extra increment makes any other
        /// held tokens stale.
        /// </summary>
        public bool ClearResultDisplayIfUnchanged(int expectedRevision)
        {
            if (!state.IsEvaluated || displayRevision != expectedRevision) return false;
            state.Press("Clear");
            displayRevision++;
            Refresh();
            return true;
        }

        static bool IsCalculationError(string value)
        {
            // These strings are compared with the readout CalculatorState produces after Equals,
            // so they must match its messages exactly.
            return value == "Check expression" || value == "Divide by zero" || value == "Invalid root" || value == "Close bracket" || value == "Out of range";
        }
        void Refresh()
        {
            // An empty expression shows the happy face instead of an empty readout.
            if (state.Expression.Length == 0)
            {
                display.ShowFace(PipPixelScreen.Mood.Happy, false);
                return;
            }

            display.ShowReadout(state.Expression, state.Readout);
        }
        /// <summary>
        /// Names outside the twenty keys are ignored, so callers pass suffixes such as "7" or
        /// "Equals". Equals with an error readout plays the error cue and fires onInvalidInput.
        /// Clear, Equals with a result, and any other key each get their own cue. Each press starts
        /// a KeyGlowDuration pulse in unscaled time, red for errors.
        /// </summary>
        public void PressKey(string key) { if (!keys.ContainsKey(key)) return; state.Press(key); displayRevision++; bool error = key == "Equals" && IsCalculationError(state.Readout); if (error) { PlayAudio(CysaVik.WorkshopAudioCue.CalculatorError); onInvalidInput.Invoke(); } else if (key == "Clear") { PlayAudio(CysaVik.WorkshopAudioCue.CalculatorClear); } else if (key == "Equals" && state.IsEvaluated) { PlayAudio(CysaVik.WorkshopAudioCue.CalculatorResult); } else { PlayAudio(CysaVik.WorkshopAudioCue.CalculatorKeyPress); } keyPulseEnds[key] = Time.unscaledTime+KeyGlowDuration; keyPulseColors[key] = error ? KeyErrorColor : KeyGlowColor; Refresh(); }
        void Update()
        {
            // With readMouse off, only hover is cleared. A key already held keeps its state until
            // CancelPointer runs.
            if (readMouse) ReadPointer(); else hovered=null;
            float now=Time.unscaledTime;
            foreach(var pair in keys)
            {
                bool down=pair.Key==held&&!cancelled;
                // Pulse strength falls linearly from 1 to 0: with 0.11 s of the 0.22 s left it is
                // 0.5.
                float pulse=keyPulseEnds.TryGetValue(pair.Key,out float pulseEnd)&&pulseEnd>now?Mathf.Clamp01((pulseEnd-now)/KeyGlowDuration):0;
                bool glowing=down||pulse>0;
                // A held key glows at full strength and a pulsing key at its pulse value. Hover
                // gives 0.52 only when the key is otherwise dark.
                float glowStrength=glowing?Mathf.Max(down?1:0,pulse):hovered==pair.Key?0.52f:0;
                bool depressed=glowing;
                // Held or pulsing keys sink along -normal. Hovered keys stay at rest.
                Vector3 target=rest[pair.Key]-(depressed?normal*(pitch*KeyPressDepthFraction):Vector3.zero);
                Vector3 velocity=keyPositionVelocities[pair.Key];
                // The ease is faster while held (0.035 s) than on release (0.085 s). Speed is
                // capped at 40 pitches per second, with a floor of 0.01. Unscaled delta keeps the
                // keys moving when timeScale is 0.
                pair.Value.localPosition=Vector3.SmoothDamp(pair.Value.localPosition,target,ref velocity,down?KeyPressEaseIn:KeyReleaseEaseOut,Mathf.Max(pitch*40,0.01f),Time.unscaledDeltaTime);
                keyPositionVelocities[pair.Key]=velocity;
                // Uses the press colour while pulsing, the default glow while only held, and the
                // hover grey otherwise.
                Color glowColor=glowing?(pulse>0&&keyPulseColors.TryGetValue(pair.Key, out Color pulseColor)?pulseColor:KeyGlowColor):KeyHoverColor;
                ApplyKeyVisuals(pair.Key,glowColor,glowStrength);
            }
        }

        /// <summary>
        /// Near-zero strength removes the property block so the shared material shows unchanged.
        /// Otherwise the slot's current block is read into the one reused block and overwritten, so
        /// reusing it across keys carries nothing over.
        /// </summary>
        void ApplyKeyVisuals(string key, Color glowColor, float strength)
        {
            if (!keyVisuals.TryGetValue(key, out List<KeyVisualTarget> targets)) return;
            for (int index = 0; index < targets.Count; index++)
            {
                KeyVisualTarget target = targets[index];
                if (target.renderer == null) continue;
                if (strength <= 0.001f)
                {
                    target.renderer.SetPropertyBlock(null, target.materialIndex);
                    continue;
                }
                target.renderer.GetPropertyBlock(keyVisualBlock, target.materialIndex);
                if (target.colorProperty >= 0) keyVisualBlock.SetColor(target.colorProperty, Color.Lerp(target.originalColor, glowColor, strength * 0.92f));
                if (target.hasEmission) keyVisualBlock.SetColor(EmissionColorProperty, Color.Lerp(target.originalEmission, glowColor * 2.2f, strength));
                target.renderer.SetPropertyBlock(keyVisualBlock, target.materialIndex);
            }
        }

        /// <summary>
        /// One renderer material slot. A colorProperty of -1 means only emission is tinted.
        /// </summary>
        sealed class KeyVisualTarget
        {
            public Renderer renderer;
            public int materialIndex;
            public int colorProperty;
            public Color originalColor;
            public bool hasEmission;
            public Color originalEmission;
        }
        void ReadPointer()
        {
            if (Mouse.current==null){hovered=null;return;}
            Vector2 p=Mouse.current.position.ReadValue();
            bool pressedNow=Mouse.current.leftButton.wasPressedThisFrame,releasedNow=Mouse.current.leftButton.wasReleasedThisFrame;
            string hit=readMouse?HitKey(p):null;hovered=hit;
            // A press records the key under the cursor (null if none) and where it started.
            if(pressedNow){held=HitKey(p);down=p;cancelled=false;}
            // Moving past the threshold cancels the press, so dragging to turn the cube presses no
            // key.
            if(held!=null)if((p-down).sqrMagnitude>=dragThresholdPixels*dragThresholdPixels)cancelled=true;
            // A key fires only if the release is uncancelled and still over the same key. held is
            // cleared either way.
            if(releasedNow){if(held!=null&&!cancelled&&HitKey(p)==held)PressKey(held);held=null;}
        }
        string HitKey(Vector2 point)
        {
            Camera c=inputCamera!=null?inputCamera:Camera.main;
            if(c==null)return null;Ray ray=c.ScreenPointToRay(point);
            // A ray that does not travel against the panel's outward normal is looking at the face
            // from behind, so it never hits a key.
            if(Vector3.Dot(ray.direction,panel.TransformDirection(normal))>=0)return null;
            RaycastHit hit;
            if(!Physics.Raycast(ray,out hit,Mathf.Infinity,Physics.DefaultRaycastLayers,QueryTriggerInteraction.Ignore))return null;
            // Only colliders that are direct children of the panel and named "Key_" count.
            Transform t=hit.collider.transform;return t.parent==panel&&t.name.StartsWith("Key_",StringComparison.Ordinal)?t.name.Substring(4):null;
        }
        /// <summary>
        /// Public so other scripts can drop any half-finished press or hover.
        /// </summary>
        public void CancelPointer(){held=null;hovered=null;cancelled=false;down=Vector2.zero;}

        void PlayAudio(CysaVik.WorkshopAudioCue cue)
        {
            CysaVik.WorkshopAudioManager manager=CysaVik.WorkshopAudioManager.Instance;
            if(manager!=null)manager.PlayOneShotAtPosition(cue,transform.position);
        }
        /// <summary>
        /// Puts every key back at rest and removes the tint blocks, so nothing stays sunk or lit
        /// while disabled.
        /// </summary>
        void OnDisable()
        {
            CancelPointer();
            foreach(var pair in rest)keys[pair.Key].localPosition=pair.Value;
            foreach(List<KeyVisualTarget> targets in keyVisuals.Values)foreach(KeyVisualTarget target in targets)if(target.renderer!=null)target.renderer.SetPropertyBlock(null,target.materialIndex);
        }
    }
}
