/*
 * Animates the workshop's lights, emissive materials and screen for the menu, gameplay and finale,
 * and places the camera and cube each frame after Update. Setup and cache methods snapshot lights
 * and emissive material slots into lists so that later code can animate them and then put them
 * back. Menu flicker runs through UpdateMenuLighting until endingLightingOverride is set. The
 * finale glitches the lights, blacks them out and can flash them green. RestoreEndingLighting
 * writes back the cached colours, intensities, enabled flags, lamp drivers and property blocks, so
 * CacheEndingLighting and the emission caches must run before any ending method.
 */
using System.Collections;
using Haven;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace CysaVik
{
    public sealed partial class WorkshopGameFlow : MonoBehaviour
    {
        /// <summary>
        /// Builds menuLights from every active light in the scene except the lightning light and
        /// lights carrying a WorkshopLamp. Each light gets a gameplay intensity and a menu
        /// intensity, both taken from its current intensity, so running this again after
        /// intensities have changed would record the changed values.
        /// </summary>
        private void SetupMenuLighting()
        {
            SetupSkylineFlash();
            Transform lighting = FindTransform("Keeper's Workshop/Practical lights");
            if (lighting == null) return;
            // "Lightning flash" is tried first and "Window Lightning" is only the fallback; if
            // neither exists, lightningLight is null and later lightning checks skip it.
            Transform flash = lighting.Find("Lightning flash");
            if (flash == null) flash = lighting.Find("Window Lightning");
            lightningLight = flash != null ? flash.GetComponent<Light>() : null;
            lightningIntensity = lightningLight != null ? lightningLight.intensity : 0f;
            // The object is activated here, but its intensity is zeroed near the end, so it stays
            // dark until lightning code raises it.
            if (lightningLight != null) lightningLight.gameObject.SetActive(true);

            // FindObjectsByType returns only active objects, and it searches the whole scene, not
            // just the Practical lights group.
            Light[] lights = Object.FindObjectsByType<Light>(FindObjectsSortMode.None);
            foreach (Light candidate in lights)
            {
                if (candidate == null || candidate == lightningLight || !candidate.gameObject.activeInHierarchy) continue;
                if (candidate.GetComponent<WorkshopLamp>() != null) continue;
                // Name rules are checked in order and the first match wins. A light named "Window
                // fill" gets the 0.22 factor, not the window factor, and a name matching no rule
                // keeps HoverPulseMaximum.
                float maximumPulse = HoverPulseMaximum;
                string lightName = candidate.name;
                if (lightName.IndexOf("fill", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                    lightName.IndexOf("ambient", System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    maximumPulse = 0.22f;
                }
                else if (lightName.IndexOf("window", System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    maximumPulse = MenuControlHoverTint;
                }
                else if (lightName.IndexOf("reading", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                         lightName.IndexOf("lantern", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                         lightName.IndexOf("clock", System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    maximumPulse = CapsuleLiftDuration;
                }
                // Gameplay intensity is 80% of the scene value, and menu intensity is the scene
                // value times the chosen factor. For intensity 2 under the fill rule, gameplay is
                // 1.6 and menu is 0.44. The first pulse is scheduled after a random delay.
                menuLights.Add(new MenuLightState
                {
                    light = candidate,
                    gameplayIntensity = candidate.intensity * 0.8f,
                    menuIntensity = candidate.intensity * maximumPulse,
                    nextPulse = Time.unscaledTime + Random.Range(ReducedWakeDuration, 3.2f),
                    pulseDuration = 0.15f,
                    pulseStrength = 1f
                });
            }

            if (lightningLight != null)
            {
                lightningLight.intensity = 0f;
                lightningLight.enabled = true;
            }
        }

        /// <summary>
        /// Picks the window light by its exact child path; otherwise it takes the first scene light
        /// whose name contains "window". With FindObjectsSortMode.None the order is unspecified, so
        /// the fallback choice can vary when several names match. It then snapshots every active
        /// light except the lightning light.
        /// </summary>
        private void CacheEndingLighting()
        {
            Transform lighting = FindTransform("Keeper's Workshop/Practical lights");
            Transform windowTransform = lighting != null ? lighting.Find("Window return • reflected light") : null;
            windowLight = windowTransform != null ? windowTransform.GetComponent<Light>() : null;
            if (windowLight == null)
            {
                Light[] candidates = Object.FindObjectsByType<Light>(FindObjectsSortMode.None);
                foreach (Light candidate in candidates)
                {
                    if (candidate == null || candidate.name.IndexOf("window", System.StringComparison.OrdinalIgnoreCase) < 0 || candidate == lightningLight) continue;
                    windowLight = candidate;
                    break;
                }
            }
            // Cleared first so repeated calls replace the snapshot instead of adding duplicates.
            endingLights.Clear();
            Light[] allLights = Object.FindObjectsByType<Light>(FindObjectsSortMode.None);
            foreach (Light workshopLight in allLights)
            {
                if (workshopLight == null || workshopLight == lightningLight) continue;
                WorkshopLamp lamp = workshopLight.GetComponent<WorkshopLamp>();
                // WorkshopLamp lights are included here, unlike in the menu list. The driver and
                // its enabled flag are recorded so RestoreEndingLighting can put the driver back
                // the way it was.
                endingLights.Add(new EndingLightState
                {
                    light = workshopLight,
                    originalIntensity = workshopLight.intensity,
                    originalColor = workshopLight.color,
                    originallyEnabled = workshopLight.enabled,
                    isWindowLight = workshopLight == windowLight,
                    lampDriver = lamp,
                    lampDriverWasEnabled = lamp != null && lamp.enabled
                });
            }
        }

        private void CacheWorkshopEmissions()
        {
            Transform workshop = FindTransform("Keeper's Workshop/KeepersWorkshop");
            CacheEmissionsUnder(workshop, roomEmissionStates);
        }

        private void CacheCapsuleEmissions()
        {
            if (capsule != null) CacheRendererEmissions(capsule.GetComponent<Renderer>(), capsuleEmissionStates);
        }

        /// <summary>
        /// Finds the first Frame material whose name contains both "Thermal" and "emitter" and that
        /// has the emission property. It records that material's base emission and the slot's
        /// current property block, then forces the slot black so the lamp starts dark until
        /// RampBoxLampLights brightens it.
        /// </summary>
        private void CacheBoxLampEmission()
        {
            Transform frame = pipCube != null ? pipCube.Find("Frame") : null;
            Renderer renderer = frame != null ? frame.GetComponent<Renderer>() : null;
            if (renderer == null) return;
            Material[] materials = renderer.sharedMaterials;
            for (int index = 0; index < materials.Length; index++)
            {
                Material material = materials[index];
                if (material == null) continue;
                string materialName = material.name;
                if (materialName.IndexOf("Thermal", System.StringComparison.OrdinalIgnoreCase) >= 0 &&
                    materialName.IndexOf("emitter", System.StringComparison.OrdinalIgnoreCase) >= 0 &&
                    material.HasProperty(EndingEmissionColorProperty))
                {
                    MaterialPropertyBlock block = new MaterialPropertyBlock();
                    renderer.GetPropertyBlock(block, index);
                    // The base colour comes from the shared material itself, not from any
                    // property-block override on the slot.
                    boxLampBaseEmission = material.GetColor(EndingEmissionColorProperty);
                    boxLampEmission = new EndingEmissionState
                    {
                        renderer = renderer,
                        materialIndex = index,
                        emissionProperty = EndingEmissionColorProperty,
                        originalBlock = block
                    };
                    SetEmissionColor(boxLampEmission, Color.black);
                    return;
                }
            }
        }

        /// <summary>
        /// Passing true includes inactive children, so renderers that are hidden now are still
        /// cached and restored.
        /// </summary>
        private void CacheEmissionsUnder(Transform root, System.Collections.Generic.List<EndingEmissionState> destination)
        {
            if (root == null) return;
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer renderer in renderers) CacheRendererEmissions(renderer, destination);
        }

        /// <summary>
        /// Adds one state for each material slot that has the emission property. Null or
        /// non-emissive slots are skipped, but the index still advances, so materialIndex stays
        /// aligned with sharedMaterials.
        /// </summary>
        private void CacheRendererEmissions(Renderer renderer, System.Collections.Generic.List<EndingEmissionState> destination)
        {
            if (renderer == null) return;
            Material[] materials = renderer.sharedMaterials;
            for (int index = 0; index < materials.Length; index++)
            {
                Material material = materials[index];
                if (material == null || !material.HasProperty(EndingEmissionColorProperty)) continue;
                MaterialPropertyBlock block = new MaterialPropertyBlock();
                renderer.GetPropertyBlock(block, index);
                // The phase grows with the list's size, so the third entry added to a list gets
                // 3.46. GreenPulse uses it to offset each slot's flashing.
                destination.Add(new EndingEmissionState
                {
                    renderer = renderer,
                    materialIndex = index,
                    emissionProperty = EndingEmissionColorProperty,
                    originalBlock = block,
                    phase = destination.Count * 1.73f
                });
            }
        }

        /// <summary>
        /// Returns without creating anything unless Frame has a mesh, a renderer and an emitter
        /// material that maps to an existing submesh. Each created light is parented to Frame.
        /// </summary>
        private void CreateBoxLampLights()
        {
            Transform emitterRoot = pipCube != null ? pipCube.Find("Frame") : null;
            MeshFilter meshFilter = emitterRoot != null ? emitterRoot.GetComponent<MeshFilter>() : null;
            Renderer renderer = emitterRoot != null ? emitterRoot.GetComponent<Renderer>() : null;
            if (emitterRoot == null || meshFilter == null || meshFilter.sharedMesh == null || renderer == null) return;

            int emitterIndex = FindBoxLampMaterialIndex(renderer.sharedMaterials);
            // A renderer can list more materials than the mesh has submeshes, so the index is
            // checked before GetTriangles is called.
            if (emitterIndex < 0 || emitterIndex >= meshFilter.sharedMesh.subMeshCount) return;
            Vector3[] lampCenters = FindThreeLampCenters(meshFilter.sharedMesh, emitterIndex);
            // Centres come as an array of three, so the loop assumes boxLampLights has at most
            // three slots.
            for (int index = 0; index < boxLampLights.Length; index++)
            {
                GameObject lampObject = new GameObject("Vault interior lamp " + (index + 1) + " (runtime)");
                // worldPositionStays false keeps localPosition in Frame's mesh space, which is the
                // space the vertex-derived centres are in.
                lampObject.transform.SetParent(emitterRoot, false);
                lampObject.transform.localPosition = lampCenters[index];
                Light lampLight = lampObject.AddComponent<Light>();
                lampLight.type = LightType.Point;
                lampLight.color = new Color(1f, 0.72f, WakeFadeOutDuration, 1f);
                // Starts at zero; RampBoxLampLights later raises each light to its
                // boxLampLightIntensities entry.
                lampLight.intensity = 0f;
                lampLight.range = BoxLampRange;
                lampLight.shadows = LightShadows.None;
                boxLampLights[index] = lampLight;
            }
        }

        /// <summary>
        /// Uses the same name test as CacheBoxLampEmission but does not check the emission
        /// property, and returns -1 when nothing matches.
        /// </summary>
        private static int FindBoxLampMaterialIndex(Material[] materials)
        {
            for (int index = 0; index < materials.Length; index++)
            {
                Material material = materials[index];
                if (material != null &&
                    material.name.IndexOf("Thermal", System.StringComparison.OrdinalIgnoreCase) >= 0 &&
                    material.name.IndexOf("emitter", System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return index;
                }
            }
            return -1;
        }

        /// <summary>
        /// Splits the submesh's vertices into three groups along their longest axis, using a
        /// one-dimensional k-means. It returns each group's 3D average, sorted along that axis.
        /// </summary>
        private static Vector3[] FindThreeLampCenters(Mesh mesh, int submeshIndex)
        {
            Vector3[] result = new Vector3[3];
            int[] triangles = mesh.GetTriangles(submeshIndex);
            Vector3[] vertices = mesh.vertices;
            // The set removes duplicates, so a vertex shared by several triangles counts once and
            // does not pull its cluster.
            System.Collections.Generic.HashSet<int> used = new System.Collections.Generic.HashSet<int>();
            for (int index = 0; index < triangles.Length; index++) used.Add(triangles[index]);
            Vector3 min = Vector3.one * float.PositiveInfinity;
            Vector3 max = Vector3.one * float.NegativeInfinity;
            foreach (int vertexIndex in used)
            {
                min = Vector3.Min(min, vertices[vertexIndex]);
                max = Vector3.Max(max, vertices[vertexIndex]);
            }
            // With no triangles it spreads three points along the longest bounds axis at -0.18, 0
            // and +0.18 from the mesh centre.
            if (used.Count == 0)
            {
                Vector3 center = mesh.bounds.center;
                Vector3 extents = mesh.bounds.extents;
                int longestAxis = extents.x >= extents.y && extents.x >= extents.z ? 0 : extents.y >= extents.z ? 1 : 2;
                for (int index = 0; index < result.Length; index++)
                {
                    result[index] = center + AxisVector(longestAxis) * ((index - 1) * 0.18f);
                }
                return result;
            }
            Vector3 size2 = max - min;
            // On a tie, x wins over y and y wins over z.
            int axis = size2.x >= size2.y && size2.x >= size2.z ? 0 : size2.y >= size2.z ? 1 : 2;
            // The span is floored at BoxLampClusterMinimumSpan, so a flat or very thin emitter
            // still gets three separate seeds.
            float start = AxisValue(min, axis), length = Mathf.Max(BoxLampClusterMinimumSpan, AxisValue(max, axis) - start);
            // Seeds sit at fixed fractions of the span. With start 0 and length 2, the middle seed
            // is at 1.
            float[] bounds = new float[] { start + length * BoxLampFirstClusterFraction, start + length * 0.5f, start + length * BoxLampLastClusterFraction };
            // Runs exactly twelve passes, with no convergence test. Each pass assigns vertices to
            // the nearest seed, then moves the seed to its group's mean on the axis. A group that
            // receives no vertices keeps its previous seed.
            for (int pass = 0; pass < 12; pass++)
            {
                Vector3[] sums = new Vector3[3]; int[] counts = new int[3];
                foreach (int vertexIndex in used)
                {
                    Vector3 vertex = vertices[vertexIndex]; float value = AxisValue(vertex, axis); int nearest = 0;
                    // The strict comparison sends a vertex that is equally far from two seeds to
                    // the lower index.
                    for (int index = 1; index < bounds.Length; index++) if (Mathf.Abs(value - bounds[index]) < Mathf.Abs(value - bounds[nearest])) nearest = index;
                    sums[nearest] += vertex; counts[nearest]++;
                }
                for (int index = 0; index < bounds.Length; index++) if (counts[index] > 0) bounds[index] = AxisValue(sums[index] / counts[index], axis);
            }
            // The final assignment averages full 3D positions, so each centre also sits at the
            // middle of its cluster across the other two axes.
            Vector3[] centers = new Vector3[3]; int[] finalCounts = new int[3];
            foreach (int vertexIndex in used)
            {
                Vector3 vertex = vertices[vertexIndex]; float value = AxisValue(vertex, axis); int nearest = 0;
                for (int index = 1; index < bounds.Length; index++) if (Mathf.Abs(value - bounds[index]) < Mathf.Abs(value - bounds[nearest])) nearest = index;
                centers[nearest] += vertex; finalCounts[nearest]++;
            }
            // An empty cluster falls back to the mesh centre plus an offset of a third of the span
            // along the axis.
            for (int index = 0; index < 3; index++) result[index] = finalCounts[index] > 0 ? centers[index] / finalCounts[index] : mesh.bounds.center + AxisVector(axis) * ((index - 1) * length / 3f);
            // Sorted by axis value, so the lights are created in order along the emitter.
            System.Array.Sort(result, (first, second) => AxisValue(first, axis).CompareTo(AxisValue(second, axis)));
            return result;
        }

        private static float AxisValue(Vector3 value, int axis) => axis == 0 ? value.x : axis == 1 ? value.y : value.z;
        private static Vector3 AxisVector(int axis) => axis == 0 ? Vector3.right : axis == 1 ? Vector3.up : Vector3.forward;

        /// <summary>
        /// Stops UpdateMenuLighting and disables each enabled WorkshopLamp on the cached lights.
        /// RestoreEndingLighting re-enables them from lampDriverWasEnabled.
        /// </summary>
        private void BeginEndingLightingOverride()
        {
            endingLightingOverride = true;
            foreach (EndingLightState state in endingLights)
            {
                if (state.lampDriver != null && state.lampDriver.enabled) state.lampDriver.enabled = false;
            }
        }

        /// <summary>
        /// Runs on unscaled time, so the glitch still plays when timeScale is zero. It finishes by
        /// blacking out the room and the capsule emission.
        /// </summary>
        private IEnumerator GlitchThenBlackoutWorkshop()
        {
            BeginEndingLightingOverride();
            float elapsed = 0f;
            while (elapsed < FinaleLightGlitchDuration)
            {
                // Clamped so that the last frame lands exactly on the duration and the loop ends.
                elapsed = Mathf.Min(FinaleLightGlitchDuration, elapsed + Time.unscaledDeltaTime);
                float wave = Time.unscaledTime * FinaleLightGlitchFrequency;
                for (int index = 0; index < endingLights.Count; index++) {
                    EndingLightState state = endingLights[index]; if (state.light == null) continue;
                    // The window light is held at its original state throughout, so only the other
                    // lights flicker.
                    if (state.isWindowLight) {
                        state.light.enabled = state.originallyEnabled;
                        state.light.color = state.originalColor;
                        state.light.intensity = state.originalIntensity;
                    } else {
                        // Index offsets give each light its own noise track. Noise below 0.37
                        // switches the light off; otherwise it maps from 0.12 to 1.65, so noise
                        // 0.6 gives about 1.04 times the original intensity.
                        float noise = Mathf.PerlinNoise(wave + index * 4.13f, index * 1.37f);
                        float factor = noise < 0.37f ? 0f : Mathf.Lerp(0.12f, 1.65f, noise);
                        // When this sine peaks above 0.84, the light drops to 8% of its factor,
                        // adding short dropouts on top of the noise.
                        if (Mathf.Sin(wave * (1.2f + index * 0.17f) + index) > 0.84f) factor *= 0.08f;
                        state.light.enabled = true; state.light.color = state.originalColor; state.light.intensity = state.originalIntensity * factor;
                    }
                }
                float emissionNoise = Mathf.PerlinNoise(wave * ReducedWakeDuration, MenuCameraIdleYawFrequency);
                // One shared noise value drives all room emission. Below 0.42 it is black;
                // otherwise it is white times noise times 1.2, so 0.5 gives 0.6.
                SetEmissionColors(roomEmissionStates, Color.white * (emissionNoise < 0.42f ? 0f : emissionNoise * 1.2f));
                yield return null;
            }
            SetWorkshopBlackout();
            SetEmissionColors(capsuleEmissionStates, Color.black);
        }

        /// <summary>
        /// Turns the green flashing off. Non-window lights stay enabled but at zero intensity,
        /// which lets later green flashing raise them without re-enabling them. The window light
        /// and lamp drivers are handled as in the glitch.
        /// </summary>
        private void SetWorkshopBlackout()
        {
            endingLightingOverride = true;
            endingGreenLightingActive = false;
            foreach (EndingLightState state in endingLights) {
                if (state.light == null) continue;
                if (state.lampDriver != null && state.lampDriver.enabled) state.lampDriver.enabled = false;
                state.light.color = state.originalColor;
                state.light.enabled = state.isWindowLight ? state.originallyEnabled : true;
                state.light.intensity = state.isWindowLight ? state.originalIntensity : 0f;
            }
            SetEmissionColors(roomEmissionStates, Color.black);
        }

        /// <summary>
        /// Only sets flags; the flashing happens in UpdateEndingGreenLighting, which must be called
        /// every frame to animate.
        /// </summary>
        private void BeginFinaleGreenFlashing()
        {
            endingLightingOverride = true;
            endingGreenLightingActive = true;
        }

        private void UpdateEndingGreenLighting()
        {
            if (!endingGreenLightingActive) return;
            float time = Time.unscaledTime;
            foreach (EndingLightState state in endingLights) {
                if (state.light == null || state.isWindowLight) continue;
                // The instance ID gives each light its own phase, so the lights do not flash in
                // unison.
                float pulse = GreenPulse(time, state.light.GetInstanceID() * BoxLampClusterMinimumSpan);
                state.light.enabled = true;
                state.light.color = FinaleGreen;
                // Intensity runs from 1.5% to 6% of the original as pulse runs from 0 to 1, and is
                // capped by FinaleGreenLightIntensityCap.
                state.light.intensity = Mathf.Min(FinaleGreenLightIntensityCap, state.originalIntensity * (0.015f + pulse * 0.045f));
            }
            foreach (EndingEmissionState state in roomEmissionStates) {
                float pulse = GreenPulse(time, state.phase);
                SetEmissionColor(state, FinaleGreen * (pulse * 0.42f));
            }
        }

        /// <summary>
        /// The sine is clamped at zero, so for half of each cycle the result rests at the 0.08
        /// floor. Squaring sharpens the peaks. At a rate of 8.2 rad/s, one cycle lasts about 0.77
        /// s.
        /// </summary>
        private static float GreenPulse(float time, float phase)
        {
            float wave = Mathf.Max(0f, Mathf.Sin(time * 8.2f + phase));
            return 0.08f + wave * wave * WakeRollStraighteningEnd;
        }

        private void SetEmissionColors(System.Collections.Generic.List<EndingEmissionState> states, Color color)
        {
            foreach (EndingEmissionState state in states) SetEmissionColor(state, color);
        }

        /// <summary>
        /// Reuses one shared block. It reads the slot's current block first, so other overrides on
        /// that slot survive and only the emission colour changes.
        /// </summary>
        private void SetEmissionColor(EndingEmissionState stateInfo, Color color)
        {
            if (stateInfo == null || stateInfo.renderer == null) return;
            stateInfo.renderer.GetPropertyBlock(endingEmissionBlock, stateInfo.materialIndex);
            endingEmissionBlock.SetColor(stateInfo.emissionProperty, color);
            stateInfo.renderer.SetPropertyBlock(endingEmissionBlock, stateInfo.materialIndex);
        }

        /// <summary>
        /// Writes back the block snapshots taken at cache time; slots whose renderer has been
        /// destroyed are skipped.
        /// </summary>
        private void RestoreEmissionColors(System.Collections.Generic.List<EndingEmissionState> states)
        {
            foreach (EndingEmissionState state in states)
            {
                if (state.renderer != null) state.renderer.SetPropertyBlock(state.originalBlock, state.materialIndex);
            }
        }

        /// <summary>
        /// Clearing both flags lets UpdateMenuLighting resume and stops green flashing. Box lamp
        /// lights are set to zero rather than to a cached value.
        /// </summary>
        private void RestoreEndingLighting()
        {
            endingLightingOverride = false;
            endingGreenLightingActive = false;
            foreach (EndingLightState state in endingLights)
            {
                if (state.light == null) continue;
                state.light.color = state.originalColor; state.light.intensity = state.originalIntensity; state.light.enabled = state.originallyEnabled;
                if (state.lampDriver != null) state.lampDriver.enabled = state.lampDriverWasEnabled;
            }
            RestoreEmissionColors(roomEmissionStates);
            RestoreEmissionColors(capsuleEmissionStates);
            if (boxLampEmission != null && boxLampEmission.renderer != null)
                boxLampEmission.renderer.SetPropertyBlock(boxLampEmission.originalBlock, boxLampEmission.materialIndex);
            foreach (Light boxLamp in boxLampLights) if (boxLamp != null) boxLamp.intensity = 0f;
        }

        /// <summary>
        /// Over 1.8 unscaled seconds, raises each box light to its target intensity along a
        /// smoothed curve. It also raises the emitter's emission to 45% of its base colour.
        /// </summary>
        private IEnumerator RampBoxLampLights()
        {
            float elapsed = 0f;
            while (elapsed < 1.8f)
            {
                elapsed = Mathf.Min(1.8f, elapsed + Time.unscaledDeltaTime);
                float smoothed = SmoothProgress(elapsed / 1.8f);
                for (int index = 0; index < boxLampLights.Length; index++)
                {
                    if (boxLampLights[index] != null) boxLampLights[index].intensity = boxLampLightIntensities[index] * smoothed;
                }
                if (boxLampEmission != null) SetEmissionColor(boxLampEmission, boxLampBaseEmission * (smoothed * 0.45f));
                yield return null;
            }
        }

        /// <summary>
        /// Does nothing while the ending override is set. Disabled lights are skipped.
        /// </summary>
        private void UpdateMenuLighting(float deltaTime, bool isMenu)
        {
            if (endingLightingOverride) return;
            float time = Time.unscaledTime;
            foreach (MenuLightState state in menuLights)
            {
                if (state.light == null || !state.light.enabled) continue;
                if (!isMenu)
                {
                    float targetIntensity = state.gameplayIntensity;
                    // The step is at least 0.08 per call, whatever the frame time. For target 2 at
                    // deltaTime 0.016 the step is about 0.083.
                    state.light.intensity = Mathf.MoveTowards(state.light.intensity, targetIntensity, Mathf.Max(0.08f, targetIntensity * deltaTime * 2.6f));
                    continue;
                }
                // When a pulse is due, a new one starts. It is 78% likely to draw from the first
                // strength range; otherwise it draws a bright surge of 1.65 to 2.25.
                if (time >= state.nextPulse)
                {
                    state.pulseStart = time;
                    state.pulseDuration = Random.Range(PauseCameraMotionScale, 0.62f);
                    state.pulseStrength = Random.value < 0.78f ? Random.Range(OrganicHeadHorizontalAmplitude, 0.12f) : Random.Range(1.65f, 2.25f);
                    state.nextPulse = time + Random.Range(1.8f, SuccessCelebrationDialogueDuration);
                }
                float envelope = 0f;
                float age = time - state.pulseStart;
                // A half-sine envelope rises from 0 to 1 and back over the pulse. Before the first
                // pulse, pulseStart is zero, so age is large, the envelope stays 0 and the light
                // holds menuIntensity.
                if (age >= 0f && age < state.pulseDuration) envelope = Mathf.Sin(Mathf.PI * age / state.pulseDuration);
                // Strength below 1 dims the light at the envelope's peak and above 1 brightens it.
                float lightstick = Mathf.Lerp(1f, state.pulseStrength, envelope);
                state.light.intensity = state.menuIntensity * lightstick;
            }
            // Keeps the lightning light dark whenever no lightning event is running.
            if (!lightningActive && lightningLight != null) lightningLight.intensity = 0f;
        }

        /// <summary>
        /// Power-down or forced-off zeroes the stored power, but only the forced-off case pushes
        /// zero to the screen. In the menu, the power occasionally dips to a random low level;
        /// otherwise it eases toward its target.
        /// </summary>
        private void UpdateMenuScreen(float deltaTime, bool isMenu)
        {
            if (pipPowerDownInProgress || pipScreenForcedOff)
            {
                menuScreenPower = 0f;
                if (pipScreenForcedOff && pipScreen != null) pipScreen.SetPowerLevel(0f);
                return;
            }
            if (pipScreen == null) return;
            float target = 1f;
            if (isMenu)
            {
                if (Time.unscaledTime >= nextScreenPulse)
                {
                    screenPulseUntil = Time.unscaledTime + Random.Range(0.12f, HoverPulseMaximum);
                    screenPulseLevel = Random.Range(0.02f, 0.12f);
                    nextScreenPulse = Time.unscaledTime + Random.Range(EndingCubeSetDownDuration, 7.2f);
                }
                target = Time.unscaledTime < screenPulseUntil ? screenPulseLevel : MenuCameraIdlePositionXFrequency;
            }
            // Power eases toward the target at different rates in the menu and in gameplay.
            menuScreenPower = Mathf.MoveTowards(menuScreenPower, target, deltaTime * (isMenu ? PaperFocusZoomDegrees : 3.5f));
            pipScreen.SetPowerLevel(menuScreenPower);
        }

        /// <summary>
        /// Creates a global volume at priority 100, with its own runtime profile holding a Gaussian
        /// depth of field. The effect stays inactive until SetFocusEffect turns it on. The blur
        /// radius is clamped to at least 0.5.
        /// </summary>
        private void SetupFocusEffect()
        {
            GameObject volumeObject = new GameObject("Workshop focus depth of field (runtime)");
            volumeObject.transform.SetParent(transform, false);
            focusVolume = volumeObject.AddComponent<Volume>();
            focusVolume.isGlobal = true;
            focusVolume.priority = 100f;
            focusVolume.weight = 1f;
            focusProfile = ScriptableObject.CreateInstance<VolumeProfile>();
            focusProfile.name = "Workshop runtime focus profile";
            focusDepthOfField = focusProfile.Add<DepthOfField>(true);
            focusDepthOfField.active = false;
            focusDepthOfField.mode.Override(DepthOfFieldMode.Gaussian);
            focusDepthOfField.gaussianMaxRadius.Override(Mathf.Clamp(backgroundBlurRadius, 0.5f, MenuCameraIdlePositionZPhase));
            focusVolume.sharedProfile = focusProfile;
        }

        /// <summary>
        /// Turning the effect on also makes the camera render a depth texture and refreshes the
        /// focus distance. The depth flag is only OR-ed in and stays set after the effect is turned
        /// off.
        /// </summary>
        private void SetFocusEffect(bool active)
        {
            if (focusDepthOfField == null) return;
            focusDepthOfField.active = active;
            if (mainCamera != null && active)
            {
                mainCamera.depthTextureMode |= DepthTextureMode.Depth;
                UpdateFocusDepth();
            }
        }

        /// <summary>
        /// The head-motion clock starts on the first frame, then advances on unscaled time, slowing
        /// toward 22% speed as pauseTransitionBlend approaches 1. Cube placement runs only while
        /// geometry is ready, no success or failure has started, and the flow is in one of three
        /// states.
        /// </summary>
        private void LateUpdate()
        {
            if (!enabled || cube == null || mainCamera == null) return;
            if (!headMotionClockInitialized)
            {
                headMotionClock = Time.unscaledTime; headMotionClockInitialized = true;
            }
            else
            {
                float clockRate = Mathf.Lerp(1f, 0.22f, pauseTransitionBlend);
                headMotionClock += Time.unscaledDeltaTime * clockRate;
            }

            if (geometryReady && !successStarted && !failureStarted)
            {
                if (state == FlowState.Inspecting || state == FlowState.FaceFocused || state == FlowState.MazeTilting)
                {
                    RefreshCubeGeometry();
                    if (!isPaused && !cameraTransition)
                    {
                        if (state == FlowState.Inspecting)
                        {
                            // The blend takes 0.16 s of scaled time. Camera and centre ease
                            // between their start and held poses, and orbit rotation is applied
                            // only once the blend reaches 1.
                            freeRotationBlend = Mathf.MoveTowards(freeRotationBlend, 1f, Time.deltaTime / 0.16f);
                            mainCamera.transform.position = Vector3.Lerp(orbitStartCameraPosition, orbitHeldCameraPosition, SmoothProgress(freeRotationBlend));
                            if (freeRotationBlend >= 1f && cubeOrbit != null) cubeOrbit.ApplyExternalRotation(Time.deltaTime);
                            Vector3 desiredCenter = Vector3.Lerp(orbitStartCenter, orbitHeldCenter, SmoothProgress(freeRotationBlend));
                            // The cube's position is offset by its rotated centre offset, so its
                            // geometric centre, not its pivot, lands on desiredCenter.
                            cube.SetPositionAndRotation(desiredCenter - cube.rotation * cubeCenterOffset, cube.rotation);
                        }
                        else if (state == FlowState.MazeTilting)
                        {
                            // Releasing the pointer returns the tilt target to the base rotation.
                            if (!heldPointer) { mazePitch = 0f; mazeRoll = 0f; }
                            // Roll turns about the camera's up axis and pitch about its right
                            // axis, both applied on top of mazeBaseRotation.
                            Quaternion target = Quaternion.AngleAxis(mazeRoll, mainCamera.transform.up) *
                                                Quaternion.AngleAxis(-mazePitch, mainCamera.transform.right) *
                                                mazeBaseRotation;
                            if (cubeOrbit != null)
                            {
                                cubeOrbit.SetTargetRotation(target);
                                cubeOrbit.ApplyExternalRotation(Time.deltaTime);
                            }
                            else
                            {
                                // Without an orbit component, the cube eases exponentially toward
                                // the target, and its turn speed is capped at
                                // MazeMaximumDegreesPerSecond.
                                Quaternion eased = Quaternion.Slerp(cube.rotation, target, 1f - Mathf.Exp(-7f * Time.deltaTime));
                                cube.rotation = Quaternion.RotateTowards(cube.rotation, eased, MazeMaximumDegreesPerSecond * Time.deltaTime);
                            }
                            cube.position = mazeHeldCenter - cube.rotation * cubeCenterOffset;
                        }
                        else
                        {
                            cube.position = lockedHeldCenter - cube.rotation * cubeCenterOffset;
                        }
                    }
                    UpdateFocusDepth();
                    // Moves colliders to the cube's new transform now, so physics queries later in
                    // this frame see the updated position.
                    Physics.SyncTransforms();
                }
            }
            ApplyOrganicHeadMotion();
            UpdatePipGaze();
            UpdateHoveredFaceControls();
        }

        /// <summary>
        /// Puts the camera back at the base pose recorded when head motion was applied, and only if
        /// some motion is currently applied.
        /// </summary>
        private void RestoreOrganicHeadMotion()
        {
            if (!headMotionApplied || mainCamera == null) return;
            mainCamera.transform.SetPositionAndRotation(headMotionBasePosition, headMotionBaseRotation);
            headMotionApplied = false;
        }

        /// <summary>
        /// Turns the viewer's direction into screen-local angles. Local y serves as the depth axis,
        /// and local x and z become the gaze.
        /// </summary>
        private void UpdatePipGaze()
        {
            if (pipScreen == null || mainCamera == null) return;
            Vector3 viewerDirection = mainCamera.transform.position - pipScreen.transform.position;
            Vector3 local = pipScreen.transform.InverseTransformDirection(viewerDirection);
            // The absolute value and the 0.05 floor keep the angles finite and stop them from
            // flipping when the viewer is level with or behind the screen.
            float forward = Mathf.Max(0.05f, Mathf.Abs(local.y));
            // Angles are divided by 0.42 rad. A local offset of (0.42, 1, 0) gives atan2(0.42, 1)
            // ≈ 0.40, so the gaze x is about -0.95, with the sign flipped.
            Vector2 gaze = new Vector2(
                -Mathf.Atan2(local.x, forward) / 0.42f,
                Mathf.Atan2(local.z, forward) / 0.42f);
            pipScreen.SetGaze(gaze);
        }
    }
}
