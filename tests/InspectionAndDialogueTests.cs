using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using CysaVik;
using UnityEngine;
using UnityEngine.InputSystem;
using Vesper;
using Xunit;

namespace Workshop.Tests
{
    public class InspectionAndDialogueTests
    {
        // J4: a left click picks the cube up (Inspecting) and focuses the face toward the seat,
        // where Pip's gaze (J19) follows the viewer; a right-drag turns it and the release snaps
        // to the nearest face; Escape steps back to the desk, and pauses once seated.
        [Fact]
        public void InspectingTheCubeTurnsItSnapsToAFaceAndEscapeStepsBack()
        {
            Host.Reset();
            WorkshopGameFlow flow = TestPlay.StartPastTutorial();
            Transform cube = GameObject.Find("PIP Puzzle Cube").transform;
            Vector2 centre = CubeCentre();
            WorkshopScene.Drag(Mouse.current.leftButton, centre, centre);
            Assert.Equal("Inspecting", TestPlay.State(flow));
            Host.Run(1.2f);
            Assert.Equal("FaceFocused", TestPlay.State(flow));
            Assert.Equal("Calculator", Face(flow));
            // Facing the calculator head-on, Pip's eyes turn only as far as the screen sits off the face's centre.
            Vector2 gaze = WorkshopScene.Read<Vector2>(CubeScene.Find(cube.gameObject, "PIP_PixelScreen").GetComponent<PipPixelScreen>(), "gazeTarget");
            Assert.True(Mathf.Abs(gaze.x) < 0.6f && Mathf.Abs(gaze.y) < 0.6f);

            centre = CubeCentre();
            Quaternion before = cube.rotation;
            Host.MovePointer(centre);
            Host.Press(Mouse.current.rightButton);
            Host.Step();
            for (int i = 1; i <= 20; i++)
            {
                Host.MovePointer(centre + new Vector2(-18f * i, 0f));
                Host.Step();
            }
            Assert.Equal("Inspecting", TestPlay.State(flow));
            Assert.True(Quaternion.Angle(before, cube.rotation) > 30f);
            Host.Release(Mouse.current.rightButton);
            Host.Step();
            Host.Run(1f);
            Assert.Equal("FaceFocused", TestPlay.State(flow));
            Assert.Equal("PowerRouting", Face(flow));
            Vector3 towardCamera = (Camera.main.transform.position - cube.position).normalized;
            Assert.True(Vector3.Dot(CubeScene.Find(cube.gameObject, "PuzzleA").transform.forward, towardCamera) > 0.99f);
            // The focused fit keeps the cube's top corners inside the framing margin above its lifted centre.
            Renderer frame = CubeScene.Find(cube.gameObject, "Frame").GetComponent<Renderer>();
            float highest = float.NegativeInfinity;
            for (int corner = 0; corner < 8; corner++)
            {
                Vector3 sign = new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1);
                Vector3 local = frame.localBounds.center + Vector3.Scale(frame.localBounds.extents, sign);
                Vector3 seen = Camera.main.transform.InverseTransformPoint(frame.transform.TransformPoint(local));
                highest = Mathf.Max(highest, seen.y / seen.z);
            }
            Assert.InRange(highest, 0f, Mathf.Tan(Camera.main.fieldOfView * 0.5f * Mathf.Deg2Rad) * flow.inspectionViewportFill + 0.001f);

            TestPlay.Tap(Keyboard.current.escapeKey);
            Assert.Equal("Seated", TestPlay.State(flow));
            Assert.Equal("None", Face(flow));
            Assert.False(WorkshopScene.Read<bool>(flow, "isPaused"));
            Host.Run(1f);
            Assert.True(Vector3.Distance(WorkshopScene.Find<Transform>("Camera marks/Desk - seated").position, Camera.main.transform.position) < 0.05f);
            TestPlay.Tap(Keyboard.current.escapeKey);
            Assert.True(WorkshopScene.Read<bool>(flow, "isPaused"));
            Assert.Empty(Host.Exceptions);
        }

