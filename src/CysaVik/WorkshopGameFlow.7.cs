/*
 * Turns frame-by-frame input and puzzle state into Pip's queued dialogue cues, and runs one cue at
 * a time on the subtitle, face screen and chatter audio. Per-frame callers run
 * ObservePlayerActivity, UpdateDialogueSignals and UpdateIdleDialogue to detect changes against
 * the previous frame's remembered values, and call QueueDialogueCue to add a Reaction to
 * reactionQueue. UpdateDialogue then prunes stale entries, ends the active line when it expires or
 * stops fitting the current face or puzzle, and promotes the highest-priority survivor through
 * BeginDialogue. BeginCueNow bypasses the queue for scripted lines, and ResetDialogueStateForRun
 * must run at the start of each run so the edge flags and counters start from the live puzzle
 * state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;
using Vesper;
using TMPro;

namespace CysaVik
{

public sealed partial class WorkshopGameFlow : MonoBehaviour
{

        /// <summary>
        /// Records the unscaled time of the latest deliberate input, which UpdateIdleDialogue uses
        /// to wait for 45 seconds of inactivity before an idle cue.
        /// </summary>
        private void ObservePlayerActivity()
        {
            bool activity = false;
            Mouse mouse = Mouse.current;
            if (mouse != null)
            {
                // Mouse movement counts only when this frame's delta is longer than 2 units
                // (squared length above 4), so small drift does not reset the idle timer.
                activity = mouse.leftButton.wasPressedThisFrame ||
                           mouse.rightButton.wasPressedThisFrame ||
                           mouse.middleButton.wasPressedThisFrame ||
                           mouse.delta.ReadValue().sqrMagnitude > 4f;
            }

            Keyboard keyboard = Keyboard.current;
            // The keyboard is read only when the mouse has not already registered activity, and
            // either device may be absent.
            if (!activity && keyboard != null)
            {
                activity = keyboard.anyKey.wasPressedThisFrame;
            }
            if (activity)
            {
                lastPlayerActivityTime = Time.unscaledTime;
            }
        }

        /// <summary>
        /// Compares each puzzle's current state with values kept from the previous call and queues
        /// a cue on each change, so every cue fires on a transition and not every frame the
        /// condition holds.
        /// </summary>
        private void UpdateDialogueSignals()
        {
            bool writing = writingPaper != null && writingPaper.IsWriting;
            // Rising edge of writing: PAPER_01 is not on the repeatable list, so once it plays it
            // is recorded and later strokes in the same run are refused.
            if (writing && !paperWasWriting)
            {
                paperStrokeObserved = true;
            QueueDialogueCue(
                "PAPER_01",
                PipPixelScreen.Mood.Happy,
                95,
                0f);
            }

            paperWasWriting = writing;

            bool erasing = writingPaper != null && writingPaper.IsErasing;
            // The erase counts for the tutorial only on the paper step and only after a stroke has
            // been seen, so erasing a blank sheet does not advance it.
            if (erasing && !paperWasErasing && openingTutorialActive && tutorialGuideStep == TutorialGuideStep.Paper && paperStrokeObserved)
            {
                tutorialEraseObserved = true;
            }
            paperWasErasing = erasing;

            bool hasResult = calculator != null && calculator.HasDisplayContent;
            bool hasPendingExpression = calculator != null && calculator.HasPendingExpression;
            // A calculation is complete on the frame the pending expression disappears while the
            // display still shows something; for example, pressing equals after entering an
            // expression.
            bool completedMathResult = calculatorHadPendingExpression && !hasPendingExpression && hasResult;
            if (completedMathResult)
            {
                // An earlier invalid input consumes the next completion, so an error result is not
                // counted as the first successful calculation.
                if (calculatorInvalidInputPending)
                {
                    calculatorInvalidInputPending = false;
                }
                else
                {
                    RegisterSuccessfulCalculation();
                }
            }
            calculatorHadDisplayContent = hasResult;
            calculatorHadPendingExpression = hasPendingExpression;

            if (routing != null && routing.CompletedStages > observedRoutingStages)
            {
                // Walks every stage finished since the last check, so a jump from 0 to 2 completed
                // stages queues both ROUTING_STAGE_1 and ROUTING_STAGE_2; stages above 2 queue
                // nothing but are still marked as seen.
                for (int stage = observedRoutingStages + 1; stage <= routing.CompletedStages; stage++)
                {
                    if (stage == 1)
                    {
                        QueueDialogueCue(
                            "ROUTING_STAGE_1",
                            PipPixelScreen.Mood.Happy,
                            95,
                            0f,
                            Face.PowerRouting,
                            true);
                    }
                    else if (stage == 2)
                    {
                        QueueDialogueCue(
                            "ROUTING_STAGE_2",
                            PipPixelScreen.Mood.Curious,
                            95,
                            0f,
                            Face.PowerRouting,
                            true);
                    }
                }
                observedRoutingStages = routing.CompletedStages;
            }

            if (optics != null && optics.Hits > observedOpticsHits)
            {
                // Unlike routing, only the current hit count is checked, so a jump from 0 to 2
                // hits queues only OPTICS_HIT_2.
                if (optics.Hits == 1)
                {
                    QueueDialogueCue(
                        "OPTICS_HIT_1",
                        PipPixelScreen.Mood.Happy,
                        95,
                        0f,
                        Face.OpticalIndex,
                        true);
                }
                else if (optics.Hits == 2)
                {
                    QueueDialogueCue(
                        "OPTICS_HIT_2",
                        PipPixelScreen.Mood.Curious,
                        95,
                        0f,
                        Face.OpticalIndex,
                        true);
                }
                observedOpticsHits = optics.Hits;
            }

            // The 0.0001 margin keeps float noise from counting as filling; this flag is also read
            // by RequestContextHint and both discard checks to keep PRESSURE_HINT alive only while
            // filling continues.
            pressureFillIncreasedThisFrame =
                pressure != null && pressure.Fill > pressurePreviousFill + 0.0001f;
            // The progress cue plays at most once per run, on a frame where fill rises and has
            // reached at least 0.12 of the gauge.
            if (pressureFillIncreasedThisFrame &&
                pressure != null &&
                !pressureProgressCuePlayed &&
                pressure.Fill >= 0.12f &&
                !pressure.IsSolved)
            {
                pressureProgressCuePlayed = true;
            QueueDialogueCue(
                "PRESSURE_PROGRESS",
                PipPixelScreen.Mood.Happy,
                95,
                0f,
                Face.PressureRegulator,
                true);
            }

            if (pressure != null)
            {
                // Hysteresis for the hot warning: it re-arms only after heat drops below 0.50 and
                // fires at 0.78 or more, so heat hovering near 0.78 cannot repeat it every frame.
                if (pressure.Heat < 0.50f)
                {
                    pressureHotCueArmed = true;
                }

                if (pressure.Heat >= 0.78f &&
                    pressureHotCueArmed &&
                    !pressure.IsSolved)
                {
                    pressureHotCueArmed = false;
                QueueDialogueCue(
                    "PRESSURE_HOT",
                    PipPixelScreen.Mood.Worried,
                    65,
                    0f,
                    Face.PressureRegulator,
                    true);
                }
                pressurePreviousFill = pressure.Fill;
            }

            // Maze cues are tracked only while the ball is actually rolling; paused, solved or
            // stopped mazes go to the else branch.
            if (maze != null && maze.IsRunning && !maze.IsSimulationPaused && !maze.IsSolved && mazeBall != null)
            {
                    float distance = Vector3.Distance(mazeBall.position, mazeBallLastPosition);
                    // The frame time is floored at 0.0001 seconds so a zero-length frame cannot
                    // divide by zero.
                    float deltaTime = Mathf.Max(Time.unscaledDeltaTime, 0.0001f);
                    float speed = distance / deltaTime;
                    // Movement above 0.00012 units in a frame counts as progress and restarts the
                    // stuck timer.
                    if (distance > 0.00012f)
                    {
                        mazeLastProgressAt = Time.unscaledTime;
                    }

                    // Fast time accumulates only while speed stays at or above
                    // LightningSecondGapDuration on consecutive frames; any slower frame sets it
                    // back to zero.
                    mazeFastElapsed = speed >= LightningSecondGapDuration
                        ? mazeFastElapsed + deltaTime
                        : 0f;
                    // After 0.8 continuous seconds at speed, MAZE_FAST is queued and the counter
                    // restarts, so a long fast run can queue it again every 0.8 seconds once the
                    // previous one has left the queue.
                    if (mazeFastElapsed >= 0.8f)
                    {
                        mazeFastElapsed = 0f;
                    QueueDialogueCue(
                        "MAZE_FAST",
                        PipPixelScreen.Mood.Surprised,
                        65,
                        0f,
                        Face.GravityMaze,
                        true);
                    }

                    mazeStuckElapsed = Time.unscaledTime - mazeLastProgressAt;
                    // Moving mazeLastProgressAt forward when the cue fires means the next
                    // MAZE_STUCK needs another full TutorialPaperGuideGap without progress.
                    if (mazeStuckElapsed >= TutorialPaperGuideGap)
                    {
                        mazeLastProgressAt = Time.unscaledTime;
                    QueueDialogueCue(
                        "MAZE_STUCK",
                        PipPixelScreen.Mood.Curious,
                        65,
                        0f,
                        Face.GravityMaze,
                        true);
                    }

                    // Updated every running frame so the next distance is measured over one frame
                    // only.
                    mazeBallLastPosition = mazeBall.position;
            }
            else
            {
                // Clearing the counters and re-anchoring the ball position keeps a pause or reset
                // from showing up as one large jump, or as fast time, when the maze starts running
                // again.
                mazeFastElapsed = 0f;
                mazeStuckElapsed = 0f;
                if (mazeBall != null)
                {
                    mazeBallLastPosition = mazeBall.position;
                }
            }
        }

        /// <summary>
        /// Queues a low-priority idle remark only when the timer is running outside the tutorial
        /// and the ending sequences, more than ClockTimeScale of time remains, there has been 45
        /// seconds without input and 90 seconds since the last idle cue, nothing is speaking, and
        /// no cue of priority 65 or more is waiting.
        /// </summary>
        private void UpdateIdleDialogue()
        {
            if (!timerRunning ||
                openingTutorialActive ||
                timeRemaining <= ClockTimeScale ||
                successStarted ||
                failureStarted ||
                Time.unscaledTime - lastPlayerActivityTime < 45f ||
                Time.unscaledTime - lastIdleCueTime < 90f ||
                dialogueActive ||
                reactionQueue.Exists(reaction => reaction.priority >= 65))
            {
                return;
            }

            // Variants 0 and 1 are always available; variant 2 is added only once the player has
            // made some puzzle progress.
            List<int> variants = new List<int>(3) { 0, 1 };
            if (HasPuzzleProgress())
            {
                variants.Add(2);
            }

            // The previous variant is removed so the same idle line never plays twice in a row;
            // the list always holds at least two entries here, so one or more remain. For example,
            // with no progress and last variant 1, only 0 (IDLE_A) is left.
            if (lastIdleVariant >= 0 && variants.Count > 1)
            {
                variants.Remove(lastIdleVariant);
            }

            int variant = variants[UnityEngine.Random.Range(0, variants.Count)];
            lastIdleVariant = variant;
            // lastIdleCueTime is set when the cue is queued, not when it is shown, so the
            // 90-second gap counts from queueing.
            lastIdleCueTime = Time.unscaledTime;

            // Variant 0 maps to IDLE_A with a Curious face, 1 to IDLE_B with Wink, and 2 to IDLE_C
            // with Happy; priority 10 lets any other cue take precedence.
            string key = variant == 0 ? "IDLE_A" : variant == 1 ? "IDLE_B" : "IDLE_C";
        QueueDialogueCue(
            key,
            variant == 1 ? PipPixelScreen.Mood.Wink : variant == 0 ? PipPixelScreen.Mood.Curious : PipPixelScreen.Mood.Happy,
            10,
            0f);
        }

        /// <summary>
        /// Queues a hint that fits the face currently in view, at priority 65 and tied to that
        /// face, so it is dropped if the player turns away or the puzzle is solved before it plays.
        /// </summary>
        private void RequestContextHint()
        {
            if (openingTutorialActive || successStarted || failureStarted || dialogueActive)
            {
                return;
            }

            switch (currentFace)
            {
                case Face.PowerRouting:
                if (routing != null && !routing.IsSolved)
                {
                    QueueDialogueCue(
                        "ROUTING_HINT",
                        PipPixelScreen.Mood.Curious,
                        65,
                        0f,
                        Face.PowerRouting,
                        true);
                }
                    break;
                case Face.PressureRegulator:
                // The pressure hint is queued only on a frame where the fill is rising and the
                // regulator is not cooling; the discard checks drop it as soon as the fill stops
                // rising.
                if (pressure != null && !pressure.IsSolved && !pressure.IsCooling && pressureFillIncreasedThisFrame)
                {
                    QueueDialogueCue(
                        "PRESSURE_HINT",
                        PipPixelScreen.Mood.Curious,
                        65,
                        0f,
                        Face.PressureRegulator,
                        true);
                }
                    break;
                case Face.OpticalIndex:
                if (optics != null && !optics.IsSolved && !optics.IsTargetRelocating)
                {
                    QueueDialogueCue(
                        "OPTICS_HINT",
                        PipPixelScreen.Mood.Curious,
                        65,
                        0f,
                        Face.OpticalIndex,
                        true);
                }
                    break;
                case Face.GravityMaze:
                // While the ball is rolling there is no maze hint at all; MAZE_STUCK is offered
                // only for a released, unsolved maze whose simulation is paused.
                if (maze != null && maze.IsRunning && !maze.IsSimulationPaused)
                {
                    break;
                }
                if (maze != null && maze.IsReleased && !maze.IsSolved && maze.IsSimulationPaused)
                {
                    QueueDialogueCue(
                        "MAZE_STUCK",
                        PipPixelScreen.Mood.Curious,
                        65,
                        0f,
                        Face.GravityMaze,
                        true);
                }
                    break;
                case Face.Sanctum:
                // FINAL_HELP is offered only once every panel is solved and the final task has
                // been shown.
                if (AllPanelsSolved() && finalTaskPresented)
                {
                    QueueDialogueCue(
                        "FINAL_HELP",
                        PipPixelScreen.Mood.Curious,
                        65,
                        0f,
                        Face.Sanctum,
                        true);
                }
                    break;
            }
        }

        /// <summary>
        /// Reports whether the player has done anything yet: a first calculation, routing stages,
        /// pressure fill, optics hits, a released maze, or any solved panel. Used only to unlock
        /// the third idle variant.
        /// </summary>
        private bool HasPuzzleProgress()
        {
            if (firstCalculationCompleted)
            {
                return true;
            }
            // && binds tighter than ||, so each puzzle is null-checked before its own value is
            // read.
            if (routing != null && routing.CompletedStages > 0 ||
                pressure != null && pressure.Fill > 0f ||
                optics != null && optics.Hits > 0 ||
                maze != null && maze.IsReleased)
            {
                return true;
            }

            for (int i = 0; i < solvedPanels.Length; i++)
            {
                if (solvedPanels[i])
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns all dialogue and tutorial tracking to its start-of-run values; a stale coroutine
        /// or queued cue from the previous run would otherwise leak into the new one.
        /// </summary>
        private void ResetDialogueStateForRun()
        {
            // The pending calculator-clear routine is stopped first so it cannot clear the display
            // during the new run.
            if (tutorialCalculatorClearRoutine != null)
            {
                StopCoroutine(tutorialCalculatorClearRoutine);
                tutorialCalculatorClearRoutine = null;
            }
            ClearTutorialPickupHighlight();

            ClearQueuedAndActiveDialogue();
            reactionDebounce.Clear();
            firedDialogueCues.Clear();
            recentFailureTimes.Clear();
            clueRevealQueue.Clear();
            // solvedPanels and panelRevealReadyAt are zeroed in place, so their lengths stay the
            // same.
            Array.Clear(solvedPanels, 0, solvedPanels.Length);
            Array.Clear(panelRevealReadyAt, 0, panelRevealReadyAt.Length);

            paperStrokeObserved = false;
            paperWasWriting = false;
            paperWasErasing = false;
            tutorialCalculatorObserved = false;
            tutorialEraseObserved = false;
            tutorialPaperFinishRequested = false;
            tutorialRotationObserved = false;
            tutorialGuideStep = TutorialGuideStep.None;
            calculatorHadDisplayContent = false;
            calculatorHadPendingExpression = false;
            calculatorInvalidInputPending = false;
            firstCalculationCompleted = false;
            pressureProgressCuePlayed = false;
            // The hot warning starts armed so the first overheat in a run can warn without first
            // cooling below 0.50.
            pressureHotCueArmed = true;
            allSolvedCueQueued = false;
            finalTaskPresented = false;
            finalDialsCuePlayed = false;
            finalEarlyCuePlayed = false;
            firstClueExplained = false;
            failureStarted = false;
            successStarted = false;
            vaultOpened = false;
            // Baselines are taken from the puzzles' current state instead of zero, so progress
            // that already exists at reset does not fire stage, hit or fill cues on the next
            // frame.
            mazeWasSolved = maze != null && maze.IsSolved;
            firstPickup = false;
            openingTutorialActive = false;
            openingAwaitingPickup = false;
            pickupIntroductionStarted = false;
            observedRoutingStages = routing != null ? routing.CompletedStages : 0;
            observedOpticsHits = optics != null ? optics.Hits : 0;
            routingFailureCount = 0;
            opticsFailureCount = 0;
            vaultFailureCount = 0;
            calculatorErrorCount = 0;
            laterClueVariant = 0;
            // -1 means no idle variant has played yet, so none is excluded on the first pick.
            lastIdleVariant = -1;
            lastPlayerActivityTime = Time.unscaledTime;
            // A time far in the past makes the 90-second idle gap already satisfied at the start
            // of a run.
            lastIdleCueTime = -1000f;
            nextFailureCueTime = 0f;
            routingStartQueuedAt = -1000f;
            pressurePreviousFill = pressure != null ? pressure.Fill : 0f;
            mazeFastElapsed = 0f;
            mazeStuckElapsed = 0f;
            pressureFillIncreasedThisFrame = false;
            mazeLastProgressAt = Time.unscaledTime;
            if (mazeBall != null)
            {
                mazeBallLastPosition = mazeBall.position;
            }
        }

        /// <summary>
        /// Coroutine for scripted sequences: starts the cue immediately and resumes the caller once
        /// it is neither speaking nor queued.
        /// </summary>
        private IEnumerator PlayCueAndWait(string cueId, PipPixelScreen.Mood mood)
        {
            BeginCueNow(cueId, mood);
            yield return WaitForDialogueCue(cueId);
        }

        private IEnumerator WaitForDialogueCue(string cueId)
        {
            // An empty id ends the wait at once, and so does a cue that BeginCueNow could not
            // start, because it is then neither active nor pending.
            while (!string.IsNullOrEmpty(cueId) &&
                   (string.Equals(activeReactionKey, cueId, StringComparison.Ordinal) ||
                    IsCuePending(cueId)))
            {
                yield return null;
            }
        }

        /// <summary>
        /// Looks up subtitle text and mood, preferring the authored catalog. If the catalog has an
        /// entry but its text or trigger condition is blank, the lookup fails without trying
        /// DialogueTextMap; the built-in map is used only when the catalog has no entry, and then
        /// the caller's mood is kept.
        /// </summary>
        private bool TryGetDialogueCueContent(
            string cueId,
            PipPixelScreen.Mood fallbackMood,
            out string template,
            out PipPixelScreen.Mood mood)
        {
            if (pipDialogueCueCatalog != null &&
                pipDialogueCueCatalog.TryGetCue(cueId, out PipDialogueCueEntry authoredCue))
            {
                template = authoredCue.subtitleText ?? string.Empty;
                mood = authoredCue.mood;
                return !string.IsNullOrWhiteSpace(template) &&
                       !string.IsNullOrWhiteSpace(authoredCue.triggerCondition);
            }

            mood = fallbackMood;
            return DialogueTextMap.TryGetValue(cueId, out template) &&
                   !string.IsNullOrWhiteSpace(template);
        }

        /// <summary>
        /// Runs a sequence of gates and adds the cue to reactionQueue only if all of them pass:
        /// content must exist, the run must not be ending unless priority is 200 or more, one-shot
        /// cues must not have played yet, no copy may already be queued or speaking, and the
        /// debounce window must have passed.
        /// </summary>
        private void QueueDialogueCue(
            string cueId,
            PipPixelScreen.Mood mood,
            int priority,
            float debounceSeconds,
            Face requiredFace = Face.None,
            bool cancelWhenSolved = false,
            string textOverride = null)
        {
            if (string.IsNullOrEmpty(cueId) ||
                !TryGetDialogueCueContent(cueId, mood, out string template, out PipPixelScreen.Mood resolvedMood))
            {
                return;
            }

            if ((successStarted || failureStarted) && priority < 200)
            {
                return;
            }

            if (IsOneShotDialogueCue(cueId) && firedDialogueCues.Contains(cueId))
            {
                return;
            }

            if (IsCuePending(cueId))
            {
                return;
            }

            // Debounce applies only when debounceSeconds is positive; the next allowed time is
            // stored only when the cue actually passes, so a rejected call does not extend the
            // window.
            if (debounceSeconds > 0f &&
                reactionDebounce.TryGetValue(cueId, out float nextAvailable) &&
                Time.unscaledTime < nextAvailable)
            {
                return;
            }

            if (debounceSeconds > 0f)
            {
                reactionDebounce[cueId] = Time.unscaledTime + debounceSeconds;
            }

            // A text override replaces the template but still goes through the placeholder
            // substitution below.
            string text = textOverride ?? template;
            // Remaining time is shown as whole units of ClockTimeScale, rounded up and never below
            // 1: if timeRemaining is 2.5 times ClockTimeScale the text says 3, and at zero or
            // negative time it says 1.
            int minutesRemaining = Mathf.Max(1, Mathf.CeilToInt(Mathf.Max(0f, timeRemaining) / ClockTimeScale));
            // INTRO_08 reports the full run length from gameplaySeconds instead of the time left.
            if (cueId == "INTRO_08")
            {
                minutesRemaining = Mathf.Max(1, Mathf.CeilToInt(Mathf.Max(1f, gameplaySeconds) / ClockTimeScale));
            }
            text = text.Replace(
                "{minutesRemaining}",
                minutesRemaining.ToString());

            // Duration is computed after substitution, so the inserted number counts as a word.
            float duration = GetDialogueDuration(text);
            reactionQueue.Add(new Reaction
            {
                key = cueId,
                text = text,
                mood = resolvedMood,
                priority = priority,
                duration = duration,
                requiredFace = requiredFace,
                cancelWhenSolved = cancelWhenSolved
            });
        }

        /// <summary>
        /// Starts a cue immediately at priority 200, replacing whatever is speaking. It skips the
        /// one-shot, ending and debounce gates, and with no required face it is not dropped when
        /// the view changes.
        /// </summary>
        private void BeginCueNow(
            string cueId,
            PipPixelScreen.Mood mood)
        {
            if (string.IsNullOrEmpty(cueId) ||
                !TryGetDialogueCueContent(cueId, mood, out string template, out PipPixelScreen.Mood resolvedMood))
            {
                return;
            }

            // Queued copies of the same cue are removed from the back so RemoveAt does not shift
            // indices still to be checked.
            for (int i = reactionQueue.Count - 1; i >= 0; i--)
            {
                if (reactionQueue[i].key == cueId)
                {
                    reactionQueue.RemoveAt(i);
                }
            }

            StopActiveDialogue();
            // Here the placeholder always uses gameplaySeconds, the full run length, never the
            // time remaining.
            int minutesRemaining = Mathf.Max(
                1,
                Mathf.CeilToInt(Mathf.Max(1f, gameplaySeconds) / ClockTimeScale));
            string text = template.Replace(
                "{minutesRemaining}",
                minutesRemaining.ToString());
            BeginDialogue(new Reaction
            {
                key = cueId,
                text = text,
                mood = resolvedMood,
                priority = 200,
                duration = GetDialogueDuration(text)
            });
        }

        /// <summary>
        /// Cues listed here may repeat; every other id is treated as one-shot, recorded in
        /// firedDialogueCues when it begins and refused by QueueDialogueCue for the rest of the
        /// run.
        /// </summary>
        private static bool IsOneShotDialogueCue(string cueId)
        {
            switch (cueId)
            {
                case "CALC_ERROR":
                case "CALC_REPEATED_ERROR":
                case "FAILURE_SUPPORT":
                case "IDLE_A":
                case "IDLE_B":
                case "IDLE_C":
                case "RETURN_PIP":
                case "PRESSURE_HOT":
                case "PRESSURE_FAIL":
                case "ROUTING_FAIL_A":
                case "ROUTING_FAIL_B":
                case "OPTICS_FAIL_A":
                case "OPTICS_FAIL_B":
                case "FINAL_WRONG_A":
                case "FINAL_WRONG_B":
                    return false;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Estimates on-screen time from word count at 2.7 words per second, plus 0.5 seconds and
        /// 0.3 seconds per ellipsis, never less than PaperFocusZoomDegrees. For example, "Wait...
        /// what?" is 2 words with 1 pause, giving 2/2.7 + 0.5 + 0.3 ≈ 1.54 before that minimum is
        /// applied.
        /// </summary>
        private static float GetDialogueDuration(string text)
        {
            string[] words = string.IsNullOrWhiteSpace(text)
                ? Array.Empty<string>()
                : text.Split(
                    default(char[]),
                    StringSplitOptions.RemoveEmptyEntries);
            int pauses = 0;
            for (int i = 0; i + 2 < text.Length; i++)
            {
                if (text[i] == '.' && text[i + 1] == '.' && text[i + 2] == '.')
                {
                    pauses++;
                    // Skipping past the three dots means a run of four dots counts as one pause
                    // and a run of six counts as two.
                    i += 2;
                }
            }
            return Mathf.Max(PaperFocusZoomDegrees, words.Length / 2.7f + 0.5f + pauses * 0.3f);
        }

        /// <summary>
        /// A cue is pending if it is waiting in the queue or is the line currently being spoken.
        /// </summary>
        private bool IsCuePending(string cueId)
        {
            return reactionQueue.Exists(reaction => reaction.key == cueId) ||
                   dialogueActive && activeReactionKey == cueId;
        }

        /// <summary>
        /// Failure remarks share one cooldown: any failure cue blocks all others for
        /// MenuControlTintSpeed seconds, and they are ignored once the run is ending.
        /// </summary>
        private void QueueFailureCue(
            string cueId,
            PipPixelScreen.Mood mood,
            Face requiredFace)
        {
            if (successStarted || failureStarted || state == FlowState.Success || state == FlowState.TimeExpired ||
                Time.unscaledTime < nextFailureCueTime)
            {
                return;
            }

            // The cooldown starts even if QueueDialogueCue later rejects the cue, for example
            // because a repeatable failure line is already pending.
            nextFailureCueTime = Time.unscaledTime + MenuControlTintSpeed;
            QueueDialogueCue(cueId, mood, 95, 0f, requiredFace, true);
        }

        /// <summary>
        /// Keeps a sliding 45-second window of failure times and offers support after three in that
        /// window. For example, failures at 10, 30 and 50 seconds give a count of 3 at 50; a
        /// failure at 60 would drop the one at 10.
        /// </summary>
        private void RegisterUnsuccessfulAttempt()
        {
            float now = Time.unscaledTime;
            recentFailureTimes.Add(now);
            for (int i = recentFailureTimes.Count - 1; i >= 0; i--)
            {
                if (now - recentFailureTimes[i] > 45f)
                {
                    recentFailureTimes.RemoveAt(i);
                }
            }

            // The support cue also has a 15-second debounce, so a burst of failures does not
            // repeat it back to back, and it is skipped once ClockTimeScale or less remains.
            if (recentFailureTimes.Count >= 3 && timeRemaining > ClockTimeScale && !successStarted && !failureStarted)
            {
            QueueDialogueCue(
                "FAILURE_SUPPORT",
                PipPixelScreen.Mood.Worried,
                45,
                15f);
            }
        }

        /// <summary>
        /// Acts only on the first successful calculation of a run. During the calculator step of
        /// the tutorial it marks the step done and schedules the result to clear instead of
        /// queueing CALC_FIRST.
        /// </summary>
        private void RegisterSuccessfulCalculation()
        {
            if (firstCalculationCompleted || successStarted || failureStarted)
            {
                return;
            }

            firstCalculationCompleted = true;
            if (openingTutorialActive && tutorialGuideStep == TutorialGuideStep.Calculator)
            {
                tutorialCalculatorObserved = true;
                if (tutorialCalculatorClearRoutine != null)
                {
                    StopCoroutine(tutorialCalculatorClearRoutine);
                }
                // Any earlier clear routine is stopped above so only one is ever scheduled; the
                // display revision seen now is passed so the clear can be matched to this result.
                tutorialCalculatorClearRoutine = StartCoroutine(
                    ClearTutorialCalculatorResultAfterDelay(
                        calculator.DisplayRevision));
                return;
            }

            QueueDialogueCue(
                "CALC_FIRST",
                PipPixelScreen.Mood.Happy,
                10,
                0f,
                Face.Calculator,
                true);
        }

        /// <summary>
        /// Waits 1.6 seconds of real time, so the slowed time scale during pause does not stretch
        /// it, then asks the calculator to clear the result for the given revision while the
        /// tutorial is still running.
        /// </summary>
        private IEnumerator ClearTutorialCalculatorResultAfterDelay(int expectedDisplayRevision)
        {
            yield return new WaitForSecondsRealtime(1.6f);
            // The handle is cleared before acting so later code sees that no clear is pending.
            tutorialCalculatorClearRoutine = null;
            if (openingTutorialActive && calculator != null)
            {
                calculator.ClearResultDisplayIfUnchanged(expectedDisplayRevision);
            }
        }

        /// <summary>
        /// Makes the reaction the active line: it copies its face and solve rules into the active
        /// fields used by ShouldDiscardActiveDialogue, sets the subtitle and its end time, plays
        /// chatter and then updates input ownership now that dialogueActive is set.
        /// </summary>
        private void BeginDialogue(Reaction reaction)
        {
            StopPipChatter();
            activeReactionKey = reaction.key;
            activeReactionRequiredFace = reaction.requiredFace;
            activeReactionCancelWhenSolved = reaction.cancelWhenSolved;
            activeReactionPriority = reaction.priority;
            dialogueActive = true;
            subtitle = reaction.text;
            // The end time uses the same PaperFocusZoomDegrees minimum as GetDialogueDuration, so
            // a hand-built duration cannot make a line vanish sooner.
            subtitleEndsAt = Time.unscaledTime + Mathf.Max(PaperFocusZoomDegrees, reaction.duration);
            // One-shot cues are recorded when they start speaking, not when queued, so a cue that
            // is dropped from the queue can still be queued again later.
            if (IsOneShotDialogueCue(reaction.key))
            {
                firedDialogueCues.Add(reaction.key);
            }

            // Pip's face is changed only when the calculator shows nothing, so the calculator's
            // content is not overwritten.
            if (pipScreen != null && (calculator == null || !calculator.HasDisplayContent))
            {
                pipScreen.ShowFace(
                    reaction.mood,
                    speaking: true);
            }
            PlayPipChatter(reaction.key, reaction.duration);
            SetInputOwnership();
        }

        /// <summary>
        /// Per-frame driver: drops queued cues that no longer apply, ends the active line if it is
        /// invalid or its time is up, and when nothing is speaking starts at most one queued cue.
        /// </summary>
        private void UpdateDialogue()
        {
            // Iterates backwards so RemoveAt does not skip the entry after a removed one.
            for (int i = reactionQueue.Count - 1; i >= 0; i--)
            {
                if (ShouldDiscardDialogue(reactionQueue[i]))
                {
                    reactionQueue.RemoveAt(i);
                }
            }

            if (dialogueActive && ShouldDiscardActiveDialogue())
            {
                StopActiveDialogue();
            }

            if (dialogueActive && Time.unscaledTime >= subtitleEndsAt)
            {
                StopActiveDialogue();
            }

            if (dialogueActive || reactionQueue.Count == 0)
            {
                return;
            }

            int chosenIndex = -1;
            for (int i = 0; i < reactionQueue.Count; i++)
            {
                if (IsDialogueTemporarilyBlocked(reactionQueue[i].priority))
                {
                    continue;
                }

                // Strict greater-than keeps the earliest queued cue among equal priorities; for
                // priorities 10, 95, 95 the first 95 is chosen.
                if (chosenIndex < 0 ||
                    reactionQueue[i].priority > reactionQueue[chosenIndex].priority)
                {
                    chosenIndex = i;
                }
            }

            if (chosenIndex < 0)
            {
                return;
            }

            Reaction reaction = reactionQueue[chosenIndex];
            reactionQueue.RemoveAt(chosenIndex);
            BeginDialogue(reaction);
        }

        /// <summary>
        /// A queued cue is dropped when its face is no longer in view, its condition has passed
        /// (pressure no longer rising, heat below 0.78 or solved, optics target relocating), its
        /// puzzle was solved and it asked to be cancelled, or low-priority dialogue is currently
        /// blocked. Blocked cues are therefore removed, not held back.
        /// </summary>
        private bool ShouldDiscardDialogue(Reaction reaction)
        {
            if (reaction.requiredFace != Face.None && currentFace != reaction.requiredFace)
            {
                return true;
            }

            if (reaction.key == "PRESSURE_HINT" && !pressureFillIncreasedThisFrame)
            {
                return true;
            }

            if (reaction.key == "PRESSURE_HOT")
            {
                if (pressure == null || pressure.Heat < 0.78f || pressure.IsSolved)
                {
                    return true;
                }
            }

            if (reaction.key == "OPTICS_HINT" && optics != null && optics.IsTargetRelocating)
            {
                return true;
            }

            if (reaction.cancelWhenSolved &&
                reaction.requiredFace != Face.None &&
                IsFacePuzzleSolved(reaction.requiredFace))
            {
                return true;
            }

            return IsDialogueTemporarilyBlocked(reaction.priority);
        }

        /// <summary>
        /// Applies the same tests as ShouldDiscardDialogue to the fields copied into the active
        /// line by BeginDialogue.
        /// </summary>
        private bool ShouldDiscardActiveDialogue()
        {
            if (activeReactionRequiredFace != Face.None && currentFace != activeReactionRequiredFace)
            {
                return true;
            }

            if (activeReactionKey == "PRESSURE_HINT" && !pressureFillIncreasedThisFrame)
            {
                return true;
            }

            if (activeReactionKey == "PRESSURE_HOT")
            {
                if (pressure == null || pressure.Heat < 0.78f || pressure.IsSolved)
                {
                    return true;
                }
            }

            if (activeReactionKey == "OPTICS_HINT" && optics != null && optics.IsTargetRelocating)
            {
                return true;
            }

            // && binds tighter than ||, so the line is dropped either when it is cancelled by a
            // solved puzzle on its face or when its priority is blocked.
            return activeReactionCancelWhenSolved &&
                   activeReactionRequiredFace != Face.None &&
                   IsFacePuzzleSolved(activeReactionRequiredFace) ||
                   IsDialogueTemporarilyBlocked(activeReactionPriority);
        }

        /// <summary>
        /// Priorities above 65 are never blocked; 65 and below are held off while the optics target
        /// is relocating or while the player is holding the pointer to tilt the maze.
        /// </summary>
        private bool IsDialogueTemporarilyBlocked(int priority)
        {
            if (priority > 65)
            {
                return false;
            }

            return optics != null && optics.IsTargetRelocating ||
                   state == FlowState.MazeTilting &&
                   heldPointer &&
                   pointerCapture == PointerCapture.MazeTilt;
        }

        /// <summary>
        /// The sanctum counts as solved once the vault is open; faces without a puzzle are never
        /// solved.
        /// </summary>
        private bool IsFacePuzzleSolved(Face face)
        {
            switch (face)
            {
                case Face.PowerRouting:
                    return routing != null && routing.IsSolved;
                case Face.PressureRegulator:
                    return pressure != null && pressure.IsSolved;
                case Face.OpticalIndex:
                    return optics != null && optics.IsSolved;
                case Face.GravityMaze:
                    return maze != null && maze.IsSolved;
                case Face.Sanctum:
                    return vault != null && vault.IsOpen;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Ends the current line early on request; with nothing speaking it does nothing.
        /// </summary>
        private void AdvanceDialogue()
        {
            if (!dialogueActive)
            {
                return;
            }

            StopActiveDialogue();
        }

        /// <summary>
        /// Chatter is stopped before the dialogueActive check, so a call with no active line still
        /// silences any leftover audio.
        /// </summary>
        private void StopActiveDialogue()
        {
            StopPipChatter();
            if (!dialogueActive)
            {
                return;
            }

            dialogueActive = false;
            activeReactionKey = string.Empty;
            activeReactionRequiredFace = Face.None;
            activeReactionCancelWhenSolved = false;
            activeReactionPriority = 0;
            subtitle = string.Empty;
            // Returns Pip to a resting face, Sad after a failure and Happy otherwise, unless the
            // calculator has content; the calculator display is then refreshed.
            if (pipScreen != null && (calculator == null || !calculator.HasDisplayContent))
            {
                pipScreen.ShowFace(
                    failureStarted ? PipPixelScreen.Mood.Sad : PipPixelScreen.Mood.Happy,
                    speaking: false);
            }
            if (calculator != null)
            {
                calculator.RefreshDisplay();
            }
            SetInputOwnership();
        }

        /// <summary>
        /// The queue is cleared first so nothing is waiting when the active line stops; subtitle is
        /// cleared again because StopActiveDialogue returns early when nothing is speaking.
        /// </summary>
        private void ClearQueuedAndActiveDialogue()
        {
            reactionQueue.Clear();
            StopActiveDialogue();
            subtitle = string.Empty;
        }

        /// <summary>
        /// Uses the catalog's audio clip for the cue when one exists and passes null otherwise; the
        /// audio manager may be absent, in which case no sound plays.
        /// </summary>
        private void PlayPipChatter(string dialogueId, float duration)
        {
            AudioClip chatterClip = pipDialogueCueCatalog != null &&
                                    pipDialogueCueCatalog.TryGetCue(
                                        dialogueId,
                                        out PipDialogueCueEntry authoredCue)
                ? authoredCue.audioClip
                : null;
            WorkshopAudioManager.Instance?.PlayPipChatter(
                dialogueId,
                duration,
                chatterClip);
        }

        private void StopPipChatter()
        {
            WorkshopAudioManager.Instance?.StopPipChatter();
        }

        /// <summary>
        /// Ignored while waking, after time expires or success, during the ending sequences, or
        /// when already paused.
        /// </summary>
        private void PauseGame()
        {
            if (state == FlowState.Waking || state == FlowState.TimeExpired ||
                state == FlowState.Success || successStarted || failureStarted ||
                isPaused)
            {
                return;
            }

            PlayAudio(WorkshopAudioCue.MenuOpen);
            isPaused = true;
            // Time is slowed to 0.22 instead of stopped, and the audio listener is explicitly left
            // unpaused so sound keeps playing under the menu.
            TransitionTimeScale(0.22f);
            AudioListener.pause = false;
            // Any held pointer capture is released so a drag in progress does not continue behind
            // the pause menu.
            ClearPointerCapture();
            SetInputOwnership();
            // The lightning loop starts only when reduced motion is off and no loop is already
            // running, so repeated pauses cannot stack coroutines.
            if (!reducedMotion && pauseLightningRoutine == null)
            {
                pauseLightningRoutine = StartCoroutine(PauseLightningLoop());
            }
        }
    }
}
