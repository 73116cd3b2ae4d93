/*
 * Draws Pip's expressions, power-on eyes, a routing trace, a math readout and a countdown into a
 * 160x48 CPU-side color buffer, then uploads that buffer to a point-filtered texture on this
 * object's renderer material. Each redraw follows the same order: Begin clears the buffer, helpers
 * such as Line, Text and DrawCapsuleEye set pixels, and End copies the buffer, with the countdown
 * stamped on top when it is visible, into the texture. Face mode is the only animated state.
 * Update smooths the gaze every frame and redraws the face only when its blink, mouth or gaze key
 * changes. Every other Show method clears the face flag so that Update stops overwriting its
 * drawing.
 */
namespace Vesper
{
    using System;
    using System.Collections;
    using System.Globalization;
    using UnityEngine;

    /// <summary>Renders the Pip face and countdown on its 160x48 bitmap surface.</summary>
    public sealed class PipPixelScreen : MonoBehaviour
    {
        /// <summary>
        /// Pixel (x, y) lives at index y * Width + x, and every writer drops coordinates outside
        /// these bounds.
        /// </summary>
        private const int Width = 160;
        private const int Height = 48;
        /// <summary>
        /// Glyphs are 5 columns by 7 rows, and GlyphAdvance adds one blank column, so each
        /// character at scale s takes 6 * s pixels.
        /// </summary>
        private const int GlyphHeight = 7;
        private const int GlyphAdvance = 6;
        /// <summary>
        /// Used as the left margin for readout text, as the answer's bottom row and as the answer's
        /// minimum left column.
        /// </summary>
        private const int DisplaySafeInset = 8;
        private const int CountdownTopPadding = 2;
        private const int CountdownBorder = 1;
        /// <summary>
        /// Face eyes are clamped to rows below 35, and the countdown clears and draws only in rows
        /// 36 to 47.
        /// </summary>
        private const int CountdownDividerY = 35;
        private const int SecondsPerMinute = 60;
        /// <summary>
        /// Each glitch frame draws up to five bands, each 1 to 4 rows tall, and holds the frame for
        /// 0.035 to 0.085 s of real time.
        /// </summary>
        private const int GlitchBandCount = 5;
        private const int GlitchMaximumBandHeight = 4;
        private const float GlitchMinimumPower = 0.08f;
        private const float GlitchMaximumPower = 1f;
        private const float GlitchMinimumFrameDuration = 0.035f;
        private const float GlitchMaximumFrameDuration = 0.085f;
        /// <summary>
        /// Full gaze deflection moves the eyes by 25 columns and 18 rows; GazeSmoothTime is
        /// SmoothDamp's approximate time to reach the target.
        /// </summary>
        private const float EyeHorizontalTravel = 25f;
        private const float EyeVerticalTravel = 18f;
        private const float GazeSmoothTime = 0.085f;
        /// <summary>
        /// The character at index i of alphabet is drawn with glyphs[i]; characters that are not
        /// found are skipped but still take up an advance.
        /// </summary>
        private static readonly string alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ+-×÷()√.=… :";
        /// <summary>
        /// Each entry holds ten hex digits, read as five column bytes from left to right; a set bit
        /// r lights the pixel 6 - r rows above the glyph's bottom row.
        /// </summary>
        private static readonly string[] glyphs =
        {"3E5149453E","00427F4000","4261514946","2141454B31","1814127F10","2745454539","3C4A494930","0171090503","3649494936","064949291E","7E1111117E","7F49494936","3E41414122","7F4141221C","7F49494941","7F09090901","3E4149497A","7F0808087F","00417F4100","2040413F01","7F08142241","7F40404040","7F020C027F","7F0408107F","3E4141413E","7F09090906","3E4151215E","7F09192946","4649494931","01017F0101","3F4040403F","1F2040201F","7F2018207F","6314081463","0304780403","6151494543","08083E0808","0808080808","2214081422","08082A0808","001C224100","0041221C00","1020403F01","0060600000","1414141414","4040004040","0000000000","0036360000"};

        /// <summary>Expressions available to Pip's eye display.</summary>
        public enum Mood { Happy, Curious, Worried, Surprised, Sleepy, Wink, Sad, Angry, Excited, Sleeping }

