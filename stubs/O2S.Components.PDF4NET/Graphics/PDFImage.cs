// Stand-in for O2S.Components.PDF4NET's PDFImage and PDFRgbColor (not served): a bitmap and a colour as PDFsharp takes them.
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using PdfSharp.Drawing;

namespace O2S.Components.PDF4NET.Graphics
{
    /// <summary>
    /// An image taken from a bitmap when constructed, so the bitmap may be disposed afterwards.
    /// Transparency is kept.
    /// </summary>
    public class PDFImage
    {
        public PDFImage(Bitmap bitmap)
        {
            var stream = new MemoryStream();
            bitmap.Save(stream, ImageFormat.Png);
            stream.Position = 0;
            Image = XImage.FromStream(stream);
        }

        internal XImage Image { get; }
    }

    public class PDFRgbColor
    {
        private readonly Color color;

        public PDFRgbColor(Color color)
        {
            this.color = color;
        }

        internal XColor ToXColor()
        {
            return XColor.FromArgb(color.R, color.G, color.B);
        }
    }
}
