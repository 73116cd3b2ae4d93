/*
 * Tests for the regulator, optics and routing puzzles on a cube that CubeScene builds. Some tests
 * play through a face camera with simulated pointer input. Others call the puzzle components
 * directly. Each test resets Host, builds a fresh cube, counts UnityEvent firings through
 * listeners and moves time with Host.Step or Host.Run. Each ends by asserting that Host.Exceptions
 * is empty. Shared helpers work out wheel turns, angular errors, exact step lengths and the code
 * shown on the routing screen, so tests can land just inside or just outside a threshold.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Vesper;
using Xunit;

namespace Workshop.Tests
{
    public class PressureOpticsRoutingTests
    {
        // J7: dragging the wheel through the camera keeps the needle in the sweeping band until the gauge stabilizes.
        [Fact]
        public void DraggingTheWheelInTheBandFillsTheGaugeUntilItStabilizes()
        {
            Host.Reset();
            GameObject cube = CubeScene.Build();
            VesperPressure pressure = cube.GetComponent<VesperPressure>();
            Camera camera = CubeScene.FaceCamera(CubeScene.Find(cube, "RegulatorAssembly"));
            Transform needle = CubeScene.Find(cube, "B_Needle");
            Transform hinge = CubeScene.Find(cube, "B_RegisterHinge");
            Quaternion needleRest = needle.localRotation, hingeRest = hinge.localRotation;
            int stabilized = 0;
            pressure.onStabilized.AddListener(() => stabilized++);
            // The hub is the centre of the wheel's collider bounds, because CubeScene builds
            // B_Wheel as a Part with a BoxCollider.
            Vector2 hub = CubeScene.ScreenPoint(camera, CubeScene.Find(cube, "B_Wheel"));

            // The press starts 40 pixels right of the hub, and the loop keeps that 40-pixel
            // radius, so only the pointer's angle about the hub changes.
            Host.MovePointer(hub + new Vector2(40f, 0f));
            Host.Step();
            // Stepping between the move and the press makes the pointer position visible before
            // the button goes down, so the press should start a drag on the wheel.
            Host.Press(Mouse.current.leftButton);
            Host.Step();
            Assert.True(pressure.IsDragging);
            // Turning the pointer counter-clockwise about the hub lowers the pressure by 1/360 per degree.
            float worstNeedleError = 0f;
            for (int frame = 0; frame < 900 && !pressure.IsSolved; frame++)
            {
                // This angle takes pressure 0.5 at the starting angle and turns clockwise as the
                // target rises. For example, Target 0.75 gives −π/2, so the pointer goes straight
                // below the hub, a 90° clockwise turn worth +0.25 pressure.
                float radians = (0.5f - pressure.Target) * 2f * Mathf.PI;
                Host.MovePointer(hub + 40f * new Vector2(Mathf.Cos(radians), Mathf.Sin(radians)));
                Host.Step();
                float needleAngle = Quaternion.Angle(needleRest, needle.localRotation);
                // The expected needle swing is 244° times the pressure's distance from 0.5, so
                // pressure 0.75 means 61°. Quaternion.Angle is unsigned, so both sides use
                // absolute values.
                worstNeedleError = Mathf.Max(worstNeedleError, Mathf.Abs(needleAngle - Mathf.Abs(244f * (pressure.Pressure - 0.5f))));
            }
            Host.Release(Mouse.current.leftButton);
            // The run after release gives time for the register hinge to reach the 106° asserted
            // below.
            Host.Run(1f);

            Assert.True(pressure.IsSolved);
            Assert.Equal(1, stabilized);
            Assert.Equal(1f, pressure.Fill);
            Assert.True(worstNeedleError < 0.5f, "needle off the pressure by " + worstNeedleError + "°");
            Assert.Equal(106f, Quaternion.Angle(hingeRest, hinge.localRotation), 0.5f);
            Assert.Empty(Host.Exceptions);
        }

        // Issue 7: RegulatorLiquid, as VesperPressure drives it, meshes a closed liquid body holding the fill's share of the vessel.
        [Fact]
        public void UprightLiquidIsAClosedBodyWhoseTopAndVolumeMatchTheFill()
        {
            Host.Reset();
            const float fill = 0.5f;
            GameObject cube = CubeScene.Build();
            VesperPressure pressure = cube.GetComponent<VesperPressure>();
            // Fill is written through reflection. One Step then lets VesperPressure rebuild the
            // liquid mesh from it.
            typeof(VesperPressure).GetProperty(nameof(VesperPressure.Fill)).SetValue(pressure, fill);
            Host.Step();

            Transform regulator = CubeScene.Find(cube, "RegulatorAssembly");
            Transform liquid = CubeScene.Find(cube, "B_Liquid");
            // The vessel as CubeScene places it: 0.266 tall, radius 0.033, its middle at the box's centre.
            Vector3 middle = regulator.TransformPoint(new Vector3(0.3f, 0f, 0.03f));
            Vector3 up = regulator.up;
            Mesh mesh = liquid.GetComponent<MeshFilter>().sharedMesh;
            // Vertices are taken relative to the vessel's middle, so the tetrahedron volumes below
            // are measured from that point and projections on up give heights from mid-vessel.
            Vector3[] world = mesh.vertices.Select(v => liquid.TransformPoint(v) - middle).ToArray();
            int[] triangles = mesh.triangles;
            Vector3 areaSum = Vector3.zero;
            double volume = 0;
            for (int i = 0; i < triangles.Length; i += 3)
            {
                Vector3 a = world[triangles[i]], b = world[triangles[i + 1]], c = world[triangles[i + 2]];
                // Each cross product is twice a triangle's vector area. On a closed surface wound
                // one consistent way these sum to zero, so a hole or a flipped triangle leaves a
                // remainder.
                areaSum += Vector3.Cross(b - a, c - a);
                // Each term is the signed volume of the tetrahedron from the origin to the
                // triangle. Summed over a closed surface, they give the enclosed volume, positive
                // when the triangles are wound outward.
                volume += Vector3.Dot(a, Vector3.Cross(b, c)) / 6.0;
            }
            // The 64-sided prism the liquid is cut from.
            double vessel = 0.5 * 64 * 0.033 * 0.033 * System.Math.Sin(2 * System.Math.PI / 64) * 0.266;
            // Fill maps onto 3.5%–96.5% of the vessel. With fill 0.5 the share is 0.5, so the top
            // should sit at mid-height (0 below) and the bottom at −0.133.
            float share = Mathf.Lerp(0.035f, 0.965f, fill);

            Assert.True(areaSum.magnitude < 1e-6f, "open or mis-wound surface, area sum " + areaSum.magnitude);
            Assert.Equal(share, volume / vessel, 0.002);
            Assert.Equal((share - 0.5f) * 0.266f, world.Max(v => Vector3.Dot(v, up)), 0.0002f);
            Assert.Equal(-0.133f, world.Min(v => Vector3.Dot(v, up)), 0.0002f);
            Assert.Empty(Host.Exceptions);
        }

        // Pressure rules: fill only inside the band, heat outside it, overheat vents and cooling resets the gauge.
        [Fact]
        public void PressureFillsInsideTheBandHeatsOutsideAndVentsOnOverheat()
        {
            Host.Reset();
            GameObject cube = CubeScene.Build();
            VesperPressure pressure = cube.GetComponent<VesperPressure>();
            int overheated = 0;
            pressure.onOverheated.AddListener(() => overheated++);
            Host.Step();

            // Turning by (Target − Pressure)·360° sets the pressure onto the target each frame, at
            // 1/360 per degree. Sixty frames in the band should give fill 0.16 and no heat.
            for (int frame = 0; frame < 60; frame++) { pressure.TurnWheel((pressure.Target - pressure.Pressure) * 360f); Host.Step(); }
            Assert.Equal(0.16f, pressure.Fill, 0.01f);
            Assert.Equal(0f, pressure.Heat);

            // Sixty frames held at the far end cost 0.043 of fill and build heat to 0.235.
            for (int frame = 0; frame < 60; frame++) { TurnAway(pressure); Host.Step(); }
            Assert.Equal(0.16f - 0.043f, pressure.Fill, 0.01f);
            Assert.Equal(0.235f, pressure.Heat, 0.01f);

            // Holding out of the band for up to 600 frames should end in exactly one overheat,
            // which empties the fill and starts cooling.
            for (int frame = 0; frame < 600 && overheated == 0; frame++) { TurnAway(pressure); Host.Step(); }
            Assert.Equal(1, overheated);
            Assert.Equal(0f, pressure.Fill);
            Assert.True(pressure.IsCooling);
            float vented = pressure.Pressure;
            // While cooling, the wheel is locked, so a 90° turn must leave the pressure unchanged.
            pressure.TurnWheel(90f);
            Assert.Equal(vented, pressure.Pressure);

            // After 1.9 s the cooldown is over: heat is zero, pressure and target are back at 0.5,
            // and no second overheat has fired.
            Host.Run(1.9f);
            Assert.False(pressure.IsCooling);
            Assert.Equal(0f, pressure.Heat);
            Assert.Equal(0.5f, pressure.Pressure);
            Assert.Equal(0.5f, pressure.Target);
            Assert.Equal(1, overheated);
            Assert.Empty(Host.Exceptions);
        }

        // J8: clicking the focus key through the camera: a miss off target, then three timed hits that speed the sweep and solve.
        [Fact]
        public void ClickingTheFocusKeyOnTheTargetScoresHitsUntilSolved()
        {
            Host.Reset();
            GameObject cube = CubeScene.Build();
            VesperOptics optics = cube.GetComponent<VesperOptics>();
            Camera camera = CubeScene.FaceCamera(CubeScene.Find(cube, "OpticalAssembly"));
            int solved = 0, missed = 0;
            optics.onSolved.AddListener(() => solved++);
            optics.onMissed.AddListener(() => missed++);
            Host.MovePointer(CubeScene.ScreenPoint(camera, CubeScene.Find(cube, "C_FocusKey")));
            Host.Step(Tick);

            // The indicator starts at least 60° from the target, so this first click has to miss.
            Assert.True(Error(optics) >= 60f);
            ClickFocusKey();
            Assert.Equal(1, missed);
            Assert.Equal(0, optics.Hits);

            for (int hit = 1; hit <= 3; hit++)
            {
                // Steps of 1/60 s cover relocation and the far sweep. Near the target, Tick steps
                // keep each move under about 0.54°, even at the 130°/s of the third sweep, until
                // the error drops below 3°. The loop gives up after 2400 steps.
                for (int step = 0; step < 2400 && (optics.IsTargetRelocating || Error(optics) >= 3f); step++)
                    Host.Step(optics.IsTargetRelocating || Error(optics) > 20f ? 1f / 60f : Tick);
                ClickFocusKey();
                Assert.Equal(hit, optics.Hits);
                // The third hit solves the puzzle, so there is no further sweep speed to check.
                if (hit == 3) break;
                float before = optics.IndicatorAngle;
                Host.Step(Tick);
                // After hit n the sweep speed is 70 + 30n °/s: 100 after the first hit and 130
                // after the second. It is measured as the angle moved in one Tick.
                Assert.Equal(70f + 30f * hit, Mathf.DeltaAngle(before, optics.IndicatorAngle) / Tick, 0.5f);
            }
            Assert.True(optics.IsSolved);
            Assert.Equal(1, solved);
            Assert.Equal(1, missed);
            Assert.Empty(Host.Exceptions);
        }

        // Optics rule: the tolerance is 12° and shrinks by 2° per hit; just outside it misses, just inside it hits.
        [Fact]
        public void FocusToleranceShrinksWithEachHit()
        {
            Host.Reset();
            GameObject cube = CubeScene.Build();
            VesperOptics optics = cube.GetComponent<VesperOptics>();
            int missed = 0;
            optics.onMissed.AddListener(() => missed++);
            Host.Step(Tick);

            for (int hits = 0; hits < 3; hits++)
            {
                // The tolerance is 12°, 10° and 8° for zero, one and two hits.
                float tolerance = 12f - 2f * hits;
                while (optics.IsTargetRelocating) Host.Step(Tick);
                // The indicator is placed 0.3° outside the tolerance. PressFocus returns false and
                // adds one miss without changing the hit count.
                StepToError(optics, tolerance + 0.3f);
                Assert.False(optics.PressFocus());
                Assert.Equal(hits + 1, missed);
                Assert.Equal(hits, optics.Hits);

                StepToError(optics, tolerance - 0.3f);
                Assert.True(optics.PressFocus());
                Assert.Equal(hits + 1, optics.Hits);
            }
            Assert.True(optics.IsSolved);
            Assert.Equal(3, missed);
            Assert.Empty(Host.Exceptions);
        }

        // J9: read the target off the screen, pull the levers to match and click CONFIRM; a wrong submit fails, three stages solve.
        [Fact]
        public void PullingTheLeversToTheShownPatternAndConfirmingSolvesThreeStages()
        {
            Host.Reset();
            GameObject cube = CubeScene.Build();
            VesperRouting routing = cube.GetComponent<VesperRouting>();
            Transform panel = CubeScene.Find(cube, "PuzzleA");
            Camera camera = CubeScene.FaceCamera(panel);
            PipPixelScreen screen = CubeScene.Find(cube, "A_PixelScreen").GetComponent<PipPixelScreen>();
            Transform hinge = CubeScene.Find(cube, "RegisterPivotA");
            Quaternion hingeRest = hinge.localRotation;
            int solved = 0, failed = 0;
            routing.onSolved.AddListener(() => solved++);
            routing.onFailed.AddListener(() => failed++);
            Vector2 confirm = CubeScene.ScreenPoint(camera, CubeScene.Find(cube, "RouteTest"));
            Host.Step();

            // All levers at rest is never a code.
            TestPlay.Click(confirm);
            Assert.Equal(1, failed);
            Assert.Equal(0, routing.CompletedStages);
            Host.Run(1f);

            // A set bit means that lever is at rest, so 7 means all three are at rest. Codes run
            // from 1 to 6, so 0 and 7 are never asked for.
            int mask = 7;
            for (int stage = 1; stage <= 3; stage++)
            {
                int target = ShownTarget(screen);
                for (int lever = 0; lever < 3; lever++)
                    if (((mask ^ target) & (1 << lever)) != 0)
                        PullLever(camera, panel, CubeScene.Find(cube, "LeverA_" + (lever + 1)), (mask & (1 << lever)) != 0);
                mask = target;
                TestPlay.Click(confirm);
                Assert.Equal(stage, routing.CompletedStages);
                Host.Run(1f);
            }
            Assert.True(routing.IsSolved);
            Assert.Equal(1, solved);
            Assert.Equal(1, failed);
            // Solving swings RegisterPivotA 106° from rest, the same angle the regulator's hinge
            // reaches.
            Assert.Equal(106f, Quaternion.Angle(hingeRest, hinge.localRotation), 0.5f);
            Assert.Empty(Host.Exceptions);
        }

        // Routing rules: stage targets differ, a wrong pattern doesn't advance, fires onFailed and restarts with a new first code.
        [Fact]
        public void EachRoutingStageWantsANewPatternAndAWrongOneRestarts()
        {
            Host.Reset();
            GameObject cube = CubeScene.Build();
            VesperRouting routing = cube.GetComponent<VesperRouting>();
            PipPixelScreen screen = CubeScene.Find(cube, "A_PixelScreen").GetComponent<PipPixelScreen>();
            int failed = 0;
            routing.onFailed.AddListener(() => failed++);
            Host.Step();

            int mask = 7;
            int first = ShownTarget(screen);
            Match(routing, ref mask, first);
            Assert.True(routing.Submit());
            int second = ShownTarget(screen);
            Assert.NotEqual(first, second);
            // The levers still show the first code, which is wrong for stage two.
            Assert.False(routing.Submit());
            Assert.Equal(0, routing.CompletedStages);
            Assert.Equal(1, failed);
            // The test resumes with mask 7, treating every lever as back at rest after the failed
            // submit.
            mask = 7;

            var codes = new List<int>();
            for (int stage = 0; stage < 3; stage++)
            {
                codes.Add(ShownTarget(screen));
                Match(routing, ref mask, codes[stage]);
                Assert.True(routing.Submit());
            }
            // The restart's first code differs from the stage-two code shown before the failure.
            // The three stage codes are all distinct and lie in 1–6.
            Assert.NotEqual(second, codes[0]);
            Assert.Equal(3, codes.Distinct().Count());
            Assert.All(codes, code => Assert.InRange(code, 1, 6));
            Assert.True(routing.IsSolved);
            Assert.Equal(1, failed);
            Assert.Empty(Host.Exceptions);
        }

        /// <summary>
        /// A 240 Hz step, used where a sweep has to be sampled finely.
        /// </summary>
        const float Tick = 1f / 240f;

        static void TurnAway(VesperPressure pressure)
        {
            // Drives the pressure to the end on the far side of the target: 0 when Target is above
            // 0.5, otherwise 1. This leaves it at least 0.5 off target.
            pressure.TurnWheel(((pressure.Target > 0.5f ? 0f : 1f) - pressure.Pressure) * 360f);
        }

        static float Error(VesperOptics optics)
        {
            // DeltaAngle gives the shortest signed difference, so an indicator at 350° and a
            // target at 10° have an error of 20°, not 340°.
            return Mathf.Abs(Mathf.DeltaAngle(optics.IndicatorAngle, optics.TargetAngle));
        }

        // One step that brings the sweeping indicator to the given angle short of the target.
        static void StepToError(VesperOptics optics, float error)
        {
            // Same speed rule as the sweep assertion in the J8 test: 70°/s plus 30 per hit.
            float speed = 70f + 30f * optics.Hits;
            // Repeat wraps the forward distance into 0–360, so the step always goes ahead along
            // the sweep. For example, target 100°, error 12.3° and indicator 50° give 37.7°, which
            // is 0.539 s at 70°/s.
            Host.Step(Mathf.Repeat(optics.TargetAngle - error - optics.IndicatorAngle, 360f) / speed);
        }

        static void ClickFocusKey()
        {
            // Each button edge gets its own Tick step, so the press and the release land in
            // separate frames.
            Host.Press(Mouse.current.leftButton);
            Host.Step(Tick);
            Host.Release(Mouse.current.leftButton);
            Host.Step(Tick);
        }

        // Drags a lever's grip from its current tip to the other one, a little past it.
        static void PullLever(Camera camera, Transform panel, Transform lever, bool atRest)
        {
            // The grip tip sits 0.219 from the lever's pivot: 45° up and outward at rest, 45° down
            // and outward when thrown. Both tips are in the panel's local space, since the levers
            // are children of PuzzleA.
            Vector3 rest = panel.TransformPoint(lever.localPosition + new Vector3(0f, 1f, 1f).normalized * 0.219f);
            Vector3 thrown = panel.TransformPoint(lever.localPosition + new Vector3(0f, -1f, 1f).normalized * 0.219f);
            Vector2 from = camera.WorldToScreenPoint(atRest ? rest : thrown);
            Vector2 to = camera.WorldToScreenPoint(atRest ? thrown : rest);
            // Going 10 pixels past the far tip makes sure the drag covers the lever's full travel.
            to += (to - from).normalized * 10f;
            Host.MovePointer(from);
            Host.Step();
            Host.Press(Mouse.current.leftButton);
            Host.Step();
            // The drag moves in five steps, one frame each, rather than jumping to the end point.
            for (int i = 1; i <= 5; i++) { Host.MovePointer(Vector2.Lerp(from, to, i / 5f)); Host.Step(); }
            Host.Release(Mouse.current.leftButton);
            Host.Run(0.3f);
        }

        static void Match(VesperRouting routing, ref int mask, int target)
        {
            for (int lever = 0; lever < 3; lever++)
                if (((mask ^ target) & (1 << lever)) != 0) routing.Toggle(lever);
            mask = target;
        }

        // The code on the routing screen: lane n's pulse drops to row 32 when lever n should stay at rest.
        static int ShownTarget(PipPixelScreen screen)
        {
            Color32[] pixels = ((Texture2D)screen.GetComponent<Renderer>().material.GetTexture("_PixelMap")).GetPixels32();
            int code = 0;
            for (int lane = 0; lane < 3; lane++)
                if (pixels[32 * 160 + 9 + 49 * lane + 15].a > 0) code |= 1 << lane;
            return code;
        }
    }
}
