/*
 * Checks two static helpers of Results on small in-memory bitmaps: CheckForAnyBits, which must
 * find any pixel with nonzero alpha, and ChangeDPI, which must resample a page to a new
 * resolution.
 */
using System.Drawing;
using PridaLor.DeltaPDF.GUI;
using Xunit;

namespace PridaLor.DeltaPDF.Tests
{
    /// <summary>
    /// The bitmap checks Standalone uses when it saves results.
    /// </summary>
    public class ResultsTests
    {
        [Fact]
        public void OnlyANonTransparentPixelCountsAsBits()
        {
            // A new Bitmap is 32-bit ARGB with every pixel zero, so it starts fully transparent.
            using (var layer = new Bitmap(20, 10))
            {
                Assert.False(Results.CheckForAnyBits(layer));
                // Alpha 1 is the faintest non-transparent value, and the last row and column force
                // the scan to reach the end.
                layer.SetPixel(19, 9, Color.FromArgb(1, 0, 0, 0));
                Assert.True(Results.CheckForAnyBits(layer));
            }
        }

        [Fact]
        public void ChangeDPIResamplesToTheNewResolution()
        {
            using (var page = new Bitmap(200, 100))
            {
                page.SetResolution(300, 300);
                using (var g = Graphics.FromImage(page))
                {
                    g.Clear(Color.White);
                    g.FillRectangle(Brushes.Black, 0, 0, 100, 100);
                }
                // Going from 300 to 150 dpi halves each side: 200 by 100 becomes 100 by 50, and
                // the square over 0–100 now covers 0–50, so (25,25) is black and (75,25) white.
                using (var changed = Results.ChangeDPI(page, 150))
                {
                    Assert.Equal(new Size(100, 50), changed.Size);
                    Assert.Equal(150, changed.HorizontalResolution);
                    Assert.Equal(Color.Black.ToArgb(), changed.GetPixel(25, 25).ToArgb());
                    Assert.Equal(Color.White.ToArgb(), changed.GetPixel(75, 25).ToArgb());
                }
            }
        }
    }
}
