using CysaVik;
using UnityEngine;

namespace Haven
{
    /// <summary>
    /// Gives an imported worktop lamp non-repeating low-frequency instability while leaving the
    /// rest of the scene's lighting untouched.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class WorkshopLamp : MonoBehaviour
    {
        private static readonly int Glow = Shader.PropertyToID("_EmissionColor");

        public Light practical;
        public Renderer bulbRenderer;
        public int bulbMaterialSlot;
        [Range(0f, 1f)] public float flickerAmount = 0.65f;

        float nominal;
        float nextDip;
        float time;
        float age;
        Color emission;
        MaterialPropertyBlock block;

        void OnEnable()
        {
            if (!practical) return;
            // The baseline is captured once per enable. Any intensity set elsewhere while the lamp
            // is enabled is overwritten by nominal × level on the next frame.
            nominal = practical.intensity;
            time = 0f;
            // The first flicker comes 2.1 seconds after enabling, before the noise-driven gaps
            // take over; until then the dip window is already past.
            nextDip = 2.1f;
            age = 0.36f;
            block = new MaterialPropertyBlock();
            // bulbMaterialSlot must index an existing shared material. An out-of-range slot throws
            // here.
            if (bulbRenderer) emission = bulbRenderer.sharedMaterials[bulbMaterialSlot].GetColor(Glow);
        }

        void Update()
        {
            if (!practical) return;

            time += Time.deltaTime;
            if (time >= nextDip)
            {
                age = 0f;
                // The next dip comes 2.2 to 7.1 seconds after this one. Because the noise is
                // sampled at a time that keeps growing, the gaps drift without repeating a fixed
                // cycle.
                nextDip = time + Mathf.Lerp(2.2f, 7.1f, Mathf.PerlinNoise(time * 0.91f, 0.462f));
                PlayFlickerAudio();
            }
            age += Time.deltaTime;
            // The dip is a decaying squared sine: fast pulses (sin² repeats every π/43 ≈ 0.073 s)
            // shrinking under exp(-8·age). By 0.36 s the envelope is about 0.056, so it is cut to
            // 0 there.
            float dip = age < 0.36f
                ? Mathf.Exp(-8f * age) * Mathf.Pow(Mathf.Sin(age * 43f), 2f)
                : 0f;

            // With flickerAmount 0.65 and dip at its peak of 1, the light drops to 0.35 of
            // nominal. With flickerAmount 0 it never dims.
            SetLevel(1f - flickerAmount * dip);
        }

        /// <summary>
        /// Plays the lamp flicker cue through the shared workshop audio manager at the lamp's position.
        /// </summary>
        private void PlayFlickerAudio()
        {
            WorkshopAudioManager audio = WorkshopAudioManager.Instance;
            if (audio != null)
                audio.PlayOneShotAtPosition(WorkshopAudioCue.LampFlickerStart, transform.position);
        }

        void SetLevel(float level)
        {
            // Match the visible lamp rather than adding a second light or broadly dimming
            // the worktop.
            practical.intensity = nominal * level;
            // Without a bulb renderer only the light dims, and emission is left alone.
            if (!bulbRenderer || block == null) return;
            // Reading the existing block first keeps other per-renderer overrides on this slot.
            // Only the emission colour is replaced.
            bulbRenderer.GetPropertyBlock(block, bulbMaterialSlot);
            block.SetColor(Glow, emission * level);
            bulbRenderer.SetPropertyBlock(block, bulbMaterialSlot);
        }

        void OnDisable()
        {
            // Restores full brightness so a lamp disabled mid-dip does not stay dimmed.
            if (practical && block != null) SetLevel(1f);
        }
    }
}
