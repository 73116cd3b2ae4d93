/*
 * Drives the full game from just past the tutorial through three cube faces: the gravity maze, the
 * pressure regulator with the clue panels, and the vault code. Each test turns the cube with
 * simulated mouse drags, plays the face, and reads the flow's private fields by name through
 * WorkshopScene.Read. Pip's spoken lines are collected in a shared `heard` list by Listen, which
 * advances the game at 60 frames per second and records each new activeReactionKey. TurnToFace,
 * Tilt, Settle and UntilProgressionReady all step time through Listen, so lines that start during
 * those waits are also recorded.
 */
using System.Collections.Generic;
using System.Linq;
using CysaVik;
using UnityEngine;
using UnityEngine.InputSystem;
using Vesper;
using Xunit;

namespace Workshop.Tests
{
    public class MazeFlowAndCluesTests
    {
        [Fact]
        public void GravityMazeReleasesIntoTheTiltViewAndSolvesByTilting()
        {
            Host.Reset();
            WorkshopGameFlow flow = TestPlay.StartPastTutorial();
            GameObject cube = GameObject.Find("PIP Puzzle Cube");
            VesperLabyrinth maze = cube.GetComponent<VesperLabyrinth>();
            Transform board = CubeScene.Find(cube, "MazeAssembly"), ball = CubeScene.Find(cube, "D_Ball");
            // The counters count event firings, so asserting exactly 1 checks that each event
            // fires once and does not repeat.
            int released = 0, solved = 0;
            maze.onReleased.AddListener(() => released++);
            maze.onSolved.AddListener(() => solved++);
            List<string> heard = new List<string>();

            // A 360 px downward right-drag brings the GravityMaze face toward the viewer.
            TurnToFace(flow, new Vector2(0f, -360f), heard);
            Assert.Equal("GravityMaze", Field(flow, "currentFace"));
            Vector2 release = CubeScene.ScreenPoint(Camera.main, CubeScene.Find(cube, "D_Release"));
            // A drag that starts and ends on the same point acts as a click on the release
            // control.
            WorkshopScene.Drag(Mouse.current.leftButton, release, release);
            Assert.Equal(1, released);
            Listen(flow, 1f, heard);
            // A dot product above 0.99 puts the camera within about 8° of looking straight down,
            // because acos(0.99) ≈ 8.1°.
            Assert.True(Vector3.Dot(Camera.main.transform.forward, Vector3.down) > 0.99f);
            Assert.Contains(WorkshopAudioCue.MazeGate, WorkshopScene.SoundingCues());
            Assert.Equal("MazeTilting", Field(flow, "state"));

            // Tilting toward the viewer rolls the marble down until the wall stops it.
            Tilt(flow, cube, new Vector2(0f, 100f), heard);
            Assert.InRange(board.InverseTransformPoint(ball.position).y, 0.13f, 0.15f);
            // The tilts toward the right, away from the viewer and toward the left steer the
            // marble along the maze path, and only after the last one should onSolved have fired.
            Tilt(flow, cube, new Vector2(100f, 0f), heard);
            Tilt(flow, cube, new Vector2(0f, 100f), heard);
            Tilt(flow, cube, new Vector2(-100f, 0f), heard);
            Assert.Equal(1, solved);
            // Three more seconds let the flow return to FaceFocused and the solved line start.
            Listen(flow, 3f, heard);
            Assert.Equal("FaceFocused", Field(flow, "state"));
            // These checks use Contains, so only the presence of each line is tested, not its
            // order.
            Assert.Contains("MAZE_ENTER", heard);
            Assert.Contains("MAZE_RELEASE", heard);
            Assert.Contains("MAZE_SOLVED", heard);
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void SolvedPanelsOpenWithCluesUntilTheVaultIsReady()
        {
            Host.Reset();
            WorkshopGameFlow flow = TestPlay.StartPastTutorial();
            GameObject cube = GameObject.Find("PIP Puzzle Cube");
            VesperPressure pressure = cube.GetComponent<VesperPressure>();
            VesperVault vault = cube.GetComponent<VesperVault>();
            Transform lid = CubeScene.Find(cube, "B_RegisterHinge");
            Quaternion closed = lid.localRotation;
            List<string> heard = new List<string>();
            // A 200 px right-drag brings the PressureRegulator face forward.
            TurnToFace(flow, new Vector2(200f, 0f), heard);
            Assert.Equal("PressureRegulator", Field(flow, "currentFace"));

            // The pressure regulator, solved with the mouse: the wheel is turned so the pressure follows the moving band.
            Vector2 hub = CubeScene.ScreenPoint(Camera.main, CubeScene.Find(cube, "B_Wheel"));
            float angle = 0f;
            // Pressing 60 px right of the hub grabs the wheel at angle 0, which matches the
            // starting value of `angle`.
            Host.MovePointer(hub + new Vector2(60f, 0f));
            Host.Press(Mouse.current.leftButton);
            // One step lets the press register before IsDragging is checked.
            Host.Step();
            Assert.True(pressure.IsDragging);
            // The loop is capped at 900 frames, which is 15 s at 60 frames per second, and stops
            // early once the puzzle is solved.
            for (int frame = 0; frame < 900 && !pressure.IsSolved; frame++)
            {
                // This is a proportional steer: the error times 360 gives degrees, clamped to ±15°
                // per frame. For example, an error of 0.02 gives a 7.2° step, and an error of 0.1
                // gives 36°, which is clamped to 15°. When the target is above the pressure, the
                // angle decreases and the pointer moves clockwise on screen.
                angle -= Mathf.Clamp((pressure.Target - pressure.Pressure) * 360f, -15f, 15f) * Mathf.Deg2Rad;
                // The hub's screen point is recomputed every frame so the 60 px circle stays
                // centred on the wheel.
                hub = CubeScene.ScreenPoint(Camera.main, CubeScene.Find(cube, "B_Wheel"));
                Host.MovePointer(hub + 60f * new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)));
                Listen(flow, 1f / 60f, heard);
            }
            Host.Release(Mouse.current.leftButton);
            Assert.True(pressure.IsSolved);
            Assert.Contains(WorkshopAudioCue.ObjectiveComplete, WorkshopScene.SoundingCues());
            Listen(flow, 2f, heard);
            // The lid should have swung between 100° and 110° from its closed rotation.
            Assert.InRange(Quaternion.Angle(closed, lid.localRotation), 100f, 110f);

