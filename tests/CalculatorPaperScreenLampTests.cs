using System;
using System.Collections.Generic;
using System.Linq;
using CysaVik;
using Haven;
using UnityEngine;
using UnityEngine.InputSystem;
using Vesper;
using Xunit;

namespace Workshop.Tests
{
    public class CalculatorPaperScreenLampTests
    {
        // J5: keys clicked through the camera; Pip's screen shows the expression and its result,
        // and the error readouts fire onInvalidInput.
        [Fact]
        public void ClickingPipsKeysShowsExpressionAndResultOnPipsScreen()
        {
            Host.Reset();
            GameObject cube = CubeScene.Build();
            Camera camera = CubeScene.FaceCamera(CubeScene.Find(cube, "VesperCalculator"));
            Host.Step();
            VesperCalculator calculator = cube.GetComponent<VesperCalculator>();
            int invalid = 0;
            calculator.onInvalidInput.AddListener(() => invalid++);
            PipPixelScreen screen = CubeScene.Find(cube, "PIP_PixelScreen").GetComponent<PipPixelScreen>();

            ClickKeys(cube, camera, "2", "Add", "3", "Multiply", "Open", "1", "Add", "1", "Close", "Multiply", "Sqrt", "4", "Equals");
            Assert.Equal(Readout("2+3×(1+1)×√4", "14"), Pixels(screen));
            Assert.Equal(0, invalid);

            ClickKeys(cube, camera, "Clear", "1", "Divide", "0", "Equals");
            Assert.Equal(Readout("1÷0", "Divide by zero"), Pixels(screen));
            ClickKeys(cube, camera, "Clear", "5", "Add", "Equals");
            Assert.Equal(Readout("5+", "Check expression"), Pixels(screen));
            Assert.Equal(2, invalid);
            Assert.Empty(Host.Exceptions);
        }

        // J6: a left-drag over the paper through the camera inks the paper texture along the
        // stroke, and erasing over the same path restores the blank paper.
        [Fact]
        public void DraggingOverThePaperInksItAndErasingClearsIt()
        {
            Host.Reset();
            GameObject cube = CubeScene.Build();
            Camera camera = CubeScene.FaceCamera(CubeScene.Find(cube, "VesperCalculator"));
            Host.Step();
            Transform paper = CubeScene.Find(cube, "PAPER");
            VesperWritingPaper writing = paper.GetComponent<VesperWritingPaper>();
            Renderer sheet = paper.GetComponent<Renderer>();
            Vector2 centre = camera.WorldToScreenPoint(sheet.bounds.center);
            float sheetPixels = camera.WorldToScreenPoint(sheet.bounds.max).y - camera.WorldToScreenPoint(sheet.bounds.min).y;

            // From the sheet's centre 100 px straight down, one step of 10 px a frame.
            Host.MovePointer(centre);
            Host.Step();
            Host.Press(Mouse.current.leftButton);
            Host.Step();
            Assert.True(writing.IsWriting);
            for (int i = 1; i <= 10; i++)
            {
                Host.MovePointer(centre + new Vector2(0f, -10f * i));
                Host.Step();
            }
            Host.Release(Mouse.current.leftButton);
            Host.Step();
            Assert.False(writing.IsWriting);

            Texture2D canvas = (Texture2D)sheet.sharedMaterial.GetTexture("_BaseMap");
            List<int> ink = InkIndices(canvas.GetPixels32());
            Assert.NotEmpty(ink);
            // The stroke runs down the middle column, from the middle row to 100 px lower on the
            // sheet; the brush is 2 texels wide either side.
            float top = canvas.height * 0.5f, bottom = canvas.height * (0.5f - 100f / sheetPixels);
            Assert.InRange(ink.Min(i => i % canvas.width), canvas.width / 2 - 5, canvas.width / 2);
            Assert.InRange(ink.Max(i => i % canvas.width), canvas.width / 2 - 1, canvas.width / 2 + 4);
            Assert.InRange(ink.Min(i => i / canvas.width), bottom - 4f, bottom);
            Assert.InRange(ink.Max(i => i / canvas.width), top, top + 4f);

            // Erasing is driven from outside the paper (the flow does it on a right-drag).
            Host.Step();
            Assert.True(writing.TryBeginErasing(centre));
            for (int i = 1; i <= 10; i++)
            {
                writing.ContinueErasing(centre + new Vector2(0f, -10f * i));
                Host.Step();
            }
            writing.CancelErasing();
            Assert.Empty(InkIndices(canvas.GetPixels32()));
            Assert.Empty(Host.Exceptions);
        }

