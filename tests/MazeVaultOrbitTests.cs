using UnityEngine;
using UnityEngine.InputSystem;
using Vesper;
using Xunit;

namespace Workshop.Tests
{
    public class MazeVaultOrbitTests
    {
        // J10/J11: a click on RELEASE frees the marble; tilting the cube rolls it along the tilt to the exit, and panel D opens.
        [Fact]
        public void MazeReleaseRollAndSolve()
        {
            Host.Reset();
            GameObject cube = CubeScene.Build();
            VesperLabyrinth labyrinth = cube.GetComponent<VesperLabyrinth>();
            Transform maze = CubeScene.Find(cube, "MazeAssembly");
            Transform ball = CubeScene.Find(cube, "D_Ball");
            Transform hinge = CubeScene.Find(cube, "D_RegisterHinge");
            Quaternion hingeRest = hinge.localRotation;
            Camera camera = CubeScene.FaceCamera(maze);
            int released = 0, solved = 0;
            labyrinth.onReleased.AddListener(() => released++);
            labyrinth.onSolved.AddListener(() => solved++);
            Host.Step();

            TestPlay.Click(CubeScene.ScreenPoint(camera, CubeScene.Find(cube, "D_Release")));
            Assert.Equal(1, released);
            Assert.True(labyrinth.IsReleased);

            // Maze local -y is world -z, local +x is world -x.
            Tilt(cube, Vector3.back);
            Host.Run(3f);
            Tilt(cube, Vector3.left);
            Host.Run(3f);
            Vector3 atRight = maze.InverseTransformPoint(ball.position);
            Assert.Equal(0.38f, atRight.x, 0.01f);
            Tilt(cube, Vector3.back);
            Host.Run(3f);
            Tilt(cube, Vector3.right);
            Host.Run(3f);

            Assert.Equal(1, solved);
            Assert.True(labyrinth.IsSolved);
            Assert.True(maze.InverseTransformPoint(ball.position).x <= -0.3f);
            // The panel swings 106° outward: its floor-facing side (local -y) turns to the face normal (+z).
            Assert.Equal(106f, Quaternion.Angle(hingeRest, hinge.localRotation), 0.5f);
            Assert.True((hinge.localRotation * Vector3.down).z > 0.9f);
            Assert.Empty(Host.Exceptions);
        }

        // J10 rules: the wall stops the marble rolling downhill; while paused it holds still, and it carries on when resumed.
        [Fact]
        public void MazeWallStopsMarbleAndPauseFreezesIt()
        {
            Host.Reset();
            GameObject cube = CubeScene.Build();
            VesperLabyrinth labyrinth = cube.GetComponent<VesperLabyrinth>();
            Transform maze = CubeScene.Find(cube, "MazeAssembly");
            Transform ball = CubeScene.Find(cube, "D_Ball");
            Camera camera = CubeScene.FaceCamera(maze);
            Host.Step();
            TestPlay.Click(CubeScene.ScreenPoint(camera, CubeScene.Find(cube, "D_Release")));

            // Downhill toward local -y: the wall's top face (y 0.12) holds the marble's centre at 0.14.
            Tilt(cube, Vector3.back);
            Host.Run(3f);
            Vector3 atWall = maze.InverseTransformPoint(ball.position);
            Assert.Equal(0.14f, atWall.y, 0.005f);
            Assert.Equal(-0.3f, atWall.x, 0.005f);

            // Paused with the tilt toward open floor (local +x), the marble stays put.
            Tilt(cube, Vector3.left);
            labyrinth.SetSimulationPaused(true);
            Host.Run(1f);
            Assert.Equal(atWall, maze.InverseTransformPoint(ball.position));

            labyrinth.SetSimulationPaused(false);
            Host.Run(1f);
            Assert.True(maze.InverseTransformPoint(ball.position).x > atWall.x + 0.1f);
            Assert.Empty(Host.Exceptions);
        }

        // J12: clicking the dials to 458292 and CONFIRM unlocks once progression is ready; the hatch opens once authorized.
        [Fact]
        public void VaultOpensOnClickedCode()
        {
            Host.Reset();
            GameObject cube = CubeScene.Build();
            VesperVault vault = cube.GetComponent<VesperVault>();
            Camera camera = CubeScene.FaceCamera(CubeScene.Find(cube, "VaultAssembly"));
            int unlockStarted = 0, opened = 0;
            vault.onUnlockStarted.AddListener(() => unlockStarted++);
            vault.onOpened.AddListener(() => opened++);
            vault.SetProgressionReady(true);
            vault.SetOpeningAuthorized(false);
            Host.Step();

            // Steps per dial to reach 4 5 8 2 9 2 from 0 (negative = down).
            int[] steps = { 4, 5, -2, 2, -1, 2 };
            for (int dial = 0; dial < 6; dial++)
            {
                Transform control = CubeScene.Find(cube, (steps[dial] > 0 ? "VaultUp_" : "VaultDown_") + (dial + 1));
                for (int step = 0; step < System.Math.Abs(steps[dial]); step++) TestPlay.Click(CubeScene.ScreenPoint(camera, control));
            }
            TestPlay.Click(CubeScene.ScreenPoint(camera, CubeScene.Find(cube, "VaultConfirm")));
            Host.Run(2.5f);

            Assert.Equal(1, unlockStarted);
            Assert.Equal(0, opened);
            // Each step turns its dial by one digit, 36°.
            for (int dial = 0; dial < 6; dial++)
            {
                Transform drum = CubeScene.Find(cube, "Dial_" + (dial + 1));
                Assert.Equal(36f * System.Math.Abs(steps[dial]), Quaternion.Angle(Quaternion.identity, drum.localRotation), 0.5f);
            }

            vault.SetOpeningAuthorized(true);
            Host.Run(2.5f);
            Assert.Equal(1, opened);
            Assert.True(vault.IsOpen);
            Assert.Empty(Host.Exceptions);
        }