            // The other three through their puzzles' events: later clues alternate, then the final task readies the vault.
            cube.GetComponent<VesperRouting>().onSolved.Invoke();
            cube.GetComponent<VesperOptics>().onSolved.Invoke();
            cube.GetComponent<VesperLabyrinth>().onSolved.Invoke();
            // Readiness is not immediate, because it only comes after the clue lines have played.
            Assert.False(vault.ProgressionReady);
            UntilProgressionReady(flow, vault, heard);
            Assert.True(vault.ProgressionReady);
            string[] expected = { "PRESSURE_SOLVED", "CLUE_FIRST", "CLUE_HELP", "CLUE_NEXT_A", "CLUE_NEXT_B", "ALL_SOLVED", "FINAL_TASK" };
            // The recorded lines are filtered to the expected keys, and Distinct keeps each key's
            // first occurrence in order. The result must then match `expected` element by element,
            // so this checks the order of the clues.
            Assert.Equal(expected, heard.Where(expected.Contains).Distinct());
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void RightVaultCodeWinsOnlyOnceTheFinalTaskIsGiven()
        {
            Host.Reset();
            WorkshopGameFlow flow = TestPlay.StartPastTutorial();
            GameObject cube = GameObject.Find("PIP Puzzle Cube");
            VesperVault vault = cube.GetComponent<VesperVault>();
            int unlocks = 0, opened = 0;
            vault.onUnlockStarted.AddListener(() => unlocks++);
            vault.onOpened.AddListener(() => opened++);
            List<string> heard = new List<string>();
            TurnToFace(flow, new Vector2(0f, 360f), heard);
            Assert.Equal("Sanctum", Field(flow, "currentFace"));

            // 458292 with no puzzle solved, then CONFIRM: nothing unlocks.
            int[] code = { 4, 5, 8, 2, 9, 2 };
            for (int dial = 1; dial <= 6; dial++)
            {
                bool up = code[dial - 1] <= 5;
                for (int step = 0; step < (up ? code[dial - 1] : 10 - code[dial - 1]); step++)
                    TestPlay.ClickPart(cube, (up ? "VaultUp_" : "VaultDown_") + dial);
            }
            TestPlay.ClickPart(cube, "VaultConfirm");
            Listen(flow, 1f, heard);
            Assert.Equal(0, unlocks);
            Assert.False(WorkshopScene.Read<bool>(flow, "successStarted"));

            // Dial 6 off by one, all four panels solved and the final task given; stepping it back wins.
            TestPlay.ClickPart(cube, "VaultDown_6");
            cube.GetComponent<VesperRouting>().onSolved.Invoke();
            // The regulator is completed through onStabilized here, not through onSolved.
            cube.GetComponent<VesperPressure>().onStabilized.Invoke();
            cube.GetComponent<VesperOptics>().onSolved.Invoke();
            cube.GetComponent<VesperLabyrinth>().onSolved.Invoke();
            UntilProgressionReady(flow, vault, heard);
            // Progression is ready, but the wrong dial keeps the vault locked.
            Assert.Equal(0, unlocks);
            TestPlay.ClickPart(cube, "VaultUp_6");
            // Stepping dial 6 back to 2 starts the unlock at once, without another CONFIRM.
            Assert.Equal(1, unlocks);
            Assert.True(WorkshopScene.Read<bool>(flow, "successStarted"));
            Assert.Contains(WorkshopAudioCue.SuccessStinger, WorkshopScene.SoundingCues());
            // The test waits at most 20 s for the hatch to finish opening.
            for (int second = 0; second < 20 && !vault.IsOpen; second++) Listen(flow, 1f, heard);
            Assert.True(vault.IsOpen);
            Assert.Equal(1, opened);
            Assert.Contains("FINAL_OPEN", heard);
            Assert.Empty(Host.Exceptions);
        }

