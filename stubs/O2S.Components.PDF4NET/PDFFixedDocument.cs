// Stand-in for O2S.Components.PDF4NET's PDFFixedDocument (not served): builds and saves a PDF through PDFsharp.
using System.Collections.Generic;
using System.Linq;
using O2S.Components.PDF4NET.Graphics.OptionalContent;
using PdfSharp.Pdf;

namespace O2S.Components.PDF4NET
{
    /// <summary>
    /// A new PDF document: pages, optional content and outline, written by Save.
    /// </summary>
    public class PDFFixedDocument
    {
        private readonly PdfDocument document = new PdfDocument();

        public PDFFixedDocument()
        {
            Pages = new PDFPageCollection(document);
            Outline = new PDFOutlineItemCollection();
        }

        public PDFVersion PDFVersion { get; set; } = PDFVersion.PDF15;

        public PDFDocumentInformation DocumentInformation { get; set; }

        public PDFPageCollection Pages { get; }

        public PDFOptionalContentProperties OptionalContentProperties { get; set; }

        public PDFOutlineItemCollection Outline { get; }

        /// <summary>
        /// Writes the document. PDFsharp does not linearize, so useFastWebView has no effect.
        /// </summary>
        public void Save(string path, bool useFastWebView)
        {
            foreach (var page in Pages)
                page.Canvas.Close();

            document.Version = (int)PDFVersion;
            if (DocumentInformation != null)
            {
                document.Info.Author = DocumentInformation.Author ?? string.Empty;
                document.Info.Creator = DocumentInformation.Creator ?? string.Empty;
                if (DocumentInformation.Producer != null)
                    document.Info.Elements.SetString("/Producer", DocumentInformation.Producer);
            }

            var groups = Pages.SelectMany(p => p.Canvas.Groups).ToList();
            if (OptionalContentProperties != null)
                groups.AddRange(OptionalContentProperties.DisplayTree.Nodes.Select(n => n.Group));
            if (groups.Count > 0)
                document.Internals.Catalog.Elements["/OCProperties"] = OptionalContentWriter.Write(document, groups.Distinct().ToList(), OptionalContentProperties);

            foreach (var item in Outline)
            {
                var outline = document.Outlines.Add(item.Title ?? string.Empty, item.Destination.Page.Page);
                if (item.Color != null)
                    outline.TextColor = item.Color.ToXColor();
            }

            document.Save(path);
        }
    }

    /// <summary>
    /// Both member names the callers use mean PDF 1.5.
    /// </summary>
    public enum PDFVersion
    {
        PDF15 = 15,
        PDF_1_5 = 15,
    }

    public class PDFDocumentInformation
    {
        public string Author { get; set; }

        public string Creator { get; set; }

        public string Producer { get; set; }
    }

    public class PDFPageCollection : IEnumerable<PDFPage>
    {
        private readonly PdfDocument document;

        private readonly List<PDFPage> pages = new List<PDFPage>();

        internal PDFPageCollection(PdfDocument document)
        {
            this.document = document;
        }

        public PDFPage Add()
        {
            var page = new PDFPage(document.AddPage());
            pages.Add(page);
            return page;
        }

        public IEnumerator<PDFPage> GetEnumerator() => pages.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
