/*
 * Frames and moves the main camera around a handheld cube and renders the menu montage. Cube
 * geometry is cached once as corner offsets in a frame that drops the cube's rotation; the
 * fit-distance helpers then reuse those offsets to find how far from the camera the cube must sit.
 * GetHeldCenter and PlaceCubeAtCenter combine those distances with the cached table height so the
 * cube stays above the table. Per frame, the head-motion methods add layered sine sway and fading
 * shake on top of whatever pose the camera already has, and the paper-focus method narrows the
 * field of view while the pointer is over the writing paper. The montage part fills in missing
 * clip marks and builds a hidden clone camera that renders into a texture shown on a RawImage.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

namespace CysaVik
{
    public sealed partial class WorkshopGameFlow
    {
        /// <summary>
        /// Zooms in only while the calculator face is focused and nothing is moving or paused. The
        /// field of view is lerped from the base value to base minus PaperFocusZoomDegrees as
        /// paperFocusBlend goes from 0 to 1. At 3.2 per second, a full zoom-in or zoom-out takes
        /// about 0.31 s.
        /// </summary>
        private void UpdatePaperFocusResponse(bool allowHoverCheck)
        {
            bool focused = mainCamera != null && writingPaper != null && state == FlowState.FaceFocused
                && currentFace == Face.Calculator && !cameraTransition && !isPaused;
            // Leaving focus snaps the field of view straight back to the captured base instead of
            // easing out, and clears the blend so the next entry starts from zero.
            if (!focused)
            {
                if (paperFocusZoomActive && mainCamera != null)
                    mainCamera.fieldOfView = paperFocusBaseFieldOfView;
                paperFocusZoomActive = false;
                paperFocusBlend = 0f;
                return;
            }

            // The base is captured once, when the zoom becomes active, so later frames lerp from
            // the unzoomed value and not from an already-zoomed one.
            if (!paperFocusZoomActive)
            {
                paperFocusBaseFieldOfView = mainCamera.fieldOfView;
                paperFocusZoomActive = true;
            }
            // Active writing or erasing counts as hovering even when the pointer check is skipped
            // or the pointer has left the sheet.
            bool hovering = writingPaper.IsWriting || writingPaper.IsErasing;
            if (allowHoverCheck && !hovering && ReadPointer(out Vector2 pointerPosition, out _, out _, false))
                hovering = writingPaper.IsPointerOverPaper(pointerPosition);
            float target = hovering ? 1f : 0f;
            paperFocusBlend = Mathf.MoveTowards(paperFocusBlend, target, 3.2f * Time.unscaledDeltaTime);
            mainCamera.fieldOfView = Mathf.Lerp(paperFocusBaseFieldOfView,
                paperFocusBaseFieldOfView - PaperFocusZoomDegrees, paperFocusBlend);
        }

        // Keeps a breathing motion on the camera while a closing scene plays.
        private void ApplyEndingHeadMotion()
        {
            // Uses real time from Time.unscaledTime instead of headMotionClock, so the sway keeps
            // running on its own clock after an ending starts.
            if (mainCamera == null || isPaused || reducedMotion) return;

            // Let the current ending shot settle in, but keep a perceptible breath around it.
            headMotionBlend = Mathf.MoveTowards(headMotionBlend, 0.72f, Time.unscaledDeltaTime * 3f);
            // Below this threshold the offset would barely show, so the camera is left untouched
            // and headMotionApplied is not set.
            if (headMotionBlend <= BoxLampClusterMinimumSpan) return;

            float endingMotionTime = Time.unscaledTime;
            Transform target = mainCamera.transform;
            Vector3 basePosition = target.position;
            Quaternion baseRotation = target.rotation;

            // Each sway is a sine at its own frequency and phase. For example, travelSway cycles
            // at 0.43 Hz, about once every 2.3 s, so the sum rarely repeats.
            float travelSway = Mathf.Sin(endingMotionTime * 2f * Mathf.PI * 0.43f);
            float turnSway = Mathf.Sin(endingMotionTime * 2f * Mathf.PI * MenuCameraIdleYawFrequency + 0.8f);
            float driftSway = Mathf.Sin(endingMotionTime * 2f * Mathf.PI * MenuCameraIdlePositionXFrequency + 1.7f);
            float depthSway = Mathf.Sin(endingMotionTime * 2f * Mathf.PI * 0.73f + EndingCubeSetDownDuration);

            // Offsets are built along the camera's own up, right and forward axes, so the sway
            // follows the view direction whatever the camera's heading.
            Vector3 positionOffset = baseRotation * Vector3.up * (0.016f * (0.65f * travelSway + 0.35f * driftSway))
                + baseRotation * Vector3.right * (OrganicHeadHorizontalAmplitude * turnSway)
                + baseRotation * Vector3.forward * (OrganicHeadDepthAmplitude * depthSway);
            Vector3 eulerOffset = new Vector3(0.42f * (TutorialPickupPulseMaximum * driftSway + 0.3f * depthSway),
                0.42f * turnSway, 0.42f * 0.65f * Mathf.Sin(endingMotionTime * 2f * Mathf.PI * 0.16f + 2.1f));

            // The pose from before the offset is recorded with a flag. The offset is applied to
            // the current transform, which is why the comment below requires that base to be reset
            // every frame.
            headMotionBasePosition = basePosition;
            headMotionBaseRotation = baseRotation;
            headMotionApplied = true;
            target.SetPositionAndRotation(basePosition + positionOffset * headMotionBlend,
                baseRotation * Quaternion.Euler(eulerOffset * headMotionBlend));
        }

        // Constantly shifting motion, independent of frame rate, keeps camera control alive during flow states.
        private void ApplyOrganicHeadMotion()
        {
            // Runs every flow frame and resolves the states in order: endings first, then states
            // that suppress motion, then the normal sway with shake and damping.
            if (mainCamera == null) return;
            if (successStarted || failureStarted)
            {
                // These endings own the camera afterward and only receive the ending breath.
                if (!isPaused && !reducedMotion)
                    ApplyEndingHeadMotion();
                return;
            }
            // Menu, waking, success, time-expired, transitions and reduced motion all zero the
            // blend and its SmoothDamp velocity, so motion ramps up from rest the next time it is
            // allowed.
            if (cameraTransition || reducedMotion || successStarted || failureStarted || state == FlowState.Menu
                || state == FlowState.Waking || state == FlowState.Success || state == FlowState.TimeExpired)
            {
                // Mechanical transitions must remain self-contained: clear both fade and shake.
                headMotionBlend = 0f;
                headMotionBlendVelocity = 0f;
                drawingStabilityBlend = 0f;
                // Shake state is cleared only during a transition or face focus. In the other
                // suppressed states a pending shake is kept.
                if (cameraTransition || state == FlowState.FaceFocused)
                {
                    cameraShakeElapsed = 0f;
                    cameraShakeRemaining = 0f;
                    cameraShakeDuration = 0f;
                    cameraShakeStrength = 0f;
                }
                return;
            }

            // A focused face uses a smaller sway (0.46) that ramps in more slowly (0.8 s). Other
            // states use 0.72 over 0.45 s.
            float targetBlend = state == FlowState.FaceFocused ? 0.46f : 0.72f;
            float motionRampDuration = state == FlowState.FaceFocused ? 0.8f : 0.45f;
            headMotionBlend = Mathf.SmoothDamp(headMotionBlend, targetBlend, ref headMotionBlendVelocity,
                motionRampDuration, float.PositiveInfinity, Time.unscaledDeltaTime);
            if (headMotionBlend <= BoxLampClusterMinimumSpan) return;

            // Reads headMotionClock rather than unscaled time, unlike the ending motion.
            float motionTime = headMotionClock;
            Transform target = mainCamera.transform;
            Vector3 basePosition = target.position;
            Quaternion baseRotation = target.rotation;
            float travelSway = Mathf.Sin(motionTime * 2f * Mathf.PI * 0.43f);
            float turnSway = Mathf.Sin(motionTime * 2f * Mathf.PI * MenuCameraIdleYawFrequency + 0.8f);
            float driftSway = Mathf.Sin(motionTime * 2f * Mathf.PI * MenuCameraIdlePositionXFrequency + 1.7f);
            float depthSway = Mathf.Sin(motionTime * 2f * Mathf.PI * 0.73f + EndingCubeSetDownDuration);
            Vector3 positionOffset = baseRotation * Vector3.up * (0.016f * (0.65f * travelSway + 0.35f * driftSway))
                + baseRotation * Vector3.right * (OrganicHeadHorizontalAmplitude * turnSway)
                + baseRotation * Vector3.forward * (OrganicHeadDepthAmplitude * depthSway);
            Vector3 eulerOffset = new Vector3(0.42f * (TutorialPickupPulseMaximum * driftSway + 0.3f * depthSway),
                0.42f * turnSway, 0.42f * 0.65f * Mathf.Sin(motionTime * 2f * Mathf.PI * 0.16f + 2.1f));

            // Shake fades out linearly with the remaining shake time.
            if (cameraShakeRemaining > 0f && cameraShakeDuration > 0f)
            {
                // For example, with 0.3 s left of a 0.6 s shake, the amplitude is half of full
                // strength. The phase runs at 24 Hz, and the other axes use scaled copies of that
                // phase so they do not move in lockstep.
                float normalizedRemaining = cameraShakeRemaining / cameraShakeDuration;
                float shakePhase = cameraShakeElapsed * Mathf.PI * 2f * 24f;
                float lateralShake = Mathf.Sin(shakePhase) * CameraShakeDistance * cameraShakeStrength * normalizedRemaining;
                float verticalShake = Mathf.Sin(shakePhase * 1.37f + 1.2f) * CameraShakeDistance * 0.55f * cameraShakeStrength * normalizedRemaining;
                positionOffset += baseRotation * (Vector3.right * lateralShake + Vector3.up * verticalShake);
                eulerOffset += new Vector3(Mathf.Sin(shakePhase * 0.73f) * 1.15f * cameraShakeStrength * normalizedRemaining,
                    Mathf.Sin(shakePhase * 1.13f) * 1.15f * 0.55f * cameraShakeStrength * normalizedRemaining,
                    Mathf.Sin(shakePhase * 0.91f) * 1.15f * cameraShakeStrength * normalizedRemaining);
            }

            // Keep the last authored transform as the base every frame so motion cannot accumulate.
            headMotionBasePosition = basePosition;
            headMotionBaseRotation = baseRotation;
            headMotionApplied = true;
            // As pauseTransitionBlend goes from 0 to 1, the sway scales from full to
            // PauseCameraMotionScale.
            float pauseMotionScale = Mathf.Lerp(1f, PauseCameraMotionScale, pauseTransitionBlend);
            // Writing or erasing asks for full stability. Otherwise the request follows
            // paperFocusBlend, so simply hovering over the paper already damps the sway.
            float requestedDrawingStability = writingPaper != null && (writingPaper.IsWriting || writingPaper.IsErasing)
                ? 1f : paperFocusBlend;
            // The stability blend moves at most 1/0.55 per second, so a full change takes 0.55 s.
            drawingStabilityBlend = Mathf.MoveTowards(drawingStabilityBlend, requestedDrawingStability,
                Time.unscaledDeltaTime / 0.55f);
            // The eased stability blend is subtracted from one to give the factor that scales the
            // sway. It is multiplied with the head-motion and pause factors into a single weight
            // for position and rotation.
            float drawingStability = 1f - SmoothProgress(drawingStabilityBlend);
            float effectiveBlend = headMotionBlend * pauseMotionScale * drawingStability;
            target.SetPositionAndRotation(basePosition + positionOffset * effectiveBlend,
                baseRotation * Quaternion.Euler(eulerOffset * effectiveBlend));
        }

        /// <summary>
        /// Bits 0, 1 and 2 of corner pick the sign on x, y and z. Corner 0 is the minimum corner,
        /// corner 7 the maximum, and corner 5 (binary 101) is (+x, -y, +z). Looping 0 to 7 visits
        /// all eight corners.
        /// </summary>
        private static Vector3 BoundsCorner(Bounds bounds, int corner)
        {
            return bounds.center + Vector3.Scale(bounds.extents, new Vector3((corner & 1) == 0 ? -1f : 1f,
                (corner & 2) == 0 ? -1f : 1f, (corner & 4) == 0 ? -1f : 1f));
        }

        /// <summary>
        /// Must run before RefreshCubeGeometry or the fit methods can do anything, since it sets
        /// geometryReady. The table height cubeRestBottom is taken from the cube's pose at the
        /// moment of the call.
        /// </summary>
        private void CacheCubeGeometry()
        {
            // Passing true also collects renderers on inactive children. The loop below then skips
            // disabled or inactive ones, but the stored array keeps them for later refreshes.
            cubeRenderers = cube.GetComponentsInChildren<Renderer>(true);
            bool hasCoreBounds = false;
            Bounds coreBounds = new Bounds();
            foreach (Renderer renderer in cubeRenderers)
            {
                if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy) continue;
                // Maps renderer-local points into cube-local space, so every corner is merged in
                // one shared frame.
                Matrix4x4 rendererToCube = cube.worldToLocalMatrix * renderer.localToWorldMatrix;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 point = rendererToCube.MultiplyPoint3x4(BoundsCorner(renderer.localBounds, i));
                    if (!hasCoreBounds) { coreBounds = new Bounds(point, Vector3.zero); hasCoreBounds = true; }
                    else coreBounds.Encapsulate(point);
                }
            }
            // If no renderer qualifies, the method returns before geometryReady is set, and every
            // fit and placement method stays inert.
            if (!hasCoreBounds) return;
            // When the pip cube has a Frame renderer, its bounds replace the merged bounds
            // entirely rather than being added to them.
            Renderer pipRenderer = pipCube.Find("Frame")?.GetComponent<Renderer>();
            if (pipRenderer != null)
            {
                Matrix4x4 pipToCube = cube.worldToLocalMatrix * pipRenderer.localToWorldMatrix;
                coreBounds = new Bounds(pipToCube.MultiplyPoint3x4(BoundsCorner(pipRenderer.localBounds, 0)), Vector3.zero);
                for (int i = 1; i < 8; i++) coreBounds.Encapsulate(pipToCube.MultiplyPoint3x4(BoundsCorner(pipRenderer.localBounds, i)));
            }
            cubeLocalCenter = coreBounds.center;
            cubeCoreOffsets.Clear();
            cubeCoreRadius = 0f;
            Quaternion inverseRotation = Quaternion.Inverse(cube.rotation);
            // The span is the largest world-scaled side of the core box. ClampHeldDistance uses it
            // to cap the held distance at 3.2 times this span.
            Vector3 coreSize = Vector3.Scale(coreBounds.size, cube.lossyScale);
            cubeCoreSpan = Mathf.Max(Mathf.Abs(coreSize.x), Mathf.Abs(coreSize.y), Mathf.Abs(coreSize.z));
            for (int i = 0; i < 8; i++)
            {
                // Offsets are corner minus centre in world space, with the cube's rotation
                // removed. They keep scale but not rotation, so rotating one by any candidate
                // rotation gives its world offset in that pose.
                Vector3 offset = inverseRotation * (cube.TransformPoint(BoundsCorner(coreBounds, i)) - CubeWorldCenter);
                cubeCoreOffsets.Add(offset);
                cubeCoreRadius = Mathf.Max(cubeCoreRadius, offset.magnitude);
            }
            geometryReady = true;
            RefreshCubeGeometry();
            // The 0.015 padding is added to the full geometry radius, giving a bound that holds
            // for every orientation during free orbit.
            orbitGeometryRadius = cubeGeometryRadius + 0.015f;
            cubeRestBottom = float.PositiveInfinity;
            Vector3 center = CubeWorldCenter;
            foreach (Vector3 offset in cubeGeometryOffsets)
                cubeRestBottom = Mathf.Min(cubeRestBottom, (center + cube.rotation * offset).y);
        }

        private Vector3 CubeWorldCenter => cube.TransformPoint(cubeLocalCenter);

        /// <summary>
        /// Rebuilds the offsets for every active renderer's corners around the current centre. It
        /// also stores cubeCenterOffset, the centre's position relative to the pivot, which
        /// PlaceCubeAtCenter needs to turn a desired centre into a pivot position.
        /// </summary>
        private void RefreshCubeGeometry()
        {
            if (!geometryReady) return;
            cubeGeometryOffsets.Clear();
            Quaternion inverseRotation = Quaternion.Inverse(cube.rotation);
            Vector3 geometryCenter = CubeWorldCenter;
            cubeCenterOffset = inverseRotation * (geometryCenter - cube.position);
            cubeGeometryRadius = 0f;
            foreach (Renderer renderer in cubeRenderers)
            {
                if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy) continue;
                // IsChildOf is true for the cube itself and its descendants, so renderers that
                // have been reparented away from the cube are left out.
                if (!renderer.transform.IsChildOf(cube)) continue;
                Bounds bounds = renderer.localBounds;
                Matrix4x4 rendererToCube = renderer.localToWorldMatrix;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 offset = inverseRotation * (rendererToCube.MultiplyPoint3x4(BoundsCorner(bounds, i)) - geometryCenter);
                    cubeGeometryOffsets.Add(offset);
                    cubeGeometryRadius = Mathf.Max(cubeGeometryRadius, offset.magnitude);
                }
            }
        }

        private float LowestGeometryOffset(Quaternion rotation)
        {
            float lowest = float.PositiveInfinity;
            foreach (Vector3 offset in cubeGeometryOffsets) lowest = Mathf.Min(lowest, (rotation * offset).y);
            // With no offsets, it falls back to minus the radius. That is 0 if nothing was ever
            // gathered.
            return float.IsPositiveInfinity(lowest) ? -cubeGeometryRadius : lowest;
        }

        private void PlaceCubeAtCenter(Vector3 center, Quaternion rotation, float clearance)
        {
            // The centre is lifted so the lowest rotated corner sits at least at rest height plus
            // clearance. For example, rest 0.80, clearance 0.01 and lowest offset -0.05 give a
            // minimum centre y of 0.86. A negative clearance counts as zero.
            center.y = Mathf.Max(center.y, cubeRestBottom + Mathf.Max(0f, clearance) - LowestGeometryOffset(rotation));
            cube.SetPositionAndRotation(center - rotation * cubeCenterOffset, rotation);
        }

        /// <summary>
        /// Returns the smallest camera distance at which every core corner, in the given pose, lies
        /// past the padded near plane and inside the shrunk viewport. In camera space, +z points
        /// away from the camera. A corner at x=0.1, z=0 with a 60° field of view, fill 0.8 and 16:9
        /// aspect has halfWidth ≈ 0.821 and needs d ≥ 0.122.
        /// </summary>
        private float GetCoreFitDistance(Quaternion rotation, Quaternion cameraRotation)
        {
            // The half-angle is held at 1° or more and the aspect at 0.1 or more, so none of the
            // divisions below can blow up.
            float tanHalfVertical = Mathf.Tan(Mathf.Max(1f, mainCamera.fieldOfView * 0.5f) * Mathf.Deg2Rad);
            float fill = Mathf.Clamp(inspectionViewportFill, 0.55f, 0.9f);
            float halfHeight = tanHalfVertical * fill;
            float halfWidth = halfHeight * Mathf.Max(0.1f, mainCamera.aspect);
            // The vertical limits are asymmetric: the cube centre is lifted by
            // HeldViewportCenterOffset, so above it the top edge is fill - offset and below it the
            // bottom edge fill + offset of the half-height tangent away. Each term below is the
            // camera distance at which one corner just touches that edge.
            float halfHeightPixelCenter = tanHalfVertical * (fill - HeldViewportCenterOffset);
            float halfHeightPixelEdge = tanHalfVertical * (fill + HeldViewportCenterOffset);
            float nearPlane = mainCamera.nearClipPlane + Mathf.Max(0f, heldNearClipPadding);
            // Starting at 0 means an empty offset list returns 0.
            float distance = 0f;
            Quaternion relativeRotation = Quaternion.Inverse(cameraRotation) * rotation;
            foreach (Vector3 offset in cubeCoreOffsets)
            {
                Vector3 rotatedOffset = relativeRotation * offset;
                distance = Mathf.Max(distance, nearPlane - rotatedOffset.z,
                    Mathf.Abs(rotatedOffset.x) / halfWidth - rotatedOffset.z,
                    (rotatedOffset.y - halfHeight * rotatedOffset.z) / halfHeightPixelCenter,
                    (-rotatedOffset.y - halfHeight * rotatedOffset.z) / halfHeightPixelEdge);
            }
            return distance;
        }

        private float ClampHeldDistance(float distance)
        {
            // The lower bound adds the core radius to the padded near plane, so no rotation can
            // push a core corner through it. For example, near 0.03, padding 0.02, radius 0.09 and
            // span 0.1 clamp to [0.14, 0.32]. The upper bound never drops below the lower bound.
            float near = mainCamera.nearClipPlane + Mathf.Max(0f, heldNearClipPadding) + cubeCoreRadius;
            return Mathf.Clamp(distance, near, Mathf.Max(near, cubeCoreSpan * 3.2f));
        }

        private float GetGeometryFitDistance(Quaternion rotation, Quaternion cameraRotation, bool focused)
        {
            float distance;
            if (focused)
            {
                // Takes the corner-exact fit or the smaller of the two configured distances,
                // whichever is larger, so the configured value can only push the cube farther
                // away.
                distance = Mathf.Max(GetCoreFitDistance(rotation, cameraRotation),
                    Mathf.Min(Mathf.Max(0f, faceFocusDistance), Mathf.Max(0f, inspectionDistance)));
                // The writing pad can reach beyond the bare cube core, so fit its bounds too and
                // keep a small margin so the whole sheet stays in view.
                if (currentFace == Face.Calculator && writingPaper != null)
                {
                    List<Vector3> framingOffsets = new List<Vector3>(cubeCoreOffsets);
                    AppendFramingOffsets(writingPaper.transform, writingPaper.GetFramingLocalBounds(), framingOffsets);
                    // This path returns before ClampHeldDistance, so the paper fit is not capped
                    // at 3.2 times the core span.
                    return Mathf.Max(distance, GetFixedViewFitDistance(framingOffsets, rotation, cameraRotation)) + 0.025f;
                }
            }
            else
            {
                float tanHalfVertical = Mathf.Tan(Mathf.Max(1f, mainCamera.fieldOfView * 0.5f) * Mathf.Deg2Rad);
                float fill = Mathf.Clamp(inspectionViewportFill, 0.55f, 0.9f);
                float halfHeight = tanHalfVertical * fill;
                float halfWidth = halfHeight * Mathf.Max(0.1f, mainCamera.aspect);
                float halfHeightPixelCenter = tanHalfVertical * (fill + HeldViewportCenterOffset);
                // The free-orbit fit uses the core's bounding sphere and does not depend on
                // rotation. r·√(1+t²)/t is the distance at which a sphere touches a frustum plane
                // of slope t. For r = 0.1 and t = 0.821, that is about 0.158.
                float horizontalRadius = cubeCoreRadius * Mathf.Sqrt(1f + halfWidth * halfWidth) / halfWidth;
                float verticalRadius = cubeCoreRadius * Mathf.Sqrt(1f + halfHeightPixelCenter * halfHeightPixelCenter)
                    / halfHeight;
                // The extra padding is capped at 0.015 however large freeRotationDistancePadding
                // is set.
                distance = Mathf.Max(Mathf.Max(0f, inspectionDistance), horizontalRadius,
                    verticalRadius) + Mathf.Min(Mathf.Max(0f, freeRotationDistancePadding), 0.015f);
            }
            return ClampHeldDistance(distance);
        }

        /// <summary>
        /// Raises the held centre by a fixed fraction of the half viewport height at that distance.
        /// For example, distance 0.3, tan 30° ≈ 0.577 and an offset of 0.1 give 0.0173 up.
        /// </summary>
        private Vector3 GetViewCenterOffset(Quaternion cameraRotation, float distance)
        {
            float halfFov = Mathf.Tan(Mathf.Max(1f, mainCamera.fieldOfView * 0.5f) * Mathf.Deg2Rad);
            return cameraRotation * Vector3.up * (distance * halfFov * HeldViewportCenterOffset);
        }

        /// <summary>
        /// Puts the cube in front of the camera at the fit distance. If that point is too low, the
        /// cube centre and the returned camera position are raised by the same amount, so the
        /// framing stays the same. The camera transform itself is not moved here.
        /// </summary>
        private Vector3 GetHeldCenter(Quaternion rotation, bool focused, out Vector3 cameraPosition)
        {
            Transform cameraTransform = mainCamera.transform;
            float distance = GetGeometryFitDistance(rotation, cameraTransform.rotation, focused);
            Vector3 center = cameraTransform.position + cameraTransform.forward * distance
                + GetViewCenterOffset(cameraTransform.rotation, distance);

            // Focus uses the exact lowest point of the rotated cube; orbit uses the padded geometry
            // radius so any rotation stays above the table.
            float geometryRadius = focused ? -LowestGeometryOffset(rotation) : orbitGeometryRadius;
            // For example, rest 0.80, clearance 0.02 and radius 0.06 require a centre y of 0.88. A
            // centre at 0.85 gives a lift of 0.03.
            float tableClearanceY = cubeRestBottom + Mathf.Max(0f, heldTableClearance) + geometryRadius;
            float cameraLift = Mathf.Max(0f, tableClearanceY - center.y);
            cameraPosition = cameraTransform.position + Vector3.up * cameraLift;
            return center + Vector3.up * cameraLift;
        }

        /// <summary>
        /// Appends the eight corners of a part's local bounds, expressed in the same rotation-free
        /// cube frame as cubeCoreOffsets, so the fit methods can rotate both lists together.
        /// </summary>
        private void AppendFramingOffsets(Transform part, Bounds localBounds, List<Vector3> offsets)
        {
            // Cube-local offsets make the projection independent of the yaw/pitch being fitted.
            Quaternion inverseRotation = Quaternion.Inverse(cube.rotation);
            Vector3 center = CubeWorldCenter;
            for (int i = 0; i < 8; i++)
            {
                Vector3 offset = inverseRotation * (part.TransformPoint(BoundsCorner(localBounds, i)) - center);
                offsets.Add(offset);
            }
        }

        /// <summary>
        /// This is the same calculation as GetCoreFitDistance, but for any list of offsets.
        /// </summary>
        private float GetFixedViewFitDistance(List<Vector3> offsets, Quaternion rotation, Quaternion cameraRotation)
        {
            float tanHalfVertical = Mathf.Tan(Mathf.Max(1f, mainCamera.fieldOfView * 0.5f) * Mathf.Deg2Rad);
            float fill = Mathf.Clamp(inspectionViewportFill, 0.55f, 0.9f);
            float halfHeight = tanHalfVertical * fill;
            float halfWidth = halfHeight * Mathf.Max(0.1f, mainCamera.aspect);
            // The same edge factors as GetCoreFitDistance, for any list of offsets.
            float halfHeightPixelCenter = tanHalfVertical * (fill - HeldViewportCenterOffset);
            float halfHeightPixelEdge = tanHalfVertical * (fill + HeldViewportCenterOffset);
            float nearPlane = mainCamera.nearClipPlane + Mathf.Max(0f, heldNearClipPadding);
            float distance = 0f;
            Quaternion relativeRotation = Quaternion.Inverse(cameraRotation) * rotation;
            foreach (Vector3 offset in offsets)
            {
                Vector3 rotatedOffset = relativeRotation * offset;
                distance = Mathf.Max(distance, nearPlane - rotatedOffset.z,
                    Mathf.Abs(rotatedOffset.x) / halfWidth - rotatedOffset.z,
                    (rotatedOffset.y - halfHeight * rotatedOffset.z) / halfHeightPixelCenter,
                    (-rotatedOffset.y - halfHeight * rotatedOffset.z) / halfHeightPixelEdge);
            }
            return distance;
        }

        /// <summary>
        /// Fits the cube together with the maze target's active, enabled renderers over every tilt
        /// the maze can reach. It takes the worst distance across a grid of yaw and pitch poses
        /// around the camera's up and right axes, applied to mazeBaseRotation.
        /// </summary>
        private float GetFixedMazeViewDistance(Quaternion cameraRotation, Transform mazeTarget)
        {
            List<Vector3> offsets = new List<Vector3>(cubeCoreOffsets);
            foreach (Renderer renderer in mazeTarget.GetComponentsInChildren<Renderer>(false))
            {
                if (renderer.enabled) AppendFramingOffsets(renderer.transform, renderer.localBounds, offsets);
            }

            float radius = 0f;
            foreach (Vector3 offset in offsets) radius = Mathf.Max(radius, offset.magnitude);

            // The vertical compensation is non-linear in pitch, so sample a grid of yaw/pitch poses.
            float maximumAngle = Mathf.Max(0f, mazeTiltLimit);
            // The step count is the tilt limit rounded up, so each step is at most 2°. For
            // example, a 10° limit gives 10 steps of 2° and 121 poses. A 0° limit gives 1 step of
            // 0°, so every sampled pose is the base rotation.
            int steps = Mathf.Max(1, Mathf.CeilToInt(2f * maximumAngle / 2f));
            float step = 2f * maximumAngle / steps;
            float distance = 0f;
            for (int pitchStep = 0; pitchStep <= steps; pitchStep++)
            {
                float pitch = -maximumAngle + pitchStep * step;
                for (int yawStep = 0; yawStep <= steps; yawStep++)
                {
                    float yaw = -maximumAngle + yawStep * step;
                    Quaternion candidate = Quaternion.AngleAxis(yaw, cameraRotation * Vector3.up)
                        * Quaternion.AngleAxis(-pitch, cameraRotation * Vector3.right) * mazeBaseRotation;
                    distance = Mathf.Max(distance, GetFixedViewFitDistance(offsets, candidate, cameraRotation));
                }
            }

            float tanHalfVertical = Mathf.Tan(Mathf.Max(1f, mainCamera.fieldOfView * 0.5f) * Mathf.Deg2Rad);
            float fill = Mathf.Clamp(inspectionViewportFill, 0.55f, 0.9f);
            float halfHeight = tanHalfVertical * fill;
            float halfWidth = halfHeight * Mathf.Max(0.1f, mainCamera.aspect);
            float screenRadiusScale = Mathf.Max(1f, Mathf.Sqrt(1f + halfWidth * halfWidth) / halfWidth,
                Mathf.Sqrt(1f + halfHeight * halfHeight) / (tanHalfVertical * (fill - HeldViewportCenterOffset)));
            // A point at this radius moves about radius times step (in radians) between
            // neighbouring samples. Scaling that by the largest sphere-to-frustum factor adds
            // enough distance to cover poses between samples.
            float projectedRotationRadius = radius * step * Mathf.Deg2Rad * screenRadiusScale;

            // Cover the rotation between grid samples as well.
            return distance + projectedRotationRadius + 0.015f;
        }

        // Keep the depth-of-field start just behind the nearest point of the cube.
        private void UpdateFocusDepth()
        {
            // Takes the largest forward depth of any geometry corner, never less than the near
            // clip plane. The Gaussian blur then starts past the farthest corner of the cube plus
            // padding, and ends at least OrganicHeadHorizontalAmplitude beyond that.
            if (focusDepthOfField == null || !focusDepthOfField.active || !geometryReady) return;
            float nearestPlaneDistance = mainCamera.nearClipPlane;
            Vector3 center = CubeWorldCenter;
            foreach (Vector3 offset in cubeGeometryOffsets)
            {
                Vector3 point = center + cube.rotation * offset;
                nearestPlaneDistance = Mathf.Max(nearestPlaneDistance,
                    Vector3.Dot(point - mainCamera.transform.position, mainCamera.transform.forward));
            }

            float focusDistance = nearestPlaneDistance + Mathf.Max(0f, focusDepthPadding);
            // Override marks the parameters of the URP depth-of-field volume component as
            // overridden and sets their values.
            focusDepthOfField.gaussianStart.Override(focusDistance);
            focusDepthOfField.gaussianEnd.Override(focusDistance
                + Mathf.Max(OrganicHeadHorizontalAmplitude, backgroundBlurDepthRange * 0.85f));
        }

        private void ResolveMenuMontageClips()
        {
            Transform upperStart = FindTransform("Camera marks/Montage - Poster Upper");
            Transform upperEnd = FindTransform("Camera marks/Montage - Poster Lower");
            Transform lowerStart = FindTransform("Camera marks/Montage - Table Left");
            Transform lowerEnd = FindTransform("Camera marks/Montage - Table Right");
            Transform horizonStart = FindTransform("Camera marks/Montage - Window Left");
            Transform horizonEnd = FindTransform("Camera marks/Montage - Window Right");
            Transform defaultReturnStart = FindTransform("Camera marks/Montage - Return Start");
            Transform defaultReturnEnd = FindTransform("Camera marks/Montage - Return End");
            const float montageClipDuration = 3.8f;
            const float returnToDefaultDuration = 3.6f;

            // With no clips configured, four defaults are built: three scene pans and a final
            // return to the default view at the menu start field of view.
            if (menuMontageClips == null || menuMontageClips.Length == 0)
                menuMontageClips = new[]
                {
                    new MenuMontageClip { clipName = "Poster wall", startMark = upperStart, endMark = upperEnd, panDuration = montageClipDuration },
                    new MenuMontageClip { clipName = "Desk table", startMark = lowerStart, endMark = lowerEnd, panDuration = 3.6f },
                    new MenuMontageClip { clipName = "Astronomical window", startMark = horizonStart, endMark = horizonEnd, panDuration = 3.6f },
                    new MenuMontageClip { clipName = "Return to default view", returnToDefaultView = true,
                        startMark = defaultReturnStart, endMark = defaultReturnEnd, panDuration = returnToDefaultDuration,
                        fieldOfView = menuStartFieldOfView }
                };
            else
            {
                // Existing clips at index 0 to 2 take the matching default mark for any mark left
                // null. Fields already set are kept.
                Transform[] sameSceneStarts = { upperStart, lowerStart, horizonStart };
                Transform[] sameSceneEnds = { upperEnd, lowerEnd, horizonEnd };
                bool hasExplicitReturnPose = false;
                for (int index = 0; index < menuMontageClips.Length; index++)
                {
                    MenuMontageClip clip = menuMontageClips[index];
                    if (clip == null) continue;
                    // A return clip fills only its missing marks and field of view. A field of
                    // view of zero or less counts as unset.
                    if (clip.returnToDefaultView)
                    {
                        hasExplicitReturnPose = true;
                        if (clip.startMark == null) clip.startMark = defaultReturnStart;
                        if (clip.endMark == null) clip.endMark = defaultReturnEnd;
                        if (clip.fieldOfView <= 0f) clip.fieldOfView = menuStartFieldOfView;
                        continue;
                    }
                    // Clips past the third that are not return clips get no default marks.
                    // HasUsableMenuMontage skips them unless both marks are set.
                    if (index >= sameSceneStarts.Length) continue;
                    if (clip.startMark == null) clip.startMark = sameSceneStarts[index];
                    if (clip.endMark == null) clip.endMark = sameSceneEnds[index];
                }
                // Every resolved list ends up with at least one return clip. A new one is appended
                // after the existing clips when none is flagged.
                if (!hasExplicitReturnPose)
                {
                    int clipIndex = menuMontageClips.Length;
                    Array.Resize(ref menuMontageClips, clipIndex + 1);
                    menuMontageClips[clipIndex] = new MenuMontageClip { clipName = "Return to default view", returnToDefaultView = true,
                        startMark = defaultReturnStart, endMark = defaultReturnEnd, panDuration = returnToDefaultDuration,
                        fieldOfView = menuStartFieldOfView };
                }
            }
        }

        /// <summary>
        /// Needs just one clip with both marks set. Whether the other clips are usable does not
        /// matter.
        /// </summary>
        private bool HasUsableMenuMontage()
        {
            if (menuMontageClips == null) return false;
            foreach (MenuMontageClip clip in menuMontageClips)
                if (clip != null && clip.startMark != null && clip.endMark != null) return true;
            return false;
        }

        // The RawImage shows the output of a disabled clone of the fully configured main camera.
        private void SetupMenuMontageCompositor()
        {
            // Sets up a crossfade layer. A hidden clone of the main camera renders into a texture
            // shown on a RawImage that starts fully transparent.
            menuMontageImage = this.GetUIComponent<RawImage>("Workshop UI/Menu Screen/Menu Montage Composite/Montage Blend A");
            if (mainCamera == null || menuMontageImage == null)
            {
                Debug.LogWarning("Menu montage crossfade is not set up. Add Montage Blend A under Workshop UI/Menu Screen/Menu Montage Composite.", this);
                return;
            }

            // The main camera's target texture and enabled state are recorded before anything else
            // is touched.
            originalMainCameraTargetTexture = mainCamera.targetTexture;
            originalMainCameraEnabled = mainCamera.enabled;

            // Size the offscreen target to the current screen, with a minimum dimension.
            int textureWidth = Mathf.Max(MinimumMontageTextureDimension, Screen.width);
            // Each side is held at MinimumMontageTextureDimension or more, and the recorded sizes
            // are the clamped ones.
            int textureHeight = Mathf.Max(MinimumMontageTextureDimension, Screen.height);
            lastObservedScreenWidth = textureWidth;
            lastObservedScreenHeight = textureHeight;
            menuCameraTexture = CreateMenuCameraTexture("Menu Montage Blend", textureWidth, textureHeight);
            if (menuCameraTexture == null) return;

            // The clone inherits the main camera's setup; its audio listener is disabled.
            GameObject blendCameraObject = Instantiate(mainCamera.gameObject);
            blendCameraObject.name = "Menu Montage Blend Camera (runtime)";
            blendCameraObject.tag = "Untagged";
            blendCameraObject.hideFlags = HideFlags.HideAndDontSave;
            menuBlendCamera = blendCameraObject.GetComponent<Camera>();
            if (menuBlendCamera == null)
            {
                // Without a Camera component the clone is useless, so it and the new texture are
                // both destroyed and the compositor is not marked ready.
                Destroy(blendCameraObject);
                ReleaseMenuCameraTexture();
                return;
            }

            AudioListener listener = blendCameraObject.GetComponent<AudioListener>();
            if (listener != null) listener.enabled = false;
            menuBlendCamera.targetTexture = menuCameraTexture;
            // Disabled, so it does not render on its own each frame. The clone only fills the
            // texture when rendered on request.
            menuBlendCamera.enabled = false;
            menuMontageImage.texture = menuCameraTexture;
            // Not a raycast target, and drawn last among its siblings: it covers the menu visually
            // without blocking clicks on the controls beneath.
            menuMontageImage.raycastTarget = false;
            menuMontageImage.transform.SetAsLastSibling();
            SetMontageImageAlpha(menuMontageImage, 0f);
            menuMontageCompositorReady = true;
        }

        private static RenderTexture CreateMenuCameraTexture(string textureName, int width, int height)
        {
            // Builds an ARGB32 texture with MenuMontageDepthBufferBits of depth and bilinear
            // filtering.
            RenderTexture texture = new RenderTexture(width, height, MenuMontageDepthBufferBits,
                RenderTextureFormat.ARGB32)
            {
                name = textureName,
                hideFlags = HideFlags.HideAndDontSave,
                filterMode = FilterMode.Bilinear
            };
            // Create allocates the GPU resource and returns false on failure. In that case the
            // object is destroyed and null is returned, so callers have to check for null.
            if (texture.Create()) return texture;

            UnityEngine.Object.Destroy(texture);
            return null;
        }

        private void ReleaseMenuCameraTexture()
        {
            // Releases the GPU memory, destroys the object and clears the field. A second call
            // returns at once.
            if (menuCameraTexture == null) return;
            menuCameraTexture.Release();
            UnityEngine.Object.Destroy(menuCameraTexture);
            menuCameraTexture = null;
        }
    }
}
