/*
 * Drives a completion light by recoloring every renderer under a coil transform, including
 * inactive children. Create clones each material slot that has an emission colour property but has
 * emission switched off, enables emission on the clone, and records which colour properties each
 * slot has. Set and PulseOffline then write colours through one shared MaterialPropertyBlock per
 * renderer slot, so the material assets themselves stay unchanged. Destroy releases the clones
 * made by Create.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Vesper
{
    internal static class CompletionFilament
    {
        private static readonly Color OfflineColor = new Color(0.08f, 0.38f, 0.90f, 1f);
        private static readonly Color CompleteColor = new Color(0.035f, 1f, 0.12f, 1f);
        private static readonly int BaseColorProperty = Shader.PropertyToID("_BaseColor");
        private static readonly int LegacyColorProperty = Shader.PropertyToID("_Color");
        private static readonly int EmissionColorProperty = Shader.PropertyToID("_EmissionColor");
        private const string EmissionKeyword = "_EMISSION";
        private const float CompleteEmissionStrength = 9f;

        internal sealed class Indicator
        {
            /// <summary>
            /// One entry per material slot that has a base, legacy or emission colour to drive.
            /// </summary>
            internal readonly List<MaterialTarget> targets = new List<MaterialTarget>();
            /// <summary>
            /// Clones made by Create, kept so Destroy can release them.
            /// </summary>
            internal readonly List<Material> runtimeMaterials = new List<Material>();
            internal readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
        }

        internal sealed class MaterialTarget
        {
            internal Renderer renderer;
            internal int materialIndex;
            internal int colorProperty;
            internal bool hasEmission;
        }

        public static Indicator Create(Transform coil)
        {
            if (coil == null) return null;
            var indicator = new Indicator();
            foreach (var renderer in coil.GetComponentsInChildren<Renderer>(true))
            {
                var materials = renderer.sharedMaterials;
                bool changedMaterials = false;
                for (int index = 0; index < materials.Length; index++)
                {
                    Material material = materials[index];
                    if (material == null) continue;
                    bool hasEmission = material.HasProperty(EmissionColorProperty);
                    // Without the emission keyword, an emission colour written through the
                    // property block would not show. Each slot gets its own clone and the original
                    // is left untouched.
                    if (hasEmission && !material.IsKeywordEnabled(EmissionKeyword))
                    {
                        var runtimeMaterial = new Material(material) { name = material.name + " (runtime completion glow)" };
                        runtimeMaterial.EnableKeyword(EmissionKeyword);
                        materials[index] = runtimeMaterial;
                        indicator.runtimeMaterials.Add(runtimeMaterial);
                        material = runtimeMaterial;
                        changedMaterials = true;
                    }
                    // Prefers _BaseColor over _Color; -1 means the slot has neither and only
                    // emission is driven.
                    int colorProperty = material.HasProperty(BaseColorProperty) ? BaseColorProperty
                        : material.HasProperty(LegacyColorProperty) ? LegacyColorProperty : -1;
                    if (colorProperty >= 0 || hasEmission)
                    {
                        indicator.targets.Add(new MaterialTarget { renderer = renderer, materialIndex = index, colorProperty = colorProperty, hasEmission = hasEmission });
                    }
                }
                // The array from sharedMaterials is written back only when a clone replaced an
                // entry.
                if (changedMaterials) renderer.sharedMaterials = materials;
            }
            // Starts every indicator in the offline look.
            Set(indicator, false);
            return indicator;
        }

        public static void Set(Indicator indicator, bool complete)
        {
            if (indicator == null) return;
            // Offline uses a dimmed blue, with RGB about (0.014, 0.068, 0.162), and emission 0.35
            // times that. Complete uses full green with emission ×9 for a strong glow.
            Color color = complete ? CompleteColor : OfflineColor * 0.18f;
            float emission = complete ? CompleteEmissionStrength : 0.35f;
            Apply(indicator, color, color * emission);
        }

        public static void PulseOffline(Indicator indicator, float time, float phase)
        {
            if (indicator == null) return;
            // |sin| raised to the 8th power stays near zero for most of each cycle and spikes
            // briefly near its peaks. The emission scale therefore rests near 0.12 and flashes up
            // to 0.44, repeating every π/2.3 ≈ 1.37 time units. The phase offsets separate
            // indicators from one another.
            float pulse = 0.12f + Mathf.Pow(Mathf.Abs(Mathf.Sin(time * 2.3f + phase)), 8f) * 0.32f;
            Color color = OfflineColor * 0.18f;
            Apply(indicator, color, OfflineColor * pulse);
        }

        public static void Destroy(Indicator indicator)
        {
            if (indicator == null) return;
            for (int index = 0; index < indicator.runtimeMaterials.Count; index++)
                if (indicator.runtimeMaterials[index] != null) Object.Destroy(indicator.runtimeMaterials[index]);
            indicator.runtimeMaterials.Clear();
        }

        private static void Apply(Indicator indicator, Color color, Color emission)
        {
            for (int index = 0; index < indicator.targets.Count; index++)
            {
                var target = indicator.targets[index];
                if (target.renderer == null) continue;
                // The block is shared across targets, so it is cleared first to drop the previous
                // slot's values. It then reloads this slot's existing overrides so they are kept
                // when the block is reapplied.
                indicator.RendererBlockFor(target.renderer, target.materialIndex);
                if (target.colorProperty >= 0) indicator.block.SetColor(target.colorProperty, color);
                if (target.hasEmission) indicator.block.SetColor(EmissionColorProperty, emission);
                target.renderer.SetPropertyBlock(indicator.block, target.materialIndex);
            }
        }

        private static void RendererBlockFor(this Indicator indicator, Renderer renderer, int materialIndex)
        {
            indicator.block.Clear();
            renderer.GetPropertyBlock(indicator.block, materialIndex);
        }
    }
}
