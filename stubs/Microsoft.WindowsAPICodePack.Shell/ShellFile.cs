// Stand-in for Microsoft.WindowsAPICodePack.Shell (not served): a PDF's thumbnail is its first page, rendered by the PDFRender4NET stand-in; other files have none.
using System;
using System.Drawing;
using System.IO;
using O2S.Components.PDFRender4NET;

namespace Microsoft.WindowsAPICodePack.Shell
{
    public enum ShellThumbnailFormatOption
    {
        Default,
        ThumbnailOnly,
    }

    public class ShellFile : IDisposable
    {
        private ShellFile(string path)
        {
            Thumbnail = new ShellThumbnail(path);
        }

        /// <summary>
        /// The file is not opened until a thumbnail is asked for.
        /// </summary>
        public static ShellFile FromFilePath(string path)
        {
            return new ShellFile(path);
        }

        public ShellThumbnail Thumbnail { get; }

        /// <summary>
        /// No shell object is held, so there is nothing to release.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class ShellThumbnail
    {
        // The shell's medium thumbnail fits in a 96 pixel square.
        private const int MEDIUM_SIZE = 96;

        private readonly string path;

        internal ShellThumbnail(string path)
        {
            this.path = path;
        }

        /// <summary>
        /// Only thumbnails are made (never icons), so the option is kept and changes nothing.
        /// </summary>
        public ShellThumbnailFormatOption FormatOption { get; set; }

        /// <summary>
        /// A PDF's first page with its longer side 96 pixels. A file that is not a PDF, or a PDF
        /// that cannot be read, has no thumbnail: InvalidOperationException.
        /// </summary>
        public Bitmap MediumBitmap
        {
            get
            {
                if (!string.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("No thumbnail for " + path);
                }
                try
                {
                    using (var pdf = PDFFile.Open(path))
                    {
                        var size = pdf.GetPageSize(0);
                        var dpi = MEDIUM_SIZE * 72.0 / Math.Max(size.Width, size.Height);
                        return pdf.GetPageImage(0, dpi);
                    }
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException("No thumbnail for " + path, ex);
                }
            }
        }
    }
}
