/*
 * Drives the workshop scene through the test host to check the timed and won endings, the pause
 * card and menu rail, the debug context-menu entries, and the audio manager's one-shot, loop and
 * music voice pools. Each test starts with Host.Reset, builds the scene through WorkshopScene, and
 * advances time with Host.Step or Host.Run. It reads game members by name as strings, so the
 * compiler won't catch a renamed field or a changed type there. Most gameplay tests begin through
 * StartAndSkipTutorial. Every test ends by asserting that Host.Exceptions is empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CysaVik;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Vesper;
using Xunit;

namespace Workshop.Tests
{
    public class EndingsPauseAudioTests
    {
        // J13: the countdown shows as MM:SS on Pip's screen, the clock ticks one minute per
        // second, and at zero the failure ending plays its LOSE_ lines and offers RETRY, which
        // reloads straight into the wake-up.
        [Fact]
        public void CountdownRunsOutIntoTheFailureEndingAndRetryWakesStraightAway()
        {
            Host.Reset();
            // A 20-second game makes the readout start at 00:20, which the next assertion checks.
            WorkshopGameFlow flow = StartAndSkipTutorial(f => f.gameplaySeconds = 20f);
            PipPixelScreen pip = CubeScene.Find(GameObject.Find("PIP Puzzle Cube"), "PIP_PixelScreen").GetComponent<PipPixelScreen>();
            Transform minuteHand = GameObject.Find("Keeper's Workshop").transform.Find("KeepersWorkshop/Timer_Minute");
            Assert.Equal("00:20", WorkshopScene.Read<string>(pip, "countdownText"));
            Assert.True(WorkshopScene.Read<bool>(pip, "countdownVisible"));
            // The minute hand's rotation is saved now so the turn over one second can be measured
            // against it.
            Quaternion minuteBefore = minuteHand.localRotation;

            Host.Run(1f);
            // One minute per second on a clock face is 360 / 60 = 6 degrees per second, checked to
            // one decimal place.
            Assert.Equal(6f, Quaternion.Angle(minuteBefore, minuteHand.localRotation), 1);
            // One and a half seconds after the start, the readout has dropped from 00:20 to 00:19.
            Host.Run(0.5f);
            Assert.Equal("00:19", WorkshopScene.Read<string>(pip, "countdownText"));

            List<string> lines = new List<string>();
            // The cap of 3600 steps ends the loop if the state never reaches TimeExpired, so a
            // stuck countdown fails the assertions instead of looping forever.
            for (int frame = 0; frame < 60 * 60 && TestPlay.State(flow) != "TimeExpired"; frame++)
            {
                Host.Step();
                Record(flow, lines);
            }
            // Half of 20 s is 10 s, so TIME_HALF comes before the failure lines; the list holds
            // each key once, in the order it first became active.
            Assert.Equal(new[] { "TIME_HALF", "LOSE_01", "LOSE_02", "LOSE_03", "LOSE_04" }, lines);
            Assert.Equal("TimeExpired", TestPlay.State(flow));
            // One more step after TimeExpired, before the ending card's title and buttons are
            // read.
            Host.Step();
            Assert.Equal("YOU FAILED", WorkshopScene.Find<Text>("Workshop UI/Ending Screen/Ending Card/Ending Title").text);
            Assert.True(WorkshopScene.Find<Button>("Workshop UI/Ending Screen/Ending Card/Ending Main Menu Button").gameObject.activeInHierarchy);

            // Restart is clicked through WorkshopScene.Click, as a player would click it.
            WorkshopScene.Click(WorkshopScene.Find<Button>("Workshop UI/Ending Screen/Ending Card/Ending Restart Button"));
            Host.Step();
            // The state is read from WorkshopScene.Flow rather than the local flow, because a
            // restart can leave a different flow in the scene (the pause test reassigns it for the
            // same reason).
            Assert.Equal("Waking", TestPlay.State(WorkshopScene.Flow));
            // MenuOpen not sounding shows that the restart went straight to waking and not through
            // the menu.
            Assert.DoesNotContain(WorkshopAudioCue.MenuOpen, WorkshopScene.SoundingCues());
            Assert.Empty(Host.Exceptions);
        }

        // CheckTimeWarnings: each warning fires on the frame its threshold is crossed; a fixed
        // warning within 5 s of half the game gives way to TIME_HALF.
        [Theory]
        [InlineData(900f, 450.3f, "TIME_HALF")]
        [InlineData(900f, 300.3f, "TIME_FIVE")]
        [InlineData(900f, 60.3f, "TIME_ONE")]
        [InlineData(900f, 10.3f, "TIME_TEN")]
        [InlineData(600f, 300.3f, "TIME_HALF")]
        [InlineData(20f, 10.3f, "TIME_HALF")]
        public void TimeWarningsFireOnceAtTheirThresholds(float gameplaySeconds, float remaining, string warning)
        {
            Host.Reset();
            // Half of 600 s is 300 s, so TIME_FIVE falls within 5 s of half and gives way to
            // TIME_HALF; half of 20 s is 10 s, so TIME_TEN gives way the same way.
            WorkshopGameFlow flow = StartAndSkipTutorial(f => f.gameplaySeconds = gameplaySeconds);
            // Starting 0.3 s above a threshold and running one second crosses it once.
            WorkshopScene.Write(flow, "timeRemaining", remaining);
            Host.Run(1f);
            // The active line and every queued key are gathered together, so the single-item
            // expectation also proves that no second warning was queued.
            List<string> lines = new List<string> { WorkshopScene.Read<string>(flow, "activeReactionKey") };
            foreach (object reaction in WorkshopScene.Read<System.Collections.IList>(flow, "reactionQueue"))
            {
                lines.Add(WorkshopScene.Read<string>(reaction, "key"));
            }
            Assert.Equal(new[] { warning }, lines);
            Assert.Empty(Host.Exceptions);
        }

        // J14: the vault opens on the right code; the capsule comes out in front of the camera and
        // turns with a drag; the WIN_ lines play, the ending card thanks the player, and the game
        // returns to the menu by itself.
        [Fact]
        public void OpeningTheVaultPresentsTheCapsuleAndReturnsToTheMenu()
        {
            Host.Reset();
            WorkshopGameFlow flow = StartAndSkipTutorial();
            VesperVault vault = GameObject.Find("PIP Puzzle Cube").GetComponentInChildren<VesperVault>();
            vault.SetProgressionReady(true);
            // Each dial takes as many single forward steps as its entry here.
            int[] code = { 4, 5, 8, 2, 9, 2 };
            for (int dial = 0; dial < code.Length; dial++)
            {
                for (int step = 0; step < code[dial]; step++) vault.StepDial(dial, 1);
            }

            List<string> lines = new List<string>();
            // The flag is OR-ed on each frame because the vault only has to be seen open once
            // before the capsule presentation starts.
            bool vaultOpened = false;
            // Capped at 1800 steps; the loop stops as soon as capsulePresentationActive turns
            // true.
            for (int frame = 0; frame < 60 * 30 && !WorkshopScene.Read<bool>(flow, "capsulePresentationActive"); frame++)
            {
                Host.Step();
                vaultOpened |= vault.IsOpen;
                Record(flow, lines);
            }
            Assert.True(vaultOpened);
            Transform capsule = GameObject.Find("Extracted capsule rotation center").transform;
            // The capsule's pivot must sit about 0.72 units from the camera, compared to one
            // decimal place.
            Assert.Equal(0.72f, Vector3.Distance(Camera.main.transform.position, capsule.position), 1);

            Quaternion before = capsule.rotation;
            Vector2 centre = Camera.main.WorldToScreenPoint(capsule.position);
            // A right-button drag of 200 pixels to the right, starting from the capsule's screen
            // position, over 20 steps.
            WorkshopScene.Drag(Mouse.current.rightButton, centre, centre + new Vector2(200f, 0f), 20);
            Host.Run(0.5f);
            Assert.True(Quaternion.Angle(before, capsule.rotation) > 30f);

            // Recording goes on into the same list until Success, so the expected sequence covers
            // the vault opening and the whole win.
            for (int frame = 0; frame < 60 * 30 && TestPlay.State(flow) != "Success"; frame++)
            {
                Host.Step();
                Record(flow, lines);
            }
            Assert.Equal(new[] { "FINAL_OPEN", "WIN_REVEAL_01", "WIN_REVEAL_02", "WIN_SECURED", "WIN_FRIEND" }, lines);
            Host.Step();
            Assert.Equal("THANK YOU FOR PLAYING", WorkshopScene.Find<Text>("Workshop UI/Ending Screen/Ending Card/Ending Title").text);
            // The win card hides the restart button, unlike the failure card.
            Assert.False(WorkshopScene.Find<Button>("Workshop UI/Ending Screen/Ending Card/Ending Restart Button").gameObject.activeInHierarchy);

            // Nothing is clicked here: nine seconds of play alone must bring the flow back to
            // Menu.
            Host.Run(9f);
            Assert.Equal("Menu", TestPlay.State(WorkshopScene.Flow));
            Assert.Empty(Host.Exceptions);
        }

        // J15: no pause in the menu or while waking; Escape and the HUD button pause (time slows,
        // the pause card shows, the timer stops); the pause card's resume, settings, restart and
        // main menu, and the menu rail's settings, start and exit, each do what they say.
        [Fact]
        public void PauseCardAndMenuRailButtonsDoWhatTheySay()
        {
            Host.Reset();
            WorkshopGameFlow flow = WorkshopScene.Build();
            Host.Step();
            // Escape in the menu must not set isPaused.
            TestPlay.Tap(Keyboard.current.escapeKey);
            Assert.False(WorkshopScene.Read<bool>(flow, "isPaused"));
            // The test expects WorkshopScene.Click to throw InvalidOperationException for the HUD
            // pause button while the menu is showing.
            Assert.Throws<InvalidOperationException>(() => WorkshopScene.Click(Control("Workshop UI/Gameplay HUD/Pause Button")));
            WorkshopScene.Click(Control("Workshop UI/Menu Screen/Editorial Rail/Settings Button"));
            Assert.True(GameObject.Find("Workshop UI").transform.Find("Settings Popup").gameObject.activeSelf);
            // The Settings button is clicked a second time before Start; the effect of that click
            // is not checked.
            WorkshopScene.Click(Control("Workshop UI/Menu Screen/Editorial Rail/Settings Button"));

            WorkshopScene.Click(Control("Workshop UI/Menu Screen/Editorial Rail/Start Button"));
            Assert.Equal("Waking", TestPlay.State(flow));
            TestPlay.Tap(Keyboard.current.escapeKey);
            // Losing and regaining focus while waking must not pause either.
            Host.SetFocus(false);
            Host.SetFocus(true);
            Assert.False(WorkshopScene.Read<bool>(flow, "isPaused"));

            // Nine seconds of waking brings up the tutorial, whose SKIP TUTORIAL button is clicked
            // next.
            Host.Run(9f);
            WorkshopScene.Click(Control("Workshop UI/Gameplay HUD/Dialogue Panel/SKIP TUTORIAL"));
            TestPlay.Tap(Keyboard.current.escapeKey);
            // The timer is sampled right after Escape, so equality 2.2 s later shows it was held
            // while paused.
            float frozen = WorkshopScene.Read<float>(flow, "timeRemaining");
            Host.Run(2.2f);
            Assert.True(WorkshopScene.Read<bool>(flow, "isPaused"));
            // The paused time scale is 0.22, compared to two decimal places.
            Assert.Equal(0.22f, Time.timeScale, 2);
            Assert.True(GameObject.Find("Workshop UI").transform.Find("Pause Screen").gameObject.activeSelf);
            Assert.Equal(frozen, WorkshopScene.Read<float>(flow, "timeRemaining"));
            WorkshopScene.Click(Control("Workshop UI/Pause Screen/Pause Card/Pause Settings Button"));
            Assert.True(GameObject.Find("Workshop UI").transform.Find("Settings Popup").gameObject.activeSelf);
            WorkshopScene.Click(Control("Workshop UI/Pause Screen/Pause Card/Pause Settings Button"));

            // After Resume and 2.2 s, the time scale is back to 1 and the timer has dropped by
            // more than one second from the frozen value.
            WorkshopScene.Click(Control("Workshop UI/Pause Screen/Pause Card/Resume Button"));
            Host.Run(2.2f);
            Assert.False(WorkshopScene.Read<bool>(flow, "isPaused"));
            Assert.Equal(1f, Time.timeScale);
            Assert.True(WorkshopScene.Read<float>(flow, "timeRemaining") < frozen - 1f);

            WorkshopScene.Click(Control("Workshop UI/Gameplay HUD/Pause Button"));
            Host.Step();
            WorkshopScene.Click(Control("Workshop UI/Pause Screen/Pause Card/Pause Restart Button"));
            Host.Step();
            // Restart replaces the flow, so the local reference is refreshed before its state is
            // read.
            flow = WorkshopScene.Flow;
            Assert.Equal("Waking", TestPlay.State(flow));
            // A restart from pause must leave the time scale at 1, not at the slowed paused value.
            Assert.Equal(1f, Time.timeScale);

            Host.Run(9f);
            WorkshopScene.Click(Control("Workshop UI/Gameplay HUD/Pause Button"));
            Host.Step();
            WorkshopScene.Click(Control("Workshop UI/Pause Screen/Pause Card/Pause Main Menu Button"));
            Host.Step();
            Assert.Equal("Menu", TestPlay.State(WorkshopScene.Flow));

            WorkshopScene.Click(Control("Workshop UI/Menu Screen/Editorial Rail/Exit Button"));
            // Exit only records a quit request with the host and writes the status text; the test
            // then checks that text.
            Assert.True(Host.QuitRequested);
            Assert.Equal("Exit requested.", WorkshopScene.Find<Text>("Workshop UI/Menu Screen/Editorial Rail/Exit Status").text);
            Assert.Empty(Host.Exceptions);
        }

        // J22: the context-menu entries, called as the editor calls them, start what they name.
        [Fact]
        public void EndingDebugContextMenuStartsWhatItNames()
        {
            Host.Reset();
            WorkshopGameFlow flow = StartAndSkipTutorial();
            // The entry sets timeRemaining to exactly 1, so 1.1 s later the failure has started
            // and its stinger is sounding.
            ContextMenu("Skip Timer to 00:01");
            Assert.Equal(1f, WorkshopScene.Read<float>(flow, "timeRemaining"));
            Host.Run(1.1f);
            Assert.True(WorkshopScene.Read<bool>(flow, "failureStarted"));
            Assert.Contains(WorkshopAudioCue.FailureStinger, WorkshopScene.SoundingCues());

            // A fresh Build returns a new flow, and the failure entry is triggered on that one.
            flow = WorkshopScene.Build();
            Host.Step();
            ContextMenu("Trigger Failure Ending");
            Assert.Contains(WorkshopAudioCue.EndingFailureMusic, WorkshopScene.SoundingCues());
            // The failure ending needs up to 19 s to reach TimeExpired and show the card whose
            // Main Menu button is clicked.
            Host.Run(19f);
            Assert.Equal("TimeExpired", TestPlay.State(flow));
            WorkshopScene.Click(Control("Workshop UI/Ending Screen/Ending Card/Ending Main Menu Button"));
            Host.Step();
            Assert.Equal("Menu", TestPlay.State(WorkshopScene.Flow));

            // The win entry is called from the menu, with no puzzle solved.
            ContextMenu("Trigger Win Ending");
            Assert.True(WorkshopScene.Read<bool>(WorkshopScene.Flow, "successStarted"));
            Assert.Contains(WorkshopAudioCue.EndingVictoryMusic, WorkshopScene.SoundingCues());
            Host.Run(2.5f);
            // 2.5 s after the win entry, the first win line, FINAL_OPEN, is active.
            Assert.Equal("FINAL_OPEN", WorkshopScene.Read<string>(WorkshopScene.Flow, "activeReactionKey"));
            Assert.Empty(Host.Exceptions);
        }

        // J20: through the game's start-up and wake: the room tone and weather loops, the menu
        // to gameplay music crossfade, the wake muffle held then ramped open, master volume on
        // every voice, the ending muffle, and Pip's chatter for a line that carries a clip.
        [Fact]
        public void WorkshopAudioFollowsTheGameFromMenuToWake()
        {
            Host.Reset();
            // Before the scene wakes, WAKE_01 gets a five-second mono clip (44100 × 5 samples at
            // 44100 Hz), so Pip's chatter has something to play.
            WorkshopScene.Build(f => WorkshopScene.Find<PipDialogueCueCatalog>("Workshop UI/Pip Dialogue Cues").Cues
                .First(cue => cue.cueId == "WAKE_01").audioClip = AudioClip.Create("WAKE_01", 44100 * 5, 1, 44100, false));
            Host.Step();
            WorkshopAudioManager audio = WorkshopAudioManager.Instance;
            Assert.Superset(new HashSet<WorkshopAudioCue> { WorkshopAudioCue.WorkshopRoomTone, WorkshopAudioCue.WeatherWindLoop,
                WorkshopAudioCue.WeatherRainLoop, WorkshopAudioCue.MenuMusic, WorkshopAudioCue.MenuOpen }, WorkshopScene.SoundingCues().ToHashSet());

            TestPlay.Tap(Keyboard.current.enterKey);
            AudioSource chatter = WorkshopScene.Read<AudioSource>(audio, "pipChatterSource");
            Assert.True(chatter.isPlaying);
            Assert.Equal("WAKE_01", chatter.clip.name);
            // Right after Enter, both music voices are active, one fading to 0 and the other to 1:
            // the menu-to-gameplay crossfade.
            Assert.Equal(new[] { 0f, 1f }, Voices(audio, "musicVoices").Select(v => WorkshopScene.Read<float>(v, "fadeTo")).OrderBy(x => x));
            AudioSource roomTone = Voice(audio, "loopVoices", WorkshopAudioCue.WorkshopRoomTone);
            Assert.True(roomTone.GetComponent<AudioLowPassFilter>().enabled);
            // The wake muffle is a low-pass filter on the room tone, enabled with its cutoff at
            // 720 Hz.
            Assert.Equal(720f, roomTone.GetComponent<AudioLowPassFilter>().cutoffFrequency);

            // Every active voice's volume is captured before the master change, across all three
            // pools.
            List<(AudioSource source, float volume)> voices = Voices(audio, "oneShotVoices").Concat(Voices(audio, "loopVoices")).Concat(Voices(audio, "musicVoices"))
                .Select(v => WorkshopScene.Read<AudioSource>(v, "source")).Select(source => (source, source.volume)).ToList();
            audio.SetMasterVolume(0.4f);
            // Setting master volume to 0.4 must halve each captured volume, checked to four
            // decimal places.
            Assert.All(voices, v => Assert.Equal(v.volume * 0.5f, v.source.volume, 4));

            Host.Run(1f);
            // One second in, the crossfade is done and only the gameplay music voice is still
            // active.
            Assert.Equal(new[] { WorkshopAudioCue.GameplayMusic }, Voices(audio, "musicVoices").Select(v => WorkshopScene.Read<WorkshopAudioCue>(v, "cue")));
            Host.Run(2f);
            Assert.False(chatter.isPlaying);
            Host.Run(4.5f);
            // 7.5 s after Enter, the room tone's filter is off again, so the wake muffle has fully
            // ramped open.
            Assert.False(roomTone.GetComponent<AudioLowPassFilter>().enabled);

            audio.BeginUnconsciousEndingAudio(8f, 2f);
            Host.Run(4f);
            // Four seconds into the unconscious ending, the room tone's cutoff is near 11300 Hz,
            // give or take 300.
            Assert.Equal(11300f, roomTone.GetComponent<AudioLowPassFilter>().cutoffFrequency, tolerance: 300f);
            AudioSource heartbeat = Voice(audio, "loopVoices", WorkshopAudioCue.UnconsciousHeartbeatLoop);
            Assert.True(heartbeat.isPlaying);
            // A heartbeat voice with no filter component counts the same as one with its filter
            // disabled.
            Assert.False(heartbeat.GetComponent<AudioLowPassFilter>()?.enabled ?? false);
            Assert.Empty(Host.Exceptions);
        }

        // WorkshopAudioManager's one-shot pool: twenty voices; a finished voice is free again, and
        // when all are busy the voice at the round-robin cursor is stolen.
        [Fact]
        public void OneShotPoolStealsTheVoiceAtTheCursorWhenFull()
        {
            Host.Reset();
            WorkshopScene.Build();
            Host.Run(1.5f);
            WorkshopAudioManager audio = WorkshopAudioManager.Instance;
            // Twenty plays fill the pool, and each must report success.
            for (int i = 0; i < 20; i++) Assert.True(audio.PlayOneShot(WorkshopAudioCue.ClockTick));
            int cursor = WorkshopScene.Read<int>(audio, "nextOneShotVoice");
            // The 21st play finds no free voice and must take the one at the cursor read just
            // before.
            Assert.True(audio.PlayOneShot(WorkshopAudioCue.CubeDrop));
            object[] voices = Voices(audio, "oneShotVoices").ToArray();
            object stolen = WorkshopScene.Read<Array>(audio, "oneShotVoices").GetValue(cursor);
            Assert.Equal(20, voices.Length);
            Assert.Equal(WorkshopAudioCue.CubeDrop, WorkshopScene.Read<WorkshopAudioCue>(stolen, "cue"));
            Assert.Equal(19, voices.Count(v => WorkshopScene.Read<WorkshopAudioCue>(v, "cue") == WorkshopAudioCue.ClockTick));
            // The cursor moves one place on, wrapping at 20, so 19 becomes 0.
            Assert.Equal((cursor + 1) % 20, WorkshopScene.Read<int>(audio, "nextOneShotVoice"));

            Host.Run(1.1f);
            // Once its short sound has ended, the stolen voice is inactive and free again.
            Assert.False(WorkshopScene.Read<bool>(stolen, "active"));
            Assert.Empty(Host.Exceptions);
        }

        // Named loops fade linearly, recover mid-fade on the same voice, stop at once with a zero
        // fade, and never take the two voices kept for the unconscious ending; music crossfades
        // between its two voices, and asking again for the track already rising changes nothing.
        [Fact]
        public void LoopsFadeAndMusicCrossfadesOnTheirVoices()
        {
            Host.Reset();
            WorkshopScene.Build();
            Host.Step();
            WorkshopAudioManager audio = WorkshopAudioManager.Instance;
            // All loop voices are kept, active or not, so the same objects can be checked across
            // starts and stops.
            object[] loops = WorkshopScene.Read<Array>(audio, "loopVoices").Cast<object>().ToArray();

            Assert.True(audio.StartLoop("wheel", WorkshopAudioCue.VaultWheelLoop, 1f));
            object wheel = loops.Single(v => WorkshopScene.Read<string>(v, "key") == "wheel");
            Host.Run(0.5f);
            Assert.Equal(0.5f, WorkshopScene.Read<float>(wheel, "envelope"), 1);
            Assert.True(audio.StopLoop("wheel", 1f));
            Host.Run(0.25f);
            // The stop fade scales from the level it starts at: 0.5 × (1 − 0.25 / 1) = 0.375 after
            // a quarter of the one-second fade.
            Assert.Equal(0.375f, WorkshopScene.Read<float>(wheel, "envelope"), 2);
            Assert.True(audio.StartLoop("wheel", WorkshopAudioCue.VaultWheelLoop, 0.25f));
            // Restarting a loop that is still fading out takes over the same voice instead of
            // claiming a new one.
            Assert.Same(wheel, loops.Single(v => WorkshopScene.Read<string>(v, "key") == "wheel"));
            Host.Run(0.3f);
            Assert.Equal(1f, WorkshopScene.Read<float>(wheel, "envelope"));
            Assert.True(audio.StopLoop("wheel", 0f));
            Assert.False(WorkshopScene.Read<bool>(wheel, "active"));
            // With the wheel loop already stopped, a second StopLoop finds no loop under that key
            // and returns false.
            Assert.False(audio.StopLoop("wheel"));

            int started = 0;
            while (audio.StartLoop("pencil " + started, WorkshopAudioCue.PencilWriteLoop)) started++;
            // Exactly the first twelve voices are taken, which leaves indices 12 and 13 free.
            Assert.All(loops, v => Assert.Equal(Array.IndexOf(loops, v) < 12, WorkshopScene.Read<bool>(v, "active")));
            audio.BeginUnconsciousEndingAudio(8f, 2f);
            Assert.Equal(WorkshopAudioCue.UnconsciousHeartbeatLoop, WorkshopScene.Read<WorkshopAudioCue>(loops[12], "cue"));
            // The unconscious ending puts its heartbeat and breathing on those two kept voices
            // even though every other loop voice is busy.
            Assert.Equal(WorkshopAudioCue.UnconsciousBreathingLoop, WorkshopScene.Read<WorkshopAudioCue>(loops[13], "cue"));

            Host.Run(1f);
            object[] music = WorkshopScene.Read<Array>(audio, "musicVoices").Cast<object>().ToArray();
            Assert.True(audio.CrossfadeMusic(WorkshopAudioCue.MenuMusic, 1f));
            // The first crossfade from silence takes the first music voice only.
            Assert.Equal(new[] { true, false }, music.Select(v => WorkshopScene.Read<bool>(v, "active")));
            Assert.True(audio.CrossfadeMusic(WorkshopAudioCue.GameplayMusic, 1f));
            Host.Run(0.5f);
            Assert.Equal(0.5f, WorkshopScene.Read<float>(music[0], "envelope"), 1);
            // Halfway through the one-second crossfade, the outgoing and incoming voices are both
            // near 0.5.
            Assert.Equal(0.5f, WorkshopScene.Read<float>(music[1], "envelope"), 1);
            Host.Run(0.6f);
            // After 1.1 s the crossfade is complete, the old voice is freed, and only the second
            // voice is active.
            Assert.Equal(new[] { false, true }, music.Select(v => WorkshopScene.Read<bool>(v, "active")));
            Assert.Empty(Host.Exceptions);
        }

        /// <summary>
        /// The pool array is read by its field name, and only the active entries are returned.
        /// </summary>
        private static IEnumerable<object> Voices(WorkshopAudioManager audio, string pool)
        {
            return WorkshopScene.Read<Array>(audio, pool).Cast<object>().Where(v => WorkshopScene.Read<bool>(v, "active"));
        }

        private static AudioSource Voice(WorkshopAudioManager audio, string pool, WorkshopAudioCue cue)
        {
            // Single throws when no active voice, or more than one, carries the cue, which fails
            // the test.
            return WorkshopScene.Read<AudioSource>(Voices(audio, pool).Single(v => WorkshopScene.Read<WorkshopAudioCue>(v, "cue") == cue), "source");
        }

        // The editor's context menu finds the method by its ContextMenu item name and invokes it.
        private static void ContextMenu(string item)
        {
            WorkshopEndingDebugControls controls = WorkshopScene.Find<WorkshopEndingDebugControls>("Workshop Game Flow");
            // The method is matched by the first constructor argument of its ContextMenu
            // attribute; Single fails if no method, or more than one, carries that item name.
            MethodInfo method = typeof(WorkshopEndingDebugControls)
                .GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Single(m => m.GetCustomAttributesData().Any(a => a.AttributeType == typeof(UnityEngine.ContextMenu)
                    && (string)a.ConstructorArguments[0].Value == item));
            // Invoked with no arguments, so the matched method must take no parameters.
            method.Invoke(controls, null);
        }

        private static void Record(WorkshopGameFlow flow, List<string> lines)
        {
            string key = WorkshopScene.Read<string>(flow, "activeReactionKey");
            // Empty keys are skipped, and a key already in the list is not added again, so the
            // list keeps only first appearances.
            if (!string.IsNullOrEmpty(key) && !lines.Contains(key)) lines.Add(key);
        }

        private static Selectable Control(string path)
        {
            // Selectable covers buttons and any other UI control that WorkshopScene.Click is
            // given.
            return WorkshopScene.Find<Selectable>(path);
        }

        private static WorkshopGameFlow StartAndSkipTutorial(Action<WorkshopGameFlow> configure = null)
        {
            // The optional configure action is passed on to Build unchanged; null means the
            // default setup.
            WorkshopGameFlow flow = WorkshopScene.Build(configure);
            Host.Step();
            TestPlay.Tap(Keyboard.current.enterKey);
            // Nine seconds after Enter, the tutorial's SKIP TUTORIAL button is there to click.
            Host.Run(9f);
            WorkshopScene.Click(WorkshopScene.Find<Button>("Workshop UI/Gameplay HUD/Dialogue Panel/SKIP TUTORIAL"));
            return flow;
        }

    }
}
