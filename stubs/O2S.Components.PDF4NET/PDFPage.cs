// Stand-in for O2S.Components.PDF4NET's PDFPage (not served): a PDFsharp page sized in points.
using O2S.Components.PDF4NET.Graphics;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace O2S.Components.PDF4NET
{
    public class PDFPage
    {
        internal PDFPage(PdfPage page)
        {
            Page = page;
            Canvas = new PDFCanvas(page);
        }

        internal PdfPage Page { get; }

        /// <summary>
        /// Width in points. Set before drawing: the canvas takes the page's size when first used.
        /// </summary>
        public double Width
        {
            get { return Page.Width.Point; }
            set { Page.Width = XUnit.FromPoint(value); }
        }

        /// <summary>
        /// Height in points. Set before drawing.
        /// </summary>
        public double Height
        {
            get { return Page.Height.Point; }
            set { Page.Height = XUnit.FromPoint(value); }
        }

        public PDFCanvas Canvas { get; }
    }
}
