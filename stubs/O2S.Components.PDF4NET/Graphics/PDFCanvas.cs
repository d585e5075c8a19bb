// Stand-in for O2S.Components.PDF4NET's page canvas (not served): draws through PDFsharp's XGraphics and marks optional content.
using System.Collections.Generic;
using O2S.Components.PDF4NET.Graphics.OptionalContent;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace O2S.Components.PDF4NET.Graphics
{
    /// <summary>
    /// A page's drawing surface. Coordinates are in points from the page's top-left corner.
    /// </summary>
    public class PDFCanvas
    {
        private readonly PdfPage page;

        private XGraphics graphics;

        // The groups this page marks, in first-use order; group i is the resource /oci.
        private readonly List<PDFOptionalContentGroup> groups = new List<PDFOptionalContentGroup>();

        internal PDFCanvas(PdfPage page)
        {
            this.page = page;
        }

        internal IEnumerable<PDFOptionalContentGroup> Groups => groups;

        private XGraphics Graphics
        {
            get
            {
                if (graphics == null)
                {
                    graphics = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append);
                    // An empty q Q makes PDFsharp open its page-level q now, so that the marked
                    // content written into the content stream nests inside it.
                    graphics.Restore(graphics.Save());
                }
                return graphics;
            }
        }

        /// <summary>
        /// Draws the image stretched over the box.
        /// </summary>
        public void DrawImage(PDFImage image, double x, double y, double width, double height)
        {
            Graphics.DrawImage(image.Image, x, y, width, height);
        }

        /// <summary>
        /// Starts the group's marked content (/OC /ocN BDC); what is drawn until
        /// EndOptionalContentGroup belongs to that layer.
        /// </summary>
        public void BeginOptionalContentGroup(PDFOptionalContentGroup group)
        {
            var index = groups.IndexOf(group);
            if (index < 0)
            {
                groups.Add(group);
                index = groups.Count - 1;
            }
            Graphics.Internals.ContentStringBuilder.Append("/OC /oc" + index + " BDC\n");
        }

        public void EndOptionalContentGroup()
        {
            Graphics.Internals.ContentStringBuilder.Append("EMC\n");
        }

        /// <summary>
        /// Finishes the page's content and lists its groups in the page's /Properties resources.
        /// </summary>
        internal void Close()
        {
            if (graphics != null)
            {
                graphics.Dispose();
                graphics = null;
            }
            if (groups.Count == 0)
                return;

            var resources = page.Elements.GetDictionary("/Resources");
            var properties = new PdfDictionary(page.Owner);
            for (int i = 0; i < groups.Count; i++)
                properties.Elements.SetReference("/oc" + i, groups[i].GetDictionary(page.Owner));
            resources.Elements["/Properties"] = properties;
        }
    }
}
