/*
 * Holds an inspector-editable list of PIP dialogue cues and looks them up by ID. Each cue pairs a
 * stable ID with a trigger description, a subtitle line, a PipPixelScreen.Mood and an optional
 * AudioClip. The list starts with a built-in default set grouped by game phase, and inspector data
 * replaces it once saved. Callers read cues through TryGetCue, which scans the list for an exact
 * ordinal ID match, or enumerate them through the read-only Cues view. The component also stores
 * the font, preview toggle, preview step and per-guide screen offsets for the tutorial guides;
 * nothing in this class reads those fields.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using Vesper;

namespace CysaVik
{
    /// <summary>Editable stable-ID and text-only subtitle matrix for the generated PIP cue set.</summary>
    [System.Serializable]
    public sealed class PipDialogueCueEntry
    {
        /// <summary>
        /// Lookup key for TryGetCue, compared ordinally and case-sensitively, so "WAKE_01" and
        /// "wake_01" are different cues. An empty or null ID can never be found, because TryGetCue
        /// rejects empty queries and a null ID never equals a non-empty one.
        /// </summary>
        public string cueId = string.Empty;
        /// <summary>
        /// Plain-language note on when the cue should play; nothing in this file reads it.
        /// TextArea(2, 4) shows at least two and at most four lines in the inspector before it
        /// scrolls.
        /// </summary>
        [TextArea(2, 4)] public string triggerCondition = string.Empty;
        /// <summary>
        /// Subtitle shown for the cue. Some lines hold a literal {minutesRemaining} token, and
        /// TryGetCue returns the text with the token intact, so any substitution has to happen
        /// after lookup.
        /// </summary>
        [TextArea(2, 4)] public string subtitleText = string.Empty;
        /// <summary>
        /// Face expression paired with the line; every default entry sets one explicitly.
        /// </summary>
        public PipPixelScreen.Mood mood;
        /// <summary>
        /// None of the default entries assign a clip, so it is null unless set in the inspector and
        /// the cue stays subtitle-only.
        /// </summary>
        public AudioClip audioClip;
    }

    /// <summary>
    /// MonoBehaviour so the cue list is serialized with the scene object and can be edited per
    /// instance in the inspector.
    /// </summary>
    public sealed class PipDialogueCueCatalog : MonoBehaviour
    {
        /// <summary>
        /// Ordinal comparison matches IDs byte for byte, with no culture-specific rules and no case
        /// folding, so lookups behave the same on every machine locale.
        /// </summary>
        private const System.StringComparison CueIdComparison = System.StringComparison.Ordinal;
        /// <summary>
        /// The initializer is the default content Unity uses when the component is first added or
        /// reset; values saved in the scene override it. The default IDs are all distinct. Order
        /// matters only if duplicates are added later, because TryGetCue returns the first match
        /// and later entries with the same ID become unreachable. List position is not a play
        /// order: PAPER_01 sits between INTRO_06 and INTRO_07, and each entry is reached only
        /// through its ID.
        /// </summary>
        [SerializeField] List<PipDialogueCueEntry> cues = new List<PipDialogueCueEntry>
        {
            // Wake-up and introduction
            new PipDialogueCueEntry { cueId = "WAKE_01", triggerCondition = "As soon as waking begins, before the first eye shutter", subtitleText = "Hey, do you hear me?", mood = PipPixelScreen.Mood.Worried },
            new PipDialogueCueEntry { cueId = "WAKE_02", triggerCondition = "Second gentle eye shutter, still muffled", subtitleText = "Hello?", mood = PipPixelScreen.Mood.Curious },
            new PipDialogueCueEntry { cueId = "WAKE_03", triggerCondition = "Eyes open, delighted", subtitleText = "Oh! Thank goodness. You're alive!", mood = PipPixelScreen.Mood.Excited },
            new PipDialogueCueEntry { cueId = "WAKE_04", triggerCondition = "Brief scanning expression", subtitleText = "Your vitals are... hmm. That's a lot of red.", mood = PipPixelScreen.Mood.Curious },
            new PipDialogueCueEntry { cueId = "WAKE_05", triggerCondition = "Concerned", subtitleText = "The decay's getting to you. We need to get you help.", mood = PipPixelScreen.Mood.Worried },
            new PipDialogueCueEntry { cueId = "WAKE_06", triggerCondition = "Earnest", subtitleText = "There's a living plant inside this box. It might be our last chance at a cure.", mood = PipPixelScreen.Mood.Curious },
            new PipDialogueCueEntry { cueId = "WAKE_07", triggerCondition = "Sheepish", subtitleText = "I can't open it myself. They gave me a calculator and absolutely no hands.", mood = PipPixelScreen.Mood.Wink },
            new PipDialogueCueEntry { cueId = "WAKE_08", triggerCondition = "Hopeful, wait for pickup", subtitleText = "But I can help YOU open it. Pick me up!", mood = PipPixelScreen.Mood.Happy },
            new PipDialogueCueEntry { cueId = "PICKUP_01", triggerCondition = "First successful pickup, surprised", subtitleText = "Whoa! Hi! You're cute up close.", mood = PipPixelScreen.Mood.Surprised },
            new PipDialogueCueEntry { cueId = "PICKUP_02", triggerCondition = "Playful", subtitleText = "For a human, I mean. Very... symmetrical. Mostly.", mood = PipPixelScreen.Mood.Wink },
            new PipDialogueCueEntry { cueId = "PICKUP_03", triggerCondition = "Excited", subtitleText = "Oh! I forgot the important bit. I'm PIP! Your personal calculator friend!", mood = PipPixelScreen.Mood.Excited },
            new PipDialogueCueEntry { cueId = "PICKUP_04", triggerCondition = "Happy", subtitleText = "The friend part is new. I'm quite excited about it.", mood = PipPixelScreen.Mood.Happy },
            new PipDialogueCueEntry { cueId = "INTRO_01", triggerCondition = "After calculator, drawing, erasing, and first rotation tutorial; explain the side clues", subtitleText = "Inspect the sides of the box. Each puzzle opens a panel with a clue inside.", mood = PipPixelScreen.Mood.Curious },
            new PipDialogueCueEntry { cueId = "INTRO_02", triggerCondition = "Playful", subtitleText = "If we don't get it open, the world might explode.", mood = PipPixelScreen.Mood.Wink },
            new PipDialogueCueEntry { cueId = "INTRO_03", triggerCondition = "Sheepish, quick follow-up", subtitleText = "Sorry. Wrong disaster. The plants are dying. Still very bad.", mood = PipPixelScreen.Mood.Wink },
            new PipDialogueCueEntry { cueId = "INTRO_04", triggerCondition = "Helpful", subtitleText = "Need to work something out? Use the calculator buttons below my face.", mood = PipPixelScreen.Mood.Curious },
            new PipDialogueCueEntry { cueId = "INTRO_05", triggerCondition = "Glance upward", subtitleText = "And you can write on the paper above me. Hold the left mouse button and scribble!", mood = PipPixelScreen.Mood.Curious },
            new PipDialogueCueEntry { cueId = "INTRO_06", triggerCondition = "Happy, allow optional writing", subtitleText = "Try it! A number. A reminder. A flattering portrait of me.", mood = PipPixelScreen.Mood.Happy },
            new PipDialogueCueEntry { cueId = "PAPER_01", triggerCondition = "First actual ink stroke, once", subtitleText = "Beautiful. I'm assuming that's important.", mood = PipPixelScreen.Mood.Happy },
            new PipDialogueCueEntry { cueId = "INTRO_07", triggerCondition = "Continue after writing or short optional wait, worried", subtitleText = "One more thing. See the timer above my eyes?", mood = PipPixelScreen.Mood.Worried },
            new PipDialogueCueEntry { cueId = "INTRO_08", triggerCondition = "Serious, start active countdown here", subtitleText = "I estimate you've got about {minutesRemaining} minutes left.", mood = PipPixelScreen.Mood.Worried },
            new PipDialogueCueEntry { cueId = "INTRO_09", triggerCondition = "Gentle", subtitleText = "Sorry. I wish that number were bigger.", mood = PipPixelScreen.Mood.Sad },
            new PipDialogueCueEntry { cueId = "INTRO_10", triggerCondition = "Determined, release into gameplay", subtitleText = "Okay. You bring the hands. I'll bring the brains. And the moral support.", mood = PipPixelScreen.Mood.Excited },

            // Tutorial prompts
            new PipDialogueCueEntry { cueId = "TUTORIAL_CALCULATOR", triggerCondition = "After pickup and before writing: teach one complete calculator equation", subtitleText = "I can help you with the sums. Enter the numbers and operations, then finish the equation to reveal your answer.", mood = PipPixelScreen.Mood.Curious },
            new PipDialogueCueEntry { cueId = "TUTORIAL_DRAW", triggerCondition = "After a completed calculation: teach both drawing and erasing on paper", subtitleText = "Hover over the paper and start drawing on it! You can also erase!", mood = PipPixelScreen.Mood.Curious },
            new PipDialogueCueEntry { cueId = "TUTORIAL_ROTATE", triggerCondition = "After calculator, drawing, and erasing: teach a right-click hold and drag by showing its sprite until the first rotation", subtitleText = "Hold and drag me gently to look at the other sides.", mood = PipPixelScreen.Mood.Curious },

            // Puzzles, clues and final lock
            new PipDialogueCueEntry { cueId = "PRESSURE_ENTER", triggerCondition = "First focus, curious", subtitleText = "Hmm. Shiny wheel. Important-looking needle. I'd start with the wheel.", mood = PipPixelScreen.Mood.Curious },
            new PipDialogueCueEntry { cueId = "PRESSURE_HINT", triggerCondition = "Requested hint or sustained difficulty, helpful", subtitleText = "Keep the needle inside the moving band. See? The liquid rises while they're lined up.", mood = PipPixelScreen.Mood.Curious },
            new PipDialogueCueEntry { cueId = "PRESSURE_PROGRESS", triggerCondition = "First substantial fill progress, pleased", subtitleText = "That's it! Steady hands. Mine would be shaking. If I had any.", mood = PipPixelScreen.Mood.Happy },
            new PipDialogueCueEntry { cueId = "PRESSURE_HOT", triggerCondition = "Heat warning, worried", subtitleText = "Getting a little toasty. Follow the band!", mood = PipPixelScreen.Mood.Worried },
            new PipDialogueCueEntry { cueId = "PRESSURE_FAIL", triggerCondition = "Overheat, startled then reassuring", subtitleText = "Pfft! Steam. Very dramatic. Let it cool, then try again.", mood = PipPixelScreen.Mood.Surprised },
            new PipDialogueCueEntry { cueId = "PRESSURE_SOLVED", triggerCondition = "Stabilized, delighted", subtitleText = "YAY! You did it! Expert wheel person!", mood = PipPixelScreen.Mood.Excited },
            new PipDialogueCueEntry { cueId = "OPTICS_ENTER", triggerCondition = "First focus, curious", subtitleText = "Ooh, a spinning thing! And a button. Excellent combination.", mood = PipPixelScreen.Mood.Curious },
            new PipDialogueCueEntry { cueId = "OPTICS_HINT", triggerCondition = "First hint, helpful", subtitleText = "Press when the moving marker lines up with the target.", mood = PipPixelScreen.Mood.Curious },
            new PipDialogueCueEntry { cueId = "OPTICS_HIT_1", triggerCondition = "First successful alignment, happy", subtitleText = "One! Oh, it's getting faster. Show-off.", mood = PipPixelScreen.Mood.Happy },
            new PipDialogueCueEntry { cueId = "OPTICS_HIT_2", triggerCondition = "Second successful alignment, focused", subtitleText = "Two! One more. You've got this.", mood = PipPixelScreen.Mood.Curious },
            new PipDialogueCueEntry { cueId = "OPTICS_FAIL_A", triggerCondition = "Miss, reassuring", subtitleText = "Almost! Let it come around again.", mood = PipPixelScreen.Mood.Happy },
            new PipDialogueCueEntry { cueId = "OPTICS_FAIL_B", triggerCondition = "Alternate miss, playful", subtitleText = "The button's fine. Time was in the wrong place.", mood = PipPixelScreen.Mood.Wink },
            new PipDialogueCueEntry { cueId = "OPTICS_SOLVED", triggerCondition = "Third successful alignment, excited", subtitleText = "Three! Perfect! I only blinked twice.", mood = PipPixelScreen.Mood.Excited },
            new PipDialogueCueEntry { cueId = "ROUTING_ENTER", triggerCondition = "First focus, amused", subtitleText = "Ooh. Looks like a slot machine. Terrible place to keep a cure.", mood = PipPixelScreen.Mood.Curious },
            new PipDialogueCueEntry { cueId = "ROUTING_START", triggerCondition = "First entry follow-up, helpful", subtitleText = "Try the CONFIRM button below the levers. Watch what the screen does.", mood = PipPixelScreen.Mood.Curious },
            new PipDialogueCueEntry { cueId = "ROUTING_HINT", triggerCondition = "Requested hint, focused", subtitleText = "Watch the pattern, adjust the levers, then press CONFIRM to check them.", mood = PipPixelScreen.Mood.Curious },
            new PipDialogueCueEntry { cueId = "ROUTING_STAGE_1", triggerCondition = "First correct stage, happy", subtitleText = "One connection! We are extremely qualified electricians.", mood = PipPixelScreen.Mood.Happy },
            new PipDialogueCueEntry { cueId = "ROUTING_STAGE_2", triggerCondition = "Second correct stage, focused", subtitleText = "Two! Watch for the next pattern.", mood = PipPixelScreen.Mood.Curious },
            new PipDialogueCueEntry { cueId = "ROUTING_FAIL_A", triggerCondition = "Failed submission, gentle", subtitleText = "That wasn't it. Watch the feedback. We'll try again.", mood = PipPixelScreen.Mood.Sad },
            new PipDialogueCueEntry { cueId = "ROUTING_FAIL_B", triggerCondition = "Alternate failed submission, playful", subtitleText = "Hmm. The electricity has notes.", mood = PipPixelScreen.Mood.Wink },
            new PipDialogueCueEntry { cueId = "ROUTING_SOLVED", triggerCondition = "Third correct stage, excited", subtitleText = "Connected! All that, and you didn't even lick a wire. Proud of you.", mood = PipPixelScreen.Mood.Excited },
            new PipDialogueCueEntry { cueId = "MAZE_ENTER", triggerCondition = "First focus, delighted", subtitleText = "Whoa. A tiny maze! Press RELEASE to let the ball out.", mood = PipPixelScreen.Mood.Excited },
            new PipDialogueCueEntry { cueId = "MAZE_RELEASE", triggerCondition = "Ball released, helpful", subtitleText = "Gently tilt the box to roll it through the maze. Little movements!", mood = PipPixelScreen.Mood.Curious },
            new PipDialogueCueEntry { cueId = "MAZE_FOLLOWUP", triggerCondition = "After instruction, sheepish", subtitleText = "I can't work out the path from here. This one's yours.", mood = PipPixelScreen.Mood.Wink },
            new PipDialogueCueEntry { cueId = "MAZE_FAST", triggerCondition = "Excessive tilting sustained, surprised", subtitleText = "Whoa, easy! I'm a calculator, not a cocktail shaker.", mood = PipPixelScreen.Mood.Surprised },
            new PipDialogueCueEntry { cueId = "MAZE_STUCK", triggerCondition = "Sustained lack of progress, gentle", subtitleText = "Try tipping it back a little, then sideways. Small moves.", mood = PipPixelScreen.Mood.Worried },
            new PipDialogueCueEntry { cueId = "MAZE_SOLVED", triggerCondition = "Ball captured at exit, excited", subtitleText = "It's in! You navigated! I provided emotional beeping.", mood = PipPixelScreen.Mood.Excited },
            new PipDialogueCueEntry { cueId = "CLUE_FIRST", triggerCondition = "First panel physically opens, curious", subtitleText = "Oh! There's our clue. And... yes. Homework.", mood = PipPixelScreen.Mood.Curious },
            new PipDialogueCueEntry { cueId = "CLUE_HELP", triggerCondition = "First clue follow-up, helpful", subtitleText = "Work out the equation. Use my buttons, then write the answer next to its panel letter.", mood = PipPixelScreen.Mood.Curious },
            new PipDialogueCueEntry { cueId = "CLUE_NEXT_A", triggerCondition = "Later panel opens, happy", subtitleText = "Another clue! Keep the letter with the answer. Future us will appreciate it.", mood = PipPixelScreen.Mood.Happy },
            new PipDialogueCueEntry { cueId = "CLUE_NEXT_B", triggerCondition = "Alternate later panel, playful", subtitleText = "More numbers! Finally, someone appreciates my talents.", mood = PipPixelScreen.Mood.Wink },
            new PipDialogueCueEntry { cueId = "ALL_SOLVED", triggerCondition = "All four puzzles complete, excited", subtitleText = "All four! You did it!", mood = PipPixelScreen.Mood.Excited },
            new PipDialogueCueEntry { cueId = "FINAL_TASK", triggerCondition = "After final panel is visible, focused", subtitleText = "Now the Sanctum. Use your four answers with the formula engraved on the door.", mood = PipPixelScreen.Mood.Curious },
            new PipDialogueCueEntry { cueId = "FINAL_HELP", triggerCondition = "Requested final-lock hint, helpful", subtitleText = "Add A and B. Add C and D. Multiply those two totals.", mood = PipPixelScreen.Mood.Curious },
            new PipDialogueCueEntry { cueId = "FINAL_DIALS", triggerCondition = "First final-lock interaction after clues, helpful", subtitleText = "Put the result into the six number drums. Carefully. They're very particular.", mood = PipPixelScreen.Mood.Curious },
            new PipDialogueCueEntry { cueId = "FINAL_EARLY", triggerCondition = "Sanctum inspected before all puzzles complete, curious", subtitleText = "Big lock. Big secret. Let's collect the four panel clues first.", mood = PipPixelScreen.Mood.Curious },
            new PipDialogueCueEntry { cueId = "FINAL_WRONG_A", triggerCondition = "Actual incorrect-code event, reassuring", subtitleText = "The lock says no. Let's check the sums and the panel letters.", mood = PipPixelScreen.Mood.Worried },
            new PipDialogueCueEntry { cueId = "FINAL_WRONG_B", triggerCondition = "Alternate incorrect code, playful", subtitleText = "Rude door. All right, let's check our work.", mood = PipPixelScreen.Mood.Wink },
            new PipDialogueCueEntry { cueId = "FINAL_OPEN", triggerCondition = "Correct code accepted, awed", subtitleText = "That was it. Listen... it's opening.", mood = PipPixelScreen.Mood.Surprised },

            // Calculator events and support
            new PipDialogueCueEntry { cueId = "CALC_FIRST", triggerCondition = "First completed valid calculation, proud", subtitleText = "Arithmetic! I was built for this. Literally.", mood = PipPixelScreen.Mood.Happy },
            new PipDialogueCueEntry { cueId = "CALC_ERROR", triggerCondition = "Invalid calculation, sheepish", subtitleText = "That one doesn't compute. My face is fine. My maths is confused.", mood = PipPixelScreen.Mood.Wink },
            new PipDialogueCueEntry { cueId = "CALC_REPEATED_ERROR", triggerCondition = "Repeated errors, gentle", subtitleText = "Want to clear that and try again? We can take it one step at a time.", mood = PipPixelScreen.Mood.Worried },
            new PipDialogueCueEntry { cueId = "IDLE_A", triggerCondition = "Long idle, hopeful", subtitleText = "Still here. Still rooting for you. Metaphorically.", mood = PipPixelScreen.Mood.Curious },
            new PipDialogueCueEntry { cueId = "IDLE_B", triggerCondition = "Long idle, playful", subtitleText = "I tried thinking outside the box. Very difficult from in here.", mood = PipPixelScreen.Mood.Wink },
            new PipDialogueCueEntry { cueId = "IDLE_C", triggerCondition = "Long idle after some progress, fond", subtitleText = "You're doing well. That's an observation, not a calculation.", mood = PipPixelScreen.Mood.Happy },
            new PipDialogueCueEntry { cueId = "RETURN_PIP", triggerCondition = "Return to calculator after progress, happy", subtitleText = "Oh, hi again. Need my enormous mathematical brain?", mood = PipPixelScreen.Mood.Happy },
            new PipDialogueCueEntry { cueId = "FAILURE_SUPPORT", triggerCondition = "Several recent unsuccessful attempts, gentle", subtitleText = "Hey. You're allowed to get it wrong. I'm still on your side.", mood = PipPixelScreen.Mood.Sad },

            // Timer milestones
            new PipDialogueCueEntry { cueId = "TIME_HALF", triggerCondition = "Cross half the starting duration, concerned", subtitleText = "About {minutesRemaining} minutes left. How are you holding up?", mood = PipPixelScreen.Mood.Worried },
            new PipDialogueCueEntry { cueId = "TIME_FIVE", triggerCondition = "Cross five minutes, focused", subtitleText = "Five minutes. We can still do this. One thing at a time.", mood = PipPixelScreen.Mood.Curious },
            new PipDialogueCueEntry { cueId = "TIME_ONE", triggerCondition = "Cross one minute, worried", subtitleText = "One minute. I'm here. Keep going.", mood = PipPixelScreen.Mood.Worried },
            new PipDialogueCueEntry { cueId = "TIME_TEN", triggerCondition = "Cross ten seconds, quiet and urgent", subtitleText = "Stay with me. Just a little longer.", mood = PipPixelScreen.Mood.Worried },

            // Victory and defeat
            new PipDialogueCueEntry { cueId = "WIN_REVEAL_01", triggerCondition = "Capsule and plant revealed, awed", subtitleText = "Oh... it's really alive.", mood = PipPixelScreen.Mood.Surprised },
            new PipDialogueCueEntry { cueId = "WIN_REVEAL_02", triggerCondition = "Hold on plant, soft smile", subtitleText = "One little plant. That's a lot of world to carry.", mood = PipPixelScreen.Mood.Happy },
            new PipDialogueCueEntry { cueId = "WIN_SECURED", triggerCondition = "Actual capsule secured / existing win milestone, relieved", subtitleText = "You got it. We have a chance now.", mood = PipPixelScreen.Mood.Happy },
            new PipDialogueCueEntry { cueId = "WIN_FRIEND", triggerCondition = "Final quiet beat, affectionate", subtitleText = "Personal calculator... and your friend. That part's official now.", mood = PipPixelScreen.Mood.Happy },
            new PipDialogueCueEntry { cueId = "LOSE_01", triggerCondition = "Time runs out, startled", subtitleText = "Hey... hey, stay with me.", mood = PipPixelScreen.Mood.Surprised },
            new PipDialogueCueEntry { cueId = "LOSE_02", triggerCondition = "Player starts fading, worried", subtitleText = "Can you hear me?", mood = PipPixelScreen.Mood.Worried },
            new PipDialogueCueEntry { cueId = "LOSE_03", triggerCondition = "Near darkness, sad", subtitleText = "You don't have to say anything. I'm right here.", mood = PipPixelScreen.Mood.Sad },
            new PipDialogueCueEntry { cueId = "LOSE_04", triggerCondition = "Final dim pixels, very quiet", subtitleText = "Mister...?", mood = PipPixelScreen.Mood.Sad }
        };
        /// <summary>
        /// Starts a separate inspector section for tutorial guide settings. These values ride on
        /// the same component as the cue data but are not used by the lookup.
        /// </summary>
        [Header("PIP tutorial guide preview and layout")]
        [Tooltip("Lato SDF font used by subtitles, tutorial guides, and the tutorial controls.")]
        public TMP_FontAsset uiFontAsset;
        /// <summary>
        /// Off by default, so the preview only runs when someone turns it on in the inspector.
        /// </summary>
        [Tooltip("Enable a live preview of the selected guide stage while the game is running. It uses the real camera and current cube pose.")]
        public bool previewGuideInPlayMode;
        /// <summary>
        /// Which guide layout the preview shows; it starts on the Paper step.
        /// </summary>
        [Tooltip("Guide layout to preview when Preview Guide In Play Mode is enabled.")]
        public PipTutorialGuidePreviewStep previewGuideStep = PipTutorialGuidePreviewStep.Paper;
        /// <summary>
        /// Each offset below starts at Vector2.zero, and inspector values replace it. Per the
        /// tooltips, the units are screen pixels.
        /// </summary>
        [Tooltip("Screen-pixel offset applied after placing the paper guide beside the projected paper edge.")]
        public Vector2 paperGuideScreenOffset = Vector2.zero;
        /// <summary>
        /// Same zero default as the paper offset, kept separate so the calculator guide can be
        /// nudged on its own.
        /// </summary>
        [Tooltip("Screen-pixel offset for the calculator guide relative to the projected calculator face.")]
        public Vector2 calculatorGuideScreenOffset = Vector2.zero;
        /// <summary>
        /// Independent offset for the rotation guide; changing it leaves the other guides
        /// unaffected.
        /// </summary>
        [Tooltip("Screen-pixel offset for the rotation guide relative to the projected cube.")]
        public Vector2 rotationGuideScreenOffset = Vector2.zero;
        /// <summary>
        /// Independent offset for the maze guide, zero until set in the inspector.
        /// </summary>
        [Tooltip("Screen-pixel offset for the maze guide relative to the projected maze face.")]
        public Vector2 mazeGuideScreenOffset = Vector2.zero;

        /// <summary>Read-only view for inspector tooling and test bootstrap visibility.</summary>
        public IReadOnlyList<PipDialogueCueEntry> Cues { get { return cues.AsReadOnly(); } }

        /// <summary>Ordinal lookup avoids locale-dependent case folding for stable IDs.</summary>
        public bool TryGetCue(string id, out PipDialogueCueEntry entry)
        {
            // A null list or a null or empty ID skips the scan entirely and falls through to the
            // not-found result. For example, TryGetCue("", out e) returns false with e set to
            // null, and no entry is ever compared.
            if (cues != null && !string.IsNullOrEmpty(id))
            {
                // Linear scan in list order, so the cost grows with the number of cues. Returning
                // on the first match is what gives the earlier entry priority when two entries
                // share an ID.
                for (int i = 0; i < cues.Count; i++)
                {
                    // Entries are read one at a time, and a slot may hold null, so each one is
                    // checked before its fields are touched.
                    PipDialogueCueEntry candidate = cues[i];
                    // Skipping null slots prevents a NullReferenceException on candidate.cueId. A
                    // candidate with a null cueId never matches, because string.Equals with one
                    // null argument is false. Tracing "OPTICS_HIT_2": every entry before the one
                    // whose cueId is exactly "OPTICS_HIT_2" fails the comparison, and that entry
                    // returns true. A query of "optics_hit_2" matches nothing, because the
                    // comparison is ordinal and case-sensitive.
                    if (candidate != null && string.Equals(candidate.cueId, id, CueIdComparison))
                    {
                        // Returns the instance stored in the list, not a copy, because the entry
                        // type is a class. A caller that edits its fields changes the catalog's
                        // own entry for the rest of the session.
                        entry = candidate;
                        // Exits right away, so later entries with the same ID are never examined.
                        return true;
                    }
                }
            }
            // The out parameter must be assigned on every path; null marks the miss so callers can
            // branch on the bool without handling a half-filled entry.
            entry = null;
            // Reached for a null list, a null or empty ID, or a full scan with no exact match.
            return false;
        }
    }
}
