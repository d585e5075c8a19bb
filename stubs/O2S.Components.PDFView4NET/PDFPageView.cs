// Stand-in for O2S.Components.PDFView4NET's PDFPageView (not served): a Windows Forms control showing a document's pages fitted to its width, one below the other.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace O2S.Components.PDFView4NET
{
    public enum PDFZoomMode
    {
        FitPage,
    }

    /// <summary>
    /// Draws every page of Document at the control's width, one below the other, scrolled by the
    /// control. The page at the top of the view is the active page.
    /// </summary>
    public class PDFPageView : UserControl
    {
        private const int MARGIN = 8;

        private PDFDocument document;

        // Rendered pages at the current width, by page index.
        private readonly Dictionary<int, Bitmap> images = new Dictionary<int, Bitmap>();

        private int renderedWidth;

        public PDFPageView()
        {
            AutoScroll = true;
            DoubleBuffered = true;
            ResizeRedraw = true;
        }

        public PDFDocument Document
        {
            get { return document; }
            set
            {
                document = value;
                ClearImages();
                UpdateLayout();
            }
        }

        /// <summary>
        /// ZoomMode is never read. This stub always scales pages to the control's width, while
        /// PDFView4NET's FitPage fits the whole page in the view.
        /// </summary>
        public PDFZoomMode ZoomMode { get; set; } = PDFZoomMode.FitPage;

        public Color PageBorderColor { get; set; } = Color.Black;

        public Color ActivePageBorderColor { get; set; } = Color.Black;

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            UpdateLayout();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (document == null || PageWidth <= 0)
                return;
            if (renderedWidth != PageWidth)
                ClearImages();
            renderedWidth = PageWidth;

            int top = MARGIN + AutoScrollPosition.Y;
            bool active = true;
            for (int i = 0; i < document.PageCount; i++)
            {
                var page = document.Pages[i];
                int height = PageHeight(page);
                var box = new Rectangle(MARGIN + AutoScrollPosition.X, top, PageWidth, height);
                if (box.Bottom >= 0 && box.Top <= ClientSize.Height)
                {
                    Bitmap image;
                    if (!images.TryGetValue(i, out image))
                    {
                        image = page.ConvertToImage(72.0 * PageWidth / page.Width);
                        images[i] = image;
                    }
                    e.Graphics.DrawImage(image, box);
                    using (var pen = new Pen(active ? ActivePageBorderColor : PageBorderColor))
                        e.Graphics.DrawRectangle(pen, box.X - 1, box.Y - 1, box.Width + 1, box.Height + 1);
                    active = false;
                }
                top += height + MARGIN;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                ClearImages();
            base.Dispose(disposing);
        }

        private int PageWidth => ClientSize.Width - 2 * MARGIN;

        private int PageHeight(PDFPage page) => (int)(page.Height * PageWidth / page.Width + 0.5);

        private void UpdateLayout()
        {
            int total = MARGIN;
            if (document != null && PageWidth > 0)
            {
                for (int i = 0; i < document.PageCount; i++)
                    total += PageHeight(document.Pages[i]) + MARGIN;
            }
            AutoScrollMinSize = new Size(0, total);
            Invalidate();
        }

        private void ClearImages()
        {
            foreach (var image in images.Values)
                image.Dispose();
            images.Clear();
        }
    }
}
