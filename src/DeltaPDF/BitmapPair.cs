using System;
using System.Drawing;

namespace PridaLor.DeltaPDF
{
    /// <summary>
    /// Two bitmaps that travel together, such as a page's 1-bit render and its colour render.
    /// Disposing the pair disposes the bitmaps it still holds; a holder that takes them over
    /// clears them here first.
    /// </summary>
    public class BitmapPair : IDisposable
    {
        public Bitmap Bitmap1 { get; set; }

        public Bitmap Bitmap2 { get; set; }

        public BitmapPair(Bitmap bitmap1, Bitmap bitmap2)
        {
            Bitmap1 = bitmap1;
            Bitmap2 = bitmap2;
        }

        public void Dispose()
        {
            Bitmap1?.Dispose();
            Bitmap2?.Dispose();
            Bitmap1 = null;
            Bitmap2 = null;
        }
    }
}
