/*
 * Shows a file's shell thumbnail on a WPF Button through three attached properties: an image and a
 * height and width held as strings. SetPreview reads the Windows shell thumbnail of a file and
 * scales it so its longer side equals the requested size. It then converts it to a WPF bitmap and
 * writes all three properties on the button's dispatcher thread. ClearButton puts a bundled
 * document icon back as the image.
 */
using System;
using System.IO;
using System.Timers;
using System.Windows;
using System.Windows.Media;
using System.Windows.Interop;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using Microsoft.WindowsAPICodePack.Shell;
using System.Windows.Controls;

namespace PridaLor.DeltaPDF.GUI {
    public class EyeCandy {
        public EyeCandy() {
        }

        /// <summary>
        /// Height and Width are registered as strings, so SetPreview writes them as formatted
        /// integers.
        /// </summary>
        public static readonly DependencyProperty ImageProperty = DependencyProperty.RegisterAttached("Image", typeof(ImageSource), typeof(EyeCandy), new FrameworkPropertyMetadata());
        public static readonly DependencyProperty HeightProperty = DependencyProperty.RegisterAttached("Height", typeof(string), typeof(EyeCandy));
        public static readonly DependencyProperty WidthProperty = DependencyProperty.RegisterAttached("Width", typeof(string), typeof(EyeCandy));

        public static ImageSource GetImage(DependencyObject obj) {
            return (ImageSource)obj.GetValue(ImageProperty);
        }

        public static void SetImage(DependencyObject obj, ImageSource src) {
            obj.SetValue(ImageProperty, src);
        }

        public static string GetHeight(DependencyObject obj) {
            return (string)obj.GetValue(HeightProperty);
        }

        public static void SetHeight(DependencyObject obj, string size) {
            obj.SetValue(HeightProperty, size);
        }

        public static string GetWidth(DependencyObject obj) {
            return (string)obj.GetValue(WidthProperty);
        }

        public static void SetWidth(DependencyObject obj, string size) {
            obj.SetValue(WidthProperty, size);
        }

        /// <summary>
        /// If reading the thumbnail throws InvalidOperationException, the button's properties are
        /// left unchanged.
        /// </summary>
        public static void SetPreview(Button obj, string filename, int size) {
            var shellFile = ShellFile.FromFilePath(filename);
            shellFile.Thumbnail.FormatOption = ShellThumbnailFormatOption.ThumbnailOnly;

            System.Drawing.Bitmap shellThumb;
            int height;
            int width;

            try {
                shellThumb = shellFile.Thumbnail.MediumBitmap;

                // Keeps the aspect ratio with integer division. A 256x128 thumbnail at size 100
                // gives width 100 and height 128*100/256 = 50, while 128x256 gives height 100 and
                // width 50.
                if (shellThumb.Width >= shellThumb.Height) {
                    width = size;
                    height = shellThumb.Height * size / shellThumb.Width;
                }
                else {
                    height = size;
                    width = shellThumb.Width * size / shellThumb.Height;
                }

                // Dependency properties can only be set on the button's own thread. From another
                // thread, Invoke runs the same updates synchronously, so shellThumb is still
                // undisposed while they run.
                if (obj.Dispatcher.CheckAccess()) {
                    SetImage(obj, EyeCandy.BitmapToImageSource(shellThumb));
                    SetHeight(obj, height.ToString());
                    SetWidth(obj, width.ToString());
                }
                else {
                    obj.Dispatcher.Invoke(new Action(() => {
                        SetImage(obj, EyeCandy.BitmapToImageSource(shellThumb));
                        SetHeight(obj, height.ToString());
                        SetWidth(obj, width.ToString());
                    }));
                }
                // The picture has been copied into the image source.
                shellThumb.Dispose();
            }
            catch (InvalidOperationException) {
            }
            finally {
                // The shell file is released whether or not the thumbnail was read.
                shellFile.Dispose();
            }
        }

        /// <summary>
        /// Only the Image property is reset, so Height and Width keep the values the last preview
        /// wrote.
        /// </summary>
        public static void ClearButton(Button obj) {
            ImageSource img = GetSourceForOnRender("Resources/Large/document.png");

            if (obj.Dispatcher.CheckAccess()) {
                SetImage(obj, img);
            }
            else {
                obj.Dispatcher.Invoke(new Action(() => {
                    SetImage(obj, img);
                }));
            }
        }

        /// <summary>
        /// Builds a pack URI that points into the DeltaPDF assembly's resources.
        /// </summary>
        private static BitmapSource GetSourceForOnRender(string resourceName) {
            return BitmapFrame.Create(
                    new Uri("pack://application:,,,/DeltaPDF;component/" +
                        resourceName, UriKind.RelativeOrAbsolute));
        }

        public static BitmapImage BitmapToImageSource(System.Drawing.Bitmap bitmap) {
            using (System.IO.MemoryStream memory = new System.IO.MemoryStream()) {
                // Writing the bitmap as BMP into memory gives BitmapImage a stream it can decode.
                bitmap.Save(memory, System.Drawing.Imaging.ImageFormat.Bmp);
                memory.Position = 0;
                BitmapImage bitmapimage = new BitmapImage();
                bitmapimage.BeginInit();
                bitmapimage.StreamSource = memory;
                // OnLoad makes EndInit read the whole stream at once. This keeps the image valid
                // after the using block disposes the memory stream.
                bitmapimage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapimage.EndInit();

                return bitmapimage;
            }
        }
    }
}
