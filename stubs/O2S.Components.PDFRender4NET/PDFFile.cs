// Stand-in for O2S.Components.PDFRender4NET's PDFFile (not served): opens a PDF and renders its pages through Docnet.Core (pdfium).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Docnet.Core;
using Docnet.Core.Models;
using Docnet.Core.Readers;

namespace O2S.Components.PDFRender4NET
{
    /// <summary>
    /// An open PDF file. Pages are zero-based; sizes are in points (1/72 inch).
    /// </summary>
    public class PDFFile : IDisposable
    {
        // Docnet reports page sizes only as whole numbers at the reader's scale. At 65536 a
        // page size (a float in pdfium) comes out exactly for any page of 128 points or more.
        private const double SIZE_SCALE = 65536;

        private readonly string path;

        // One reader per scale, since Docnet fixes the scale when the document is opened.
        private readonly Dictionary<double, IDocReader> readers = new Dictionary<double, IDocReader>();

        private PDFFile(string path)
        {
            this.path = path;
            PageCount = GetReader(SIZE_SCALE).GetPageCount();
        }

        public static PDFFile Open(string path)
        {
            return new PDFFile(path);
        }

        public int PageCount { get; }

        public SizeF GetPageSize(int page)
        {
            using (var reader = GetReader(SIZE_SCALE).GetPageReader(page))
            {
                return new SizeF((float)(reader.GetPageWidth() / SIZE_SCALE), (float)(reader.GetPageHeight() / SIZE_SCALE));
            }
        }

        /// <summary>
        /// Renders a page at dpi: the page's size in points * dpi / 72 pixels, rounded, white where
        /// the page is empty, with its resolution set to dpi.
        /// </summary>
        public Bitmap GetPageImage(int page, double dpi)
        {
            var size = GetPageSize(page);
            var width = (int)(size.Width * dpi / 72.0 + 0.5);
            var height = (int)(size.Height * dpi / 72.0 + 0.5);
            // The small excess keeps Docnet's truncation from losing a pixel to rounding error.
            using (var reader = GetReader(dpi / 72.0 * (1 + 1e-9)).GetPageReader(page))
            {
                // No render flags: with RenderAnnotations Docnet sets up a form-fill environment
                // whose callbacks pdfium reads after they are freed, when the document is closed.
                var rendered = reader.GetImage();
                var renderedwidth = reader.GetPageWidth();
                var renderedheight = reader.GetPageHeight();

                // pdfium leaves empty areas transparent: each BGRA pixel is laid over white. A
                // rounded-up size leaves at most one white column or row at the edge.
                var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
                var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                var line = new byte[width * 4];
                for (int row = 0; row < height; row++)
                {
                    for (int i = 0; i < line.Length; i++)
                        line[i] = 255;
                    for (int col = 0; row < renderedheight && col < Math.Min(width, renderedwidth); col++)
                    {
                        int src = (row * renderedwidth + col) * 4;
                        int alpha = rendered[src + 3];
                        for (int c = 0; c < 3; c++)
                            line[col * 4 + c] = (byte)((rendered[src + c] * alpha + 255 * (255 - alpha) + 127) / 255);
                    }
                    Marshal.Copy(line, 0, data.Scan0 + row * data.Stride, line.Length);
                }
                bitmap.UnlockBits(data);
                bitmap.SetResolution((float)dpi, (float)dpi);
                return bitmap;
            }
        }

        private IDocReader GetReader(double scale)
        {
            lock (readers)
            {
                IDocReader reader;
                if (!readers.TryGetValue(scale, out reader))
                {
                    reader = DocLib.Instance.GetDocReader(path, new PageDimensions(scale));
                    readers.Add(scale, reader);
                }
                return reader;
            }
        }

        public void Dispose()
        {
            lock (readers)
            {
                foreach (var reader in readers.Values)
                    reader.Dispose();
                readers.Clear();
            }
        }
    }
}
