/*
 * Handles any .pdf through its plain page list, with no bookmark check. GetFileToken opens the
 * file and returns it as the disposable token that the page methods take back as object. A missing
 * file gives a null token, which makes the page count 0 and the black-and-white image a
 * placeholder. Rendering uses the PDF-Handler/DPI setting, default 300.
 */
using System;
using System.ComponentModel.Composition;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using O2S.Components.PDFRender4NET;

namespace PridaLor.DeltaPDF.Handlers.PDF

{
    [Export(typeof(IFileHandler))]
    public class PDFHandler : IFileHandler
    {
        private const string SECTION_NAME = "PDF-Handler";

        public const double DEFAULT_DPI = 300;

        [Import]
        private ISettings Settings { get; set; }

        public string Name => "PDF";

        public string Filter => "PDF Files (*.pdf)|*.pdf";

        /// <summary>
        /// Checks only the extension, in any letter case; the file need not exist.
        /// </summary>
        public bool CanHandleFile(string filename)
        {
            return Path.GetExtension(filename.ToLower()) == ".pdf";
        }

        public IDisposable GetFileToken(string filename)
        {
            if (!File.Exists(filename))
                return null;

            return PDFFile.Open(filename);
        }

        public int GetNumberOfPages(object token)
        {
            var file = token as PDFFile;
            if (file == null)
                return 0;
            return file.PageCount;
        }

        /// <summary>
        /// An unusable token or an index at or past PageCount yields float.MaxValue in both
        /// dimensions.
        /// </summary>
        public System.Drawing.SizeF GetPageSize(object token, int page)
        {
            var file = token as PDFFile;
            if (file == null || page >= file.PageCount)
                return new System.Drawing.SizeF(float.MaxValue, float.MaxValue);

            var size = file.GetPageSize(page);
            return new System.Drawing.SizeF((float)size.Width, (float)size.Height);
        }

        /// <summary>
        /// Renders at the configured DPI and returns a separate Bitmap, so the rendered image can
        /// be disposed here.
        /// </summary>
        public Bitmap GetPageImage(object token, int page, float defaultwidth, float defaultheight)
        {
            var file = token as PDFFile;
            var dpi = (float)Settings.GetDouble(SECTION_NAME, "DPI", DEFAULT_DPI);
            using (var image = file.GetPageImage(page, dpi))
                return new Bitmap(image);
        }

        public BitmapPair GetPageImageBW(object token, int page, float defaultwidth, float defaultheight)
        {
            var dpi = (float)Settings.GetDouble(SECTION_NAME, "DPI", DEFAULT_DPI);
            var doc = token as PDFFile;
            // For a missing document or page, builds a white page of the default size with
            // "Missing" centred. The size is scaled from 1/72-inch units, so 612 at 300 DPI gives
            // 2550 pixels. It returns a 1-bit copy and no color image.
            if (doc == null || page >= doc.PageCount)
            {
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
                    return new BitmapPair(bitmap.Clone(new Rectangle(0, 0, width, height), System.Drawing.Imaging.PixelFormat.Format1bppIndexed), null);
                }
            }
            else
            {
                Bitmap bmp32;
                using (var rendered = doc.GetPageImage(page, (double)dpi))
                    bmp32 = new Bitmap(rendered);
                // The copy's resolution is forced to the configured DPI when it differs, so the
                // color image agrees with the DPI passed on.
                if(bmp32.HorizontalResolution != dpi || bmp32.VerticalResolution != dpi )
                {
                    bmp32.SetResolution(dpi, dpi);
                }
                return new BitmapPair(BitmapComparer.GetBWImageFromColorImage(bmp32, Settings.GetInt("General", "LuminanceThreshold", 725), dpi), bmp32);
            }
        }
    }
}
