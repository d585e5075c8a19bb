/*
 * Exercises the two PDF handlers through their IFileHandler calls: page counts, page sizes in
 * points, 1-bit renders and bookmark names. The constructor redirects XDG_CONFIG_HOME, composes
 * both handlers with an OverrideSettings export, sets App.Container and writes the two test files;
 * Dispose restores the variable and deletes the folder. AddPage and AddLink are internal static so
 * that ComparisonTests builds its PDFs with them. CountBlack and AssertInkOnly check renders by
 * counting clear bits in the packed 1-bit rows.
 */
using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PridaLor.DeltaPDF.Handlers.PDF;
using PridaLor.DeltaPDF.Settings;
using Xunit;

namespace PridaLor.DeltaPDF.Tests
{
    /// <summary>
    /// PDFHandler and BookmarkedPDFHandler, composed as Standalone does, on two PDFs written here:
    /// a 200 by 100 point page with ink in its top-left 50 point square and a 300 by 400 point
    /// page with ink in its bottom-right 50 point square. One file has nested bookmarks, the other
    /// none. The DPI is the default 300.
    /// </summary>
    public class PdfHandlerTests : IDisposable
    {
        /// <summary>
        /// This is read in a field initializer, before the constructor changes the variable, so
        /// Dispose can restore it.
        /// </summary>
        readonly string appdata = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        readonly string plain;
        readonly string bookmarked;
        readonly IFileHandler pdf;
        readonly BookmarkedPDFHandler bpdf;

        public PdfHandlerTests()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
            // A TypeCatalog of just these two types keeps every other part of the assembly out of
            // the container.
            var c = new CompositionContainer(new TypeCatalog(typeof(PDFHandler), typeof(BookmarkedPDFHandler)));
            c.ComposeExportedValue<ISettings>(new OverrideSettings(new GlobalSettings()));
            // This is set before the first export is pulled, which is when MEF creates the handler
            // instances.
            App.Container = c;
            // IFileHandler's InheritedExport adds to the handlers' own exports under that contract.
            pdf = c.GetExportedValues<IFileHandler>().OfType<PDFHandler>().First();
            // The export is looked up by the contract name "BookmarkedPDFHandler";
            // GetExportedValue throws unless exactly one export has that name.
            bpdf = (BookmarkedPDFHandler)c.GetExportedValue<IFileHandler>("BookmarkedPDFHandler");
            plain = Write("plain.pdf", false);
            bookmarked = Write("bookmarked.pdf", true);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appdata);
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Bookmarks: "Sheets" (page 0) holding "A1" (page 1), then "Other" (page 1).
        /// </summary>
        string Write(string name, bool withBookmarks)
        {
            using (var document = new PdfDocument())
            {
                // The first page is 200 by 100 points with its square at the top-left corner; the
                // second is 300 by 400 with its square at 250,350, touching the bottom-right
                // corner.
                var first = AddPage(document, 200, 100, new XRect(0, 0, 50, 50));
                var second = AddPage(document, 300, 400, new XRect(250, 350, 50, 50));
                if (withBookmarks)
                {
                    // Add returns the new outline, so "A1" is nested under "Sheets".
                    document.Outlines.Add("Sheets", first).Outlines.Add("A1", second);
                    document.Outlines.Add("Other", second);
                }
                var path = Path.Combine(folder, name);
                document.Save(path);
                return path;
            }
        }

        internal static PdfPage AddPage(PdfDocument document, double width, double height, XRect ink)
        {
            var page = document.AddPage();
            // FromPoint gives the sizes in points, at 72 per inch, which is the unit the handlers
            // report in GetPageSize.
            page.Width = XUnit.FromPoint(width);
            page.Height = XUnit.FromPoint(height);
            // Disposing the XGraphics finishes the drawing onto the page.
            using (var g = XGraphics.FromPdfPage(page))
                g.DrawRectangle(XBrushes.Black, ink);
            return page;
        }

        /// <summary>
        /// A bookmark to a web page, with no go-to action.
        /// </summary>
        internal static PdfOutline AddLink(PdfDocument document, PdfOutlineCollection outlines, string title)
        {
            var link = new PdfOutline { Title = title };
            outlines.Add(link);
            var action = new PdfDictionary(document);
            // A /URI action has no destination, so the outline refers to no page.
            action.Elements["/S"] = new PdfName("/URI");
            action.Elements["/URI"] = new PdfString("https://example.org/");
            link.Elements["/A"] = action;
            return link;
        }

        /// <summary>
        /// The 1-bit image's black pixels inside area (a set bit is white).
        /// </summary>
        static int CountBlack(Bitmap bw, Rectangle area)
        {
            // Locking in Format1bppIndexed packs eight pixels per byte, high bit first; Stride is
            // the byte length of a row, padding included.
            var data = bw.LockBits(new Rectangle(0, 0, bw.Width, bw.Height), ImageLockMode.ReadOnly, PixelFormat.Format1bppIndexed);
            var bytes = new byte[data.Stride * bw.Height];
            // The bits are copied out so that the bitmap can be unlocked before counting.
            Marshal.Copy(data.Scan0, bytes, 0, bytes.Length);
            bw.UnlockBits(data);
            int black = 0;
            // The area is clipped to the image, so a rectangle inflated past the page edge reads
            // no bytes outside the rows.
            for (int y = Math.Max(area.Top, 0); y < Math.Min(area.Bottom, bw.Height); y++)
                for (int x = Math.Max(area.Left, 0); x < Math.Min(area.Right, bw.Width); x++)
                    if ((bytes[y * data.Stride + x / 8] & (128 >> (x % 8))) == 0)
                        black++;
            return black;
        }

