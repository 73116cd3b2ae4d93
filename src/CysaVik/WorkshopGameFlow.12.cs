/*
 * Lays out the tutorial guide panel and its children (guide text, two click icons and two
 * captions) for each tutorial step. It sizes and scales the panel to fit the screen and places it
 * beside the screen projection of the object the step concerns. It also places the finish-drawing
 * button above the paper, decides when tutorial input is allowed, builds navigation hint text, and
 * forwards audio cues. ConfigureTutorialGuideLayout applies a fixed per-step layout.
 * PositionTutorialGuide then reads the panel's current rect and gets target bounds through
 * TryGetTutorialGuideScreenBounds and ProjectTutorialGuideBounds. It caches the panel position per
 * step in positionedTutorialGuideStep and tutorialGuidePositionCached, but re-places the paper
 * children and the finish button on every call.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CysaVik
{
    public sealed partial class WorkshopGameFlow : MonoBehaviour
    {
        /// <summary>
        /// Applies a fixed panel size and child layout for one step. Because
        /// configuredTutorialGuideLayoutStep is compared first, repeated calls for the same step do
        /// nothing, and the layout is only rewritten when the step changes. A null panel returns
        /// before the step is recorded, so a later call still configures it.
        /// </summary>
        private void ConfigureTutorialGuideLayout(TutorialGuideStep guideStep)
        {
            if (tutorialGuideRect == null || configuredTutorialGuideLayoutStep == guideStep)
            {
                return;
            }

            // The step is recorded before any child is touched. A later call for the same step
            // therefore skips the layout even if some children were null this time.
            configuredTutorialGuideLayoutStep = guideStep;
            bool pickupLayout = guideStep == TutorialGuideStep.Pickup;
            bool calculatorLayout = guideStep == TutorialGuideStep.Calculator;
            bool paperLayout = guideStep == TutorialGuideStep.Paper;
            // Rotation and MazeTilt share one layout width.
            bool rotationLayout = guideStep == TutorialGuideStep.Rotation
                || guideStep == TutorialGuideStep.MazeTilt;
            // Every step except Pickup uses a height of 76. Paper, None, MazeRelease and any other
            // step all get TutorialGuidePanelWidth, so only Pickup, Calculator, Rotation and
            // MazeTilt use their own widths.
            tutorialGuideRect.sizeDelta = pickupLayout
                ? new Vector2(TutorialPickupGuideWidth, TutorialPickupGuideHeight)
                : calculatorLayout
                    ? new Vector2(TutorialCalculatorGuideWidth, 76f)
                    : paperLayout
                        ? new Vector2(TutorialGuidePanelWidth, 76f)
                        : rotationLayout
                            ? new Vector2(TutorialRotateGuideWidth, 76f)
                            : new Vector2(TutorialGuidePanelWidth, 76f);

            if (pickupLayout)
            {
                // The Pickup layout runs left to right along the panel's centre line: left icon at
                // -58, left caption at 38, right icon at 92, with the right caption 30 units below
                // that icon.
                PositionTutorialGuideChild(tutorialGuideText
                        ? tutorialGuideText.rectTransform : null,
                    Vector2.zero, Vector2.zero, false);
                PositionTutorialGuideChild(tutorialLeftClickIcon
                        ? tutorialLeftClickIcon.rectTransform : null,
                    new Vector2(-58f, 0f),
                    new Vector2(MazeMaximumDegreesPerSecond, MazeMaximumDegreesPerSecond), false);
                PositionTutorialGuideChild(tutorialLeftCaption
                        ? tutorialLeftCaption.rectTransform : null,
                    new Vector2(38f, 0f), new Vector2(112f, 40f), false);
                PositionTutorialGuideChild(tutorialRightClickIcon
                        ? tutorialRightClickIcon.rectTransform : null,
                    new Vector2(92f, 0f), new Vector2(44f, 44f), false);
                PositionTutorialGuideChild(tutorialRightCaption
                        ? tutorialRightCaption.rectTransform : null,
                    new Vector2(92f, -30f), new Vector2(100f, 24f), false);
                // Only the left caption's alignment is set here, so the right caption keeps
                // whatever alignment an earlier layout gave it.
                if (tutorialLeftCaption)
                {
                    tutorialLeftCaption.alignment = TextAlignmentOptions.Left;
                }
                return;
            }

            if (calculatorLayout)
            {
                // The Calculator layout offsets the text horizontally by the
                // GameplayCameraFieldOfView constant. It puts the left icon at -250 and the right
                // icon at 245, each with its caption 38 units below.
                PositionTutorialGuideChild(tutorialGuideText
                        ? tutorialGuideText.rectTransform : null,
                    new Vector2(GameplayCameraFieldOfView, 0f), new Vector2(470f, 64f), false);
                PositionTutorialGuideChild(tutorialLeftClickIcon
                        ? tutorialLeftClickIcon.rectTransform : null,
                    new Vector2(-250f, 0f), new Vector2(54f, 54f), false);
                PositionTutorialGuideChild(tutorialLeftCaption
                        ? tutorialLeftCaption.rectTransform : null,
                    new Vector2(-250f, -38f), new Vector2(120f, 24f), false);
                PositionTutorialGuideChild(tutorialRightClickIcon
                        ? tutorialRightClickIcon.rectTransform : null,
                    new Vector2(245f, 0f), new Vector2(54f, 54f), false);
                PositionTutorialGuideChild(tutorialRightCaption
                        ? tutorialRightCaption.rectTransform : null,
                    new Vector2(245f, -38f), new Vector2(120f, 24f), false);
                // No other branch resets the text's alignment or font size, so these values stay
                // after the step changes away from Calculator.
                if (tutorialGuideText)
                {
                    tutorialGuideText.alignment = TextAlignmentOptions.Left;
                    tutorialGuideText.fontSize = 24f;
                }
                return;
            }

            if (paperLayout)
            {
                // The Paper layout places all four items in one row (-144, -78, 25, 105). When the
                // paper's screen bounds are known, PositionTutorialGuide later overrides these
                // through PositionPaperGuideChildren.
                PositionTutorialGuideChild(tutorialGuideText
                        ? tutorialGuideText.rectTransform : null,
                    Vector2.zero, Vector2.zero, false);
                PositionTutorialGuideChild(tutorialLeftClickIcon
                        ? tutorialLeftClickIcon.rectTransform : null,
                    new Vector2(-144f, 0f), new Vector2(44f, 44f), false);
                PositionTutorialGuideChild(tutorialLeftCaption
                        ? tutorialLeftCaption.rectTransform : null,
                    new Vector2(-78f, 0f), new Vector2(100f, GameplayCameraFieldOfView), false);
                PositionTutorialGuideChild(tutorialRightClickIcon
                        ? tutorialRightClickIcon.rectTransform : null,
                    new Vector2(25f, 0f), new Vector2(44f, 44f), false);
                PositionTutorialGuideChild(tutorialRightCaption
                        ? tutorialRightCaption.rectTransform : null,
                    new Vector2(105f, 0f), new Vector2(100f, GameplayCameraFieldOfView), false);
                if (tutorialLeftCaption)
                {
                    tutorialLeftCaption.alignment = TextAlignmentOptions.Left;
                }
                if (tutorialRightCaption)
                {
                    tutorialRightCaption.alignment = TextAlignmentOptions.Left;
                }
                return;
            }

            // This default layout covers Rotation, MazeTilt, None and MazeRelease. Both
            // icon-and-caption pairs get identical offsets (-62 and 36), so the left and right
            // pairs occupy the same place in the panel.
            PositionTutorialGuideChild(tutorialGuideText
                    ? tutorialGuideText.rectTransform : null,
                Vector2.zero, Vector2.zero, false);
            PositionTutorialGuideChild(tutorialLeftClickIcon
                    ? tutorialLeftClickIcon.rectTransform : null,
                new Vector2(-62f, 0f), new Vector2(52f, 52f), false);
            PositionTutorialGuideChild(tutorialLeftCaption
                    ? tutorialLeftCaption.rectTransform : null,
                new Vector2(36f, 0f), new Vector2(110f, GameplayCameraFieldOfView), false);
            PositionTutorialGuideChild(tutorialRightClickIcon
                    ? tutorialRightClickIcon.rectTransform : null,
                new Vector2(-62f, 0f), new Vector2(52f, 52f), false);
            PositionTutorialGuideChild(tutorialRightCaption
                    ? tutorialRightCaption.rectTransform : null,
                new Vector2(36f, 0f), new Vector2(110f, GameplayCameraFieldOfView), false);
            if (tutorialRightCaption)
            {
                tutorialRightCaption.alignment = TextAlignmentOptions.Left;
            }
        }

        /// <summary>
        /// MazeRelease and any unlisted preview value both become None, so they fall into the
        /// default branch of ConfigureTutorialGuideLayout.
        /// </summary>
        private static TutorialGuideStep ConvertPreviewGuideStep(
            PipTutorialGuidePreviewStep previewStep)
        {
            switch (previewStep)
            {
                case PipTutorialGuidePreviewStep.Calculator:
                    return TutorialGuideStep.Calculator;
                case PipTutorialGuidePreviewStep.Paper:
                    return TutorialGuideStep.Paper;
                case PipTutorialGuidePreviewStep.Rotation:
                    return TutorialGuideStep.Rotation;
                case PipTutorialGuidePreviewStep.MazeRelease:
                    return TutorialGuideStep.None;
                case PipTutorialGuidePreviewStep.MazeTilt:
                    return TutorialGuideStep.MazeTilt;
                case PipTutorialGuidePreviewStep.Pickup:
                    return TutorialGuideStep.Pickup;
                default:
                    return TutorialGuideStep.None;
            }
        }

        /// <summary>
        /// Sizes, scales and places the guide panel for a step. The panel size comes from its
        /// current rect, which ConfigureTutorialGuideLayout sets, and Paper overrides it here from
        /// the paper's projected width. The panel is only moved when the step differs from the
        /// cached one. The Paper children and the finish button follow the paper on every call
        /// while its bounds are available.
        /// </summary>
        private void PositionTutorialGuide(TutorialGuideStep guideStep)
        {
            if (tutorialGuideRect == null || mainCamera == null)
            {
                return;
            }

            tutorialGuideRect.localScale = Vector3.one;
            // Canvas scale factor, floored at the OrganicHeadHorizontalAmplitude constant so the
            // divisions below stay bounded. It is 1 when there is no root or no Canvas on it.
            float canvasScale = tutorialGuideRoot != null
                && tutorialGuideRoot.GetComponent<Canvas>() != null
                    ? Mathf.Max(OrganicHeadHorizontalAmplitude,
                        tutorialGuideRoot.GetComponent<Canvas>().scaleFactor)
                    : 1f;
            // Available space in canvas units is the screen size minus the
            // MazeMaximumDegreesPerSecond constant, divided by the canvas scale and floored at 1.
            // For example, a 1920-pixel screen at scale 2 gives (1920 minus that constant) / 2.
            float maxScreenWidth = Mathf.Max(1f,
                (Screen.width - MazeMaximumDegreesPerSecond) / canvasScale);
            float maxScreenHeight = Mathf.Max(1f,
                (Screen.height - MazeMaximumDegreesPerSecond) / canvasScale);
            Rect targetBounds = default;
            bool hasTargetBounds = TryGetTutorialGuideScreenBounds(
                guideStep, out targetBounds);
            bool stackTwoControlGroups = false;
            // The Paper panel must span the paper plus the finish button plus 28. For example,
            // paper 600 px wide at scale 2 needs 300 + TutorialFinishDrawingButtonWidth + 28
            // units. If that exceeds the available width, the two control groups are stacked in a
            // 308-wide panel, 108 taller than the paper (minimum 76).
            if (guideStep == TutorialGuideStep.Paper && hasTargetBounds)
            {
                float actionWorldWidth = targetBounds.width / canvasScale
                    + TutorialFinishDrawingButtonWidth + 28f;
                stackTwoControlGroups = actionWorldWidth > maxScreenWidth;
                float panelWidth = stackTwoControlGroups
                    ? 308f : actionWorldWidth;
                float panelHeight = stackTwoControlGroups
                    ? Mathf.Max(76f,
                        targetBounds.height / canvasScale + 108f)
                    : 76f;
                tutorialGuideRect.sizeDelta = new Vector2(
                    Mathf.Min(panelWidth, maxScreenWidth),
                    Mathf.Min(panelHeight, maxScreenHeight));
            }
            // When stacked, the fit uses at least 296 units of width even if the panel was clamped
            // narrower.
            float maximumWorldWidth = stackTwoControlGroups
                ? Mathf.Max(tutorialGuideRect.rect.width, 296f)
                : tutorialGuideRect.rect.width;
            // A uniform scale that makes both width and height fit, capped at 1 so the panel only
            // shrinks. For example, an 800-unit space and a 1000-unit panel give 0.8.
            float worldScale = Mathf.Min(1f,
                Mathf.Min(maxScreenWidth / Mathf.Max(1f, maximumWorldWidth),
                    maxScreenHeight / Mathf.Max(1f, tutorialGuideRect.rect.height)));
            tutorialGuideRect.localScale = Vector3.one * worldScale;

            // Half extents in screen pixels: canvas units times canvas scale times the fit scale.
            // These keep the panel on screen during clamping.
            float scaledCanvasScale = canvasScale * worldScale;
            float guideHalfWidth = (stackTwoControlGroups
                ? maximumWorldWidth : tutorialGuideRect.rect.width)
                * scaledCanvasScale * 0.5f;
            float guideHalfHeight = tutorialGuideRect.rect.height * scaledCanvasScale * 0.5f;
            // Once the panel is placed for this step it stays put, but the Paper children and
            // button are still refreshed so they track the paper's current projection.
            if (tutorialGuidePositionCached
                && positionedTutorialGuideStep == guideStep)
            {
                if (guideStep == TutorialGuideStep.Paper && hasTargetBounds)
                {
                    PositionPaperGuideChildren(targetBounds, stackTwoControlGroups);
                    PositionFinishDrawingButton(targetBounds, scaledCanvasScale);
                }
                return;
            }

            // Unity screen coordinates start at the bottom-left, so this is the screen centre and
            // larger y values are higher.
            Vector2 screenPosition = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            float gap = guideStep == TutorialGuideStep.Pickup
                ? TutorialPickupGuideGap
                : 18f;
            // Calculator centres the panel horizontally on the calculator and places it 18 px
            // below the calculator's bottom edge. It is kept above the subtitle top plus half its
            // height plus the MenuControlTintSpeed constant, and at least 24 px below the screen
            // top. Without bounds, the preferred height is Screen.height times the
            // MenuCameraIdlePitchPhase constant.
            if (guideStep == TutorialGuideStep.Calculator)
            {
                screenPosition.x = hasTargetBounds
                    ? targetBounds.center.x
                    : Screen.width * 0.5f;
                float minimumY = GetSubtitleScreenTop() + guideHalfHeight + MenuControlTintSpeed;
                float preferredY = hasTargetBounds
                    ? targetBounds.yMin - guideHalfHeight - 18f
                    : Screen.height * MenuCameraIdlePitchPhase;
                preferredY = Mathf.Max(minimumY,
                    Mathf.Min(preferredY, Screen.height - guideHalfHeight - 24f));
                // After the Max above, preferredY is already at least minimumY, so this clamp
                // returns preferredY unchanged.
                screenPosition.y = Mathf.Clamp(preferredY, minimumY, preferredY);
            }
            else if (guideStep == TutorialGuideStep.Paper && hasTargetBounds)
            {
                // Paper centres the panel on the paper; the children are then spread around the
                // paper itself.
                screenPosition = targetBounds.center;
            }
            else if (hasTargetBounds && (guideStep == TutorialGuideStep.Pickup
                || guideStep == TutorialGuideStep.Rotation
                || guideStep == TutorialGuideStep.MazeRelease
                || guideStep == TutorialGuideStep.MazeTilt))
            {
                // The panel's right edge sits gap pixels left of the target. For example, xMin
                // 900, half width 200 and gap 18 give a centre x of 682.
                screenPosition.x = targetBounds.xMin - guideHalfWidth - gap;
                screenPosition.y = targetBounds.center.y;
            }
            else
            {
                // x is already the screen centre from the default above.
                screenPosition.y = Screen.height * 0.5f;
            }

            // Per-step screen offsets from the catalog apply only to Calculator, Paper, Rotation
            // and MazeTilt. They are added before clamping, so an offset cannot push the panel off
            // screen.
            Vector2 adjustment = Vector2.zero;
            if (pipDialogueCueCatalog != null)
            {
                switch (guideStep)
                {
                    case TutorialGuideStep.Calculator:
                        adjustment = pipDialogueCueCatalog.calculatorGuideScreenOffset;
                        break;
                    case TutorialGuideStep.Paper:
                        adjustment = pipDialogueCueCatalog.paperGuideScreenOffset;
                        break;
                    case TutorialGuideStep.Rotation:
                        adjustment = pipDialogueCueCatalog.rotationGuideScreenOffset;
                        break;
                    case TutorialGuideStep.MazeTilt:
                        adjustment = pipDialogueCueCatalog.mazeGuideScreenOffset;
                        break;
                }
            }
            screenPosition += adjustment;

            screenPosition.x = ClampScreenCoordinate(
                screenPosition.x, guideHalfWidth, Screen.width);
            screenPosition.y = ClampScreenCoordinate(
                screenPosition.y, guideHalfHeight, Screen.height);
            // A null camera converts the point as for a screen-space overlay canvas. The cache
            // flags are only set when the conversion succeeds, so a failed conversion is retried
            // on the next call.
            RectTransform parent = tutorialGuideRect.parent as RectTransform;
            if (parent != null && RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    parent, screenPosition, null, out Vector2 localPosition))
            {
                tutorialGuideRect.anchoredPosition = localPosition;
                positionedTutorialGuideStep = guideStep;
                tutorialGuidePositionCached = true;
            }
            // This runs after the panel is placed because each child's screen point is converted
            // relative to its parent's placement at the time of the call.
            if (guideStep == TutorialGuideStep.Paper && hasTargetBounds)
            {
                PositionPaperGuideChildren(targetBounds, stackTwoControlGroups);
                PositionFinishDrawingButton(targetBounds, scaledCanvasScale);
            }
        }

        /// <summary>
        /// Keeps a centre coordinate far enough in that the item's edges stay 24 px inside the
        /// screen. If the item is too large to fit with both margins, it is centred instead. For
        /// example, on a 1920 screen a half extent of 300 clamps to 324 to 1596, while a half
        /// extent of 1000 yields 960.
        /// </summary>
        private static float ClampScreenCoordinate(
            float coordinate, float halfExtent, float screenExtent)
        {
            const float screenMargin = 24f;

            float minimum = halfExtent + screenMargin;
            float maximum = screenExtent - halfExtent - screenMargin;
            return maximum < minimum
                ? screenExtent * 0.5f
                : Mathf.Clamp(coordinate, minimum, maximum);
        }

        /// <summary>
        /// Places the two Paper control groups in screen space around the paper. Side by side, the
        /// columns sit outside the paper's left and right edges on its centre row. Stacked, they
        /// straddle the paper's centre on a row above its top edge. In each group the icon is 46 px
        /// left of the column and the caption 26 px right, with sizes that replace those from
        /// ConfigureTutorialGuideLayout.
        /// </summary>
        private void PositionPaperGuideChildren(
            Rect paperBounds, bool stackGroups)
        {
            float groupOffset = PauseButtonColumnSpacing
                + (stackGroups ? 8f : 0f);
            // The side-by-side erase column is TutorialPaperGuideGap plus PauseButtonColumnSpacing
            // left of the paper. The stacked column is PauseButtonColumnSpacing plus 8 left of the
            // paper's centre.
            float eraseColumnX = stackGroups
                ? paperBounds.center.x - groupOffset
                : paperBounds.xMin - TutorialPaperGuideGap
                    - PauseButtonColumnSpacing;
            float writeColumnX = stackGroups
                ? paperBounds.center.x + groupOffset
                : paperBounds.xMax + TutorialPaperGuideGap
                    + PauseButtonColumnSpacing;
            // yMax is the paper's top edge on screen, so the stacked row sits
            // TutorialPaperGuideGap plus 22 px above it.
            float rowY = stackGroups
                ? paperBounds.yMax + TutorialPaperGuideGap + 22f
                : paperBounds.center.y;
            PositionTutorialGuideChildAtScreenPosition(tutorialLeftClickIcon
                    ? tutorialLeftClickIcon.rectTransform : null,
                new Vector2(eraseColumnX - 46f, rowY),
                new Vector2(44f, 44f));
            PositionTutorialGuideChildAtScreenPosition(tutorialLeftCaption
                    ? tutorialLeftCaption.rectTransform : null,
                new Vector2(eraseColumnX + 26f, rowY),
                new Vector2(84f, 44f));
            PositionTutorialGuideChildAtScreenPosition(tutorialRightClickIcon
                    ? tutorialRightClickIcon.rectTransform : null,
                new Vector2(writeColumnX - 46f, rowY),
                new Vector2(44f, 44f));
            PositionTutorialGuideChildAtScreenPosition(tutorialRightCaption
                    ? tutorialRightCaption.rectTransform : null,
                new Vector2(writeColumnX + 26f, rowY),
                new Vector2(84f, 44f));
            if (tutorialLeftCaption)
            {
                tutorialLeftCaption.alignment = TextAlignmentOptions.Left;
            }
            if (tutorialRightCaption)
            {
                tutorialRightCaption.alignment = TextAlignmentOptions.Left;
            }
        }

        /// <summary>
        /// Sets the child's size through PositionTutorialGuideChild with a zero offset, then
        /// replaces its anchored position with the screen point converted into its parent's local
        /// space. If the conversion fails, the zero offset remains.
        /// </summary>
        private void PositionTutorialGuideChildAtScreenPosition(
            RectTransform rectTransform, Vector2 screenPosition, Vector2 size)
        {
            if (rectTransform == null)
            {
                return;
            }

            PositionTutorialGuideChild(rectTransform, Vector2.zero, size, false);
            if (rectTransform.parent is RectTransform parent
                && RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    parent, screenPosition, null, out Vector2 localPosition))
            {
                rectTransform.anchoredPosition = localPosition;
            }
        }

        /// <summary>
        /// Returns the highest screen y among the subtitle's four world corners, or 122 when there
        /// is no subtitle. GetWorldCorners needs an array of four, so tutorialScreenCorners must
        /// have that length. Starting from 0 keeps the result from going negative.
        /// </summary>
        private float GetSubtitleScreenTop()
        {
            if (subtitleText == null)
            {
                return 122f;
            }
            subtitleText.rectTransform.GetWorldCorners(tutorialScreenCorners);
            float topEdge = 0f;
            for (int index = 0; index < tutorialScreenCorners.Length; index++)
            {
                // With a null camera the world point's x and y are used directly, which matches a
                // screen-space overlay canvas.
                Vector2 screenCorner = RectTransformUtility.WorldToScreenPoint(
                    null, tutorialScreenCorners[index]);
                topEdge = Mathf.Max(topEdge, screenCorner.y);
            }
            return topEdge;
        }

        /// <summary>
        /// Centres the finish-drawing button horizontally over the paper, 4 px above its top edge,
        /// then clamps it on screen. Only the width is limited to the available space; the height
        /// keeps its current value. canvasScale here is the caller's scaled value, which includes
        /// the panel's fit scale.
        /// </summary>
        private void PositionFinishDrawingButton(Rect paperScreenBounds, float canvasScale)
        {
            if (tutorialFinishDrawingRect == null)
            {
                return;
            }

            RectTransform canvasRect = tutorialFinishDrawingRect.parent as RectTransform;
            if (canvasRect == null)
            {
                return;
            }

            float maximumScreenWidth = Mathf.Max(1f,
                (Screen.width - MazeMaximumDegreesPerSecond)
                    / Mathf.Max(OrganicHeadHorizontalAmplitude, canvasScale));
            Vector2 buttonSize = tutorialFinishDrawingRect.sizeDelta;
            // The width is capped at TutorialFinishDrawingButtonWidth, or at the available width
            // when the screen is narrower.
            buttonSize.x = Mathf.Min(TutorialFinishDrawingButtonWidth, maximumScreenWidth);
            tutorialFinishDrawingRect.sizeDelta = buttonSize;

            float buttonHalfWidth = tutorialFinishDrawingRect.rect.width * canvasScale * 0.5f;
            float buttonHalfHeight = tutorialFinishDrawingRect.rect.height * canvasScale * 0.5f;
            Vector2 buttonScreenPosition = new Vector2(
                paperScreenBounds.center.x,
                paperScreenBounds.yMax + 4f + buttonHalfHeight);
            buttonScreenPosition.x = ClampScreenCoordinate(
                buttonScreenPosition.x, buttonHalfWidth, Screen.width);
            buttonScreenPosition.y = ClampScreenCoordinate(
                buttonScreenPosition.y, buttonHalfHeight, Screen.height);

            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    canvasRect, buttonScreenPosition, null, out Vector2 localPosition))
            {
                // Centred anchors and pivot make anchoredPosition locate the button's centre,
                // matching the centre point that was clamped above.
                tutorialFinishDrawingRect.anchorMin = new Vector2(0.5f, 0.5f);
                tutorialFinishDrawingRect.anchorMax = new Vector2(0.5f, 0.5f);
                tutorialFinishDrawingRect.pivot = new Vector2(0.5f, 0.5f);
                tutorialFinishDrawingRect.anchoredPosition = localPosition;
            }
        }

        /// <summary>
        /// Finds the screen rectangle of the object a step points at. Paper uses the paper's own
        /// renderer or one in its children. Calculator and the maze steps use a renderer under
        /// their face target, and Pickup and Rotation use the union of the enabled cube renderers.
        /// Without a renderer it falls back to a fixed square near the projected transform. It
        /// returns false for other steps, for missing targets and for targets behind the camera.
        /// </summary>
        private bool TryGetTutorialGuideScreenBounds(
            TutorialGuideStep guideStep, out Rect screenBounds)
        {
            screenBounds = default;
            if (mainCamera == null)
            {
                return false;
            }

            Renderer targetRenderer = null;
            Transform fallbackTransform = null;
            // GetComponentInChildren with true also searches inactive children.
            if (guideStep == TutorialGuideStep.Paper && writingPaper != null)
            {
                targetRenderer = writingPaper.GetComponent<Renderer>();
                if (targetRenderer == null)
                {
                    targetRenderer = writingPaper.GetComponentInChildren<Renderer>(true);
                }
                fallbackTransform = writingPaper.transform;
            }
            else if (guideStep == TutorialGuideStep.Calculator
                && faceTargets.TryGetValue(Face.Calculator, out Transform calculatorTarget))
            {
                targetRenderer = calculatorTarget != null
                    ? calculatorTarget.GetComponentInChildren<Renderer>(true) : null;
                fallbackTransform = calculatorTarget;
            }
            else if (guideStep == TutorialGuideStep.MazeRelease
                || guideStep == TutorialGuideStep.MazeTilt)
            {
                if (faceTargets.TryGetValue(Face.GravityMaze, out Transform mazeTarget))
                {
                    targetRenderer = mazeTarget != null
                        ? mazeTarget.GetComponentInChildren<Renderer>(true) : null;
                    fallbackTransform = mazeTarget;
                }
            }
            else if ((guideStep == TutorialGuideStep.Pickup
                || guideStep == TutorialGuideStep.Rotation)
                && cubeRenderers != null)
            {
                // The flag seeds the union from the first enabled renderer. Encapsulating into the
                // default zero-size bounds at the origin would stretch the union to the world
                // origin.
                Bounds combinedBounds = default;
                bool hasBounds = false;
                for (int rendererIndex = 0; rendererIndex < cubeRenderers.Length;
                    rendererIndex++)
                {
                    Renderer cubeRenderer = cubeRenderers[rendererIndex];
                    if (cubeRenderer == null || !cubeRenderer.enabled)
                    {
                        continue;
                    }
                    if (!hasBounds)
                    {
                        combinedBounds = cubeRenderer.bounds;
                        hasBounds = true;
                    }
                    else
                    {
                        combinedBounds.Encapsulate(cubeRenderer.bounds);
                    }
                }
                if (hasBounds)
                {
                    return ProjectTutorialGuideBounds(combinedBounds, out screenBounds);
                }
                // When no cube renderer is enabled, the cube transform's position is used instead.
                fallbackTransform = cube;
            }

            if (targetRenderer != null)
            {
                return ProjectTutorialGuideBounds(targetRenderer.bounds, out screenBounds);
            }
            if (fallbackTransform != null)
            {
                Vector3 screenCenter = mainCamera.WorldToScreenPoint(
                    fallbackTransform.position);
                // A positive z means the point is in front of the camera. Behind it, no bounds are
                // produced.
                if (screenCenter.z > 0f)
                {
                    // The rectangle's lower-left corner is 24 px left of and below the projected
                    // point, and both sides use the MazeMaximumDegreesPerSecond constant.
                    screenBounds = new Rect(screenCenter.x - 24f, screenCenter.y - 24f,
                        MazeMaximumDegreesPerSecond, MazeMaximumDegreesPerSecond);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Projects the eight corners of a world box and returns the screen rectangle spanning
        /// those in front of the camera. It returns false when none are. The result may extend past
        /// the screen edges; callers clamp later.
        /// </summary>
        private bool ProjectTutorialGuideBounds(Bounds bounds, out Rect screenBounds)
        {
            screenBounds = default;
            Vector3 minimum = bounds.min;
            Vector3 maximum = bounds.max;
            float screenXMinimum = float.PositiveInfinity;
            float screenYMinimum = float.PositiveInfinity;
            float screenXMaximum = float.NegativeInfinity;
            float screenYMaximum = float.NegativeInfinity;
            bool hasVisibleCorner = false;
            // Bits 0, 1 and 2 of the index pick min or max for x, y and z. For example, index 5
            // (binary 101) is max x, min y, max z.
            for (int cornerIndex = 0; cornerIndex < 8; cornerIndex++)
            {
                Vector3 corner = new Vector3(
                    (cornerIndex & 1) == 0 ? minimum.x : maximum.x,
                    (cornerIndex & 2) == 0 ? minimum.y : maximum.y,
                    (cornerIndex & 4) == 0 ? minimum.z : maximum.z);
                Vector3 screenCorner = mainCamera.WorldToScreenPoint(corner);
                if (screenCorner.z <= 0f)
                {
                    continue;
                }
                screenXMinimum = Mathf.Min(screenXMinimum, screenCorner.x);
                screenYMinimum = Mathf.Min(screenYMinimum, screenCorner.y);
                screenXMaximum = Mathf.Max(screenXMaximum, screenCorner.x);
                screenYMaximum = Mathf.Max(screenYMaximum, screenCorner.y);
                hasVisibleCorner = true;
            }
            if (!hasVisibleCorner)
            {
                return false;
            }
            screenBounds = Rect.MinMaxRect(screenXMinimum, screenYMinimum,
                screenXMaximum, screenYMaximum);
            return true;
        }

        /// <summary>
        /// Pausing blocks all tutorial input. During the opening tutorial only Pickup, Calculator,
        /// Paper and Rotation allow it. Outside the opening tutorial only the two maze steps do, so
        /// None is never allowed.
        /// </summary>
        private bool TutorialInteractionAllowed()
        {
            if (isPaused)
            {
                return false;
            }
            if (openingTutorialActive)
            {
                return tutorialGuideStep == TutorialGuideStep.Pickup
                    || tutorialGuideStep == TutorialGuideStep.Calculator
                    || tutorialGuideStep == TutorialGuideStep.Paper
                    || tutorialGuideStep == TutorialGuideStep.Rotation;
            }
            return tutorialGuideStep == TutorialGuideStep.MazeRelease
                || tutorialGuideStep == TutorialGuideStep.MazeTilt;
        }

        /// <summary>
        /// Only toggles when the object's own active flag differs; it checks activeSelf, not
        /// whether a parent is inactive.
        /// </summary>
        private static void SetUIActive(GameObject target, bool active)
        {
            if (target != null && target.activeSelf != active)
            {
                target.SetActive(active);
            }
        }

        /// <summary>
        /// Skips the assignment when the text already matches, so unchanged strings do not mark the
        /// component for a text rebuild.
        /// </summary>
        private static void SetText(Text target, string value)
        {
            if (target != null && target.text != value)
            {
                target.text = value;
            }
        }

        /// <summary>
        /// The TextMeshPro counterpart, with the same null and equality checks.
        /// </summary>
        private static void SetText(TMP_Text target, string value)
        {
            if (target != null && target.text != value)
            {
                target.text = value;
            }
        }

        /// <summary>
        /// The workshop defaults cover any state not listed below. Inspecting and MazeTilting
        /// return fixed text. FaceFocused picks per-face text, with an unlisted face giving the
        /// sanctum text, and then appends a shared control suffix. Only the calculator's suffix
        /// mentions erasing on paper.
        /// </summary>
        private void GetNavigationHint(out string title, out string body)
        {
            title = "WORKSHOP";
            body = "Click the box to pick it up. Escape pauses.";

            if (state == FlowState.Inspecting)
            {
                title = "INSPECT THE CUBE";
                body = "Hold RIGHT and drag to orbit. Release RIGHT to soft-lock the nearest face. LEFT operates controls and paper only. Escape sets the cube down.";
                return;
            }

            if (state == FlowState.MazeTilting)
            {
                title = "D  /  GRAVITY MAZE";
                body = "Overhead view: hold LEFT on the maze and drag to tilt. Release to level the board. RIGHT orbit is disabled. Escape restores your seated view; progress is kept.";
                return;
            }

            if (state == FlowState.FaceFocused)
            {
                switch (currentFace)
                {
                    case Face.Calculator:
                        title = "CALCULATOR  /  PIP";
                        body = "Use the physical keys for the four panel equations. Hold LEFT on the paper beside the calculator to write; hold RIGHT on the paper to erase.";
                        break;
                    case Face.PowerRouting:
                        title = "A  /  POWER ROUTING";
                        body = "Match all three paths on the display, then press CONFIRM.  (√784 + 31) × 7 = ?";
                        break;
                    case Face.PressureRegulator:
                        title = "B  /  PRESSURE REGULATOR";
                        body = "Drag the wheel to hold the needle in the moving band until the tube fills.  1872 ÷ (√256 − 3) + 167 = ?";
                        break;
                    case Face.OpticalIndex:
                        title = "C  /  OPTICAL INDEX";
                        body = "Single-click FOCUS when the indicator meets its target. Three hits, tighter timing each time.  (168 ÷ 7 + 47) × 5 = ?";
                        break;
                    case Face.GravityMaze:
                        title = "D  /  GRAVITY MAZE";
                        // The resume text is chosen only when tilting is suspended and the maze
                        // exists, is released and is unsolved. Every other case shows the release
                        // instructions.
                        body = mazeTiltSuspended && maze != null && maze.IsReleased && !maze.IsSolved
                            ? "Maze suspended. LEFT-click its face to resume overhead; your marble position is kept.  (738 − 256) ÷ 2 + 37 = ?"
                            : "LEFT-click RELEASE once for the overhead maze. Hold LEFT and drag to tilt; let go to level.  (738 − 256) ÷ 2 + 37 = ?";
                        break;
                    default:
                        title = "SANCTUM  /  FINAL LOCK";
                        body = "All four panels must be open. Use the formula engraved on the door with your four panel answers.";
                        break;
                }
                body += currentFace == Face.Calculator
                    ? " LEFT uses controls. RIGHT-drag on paper erases; elsewhere RIGHT-drag orbits. Release soft-locks the nearest face. Escape sets the cube down."
                    : " LEFT uses controls. RIGHT-drag orbits; release soft-locks the nearest face. Escape sets the cube down.";
            }
        }

        /// <summary>
        /// Plays the select cue only for a non-null, interactable control, so disabled buttons stay
        /// silent.
        /// </summary>
        private void PlayMenuControlSelect(Selectable selectable)
        {
            if (selectable == null || !selectable.interactable)
            {
                return;
            }
            PlayAudio(WorkshopAudioCue.MenuSelect);
        }

        private void PlayAudio(WorkshopAudioCue cue)
        {
            // The null-conditional call means no sound plays, and nothing throws, when no audio
            // manager instance exists.
            WorkshopAudioManager.Instance?.PlayOneShot(cue);
        }

        private void PlayAudioAtPosition(WorkshopAudioCue cue, Vector3 position)
        {
            // Positional variant; likewise silent when there is no manager instance.
            WorkshopAudioManager.Instance?.PlayOneShotAtPosition(cue, position);
        }
    }
}