        /// <summary>
        /// Working frame that the drawing helpers write into; End only reads it, so it always holds
        /// the last drawing without the countdown.
        /// </summary>
        private readonly Color32[] buffer = new Color32[Width * Height];
        /// <summary>
        /// Scratch copy of buffer with the countdown stamped on top; it is the upload source only
        /// while the countdown is visible.
        /// </summary>
        private readonly Color32[] countdownComposite = new Color32[Width * Height];
        private Texture2D pixels;
        private Material material;
        /// <summary>
        /// -1 can never equal a clamped value, so the first SetCountdown call always applies.
        /// </summary>
        private int countdownSeconds = -1;
        private string countdownText = string.Empty;
        private bool countdownVisible;
        private readonly Color32 glow = new Color32(186, 255, 211, 255);
        /// <summary>
        /// Key of the last drawn face frame; -1 forces AnimateFace to redraw on its next call.
        /// </summary>
        private int phase = -1;
        /// <summary>
        /// gazeTarget holds the clamped input, gazeCurrent its smoothed value that AnimateFace
        /// reads, and gazeVelocity the state that SmoothDamp carries between frames.
        /// </summary>
        private Vector2 gazeTarget;
        private Vector2 gazeCurrent;
        private Vector2 gazeVelocity;
        private Mood mood;
        /// <summary>
        /// face enables per-frame redraws in Update, talking turns on the mouth pulse, and
        /// faceLayoutEnabled moves the readout's expression line from row 32 to row 27.
        /// </summary>
        private bool face;
        private bool talking;
        private bool faceLayoutEnabled;