        /// <summary>
        /// A 1-bit image of the given size, black inside ink (in pixels) and white away from it.
        /// </summary>
        static void AssertInkOnly(Bitmap bw, Size size, Rectangle ink)
        {
            Assert.Equal(PixelFormat.Format1bppIndexed, bw.PixelFormat);
            Assert.Equal(size, bw.Size);
            // Shrinking by 2 pixels on each side skips the edge pixels that rounding may leave
            // white; every pixel inside must be black.
            var inside = Rectangle.Inflate(ink, -2, -2);
            Assert.Equal(inside.Width * inside.Height, CountBlack(bw, inside));
            // The black count in the ink grown by 2 pixels must equal the count for the whole
            // image, so no black lies farther out.
            Assert.Equal(CountBlack(bw, Rectangle.Inflate(ink, 2, 2)), CountBlack(bw, new Rectangle(Point.Empty, bw.Size)));
        }

        [Fact]
        public void PdfHandlerGivesPagesSizesAndInkAsBlackPixels()
        {
            using (var token = pdf.GetFileToken(plain))
            {
                Assert.Equal(2, pdf.GetNumberOfPages(token));
                Assert.Equal(new SizeF(200, 100), pdf.GetPageSize(token, 0));
                Assert.Equal(new SizeF(300, 400), pdf.GetPageSize(token, 1));
                // 300 by 400 points at 300 dpi; the ink starts at 250 and 350 points.
                using (var pair = pdf.GetPageImageBW(token, 1, 0, 0))
                {
                    // 300 points at 300 dpi is 1250 pixels and 400 points is 1666.7, so 1667; the
                    // ink starts at 250 and 350 points, which are 1041.7 and 1458.3, so 1042 and
                    // 1458.
                    AssertInkOnly(pair.Bitmap1, new Size(1250, 1667), Rectangle.FromLTRB(1042, 1458, 1250, 1667));
                    // The pair's second image must match the first in size.
                    Assert.Equal(pair.Bitmap1.Size, pair.Bitmap2.Size);
                }
            }
        }

        [Fact]
        public void PdfHandlerDrawsMissingPastTheLastPageAtTheDefaultSize()
        {
            using (var token = pdf.GetFileToken(plain))
            using (var pair = pdf.GetPageImageBW(token, 2, 200, 100))
            {
                // Index 2 is past the last page (0 and 1). The given 200 by 100 points give 833.3
                // by 416.7 pixels, so 833 by 417, and there is no second image.
                Assert.Equal(new Size(833, 417), pair.Bitmap1.Size);
                Assert.Null(pair.Bitmap2);
                // Read pixel by pixel: libgdiplus leaves the placeholder's 1-bit clone at 32 bits.
                Assert.Contains(Enumerable.Range(0, 833 * 417), i => pair.Bitmap1.GetPixel(i % 833, i / 833).R < 128);
            }
        }

        [Fact]
        public void BookmarkedHandlerNamesNestedBookmarksByPathWithZeroBasedPages()
        {
            // This file has outlines, so the handler accepts it.
            Assert.True(bpdf.CanHandleFile(bookmarked));
            using (var token = bpdf.GetFileToken(bookmarked))
            {
                // Three bookmarks, but the count is 2.
                Assert.Equal(2, bpdf.GetNumberOfPages(token));
                var names = bpdf.GetPageNames(token).Select(n => n.Name + "@" + n.Page);
                // Names are lower-cased, nested ones are joined to their parent by "/", and pages
                // count from 0.
                Assert.Equal(new[] { "sheets@0", "sheets/a1@1", "other@1" }, names);
            }
        }

        [Fact]
        public void BookmarkedHandlerRendersThePhysicalPageTo1Bit()
        {
            using (var token = bpdf.GetFileToken(bookmarked))
            using (var pair = bpdf.GetPageImageBW(token, 0, 0, 0))
            {
                // 200 by 100 points become 833 by 417 pixels; the 50 point square is 208.3 pixels,
                // so 208.
                AssertInkOnly(pair.Bitmap1, new Size(833, 417), new Rectangle(0, 0, 208, 208));
            }
        }

        [Fact]
        public void BookmarkedHandlerHasNoImageForABookmarkWithoutAGoToAction()
        {
            var path = Path.Combine(folder, "link.pdf");
            using (var document = new PdfDocument())
            {
                document.Outlines.Add("Page", AddPage(document, 200, 100, new XRect(0, 0, 50, 50)));
                AddLink(document, document.Outlines, "Link");
                document.Save(path);
            }
            using (var token = bpdf.GetFileToken(path))
            {
                // The document has one physical page, yet the count is 2: index 0 is the "Page"
                // bookmark and index 1 the link.
                Assert.Equal(2, bpdf.GetNumberOfPages(token));
                using (var image = bpdf.GetPageImage(token, 0, 0, 0))
                    Assert.Equal(new Size(833, 417), image.Size);
                Assert.Null(bpdf.GetPageImage(token, 1, 0, 0));
            }
        }

        [Fact]
        public void BookmarkedHandlerRefusesAPdfWithoutBookmarks()
        {
            // The plain file has no outlines.
            Assert.False(bpdf.CanHandleFile(plain));
        }
    }
}
