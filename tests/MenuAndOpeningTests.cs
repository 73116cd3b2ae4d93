/*
 * Covers the menu and the opening: loading into the menu, reduced motion, starting the game by
 * keyboard or button, the guided tutorial, skipping it, the settings popup, and the menu's
 * lightning and camera montage. Each test resets the Host and builds the scene with
 * WorkshopScene.Build, sometimes with a setup delegate that changes the flow or PlayerPrefs. It
 * then advances time with Host.Run or TestPlay.RunUntil and asserts on private flow fields read by
 * name, UI found by hierarchy path, and the cues WorkshopScene.SoundingCues reports. Step and Line
 * read the tutorial step and current reaction key, MusicSource finds the audio source playing a
 * music cue, and ScreenPower reads a cube screen's `_ScreenPower` shader value.
 */
using System.Collections.Generic;
using CysaVik;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

namespace Workshop.Tests
{
    public class MenuAndOpeningTests
    {
        /// <summary>
        /// This is the hierarchy path of the menu's control column; control names are appended to
        /// it to find the start button, settings button and reduced-motion toggle.
        /// </summary>
        private const string Rail = "Workshop UI/Menu Screen/Editorial Rail/";

        [Fact]
        public void SceneLoadOpensTheMenuWithItsMusicAndMontage()
        {
            Host.Reset();
            WorkshopGameFlow flow = WorkshopScene.Build();
            Host.Run(0.5f);

            Assert.True(flow.enabled);
            Assert.Equal("Menu", TestPlay.State(flow));
            List<WorkshopAudioCue> cues = WorkshopScene.SoundingCues();
            Assert.Contains(WorkshopAudioCue.MenuOpen, cues);
            Assert.Contains(WorkshopAudioCue.MenuMusic, cues);
            // A non-null menuRoutine shows the montage routine is running; with reduced motion the
            // same field is null.
            Assert.NotNull(WorkshopScene.Read<object>(flow, "menuRoutine"));
            // The error log must not report the camera marks as missing, since the wake and the
            // montage move the camera to those marks.
            Assert.DoesNotContain(Host.Errors, e => e.Contains("camera marks are missing"));
            Assert.Contains("ASLEEP", WorkshopScene.Find<Text>("Workshop UI/Menu Screen/Standby Status").text);
            // The pip screen stays below half power while the menu shows.
            Assert.True(ScreenPower("PIP_PixelScreen") < 0.5f);
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void ReducedMotionKeepsTheMenuStill()
        {
            Host.Reset();
            // The setup delegate stores ReducedMotion = 1 in PlayerPrefs for this build.
            WorkshopGameFlow flow = WorkshopScene.Build(f => PlayerPrefs.SetInt("CysaVik.ReducedMotion", 1));
            Host.Run(0.5f);

            Assert.Equal("Menu", TestPlay.State(flow));
            Assert.Null(WorkshopScene.Read<object>(flow, "menuRoutine"));
            // The toggle shows the stored reduced-motion setting.
            Assert.True(WorkshopScene.Find<Toggle>(Rail + "Reduced Motion Toggle").isOn);
            Assert.Empty(Host.Exceptions);
        }

        /// <summary>
        /// One test body runs once for each of the three ways to start the game.
        /// </summary>
        [Theory]
        [InlineData("enter")]
        [InlineData("space")]
        [InlineData("start button")]
        public void StartingTheGameWakesThePlayerAtTheDesk(string how)
        {
            Host.Reset();
            WorkshopGameFlow flow = WorkshopScene.Build();
            Host.Run(0.5f);
            if (how == "start button") WorkshopScene.Click(WorkshopScene.Find<Button>(Rail + "Start Button"));
            else TestPlay.Tap(how == "enter" ? Keyboard.current.enterKey : Keyboard.current.spaceKey);
            Host.Step();

            Transform waking = GameObject.Find("Camera marks").transform.Find("Desk - waking");
            Assert.Equal("Waking", TestPlay.State(flow));
            // Right after starting, the camera sits within 5 cm of the waking mark.
            Assert.True(Vector3.Distance(Camera.main.transform.position, waking.position) < 0.05f);
            Assert.Equal(42f, Camera.main.fieldOfView);
            Assert.Contains(WorkshopAudioCue.MenuClose, WorkshopScene.SoundingCues());
            Assert.Equal("Hey, do you hear me?", TestPlay.Subtitles().text);

            // No pause while waking: Escape, a lost focus and the hidden pause button do nothing.
            Host.Run(1f);
            TestPlay.Tap(Keyboard.current.escapeKey);
            Host.SetFocus(false);
            Host.SetFocus(true);
            Assert.False(WorkshopScene.Read<bool>(flow, "isPaused"));
            Assert.Throws<System.InvalidOperationException>(() => WorkshopScene.Click(WorkshopScene.Find<Button>("Workshop UI/Gameplay HUD/Pause Button")));
            // About 2.5 s into the wake (one step, then 1 s, then 1.5 s), the subtitle has moved
            // on to its second line.
            Host.Run(1.5f);
            Assert.Equal("Hello?", TestPlay.Subtitles().text);

            // Seven more seconds bring the wake to about 9.5 s, past its full length, so the
            // player is seated.
            Host.Run(7f);
            Transform seated = GameObject.Find("Camera marks").transform.Find("Desk - seated");
            Assert.Equal("Seated", TestPlay.State(flow));
            Assert.True(Vector3.Distance(Camera.main.transform.position, seated.position) < 0.05f);
            Assert.False(WorkshopScene.Read<bool>(flow, "isPaused"));
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void OpeningTutorialTeachesEachStepThenStartsTheCountdown()
        {
            Host.Reset();
            WorkshopGameFlow flow = WorkshopScene.Build();
            Host.Run(0.5f);
            TestPlay.Tap(Keyboard.current.enterKey);
            GameObject cube = GameObject.Find("PIP Puzzle Cube");
            const string Guide = "Workshop UI/Gameplay HUD/Tutorial Interaction Guide/";

            // RunUntil steps for up to 40 s and returns whether the condition came true, and this
            // waits for the pickup step with WAKE_08 playing.
            Assert.True(TestPlay.RunUntil(() => Step(flow) == "Pickup" && Line(flow) == "WAKE_08", 40f));
            Vector2 centre = Camera.main.WorldToScreenPoint(Vector3.zero);
            WorkshopScene.Drag(Mouse.current.leftButton, centre, centre);
            // Picking up the cube switches the line to PICKUP_01 at once.
            Assert.Equal("PICKUP_01", Line(flow));

            Assert.True(TestPlay.RunUntil(() => Step(flow) == "Calculator", 40f));
            Assert.Equal("TUTORIAL_CALCULATOR", Line(flow));
            Assert.Equal("FaceFocused", TestPlay.State(flow));
            // The keys are pressed in the order 1, +, 2, = with 0.2 s between presses.
            foreach (string key in new[] { "Key_1", "Key_Add", "Key_2", "Key_Equals" })
            {
                Vector2 point = CubeScene.ScreenPoint(Camera.main, CubeScene.Find(cube, key));
                WorkshopScene.Drag(Mouse.current.leftButton, point, point);
                Host.Run(0.2f);
            }

            Assert.True(TestPlay.RunUntil(() => Step(flow) == "Paper", 15f));
            Assert.Equal("TUTORIAL_DRAW", Line(flow));
            // One step lets the interaction guide refresh its captions for the drawing step.
            Host.Step();
            Assert.Equal("DRAW", WorkshopScene.Find<TextMeshProUGUI>(Guide + "Left Caption").text);
            Assert.Equal("ERASE", WorkshopScene.Find<TextMeshProUGUI>(Guide + "Right Caption").text);
            Button finish = WorkshopScene.Find<Button>(Guide + "Finish Drawing Button");
            Assert.True(finish.gameObject.activeInHierarchy);
            // The finish button is visible but disabled before any stroke has been made.
            Assert.False(finish.interactable);
            Vector2 paper = CubeScene.ScreenPoint(Camera.main, CubeScene.Find(cube, "PAPER"));
            // The test makes a 40 px stroke across the paper in 10 steps, first with the left
            // button to draw and then with the right button to erase.
            WorkshopScene.Drag(Mouse.current.leftButton, paper - new Vector2(20f, 0f), paper + new Vector2(20f, 0f), 10);
            WorkshopScene.Drag(Mouse.current.rightButton, paper - new Vector2(20f, 0f), paper + new Vector2(20f, 0f), 10);
            Host.Step();
            WorkshopScene.Click(finish);

            Assert.True(TestPlay.RunUntil(() => Step(flow) == "Rotation", 20f));
            Assert.Equal("TUTORIAL_ROTATE", Line(flow));
            Host.Step();
            Assert.Equal("ROTATE", WorkshopScene.Find<TextMeshProUGUI>(Guide + "Right Caption").text);
            centre = Camera.main.WorldToScreenPoint(Vector3.zero);
            // A 200 px right-drag performs the rotation the tutorial asks for.
            WorkshopScene.Drag(Mouse.current.rightButton, centre, centre + new Vector2(200f, 0f), 20);

            Assert.True(TestPlay.RunUntil(() => !WorkshopScene.Read<bool>(flow, "openingTutorialActive"), 20f));
            // The tutorial ends before the countdown begins, and the timer only starts up to 15 s
            // later.
            Assert.False(WorkshopScene.Read<bool>(flow, "timerRunning"));
            Assert.True(TestPlay.RunUntil(() => WorkshopScene.Read<bool>(flow, "timerRunning"), 15f));
            Assert.Equal("INTRO_08", Line(flow));
            Host.Step();
            Assert.Equal("I estimate you've got about 15 minutes left.", TestPlay.Subtitles().text);
            Host.Run(1f);
            // One second after the countdown starts, the remaining time is between 898.5 and
            // 899.5, matching the 15 minutes Pip announces.
            Assert.InRange(WorkshopScene.Read<float>(flow, "timeRemaining"), 898.5f, 899.5f);
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void SkipTutorialJumpsToGameplayWithTheTimerRunning()
        {
            Host.Reset();
            // With gameplaySeconds set to 120, about 119 s should remain after one second.
            WorkshopGameFlow flow = WorkshopScene.Build(f => f.gameplaySeconds = 120f);
            Host.Run(0.5f);
            TestPlay.Tap(Keyboard.current.enterKey);
            // The skip button is used only once the player is seated, within 12 s of starting.
            Assert.True(TestPlay.RunUntil(() => TestPlay.State(flow) == "Seated", 12f));
            Host.Step();
            WorkshopScene.Click(WorkshopScene.Find<Button>("Workshop UI/Gameplay HUD/Dialogue Panel/SKIP TUTORIAL"));

            Assert.False(WorkshopScene.Read<bool>(flow, "openingTutorialActive"));
            Assert.True(WorkshopScene.Read<bool>(flow, "timerRunning"));
            Assert.Equal("None", Step(flow));
            Assert.True(string.IsNullOrEmpty(Line(flow)));
            Host.Run(1f);
            Assert.InRange(WorkshopScene.Read<float>(flow, "timeRemaining"), 118.5f, 119.5f);
            Assert.False(WorkshopScene.Find<Button>("Workshop UI/Gameplay HUD/Dialogue Panel/SKIP TUTORIAL").gameObject.activeInHierarchy);
            // After the skip, the subtitle is cleared to an empty string.
            Assert.Equal("", TestPlay.Subtitles().text);

            // The first pickup after the skip brings no tutorial step back.
            Vector2 cube = Camera.main.WorldToScreenPoint(Vector3.zero);
            WorkshopScene.Drag(Mouse.current.leftButton, cube, cube);
            // RunUntil returning false means that over 30 s neither the calculator line nor any
            // tutorial step came back.
            Assert.False(TestPlay.RunUntil(() => Line(flow) == "TUTORIAL_CALCULATOR" || Step(flow) != "None", 30f));
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void SettingsPopupSetsAndSavesVolumeAndReducedMotion()
        {
            Host.Reset();
            WorkshopGameFlow flow = WorkshopScene.Build();
            Host.Run(1.5f);
            Button settings = WorkshopScene.Find<Button>(Rail + "Settings Button");
            GameObject popup = GameObject.Find("Workshop UI").transform.Find("Settings Popup").gameObject;
            // The active menu music source and its volume are captured so the effect of the master
            // volume can be measured.
            AudioSource music = MusicSource(WorkshopAudioCue.MenuMusic);
            float loudness = music.volume;

            WorkshopScene.Click(settings);
            Assert.True(popup.activeInHierarchy);
            Assert.Contains(WorkshopAudioCue.MenuOpen, WorkshopScene.SoundingCues());
            Slider slider = WorkshopScene.Find<Slider>("Workshop UI/Settings Popup/Volume Slider");
            // The slider starts at 0.8, compared to 3 decimal places.
            Assert.Equal(0.8f, slider.value, 3);
            WorkshopScene.Click(slider);
            Assert.Equal(0.5f, WorkshopAudioManager.Instance.GetMasterVolume(), 2);
            // The listener's global volume stays at 1, so the master volume is applied to each
            // source instead.
            Assert.Equal(1f, AudioListener.volume);
            // The music volume is rescaled by the ratio of new to old master volume, 0.5 / 0.8 =
            // 0.625 of its earlier level.
            Assert.Equal(loudness * 0.5f / 0.8f, music.volume, 2);
            Assert.Equal("50%", WorkshopScene.Find<Text>("Workshop UI/Settings Popup/Master Volume Value").text);
            Host.Run(1f);
            // A second click on the settings button closes the popup.
            WorkshopScene.Click(settings);
            Assert.False(popup.activeInHierarchy);
            Assert.Contains(WorkshopAudioCue.MenuClose, WorkshopScene.SoundingCues());

            Toggle reducedMotion = WorkshopScene.Find<Toggle>(Rail + "Reduced Motion Toggle");
            WorkshopScene.Click(reducedMotion);
            Assert.True(reducedMotion.isOn);
            // Turning reduced motion on stops the montage routine at once.
            Assert.Null(WorkshopScene.Read<object>(flow, "menuRoutine"));
            // The stored preferences are reloaded so the asserts read the saved values rather than
            // cached ones.
            PlayerPrefs.Reload();
            Assert.Equal(0.5f, PlayerPrefs.GetFloat("CysaVik.MasterVolume"), 2);
            Assert.Equal(1, PlayerPrefs.GetInt("CysaVik.ReducedMotion"));

            // Reduced motion shortens the wake: seated after about 5 s instead of 8.8 s.
            TestPlay.Tap(Keyboard.current.enterKey);
            Assert.True(TestPlay.RunUntil(() => TestPlay.State(flow) == "Seated", 6f));
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void MenuLightningAndMontageRunUntilTheGameStarts()
        {
            Host.Reset();
            // The montage start delay is shortened to 0.5 s so the whole sequence fits in the 9 s
            // loop.
            WorkshopScene.Build(f => f.montageStartupDelay = 0.5f);
            Light flash = WorkshopScene.Find<Light>("Keeper's Workshop/Practical lights/Lightning flash");
            Renderer skyline = WorkshopScene.Find<Renderer>("Keeper's Workshop/KeepersWorkshop/Distance_east_basin_skyline");
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            Transform marks = GameObject.Find("Camera marks").transform;
            string[] ends = { "Montage - Poster Lower", "Montage - Table Right", "Montage - Window Right" };
            List<string> reached = new List<string>();
            HashSet<WorkshopAudioCue> heard = new HashSet<WorkshopAudioCue>();
            float brightest = 0f, skylineGlow = 0f, screenPower = 0f;
            // 540 frames make 9 s, and each frame records the peak light, skyline glow and screen
            // power, plus every cue that sounds.
            for (int frame = 0; frame < 60 * 9; frame++)
            {
                Host.Step();
                brightest = Mathf.Max(brightest, flash.intensity);
                skyline.GetPropertyBlock(block);
                skylineGlow = Mathf.Max(skylineGlow, block.GetColor(Shader.PropertyToID("_EmissionColor")).r);
                screenPower = Mathf.Max(screenPower, ScreenPower("A_PixelScreen"));
                heard.UnionWith(WorkshopScene.SoundingCues());
                foreach (string end in ends)
                {
                    Transform mark = marks.Find(end);
                    // A mark counts as reached when the camera is within 8 cm and 1.5° of it, and
                    // each mark is added only once, in the order it was first reached.
                    if (!reached.Contains(end) && Vector3.Distance(Camera.main.transform.position, mark.position) < 0.08f
                        && Quaternion.Angle(Camera.main.transform.rotation, mark.rotation) < 1.5f) reached.Add(end);
                }
            }

            // The flash peaks between 4.8 (80% of 6) and 6, and is back at 0 at the end.
            Assert.InRange(brightest, 6f * 0.8f, 6f);
            Assert.Equal(0f, flash.intensity);
            // The skyline's emission red channel peaks between 3 and 4, and is back at 0 at the
            // end.
            Assert.InRange(skylineGlow, 3f, 4f);
            skyline.GetPropertyBlock(block);
            Assert.Equal(0f, block.GetColor(Shader.PropertyToID("_EmissionColor")).r);
            Assert.Contains(WorkshopAudioCue.LightningStrike, heard);
            Assert.Contains(WorkshopAudioCue.ThunderDistant, heard);
            // The montage must reach the three end marks in exactly the order listed in `ends`.
            Assert.Equal(ends, reached);
            // The cube's screen on face A stays fully off during the menu, and it turns fully on
            // as soon as the game starts.
            Assert.Equal(0f, screenPower);

            TestPlay.Tap(Keyboard.current.enterKey);
            Assert.Equal(1f, ScreenPower("A_PixelScreen"));
            Assert.Empty(Host.Exceptions);
        }

        /// <summary>
        /// The tutorial step is read as an object and turned into a string, so it can be compared
        /// with names such as "Pickup".
        /// </summary>
        private static string Step(WorkshopGameFlow flow) => WorkshopScene.Read<object>(flow, "tutorialGuideStep").ToString();

        private static string Line(WorkshopGameFlow flow) => WorkshopScene.Read<string>(flow, "activeReactionKey");

        /// <summary>
        /// Returns the source of the first active music voice playing the given cue, or null if no
        /// voice matches.
        /// </summary>
        private static AudioSource MusicSource(WorkshopAudioCue cue)
        {
            foreach (object voice in WorkshopScene.Read<System.Array>(WorkshopAudioManager.Instance, "musicVoices"))
            {
                if (WorkshopScene.Read<bool>(voice, "active") && WorkshopScene.Read<WorkshopAudioCue>(voice, "cue") == cue) return WorkshopScene.Read<AudioSource>(voice, "source");
            }
            return null;
        }

        private static float ScreenPower(string name)
        {
            Transform screen = CubeScene.Find(GameObject.Find("PIP Puzzle Cube"), name);
            // Reads the renderer's material value, where 0 is off and 1 is full power.
            return screen.GetComponent<Renderer>().material.GetFloat("_ScreenPower");
        }
    }
}
