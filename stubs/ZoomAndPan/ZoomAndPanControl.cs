// Stand-in for ZoomAndPan (not served): a ContentControl that scales and offsets its content.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ZoomAndPan
{
    /// <summary>
    /// Shows its content scaled by ContentScale, with the content point (ContentOffsetX,
    /// ContentOffsetY) at the viewport's top-left corner. Offsets and zoom points are in content
    /// coordinates. ContentZoomFocusX/Y follow the content point at the viewport's centre. The
    /// Animated methods act at once.
    /// </summary>
    public class ZoomAndPanControl : ContentControl
    {
        public static readonly DependencyProperty ContentScaleProperty =
            DependencyProperty.Register("ContentScale", typeof(double), typeof(ZoomAndPanControl),
                new FrameworkPropertyMetadata(1.0, OnViewChanged));

        public static readonly DependencyProperty ContentOffsetXProperty =
            DependencyProperty.Register("ContentOffsetX", typeof(double), typeof(ZoomAndPanControl),
                new FrameworkPropertyMetadata(0.0, OnViewChanged));

        public static readonly DependencyProperty ContentOffsetYProperty =
            DependencyProperty.Register("ContentOffsetY", typeof(double), typeof(ZoomAndPanControl),
                new FrameworkPropertyMetadata(0.0, OnViewChanged));

        public static readonly DependencyProperty ContentZoomFocusXProperty =
            DependencyProperty.Register("ContentZoomFocusX", typeof(double), typeof(ZoomAndPanControl),
                new FrameworkPropertyMetadata(0.0));

        public static readonly DependencyProperty ContentZoomFocusYProperty =
            DependencyProperty.Register("ContentZoomFocusY", typeof(double), typeof(ZoomAndPanControl),
                new FrameworkPropertyMetadata(0.0));

        private readonly ScaleTransform scale = new ScaleTransform(1.0, 1.0);
        private readonly TranslateTransform offset = new TranslateTransform();
        private readonly TransformGroup transform = new TransformGroup();

        public ZoomAndPanControl()
        {
            transform.Children.Add(scale);
            transform.Children.Add(offset);
            ClipToBounds = true;
        }

        public double ContentScale
        {
            get { return (double)GetValue(ContentScaleProperty); }
            set { SetValue(ContentScaleProperty, value); }
        }

        public double ContentOffsetX
        {
            get { return (double)GetValue(ContentOffsetXProperty); }
            set { SetValue(ContentOffsetXProperty, value); }
        }

        public double ContentOffsetY
        {
            get { return (double)GetValue(ContentOffsetYProperty); }
            set { SetValue(ContentOffsetYProperty, value); }
        }

        public double ContentZoomFocusX
        {
            get { return (double)GetValue(ContentZoomFocusXProperty); }
            set { SetValue(ContentZoomFocusXProperty, value); }
        }

        public double ContentZoomFocusY
        {
            get { return (double)GetValue(ContentZoomFocusYProperty); }
            set { SetValue(ContentZoomFocusYProperty, value); }
        }

        /// <summary>
        /// The content's own size, before scaling.
        /// </summary>
        private Size ContentSize
        {
            get { return VisualChildrenCount > 0 ? ((UIElement)GetVisualChild(0)).DesiredSize : Size.Empty; }
        }

        private static void OnViewChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ZoomAndPanControl)d).UpdateView();
        }

        private void UpdateView()
        {
            var s = ContentScale;
            scale.ScaleX = s;
            scale.ScaleY = s;
            offset.X = -ContentOffsetX * s;
            offset.Y = -ContentOffsetY * s;
            ContentZoomFocusX = ContentOffsetX + ActualWidth / s / 2;
            ContentZoomFocusY = ContentOffsetY + ActualHeight / s / 2;
        }

        protected override Size MeasureOverride(Size constraint)
        {
            var childSize = base.MeasureOverride(new Size(double.PositiveInfinity, double.PositiveInfinity));
            return new Size(double.IsInfinity(constraint.Width) ? childSize.Width : constraint.Width,
                double.IsInfinity(constraint.Height) ? childSize.Height : constraint.Height);
        }

        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            if (VisualChildrenCount > 0)
            {
                var child = (UIElement)GetVisualChild(0);
                child.RenderTransform = transform;
                child.Arrange(new Rect(child.DesiredSize));
            }
            return arrangeBounds;
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            UpdateView();
        }

        /// <summary>
        /// Fills the whole viewport so mouse events arrive outside the content too.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            drawingContext.DrawRectangle(Background ?? Brushes.Transparent, null, new Rect(RenderSize));
        }

        /// <summary>
        /// Scales the whole content to fit the viewport and centres it.
        /// </summary>
        public void ScaleToFit()
        {
            var size = ContentSize;
            ZoomTo(new Rect(0, 0, size.Width, size.Height));
        }

        public void AnimatedScaleToFit()
        {
            ScaleToFit();
        }

        /// <summary>
        /// Centres the viewport on a content point, keeping the scale.
        /// </summary>
        public void SnapTo(Point contentPoint)
        {
            ContentOffsetX = contentPoint.X - ActualWidth / ContentScale / 2;
            ContentOffsetY = contentPoint.Y - ActualHeight / ContentScale / 2;
        }

        public void AnimatedSnapTo(Point contentPoint)
        {
            SnapTo(contentPoint);
        }

        /// <summary>
        /// Sets the scale, keeping the content point at the viewport's centre where it is.
        /// </summary>
        public void ZoomTo(double contentScale)
        {
            ZoomAboutPoint(contentScale, new Point(ContentZoomFocusX, ContentZoomFocusY));
        }

        public void AnimatedZoomTo(double contentScale)
        {
            ZoomTo(contentScale);
        }

        /// <summary>
        /// Scales a content rectangle to fit the viewport and centres it. An empty rectangle, or
        /// no content, leaves the view as it is.
        /// </summary>
        public void ZoomTo(Rect contentRect)
        {
            if (contentRect.IsEmpty || contentRect.Width <= 0 || contentRect.Height <= 0 || ActualWidth <= 0 || ActualHeight <= 0) return;
            var s = Math.Min(ActualWidth / contentRect.Width, ActualHeight / contentRect.Height);
            ContentScale = s;
            ContentOffsetX = contentRect.X + contentRect.Width / 2 - ActualWidth / s / 2;
            ContentOffsetY = contentRect.Y + contentRect.Height / 2 - ActualHeight / s / 2;
        }

        public void AnimatedZoomTo(Rect contentRect)
        {
            ZoomTo(contentRect);
        }

        /// <summary>
        /// Sets the scale, keeping the given content point where it is on screen.
        /// </summary>
        public void ZoomAboutPoint(double newContentScale, Point contentZoomFocus)
        {
            var oldScale = ContentScale;
            var screenX = (contentZoomFocus.X - ContentOffsetX) * oldScale;
            var screenY = (contentZoomFocus.Y - ContentOffsetY) * oldScale;
            ContentScale = newContentScale;
            ContentOffsetX = contentZoomFocus.X - screenX / newContentScale;
            ContentOffsetY = contentZoomFocus.Y - screenY / newContentScale;
        }

        public void AnimatedZoomAboutPoint(double newContentScale, Point contentZoomFocus)
        {
            ZoomAboutPoint(newContentScale, contentZoomFocus);
        }
    }
}
