// Stand-in for O2S.Components.PDFView4NET's PDFDocument (not served): pages and bookmarks read by PdfPig, images rendered by the PDFRender4NET stand-in (pdfium).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using O2S.Components.PDFRender4NET;
using O2S.Components.PDFView4NET.Actions;
using UglyToad.PdfPig.Outline;

namespace O2S.Components.PDFView4NET
{
    /// <summary>
    /// A PDF opened for reading. SerialNumber is kept and not checked.
    /// </summary>
    public class PDFDocument : IDisposable
    {
        private UglyToad.PdfPig.PdfDocument document;

        private string path;

        private PDFFile renderer;

        public string SerialNumber { get; set; }

        public PDFPageCollection Pages { get; private set; }

        public PDFBookmarkCollection Bookmarks { get; private set; }

        public int PageCount => Pages.Count;

        public void Load(string path)
        {
            this.path = path;
            document = UglyToad.PdfPig.PdfDocument.Open(path);
            Pages = new PDFPageCollection(Enumerable.Range(0, document.NumberOfPages).Select(i => new PDFPage(this, i)).ToList());
            Bookmarks = new PDFBookmarkCollection(new List<PDFBookmark>());
            Bookmarks bookmarks;
            if (document.TryGetBookmarks(out bookmarks, false))
                Bookmarks = ReadBookmarks(bookmarks.Roots);
        }

        private PDFBookmarkCollection ReadBookmarks(IEnumerable<BookmarkNode> nodes)
        {
            var list = new List<PDFBookmark>();
            foreach (var node in nodes)
            {
                // Only a bookmark to a page of this document gets a go-to action.
                PDFAction action = null;
                var target = node as DocumentBookmarkNode;
                if (target != null && target.PageNumber >= 1 && target.PageNumber <= Pages.Count)
                    action = new PDFGoToAction(new PDFPageDestination(Pages[target.PageNumber - 1]));
                list.Add(new PDFBookmark(node.Title, action, this, ReadBookmarks(node.Children)));
            }
            return new PDFBookmarkCollection(list);
        }

        internal SizeF GetPageSize(int index)
        {
            lock (document)
            {
                var page = document.GetPage(index + 1);
                return new SizeF((float)page.Width, (float)page.Height);
            }
        }

        internal Bitmap RenderPage(int index, double dpi)
        {
            lock (document)
            {
                if (renderer == null)
                    renderer = PDFFile.Open(path);
            }
            return renderer.GetPageImage(index, dpi);
        }

        public void Dispose()
        {
            renderer?.Dispose();
            renderer = null;
            document?.Dispose();
            document = null;
        }
    }

    public class PDFPageCollection
    {
        private readonly List<PDFPage> pages;

        internal PDFPageCollection(List<PDFPage> pages)
        {
            this.pages = pages;
        }

        public int Count => pages.Count;

        public PDFPage this[int index] => pages[index];

        /// <summary>
        /// The zero-based index of the page, or -1 when it is not one of these pages.
        /// </summary>
        public int IndexOf(PDFPage page) => pages.IndexOf(page);
    }

    /// <summary>
    /// A page; Width and Height are in points.
    /// </summary>
    public class PDFPage
    {
        private readonly PDFDocument document;

        private readonly int index;

        private SizeF? size;

        internal PDFPage(PDFDocument document, int index)
        {
            this.document = document;
            this.index = index;
        }

        public double Width => Size.Width;

        public double Height => Size.Height;

        private SizeF Size => (size ?? (size = document.GetPageSize(index))).Value;

        /// <summary>
        /// The page at dpi: its size in points * dpi / 72 pixels, white where empty.
        /// </summary>
        public Bitmap ConvertToImage(double dpi)
        {
            return document.RenderPage(index, dpi);
        }
    }

    public class PDFBookmark
    {
        internal PDFBookmark(string title, PDFAction action, PDFDocument document, PDFBookmarkCollection bookmarks)
        {
            Title = title;
            Action = action;
            Document = document;
            Bookmarks = bookmarks;
        }

        public string Title { get; }

        /// <summary>
        /// A PDFGoToAction for a bookmark to a page of this document, otherwise null.
        /// </summary>
        public PDFAction Action { get; }

        public PDFDocument Document { get; }

        public PDFBookmarkCollection Bookmarks { get; }
    }

    public class PDFBookmarkCollection : IEnumerable<PDFBookmark>
    {
        private readonly List<PDFBookmark> bookmarks;

        internal PDFBookmarkCollection(List<PDFBookmark> bookmarks)
        {
            this.bookmarks = bookmarks;
        }

        public int Count => bookmarks.Count;

        public PDFBookmark this[int index] => bookmarks[index];

        public IEnumerator<PDFBookmark> GetEnumerator() => bookmarks.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