        // J19: each call Pip's screen offers changes its 160x48 texture as it says.
        [Fact]
        public void PipsScreenDrawsEachCallIntoItsTexture()
        {
            Host.Reset();
            PipPixelScreen screen = NewScreen();
            screen.ShowFace(PipPixelScreen.Mood.Happy);
            // At t = 0 the eyes are in their blink (closed lines); by 0.2 s they are open capsules.
            Color32[] blinking = Pixels(screen);
            Host.Run(0.2f);
            Color32[] open = Pixels(screen);
            Assert.True(Lit(open) > 2 * Lit(blinking));

            // Full right gaze moves the eyes 25 pixels right.
            screen.SetGaze(Vector2.right);
            Host.Run(0.5f);
            Color32[] looking = Pixels(screen);
            Assert.InRange(CentreX(looking) - CentreX(open), 24.5f, 25.5f);

            // Talking bounces the eyes between two frames, 3.5 a second.
            screen.SetTalking(true);
            Host.Run(0.3f);
            Color32[] talking = Pixels(screen);
            Assert.NotEqual(talking, looking);
            Host.Run(0.3f);
            Assert.NotEqual(talking, Pixels(screen));
            screen.SetTalking(false);
            Host.Step();
            Assert.Equal(looking, Pixels(screen));

            // The countdown draws only inside its box at the bottom centre, and hiding it restores
            // what was under it.
            screen.SetCountdown(754, true);
            Color32[] counting = Pixels(screen);
            List<int> changed = Enumerable.Range(0, counting.Length).Where(i => !counting[i].Equals(looking[i])).ToList();
            Assert.NotEmpty(changed);
            Assert.All(changed, i => Assert.True(i / 160 >= 36 && i % 160 >= 64 && i % 160 < 96));
            screen.SetCountdown(754, false);
            Assert.Equal(looking, Pixels(screen));

            // A readout replaces the face, which no longer redraws over it.
            screen.ShowReadout("12+3", "15");
            Color32[] readout = Pixels(screen);
            Assert.NotEqual(looking, readout);
            Host.Run(0.3f);
            Assert.Equal(readout, Pixels(screen));

            // Routing: lane n's pulse sits low (row 32) when bit n is set, high (row 14) when not,
            // and one bar on row 5 per completed stage.
            screen.ShowRouting(0b101, 1);
            Color32[] routing = Pixels(screen);
            Assert.True(IsLit(routing, 24, 32) && !IsLit(routing, 24, 14));
            Assert.True(IsLit(routing, 73, 14) && !IsLit(routing, 73, 32));
            Assert.True(IsLit(routing, 122, 32) && !IsLit(routing, 122, 14));
            Assert.True(IsLit(routing, 27, 5) && !IsLit(routing, 76, 5));

            // Power-on lights the left eye first, then both.
            screen.ShowPowerOn(1);
            Assert.True(Lit(Pixels(screen)) > 0 && LitRightOf(Pixels(screen), 80) == 0);
            screen.ShowPowerOn(2);
            Assert.True(LitRightOf(Pixels(screen), 80) > 0);
            screen.SetPowerLevel(0.5f);
            Assert.Equal(0.5f, screen.GetComponent<Renderer>().material.GetFloat("_ScreenPower"));

            // The glitch power-off ends on a blank, unpowered screen that the face no longer redraws.
            screen.ShowFace(PipPixelScreen.Mood.Happy);
            screen.StartCoroutine(screen.GlitchPowerOff(0.4f));
            Host.Run(1f);
            Assert.Equal(0, Lit(Pixels(screen)));
            Assert.Equal(0f, screen.GetComponent<Renderer>().material.GetFloat("_ScreenPower"));
            Assert.Empty(Host.Exceptions);
        }

