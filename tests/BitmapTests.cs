/*
 * Fills small 24 bpp bitmaps with SetPixel, runs cBitmap.ReplaceColor in a chosen match mode over
 * a rectangle, and reads the pixels back to check which ones changed. The cases cover every pixel
 * across padded rows, a rectangle that starts below the first row, and the hue and saturation
 * modes that carry the matched pixel's brightness into the new colour.
 */
using SupportLibrary.Bitmap;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using Xunit;

namespace Tests
{
    public class BitmapTests
    {
        static Bitmap Filled(int width, int height, PixelFormat format, Color color)
        {
            // Bitmaps are built pixel by pixel so each case starts from a known colour in the
            // requested pixel format.
            Bitmap bitmap = new Bitmap(width, height, format);
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    bitmap.SetPixel(x, y, color);
                }
            }
            return bitmap;
        }

        // A 24 bpp row of two pixels is 6 bytes padded to 8, so each row must start anew.
        [Fact]
        public void ReplaceColorReachesEveryPixelOfA24BppBitmapWithRowPadding()
        {
            using (Bitmap bitmap = Filled(2, 2, PixelFormat.Format24bppRgb, Color.FromArgb(255, 0, 0)))
            {
                cBitmap.ReplaceColor(bitmap, cBitmap.eFindColorMode.EXACT_RGB_MATCH, Color.FromArgb(255, 0, 0), Color.FromArgb(0, 0, 255), new Rectangle(0, 0, 2, 2));
                foreach (Point p in new[] { new Point(0, 0), new Point(1, 0), new Point(0, 1), new Point(1, 1) })
                {
                    Assert.Equal(Color.FromArgb(0, 0, 255).ToArgb(), bitmap.GetPixel(p.X, p.Y).ToArgb());
                }
            }
            using (Bitmap bitmap = Filled(2, 2, PixelFormat.Format24bppRgb, Color.FromArgb(0, 0, 0)))
            {
                // The rectangle covers only pixel (0, 1), so the pixel to its right and the one
                // above must stay black; this checks that both the start row and the width are
                // kept.
                cBitmap.ReplaceColor(bitmap, cBitmap.eFindColorMode.EXACT_RGB_MATCH, Color.FromArgb(0, 0, 0), Color.FromArgb(0, 255, 0), new Rectangle(0, 1, 1, 1));
                Assert.Equal(Color.FromArgb(0, 255, 0).ToArgb(), bitmap.GetPixel(0, 1).ToArgb());
                Assert.Equal(Color.FromArgb(0, 0, 0).ToArgb(), bitmap.GetPixel(1, 1).ToArgb());
                Assert.Equal(Color.FromArgb(0, 0, 0).ToArgb(), bitmap.GetPixel(0, 0).ToArgb());
            }
        }

        // Pure red matches red's hue and saturation; the new colour takes the brightness that
        // each mode reads from the pixel: its brightness (0.5), its red (1), green (0) or blue (0).
        // The 24 bpp rows of two pixels carry padding, so the second row must be found anew.
        [Fact]
        public void HueSaturationModesKeepThePixelsBrightness()
        {
            // Each mode is paired with the colour that red should become; 0.5 of 255 is 127.5,
            // which the expected value takes as 127.
            var expected = new[]
            {
                Tuple.Create(cBitmap.eFindColorMode.HUE_SAT_MATCH, Color.FromArgb(0, 0, 127)),
                Tuple.Create(cBitmap.eFindColorMode.HUE_SAT_MATCH_R_BRIGHTNESS, Color.FromArgb(0, 0, 255)),
                Tuple.Create(cBitmap.eFindColorMode.HUE_SAT_MATCH_G_BRIGHTNESS, Color.FromArgb(0, 0, 0)),
                Tuple.Create(cBitmap.eFindColorMode.HUE_SAT_MATCH_B_BRIGHTNESS, Color.FromArgb(0, 0, 0)),
            };
            foreach (var mode in expected)
            {
                // Each mode gets a fresh bitmap, since ReplaceColor changes the bitmap in place.
                using (Bitmap bitmap = Filled(2, 2, PixelFormat.Format24bppRgb, Color.FromArgb(255, 0, 0)))
                {
                    // The green pixel has another hue, so it must be left untouched in every mode.
                    bitmap.SetPixel(1, 0, Color.FromArgb(0, 255, 0));
                    cBitmap.ReplaceColor(bitmap, mode.Item1, Color.FromArgb(255, 0, 0), Color.FromArgb(0, 0, 255), new Rectangle(0, 0, 2, 2));
                    Assert.Equal(mode.Item2.ToArgb(), bitmap.GetPixel(0, 0).ToArgb());
                    Assert.Equal(mode.Item2.ToArgb(), bitmap.GetPixel(1, 1).ToArgb());
                    Assert.Equal(Color.FromArgb(0, 255, 0).ToArgb(), bitmap.GetPixel(1, 0).ToArgb());
                }
            }
        }
    }
}