        // J17: H on the routing face asks Pip for the routing hint.
        [Fact]
        public void HintOnTheRoutingFaceSaysTheRoutingHint()
        {
            Host.Reset();
            WorkshopGameFlow flow = TestPlay.StartPastTutorial();
            PickUp(flow);
            TurnCube(new Vector2(-360f, 0f));
            Assert.Equal("PowerRouting", Face(flow));
            WaitForQuiet(flow);

            TestPlay.Tap(Keyboard.current.hKey);
            Assert.Equal("ROUTING_HINT", ActiveKey(flow));
            Host.Step();
            Assert.Equal("Watch the pattern, adjust the levers, then press CONFIRM to check them.", TestPlay.Subtitles().text);
            Assert.Empty(Host.Exceptions);
        }

        // RequestContextHint: each face in view has its own hint branch. The calculator has none,
        // optics hints while its target rests, the maze once its released marble is paused, and
        // the sanctum helps only once every panel is solved and the final task has been told.
        [Fact]
        public void HintsFollowTheFaceInViewAndTheSanctumWaitsForTheFinalTask()
        {
            Host.Reset();
            WorkshopGameFlow flow = TestPlay.StartPastTutorial();
            GameObject cube = GameObject.Find("PIP Puzzle Cube");
            PickUp(flow);
            WaitForQuiet(flow);
            Assert.Null(HintFor(flow));

            TurnCube(new Vector2(-720f, 0f));
            Assert.Equal("OpticalIndex", Face(flow));
            Assert.Equal("OPTICS_HINT", HintFor(flow));

            // The maze hints once released and stepped out of the tilt view, its marble paused.
            TurnCube(new Vector2(0f, -360f));
            Assert.Equal("GravityMaze", Face(flow));
            TestPlay.ClickPart(cube, "D_Release");
            Host.Run(1f);
            Assert.Equal("MazeTilting", TestPlay.State(flow));
            TestPlay.Tap(Keyboard.current.escapeKey);
            Assert.Equal("MAZE_STUCK", HintFor(flow));

            TurnCube(new Vector2(0f, 720f));
            Assert.Equal("Sanctum", Face(flow));
            Assert.Null(HintFor(flow));

            cube.GetComponent<VesperRouting>().onSolved.Invoke();
            cube.GetComponent<VesperPressure>().onStabilized.Invoke();
            cube.GetComponent<VesperOptics>().onSolved.Invoke();
            cube.GetComponent<VesperLabyrinth>().onSolved.Invoke();
            TestPlay.RunUntil(() => WorkshopScene.Read<bool>(flow, "finalTaskPresented"), 90f);
            Assert.Equal("FINAL_HELP", HintFor(flow));
            Assert.Empty(Host.Exceptions);
        }

        // J18: after a long idle Pip says an idle line with the catalog's text and mood, speaking;
        // repeated failures queue FAILURE_SUPPORT, which waits for the idle line to end and then
        // plays with the catalog's mood and the minutes left filled in; a finished line leaves
        // Pip's face Happy and quiet.
        [Fact]
        public void PipSpeaksCatalogLinesOneAtATimeAfterIdleAndRepeatedFailures()
        {
            Host.Reset();
            WorkshopGameFlow flow = TestPlay.StartPastTutorial(f => f.gameplaySeconds = 200f);
            PipDialogueCueCatalog catalog = WorkshopScene.Find<PipDialogueCueCatalog>("Workshop UI/Pip Dialogue Cues");
            catalog.TryGetCue("FAILURE_SUPPORT", out PipDialogueCueEntry support);
            support.subtitleText = "Hey. {minutesRemaining} minutes is plenty. I'm still on your side.";
            PipPixelScreen screen = CubeScene.Find(GameObject.Find("PIP Puzzle Cube"), "PIP_PixelScreen").GetComponent<PipPixelScreen>();

            Host.Run(44f);
            Assert.Equal(string.Empty, ActiveKey(flow));
            TestPlay.RunUntil(() => ActiveKey(flow) != string.Empty, 2f);
            string idle = ActiveKey(flow);
            Assert.Contains(idle, new[] { "IDLE_A", "IDLE_B" });
            catalog.TryGetCue(idle, out PipDialogueCueEntry idleEntry);
            Host.Step();
            Assert.Equal(idleEntry.subtitleText, TestPlay.Subtitles().text);
            Assert.Equal(idle == "IDLE_A" ? PipPixelScreen.Mood.Curious : PipPixelScreen.Mood.Wink, WorkshopScene.Read<PipPixelScreen.Mood>(screen, "mood"));
            Assert.True(WorkshopScene.Read<bool>(screen, "talking"));

            VesperRouting routing = GameObject.Find("PIP Puzzle Cube").GetComponent<VesperRouting>();
            for (int i = 0; i < 3; i++) routing.onFailed.Invoke();
            Host.Step();
            Assert.Equal(idle, ActiveKey(flow));
            TestPlay.RunUntil(() => ActiveKey(flow) != idle, 10f);
            Assert.Equal("FAILURE_SUPPORT", ActiveKey(flow));
            Host.Step();
            Assert.Equal("Hey. 3 minutes is plenty. I'm still on your side.", TestPlay.Subtitles().text);
            Assert.Equal(PipPixelScreen.Mood.Sad, WorkshopScene.Read<PipPixelScreen.Mood>(screen, "mood"));
            Assert.True(WorkshopScene.Read<bool>(screen, "talking"));

            TestPlay.RunUntil(() => ActiveKey(flow) == string.Empty, 10f);
            Host.Step();
            Assert.Equal(string.Empty, TestPlay.Subtitles().text);
            Assert.Equal(PipPixelScreen.Mood.Happy, WorkshopScene.Read<PipPixelScreen.Mood>(screen, "mood"));
            Assert.False(WorkshopScene.Read<bool>(screen, "talking"));
            Assert.Empty(Host.Exceptions);
        }