        // PipPixelScreen: every mood draws its own eyes.
        [Fact]
        public void EveryMoodDrawsItsOwnEyes()
        {
            Host.Reset();
            PipPixelScreen screen = NewScreen();
            Host.Run(0.2f);
            List<string> faces = new List<string>();
            foreach (PipPixelScreen.Mood mood in Enum.GetValues(typeof(PipPixelScreen.Mood)))
            {
                screen.ShowFace(mood);
                faces.Add(string.Concat(Pixels(screen).Select(p => p.a > 0 ? '#' : '.')));
            }
            Assert.Equal(faces.Count, faces.Distinct().Count());
            Assert.Empty(Host.Exceptions);
        }

        // PipPixelScreen text rules: the countdown stays over a redrawn face and clamps below zero;
        // a long expression keeps its end behind an ellipsis; a long result drops to single height.
        [Fact]
        public void PipsScreenTextKeepsItsPlace()
        {
            Host.Reset();
            PipPixelScreen screen = NewScreen();
            screen.ShowFace(PipPixelScreen.Mood.Excited, true);
            screen.SetCountdown(65, true);
            Host.Run(0.5f);
            PipPixelScreen countdown = NewScreen();
            countdown.SetCountdown(65, true);
            Color32[] expected = Pixels(countdown), shown = Pixels(screen);
            for (int y = 36; y < 48; y++)
                for (int x = 64; x < 96; x++)
                    Assert.Equal(expected[y * 160 + x], shown[y * 160 + x]);
            countdown.SetCountdown(-5, true);
            PipPixelScreen zero = NewScreen();
            zero.SetCountdown(0, true);
            Assert.Equal(Pixels(zero), Pixels(countdown));

            Assert.Equal(Readout("…" + "56789012+12345678901234", "1"), Readout("1234567890123+56789012+12345678901234", "1"));
            Assert.Equal(21, TopLitRow(Readout("", "14")));
            Assert.Equal(14, TopLitRow(Readout("", "Check expression")));
            // 13 characters no longer fit at double height: drawn whole at single height, C first.
            Assert.Equal(14, TopLitRow(Readout("", "Close bracket")));
            Assert.Equal(152 - 13 * 6, LeftLitColumn(Readout("", "Close bracket")));
            Assert.Empty(Host.Exceptions);
        }

        // J21: the worktop lamp dips its light and bulb together with the flicker cue, recovers
        // to full, and a disable mid-dip restores full brightness.
        [Fact]
        public void WorkshopLampDipsWithItsBulbAndRecovers()
        {
            Host.Reset();
            GameObject audio = new GameObject("Workshop Audio");
            audio.SetActive(false);
            WorkshopAudioManager manager = audio.AddComponent<WorkshopAudioManager>();
            WorkshopScene.Write(manager, "lampFlickerClip", AudioClip.Create("lampFlickerClip", 44100, 1, 44100, false));
            audio.SetActive(true);
            GameObject lamp = new GameObject("Worktop lamp");
            lamp.SetActive(false);
            WorkshopLamp driver = lamp.AddComponent<WorkshopLamp>();
            driver.practical = lamp.AddComponent<Light>();
            driver.practical.intensity = 2f;
            Color glow = new Color(2f, 1.5f, 0.9f, 1f);
            Material bulbMaterial = CubeScene.NewMaterial();
            bulbMaterial.SetColor("_EmissionColor", glow);
            driver.bulbRenderer = CubeScene.Node("Bulb", lamp.transform, Vector3.zero).gameObject.AddComponent<MeshRenderer>();
            driver.bulbRenderer.sharedMaterial = bulbMaterial;
            lamp.SetActive(true);

            // The first dip comes 2.1 s after enabling, with the flicker cue, and none before it.
            Host.Run(0.5f);
            Assert.Equal(2f, driver.practical.intensity);
            StepUntilDimmed(driver, 3f);
            Assert.InRange(Time.time, 2.09f, 2.13f);
            float level = driver.practical.intensity / 2f;
            Assert.InRange(level, 0.35f, 0.99f);
            Assert.Equal(glow * level, BulbEmission(driver));
            Assert.Contains(WorkshopAudioCue.LampFlickerStart, WorkshopScene.SoundingCues());

            Host.Run(0.4f);
            Assert.Equal(2f, driver.practical.intensity);
            Assert.Equal(glow, BulbEmission(driver));

            StepUntilDimmed(driver, 8f);
            driver.enabled = false;
            Assert.Equal(2f, driver.practical.intensity);
            Assert.Equal(glow, BulbEmission(driver));
            Assert.Empty(Host.Exceptions);
        }

