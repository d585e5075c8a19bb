// Stand-in for WriteableBitmapEx (not served): pixel helpers on a 32-bit (Bgra32, Pbgra32, Bgr32) WriteableBitmap.
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;

namespace System.Windows.Media.Imaging
{
    /// <summary>
    /// Reads and writes the back buffer directly. Each method takes its own Lock (WPF counts
    /// nested locks, so a caller's Lock stays in force) and marks what it wrote dirty. Pixels
    /// outside the bitmap read as transparent and are not written.
    /// </summary>
    public static class WriteableBitmapExtensions
    {
        public enum BlendMode
        {
            /// <summary>The source pixels replace the destination pixels.</summary>
            None
        }

        public static Color GetPixel(this WriteableBitmap bmp, int x, int y)
        {
            if (bmp.Format.BitsPerPixel != 32) throw new NotSupportedException("Only 32-bit pixel formats are supported.");
            if (x < 0 || y < 0 || x >= bmp.PixelWidth || y >= bmp.PixelHeight) return Colors.Transparent;
            bmp.Lock();
            var c = Marshal.ReadInt32(bmp.BackBuffer, y * bmp.BackBufferStride + x * 4);
            bmp.Unlock();
            byte a = bmp.Format == PixelFormats.Bgr32 ? (byte)255 : (byte)(c >> 24);
            byte r = (byte)(c >> 16), g = (byte)(c >> 8), b = (byte)c;
            if (bmp.Format == PixelFormats.Pbgra32)
            {
                if (a == 0) return Color.FromArgb(0, 0, 0, 0);
                r = (byte)Math.Min(255, r * 255 / a);
                g = (byte)Math.Min(255, g * 255 / a);
                b = (byte)Math.Min(255, b * 255 / a);
            }
            return Color.FromArgb(a, r, g, b);
        }

        public static void SetPixel(this WriteableBitmap bmp, int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= bmp.PixelWidth || y >= bmp.PixelHeight) return;
            bmp.Lock();
            Marshal.WriteInt32(bmp.BackBuffer, y * bmp.BackBufferStride + x * 4, ToPixel(bmp, color));
            bmp.AddDirtyRect(new Int32Rect(x, y, 1, 1));
            bmp.Unlock();
        }

        public static void Clear(this WriteableBitmap bmp, Color color)
        {
            FillRows(bmp, color, 0, bmp.PixelHeight - 1, y => Tuple.Create(0, bmp.PixelWidth - 1));
        }

        /// <summary>
        /// Fills the ellipse with centre (xc, yc) and radii xr, yr. Radius 0 fills the centre
        /// pixel only; a negative radius fills nothing.
        /// </summary>
        public static void FillEllipseCentered(this WriteableBitmap bmp, int xc, int yc, int xr, int yr, Color color)
        {
            if (xr < 0 || yr < 0) return;
            FillRows(bmp, color, yc - yr, yc + yr, y =>
            {
                var dy = (double)(y - yc);
                var half = yr == 0 ? xr : (int)(xr * Math.Sqrt(Math.Max(0.0, 1.0 - dy * dy / ((double)yr * yr))));
                return Tuple.Create(xc - half, xc + half);
            });
        }

        /// <summary>
        /// Copies the source rectangle of source into destRect of bmp, scaled by nearest pixel
        /// when the sizes differ. Raw pixels are copied, so both bitmaps should share a format.
        /// </summary>
        public static void Blit(this WriteableBitmap bmp, Rect destRect, WriteableBitmap source, Rect sourceRect, BlendMode blendMode)
        {
            int dx0 = (int)destRect.X, dy0 = (int)destRect.Y, dw = (int)destRect.Width, dh = (int)destRect.Height;
            int sx0 = (int)sourceRect.X, sy0 = (int)sourceRect.Y, sw = (int)sourceRect.Width, sh = (int)sourceRect.Height;
            if (dw <= 0 || dh <= 0 || sw <= 0 || sh <= 0) return;
            int left = Math.Max(0, dx0), right = Math.Min(bmp.PixelWidth, dx0 + dw);
            int top = Math.Max(0, dy0), bottom = Math.Min(bmp.PixelHeight, dy0 + dh);
            if (left >= right || top >= bottom) return;
            bmp.Lock();
            source.Lock();
            var srcRow = new int[source.PixelWidth];
            var dstRow = new int[right - left];
            for (int y = top; y < bottom; ++y)
            {
                int sy = sy0 + (y - dy0) * sh / dh;
                if (sy < 0 || sy >= source.PixelHeight) continue;
                Marshal.Copy(source.BackBuffer + sy * source.BackBufferStride, srcRow, 0, srcRow.Length);
                Marshal.Copy(bmp.BackBuffer + y * bmp.BackBufferStride + left * 4, dstRow, 0, dstRow.Length);
                for (int x = left; x < right; ++x)
                {
                    int sx = sx0 + (x - dx0) * sw / dw;
                    if (sx >= 0 && sx < srcRow.Length) dstRow[x - left] = srcRow[sx];
                }
                Marshal.Copy(dstRow, 0, bmp.BackBuffer + y * bmp.BackBufferStride + left * 4, dstRow.Length);
            }
            bmp.AddDirtyRect(new Int32Rect(left, top, right - left, bottom - top));
            source.Unlock();
            bmp.Unlock();
        }

        /// <summary>
        /// Fills, for each row from top to bottom, the span of columns span(y) returns, clipped to
        /// the bitmap.
        /// </summary>
        private static void FillRows(WriteableBitmap bmp, Color color, int top, int bottom, Func<int, Tuple<int, int>> span)
        {
            top = Math.Max(0, top);
            bottom = Math.Min(bmp.PixelHeight - 1, bottom);
            if (top > bottom) return;
            var pixel = ToPixel(bmp, color);
            var row = new int[bmp.PixelWidth];
            for (int i = 0; i < row.Length; ++i) row[i] = pixel;
            int minX = int.MaxValue, maxX = int.MinValue;
            bmp.Lock();
            for (int y = top; y <= bottom; ++y)
            {
                var s = span(y);
                int x0 = Math.Max(0, s.Item1), x1 = Math.Min(bmp.PixelWidth - 1, s.Item2);
                if (x0 > x1) continue;
                Marshal.Copy(row, 0, bmp.BackBuffer + y * bmp.BackBufferStride + x0 * 4, x1 - x0 + 1);
                minX = Math.Min(minX, x0);
                maxX = Math.Max(maxX, x1);
            }
            if (minX <= maxX) bmp.AddDirtyRect(new Int32Rect(minX, top, maxX - minX + 1, bottom - top + 1));
            bmp.Unlock();
        }

        /// <summary>
        /// The colour as a 32-bit pixel of the bitmap's format, premultiplied for Pbgra32.
        /// </summary>
        private static int ToPixel(WriteableBitmap bmp, Color color)
        {
            int a = color.A, r = color.R, g = color.G, b = color.B;
            if (bmp.Format.BitsPerPixel != 32) throw new NotSupportedException("Only 32-bit pixel formats are supported.");
            if (bmp.Format == PixelFormats.Pbgra32)
            {
                r = r * a / 255;
                g = g * a / 255;
                b = b * a / 255;
            }
            return (a << 24) | (r << 16) | (g << 8) | b;
        }
    }
}
