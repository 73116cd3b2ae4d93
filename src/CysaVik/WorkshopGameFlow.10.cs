/*
 * Builds, restyles and wires the tutorial, pause and ending controls of the workshop flow, and
 * starts the timer when the opening tutorial is skipped. Each setup method finds a control by its
 * child name or creates it, then forces its layout, an invisible raycast image, a text label and
 * its click handler. Handlers are removed before they are added, so running setup again does not
 * stack them. Skip and finish-drawing buttons start hidden. SkipOpeningTutorial stops the opening
 * coroutines, resets the tutorial flags and starts the countdown. RegisterAllUiControlFeedback
 * then adds hover and press feedback to every selectable under the workshop UI, except the
 * finish-drawing button.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace CysaVik
{
    /// <summary>
    /// Owns the single-view puzzle flow: timer, pickup clues, mini-games, fail state, ending, pause, and menu return controls.
    /// </summary>
    public sealed partial class WorkshopGameFlow : MonoBehaviour
    {
        /// <summary>
        /// Does nothing without a dialogue panel. Otherwise the panel gets its own Canvas and
        /// GraphicRaycaster so the skip button can draw above other UI and still receive clicks.
        /// </summary>
        private void SetupDialogueSkipButton()
        {
            if (dialoguePanel == null)
            {
                return;
            }

            Canvas panelCanvas = dialoguePanel.GetComponent<Canvas>();
            if (panelCanvas == null)
            {
                panelCanvas = dialoguePanel.AddComponent<Canvas>();
            }

            if (dialoguePanel.GetComponent<GraphicRaycaster>() == null)
            {
                dialoguePanel.AddComponent<GraphicRaycaster>();
            }

            // A nested Canvas with overrideSorting draws by its own sortingOrder instead of its
            // place in the hierarchy. It needs the GraphicRaycaster added above, or its buttons
            // get no pointer events.
            panelCanvas.overrideSorting = true;
            panelCanvas.sortingOrder = SubtitleCanvasSortingOrder;

            Transform skipTransform = dialoguePanel.transform.Find("SKIP TUTORIAL");
            if (skipTransform == null)
            {
                skipTransform = dialoguePanel.transform.Find("SKIP");
            }
            dialogueSkipButton = skipTransform != null ? skipTransform.GetComponent<Button>() : null;
            if (dialogueSkipButton == null)
            {
                // The created object already has an Image and a Button, so the lookups below find
                // them and skip their Add branches.
                GameObject skipObject = new GameObject("SKIP TUTORIAL", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button));
                skipObject.transform.SetParent(dialoguePanel.transform, false);
                dialogueSkipButton = skipObject.GetComponent<Button>();
            }

            dialogueSkipButton.gameObject.name = "SKIP TUTORIAL";
            Image skipImage = dialogueSkipButton.GetComponent<Image>();
            if (skipImage == null)
            {
                skipImage = dialogueSkipButton.gameObject.AddComponent<Image>();
            }
            skipImage.enabled = true;
            // The image is fully transparent but still a raycast target, so it serves as the
            // invisible click area and the TMP label is the only thing drawn.
            skipImage.color = new Color(0f, 0f, 0f, 0f);
            skipImage.raycastTarget = true;

            RectTransform skipRect = dialogueSkipButton.GetComponent<RectTransform>();
            if (skipRect != null)
            {
                // Anchor and pivot both sit at the bottom-right corner, so the 230 by 52 button
                // grows up and left from a point 12 units inside the right edge.
                skipRect.anchorMin = skipRect.anchorMax = new Vector2(1f, 0f);
                skipRect.pivot = new Vector2(1f, 0f);
                skipRect.anchoredPosition = new Vector2(-12f, MenuControlTintSpeed);
                skipRect.sizeDelta = new Vector2(230f, 52f);
            }

            // The search includes inactive children, so a hidden legacy Text is also found.
            // Disabling it leaves the TMP label as the only visible text.
            Text legacySkipText = dialogueSkipButton.GetComponentInChildren<Text>(true);
            if (legacySkipText != null)
            {
                legacySkipText.enabled = false;
            }

            // A "Label" child is reused if present. A new one is parented only when it was created
            // here, so an existing label keeps its place.
            Transform skipLabelTransform = dialogueSkipButton.transform.Find("Label");
            GameObject skipTextObject = skipLabelTransform != null
                ? skipLabelTransform.gameObject
                : new GameObject("Label", typeof(RectTransform), typeof(CanvasRenderer));
            if (skipLabelTransform == null)
            {
                skipTextObject.transform.SetParent(dialogueSkipButton.transform, false);
            }
            TextMeshProUGUI skipText = skipTextObject.GetComponent<TextMeshProUGUI>();
            if (skipText == null)
            {
                skipText = skipTextObject.AddComponent<TextMeshProUGUI>();
            }
            RectTransform skipTextRect = skipTextObject.GetComponent<RectTransform>();
            // Zero offsets with full-range anchors stretch the label over the whole button rect.
            skipTextRect.anchorMin = Vector2.zero;
            skipTextRect.anchorMax = Vector2.one;
            skipTextRect.offsetMin = Vector2.zero;
            skipTextRect.offsetMax = Vector2.zero;
            ConfigureTutorialText(skipText, 24f, TextAlignmentOptions.Center);
            skipText.text = "SKIP TUTORIAL";
            skipText.raycastTarget = false;
            // With no transition the button does not tint its target graphic itself. Visual
            // feedback is left to RegisterMenuControlFeedback with the label.
            dialogueSkipButton.transition = Selectable.Transition.None;
            dialogueSkipButton.targetGraphic = skipText;
            // Removing the handler first keeps a repeated setup from adding it twice. Both calls
            // use the same method group, so the delegates compare equal.
            dialogueSkipButton.onClick.RemoveListener(SkipOpeningTutorial);
            dialogueSkipButton.onClick.AddListener(SkipOpeningTutorial);
            RegisterMenuControlFeedback(dialogueSkipButton, skipText);

            EventTrigger skipTrigger = dialogueSkipButton.GetComponent<EventTrigger>();
            if (skipTrigger == null)
            {
                skipTrigger = dialogueSkipButton.gameObject.AddComponent<EventTrigger>();
            }
            if (skipTrigger.triggers == null)
            {
                skipTrigger.triggers = new List<EventTrigger.Entry>();
            }
            // These triggers can fire together with onClick for one click. Only the first call
            // does any work, because SkipOpeningTutorial clears openingTutorialActive and returns
            // early after that.
            AddMenuPointerEvent(skipTrigger, EventTriggerType.PointerClick, HandleTutorialSkipPointerClick);
            AddMenuPointerEvent(skipTrigger, EventTriggerType.Submit, _ => SkipOpeningTutorial());
            dialogueSkipButton.gameObject.SetActive(false);
        }

        /// <summary>
        /// Pointer events from buttons other than left are dropped. Event data that is not pointer
        /// data, such as a submit, still skips.
        /// </summary>
        private void HandleTutorialSkipPointerClick(BaseEventData eventData)
        {
            PointerEventData pointerEvent = eventData as PointerEventData;
            if (pointerEvent != null && pointerEvent.button != PointerEventData.InputButton.Left)
            {
                return;
            }

            SkipOpeningTutorial();
        }

        /// <summary>
        /// Autosize runs between max(16, 0.75 × fontSize) and fontSize. For 24 this gives 18 to 24.
        /// For 20 it gives 16 to 20, since 15 is below the floor.
        /// </summary>
        private void ConfigureTutorialText(TMP_Text target, float fontSize, TextAlignmentOptions alignment)
        {
            if (target == null)
            {
                return;
            }

            // Uses the catalog's UI font when it has one, else TMP's default font asset. If both
            // are null, the text keeps its current font.
            TMP_FontAsset tutorialFont = GetTutorialFontAsset();
            if (tutorialFont != null)
            {
                target.font = tutorialFont;
            }
            target.fontSize = fontSize;
            target.enableAutoSizing = true;
            target.fontSizeMin = Mathf.Max(16f, fontSize * 0.75f);
            target.fontSizeMax = fontSize;
            target.fontWeight = FontWeight.Black;
            target.alignment = alignment;
            target.color = TutorialTextColor;
            target.raycastTarget = false;
            target.textWrappingMode = TextWrappingModes.Normal;
            target.extraPadding = true;
            target.outlineColor = Color.black;
            target.outlineWidth = 0.24f;

            // The outline is written both through the text properties and into the material. The
            // HasProperty checks skip shaders that lack those properties, while the outline
            // keyword is enabled either way.
            Material material = target.fontMaterial;
            if (material != null)
            {
                if (material.HasProperty(TutorialOutlineColorProperty))
                {
                    material.SetColor(TutorialOutlineColorProperty, Color.black);
                }
                if (material.HasProperty(TutorialOutlineWidthProperty))
                {
                    material.SetFloat(TutorialOutlineWidthProperty, 0.24f);
                }
                material.EnableKeyword(TutorialOutlineKeyword);
            }

            // Rebuilds the text mesh at once, so the new font, size and outline show without
            // waiting for TMP's usual update.
            target.ForceMeshUpdate();
        }

        private TMP_FontAsset GetTutorialFontAsset()
        {
            if (pipDialogueCueCatalog != null && pipDialogueCueCatalog.uiFontAsset != null)
            {
                return pipDialogueCueCatalog.uiFontAsset;
            }
            return TMP_Settings.defaultFontAsset;
        }

        /// <summary>
        /// Follows the same find-or-create pattern as the skip button, under the tutorial guide
        /// root. The button is centered 116 units below the middle of its parent and is 38 tall.
        /// Nothing happens without a guide root.
        /// </summary>
        private void SetupTutorialFinishDrawingButton()
        {
            if (tutorialGuideRoot == null)
            {
                return;
            }

            Transform buttonTransform = tutorialGuideRoot.transform.Find("Finish Drawing Button");
            tutorialFinishDrawingButton = buttonTransform != null ? buttonTransform.GetComponent<Button>() : null;
            if (tutorialFinishDrawingButton == null)
            {
                GameObject buttonObject = new GameObject("Finish Drawing Button", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button));
                buttonObject.transform.SetParent(tutorialGuideRoot.transform, false);
                tutorialFinishDrawingButton = buttonObject.GetComponent<Button>();
            }

            tutorialFinishDrawingRect = tutorialFinishDrawingButton.GetComponent<RectTransform>();
            if (tutorialFinishDrawingRect != null)
            {
                tutorialFinishDrawingRect.anchorMin = tutorialFinishDrawingRect.anchorMax = new Vector2(0.5f, 0.5f);
                tutorialFinishDrawingRect.pivot = new Vector2(0.5f, 0.5f);
                tutorialFinishDrawingRect.anchoredPosition = new Vector2(0f, -116f);
                tutorialFinishDrawingRect.sizeDelta = new Vector2(TutorialFinishDrawingButtonWidth, 38f);
            }

            Image image = tutorialFinishDrawingButton.GetComponent<Image>();
            if (image == null)
            {
                image = tutorialFinishDrawingButton.gameObject.AddComponent<Image>();
            }
            image.enabled = true;
            image.color = new Color(0f, 0f, 0f, 0f);
            image.raycastTarget = true;

            Text legacyText = tutorialFinishDrawingButton.GetComponentInChildren<Text>(true);
            if (legacyText != null)
            {
                legacyText.enabled = false;
            }

            Transform labelTransform = tutorialFinishDrawingButton.transform.Find("Label");
            GameObject textObject = labelTransform != null
                ? labelTransform.gameObject
                : new GameObject("Label", typeof(RectTransform), typeof(CanvasRenderer));
            if (labelTransform == null)
            {
                textObject.transform.SetParent(tutorialFinishDrawingButton.transform, false);
            }
            // The label is stored in a field because the button's text object is kept for later
            // use, unlike the skip button's local label.
            tutorialFinishDrawingText = textObject.GetComponent<TextMeshProUGUI>();
            if (tutorialFinishDrawingText == null)
            {
                tutorialFinishDrawingText = textObject.AddComponent<TextMeshProUGUI>();
            }
            RectTransform textRect = textObject.GetComponent<RectTransform>();
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = Vector2.zero;
            textRect.offsetMax = Vector2.zero;
            ConfigureTutorialText(tutorialFinishDrawingText, 24f, TextAlignmentOptions.Center);
            tutorialFinishDrawingText.text = "FINISH DRAWING";
            tutorialFinishDrawingButton.transition = Selectable.Transition.None;
            tutorialFinishDrawingButton.targetGraphic = tutorialFinishDrawingText;
            tutorialFinishDrawingButton.onClick.RemoveListener(FinishPaperTutorial);
            tutorialFinishDrawingButton.onClick.AddListener(FinishPaperTutorial);
            // This is the only feedback registration for this button, because
            // RegisterAllUiControlFeedback skips it.
            RegisterMenuControlFeedback(tutorialFinishDrawingButton, tutorialFinishDrawingText);
            tutorialFinishDrawingButton.gameObject.SetActive(false);
        }

        /// <summary>
        /// The request is recorded only during the opening tutorial's Paper step, and only after
        /// both a stroke and an erase were observed. Clicks at any other time are ignored. The
        /// method sets the flag and does nothing else.
        /// </summary>
        private void FinishPaperTutorial()
        {
            if (!openingTutorialActive || tutorialGuideStep != TutorialGuideStep.Paper || !paperStrokeObserved || !tutorialEraseObserved)
            {
                return;
            }

            tutorialPaperFinishRequested = true;
        }

        /// <summary>
        /// Ignored while paused or once the tutorial is no longer active. Otherwise it ends the
        /// tutorial at once and hands control to normal play.
        /// </summary>
        private void SkipOpeningTutorial()
        {
            if (!openingTutorialActive || isPaused)
            {
                return;
            }

            // Every tutorial coroutine is stopped before its state flags change, so none can
            // resume and overwrite the values set below. Each handle is nulled so later code sees
            // no routine running.
            if (pickupDialogueRoutine != null)
            {
                StopCoroutine(pickupDialogueRoutine);
            }
            if (openingRoutine != null)
            {
                StopCoroutine(openingRoutine);
            }
            if (tutorialCalculatorClearRoutine != null)
            {
                StopCoroutine(tutorialCalculatorClearRoutine);
                tutorialCalculatorClearRoutine = null;
            }
            pickupDialogueRoutine = null;
            openingRoutine = null;
            // Releases any pointer capture and highlight left from the interrupted tutorial, so no
            // pickup stays held or lit.
            ClearPointerCapture();
            ClearTutorialPickupHighlight();
            tutorialGuideStep = TutorialGuideStep.None;
            openingTutorialActive = false;
            openingAwaitingPickup = false;
            // Marks the pickup introduction as already started, so skipping does not leave it
            // pending.
            pickupIntroductionStarted = true;
            ClearQueuedAndActiveDialogue();
            // Starts the countdown with the full gameplay time, at least one second. A
            // gameplaySeconds of 0 becomes 1, and 300 stays 300. The display is refreshed at once.
            timerRunning = true;
            timeRemaining = Mathf.Max(1f, gameplaySeconds);
            UpdateCountdownDisplay();

            // The face in view when skipping counts as discovered, just as it would after the
            // tutorial. HashSet.Add returns false for a face seen before, so each face is queued
            // only once. The None face is left out.
            if (currentFace != Face.None && discoveredFaces.Add(currentFace))
            {
                QueueFaceDiscovery(currentFace);
            }

            // Called last, once every flag above has its post-tutorial value.
            SetInputOwnership();
        }

        /// <summary>
        /// Lays out the pause screen over the full view. The dim overlay is near-black at 56%
        /// opacity, and the card's own image is hidden and stretched to fill the screen. Each step
        /// checks its reference for null, so missing pieces are skipped.
        /// </summary>
        private void SetupPausePresentation()
        {
            if (pauseScreen != null)
            {
                Image pauseScreenImage = pauseScreen.GetComponent<Image>();
                if (pauseScreenImage != null)
                {
                    pauseScreenImage.color = new Color(0.008f, 0.014f, 0.018f, 0.56f);
                }
            }

            if (pauseCard != null)
            {
                Image pauseCardImage = pauseCard.GetComponent<Image>();
                if (pauseCardImage != null)
                {
                    pauseCardImage.enabled = false;
                    pauseCardImage.raycastTarget = false;
                }

                RectTransform pauseCardRect = pauseCard.GetComponent<RectTransform>();
                if (pauseCardRect != null)
                {
                    pauseCardRect.anchorMin = Vector2.zero;
                    pauseCardRect.anchorMax = Vector2.one;
                    pauseCardRect.pivot = new Vector2(0.5f, 0.5f);
                    pauseCardRect.anchoredPosition = Vector2.zero;
                    pauseCardRect.sizeDelta = Vector2.zero;
                }

                // The card moves to the end of its siblings so it draws on top. The gradient moves
                // to the front so it draws behind everything else.
                pauseCard.transform.SetAsLastSibling();
            }

            Transform pauseGradient = FindTransform("Workshop UI/Pause Screen/Pause Menu Gradient Background");
            if (pauseGradient != null)
            {
                pauseGradient.SetAsFirstSibling();
            }

            if (pauseHeaderText != null)
            {
                RectTransform headerRect = pauseHeaderText.rectTransform;
                // Header anchor and pivot sit at the bottom-left, so (64, 650) is measured up and
                // right from that corner.
                headerRect.anchorMin = headerRect.anchorMax = Vector2.zero;
                headerRect.pivot = Vector2.zero;
                headerRect.anchoredPosition = new Vector2(64f, 650f);
                headerRect.sizeDelta = new Vector2(500f, 62f);
                pauseHeaderText.text = "PAUSED";
                pauseHeaderText.fontSize = 40;
                pauseHeaderText.alignment = TextAnchor.MiddleLeft;
                pauseHeaderText.color = new Color(0.96f, 0.93f, FailureEyeCloseOneDuration, 1f);
            }

            if (pauseBodyText != null)
            {
                pauseBodyText.gameObject.SetActive(false);
            }

            // Buttons are 60 tall and 70 apart on y (498, 428, 358, 288), leaving a 10-unit gap
            // between them. All sit 64 units from the left.
            ConfigureMenuStyleButton(resumeButton, "RESUME", new Vector2(64f, 498f), new Vector2(360f, 60f), false, false);
            ConfigureMenuStyleButton(pauseRestartButton, "RESTART", new Vector2(64f, 428f), new Vector2(360f, 60f), false, false);
            ConfigureMenuStyleButton(pauseMenuButton, "RETURN TO MAIN MENU", new Vector2(64f, 358f), new Vector2(360f, 60f), false, false);
            ConfigureMenuStyleButton(pauseSettingsButton, "SETTINGS", new Vector2(64f, 288f), new Vector2(360f, 60f), false, false);

            if (pauseButtonLabel != null)
            {
                pauseButtonLabel.text = "Ⅱ";
                pauseButtonLabel.fontSize = 32;
                pauseButtonLabel.fontStyle = FontStyle.Bold;
                pauseButtonLabel.alignment = TextAnchor.MiddleCenter;
                pauseButtonLabel.color = new Color(0.96f, 0.93f, FailureEyeCloseOneDuration, 1f);
                pauseButtonLabel.raycastTarget = false;
            }
            // The pause button is a 48-square in the top-left corner, 24 in and 18 down. It has a
            // transparent hit image, and its label glyph is the target graphic.
            if (pauseButton != null)
            {
                RectTransform pauseButtonRect = pauseButton.GetComponent<RectTransform>();
                if (pauseButtonRect != null)
                {
                    pauseButtonRect.anchorMin = pauseButtonRect.anchorMax = new Vector2(0f, 1f);
                    pauseButtonRect.pivot = new Vector2(0f, 1f);
                    pauseButtonRect.anchoredPosition = new Vector2(24f, -18f);
                    pauseButtonRect.sizeDelta = new Vector2(48f, 48f);
                }
                Image pauseButtonImage = pauseButton.GetComponent<Image>();
                if (pauseButtonImage != null)
                {
                    pauseButtonImage.color = new Color(0f, 0f, 0f, 0f);
                    pauseButtonImage.raycastTarget = true;
                }
                pauseButton.transition = Selectable.Transition.None;
                if (pauseButtonLabel != null)
                {
                    pauseButton.targetGraphic = pauseButtonLabel;
                }
            }
        }

        /// <summary>
        /// Lays out the ending screen as a black full-screen backdrop. The card image is hidden and
        /// the card is stretched to the full view, so the centered title and buttons are placed
        /// against the whole screen.
        /// </summary>
        private void SetupEndingPresentation()
        {
            endingScreenImage = endingScreen != null ? endingScreen.GetComponent<Image>() : null;
            Transform endingCardTransform = FindTransform("Workshop UI/Ending Screen/Ending Card");
            endingCardImage = endingCardTransform != null ? endingCardTransform.GetComponent<Image>() : null;

            if (endingScreenImage != null)
            {
                endingScreenImage.color = Color.black;
            }

            if (endingCardImage != null)
            {
                endingCardImage.enabled = false;
                endingCardImage.raycastTarget = false;
            }

            RectTransform endingCardRect = endingCardTransform != null ? endingCardTransform.GetComponent<RectTransform>() : null;
            if (endingCardRect != null)
            {
                endingCardRect.anchorMin = Vector2.zero;
                endingCardRect.anchorMax = Vector2.one;
                endingCardRect.pivot = new Vector2(0.5f, 0.5f);
                endingCardRect.anchoredPosition = Vector2.zero;
                endingCardRect.sizeDelta = Vector2.zero;
            }

            if (endingTitleText != null)
            {
                RectTransform titleRect = endingTitleText.rectTransform;
                titleRect.anchorMin = titleRect.anchorMax = new Vector2(0.5f, 0.5f);
                titleRect.pivot = new Vector2(0.5f, 0.5f);
                titleRect.anchoredPosition = Vector2.zero;
                titleRect.sizeDelta = new Vector2(900f, 76f);
                endingTitleText.alignment = TextAnchor.MiddleCenter;
                endingTitleText.fontSize = 38;
            }

            if (endingBodyText != null)
            {
                endingBodyText.gameObject.SetActive(false);
            }

            // RETRY sits 84 below center and the menu button 154 below, 70 apart like the pause
            // buttons.
            ConfigureMenuStyleButton(endingRestartButton, "RETRY", new Vector2(0f, -84f), new Vector2(360f, 60f), true, true);

            // The menu button is found or created only when the card exists. Without a card,
            // endingMenuButton keeps whatever value it already had.
            if (endingCardTransform != null)
            {
                endingMenuButton = endingCardTransform.Find("Ending Main Menu Button")?.GetComponent<Button>();
                if (endingMenuButton == null)
                {
                    endingMenuButton = CreateEndingMenuButton(endingCardTransform);
                }
                ConfigureMenuStyleButton(endingMenuButton, "RETURN TO MAIN MENU", new Vector2(0f, -154f), new Vector2(360f, 60f), true, true);
            }
        }

        /// <summary>
        /// Creates the button at the same spot and size that SetupEndingPresentation then applies,
        /// with a transparent raycast image as its hit area.
        /// </summary>
        private Button CreateEndingMenuButton(Transform parent)
        {
            GameObject buttonObject = new GameObject(
                "Ending Main Menu Button",
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(Image),
                typeof(Button));
            buttonObject.transform.SetParent(parent, false);

            RectTransform rect = buttonObject.GetComponent<RectTransform>();
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = new Vector2(0f, -154f);
            rect.sizeDelta = new Vector2(360f, 60f);

            Image image = buttonObject.GetComponent<Image>();
            image.color = new Color(0f, 0f, 0f, 0f);
            image.raycastTarget = true;

            Button button = buttonObject.GetComponent<Button>();
            button.targetGraphic = image;
            button.transition = Selectable.Transition.None;
            ColorBlock colors = button.colors;
            colors.normalColor = Color.white;
            colors.highlightedColor = new Color(1f, 1f, 1f, 1f);
            colors.pressedColor = new Color(0.78f, 0.86f, 0.83f, 1f);
            colors.fadeDuration = 0.1f;
            button.colors = colors;

            GameObject labelObject = new GameObject(
                "Label",
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(Text));
            labelObject.transform.SetParent(buttonObject.transform, false);

            RectTransform labelRect = labelObject.GetComponent<RectTransform>();
            labelRect.anchorMin = Vector2.zero;
            labelRect.anchorMax = Vector2.one;
            labelRect.offsetMin = Vector2.zero;
            labelRect.offsetMax = Vector2.zero;

            Text text = labelObject.GetComponent<Text>();
            // The font is copied from the start button's first child Text, or from the ending
            // title if there is no start button. Size 30 and bold are set only when a reference
            // was found.
            Text referenceText = startButton != null ? startButton.GetComponentInChildren<Text>(true) : endingTitleText;
            if (referenceText != null)
            {
                text.font = referenceText.font;
                text.fontSize = 30;
                text.fontStyle = FontStyle.Bold;
            }
            text.text = "RETURN TO MAIN MENU";
            text.color = new Color(0.96f, 0.93f, FailureEyeCloseOneDuration, 1f);
            text.alignment = TextAnchor.MiddleCenter;
            // Overflow keeps the long label on one line instead of wrapping inside the 360-wide
            // rect.
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Truncate;
            text.raycastTarget = false;
            return button;
        }

        /// <summary>
        /// Registers feedback for every Selectable under "Workshop UI", including inactive ones, so
        /// controls shown later already respond. Nothing is registered if the root is not found.
        /// </summary>
        private void RegisterAllUiControlFeedback()
        {
            Transform ui = FindTransform("Workshop UI");
            if (ui == null)
            {
                return;
            }

            Selectable[] selectables = ui.GetComponentsInChildren<Selectable>(true);
            for (int i = 0; i < selectables.Length; i++)
            {
                Selectable selectable = selectables[i];
                // Skipped because SetupTutorialFinishDrawingButton already registers it with its
                // label.
                if (selectable == tutorialFinishDrawingButton)
                {
                    continue;
                }
                Graphic inherentGraphic = selectable.targetGraphic;
                if (inherentGraphic == null)
                {
                    // With no target graphic, the Graphic on the control itself is used, then one
                    // on a child. Unity's == is used, since GetComponent can return a fake null.
                    inherentGraphic = selectable.GetComponent<Graphic>();
                    if (inherentGraphic == null) inherentGraphic = selectable.GetComponentInChildren<Graphic>(true);
                }

                // A slider also passes its own Graphic and the Graphics on its fill and handle
                // rects, each null when that rect is missing, so those parts get feedback as well.
                Slider slider = selectable as Slider;
                if (slider != null)
                {
                    RegisterMenuControlFeedback(
                        slider,
                        inherentGraphic,
                        slider.GetComponent<Graphic>(),
                        slider.fillRect != null ? slider.fillRect.GetComponent<Graphic>() : null,
                        slider.handleRect != null ? slider.handleRect.GetComponent<Graphic>() : null);
                }
                else
                {
                    RegisterMenuControlFeedback(selectable, inherentGraphic);
                }
            }
        }
    }
}