        // CalculatorState: precedence, brackets, √, carried results and every error readout.
        // Keys are written as their symbols: = Equals, ⌫ Delete.
        [Theory]
        [InlineData("2+3×4=", "14")]
        [InlineData("(2+3)×4=", "20")]
        [InlineData("8−2−3=", "3")]
        [InlineData("√4+5=", "7")]
        [InlineData("−3×−2=", "6")]
        [InlineData("12⌫3=", "13")]
        [InlineData("2+3=×4=", "20")]
        [InlineData("2+3=4=", "4")]
        [InlineData("1000000×1000000×1000=×10=", "1E+16")]
        [InlineData("1÷0=", "Divide by zero")]
        [InlineData("1÷0=+2=", "2")]
        [InlineData("5+=", "Check expression")]
        [InlineData("2)=", "Check expression")]
        [InlineData("1000000×1000000×1000=+⌫⌫⌫=", "Check expression")]
        [InlineData("(2+3=", "Close bracket")]
        [InlineData("√−4=", "Invalid root")]
        [InlineData("1000000×1000000×1000=+⌫⌫999=", "Out of range")]
        public void CalculatorStateEvaluatesWithPrecedenceAndReportsErrors(string keys, string readout)
        {
            Host.Reset();
            CalculatorState state = new CalculatorState();
            foreach (char key in keys) state.Press(KeyName(key));
            Assert.Equal(readout, state.Readout);
        }

        private static string KeyName(char symbol)
        {
            switch (symbol)
            {
                case '+': return "Add";
                case '−': return "Subtract";
                case '×': return "Multiply";
                case '÷': return "Divide";
                case '(': return "Open";
                case ')': return "Close";
                case '√': return "Sqrt";
                case '=': return "Equals";
                case '⌫': return "Delete";
                default: return symbol.ToString();
            }
        }

        private static void StepUntilDimmed(WorkshopLamp lamp, float seconds)
        {
            Assert.True(TestPlay.RunUntil(() => lamp.practical.intensity < 2f, seconds));
        }

        private static Color BulbEmission(WorkshopLamp lamp)
        {
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            lamp.bulbRenderer.GetPropertyBlock(block, lamp.bulbMaterialSlot);
            return block.GetColor(Shader.PropertyToID("_EmissionColor"));
        }

        private static List<int> InkIndices(Color32[] pixels)
        {
            return Enumerable.Range(0, pixels.Length).Where(i => pixels[i].r < 100).ToList();
        }

        private static bool IsLit(Color32[] pixels, int x, int y)
        {
            return pixels[y * 160 + x].a > 0;
        }

        private static int Lit(Color32[] pixels)
        {
            return pixels.Count(p => p.a > 0);
        }

        private static int LitRightOf(Color32[] pixels, int column)
        {
            return Enumerable.Range(0, pixels.Length).Count(i => i % 160 >= column && pixels[i].a > 0);
        }

        private static float CentreX(Color32[] pixels)
        {
            return (float)Enumerable.Range(0, pixels.Length).Where(i => pixels[i].a > 0).Average(i => i % 160);
        }

        private static int LeftLitColumn(Color32[] pixels)
        {
            return Enumerable.Range(0, pixels.Length).Where(i => pixels[i].a > 0).Min(i => i % 160);
        }

        private static int TopLitRow(Color32[] pixels)
        {
            return Enumerable.Range(0, pixels.Length).Where(i => pixels[i].a > 0).Max(i => i / 160);
        }

        private static void ClickKeys(GameObject cube, Camera camera, params string[] keys)
        {
            foreach (string key in keys) TestPlay.Click(CubeScene.ScreenPoint(camera, CubeScene.Find(cube, "Key_" + key)));
        }

        private static Color32[] Readout(string expression, string result)
        {
            PipPixelScreen reference = NewScreen();
            reference.ShowReadout(expression, result);
            return Pixels(reference);
        }

        private static PipPixelScreen NewScreen()
        {
            GameObject go = new GameObject("Reference screen");
            go.AddComponent<MeshRenderer>().sharedMaterial = CubeScene.NewMaterial();
            return go.AddComponent<PipPixelScreen>();
        }

        private static Color32[] Pixels(PipPixelScreen screen)
        {
            return ((Texture2D)screen.GetComponent<Renderer>().material.GetTexture("_PixelMap")).GetPixels32();
        }
    }
}
