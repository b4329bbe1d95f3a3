/*
 * Replaces colours inside a rectangle of a GDI+ bitmap by writing straight into its locked pixel
 * memory. ReplaceColor picks one of five routines by mode. One matches the blue, green and red
 * bytes exactly and copies the replacement's colour bytes. The other four match by hue and
 * saturation and write the replacement scaled, through AdjustBrightness, to a brightness taken
 * from each matched pixel. Each routine locks the whole bitmap in its own format, walks it pixel
 * by pixel in blue, green, red, alpha byte order, and unlocks it; formats under three bytes per
 * pixel are left unchanged.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Drawing.Imaging;

namespace SupportLibrary.Bitmap
{
    public static class cBitmap
    {
        /// <summary>
        /// Selects the routine in ReplaceColor. The choices are exact RGB, hue and saturation with
        /// HSL brightness, or hue and saturation with the red, green or blue channel over 255 as
        /// the brightness. A value outside these five does nothing.
        /// </summary>
        public enum eFindColorMode
        {
            EXACT_RGB_MATCH = 0,
            HUE_SAT_MATCH = 1,
            HUE_SAT_MATCH_R_BRIGHTNESS = 2,
            HUE_SAT_MATCH_G_BRIGHTNESS = 3,
            HUE_SAT_MATCH_B_BRIGHTNESS = 4,
        }

        /// <summary>
        /// Scales the replacement colour c1 by factor and takes alpha from the pixel it replaces.
        /// Colour channels are multiplied and capped at 255. Alpha is worked as transparency, 255 -
        /// A, which is scaled too, turned back into opacity and multiplied by org_alpha / 255.
        /// Example: c1 = (A 255, R 200, G 100, B 0) with factor 0.5 and org_alpha 128 gives (128,
        /// 100, 50, 0). If c1.A is 100 instead, transparency 155 scales to 77 and opacity becomes
        /// 178, so the result alpha is 178 * 128 / 255 = 89.
        /// </summary>
        private static Color AdjustBrightness(Color c1, float factor, int org_alpha)
        {
            int non_alpha = 255 - c1.A;
            float tmp_A = non_alpha * factor > 255f ? 255f : non_alpha * factor;
            float tmp_R = c1.R * factor > 255f ? 255f : c1.R * factor;
            float tmp_G = c1.G * factor > 255f ? 255f : c1.G * factor;
            float tmp_B = c1.B * factor > 255f ? 255f : c1.B * factor;
            
            return Color.FromArgb(((255 - (int)tmp_A) * org_alpha) / 255, (int)tmp_R, (int)tmp_G, (int)tmp_B);
        }

        /// <summary>
        /// Dispatches on mode and returns once the chosen routine has unlocked the bitmap.
        /// </summary>
        public static void ReplaceColor(System.Drawing.Bitmap bitmap, eFindColorMode mode, Color find_color, Color replace_color, Rectangle replace_clip)
        {
            switch (mode)
            {
                case eFindColorMode.EXACT_RGB_MATCH:
                    {
                        ReplaceColorUnsafe(bitmap, find_color, replace_color, replace_clip);
                    }
                    break;
                case eFindColorMode.HUE_SAT_MATCH:
                    {
                        ReplaceColorUnsafe2(bitmap, find_color, replace_color, replace_clip);
                    }
                    break;
                case eFindColorMode.HUE_SAT_MATCH_R_BRIGHTNESS:
                    {
                        ReplaceColorUnsafe2Red(bitmap, find_color, replace_color, replace_clip);
                    }
                    break;
                case eFindColorMode.HUE_SAT_MATCH_G_BRIGHTNESS:
                    {
                        ReplaceColorUnsafe2Green(bitmap, find_color, replace_color, replace_clip);
                    }
                    break;
                case eFindColorMode.HUE_SAT_MATCH_B_BRIGHTNESS:
                    {
                        ReplaceColorUnsafe2Blue(bitmap, find_color, replace_color, replace_clip);
                    }
                    break;
            }
        }

        /// <summary>
        /// Exact match: a pixel in the clip whose blue, green and red bytes all equal
        /// originalColor's gets the replacement's blue, green and red bytes. Alpha takes no part in
        /// the match and is never written, so a 32-bit pixel keeps its own alpha. Example: with
        /// find (R 255, G 0, B 0) and replace (R 0, G 0, B 255), a pixel (A 40, R 255, G 0, B 0)
        /// becomes (A 40, R 0, G 0, B 255).
        /// </summary>
        public static unsafe void ReplaceColorUnsafe(System.Drawing.Bitmap bitmap, System.Drawing.Color originalColor, System.Drawing.Color replacementColor, Rectangle replace_clip)
        {
            byte[] _orgColor = new byte[] { originalColor.B, originalColor.G, originalColor.R, originalColor.A };
            byte[] _replacementColor = new byte[] { replacementColor.B, replacementColor.G, replacementColor.R, replacementColor.A };
            // Locking in the bitmap's own format gives the bytes as stored. data.Stride can exceed
            // Width times bytes per pixel because rows can be padded.
            BitmapData data = bitmap.LockBits(new Rectangle(Point.Empty, bitmap.Size), ImageLockMode.ReadWrite, bitmap.PixelFormat);
            // Bytes per pixel: 24-bit formats give 3 and 32-bit formats give 4. Formats under 24
            // bits give less than 3 and skip the loop.
            int bppModifier = Image.GetPixelFormatSize(data.PixelFormat) / 8;
            if (bppModifier >= 3)
            {
                byte* scan0 = (byte*)(data.Scan0.ToPointer());
                byte* end = scan0 + data.Stride * data.Height;
                int currentX = 0;
                int currentY = 0;
                byte* curStart = scan0;
                while (curStart < end)
                {
                    // Position comes from the byte offset: column from offset within a stride, row
                    // from offset divided by stride. After the last pixel of a row the step goes to
                    // the next row's start, over the padding bytes.
                    currentX = ((int)(curStart - scan0)) % data.Stride / bppModifier;
                    currentY = ((int)(curStart - scan0)) / data.Stride;
                    // Rectangle.Contains includes the left and top edges but excludes X + Width
                    // and Y + Height, so a clip of (10, 10, 5, 5) covers columns and rows 10 to
                    // 14.
                    if (replace_clip.Contains(currentX, currentY) == true)
                    {
                        bool is_equal = true;
                        // Only indexes 0 to 2 (blue, green and red) are compared, matching the
                        // byte order of the locked data.
                        for (int i = 0; i < 3; i++)
                        {
                            if (curStart[i] != _orgColor[i])
                            {
                                is_equal = false;
                                break;
                            }
                        }
                        if (is_equal)
                        {
                            for (int i = 0; i < 3; i++)
                            {
                                curStart[i] = _replacementColor[i];
                            }
                        }
                    }
                    curStart = (currentX + 1 < data.Width) ? curStart + bppModifier : scan0 + (currentY + 1) * data.Stride;
                }
            }
            bitmap.UnlockBits(data);
        }

        /// <summary>
        /// Hue and saturation match. Walks pixels as ReplaceColorUnsafe does. Where a pixel's hue
        /// and saturation equal the target's, it writes the replacement scaled by the pixel's HSL
        /// brightness, so the shading carries over. Example: a pixel (R 255, G 0, B 0) has
        /// brightness 0.5, so the replacement (R 0, G 0, B 200) is written as (R 0, G 0, B 100).
        /// Every grey from black to white has hue 0 and saturation 0, so a grey target matches all
        /// greys.
        /// </summary>
        public static unsafe void ReplaceColorUnsafe2(System.Drawing.Bitmap bitmap, Color originalColor, Color replacementColor, Rectangle replace_clip)
        {
            float target_hue = originalColor.GetHue();
            float target_sat = originalColor.GetSaturation();

            BitmapData data = bitmap.LockBits
            (
                new Rectangle(Point.Empty, bitmap.Size), ImageLockMode.ReadWrite, bitmap.PixelFormat
            );
            int bppModifier = Image.GetPixelFormatSize(data.PixelFormat) / 8;
            if (bppModifier >= 3)
            {
                byte* scan0 = (byte*)(data.Scan0.ToPointer());
                byte* end = scan0 + data.Stride * data.Height;

                int currentX = 0;             
                int currentY = 0;

                byte* curStart = scan0;
                while (curStart < end)
                {
                    currentX = ((int)(curStart - scan0)) % data.Stride / bppModifier;
                    currentY = ((int)(curStart - scan0)) / data.Stride;

                    if (replace_clip.Contains(currentX, currentY) == true)
                    {
                        Color from_pixel = Color.Black;
                        // A 3-byte pixel has no alpha byte, so it is read as opaque. A 4-byte
                        // pixel takes its alpha from byte 3.
                        if (bppModifier == 3)
                        {
                            from_pixel = Color.FromArgb(curStart[2], curStart[1], curStart[0]);
                        }
                        else
                        {
                            from_pixel = Color.FromArgb(curStart[3], curStart[2], curStart[1], curStart[0]);
                        }

                        // Exact float comparison with no tolerance: a pixel matches only when its
                        // hue and saturation compute to the same values as the target's.
                        if (from_pixel.GetHue() == target_hue && from_pixel.GetSaturation() == target_sat)
                        {
                            float brightness = from_pixel.GetBrightness();
                            Color tmp = AdjustBrightness(replacementColor, brightness, from_pixel.A);
                            curStart[0] = tmp.B;
                            curStart[1] = tmp.G;
                            curStart[2] = tmp.R;
                            // Alpha is written back only when the format stores it.
                            if (bppModifier == 4)
                            {
                                curStart[3] = tmp.A;
                            }
                        }
                    }
                    curStart = (currentX + 1 < data.Width) ? curStart + bppModifier : scan0 + (currentY + 1) * data.Stride;
                }
            }
            bitmap.UnlockBits(data);
        }

        /// <summary>
        /// Same as ReplaceColorUnsafe2, but the brightness factor is the pixel's red byte over 255.
        /// For a pure red target, every pixel (k, 0, 0) with k above 0 has hue 0 and saturation 1,
        /// so it matches. The replacement is then scaled by k / 255, where HSL brightness would
        /// give k / 510.
        /// </summary>
        public static unsafe void ReplaceColorUnsafe2Red(System.Drawing.Bitmap bitmap, Color originalColor, Color replacementColor, Rectangle replace_clip)
        {
            float target_hue = originalColor.GetHue();
            float target_sat = originalColor.GetSaturation();

            BitmapData data = bitmap.LockBits
            (
                new Rectangle(Point.Empty, bitmap.Size), ImageLockMode.ReadWrite, bitmap.PixelFormat
            );
            int bppModifier = Image.GetPixelFormatSize(data.PixelFormat) / 8;
            if (bppModifier >= 3)
            {
                byte* scan0 = (byte*)(data.Scan0.ToPointer());
                byte* end = scan0 + data.Stride * data.Height;

                int currentX = 0;
                int currentY = 0;

                byte* curStart = scan0;
                while (curStart < end)
                {
                    currentX = ((int)(curStart - scan0)) % data.Stride / bppModifier;
                    currentY = ((int)(curStart - scan0)) / data.Stride;

                    if (replace_clip.Contains(currentX, currentY) == true)
                    {
                        Color from_pixel = Color.Black;
                        if (bppModifier == 3)
                        {
                            from_pixel = Color.FromArgb(curStart[2], curStart[1], curStart[0]);
                        }
                        else
                        {
                            from_pixel = Color.FromArgb(curStart[3], curStart[2], curStart[1], curStart[0]);
                        }

                        if (from_pixel.GetHue() == target_hue && from_pixel.GetSaturation() == target_sat)
                        {
                            float brightness = from_pixel.R / 255.0f;
                            Color tmp = AdjustBrightness(replacementColor, brightness, from_pixel.A);
                            curStart[0] = tmp.B;
                            curStart[1] = tmp.G;
                            curStart[2] = tmp.R;
                            if (bppModifier == 4)
                            {
                                curStart[3] = tmp.A;
                            }
                        }
                    }
                    curStart = (currentX + 1 < data.Width) ? curStart + bppModifier : scan0 + (currentY + 1) * data.Stride;
                }
            }
            bitmap.UnlockBits(data);
        }

        /// <summary>
        /// Same as ReplaceColorUnsafe2, with the pixel's green byte over 255 as the brightness
        /// factor. For a green target, a pixel (0, 51, 0) scales the replacement's colour channels
        /// to about a fifth.
        /// </summary>
        public static unsafe void ReplaceColorUnsafe2Green(System.Drawing.Bitmap bitmap, Color originalColor, Color replacementColor, Rectangle replace_clip)
        {
            float target_hue = originalColor.GetHue();
            float target_sat = originalColor.GetSaturation();

            BitmapData data = bitmap.LockBits
            (
                new Rectangle(Point.Empty, bitmap.Size), ImageLockMode.ReadWrite, bitmap.PixelFormat
            );
            int bppModifier = Image.GetPixelFormatSize(data.PixelFormat) / 8;
            if (bppModifier >= 3)
            {
                byte* scan0 = (byte*)(data.Scan0.ToPointer());
                byte* end = scan0 + data.Stride * data.Height;

                int currentX = 0;
                int currentY = 0;

                byte* curStart = scan0;
                while (curStart < end)
                {
                    currentX = ((int)(curStart - scan0)) % data.Stride / bppModifier;
                    currentY = ((int)(curStart - scan0)) / data.Stride;

                    if (replace_clip.Contains(currentX, currentY) == true)
                    {
                        Color from_pixel = Color.Black;
                        if (bppModifier == 3)
                        {
                            from_pixel = Color.FromArgb(curStart[2], curStart[1], curStart[0]);
                        }
                        else
                        {
                            from_pixel = Color.FromArgb(curStart[3], curStart[2], curStart[1], curStart[0]);
                        }

                        if (from_pixel.GetHue() == target_hue && from_pixel.GetSaturation() == target_sat)
                        {
                            float brightness = from_pixel.G / 255.0f;
                            Color tmp = AdjustBrightness(replacementColor, brightness, from_pixel.A);
                            curStart[0] = tmp.B;
                            curStart[1] = tmp.G;
                            curStart[2] = tmp.R;
                            if (bppModifier == 4)
                            {
                                curStart[3] = tmp.A;
                            }
                        }
                    }
                    curStart = (currentX + 1 < data.Width) ? curStart + bppModifier : scan0 + (currentY + 1) * data.Stride;
                }
            }
            bitmap.UnlockBits(data);
        }

        /// <summary>
        /// Same as ReplaceColorUnsafe2, with the pixel's blue byte over 255 as the factor. That
        /// factor never exceeds 1, so the replacement's colour channels are only ever scaled down.
        /// </summary>
        public static unsafe void ReplaceColorUnsafe2Blue(System.Drawing.Bitmap bitmap, Color originalColor, Color replacementColor, Rectangle replace_clip)
        {
            float target_hue = originalColor.GetHue();
            float target_sat = originalColor.GetSaturation();

            BitmapData data = bitmap.LockBits
            (
                new Rectangle(Point.Empty, bitmap.Size), ImageLockMode.ReadWrite, bitmap.PixelFormat
            );
            int bppModifier = Image.GetPixelFormatSize(data.PixelFormat) / 8;
            if (bppModifier >= 3)
            {
                byte* scan0 = (byte*)(data.Scan0.ToPointer());
                byte* end = scan0 + data.Stride * data.Height;

                int currentX = 0;
                int currentY = 0;

                byte* curStart = scan0;
                while (curStart < end)
                {
                    currentX = ((int)(curStart - scan0)) % data.Stride / bppModifier;
                    currentY = ((int)(curStart - scan0)) / data.Stride;

                    if (replace_clip.Contains(currentX, currentY) == true)
                    {
                        Color from_pixel = Color.Black;
                        if (bppModifier == 3)
                        {
                            from_pixel = Color.FromArgb(curStart[2], curStart[1], curStart[0]);
                        }
                        else
                        {
                            from_pixel = Color.FromArgb(curStart[3], curStart[2], curStart[1], curStart[0]);
                        }

                        if (from_pixel.GetHue() == target_hue && from_pixel.GetSaturation() == target_sat)
                        {
                            float brightness = from_pixel.B / 255.0f;
                            Color tmp = AdjustBrightness(replacementColor, brightness, from_pixel.A);
                            curStart[0] = tmp.B;
                            curStart[1] = tmp.G;
                            curStart[2] = tmp.R;
                            if (bppModifier == 4)
                            {
                                curStart[3] = tmp.A;
                            }
                        }
                    }
                    curStart = (currentX + 1 < data.Width) ? curStart + bppModifier : scan0 + (currentY + 1) * data.Stride;
                }
            }
            bitmap.UnlockBits(data);
        }    
    }
}
