/*
 * Finds the workshop's UI objects by hierarchy path and caches them in fields. It then forces
 * layout, sort order and visibility on panels that have to fill the screen or draw above others,
 * and hooks menu, pause, ending and settings controls to their handlers. SetupPresentation is the
 * entry point: it fills the fields first and then calls the layout helpers, which read those
 * fields (settingsPopup, settingsPopupRect, menuExitButtonRect), so the helpers depend on that
 * order. UpdateSettingsPopupLayout also reads isPaused, state and settingsPopupOpen, and moves the
 * popup and the exit button only when it is called. The static helpers at the end set a
 * RectTransform's anchor, pivot, position and size in one place, so callers pass only offsets and
 * dimensions.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.Rendering.Universal.Internal;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using TMPro;

namespace CysaVik
{
    public sealed partial class WorkshopGameFlow : MonoBehaviour
    {
        /// <summary>
        /// Every lookup here tolerates a missing object: the field is left null and each later step
        /// checks for null before touching it. Listeners are appended with AddListener, so calling
        /// this a second time on the same instance would register every handler twice.
        /// </summary>
        private void SetupPresentation()
        {
            Transform ui = FindTransform("Workshop UI");
            // includeInactive is true, so the catalog is found even under a disabled child; if
            // there is no UI root the field is set to null.
            pipDialogueCueCatalog = ui != null ? ui.GetComponentInChildren<PipDialogueCueCatalog>(true) : null;
            if (ui != null)
            {
                // Unit scale, anchors spanning 0 to 1, a centered pivot and zero offset and
                // sizeDelta make the root fill its parent exactly, whatever offsets the scene
                // saved.
                ui.localScale = Vector3.one;
                RectTransform uiRect = ui.GetComponent<RectTransform>();
                if (uiRect != null)
                {
                    uiRect.anchorMin = Vector2.zero;
                    uiRect.anchorMax = Vector2.one;
                    uiRect.pivot = new Vector2(0.5f, 0.5f);
                    uiRect.anchoredPosition = Vector2.zero;
                    uiRect.sizeDelta = Vector2.zero;
                }
            }
            menuScreen = FindTransform("Workshop UI/Menu Screen")?.gameObject;
            gameplayHud = FindTransform("Workshop UI/Gameplay HUD")?.gameObject;
            pauseScreen = FindTransform("Workshop UI/Pause Screen")?.gameObject;
            endingScreen = FindTransform("Workshop UI/Ending Screen")?.gameObject;
            navigationHintPanel = FindTransform("Workshop UI/Gameplay HUD/Navigation Hint Panel")?.gameObject;
            dialoguePanel = FindTransform("Workshop UI/Gameplay HUD/Dialogue Panel")?.gameObject;
            // The dialogue panel always starts hidden here, regardless of how it was saved in the
            // scene.
            if (dialoguePanel != null) { dialoguePanel.SetActive(false); }
            Transform cinematicOverlay = FindTransform("Workshop Cinematic Overlay");
            if (cinematicOverlay != null)
            {
                // A squared length of at most 0.0001 means every axis is close to zero, which
                // would make the overlay invisible. For example, (0.005, 0.005, 0.005) gives
                // 0.000075 and is reset to one. Any larger scale is kept as authored.
                if (cinematicOverlay.localScale.sqrMagnitude <= 0.0001f)
                {
                    cinematicOverlay.localScale = Vector3.one;
                }
            }
            Canvas cinematicCanvas = cinematicOverlay != null ? cinematicOverlay.GetComponent<Canvas>() : null;
            if (cinematicCanvas != null)
            {
                // overrideSorting with order 200 makes this canvas draw above canvases with lower
                // orders, such as the settings popup at 102.
                cinematicCanvas.overrideSorting = true;
                cinematicCanvas.sortingOrder = 200;
            }
            Transform lightningFlash = cinematicOverlay != null ? cinematicOverlay.Find("Lightning Flash") : null;
            if (lightningFlash != null)
            {
                // The flash is both deactivated and set to alpha 0, so activating the object on
                // its own does not show it at full opacity.
                lightningFlash.gameObject.SetActive(false);
                CanvasGroup lightningFlashCanvasGroup = lightningFlash.GetComponent<CanvasGroup>();
                if (lightningFlashCanvasGroup != null) { lightningFlashCanvasGroup.alpha = 0f; }
            }
            // The fade group under the cinematic overlay is preferred; the copy under the UI root
            // is used only when the overlay has none.
            fadeGroup = GetUIComponent<CanvasGroup>("Workshop Cinematic Overlay/World Fade");
            if (fadeGroup == null) { fadeGroup = GetUIComponent<CanvasGroup>("Workshop UI/World Fade"); }
            eyelidTop = GetUIComponent<RectTransform>("Workshop UI/Wake Eyelid Top");
            eyelidBottom = GetUIComponent<RectTransform>("Workshop UI/Wake Eyelid Bottom");
            eyelidTopImage = eyelidTop != null ? eyelidTop.GetComponent<Image>() : null;
            eyelidBottomImage = eyelidBottom != null ? eyelidBottom.GetComponent<Image>() : null;
            SetupSoftEyelidGradients();

            gameTitleText = GetUIComponent<Text>("Workshop UI/Menu Screen/Editorial Rail/Game Title");
            menuStoryText = GetUIComponent<Text>("Workshop UI/Menu Screen/Editorial Rail/Menu Story");
            standbyStatusText = GetUIComponent<Text>("Workshop UI/Menu Screen/Standby Status");
            settingsPopup = FindTransform("Workshop UI/Settings Popup")?.gameObject;
            settingsPopupRect = settingsPopup != null ? settingsPopup.GetComponent<RectTransform>() : null;
            // The flag and the popup's active state are both reset to closed so they agree at
            // startup. UpdateSettingsPopupLayout reads the flag to place the exit button.
            settingsPopupOpen = false;
            if (settingsPopup != null) { settingsPopup.SetActive(false); }
            volumeValueText = GetUIComponent<Text>("Workshop UI/Settings Popup/Master Volume Value");
            exitStatusText = GetUIComponent<Text>("Workshop UI/Menu Screen/Editorial Rail/Exit Status");
            menuExitButtonRect = GetUIComponent<RectTransform>("Workshop UI/Menu Screen/Editorial Rail/Exit Button");
            SetUIActive(FindTransform("Workshop UI/Gameplay HUD/Clock Plate")?.gameObject, false);
            navigationHintTitleText = GetUIComponent<Text>("Workshop UI/Gameplay HUD/Navigation Hint Panel/Navigation Hint");
            navigationHintBodyText = GetUIComponent<Text>("Workshop UI/Gameplay HUD/Navigation Hint Panel/Navigation Hint Body");
            subtitleText = GetUIComponent<TextMeshProUGUI>("Workshop UI/Gameplay HUD/Dialogue Panel/Dialogue Subtitles");
            tutorialGuideRoot = FindTransform("Workshop UI/Gameplay HUD/Tutorial Interaction Guide")?.gameObject;
            tutorialGuideRect = tutorialGuideRoot != null ? tutorialGuideRoot.GetComponent<RectTransform>() : null;
            tutorialGuideText = GetUIComponent<TextMeshProUGUI>("Workshop UI/Gameplay HUD/Tutorial Interaction Guide/Guide Text");
            tutorialLeftClickIcon = GetUIComponent<Image>("Workshop UI/Gameplay HUD/Tutorial Interaction Guide/Left Click Icon");
            tutorialRightClickIcon = GetUIComponent<Image>("Workshop UI/Gameplay HUD/Tutorial Interaction Guide/Right Click Icon");
            tutorialLeftCaption = GetUIComponent<TextMeshProUGUI>("Workshop UI/Gameplay HUD/Tutorial Interaction Guide/Left Caption");
            tutorialRightCaption = GetUIComponent<TextMeshProUGUI>("Workshop UI/Gameplay HUD/Tutorial Interaction Guide/Right Caption");
            if (tutorialLeftClickIcon != null) { tutorialLeftClickIcon.color = Color.white; }
            if (tutorialRightClickIcon != null) { tutorialRightClickIcon.color = Color.white; }
            // With raycastTarget off, clicks pass through the icons to whatever is beneath them.
            if (tutorialLeftClickIcon != null) { tutorialLeftClickIcon.raycastTarget = false; }
            if (tutorialRightClickIcon != null) { tutorialRightClickIcon.raycastTarget = false; }
            // The guide text hangs from the panel's top center, 14 units down. The two icons sit
            // 92 units left and right of the center, and their captions sit 50 units lower, at
            // -54, under the same x offsets.
            PositionTutorialGuideChild(tutorialGuideText != null ? tutorialGuideText.rectTransform : null, new Vector2(0f, -14f), new Vector2(348f, 88f), true);
            PositionTutorialGuideChild(tutorialLeftClickIcon != null ? tutorialLeftClickIcon.rectTransform : null, new Vector2(-92f, -4f), new Vector2(64f, 64f), false);
            PositionTutorialGuideChild(tutorialRightClickIcon != null ? tutorialRightClickIcon.rectTransform : null, new Vector2(92f, -4f), new Vector2(64f, 64f), false);
            PositionTutorialGuideChild(tutorialLeftCaption != null ? tutorialLeftCaption.rectTransform : null, new Vector2(-92f, -54f), new Vector2(160f, 28f), false);
            PositionTutorialGuideChild(tutorialRightCaption != null ? tutorialRightCaption.rectTransform : null, new Vector2(92f, -54f), new Vector2(160f, 28f), false);
            if (tutorialGuideRoot != null)
            {
                Canvas guideCanvas = tutorialGuideRoot.GetComponent<Canvas>();
                // A nested Canvas is added when missing so the guide can carry its own sort order.
                // A canvas needs its own GraphicRaycaster for its graphics to receive pointer
                // events, so one is added too.
                if (guideCanvas == null) { guideCanvas = tutorialGuideRoot.AddComponent<Canvas>(); }
                guideCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
                guideCanvas.overrideSorting = true;
                guideCanvas.sortingOrder = TutorialGuideCanvasSortingOrder;
                if (tutorialGuideRoot.GetComponent<GraphicRaycaster>() == null) { tutorialGuideRoot.AddComponent<GraphicRaycaster>(); }
                if (tutorialGuideRect != null)
                {
                    // A centered anchor and pivot with zero position put the guide in the middle
                    // of its parent, TutorialGuidePanelWidth wide and 76 units tall.
                    tutorialGuideRect.anchorMin = tutorialGuideRect.anchorMax = new Vector2(0.5f, 0.5f);
                    tutorialGuideRect.pivot = new Vector2(0.5f, 0.5f);
                    tutorialGuideRect.anchoredPosition = Vector2.zero;
                    tutorialGuideRect.sizeDelta = new Vector2(TutorialGuidePanelWidth, 76f);
                }
                tutorialGuideCanvasGroup = tutorialGuideRoot.GetComponent<CanvasGroup>();
                if (tutorialGuideCanvasGroup != null)
                {
                    // The guide starts invisible, not interactive and not blocking raycasts.
                    // ignoreParentGroups keeps enclosing CanvasGroups from changing these values.
                    // Without a CanvasGroup on the root, the field is null and the guide's
                    // visibility stays as authored.
                    tutorialGuideCanvasGroup.alpha = 0f;
                    tutorialGuideCanvasGroup.interactable = false;
                    tutorialGuideCanvasGroup.blocksRaycasts = false;
                    tutorialGuideCanvasGroup.ignoreParentGroups = true;
                }
            }
            if (dialoguePanel != null)
            {
                Image dialoguePanelImage = dialoguePanel.GetComponent<Image>();
                // The panel's background image is disabled so only the subtitle text draws. Its
                // own canvas gives subtitles the SubtitleCanvasSortingOrder layer.
                if (dialoguePanelImage != null) { dialoguePanelImage.enabled = false; }
                Canvas dialogueCanvas = dialoguePanel.GetComponent<Canvas>();
                if (dialogueCanvas == null) { dialogueCanvas = dialoguePanel.AddComponent<Canvas>(); }
                dialogueCanvas.overrideSorting = true;
                dialogueCanvas.sortingOrder = SubtitleCanvasSortingOrder;
                RectTransform dialoguePanelRect = dialoguePanel.GetComponent<RectTransform>();
                if (dialoguePanelRect != null)
                {
                    dialoguePanelRect.anchorMin = Vector2.zero;
                    dialoguePanelRect.anchorMax = Vector2.one;
                    dialoguePanelRect.pivot = new Vector2(0.5f, 0.5f);
                    dialoguePanelRect.anchoredPosition = Vector2.zero;
                    dialoguePanelRect.sizeDelta = Vector2.zero;
                }
                if (subtitleText != null)
                {
                    RectTransform subtitleRect = subtitleText.rectTransform;
                    // The subtitle box spans 16% to 84% of the panel's width, with its pivot on
                    // the bottom edge and 18 units above the panel bottom. On a 1920-wide panel
                    // that is 0.68 × 1920 ≈ 1306 units wide, with a fixed height of
                    // SubtitlePanelHeight.
                    subtitleRect.anchorMin = new Vector2(0.16f, 0f);
                    subtitleRect.anchorMax = new Vector2(0.84f, 0f);
                    subtitleRect.pivot = new Vector2(0.5f, 0f);
                    subtitleRect.anchoredPosition = new Vector2(0f, 18f);
                    subtitleRect.sizeDelta = new Vector2(0f, SubtitlePanelHeight);
                }
            }
            if (subtitleText != null)
            {
                ConfigureTutorialText(subtitleText, 29f, TextAlignmentOptions.Center);
            }
            pauseCard = FindTransform("Workshop UI/Pause Screen/Pause Card")?.gameObject;
            pauseHeaderText = GetUIComponent<Text>("Workshop UI/Pause Screen/Pause Card/Pause Header");
            pauseBodyText = GetUIComponent<Text>("Workshop UI/Pause Screen/Pause Card/Pause Body");
            endingTitleText = GetUIComponent<Text>("Workshop UI/Ending Screen/Ending Card/Ending Title");
            endingBodyText = GetUIComponent<Text>("Workshop UI/Ending Screen/Ending Card/Ending Body");
            startButton = GetUIComponent<Button>("Workshop UI/Menu Screen/Editorial Rail/Start Button");
            settingsButton = GetUIComponent<Button>("Workshop UI/Menu Screen/Editorial Rail/Settings Button");
            exitButton = GetUIComponent<Button>("Workshop UI/Menu Screen/Editorial Rail/Exit Button");
            pauseButton = GetUIComponent<Button>("Workshop UI/Gameplay HUD/Pause Button");
            pauseButtonLabel = GetUIComponent<Text>("Workshop UI/Gameplay HUD/Pause Button/Label");
            resumeButton = GetUIComponent<Button>("Workshop UI/Pause Screen/Pause Card/Resume Button");
            pauseRestartButton = GetUIComponent<Button>("Workshop UI/Pause Screen/Pause Card/Pause Restart Button");
            pauseMenuButton = GetUIComponent<Button>("Workshop UI/Pause Screen/Pause Card/Pause Main Menu Button");
            pauseSettingsButton = GetUIComponent<Button>("Workshop UI/Pause Screen/Pause Card/Pause Settings Button");
            endingRestartButton = GetUIComponent<Button>("Workshop UI/Ending Screen/Ending Card/Ending Restart Button");
            masterVolumeSlider = GetUIComponent<Slider>("Workshop UI/Settings Popup/Volume Slider");
            reducedMotionControl = GetUIComponent<Toggle>("Workshop UI/Menu Screen/Editorial Rail/Reduced Motion Toggle");
            if (subtitleText != null) { ConfigureTutorialText(subtitleText, 29f, TextAlignmentOptions.Center); }
            if (tutorialGuideText != null) { ConfigureTutorialText(tutorialGuideText, 24f, TextAlignmentOptions.Center); }
            if (tutorialLeftCaption != null) { ConfigureTutorialText(tutorialLeftCaption, 22f, TextAlignmentOptions.Center); }
            if (tutorialRightCaption != null) { ConfigureTutorialText(tutorialRightCaption, 22f, TextAlignmentOptions.Center); }
            SetupDialogueSkipButton();
            SetupTutorialFinishDrawingButton();
            SetupSettingsPopupPresentation();
            SetupPausePresentation();
            SetupEndingPresentation();
            // Each control is paired with the graphic that should react. Menu buttons use their
            // targetGraphic. The pause button uses its cached label. Pause and ending buttons use
            // their first child Text, found even when inactive. A null control is passed together
            // with null graphics.
            RegisterMenuControlFeedback(startButton, startButton != null ? startButton.targetGraphic : null);
            RegisterMenuControlFeedback(settingsButton, settingsButton != null ? settingsButton.targetGraphic : null);
            RegisterMenuControlFeedback(exitButton, exitButton != null ? exitButton.targetGraphic : null);
            RegisterMenuControlFeedback(pauseButton, pauseButtonLabel);
            RegisterMenuControlFeedback(resumeButton, resumeButton != null ? resumeButton.GetComponentInChildren<Text>(true) : null);
            RegisterMenuControlFeedback(pauseRestartButton, pauseRestartButton != null ? pauseRestartButton.GetComponentInChildren<Text>(true) : null);
            RegisterMenuControlFeedback(pauseMenuButton, pauseMenuButton != null ? pauseMenuButton.GetComponentInChildren<Text>(true) : null);
            RegisterMenuControlFeedback(pauseSettingsButton, pauseSettingsButton != null ? pauseSettingsButton.GetComponentInChildren<Text>(true) : null);
            RegisterMenuControlFeedback(endingRestartButton, endingRestartButton != null ? endingRestartButton.GetComponentInChildren<Text>(true) : null);
            RegisterMenuControlFeedback(endingMenuButton, endingMenuButton != null ? endingMenuButton.GetComponentInChildren<Text>(true) : null);
            // The slider registers four graphics, its target, its own Graphic, the fill and the
            // handle, so every visible part can respond to feedback.
            RegisterMenuControlFeedback(
                masterVolumeSlider,
                masterVolumeSlider != null ? masterVolumeSlider.targetGraphic : null,
                masterVolumeSlider != null ? masterVolumeSlider.GetComponent<Graphic>() : null,
                masterVolumeSlider != null && masterVolumeSlider.fillRect != null ? masterVolumeSlider.fillRect.GetComponent<Graphic>() : null,
                masterVolumeSlider != null && masterVolumeSlider.handleRect != null ? masterVolumeSlider.handleRect.GetComponent<Graphic>() : null);
            RegisterAllUiControlFeedback();

            // Two buttons open the settings popup through ToggleSettingsPopup: the menu one and
            // the pause one. Two buttons call RetryGame: the pause restart and the ending restart.
            // Each is wired only when its lookup succeeded.
            if (startButton != null) { startButton.onClick.AddListener(StartGame); }
            if (settingsButton != null) { settingsButton.onClick.AddListener(ToggleSettingsPopup); }
            if (exitButton != null) { exitButton.onClick.AddListener(ExitGame); }
            if (pauseButton != null) { pauseButton.onClick.AddListener(PauseGame); }
            if (resumeButton != null) { resumeButton.onClick.AddListener(ResumeGame); }
            if (pauseRestartButton != null) { pauseRestartButton.onClick.AddListener(RetryGame); }
            if (pauseMenuButton != null) { pauseMenuButton.onClick.AddListener(ReturnToMainMenu); }
            if (pauseSettingsButton != null) { pauseSettingsButton.onClick.AddListener(ToggleSettingsPopup); }
            if (endingRestartButton != null) { endingRestartButton.onClick.AddListener(RetryGame); }
            if (endingMenuButton != null) { endingMenuButton.onClick.AddListener(ReturnToMainMenu); }
            if (masterVolumeSlider != null)
            {
                masterVolumeSlider.onValueChanged.AddListener(SetMasterVolume);
                // SetValueWithoutNotify runs after the listener is attached. It moves the slider
                // to the stored masterVolume without invoking SetMasterVolume.
                masterVolumeSlider.SetValueWithoutNotify(masterVolume);
            }
            if (reducedMotionControl != null)
            {
                reducedMotionControl.onValueChanged.AddListener(SetReducedMotion);
                // As with the slider, the toggle shows the stored reducedMotion value without
                // calling SetReducedMotion.
                reducedMotionControl.SetIsOnWithoutNotify(reducedMotion);
            }

            // RefreshPresentation runs last, once every reference and listener above is in place.
            RefreshPresentation();
        }

        /// <summary>
        /// Hides the popup's background image and stops it catching clicks. Gives the popup its own
        /// overlay canvas at order 102, with a raycaster so its slider still receives input. Lays
        /// out its children and then places the popup itself. It reads settingsPopup and
        /// settingsPopupRect, so SetupPresentation must cache them before calling it.
        /// </summary>
        private void SetupSettingsPopupPresentation()
        {
            if (settingsPopup != null)
            {
                Image popupImage = settingsPopup.GetComponent<Image>();
                if (popupImage != null) { popupImage.enabled = false; popupImage.raycastTarget = false; }
                Canvas popupCanvas = settingsPopup.GetComponent<Canvas>();
                if (popupCanvas == null) { popupCanvas = settingsPopup.AddComponent<Canvas>(); }
                popupCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
                popupCanvas.overrideSorting = true;
                popupCanvas.sortingOrder = 102;
                if (settingsPopup.GetComponent<GraphicRaycaster>() == null) { settingsPopup.AddComponent<GraphicRaycaster>(); }
                if (settingsPopupRect != null)
                {
                    // A bottom-left anchor and pivot make anchoredPosition measure from the
                    // parent's lower-left corner to the popup's lower-left corner. The size is 360
                    // by 90.
                    settingsPopupRect.anchorMin = settingsPopupRect.anchorMax = Vector2.zero;
                    settingsPopupRect.pivot = Vector2.zero;
                    settingsPopupRect.sizeDelta = new Vector2(360f, 90f);
                }
            }
            Transform popupTitle = FindTransform("Workshop UI/Settings Popup/Settings Popup Title");
            // The title is hidden, so the popup shows only the volume label, value and slider.
            if (popupTitle != null) { popupTitle.gameObject.SetActive(false); }
            // The children use the same lower-left convention inside the 90-tall popup: the
            // slider's bottom edge is at y 15, and the label and value sit at y 50, with the value
            // starting 300 units to the right.
            SetPopupChildRect("Workshop UI/Settings Popup/Master Volume Label", new Vector2(0f, 50f), new Vector2(TutorialPickupGuideWidth, 25f));
            SetPopupChildRect("Workshop UI/Settings Popup/Master Volume Value", new Vector2(300f, 50f), new Vector2(ClockTimeScale, 25f));
            SetPopupChildRect("Workshop UI/Settings Popup/Volume Slider", new Vector2(0f, 15f), new Vector2(360f, 16f));
            UpdateSettingsPopupLayout();
        }

        /// <summary>
        /// Places a child by its lower-left corner relative to its parent's lower-left corner. If
        /// the path finds no RectTransform, nothing changes.
        /// </summary>
        private void SetPopupChildRect(string path, Vector2 position, Vector2 size)
        {
            RectTransform rect = GetUIComponent<RectTransform>(path);
            if (rect == null) { return; }
            rect.anchorMin = rect.anchorMax = Vector2.zero;
            rect.pivot = Vector2.zero;
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
        }

        /// <summary>
        /// Reads the pause flag, the flow state and the popup flag once per call, so the layout
        /// follows changes to them only when this method is called again.
        /// </summary>
        private void UpdateSettingsPopupLayout()
        {
            if (settingsPopupRect != null)
            {
                // x is always 64. y is PauseSettingsPopupTop while paused, otherwise 335.
                settingsPopupRect.anchoredPosition = new Vector2(64f, isPaused ? PauseSettingsPopupTop : 335f);
            }
            if (menuExitButtonRect != null)
            {
                Vector2 exitPosition = menuExitButtonRect.anchoredPosition;
                // The exit button moves to y 288 only while the popup is open and the flow is in
                // FlowState.Menu; in every other case it sits at 358. Its x is kept.
                exitPosition.y = settingsPopupOpen && state == FlowState.Menu ? 288f : 358f;
                menuExitButtonRect.anchoredPosition = exitPosition;
                menuExitButtonRect.sizeDelta = new Vector2(360f, ClockTimeScale);
            }
        }

        /// <summary>
        /// Lays out one menu-style button and styles its label. centeredPosition chooses between a
        /// center anchor and pivot and a bottom-left one. centeredLabel chooses middle-center or
        /// middle-left text. A null button is ignored.
        /// </summary>
        private static void ConfigureMenuStyleButton(Button button, string labelText, Vector2 position, Vector2 size, bool centeredLabel = false, bool centeredPosition = false)
        {
            if (button == null) { return; }
            RectTransform rect = button.GetComponent<RectTransform>();
            if (rect != null)
            {
                rect.anchorMin = rect.anchorMax = centeredPosition ? new Vector2(0.5f, 0.5f) : Vector2.zero;
                rect.pivot = centeredPosition ? new Vector2(0.5f, 0.5f) : Vector2.zero;
                rect.anchoredPosition = position;
                rect.sizeDelta = size;
                rect.localScale = Vector3.one;
            }
            Image image = button.GetComponent<Image>();
            if (image != null)
            {
                image.enabled = true;
                // The image stays enabled and raycastable at alpha 0, so the whole rect still
                // takes clicks while only the label is visible.
                image.color = new Color(0f, 0f, 0f, 0f);
                image.raycastTarget = true;
            }
            Text label = button.GetComponentInChildren<Text>(true);
            if (label != null)
            {
                label.text = labelText;
                label.fontSize = 30;
                label.fontStyle = FontStyle.Bold;
                // Best fit lets the label shrink from 30 down to 18 when the text does not fit.
                label.resizeTextForBestFit = true;
                label.resizeTextMinSize = 18;
                label.resizeTextMaxSize = 30;
                label.color = new Color(0.96f, 0.93f, FailureEyeCloseOneDuration, 1f);
                label.alignment = centeredLabel ? TextAnchor.MiddleCenter : TextAnchor.MiddleLeft;
                label.horizontalOverflow = HorizontalWrapMode.Overflow;
                label.verticalOverflow = VerticalWrapMode.Overflow;
                // The label ignores raycasts, so clicks land on the button's image rather than on
                // the text.
                label.raycastTarget = false;
            }
            // Transition None turns off Selectable's built-in tint and sprite swaps. The label is
            // made targetGraphic when one exists, otherwise the image.
            button.transition = Selectable.Transition.None;
            button.targetGraphic = label != null ? (Graphic)label : image;
        }

        /// <summary>
        /// Sets anchor and pivot to the same point: top-center when topAnchored, otherwise center.
        /// anchoredPosition is then an offset from that point. For example, (0, -14) with
        /// topAnchored puts the child's top edge 14 units below the parent's top. A null rect is
        /// ignored.
        /// </summary>
        private static void PositionTutorialGuideChild(RectTransform rectTransform, Vector2 position, Vector2 size, bool topAnchored)
        {
            if (rectTransform == null) { return; }
            Vector2 anchor = topAnchored ? new Vector2(0.5f, 1f) : new Vector2(0.5f, 0.5f);
            rectTransform.anchorMin = rectTransform.anchorMax = anchor;
            rectTransform.pivot = anchor;
            rectTransform.anchoredPosition = position;
            rectTransform.sizeDelta = size;
            rectTransform.localScale = Vector3.one;
        }
    }
}