        /// <summary>Creates the 160x48 nearest-neighbor texture.</summary>
        public void Initialize()
        {
            // The guard makes this idempotent, so each entry point can call it first; the texture
            // is RGBA32 and linear, with no mipmaps.
            if (pixels) return;
            pixels = new Texture2D(Width, Height, TextureFormat.RGBA32, false, true)
            { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            // Requires a Renderer on this GameObject; Renderer.material yields a per-renderer
            // instance, which OnDestroy destroys along with the texture.
            material = GetComponent<Renderer>().material;
            material.SetTexture("_PixelMap", pixels);
        }

        /// <summary>Sets the raster's device power level from 0 to 1.</summary>
        public void SetPowerLevel(float level)
        {
            Initialize();
            material.SetFloat("_ScreenPower", Mathf.Clamp01(level));
        }

        /// <summary>Plays a rapidly accelerating horizontal signal collapse.</summary>
        public IEnumerator GlitchPowerOff(float duration)
        {
            Initialize();
            if (material == null) yield break;
            // A duration shorter than one minimum frame still runs a single frame.
            float totalDuration = Mathf.Max(GlitchMinimumFrameDuration, duration);
            float elapsed = 0f;
            while (elapsed < totalDuration)
            {
                float progress = Mathf.Clamp01(elapsed / totalDuration);
                Begin();
                for (int band = 0; band < GlitchBandCount; band++)
                {
                    // Each band is skipped with probability progress * 0.75, so a frame thins from
                    // five bands to about 1.25 on average near the end.
                    if (UnityEngine.Random.value < progress * 0.75f) continue;
                    int top = UnityEngine.Random.Range(0, Height);
                    int thickness = UnityEngine.Random.Range(1, GlitchMaximumBandHeight + 1);
                    int left = UnityEngine.Random.Range(0, Width / 2);
                    // Random.Range's int upper bound is exclusive, so the width runs from 8 to 160
                    // - left and a band can reach the right edge but never wrap.
                    int widthSegment = UnityEngine.Random.Range(8, Width - left + 1);
                    // About 72% of bands use the glow color and the rest are white.
                    Color32 color = UnityEngine.Random.value < 0.72f
                        ? glow
                        : new Color32(255, 255, 255, 255);
                    for (int y = top; y < Mathf.Min(Height, top + thickness); y++)
                        for (int x = left; x < Mathf.Min(Width, left + widthSegment); x++)
                            PixelColor(x, y, color);
                }
                // End still stamps the countdown if it is visible.
                End();

                // The CRT power control begins to slam between on and off before the scene blacks out.
                float modulation = UnityEngine.Random.value < progress ? 0f
                    : UnityEngine.Random.Range(GlitchMinimumPower, GlitchMaximumPower);
                // Lit frames are also scaled by 1 - progress, so they fade overall; for example,
                // progress 0.5 and a draw of 0.6 give power 0.3.
                material.SetFloat("_ScreenPower", modulation * (1f - progress));
                float frameDuration = UnityEngine.Random.Range(GlitchMinimumFrameDuration, GlitchMaximumFrameDuration);
                // The realtime wait keeps the glitch running when Time.timeScale is 0; elapsed
                // adds up the requested frame durations, not measured time.
                yield return new WaitForSecondsRealtime(frameDuration);
                elapsed += frameDuration;
            }

            // The glitch ends on a blank frame, and ClearDisplay also hides the countdown and
            // stops face redraws.
            ClearDisplay();
            material.SetFloat("_ScreenPower", 0f);
        }

        /// <summary>Updates or hides the four-digit MM:SS mission countdown.</summary>
        public void SetCountdown(int remainingSeconds, bool visible)
        {
            // Negative counts display as 00:00.
            remainingSeconds = Math.Max(0, remainingSeconds);
            // Skips the texture upload when neither the value nor the visibility changed.
            if (countdownSeconds == remainingSeconds && countdownVisible == visible) return;
            countdownSeconds = remainingSeconds;
            countdownVisible = visible;
            // Formats MM:SS with invariant digits; 125 seconds gives 02:05, and 6000 seconds gives
            // the six-character 100:00, which End still centers.
            countdownText = (remainingSeconds / SecondsPerMinute).ToString("00", CultureInfo.InvariantCulture) + ":" +
                (remainingSeconds % SecondsPerMinute).ToString("00", CultureInfo.InvariantCulture);
            Initialize();
            // Calls End rather than Begin, so the current drawing stays and only the countdown
            // overlay changes.
            End();
        }

        /// <summary>Clears all eye and countdown overlays.</summary>
        public void ClearDisplay()
        {
            countdownVisible = false;
            face = false;
            talking = false;
            phase = -1;
            Begin();
            End();
        }

        /// <summary>Shows one of Pip's custom capsule-eye expressions.</summary>
        public void ShowFace(Mood expression, bool speaking = false)
        {
            Initialize();
            mood = expression;
            talking = speaking;
            face = true;
            phase = -1;
            // Draws at once instead of waiting for Update; phase was reset because mood is not
            // part of the redraw key.
            AnimateFace();
        }

        /// <summary>Reserves the operational LAB area once for the complete face composition.</summary>
        public void SetFaceLayoutEnabled(bool enabled)
        {
            faceLayoutEnabled = enabled;
            // Re-uploads the current buffer only if the texture exists; the new row takes effect
            // at the next ShowReadout call.
            if (pixels) End();
        }

        /// <summary>Supplies the smoothed iPad-relative look direction.</summary>
        public void SetGaze(Vector2 direction)
        {
            gazeTarget = new Vector2(Mathf.Clamp(direction.x, -1f, 1f), Mathf.Clamp(direction.y, -1f, 1f));
        }

        /// <summary>Lights capsule eyes progressively during power-on.</summary>
        public void ShowPowerOn(int stage)
        {
            Initialize();
            countdownVisible = false;
            face = false;
            talking = false;
            phase = -1;
            Begin();
            // Stage 1 lights the left eye, stage 2 adds the right one, and stage 3 draws taller
            // 10x18 capsules over both; stage 0 or below uploads a blank frame.
            if (stage >= 1) DrawCapsuleEye(48, 13, 8, 15);
            if (stage >= 2) DrawCapsuleEye(104, 13, 8, 15);
            if (stage >= 3)
            {
                DrawCapsuleEye(47, 11, 10, 18);
                DrawCapsuleEye(103, 11, 10, 18);
            }
            End();
        }

        /// <summary>Switches between neutral eyes and speaking mouth marks.</summary>
        public void SetTalking(bool speaking)
        {
            talking = speaking;
            // Forces the next AnimateFace call to redraw with the new mouth state.
            phase = -1;
        }

        private void Update()
        {
            // Unscaled delta time keeps the gaze moving while the game is paused.
            gazeCurrent = Vector2.SmoothDamp(
                gazeCurrent,
                gazeTarget,
                ref gazeVelocity,
                GazeSmoothTime,
                Mathf.Infinity,
                Time.unscaledDeltaTime);
            if (face) AnimateFace();
        }

        private void Pixel(int x, int y, Color32[] destination = null) { PixelColor(x, y, glow, destination); }

        private void PixelColor(int x, int y, Color32 color, Color32[] destination = null)
        {
            if (x >= 0 && x < Width && y >= 0 && y < Height) (destination ?? buffer)[y * Width + x] = color;
        }

        private void ErasePixel(int x, int y)
        {
            if (x >= 0 && x < Width && y >= 0 && y < Height) buffer[y * Width + x] = new Color32(0, 0, 0, 0);
        }

        /// <summary>
        /// Samples max(|dx|, |dy|) + 1 evenly spaced rounded points, so lines have no gaps, and
        /// stamps a weight-by-weight square toward +x and +y at each point; for example, (0,0) to
        /// (4,2) gives 5 points.
        /// </summary>
        private void Line(int x, int y, int x2, int y2, int weight = 1)
        {
            int steps = Mathf.Max(1, Mathf.Max(Mathf.Abs(x2 - x), Mathf.Abs(y2 - y)));
            for (int step = 0; step <= steps; step++)
            {
                int cx = Mathf.RoundToInt(Mathf.Lerp(x, x2, step / (float)steps));
                int cy = Mathf.RoundToInt(Mathf.Lerp(y, y2, step / (float)steps));
                for (int ox = 0; ox < weight; ox++)
                    for (int oy = 0; oy < weight; oy++)
                        Pixel(cx + ox, cy + oy);
            }
        }

        /// <summary>
        /// Every full redraw starts here, and Initialize makes sure End has a texture to upload to.
        /// </summary>
        private void Begin() { Initialize(); Array.Clear(buffer, 0, buffer.Length); }

        private void End()
        {
            Color32[] source = buffer;
            if (countdownVisible)
            {
                // Stamps a copy so that buffer keeps the unstamped drawing for later End calls,
                // such as those from SetCountdown.
                Array.Copy(buffer, countdownComposite, buffer.Length);
                // For MM:SS the container is 5 * 6 + 2 = 32 wide, left is 64 and the text starts
                // at column 65; columns 64 to 95 of rows 36 to 47 are cleared, then the digits are
                // drawn in rows 39 to 45.
                int containerWidth = countdownText.Length * GlyphAdvance + 2;
                int left = (Width - containerWidth) / 2;
                int countdownLeft = left + 1;
                int countdownBottom = 39;
                int clearLeft = Mathf.Max(0, countdownLeft - CountdownBorder);
                // Capping the width keeps the clear inside one row of the flattened array, so it
                // never spills into the next row.
                int clearWidth = Mathf.Min(Width - clearLeft, containerWidth);
                for (int row = CountdownDividerY + 1; row < Height; row++)
                    Array.Clear(countdownComposite, row * Width + clearLeft, clearWidth);
                Text(countdownText, countdownLeft, countdownBottom, 1, countdownComposite);
                source = countdownComposite;
            }

            pixels.SetPixels32(source);
            // Apply sends the pixels to the GPU, and false skips mipmap generation.
            pixels.Apply(false);
        }

        private void AnimateFace()
        {
            // A blink lasts 0.14 s out of every 4.6 s of unscaled time, except while Sleeping;
            // while talking, the mouth flips between 0 and 1 every 1/3.5 s.
            bool blink = mood != Mood.Sleeping && Time.unscaledTime % 4.6f < 0.14f;
            int mouth = talking ? Mathf.FloorToInt(Time.unscaledTime * 3.5f) % 2 : 0;
            int gazeOffsetX = Mathf.RoundToInt(gazeCurrent.x * EyeHorizontalTravel);
            int gazeOffsetY = Mathf.RoundToInt(gazeCurrent.y * EyeVerticalTravel);
            // Packs the visible state into one key: gazeOffsetY + 20 stays in 2..38 and
            // gazeOffsetX + 25 in 0..50, so the fields never overlap; no blink, mouth 1 and
            // offsets (3, -2) give 1000000 + 28 * 40 + 18 = 1001138.
            int next = (blink ? 10000000 : 0) + mouth * 1000000 +
                (gazeOffsetX + 25) * 40 + gazeOffsetY + 20;
            // Skips the clear and upload while nothing visible has changed.
            if (next == phase) return;
            phase = next;
            Begin();
            for (int eye = 0; eye < 2; eye++)
            {
                // Eyes rest at columns 46 and 98; Surprised and Excited eyes are one column wider.
                int baseX = 46 + eye * 52;
                int width = mood == Mood.Surprised || mood == Mood.Excited ? 15 : 14;
                int x = Mathf.Clamp(baseX + gazeOffsetX, 6, Width - width - 6);
                int y = 7;
                int height = 19;
                // Sets the capsule height per mood; moods that are not listed keep 19.
                switch (mood)
                {
                    case Mood.Curious: height = 20; break;
                    case Mood.Worried:
                    case Mood.Sad:
                        height = 18;
                        break;
                    case Mood.Surprised:
                        width = 15;
                        height = 23;
                        break;
                    case Mood.Sleepy: height = 9; break;
                    case Mood.Wink:
                    case Mood.Sleeping:
                        height = 19;
                        break;
                    case Mood.Angry: height = 13; break;
                    case Mood.Excited:
                        width = 15;
                        height = 22;
                        break;
                }

                x = Mathf.Clamp(baseX + gazeOffsetX, 6, Width - width - 6);
                // Centers the eye in rows 0 to 34, adds the gaze offset and clamps it so that one
                // row stays clear at each end; height 19 gives (35 - 19) / 2 = 8 within the range
                // 1..15.
                y = Mathf.Clamp((CountdownDividerY - height) / 2 + gazeOffsetY, 1, CountdownDividerY - height - 1);
                // The talking pulse adds one row and moves the start down one, so the eye
                // stretches by one row toward row 0.
                if (talking && mouth == 1 && mood != Mood.Sleepy && mood != Mood.Sleeping)
                {
                    height++;
                    y -= 1;
                }
                // Sleeping, a blink and the second eye of a Wink draw as a chevron five rows up
                // instead of as a capsule.
                if (mood == Mood.Sleeping || blink || (mood == Mood.Wink && eye == 1))
                    DrawClosedEye(x, y + 5, width);
                else
                {
                    DrawCapsuleEye(x, y, width, height);
                    // Mood marks sit 3 to 7 rows beyond the eye's highest row, with the same slant
                    // on both eyes.
                    if (mood == Mood.Worried) Line(x - 2, y + height + 3, x + width / 2, y + height + 7);
                    else if (mood == Mood.Sad) Line(x - 2, y + height + 7, x + width / 2, y + height + 3);
                    else if (mood == Mood.Angry) Line(x - 3, y + height + 7, x + width + 2, y + height + 3);
                    else if (mood == Mood.Surprised) Line(x + 2, y + height + 4, x + width - 2, y + height + 4);
                    if (mood == Mood.Excited)
                    {
                        // Excited adds a five-by-five plus sign outside each eye, to the left of
                        // the left eye and to the right of the right eye.
                        int side = eye == 0 ? x - 5 : x + width + 3;
                        Line(side, y + height / 2, side, y + height / 2 + 4);
                        Line(side - 2, y + height / 2 + 2, side + 2, y + height / 2 + 2);
                    }
                }
            }
            End();
        }

        private void DrawCapsuleEye(int x, int y, int width, int height)
        {
            // The first and last radius rows are inset to a circular profile, and the middle rows
            // are full width; with width 14 the radius is 7, and row 0 has offset 6.5, horizontal
            // floor(sqrt(49 - 42.25)) = 2 and inset 5, so columns 5 to 8 light.
            int radius = width / 2;
            for (int row = 0; row < height; row++)
            {
                float offset = 0f;
                if (row < radius) offset = radius - row - 0.5f;
                else if (row >= height - radius) offset = row - (height - radius) + 0.5f;
                int inset = 0;
                if (offset > 0f)
                {
                    float horizontal = Mathf.Sqrt(Mathf.Max(0f, radius * radius - offset * offset));
                    inset = Mathf.Max(0, radius - Mathf.FloorToInt(horizontal));
                }
                for (int column = inset; column < width - inset; column++) Pixel(x + column, y + row);
            }
        }

        /// <summary>
        /// Forms a chevron of two 2-pixel-thick lines that run from the outer columns at row y + 3
        /// to the middle column at row y.
        /// </summary>
        private void DrawClosedEye(int x, int y, int width)
        {
            int middle = x + width / 2;
            Line(x, y + 3, middle, y, 2);
            Line(middle, y, x + width, y + 3, 2);
        }

        /// <summary>Draws a five-node telemetry trace into Pip's eye.</summary>
        public void ShowRouting(int targetMask, int stages)
        {
            // Leaving face mode stops Update from overwriting the trace.
            face = false;
            Begin();
            for (int lane = 0; lane < 3; lane++)
            {
                // Lanes start at columns 9, 58 and 107; if a lane's bit in targetMask is set, its
                // detour goes to row 32, otherwise to row 14, and bits above 2 are ignored.
                int left = 9 + lane * 49;
                int targetY = (targetMask & (1 << lane)) != 0 ? 32 : 14;
                Line(left, 23, left + 8, 23, 2);
                Line(left + 8, 23, left + 8, targetY, 2);
                Line(left + 8, targetY, left + 23, targetY, 2);
                Line(left + 23, targetY, left + 23, 23, 2);
                Line(left + 23, 23, left + 36, 23, 2);
                // Lanes with an index below stages get a marker bar at row 5, so stages of 3 or
                // more mark all three.
                if (lane < stages) Line(left + 12, 5, left + 24, 5, 2);
            }
            End();
        }

        /// <summary>Shows the math search status and current numeric answer.</summary>
        public void ShowReadout(string expression, string result)
        {
            face = false;
            Begin();
            int valueY = faceLayoutEnabled ? 27 : 32;
            Text(expression, DisplaySafeInset, valueY, 1);
            // Answers of 12 characters or fewer draw at double scale, right-aligned at column 152,
            // and never further left than the safe inset.
            int answerScale = result.Length <= 12 ? 2 : 1;
            // For example, "3.14" at scale 2 starts at 152 - 4 * 12 = 104, and a 20-character
            // answer at scale 1 starts at 152 - 120 = 32.
            Text(result, Mathf.Max(DisplaySafeInset, 152 - result.Length * GlyphAdvance * answerScale),
                DisplaySafeInset, answerScale);
            End();
        }

        private void Text(string value, int left, int bottom, int scale, Color32[] destination = null)
        {
            // Null becomes empty, text is upper-cased because the alphabet has only capitals, and
            // the minus sign is mapped to the hyphen.
            value = (value ?? string.Empty).ToUpperInvariant().Replace('-', '-').Replace('−', '-');
            // The 144-pixel budget allows 24 characters at scale 1 and 12 at scale 2; longer text
            // keeps its tail after an ellipsis, so 30 characters at scale 1 become "…" plus the
            // last 23.
            int visible = 144 / (GlyphAdvance * scale);
            if (value.Length > visible) value = "…" + value.Substring(value.Length - visible + 1);
            foreach (char c in value)
            {
                int index = alphabet.IndexOf(c);
                if (index >= 0)
                {
                    string glyph = glyphs[index];
                    for (int column = 0; column < 5; column++)
                    {
                        // Parses the column byte from two hex digits; each lit bit becomes a
                        // scale-by-scale block.
                        int bits = Convert.ToByte(glyph.Substring(column * 2, 2), 16);
                        for (int row = 0; row < GlyphHeight; row++)
                            if ((bits & (1 << row)) != 0)
                                for (int ox = 0; ox < scale; ox++)
                                    for (int oy = 0; oy < scale; oy++)
                                        Pixel(left + column * scale + ox, bottom + (GlyphHeight - 1 - row) * scale + oy,
                                            destination);
                    }
                }
                // The advance also applies to unknown characters, so they leave a blank gap.
                left += GlyphAdvance * scale;
            }
        }

        private void OnDestroy()
        {
            if (pixels) Destroy(pixels);
            if (material) Destroy(material);
        }
    }
}