        // J12 rules: a full wrong entry fires onIncorrectCode; digits wrap 0→9 and 9→0; the right code waits for readiness.
        [Fact]
        public void VaultCodeCheck()
        {
            Host.Reset();
            GameObject cube = CubeScene.Build();
            VesperVault vault = cube.GetComponent<VesperVault>();
            int unlockStarted = 0, incorrect = 0;
            vault.onUnlockStarted.AddListener(() => unlockStarted++);
            vault.onIncorrectCode.AddListener(() => incorrect++);
            Host.Step();

            for (int dial = 0; dial < 6; dial++) vault.StepDial(dial, 1);
            Host.Run(1f);
            Assert.Equal(1, incorrect);
            Host.Run(2f);

            // 4 by six steps down (0→9 wrap), 5 by fifteen up (9→0 wrap), 8, 2, 9 (0→9 wrap), 2.
            int[] steps = { -6, 15, -2, 2, -1, 2 };
            for (int dial = 0; dial < 6; dial++)
                for (int step = 0; step < System.Math.Abs(steps[dial]); step++) vault.StepDial(dial, steps[dial]);
            Assert.False(vault.Confirm());
            Host.Run(1f);
            Assert.Equal(0, unlockStarted);
            Assert.Equal(1, incorrect);

            vault.SetProgressionReady(true);
            Assert.Equal(1, unlockStarted);
            Assert.Empty(Host.Exceptions);
        }

        // J4 (component): right-drag turns the cube with one turn cue, release snaps to the nearest face, scroll zooms within 1.03–4.
        [Fact]
        public void OrbitDragSnapAndZoom()
        {
            Host.Reset();
            WorkshopScene.Audio();
            GameObject cube = CubeScene.Build();
            VesperCubeOrbit orbit = cube.GetComponent<VesperCubeOrbit>();
            Camera camera = CubeScene.FaceCamera(CubeScene.Find(cube, "VesperCalculator"));
            Vector2 start = new Vector2(960f, 540f);
            Host.MovePointer(start);
            Host.Step();

            // 280 px right at 0.25°/px: 70° of yaw, so the regulator face (world -x) comes nearest the viewer.
            Host.Press(Mouse.current.rightButton);
            Host.Step();
            for (int i = 1; i <= 14; i++)
            {
                Host.MovePointer(start + new Vector2(20f * i, 0f));
                Host.Step();
            }
            Assert.True(Quaternion.Angle(Quaternion.identity, cube.transform.rotation) > 30f);
            // The turn cue sounds once for the whole drag.
            Assert.Single(WorkshopScene.SoundingCues(), CysaVik.WorkshopAudioCue.CubeFaceTurn);
            Host.Release(Mouse.current.rightButton);
            Host.Run(1f);

            Transform regulator = CubeScene.Find(cube, "RegulatorAssembly");
            Assert.True(Vector3.Dot(regulator.forward, -camera.transform.forward) > 0.999f);
            Assert.True(Vector3.Dot(regulator.up, camera.transform.up) > 0.999f);
            Assert.True(Quaternion.Angle(orbit.TargetRotation, cube.transform.rotation) < 0.1f);

            Host.Scroll(new Vector2(0f, 120f));
            Host.Step();
            Assert.Equal(2f * Mathf.Exp(-0.12f), camera.transform.position.magnitude, 0.001f);
            Host.Scroll(new Vector2(0f, 120f * 30f));
            Host.Step();
            Assert.Equal(1.03f, camera.transform.position.magnitude, 0.001f);
            Host.Scroll(new Vector2(0f, -120f * 30f));
            Host.Step();
            Assert.Equal(4f, camera.transform.position.magnitude, 0.001f);
            Assert.Empty(Host.Exceptions);
        }

        // Tilts the cube so the maze face (world up at rest) slopes down toward the given world direction.
        static void Tilt(GameObject cube, Vector3 downhill)
        {
            cube.transform.rotation = Quaternion.FromToRotation(Vector3.up, (Vector3.up + downhill * 0.3f).normalized);
        }
    }
}