        // UpdateDialogue and QueueDialogueCue: the highest priority plays first even when queued
        // later, equal priorities keep their queue order, the first routing failure queues the A
        // line, a one-shot cue (TIME_FIVE) is not said twice, while a cue the code lists as
        // repeatable (FAILURE_SUPPORT) is.
        [Fact]
        public void DialogueGoesByPriorityThenQueueOrderAndOneShotCuesPlayOnce()
        {
            Host.Reset();
            WorkshopGameFlow flow = TestPlay.StartPastTutorial();
            GameObject cube = GameObject.Find("PIP Puzzle Cube");
            VesperRouting routing = cube.GetComponent<VesperRouting>();
            routing.onFailed.Invoke();
            Assert.True((bool)typeof(WorkshopGameFlow).GetMethod("IsCuePending", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(flow, new object[] { "ROUTING_FAIL_A" }));
            for (int i = 0; i < 2; i++) routing.onFailed.Invoke();
            cube.GetComponent<VesperOptics>().onSolved.Invoke();
            cube.GetComponent<VesperPressure>().onStabilized.Invoke();
            List<string> spoken = Record(flow, 20f);
            Assert.Equal(new[] { "OPTICS_SOLVED", "PRESSURE_SOLVED", "CLUE_FIRST" }, spoken.GetRange(0, 3));
            Assert.Contains("FAILURE_SUPPORT", spoken);
            WaitForQuiet(flow);

            WorkshopScene.Write(flow, "timeRemaining", 300.3f);
            Host.Run(1f);
            Assert.Equal("TIME_FIVE", ActiveKey(flow));
            WaitForQuiet(flow);
            WorkshopScene.Write(flow, "timeRemaining", 300.3f);
            Assert.DoesNotContain("TIME_FIVE", Record(flow, 2f));

            for (int i = 0; i < 3; i++) routing.onFailed.Invoke();
            Host.Step();
            Assert.Equal("FAILURE_SUPPORT", ActiveKey(flow));
            Assert.Empty(Host.Exceptions);
        }

        // J5 in the flow: the first finished calculation on the calculator face draws CALC_FIRST,
        // the first invalid one CALC_ERROR.
        [Fact]
        public void CalculatorFaceLinesPraiseTheFirstResultAndOwnTheFirstError()
        {
            Host.Reset();
            WorkshopGameFlow flow = TestPlay.StartPastTutorial();
            PickUp(flow);
            WaitForQuiet(flow);

            ClickKeys("1", "Add", "2", "Equals");
            TestPlay.RunUntil(() => ActiveKey(flow) != string.Empty, 1f);
            Assert.Equal("CALC_FIRST", ActiveKey(flow));
            Host.Step();
            Assert.Equal("Arithmetic! I was built for this. Literally.", TestPlay.Subtitles().text);

            ClickKeys("Clear", "1", "Divide", "0", "Equals");
            TestPlay.RunUntil(() => ActiveKey(flow) == "CALC_ERROR", 10f);
            Host.Step();
            Assert.Equal("That one doesn't compute. My face is fine. My maths is confused.", TestPlay.Subtitles().text);
            Assert.Empty(Host.Exceptions);
        }

        // J6 in the flow: on the calculator face the camera zooms in by PaperFocusZoomDegrees
        // while the pointer is over the paper and back out when it leaves; the first stroke
        // draws PAPER_01.
        [Fact]
        public void PaperOnTheCalculatorFaceZoomsTheViewAndPraisesTheFirstStroke()
        {
            Host.Reset();
            WorkshopGameFlow flow = TestPlay.StartPastTutorial();
            PickUp(flow);
            WaitForQuiet(flow);
            float zoom = WorkshopScene.Read<float>(typeof(WorkshopGameFlow), "PaperFocusZoomDegrees");
            float baseFieldOfView = Camera.main.fieldOfView;
            Vector2 paper = Camera.main.WorldToScreenPoint(CubeScene.Find(GameObject.Find("PIP Puzzle Cube"), "PAPER").GetComponent<Renderer>().bounds.center);

            Host.MovePointer(paper);
            Host.Run(0.5f);
            Assert.Equal(baseFieldOfView - zoom, Camera.main.fieldOfView, 3);
            Host.MovePointer(new Vector2(100f, 100f));
            Host.Run(0.5f);
            Assert.Equal(baseFieldOfView, Camera.main.fieldOfView, 3);

            WorkshopScene.Drag(Mouse.current.leftButton, paper + new Vector2(0f, 20f), paper - new Vector2(0f, 20f), 10);
            Assert.Equal("PAPER_01", ActiveKey(flow));
            Host.Step();
            Assert.Equal("Beautiful. I'm assuming that's important.", TestPlay.Subtitles().text);
            Assert.Empty(Host.Exceptions);
        }

        private static void PickUp(WorkshopGameFlow flow)
        {
            Vector2 centre = CubeCentre();
            WorkshopScene.Drag(Mouse.current.leftButton, centre, centre);
            TestPlay.RunUntil(() => TestPlay.State(flow) == "FaceFocused" && !WorkshopScene.Read<bool>(flow, "cameraTransition"), 3f);
        }

        // A right-drag from the cube's centre, then the face lock.
        private static void TurnCube(Vector2 by)
        {
            Vector2 centre = CubeCentre();
            WorkshopScene.Drag(Mouse.current.rightButton, centre, centre + by, 20);
            Host.Run(1f);
        }

        // Presses H on a quiet Pip; the line it starts, or null when none.
        private static string HintFor(WorkshopGameFlow flow)
        {
            WaitForQuiet(flow);
            TestPlay.Tap(Keyboard.current.hKey);
            string key = ActiveKey(flow);
            return key == string.Empty ? null : key;
        }

        private static void ClickKeys(params string[] keys)
        {
            GameObject cube = GameObject.Find("PIP Puzzle Cube");
            foreach (string key in keys) TestPlay.ClickPart(cube, "Key_" + key);
        }

        private static Vector2 CubeCentre()
        {
            return Camera.main.WorldToScreenPoint(GameObject.Find("PIP Puzzle Cube").transform.position);
        }

        // Steps until nothing is spoken or queued for half a second.
        private static void WaitForQuiet(WorkshopGameFlow flow)
        {
            int quietFrames = 0;
            for (int frame = 0; frame < 60 * 60 && quietFrames < 30; frame++)
            {
                Host.Step();
                quietFrames = ActiveKey(flow) == string.Empty && WorkshopScene.Read<IList>(flow, "reactionQueue").Count == 0 ? quietFrames + 1 : 0;
            }
            Assert.Equal(30, quietFrames);
        }

        // The lines that begin over the next seconds, in order.
        private static List<string> Record(WorkshopGameFlow flow, float seconds)
        {
            List<string> spoken = new List<string>();
            string last = ActiveKey(flow);
            if (last != string.Empty) spoken.Add(last);
            for (int frame = 0; frame < seconds * 60f; frame++)
            {
                Host.Step();
                string key = ActiveKey(flow);
                if (key != last && key != string.Empty) spoken.Add(key);
                last = key;
            }
            return spoken;
        }

        private static string ActiveKey(WorkshopGameFlow flow) => WorkshopScene.Read<string>(flow, "activeReactionKey") ?? string.Empty;

        private static string Face(WorkshopGameFlow flow) => WorkshopScene.Read<object>(flow, "currentFace").ToString();
    }
}
