/*
 * Treats a PDF's bookmarks as its pages when the file has any. GetFileToken loads the document
 * once and returns it as the disposable token that the page methods take back as object. Counts,
 * names and GetPageImage follow the bookmark tree. Sizes and black-and-white images index the
 * document's page list. Rendering resolution comes from the DPI key in the PDF-Handler settings
 * section, default 300.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using O2S.Components.PDFView4NET;
using O2S.Components.PDFView4NET.Actions;

namespace PridaLor.DeltaPDF.Handlers.PDF
{
    [Export("BookmarkedPDFHandler", typeof(IFileHandler))]
    public class BookmarkedPDFHandler : IFileHandler
    {
        private const string SECTION_NAME = "PDF-Handler";

        private const double DEFAULT_DPI = 300;

        [Import]
        private ISettings Settings { get; set; }

        public string Name => "BPDF";

        public string Filter => "PDF Files (*.pdf)|*.pdf";

        /// <summary>
        /// Accepts only an existing file with a .pdf extension, in any letter case, that has at
        /// least one top-level bookmark. The document is loaded and disposed just for this check.
        /// </summary>
        public bool CanHandleFile(string filename)
        {
            if (!File.Exists(filename))
                return false;

            if (Path.GetExtension(filename.ToLower()) == ".pdf")
            {
                using (var document = new PDFDocument())
                {
                    document.Load(filename);

                    return document.Bookmarks != null && document.Bookmarks.Count > 0;
                }
            }
            return false;
        }

        public IDisposable GetFileToken(string filename)
        {
            if (!File.Exists(filename))
                return null;

            var document = new PDFDocument();
            document.SerialNumber = "YOUR-PDFVIEW4NET-SERIAL-NUMBER";
            document.Load(filename);
            return document;
        }

        /// <summary>
        /// Counts top-level bookmarks, not pages. A null or non-document token gives 0.
        /// </summary>
        public int GetNumberOfPages(object token)
        {
            var file = token as PDFDocument;
            if (file == null)
                return 0;
            return file.Bookmarks.Count;
        }

        /// <summary>
        /// An unusable token or an index at or past PageCount yields float.MaxValue in both
        /// dimensions. A null page yields 0 by 0.
        /// </summary>
        public System.Drawing.SizeF GetPageSize(object token, int pagenum)
        {
            var file = token as PDFDocument;
            if (file == null || pagenum >= file.PageCount)
                return new System.Drawing.SizeF(float.MaxValue, float.MaxValue);

            var page = file.Pages[pagenum];
            if (page == null)
                return new System.Drawing.SizeF(0, 0);

            return new System.Drawing.SizeF((float)page.Width, (float)page.Height);
        }

        /// <summary>
        /// One entry per go-to bookmark: its slash-joined lowercase path, and the index in the
        /// document's page list of the page its action targets.
        /// </summary>
        public class BookmarkInfo
        {
            public string Name { get; set; }

            public int Page { get; set; }
        }

        /// <summary>
        /// Walks one bookmark and its descendants depth first, adding a go-to bookmark before its
        /// children; a bookmark without a go-to action adds nothing, but its children are still
        /// walked under its path. E.g. top-level "Chapter 1" with child "Intro": parents is null,
        /// so the name is "chapter 1"; the child call gets "chapter 1", appends "/" and yields
        /// "chapter 1/intro".
        /// </summary>
        private void GetBookmarkNames(string parents, PDFBookmark bm, List<BookmarkInfo> names)
        {
            if (parents == null)
                parents = string.Empty;
            else
                parents += "/";

            string name = parents + bm.Title.ToLower();

            var action = bm.Action as PDFGoToAction;
            if (action != null)
            {
                var bminfo = new BookmarkInfo { Name = name, Page = bm.Document.Pages.IndexOf(action.Destination.Page) };
                names.Add(bminfo);
            }

            foreach (var bx in bm.Bookmarks)
            {
                GetBookmarkNames(name, bx, names);
            }
        }

        /// <summary>
        /// Flattens every top-level bookmark tree, in order, into one array.
        /// </summary>
        public BookmarkInfo[] GetPageNames(object token)
        {
            var file = token as PDFDocument;
            var names = new List<BookmarkInfo>();

            for (int index = 0; index < file.Bookmarks.Count; index++)
            {
                var bm = file.Bookmarks[index];
                GetBookmarkNames(null, bm, names);
            }
            return names.ToArray();
        }

        /// <summary>
        /// Here pagenum indexes the top-level bookmarks, and the image is the page their go-to
        /// action targets. The render is disposed and a separate Bitmap is returned.
        /// </summary>
        public Bitmap GetPageImage(object token, int pagenum, float defaultwidth, float defaultheight)
        {
            var bm = (token as PDFDocument).Bookmarks[pagenum];
            var action = bm.Action as PDFGoToAction;
            // A bookmark without a go-to action has no page, so there is no image.
            if (action == null)
                return null;
            var thepage = action.Destination.Page;
            var dpi = (float)Settings.GetDouble(SECTION_NAME, "DPI", DEFAULT_DPI);
            using (var image = thepage.ConvertToImage(dpi))
                return new Bitmap(image);
        }

        /// <summary>
        /// An unusable token or an out-of-range page gets a placeholder instead of a render.
        /// </summary>
        public unsafe BitmapPair GetPageImageBW(object token, int pagenum, float defaultwidth, float defaultheight)
        {
            var dpi = (float)Settings.GetDouble(SECTION_NAME, "DPI", DEFAULT_DPI);
            var doc = token as PDFDocument;
            if (doc == null || pagenum >= doc.PageCount)
            {
                // The default size is taken in 1/72-inch units and rounded to pixels: 612 by 792
                // at 300 DPI gives 2550 by 3300.
                var width = (int)(defaultwidth * dpi / 72.0 + 0.5);
                var height = (int)(defaultheight * dpi / 72.0 + 0.5);
                using (var bitmap = new Bitmap(width, height))
                {
                    using (var gr = Graphics.FromImage(bitmap))
                    {
                        bitmap.SetResolution(dpi, dpi);
                        gr.Clear(Color.White);
                        using (var sf = new StringFormat())
                        using (var font = new Font("Segoe UI", 500, System.Drawing.FontStyle.Regular))
                        {
                            sf.Alignment = StringAlignment.Center;
                            sf.LineAlignment = StringAlignment.Center;
                            gr.DrawString("Missing", font, Brushes.Black, new RectangleF(0, 0, width, height), sf);
                        }
                    }
                    // Returns a 1-bit indexed copy; the using disposes the 32-bit drawing bitmap.
                    // With no color image, the second element is null.
                    return new BitmapPair(bitmap.Clone(new Rectangle(0, 0, width, height), System.Drawing.Imaging.PixelFormat.Format1bppIndexed), null);
                }
            }
            else
            {
                var page = doc.Pages[pagenum];
                var bmp32 = page.ConvertToImage((double)dpi);
                // The threshold comes from General/LuminanceThreshold, default 725, and goes with
                // the DPI to BitmapComparer. The pair keeps the color render second.
                return new BitmapPair(BitmapComparer.GetBWImageFromColorImage(bmp32, Settings.GetInt("General", "LuminanceThreshold", 725), dpi), bmp32);
            }
        }
    }
}
