// Test support: the workshop scene around WorkshopGameFlow, built in code from what the game's
// scripts look up by name or path, plus the few helpers the flow tests share.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using CysaVik;
using Haven;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Workshop.Tests
{
    internal static class WorkshopScene
    {
        private static readonly string PrefsPath = Path.Combine(Path.GetTempPath(), "workshop-tests-" + Environment.ProcessId, "playerprefs.txt");

        // A fresh session: an empty engine, empty PlayerPrefs and the flow's static carry-over
        // flags cleared. configure sees the flow before its Awake, as inspector values would, and
        // is applied again whenever the game reloads the scene (retry, restart, menu return).
        public static WorkshopGameFlow Build(Action<WorkshopGameFlow> configure = null)
        {
            Host.PlayerPrefsPath = PrefsPath;
            if (File.Exists(PrefsPath)) File.Delete(PrefsPath);
            Host.Reset();
            Write(typeof(WorkshopGameFlow), "retryIntoGameplay", false);
            Write(typeof(WorkshopGameFlow), "returnToMenuAfterVictory", false);
            Host.SceneLoader = () => Load(configure);
            return Load(configure);
        }

        // The flow of the scene now loaded; after a reload this is the new one.
        public static WorkshopGameFlow Flow => Object.FindFirstObjectByType<WorkshopGameFlow>();

        private static WorkshopGameFlow Load(Action<WorkshopGameFlow> configure)
        {
            // WorkshopGameFlow.Awake: Camera.main, then the cube by name (built by CubeScene).
            GameObject cameraObject = new GameObject("Main Camera", typeof(Camera), typeof(AudioListener));
            cameraObject.tag = "MainCamera";
            Camera camera = cameraObject.GetComponent<Camera>();
            camera.fieldOfView = 34f;
            camera.nearClipPlane = 0.02f;
            Transform cube = CubeScene.Build().transform;

            // The desk faces the calculator side toward the seat, as the opening tutorial needs.
            Bounds bounds = new Bounds(cube.position, Vector3.zero);
            foreach (Renderer part in cube.GetComponentsInChildren<Renderer>(true)) bounds.Encapsulate(part.bounds);
            Vector3 c = bounds.center;
            float s = Mathf.Max(0.1f, bounds.size.x, bounds.size.y, bounds.size.z);
            Transform calculatorFace = cube.Find("PipCube/VesperCalculator");
            Vector3 f = Vector3.ProjectOnPlane(calculatorFace != null ? calculatorFace.forward : Vector3.back, Vector3.up);
            f = f.sqrMagnitude > 0.01f ? f.normalized : Vector3.back;
            Vector3 r = Vector3.Cross(Vector3.up, f);
            Vector3 u = Vector3.up;
            Vector3 menu = c + f * 7f * s + u * 2.5f * s + r * 1.5f * s;
            cameraObject.transform.SetPositionAndRotation(menu, Quaternion.LookRotation(c - menu, u));

            // Awake (FindTransform): the wake and seated marks; ResolveMenuMontageClips: the montage marks.
            Transform marks = new GameObject("Camera marks").transform;
            Mark(marks, "Desk - waking", c + f * 1.6f * s + u * 0.25f * s + r * 0.4f * s, c, 18f);
            Mark(marks, "Desk - seated", c + f * 3f * s + u * 1.2f * s, c, 0f);
            Mark(marks, "Montage - Poster Upper", menu - r * s, c - r * 5f * s + u * 2.5f * s, 0f);
            Mark(marks, "Montage - Poster Lower", menu - r * s, c - r * 5f * s + u * s, 0f);
            Mark(marks, "Montage - Table Left", c + f * 4f * s + u * 1.5f * s - r * 1.5f * s, c, 0f);
            Mark(marks, "Montage - Table Right", c + f * 4f * s + u * 1.5f * s + r * 1.5f * s, c, 0f);
            Mark(marks, "Montage - Window Left", menu, c - f * 6f * s + u * 3f * s - r * 2f * s, 0f);
            Mark(marks, "Montage - Window Right", menu, c - f * 6f * s + u * 3f * s + r * 2f * s, 0f);
            Mark(marks, "Montage - Return Start", menu + r * s + u * 0.5f * s, c, 0f);
            Mark(marks, "Montage - Return End", menu, c, 0f);

            // Awake: the clock hands; SetupSkylineFlash and CacheWorkshopEmissions: the skyline.
            Transform keepers = new GameObject("Keeper's Workshop").transform;
            Transform room = Child(keepers, "KeepersWorkshop");
            Child(room, "Timer_Hour");
            Child(room, "Timer_Minute");
            Child(room, "Distance_east_basin_skyline").gameObject.AddComponent<MeshRenderer>().sharedMaterial = Lit(Color.black);

            // SetupMenuLighting and CacheEndingLighting: the lightning, the window light, every Light.
            Transform lights = Child(keepers, "Practical lights");
            Child(lights, "Lightning flash").gameObject.AddComponent<Light>().intensity = 6f;
            Child(lights, "Window return • reflected light").gameObject.AddComponent<Light>().intensity = 1.2f;
            // WorkshopLamp: its practical light and bulb, set before its OnEnable.
            GameObject lamp = Child(lights, "Worktop lamp").gameObject;
            lamp.transform.position = c + r * 2f * s + u * s;
            lamp.SetActive(false);
            WorkshopLamp lampDriver = lamp.AddComponent<WorkshopLamp>();
            lampDriver.practical = lamp.AddComponent<Light>();
            lampDriver.practical.intensity = 2f;
            lampDriver.bulbRenderer = Child(lamp.transform, "Bulb").gameObject.AddComponent<MeshRenderer>();
            lampDriver.bulbRenderer.sharedMaterial = Lit(new Color(2f, 1.5f, 0.9f, 1f));
            lamp.SetActive(true);

            // SetupPresentation and the helpers it calls: the canvas, the cue catalog and every
            // screen, control and text the flow looks up by path. The skip, finish-drawing and
            // ending main-menu buttons are left out: the flow builds them when they are missing.
            Transform ui = Ui(null, "Workshop UI", typeof(Canvas), typeof(GraphicRaycaster)).transform;
            ui.GetComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            Ui(ui, "Pip Dialogue Cues", typeof(PipDialogueCueCatalog));
            Ui(ui, "World Fade", typeof(CanvasGroup));
            Ui(ui, "Wake Eyelid Top", typeof(Image));
            Ui(ui, "Wake Eyelid Bottom", typeof(Image));

            Transform menuScreen = Stretch(Ui(ui, "Menu Screen"));
            Transform rail = Stretch(Ui(menuScreen, "Editorial Rail"));
            Place(NewButton(rail, "Start Button", "START"), 498f);
            Place(NewButton(rail, "Settings Button", "SETTINGS"), 428f);
            Place(NewButton(rail, "Exit Button", "EXIT"), 358f);
            Place(Ui(rail, "Reduced Motion Toggle", typeof(Image), typeof(Toggle)).transform, 218f);
            Ui(rail, "Exit Status", typeof(Text));
            Ui(menuScreen, "Standby Status", typeof(Text));
            Ui(Ui(menuScreen, "Menu Montage Composite").transform, "Montage Blend A", typeof(RawImage));

            Transform popup = Ui(ui, "Settings Popup").transform;
            Ui(popup, "Master Volume Value", typeof(Text));
            Ui(popup, "Volume Slider", typeof(Image), typeof(Slider));

            Transform hud = Stretch(Ui(ui, "Gameplay HUD"));
            NewButton(hud, "Pause Button", "II");
            Ui(Ui(hud, "Dialogue Panel").transform, "Dialogue Subtitles", typeof(TextMeshProUGUI));
            Transform guide = Ui(hud, "Tutorial Interaction Guide", typeof(CanvasGroup)).transform;
            Ui(guide, "Guide Text", typeof(TextMeshProUGUI));
            Ui(guide, "Left Click Icon", typeof(Image));
            Ui(guide, "Right Click Icon", typeof(Image));
            Ui(guide, "Left Caption", typeof(TextMeshProUGUI));
            Ui(guide, "Right Caption", typeof(TextMeshProUGUI));

            Transform pauseCard = Ui(Stretch(Ui(ui, "Pause Screen")), "Pause Card").transform;
            NewButton(pauseCard, "Resume Button", "RESUME");
            NewButton(pauseCard, "Pause Restart Button", "RESTART");
            NewButton(pauseCard, "Pause Main Menu Button", "RETURN TO MAIN MENU");
            NewButton(pauseCard, "Pause Settings Button", "SETTINGS");

            Transform endingCard = Ui(Stretch(Ui(ui, "Ending Screen")), "Ending Card").transform;
            Ui(endingCard, "Ending Title", typeof(Text));
            NewButton(endingCard, "Ending Restart Button", "RETRY");

            // PointerOverInterface and the UI clicks: the event system.
            new GameObject("EventSystem", typeof(EventSystem));

            // The audio manager wakes before the flow, whose Awake applies the master volume through it.
            Audio();

            // The flow last, then the debug panel that finds it (WorkshopEndingDebugControls.Awake).
            GameObject flowObject = new GameObject("Workshop Game Flow");
            flowObject.SetActive(false);
            WorkshopGameFlow flow = flowObject.AddComponent<WorkshopGameFlow>();
            flowObject.AddComponent<WorkshopEndingDebugControls>();
            configure?.Invoke(flow);
            flowObject.SetActive(true);
            return flow;
        }

        // Clicks a UI control as a player would: the pointer moves to the control's centre, the
        // left button goes down for one frame and up on the next (two frames are stepped).
        public static void Click(Selectable control)
        {
            Vector3[] corners = new Vector3[4];
            ((RectTransform)control.transform).GetWorldCorners(corners);
            Vector2 centre = RectTransformUtility.WorldToScreenPoint(null, (corners[0] + corners[2]) * 0.5f);
            List<RaycastResult> hits = new List<RaycastResult>();
            EventSystem.current.RaycastAll(new PointerEventData(EventSystem.current) { position = centre }, hits);
            if (hits.Count == 0 || !hits[0].gameObject.transform.IsChildOf(control.transform) || !control.IsInteractable())
            {
                throw new InvalidOperationException(control.name + " can't be clicked: hidden, covered or not interactable.");
            }
            Drag(Mouse.current.leftButton, centre, centre);
        }

        // Presses a mouse button at from, moves to to over moveFrames frames and releases it;
        // with moveFrames 0 it is a click at from.
        public static void Drag(ButtonControl button, Vector2 from, Vector2 to, int moveFrames = 0)
        {
            Host.MovePointer(from);
            Host.Press(button);
            Host.Step();
            for (int i = 1; i <= moveFrames; i++)
            {
                Host.MovePointer(Vector2.Lerp(from, to, i / (float)moveFrames));
                Host.Step();
            }
            Host.Release(button);
            Host.Step();
        }

        // A path from a root object, inactive objects included ("Workshop UI/Gameplay HUD/Pause Button").
        public static T Find<T>(string path)
        {
            int slash = path.IndexOf('/');
            GameObject root = GameObject.Find(slash < 0 ? path : path.Substring(0, slash));
            Transform found = root == null ? null : slash < 0 ? root.transform : root.transform.Find(path.Substring(slash + 1));
            return found == null ? default(T) : found.GetComponent<T>();
        }

        // Private state the tests read or set (target is an instance, or a Type for statics).
        public static T Read<T>(object target, string field)
        {
            return (T)FieldOf(target, field).GetValue(target is Type ? null : target);
        }

        public static void Write(object target, string field, object value)
        {
            FieldOf(target, field).SetValue(target is Type ? null : target, value);
        }

        // The audio manager, its clips assigned before its Awake as the scene holds them.
        public static WorkshopAudioManager Audio()
        {
            GameObject audio = new GameObject("Workshop Audio");
            audio.SetActive(false);
            WorkshopAudioManager manager = audio.AddComponent<WorkshopAudioManager>();
            foreach (FieldInfo field in typeof(WorkshopAudioManager).GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
            {
                if (field.FieldType == typeof(AudioClip)) field.SetValue(manager, AudioClip.Create(field.Name, 44100, 1, 44100, false));
            }
            audio.SetActive(true);
            return manager;
        }

        // The cues on the audio manager's busy voices: one-shots still playing, loops and music.
        public static List<WorkshopAudioCue> SoundingCues()
        {
            List<WorkshopAudioCue> cues = new List<WorkshopAudioCue>();
            foreach (string pool in new[] { "oneShotVoices", "loopVoices", "musicVoices" })
            {
                foreach (object voice in Read<Array>(WorkshopAudioManager.Instance, pool))
                {
                    if (Read<bool>(voice, "active")) cues.Add(Read<WorkshopAudioCue>(voice, "cue"));
                }
            }
            return cues;
        }

        private static FieldInfo FieldOf(object target, string field)
        {
            for (Type t = target as Type ?? target.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo found = t.GetField(field, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                if (found != null) return found;
            }
            throw new MissingFieldException(target.ToString(), field);
        }

        private static void Mark(Transform parent, string name, Vector3 position, Vector3 target, float roll)
        {
            Transform mark = Child(parent, name);
            mark.SetPositionAndRotation(position, Quaternion.LookRotation(target - position, Vector3.up) * Quaternion.Euler(0f, 0f, roll));
        }

        private static Transform Child(Transform parent, string name)
        {
            Transform child = new GameObject(name).transform;
            child.SetParent(parent, false);
            return child;
        }

        private static Material Lit(Color emission)
        {
            Material material = new Material(Shader.Find("Universal Render Pipeline/Lit"));
            material.SetColor("_EmissionColor", emission);
            return material;
        }

        private static GameObject Ui(Transform parent, string name, params Type[] components)
        {
            Type[] types = new Type[components.Length + 1];
            types[0] = typeof(RectTransform);
            components.CopyTo(types, 1);
            GameObject go = new GameObject(name, types);
            if (parent != null) go.transform.SetParent(parent, false);
            return go;
        }

        private static Transform Stretch(GameObject go)
        {
            RectTransform rect = (RectTransform)go.transform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.sizeDelta = Vector2.zero;
            return rect;
        }

        // The menu rail's column, as the pause card's: 360 x 60 from the bottom-left corner.
        private static void Place(Transform control, float y)
        {
            RectTransform rect = (RectTransform)control;
            rect.anchorMin = rect.anchorMax = rect.pivot = Vector2.zero;
            rect.anchoredPosition = new Vector2(64f, y);
            rect.sizeDelta = new Vector2(360f, 60f);
        }

        private static Transform NewButton(Transform parent, string name, string label)
        {
            GameObject go = Ui(parent, name, typeof(Image), typeof(Button));
            go.GetComponent<Button>().targetGraphic = go.GetComponent<Image>();
            Ui(go.transform, "Label", typeof(Text)).GetComponent<Text>().text = label;
            return go.transform;
        }
    }
}
