// Stand-in for the Odyssey ribbon controls (not served): a standard MenuItem that carries an image.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Odyssey.Controls
{
    /// <summary>
    /// A MenuItem with an Image; the image is also shown as the item's icon.
    /// </summary>
    public class RibbonMenuItem : MenuItem
    {
        public static readonly DependencyProperty ImageProperty =
            DependencyProperty.Register("Image", typeof(ImageSource), typeof(RibbonMenuItem),
                new PropertyMetadata(null, OnImageChanged));

        public ImageSource Image
        {
            get { return (ImageSource)GetValue(ImageProperty); }
            set { SetValue(ImageProperty, value); }
        }

        private static void OnImageChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var item = (RibbonMenuItem)d;
            var source = e.NewValue as ImageSource;
            item.Icon = source == null ? null : new Image { Source = source, Width = 16, Height = 16 };
        }
    }
}