        // Picks the cube up with a left click, then turns it with a right drag.
        private static void TurnToFace(WorkshopGameFlow flow, Vector2 drag, List<string> heard)
        {
            // This is the screen point of the world origin, and a left click there picks the cube
            // up.
            Vector2 centre = Camera.main.WorldToScreenPoint(Vector3.zero);
            WorkshopScene.Drag(Mouse.current.leftButton, centre, centre);
            // Settle waits until Pip falls silent, so the right drag does not overlap the pickup
            // lines.
            Settle(flow, heard);
            // The origin is projected again after the pickup, so the right drag starts from its
            // current screen point.
            centre = Camera.main.WorldToScreenPoint(Vector3.zero);
            WorkshopScene.Drag(Mouse.current.rightButton, centre, centre + drag, 20);
            Listen(flow, 1.5f, heard);
        }

        // Holds the left button on the maze board, drags by offset and keeps the tilt for 3 s.
        private static void Tilt(WorkshopGameFlow flow, GameObject cube, Vector2 offset, List<string> heard)
        {
            Vector2 from = CubeScene.ScreenPoint(Camera.main, CubeScene.Find(cube, "D_Floor"));
            Host.MovePointer(from);
            Host.Press(Mouse.current.leftButton);
            Host.Step();
            // The offset is applied in ten equal steps, one per frame; for example, (0, 100) moves
            // the pointer 10 px per frame.
            for (int i = 1; i <= 10; i++) { Host.MovePointer(from + offset * (i / 10f)); Host.Step(); }
            Listen(flow, 3f, heard);
            Host.Release(Mouse.current.leftButton);
            Listen(flow, 0.5f, heard);
        }

        private static void UntilProgressionReady(WorkshopGameFlow flow, VesperVault vault, List<string> heard)
        {
            // The wait is capped at 60 one-second Listen calls.
            for (int second = 0; second < 60 && !vault.ProgressionReady; second++) Listen(flow, 1f, heard);
        }

        // Steps the game, noting each line Pip begins.
        private static void Listen(WorkshopGameFlow flow, float seconds, List<string> heard)
        {
            // The number of frames is seconds × 60, rounded, so 1.5 s gives 90 frames and 1/60 s
            // gives 1 frame.
            for (int frame = 0; frame < Mathf.RoundToInt(seconds * 60f); frame++)
            {
                Host.Step();
                string key = WorkshopScene.Read<string>(flow, "activeReactionKey");
                // A key is recorded only if it is non-empty and differs from the last entry. A
                // line lasting many frames is therefore recorded once, but the same key coming
                // back after a different one is recorded again.
                if (!string.IsNullOrEmpty(key) && (heard.Count == 0 || heard[heard.Count - 1] != key)) heard.Add(key);
            }
        }

        // Steps until Pip has been quiet for half a second: the first pickup's introduction lines still play after a skip.
        private static void Settle(WorkshopGameFlow flow, List<string> heard)
        {
            // `quiet` counts consecutive silent frames; 30 of them make half a second, and the
            // wait gives up after 3600 frames, which is 60 s.
            for (int quiet = 0, frame = 0; quiet < 30 && frame < 3600; frame++)
            {
                Listen(flow, 1f / 60f, heard);
                // A frame counts as quiet only when no dialogue is active and the reaction queue
                // is empty; anything else resets the count to 0.
                quiet = WorkshopScene.Read<bool>(flow, "dialogueActive") || WorkshopScene.Read<System.Collections.IList>(flow, "reactionQueue").Count > 0 ? 0 : quiet + 1;
            }
        }

        /// <summary>
        /// The field is read as an object and turned into a string, so state and face values can be
        /// compared with plain strings.
        /// </summary>
        private static string Field(WorkshopGameFlow flow, string name) => WorkshopScene.Read<object>(flow, name).ToString();
    }
}
