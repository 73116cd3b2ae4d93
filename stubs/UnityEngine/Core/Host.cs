// Stand-in for the Unity engine (not the engine): the host that plays the engine's part.
// Not Unity API: the example and the tests build the scene, step frames and drive input through it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine
{
    public static class Host
    {
        private static readonly List<GameObject> roots = new List<GameObject>();
        private static readonly List<Behaviour> behaviours = new List<Behaviour>();
        private static readonly List<Object> pendingDestroy = new List<Object>();
        private static long nextRegistration;
        private static bool behavioursSorted = true;
        private static float fixedAccumulator;

        public static readonly List<Exception> Exceptions = new List<Exception>();
        public static readonly List<string> Errors = new List<string>();
        public static bool QuitRequested { get; internal set; }
        internal static bool SceneLoadRequested;

        public static Action SceneLoader { get; set; }

        public static string PlayerPrefsPath { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "unity-stand-in", "playerprefs.txt");

        public static void Reset()
        {
            foreach (GameObject go in roots.ToArray()) go.DestroyNow();
            roots.Clear();
            behaviours.Clear();
            pendingDestroy.Clear();
            Exceptions.Clear();
            Errors.Clear();
            QuitRequested = false;
            SceneLoadRequested = false;
            SceneLoader = null;
            fixedAccumulator = 0f;
            Time.time = 0f;
            Time.deltaTime = 0f;
            Time.unscaledTime = 0f;
            Time.unscaledDeltaTime = 0f;
            Time.fixedTime = 0f;
            Time.timeScale = 1f;
            Time.fixedDeltaTime = 0.02f;
            Time.frameCount = 0;
            Time.realtimeSinceStartup = 0f;
            Screen.width = 1920;
            Screen.height = 1080;
            Application.isFocused = true;
            Random.InitState(0);
            AudioListener.volume = 1f;
            AudioListener.pause = false;
            PlayerPrefs.Reload();
            Mouse.current.ResetState();
            Keyboard.current.ResetState();
        }

        public static void SetScreen(int width, int height)
        {
            Screen.width = width;
            Screen.height = height;
        }

        public static void SetFocus(bool focused)
        {
            Application.isFocused = focused;
            foreach (Behaviour b in LiveBehaviours())
            {
                if (b is MonoBehaviour && b.isActiveAndEnabled) Component.SendMessageTo(b, "OnApplicationFocus", focused);
            }
        }

        public static void Press(ButtonControl control)
        {
            control.Queue(true);
        }

        public static void Release(ButtonControl control)
        {
            control.Queue(false);
        }

        public static void MovePointer(Vector2 position)
        {
            Mouse.current.QueueMove(position);
        }

        public static void Scroll(Vector2 delta)
        {
            Mouse.current.QueueScroll(delta);
        }

        public static void Run(float seconds, float framesPerSecond = 60f)
        {
            int frames = (int)System.Math.Round(seconds * framesPerSecond);
            for (int i = 0; i < frames && !QuitRequested; i++) Step(1f / framesPerSecond);
        }

        public static void Step(float unscaledDeltaTime = 1f / 60f)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = unscaledDeltaTime;
            Time.unscaledTime += unscaledDeltaTime;
            Time.realtimeSinceStartup = Time.unscaledTime;
            float scaled = unscaledDeltaTime * Time.timeScale;
            Mouse.current.BeginFrame();
            Keyboard.current.BeginFrame();

            StartPending();
            fixedAccumulator += scaled;
            float frameStart = Time.time;
            // Unity limits how far fixed steps may catch up through Time.maximumDeltaTime. This
            // loop has no such cap and runs as many FixedUpdate passes as the accumulated time
            // allows, so one long step can send many FixedUpdate calls.
            while (fixedAccumulator >= Time.fixedDeltaTime && Time.fixedDeltaTime > 0f)
            {
                fixedAccumulator -= Time.fixedDeltaTime;
                Time.fixedTime += Time.fixedDeltaTime;
                Time.time = Time.fixedTime;
                Time.deltaTime = Time.fixedDeltaTime;
                Send("FixedUpdate");
            }
            Time.deltaTime = scaled;
            Time.time = frameStart + scaled;

            StartPending();
            Send("Update");
            foreach (Behaviour b in LiveBehaviours())
            {
                if (!(b is MonoBehaviour mb) || mb.coroutines.Count == 0 || !mb.gameObject.activeInHierarchy) continue;
                foreach (Coroutine c in mb.coroutines.ToArray())
                {
                    if (c.Ready()) c.Advance();
                }
            }
            Send("LateUpdate");
            // This stub sends OnGUI once per frame. Unity can call OnGUI several times in a frame,
            // once for each GUI event such as layout and repaint.
            Send("OnGUI");
            EndFrame();
        }

        private static void StartPending()
        {
            foreach (Behaviour b in LiveBehaviours())
            {
                if (b.started || !b.isActiveAndEnabled) continue;
                b.started = true;
                if (b is MonoBehaviour) Component.SendMessageTo(b, "Start");
            }
        }

        private static void Send(string message)
        {
            foreach (Behaviour b in LiveBehaviours())
            {
                if (!(b is MonoBehaviour) || !b.isActiveAndEnabled) continue;
                if (!b.started)
                {
                    b.started = true;
                    Component.SendMessageTo(b, "Start");
                    if (!b.isActiveAndEnabled) continue;
                }
                MethodInfo method = Component.FindMessage(b.GetType(), message);
                if (method != null) Component.SendMessageTo(b, message);
            }
        }

        private static void EndFrame()
        {
            while (pendingDestroy.Count > 0)
            {
                Object[] batch = pendingDestroy.ToArray();
                pendingDestroy.Clear();
                foreach (Object o in batch) o.DestroyNow();
            }
            behaviours.RemoveAll(b => b.destroyed);
            if (SceneLoadRequested)
            {
                SceneLoadRequested = false;
                foreach (GameObject go in roots.ToArray())
                {
                    if (!go.keptOnLoad) go.DestroyNow();
                }
                behaviours.RemoveAll(b => b.destroyed);
                SceneLoader?.Invoke();
            }
        }

        private static Behaviour[] LiveBehaviours()
        {
            if (!behavioursSorted)
            {
                behaviours.Sort((a, b) => a.executionOrder != b.executionOrder ? a.executionOrder.CompareTo(b.executionOrder) : a.registrationIndex.CompareTo(b.registrationIndex));
                behavioursSorted = true;
            }
            return behaviours.ToArray();
        }

        internal static void RegisterBehaviour(Behaviour behaviour)
        {
            DefaultExecutionOrder order = behaviour.GetType().GetCustomAttribute<DefaultExecutionOrder>(true);
            behaviour.executionOrder = order == null ? 0 : order.order;
            behaviour.registrationIndex = nextRegistration++;
            behaviours.Add(behaviour);
            behavioursSorted = false;
        }

        internal static void QueueDestroy(Object obj)
        {
            if (!pendingDestroy.Contains(obj)) pendingDestroy.Add(obj);
        }

        public static void ReportException(Exception exception)
        {
            Exceptions.Add(exception);
            Console.WriteLine("Exception: " + exception);
        }

        internal static void RegisterRoot(GameObject go)
        {
            if (!roots.Contains(go)) roots.Add(go);
        }

        internal static void UnregisterRoot(GameObject go)
        {
            roots.Remove(go);
        }

        internal static void MoveRoot(GameObject go, bool first)
        {
            roots.Remove(go);
            if (first) roots.Insert(0, go);
            else roots.Add(go);
        }

        internal static IEnumerable<GameObject> AllGameObjects()
        {
            List<GameObject> all = new List<GameObject>();
            foreach (GameObject root in roots.ToArray()) Collect(root.transform, all);
            return all;
        }

        private static void Collect(Transform t, List<GameObject> all)
        {
            if (t.gameObject.destroyed) return;
            all.Add(t.gameObject);
            for (int i = 0; i < t.childCount; i++) Collect(t.GetChild(i), all);
        }
    }
}
