using System.Drawing;
using System.Drawing.Drawing2D;

namespace PridaLor.DeltaPDF.GUI
{
    /// <summary>
    /// Bitmap checks used when results are saved. No WPF type, so it loads wherever Standalone
    /// does.
    /// </summary>
    public static class Results
    {
        /// <summary>
        /// True when any pixel is not fully transparent.
        /// </summary>
        public static bool CheckForAnyBits(Bitmap bitmap)
        {
            using (var locked = new LockBitmap(bitmap))
            {
                for (int y = 0; y < bitmap.Height; ++y)
                {
                    for (int x = 0; x < bitmap.Width; ++x)
                    {
                        if (locked.GetPixel(x, y).A != 0) return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// A new bitmap of the same picture resampled from the bitmap's own resolution to dpi.
        /// </summary>
        public static Bitmap ChangeDPI(Bitmap bitmap, int dpi)
        {
            int width = (int)System.Math.Round(bitmap.Width * dpi / bitmap.HorizontalResolution);
            int height = (int)System.Math.Round(bitmap.Height * dpi / bitmap.VerticalResolution);
            var resampled = new Bitmap(width, height);
            resampled.SetResolution(dpi, dpi);
            using (var g = Graphics.FromImage(resampled))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(bitmap, 0, 0, width, height);
            }
            return resampled;
        }
    }
}
