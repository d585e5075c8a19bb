// Stand-in for O2S.Components.PDF4NET's outline classes (not served): bookmarks, written by PDFFixedDocument.Save.
using System.Collections.Generic;
using O2S.Components.PDF4NET.Destinations;
using O2S.Components.PDF4NET.Graphics;

namespace O2S.Components.PDF4NET
{
    public class PDFOutlineItem
    {
        public string Title { get; set; }

        public PDFRgbColor Color { get; set; }

        /// <summary>
        /// Save never reads VisualStyle, so this stub writes every bookmark in the plain style,
        /// unlike PDF4NET, which applies the chosen style.
        /// </summary>
        public PDFOutlineItemVisualStyle VisualStyle { get; set; }

        public PDFPageDirectDestination Destination { get; set; }
    }

    public enum PDFOutlineItemVisualStyle
    {
        Default,
    }

    public class PDFOutlineItemCollection : IEnumerable<PDFOutlineItem>
    {
        private readonly List<PDFOutlineItem> items = new List<PDFOutlineItem>();

        public void Add(PDFOutlineItem item)
        {
            items.Add(item);
        }

        public IEnumerator<PDFOutlineItem> GetEnumerator() => items.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace O2S.Components.PDF4NET.Destinations
{
    /// <summary>
    /// A destination showing a page of the same document.
    /// </summary>
    public class PDFPageDirectDestination
    {
        public PDFPage Page { get; set; }
    }
}
